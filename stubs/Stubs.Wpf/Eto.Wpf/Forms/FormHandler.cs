// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.FormHandler): the handler of Eto forms.
using Eto.Forms;
using sw = System.Windows;

namespace Eto.Wpf.Forms
{
	public class FormHandler : WpfWindow<sw.Window, Form, Form.ICallback>, Form.IHandler
	{
		public FormHandler()
		{
			Control = new sw.Window();
		}

		public virtual void Show() => Control.Show();

		public virtual bool ShowActivated
		{
			get => Control.ShowActivated;
			set => Control.ShowActivated = value;
		}

		public virtual bool CanFocus
		{
			get => Control.Focusable;
			set => Control.Focusable = value;
		}
	}
}
