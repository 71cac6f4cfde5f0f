/*
 * A modal prompt with one masked box; after it closes, Result and PIN tell whether the user
 * confirmed and what was typed. Enter in the box and the OK button both run Confirm, which sets
 * Result before closing. Cancel only closes, so Result stays false.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    /// <summary>
    /// Asks for the PIN that signs a discussion e-mail. Result is true when the user confirmed,
    /// and PIN holds what was typed.
    /// </summary>
    public class PinDialog : Dialog
    {
        private readonly PasswordBox pinBox;

        public bool Result { get; private set; }

        public string PIN => pinBox.Text;

        public PinDialog()
        {
            Title = "PIN";
            ShowInTaskbar = false;
            Resizable = false;
            MinimumSize = new Size(300, 100);
            BackgroundColor = ColorHelper.White;

            pinBox = new PasswordBox { Font = FormHelper.SansProRegular };
            pinBox.KeyDown += (sender, e) =>
            {
                if (e.Key == Keys.Enter)
                {
                    e.Handled = true;
                    Confirm();
                }
            };

            Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Padding(10),
                Spacing = 10,
                Items =
                {
                    new Label { Text = "PIN", Font = FormHelper.CelltitleFont, TextColor = ColorHelper.DetailTitleColor },
                    pinBox
                }
            };

            // Passing Close as the negative action leaves Result false, the same as closing the
            // window.
            FormHelper.AddDialogButtons(this, "OK", Confirm, Close);
        }

        protected override void OnShown(System.EventArgs e)
        {
            base.OnShown(e);
            // Focus is set once the dialog is shown, so the user can type the PIN at once.
            pinBox.Focus();
        }

        private void Confirm()
        {
            Result = true;
            Close();
        }
    }
}
