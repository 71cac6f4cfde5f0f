/*
 * Wraps a ProfileView in a transparent grid panel, pairing it with a styled drop-down backdrop
 * panel. The view gets the default background, margins and rounded corners, and is exposed
 * read-only so callers can load it or subscribe to its events.
 */
using RenlaVio.Controls;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Views.Detail
{
    public class ProfileViewPanel : GridPanel
    {
        private Panel dropDownPanel;

        private ProfileView profileView;

        public ProfileViewPanel()
        {
            InitLayout();
        }

        public ProfileView ProfileView { get => profileView; }

        private void InitLayout()
        {
            BackgroundColor = Colors.Transparent;

            profileView = new ProfileView() { BackgroundColor = PrilatixColors.DefaultBackground };
            profileView.Margin(4, 0, 4, 4);
            profileView.Rounded(4);

            dropDownPanel = new Panel
            {
                Style = "DropDownPanel",
                BackgroundColor = PrilatixColors.DefaultBackground
            };
            dropDownPanel.Margin(5, 5, 5, 5);

            // The backdrop goes in Panel1 and the profile view in Panel2, the same arrangement
            // ProfileView uses for its own border panel and header.
            Panel1 = dropDownPanel;
            Panel2 = profileView;
        }
    }
}
