using Eto;
using Eto.Drawing;
using Eto.Forms;
using System;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// Borderless dialog with a transparent window background, opened next to a control. The
    /// platform handler reports deactivation through OnDeactivated.
    /// </summary>
    [Handler(typeof(IHandler))]
    public class TransparentDialog : Dialog
    {
        public event EventHandler<EventArgs> Deactivated;

        /// <summary>
        /// When set, the dialog closes as soon as another window is activated.
        /// </summary>
        public bool CloseOnDeactivated { get; set; }

        /// <summary>
        /// Places the dialog's top left corner at the given offset from the control's top left
        /// corner and shows it modally, so the call returns once the dialog is closed.
        /// </summary>
        public void ShowRelativeTo(Control control, Point offset = default)
        {
            var location = control.PointToScreen(new PointF(offset.X, offset.Y));
            Location = Point.Round(location);
            ShowModal(control);
        }

        /// <summary>
        /// Called by the platform handler when the dialog's window loses activation.
        /// </summary>
        public void OnDeactivated()
        {
            Deactivated?.Invoke(this, EventArgs.Empty);
            if (CloseOnDeactivated)
            {
                Close();
            }
        }

        public new interface IHandler : Dialog.IHandler
        {
        }
    }
}
