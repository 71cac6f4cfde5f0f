// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.WpfContainer): handlers of Eto containers.
using Eto.Drawing;
using Eto.Forms;
using sw = System.Windows;

namespace Eto.Wpf.Forms
{
	public abstract class WpfContainer<TControl, TWidget, TCallback> : WpfFrameworkElement<TControl, TWidget, TCallback>, Container.IHandler
		where TControl : sw.FrameworkElement
		where TWidget : Container
		where TCallback : Container.ICallback
	{
		public virtual Size ClientSize
		{
			get => Size;
			set => Size = value;
		}

		public virtual bool RecurseToChildren => true;
	}
}
