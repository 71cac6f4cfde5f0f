using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Views.Listing
{
    /// <summary>
    /// Short message shown over a view for a while, like a snack bar; a click hides it at once.
    /// </summary>
    public class NotificationBox : Panel
    {
        private const int DefaultDuration = 3000;

        private readonly Label messageLbl;
        private readonly Panel messagePanel;
        private int messageCounter;

        public NotificationBox()
        {
            messageLbl = new Label
            {
                Font = FormHelper.PoppinsRegular,
                Wrap = WrapMode.Word,
                VerticalAlignment = VerticalAlignment.Center
            };
            messagePanel = new Panel
            {
                Style = "rounded",
                Padding = new Padding(15, 10),
                Content = messageLbl,
                Cursor = Cursors.Pointer
            };
            Style = "NotificationDropShadow";
            Padding = new Padding(5);
            BackgroundColor = Colors.Transparent;
            Content = messagePanel;
        }

        /// <summary>
        /// Shows the message for the given time and completes when it is hidden again. A newer
        /// message replaces the one shown, and the older call then leaves the box alone.
        /// </summary>
        public async Task ShowMessage(string message, Color background, Color foreground, int duration = DefaultDuration, bool fadeIn = false)
        {
            var current = ++messageCounter;
            Application.Instance.Invoke(() =>
            {
                messagePanel.Style = fadeIn ? "FadeInNotificationPanel" : "rounded";
                messagePanel.BackgroundColor = background;
                messageLbl.TextColor = foreground;
                messageLbl.Text = message;
                Visible = true;
            });

            await Task.Delay(duration);

            if (current == messageCounter)
            {
                Application.Instance.Invoke(() => Visible = false);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            messageCounter++;
            Visible = false;
        }
    }
}
