// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.Controls.CheckBoxHandler, RadioButtonHandler):
// Eto check boxes and radio buttons on the WPF controls of the same name.
using System;
using Eto.Forms;
using swc = System.Windows.Controls;

namespace Eto.Wpf.Forms.Controls
{
	public class CheckBoxHandler : WpfControl<swc.CheckBox, CheckBox, CheckBox.ICallback>, CheckBox.IHandler
	{
		readonly swc.AccessText text = new swc.AccessText();

		public CheckBoxHandler()
		{
			Control = new swc.CheckBox { Content = text };
			Control.Checked += (sender, e) => Callback.OnCheckedChanged(Widget, EventArgs.Empty);
			Control.Unchecked += (sender, e) => Callback.OnCheckedChanged(Widget, EventArgs.Empty);
			Control.Indeterminate += (sender, e) => Callback.OnCheckedChanged(Widget, EventArgs.Empty);
		}

		public virtual string Text
		{
			get => text.Text;
			// Set without conversion, so an & mnemonic shows literally, unlike Eto, which turns it
			// into WPF's underscore; the radio button's Text below does the same.
			set => text.Text = value;
		}

		public virtual bool? Checked
		{
			get => Control.IsChecked;
			set => Control.IsChecked = value;
		}

		public virtual bool ThreeState
		{
			get => Control.IsThreeState;
			set => Control.IsThreeState = value;
		}

		public virtual bool UseMnemonic { get; set; }

		public virtual bool AlwaysShowMnemonic { get; set; }
	}

	public class RadioButtonHandler : WpfControl<swc.RadioButton, RadioButton, RadioButton.ICallback>, RadioButton.IHandler
	{
		readonly swc.AccessText text = new swc.AccessText();

		public RadioButtonHandler()
		{
			Control = new swc.RadioButton { Content = text };
			Control.Checked += (sender, e) => Callback.OnCheckedChanged(Widget, EventArgs.Empty);
			Control.Unchecked += (sender, e) => Callback.OnCheckedChanged(Widget, EventArgs.Empty);
		}

		/// <summary>
		/// Radio buttons created with the same controller share one group.
		/// </summary>
		public virtual void Create(RadioButton controller)
		{
			Control.GroupName = "group" + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(controller ?? (object)this);
		}

		public virtual string Text
		{
			get => text.Text;
			set => text.Text = value;
		}

		public virtual bool Checked
		{
			get => Control.IsChecked == true;
			set => Control.IsChecked = value;
		}

		public virtual bool UseMnemonic { get; set; }

		public virtual bool AlwaysShowMnemonic { get; set; }
	}
}
