using System;
using System.Windows;
using System.Windows.Media;
using RenlaVio.v2.Controls;

namespace RenlaVio.Win.Controls
{
    /// <summary>
    /// Dialog without a frame on a transparent window, so only its content shows. Losing focus is
    /// reported to the dialog, which may close itself.
    /// </summary>
    public class TransparentDialogHandler : Eto.Wpf.Forms.DialogHandler, TransparentDialog.IHandler
    {
        public TransparentDialogHandler()
        {
            Control.WindowStyle = System.Windows.WindowStyle.None;
            Control.AllowsTransparency = true;
            Control.Background = Brushes.Transparent;
            Control.ResizeMode = ResizeMode.NoResize;
        }

        protected override void Initialize()
        {
            base.Initialize();
            Control.Deactivated += Control_Deactivated;
        }

        private void Control_Deactivated(object sender, EventArgs e)
        {
            (Widget as TransparentDialog)?.OnDeactivated();
        }
    }
}
