// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.DialogHandler): the handler of Eto dialogs.
using System.Threading.Tasks;
using Eto.Forms;
using sw = System.Windows;
using swc = System.Windows.Controls;

namespace Eto.Wpf.Forms
{
	public class DialogHandler : WpfWindow<sw.Window, Dialog, Dialog.ICallback>, Dialog.IHandler
	{
		Button defaultButton;
		Button abortButton;

		public DialogHandler()
		{
			Control = new sw.Window { ShowInTaskbar = false };
		}

		public virtual void ShowModal() => Control.ShowDialog();

		public virtual Task ShowModalAsync()
		{
			var completion = new TaskCompletionSource<bool>();
			Control.Dispatcher.BeginInvoke(new System.Action(() =>
			{
				ShowModal();
				completion.SetResult(true);
			}));
			return completion.Task;
		}

		public virtual void InsertDialogButton(bool positive, int index, Button item)
		{
			// Both dialog button methods throw in this stub, while Eto places the buttons in a row
			// at the bottom of the dialog.
			throw new System.NotSupportedException("Dialog buttons are not supported by this handler.");
		}

		public virtual void RemoveDialogButton(bool positive, int index, Button item)
		{
			throw new System.NotSupportedException("Dialog buttons are not supported by this handler.");
		}

		public virtual DialogDisplayMode DisplayMode { get; set; }

		public virtual Button DefaultButton
		{
			get => defaultButton;
			set
			{
				if (defaultButton?.ControlObject is swc.Button old)
					old.IsDefault = false;
				defaultButton = value;
				if (value?.ControlObject is swc.Button button)
					button.IsDefault = true;
			}
		}

		public virtual Button AbortButton
		{
			get => abortButton;
			set
			{
				if (abortButton?.ControlObject is swc.Button old)
					old.IsCancel = false;
				abortButton = value;
				if (value?.ControlObject is swc.Button button)
					button.IsCancel = true;
			}
		}
	}
}
