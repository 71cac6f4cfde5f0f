/*
 * Hooks the WPF control's KeyDown and PreviewKeyDown events when the combo box loads, and unhooks
 * the same handlers on unload, so the subscriptions exist only while the control is loaded. Both
 * handlers have empty bodies, so key input reaches the base combo box behaviour unchanged.
 */
using System;
using Eto.Wpf.Forms.Controls;
using Control = System.Windows.Controls.Control;
using Eto.Forms;
using ToolTip = System.Windows.Controls.ToolTip;
using Eto.Wpf;
using Eto.Wpf.CustomControls;
using System.Windows.Input;
using ComboBox = Eto.Wpf.CustomControls.ComboBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace RenlaVio.Win.Controls
{
	public class PrilatixComboBoxHandler : ComboBoxHandler
    {
        public override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
			Control.KeyDown += Control_KeyDown;
			Control.PreviewKeyDown += Control_PreviewKeyDown;

        }

        private void Control_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        private void Control_KeyDown(object sender, KeyEventArgs e)
        {
        }

        public override void OnUnLoad(EventArgs e)
        {
            base.OnUnLoad(e);
            Control.KeyDown -= Control_KeyDown;
            Control.PreviewKeyDown -= Control_PreviewKeyDown;
        }

    }
}
