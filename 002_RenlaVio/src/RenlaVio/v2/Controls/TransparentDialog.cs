using Eto;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.Controls;
using RenlaVio.v2.IStyle;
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

        /// <summary>
        /// Lays the dialog out on the drop-down panel: the title, the body (which takes the free
        /// space), the status label and, at the bottom right, a cancel button that closes the
        /// dialog beside actionButton.
        /// </summary>
        protected void SetDialogContent(string title, Control body, Label statusLbl, RoundedImageButton actionButton)
        {
            var cancelButton = new RoundedImageButton(4, false)
            {
                BackgroundColor = PrilatixColors.ButtonBackground1,
                TextColor = PrilatixColors.DefaultForeground,
                Text = Language.Translate("prilatix_default_cancel_lbl"),
                Height = 30,
                Cursor = Cursors.Pointer
            };
            cancelButton.Clicked += (s, e) => Close();

            var layout = new DynamicLayout
            {
                Padding = new Padding(20),
                Spacing = new Size(10, 10),
                BackgroundColor = PrilatixColors.DefaultBackground
            };
            layout.Add(new Label
            {
                Font = FormHelper.PoppinsSemiBold,
                TextColor = PrilatixColors.Text1,
                Text = title
            });
            layout.Add(body, true, true);
            layout.Add(statusLbl);
            layout.BeginVertical(spacing: new Size(10, 0));
            layout.BeginHorizontal();
            layout.Add(null, true);
            layout.Add(cancelButton);
            layout.Add(actionButton);
            layout.EndHorizontal();
            layout.EndVertical();

            var panel = new Panel { Style = "DropDownPanel", Content = layout };
            panel.Margin(2, 2, 2, 2);
            Content = panel;
        }

        public new interface IHandler : Dialog.IHandler
        {
        }
    }
}
