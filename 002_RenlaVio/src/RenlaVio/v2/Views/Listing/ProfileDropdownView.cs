/*
 * Toolbar avatar that drops down a panel with the user's name, the server, an optional
 * update-channel warning, and entries that open the profile and settings views of the main window.
 * InitLayout builds the avatar with its hidden warning dot, plus the popup's labels and entries.
 * InitDropDownLayout fills the name and server from the current config and stacks those controls
 * into the popup. Click handlers for the entries exist only between OnLoad and OnUnLoad.
 * SetWarningVisibility toggles the dot and the warning text together.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.v2.Controls;

namespace RenlaVio.v2.Views.Listing
{
    /// <summary>
    /// The user's avatar in the toolbar. A click drops down the user's name and server with the
    /// entries that open the profile and the settings panels of the main window. A warning dot
    /// marks the avatar while the application follows a test update channel.
    /// </summary>
    public class ProfileDropdownView : DropDownBase
    {
        /// <summary>
        /// The popup width, also used below to right-align the popup with the avatar.
        /// </summary>
        private const int DropDownWidth = 250;

        /// <summary>
        /// Edge length of the icons in the profile and settings entries.
        /// </summary>
        private const int IconSize = 16;

        /// <summary>
        /// Edge length of the warning dot; it also drives the dot's position in OnSizeChanged.
        /// </summary>
        private const int WarningSize = 10;

        private GridPanel gridPanel;

        private ImageView imageView;

        private Label nameLbl;

        private PixelLayout pixelLayout;

        private StackLayout profileItem;

        private Label serverLbl;

        private StackLayout settingsItem;

        private Panel warningDot;

        private Label warningLbl;

        /// <summary>
        /// Lets the host replace the default avatar picture after construction.
        /// </summary>
        public Image Image
        {
            get => imageView.Image;
            set => imageView.Image = value;
        }

        protected override Control PlacementTarget => pixelLayout;

        protected override Control PopupContent => gridPanel;

        /// <summary>
        /// Shows the warning dot, and its explanation in the drop-down, while a beta or alpha
        /// update channel is chosen.
        /// </summary>
        public void SetWarningVisibility()
        {
            // Any channel other than RELEASE counts as a test channel. The dot and its label need
            // the controls created in InitLayout.
            bool testChannel = UpdaterHelper.GetChannelId() != UpdaterHelper.RELEASE;
            warningDot.Visible = testChannel;
            warningLbl.Visible = testChannel;
        }

        protected override void InitDropDownLayout()
        {
            // Read each time the popup layout is built. The null-conditional operators keep a
            // missing config or user from throwing; the label then gets null.
            nameLbl.Text = PrilatixApp.Config?.User?.name;
            serverLbl.Text = PrilatixApp.Config?.Server;

            var layout = new DynamicLayout
            {
                BackgroundColor = PrilatixColors.DefaultBackground,
                Padding = new Padding(15),
                Spacing = new Size(5, 8),
                Width = DropDownWidth
            };
            // Rows appear in this fixed order. The warning row stays hidden unless
            // SetWarningVisibility has turned it on.
            layout.Add(nameLbl, true, false);
            layout.Add(serverLbl, true, false);
            layout.Add(warningLbl, true, false);
            layout.Add(profileItem, true, false);
            layout.Add(settingsItem, true, false);

            // The wrapped layout is what PopupContent returns.
            gridPanel = CreatePopupPanel(layout);

            base.InitDropDownLayout();

            // Right edge of the popup under the right edge of the avatar.
            dropDown.HorizontalOffset = -DropDownWidth + Width;
            // The popup is pulled up 2 px to sit against the avatar.
            dropDown.VerticalOffset = -2;
        }

        protected override void InitLayout()
        {
            pixelLayout = new PixelLayout();
            imageView = new ImageView
            {
                Image = ResourcesManager.GetImage("toolbar_user"),
                Cursor = Cursors.Pointer
            };
            // Hidden until SetWarningVisibility detects a test channel.
            warningDot = new Panel
            {
                Style = "rounded",
                BackgroundColor = PrilatixColors.NotificationBoxWarning,
                Size = new Size(WarningSize, WarningSize),
                Visible = false,
                Tag = WarningSize / 2
            };
            pixelLayout.Add(imageView, 0, 0);
            // Added after the avatar so the dot is drawn over it.
            pixelLayout.Add(warningDot, 0, 0);
            Content = pixelLayout;

            // These labels are created here but placed only in the popup's layout, in
            // InitDropDownLayout.
            nameLbl = new Label { Font = FormHelper.PoppinsSemiBold, TextColor = PrilatixColors.Text1, Wrap = WrapMode.Word };
            serverLbl = new Label { Font = FormHelper.PoppinsRegular, TextColor = PrilatixColors.Text2, Wrap = WrapMode.Word };
            warningLbl = new Label
            {
                Font = FormHelper.PoppinsItalic,
                TextColor = PrilatixColors.NotificationBoxWarning,
                Wrap = WrapMode.Word,
                Visible = false,
                Text = Language.Translate("rollback_warning")
            };
            // Both entries are built once here; their click handlers are attached in OnLoad.
            profileItem = CreateItem("ico_user", Language.Translate("my_profile"));
            settingsItem = CreateItem("ico-settings", Language.Translate("settings"));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Attached on load and detached on unload, so reloading the control never adds a
            // second handler.
            profileItem.MouseUp += ProfileItem_MouseUp;
            settingsItem.MouseUp += SettingsItem_MouseUp;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            profileItem.MouseUp -= ProfileItem_MouseUp;
            settingsItem.MouseUp -= SettingsItem_MouseUp;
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
            // Places the dot near the lower-right corner. For a 40×40 avatar it lands at (40 − 10
            // − 2, 40 − 10 − 6) = (28, 24).
            pixelLayout.Move(warningDot, Width - WarningSize - 2, Height - WarningSize - 6);
        }

        /// <summary>
        /// Static builder for one popup entry: a 16 px icon followed by its label. The whole row
        /// shows the pointer cursor.
        /// </summary>
        private static StackLayout CreateItem(string icon, string text)
        {
            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center,
                Spacing = 10,
                Cursor = Cursors.Pointer,
                Items =
                {
                    new ImageView { Image = ResourcesManager.GetImage(icon), Size = new Size(IconSize, IconSize) },
                    new Label { Font = FormHelper.PoppinsRegular, TextColor = PrilatixColors.DefaultForeground, Text = text }
                }
            };
        }

        private void ProfileItem_MouseUp(object sender, MouseEventArgs e)
        {
            // The popup closes first. When no main window exists, the click only closes the popup.
            IsDropDownOpen = false;
            PrilatixApplication.PrilatixInstance.Main?.ShowProfile();
        }

        private void SettingsItem_MouseUp(object sender, MouseEventArgs e)
        {
            IsDropDownOpen = false;
            PrilatixApplication.PrilatixInstance.Main?.ShowSettings();
        }
    }
}
