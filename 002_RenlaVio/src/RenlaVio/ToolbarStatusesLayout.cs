/*
 * Builds a right-aligned vertical status block with two rows, sync and websocket, each a label
 * followed by an icon. The websocket state is read once in the constructor. The controls are
 * public fields so other code can change icons, labels or tooltips later.
 */
using Prilatix;
using Eto.Forms;

namespace RenlaVio
{
    public class ToolbarStatusesLayout : StackLayout
    {
        public ImageView SyncIcon;
        public StackLayout SyncLayout;
        public Label SyncLbl;
        public ImageView WebsocketIcon;
        public StackLayout WebsocketLayout;
        public Label WebsocketLbl;

        public ToolbarStatusesLayout()
        {
            // The sync icon starts at the unknown image; nothing here changes it.
            SyncIcon = new ImageView
            {
                Image = PrilatixForm.WsUnk,
                BackgroundColor = ColorHelper.CdeskDark
            };
            SyncLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center,
                Spacing = 5
            };
            SyncLbl = new Label
            {
                Font = FormHelper.SansProRegular,
                Text = Language.Translate("prilatix_sync"),
                BackgroundColor = ColorHelper.CdeskDark,
                TextColor = ColorHelper.White,
                VerticalAlignment = VerticalAlignment.Center,
                Wrap = WrapMode.Word
            };
            WebsocketIcon = new ImageView
            {
                Image = PrilatixForm.WsUnk,
                BackgroundColor = ColorHelper.CdeskDark
            };
            WebsocketLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center,
                Spacing = 5
            };
            WebsocketLbl = new Label
            {
                Font = FormHelper.SansProRegular,
                Text = "Websocket",
                BackgroundColor = ColorHelper.CdeskDark,
                TextColor = ColorHelper.White
            };
            Orientation = Orientation.Vertical;
            WebsocketLayout.Items.Add(WebsocketLbl);
            WebsocketLayout.Items.Add(WebsocketIcon);
            SyncLayout.Items.Add(SyncLbl);
            SyncLayout.Items.Add(SyncIcon);
            // Expand is false so each row keeps its natural height instead of sharing spare space.
            Items.Add(new StackLayoutItem { Control = SyncLayout, Expand = false });
            Items.Add(new StackLayoutItem { Control = WebsocketLayout, Expand = false });
            Spacing = 5;
            Padding = new Eto.Drawing.Padding(10, 2);
            VerticalContentAlignment = VerticalAlignment.Center;
            HorizontalContentAlignment = HorizontalAlignment.Right;

            // The socket counts as connected only when the shared object exists and reports
            // isConnected. The tooltip is fixed here and does not follow later state.
            if (WebSocket.PrilatixWebSocket != null && WebSocket.isConnected)
            {
                WebsocketIcon.Image = PrilatixForm.WsOn;
                WebsocketLayout.ToolTip = $"Websocket connected\n";
            }
            else
            {
                WebsocketIcon.Image = PrilatixForm.WsOff;
                WebsocketLayout.ToolTip = $"Websocket disconnected\n";
                // LastError follows the first tooltip line, so the reason appears under the
                // disconnected status.
                WebsocketLayout.ToolTip += WebSocket.LastError;
            }
        }
    }
}
