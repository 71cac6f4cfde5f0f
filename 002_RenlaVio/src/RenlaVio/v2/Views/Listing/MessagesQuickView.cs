/*
 * Toolbar control that overlays an unread-count badge on a bell icon and opens a MessagesView in a
 * drop-down popup. InitLayout builds the bell and the hidden badge in a PixelLayout.
 * InitDropDownLayout wraps the MessagesView into the popup and positions it. OnSizeChanged keeps
 * the bell centred and the badge in the lower-right corner. While loaded, the control listens to
 * PushNotification.OnChange and posts badge updates to the UI thread. Opening an item in the list
 * closes the popup.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.v2.Controls;

namespace RenlaVio.v2.Views.Listing
{
    /// <summary>
    /// Toolbar bell with the count of unread push notifications; a click drops down the list of
    /// them (MessagesView). The count follows PushNotification.OnChange.
    /// </summary>
    public class MessagesQuickView : DropDownBase
    {
        private const int BadgeSize = 20;

        private const int DropDownHeight = 500;

        private const int DropDownWidth = 400;

        private Label countLbl;

        private Panel countBorder;

        private GridPanel gridPanel;

        private ImageView imageView;

        private MessagesView messagesView;

        private PixelLayout pixelLayout;

        protected override Control PlacementTarget => pixelLayout;

        protected override Control PopupContent => gridPanel;

        protected override void InitDropDownLayout()
        {
            // The list's width also fixes the popup width used in the offset below.
            messagesView = new MessagesView { Width = DropDownWidth };
            // When an item is opened, the handler closes the popup.
            messagesView.ItemOpened += MessagesView_ItemOpened;

            gridPanel = CreatePopupPanel(messagesView);

            base.InitDropDownLayout();

            // Right edge of the popup under the right edge of the bell.
            dropDown.HorizontalOffset = -DropDownWidth + Width;
            dropDown.VerticalOffset = -2;
            // The popup height is fixed; a longer list has to fit inside these 500 px.
            dropDown.Height = DropDownHeight;
        }

        protected override void InitLayout()
        {
            pixelLayout = new PixelLayout();
            imageView = new ImageView
            {
                Image = ResourcesManager.GetImage("ico-notification"),
                ToolTip = Language.Translate("prilatix_notifications"),
                Cursor = Cursors.Pointer
            };
            countLbl = new Label { Font = FormHelper.PoppinsSemiBold, TextColor = Colors.White, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
            // Hidden until UpdateCount finds at least one unread notification.
            countBorder = new Panel { Style = "rounded", BackgroundColor = PrilatixColors.NotificationCountError, Content = countLbl, Size = new Size(BadgeSize, BadgeSize), Visible = false, Tag = 10 };

            pixelLayout.Add(imageView, 0, 0);
            // Added after the bell so the badge is drawn over it.
            pixelLayout.Add(countBorder, 0, 0);
            Content = pixelLayout;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The handler is attached on load and removed on unload. This keeps the event source
            // from holding on to an unloaded control, and it avoids double handlers when the
            // control is loaded again.
            PushNotification.OnChange += PushNotification_OnChange;
            // Sets the badge at once, rather than waiting for the next change event.
            UpdateCount();
        }

        protected override void OnUnLoad(EventArgs e)
        {
            PushNotification.OnChange -= PushNotification_OnChange;
            base.OnUnLoad(e);
        }

        /// <summary>
        /// Toggles the popup, as the other toolbar drop-downs do.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Marking the click handled keeps it from being processed further after the toggle.
            e.Handled = true;
            ToggleDropDown();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            pixelLayout.Size = Size;
            pixelLayout.Center(imageView);
            // Puts the badge in the lower-right corner, 2 px above the bottom. For a 40×40 control
            // it lands at (20, 18).
            pixelLayout.Move(countBorder, Width - BadgeSize, Height - 2 - BadgeSize);
        }

        private void MessagesView_ItemOpened(object sender, EventArgs e)
        {
            IsDropDownOpen = false;
        }

        private void PushNotification_OnChange(object sender, EventArgs e)
        {
            UpdateCount();
        }

        private void UpdateCount()
        {
            // The count is read on the calling thread; only the label and visibility updates are
            // posted to the UI thread.
            int count = PushNotification.UnreadCount;
            Application.Instance.AsyncInvoke(() =>
            {
                // The badge is capped at "99+": 150 shows "99+", 7 shows "7", and 0 hides the
                // badge.
                countLbl.Text = count > 99 ? "99+" : count.ToString();
                countBorder.Visible = count > 0;
            });
        }
    }
}
