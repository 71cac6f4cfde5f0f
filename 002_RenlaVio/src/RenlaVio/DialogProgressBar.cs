/*
 * Shows a borderless wait dialog with a spinner above a caption. The window title is the
 * translated "please wait" text, while the constructor argument becomes the caption. When shown,
 * the dialog centres itself on the main form if there is one, and on close it detaches and
 * disposes itself. Nothing here closes it, so the caller must close it.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    public class DialogProgressBar : Dialog
    {
        private Label _message;
        private Spinner _spinner;
        private StackLayout _stackLayout;
        /// <summary>
        /// Holds the caption shown in Message, not the window Title.
        /// </summary>
        private readonly string title;

        private Label Message
        {
            get
            {
                return _message ?? (_message = new Label
                {
                    TextColor = ColorHelper.White,
                    Text = title,
                    TextAlignment = TextAlignment.Center
                });
            }
        }

        private Spinner Spinner
        {
            get
            {
                return _spinner ??

                       (_spinner = new Spinner
                       {
                           Size = new Size(100, 100),
                           Style = "unified",
                           Enabled = true
                       });

            }
        }

        private StackLayout StackLayout
        {
            get
            {
                return _stackLayout ??
                       (_stackLayout = new StackLayout
                       {
                           BackgroundColor = ColorHelper.CdeskDark,
                           Padding = new Padding(20),
                           VerticalContentAlignment = VerticalAlignment.Stretch,
                           HorizontalContentAlignment = HorizontalAlignment.Stretch,

                           Items =
                           {
                               Spinner,
                               Message
                           }
                       });
            }
        }

        /// <summary>
        /// Content = StackLayout builds Message, which reads title, so title is assigned before
        /// that line.
        /// </summary>
        public DialogProgressBar(string title)
        {
            ShowInTaskbar = false;

            this.title = title;
            Title = Language.Translate("prilatix_please_wait_lbl");
            Resizable = false;
            // No window frame is drawn. The orange window background shows only where the dark
            // layout does not cover it.
            WindowStyle = WindowStyle.None;
            BackgroundColor = ColorHelper.CdeskOrange;
            Content = StackLayout;
        }

        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);

            // After this call, the instance is disposed and cannot be shown again; a new
            // DialogProgressBar is needed for each wait.
            FormHelper.DetachAndDispose(this);

            this.Dispose();
        }

        protected override void OnShown(System.EventArgs e)
        {
            base.OnShown(e);

            if (PrilatixApplication.PrilatixInstance.Form != null)
            {
                try
                {
                    // Uses the same centring as the other dialogs: form X plus half the form width
                    // minus half this width, and the same for Y. Any exception leaves the location
                    // as it was.
                    Location = new Point(PrilatixApplication.PrilatixInstance.Form.Location.X + PrilatixApplication.PrilatixInstance.Form.Width / 2 - this.Width / 2, PrilatixApplication.PrilatixInstance.Form.Location.Y + PrilatixApplication.PrilatixInstance.Form.Height / 2 - this.Height / 2);
                }
                catch
                {
                }
            }


        }
    }
}
