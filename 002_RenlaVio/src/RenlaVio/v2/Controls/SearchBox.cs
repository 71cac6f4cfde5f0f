/*
 * Lays out a single row with a search icon on the left and a transparent text box filling the
 * rest, on a rounded background. The font depends on PrilatixApplication.IsV2. Both children are
 * exposed so callers can attach handlers or change them.
 */
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Controls
{
    public class SearchBox : DynamicLayout
    {
        private Eto.Forms.TextBox searchBox;
        private ImageView searchIcon;

        public ImageView ImageView => searchIcon;
        public Eto.Forms.TextBox TextBox => searchBox;

        public SearchBox()
        {
            InitLayout();
        }

        private void InitLayout()
        {
            BackgroundColor = PrilatixColors.SearchBoxBackground;
            Tag = 5;
            Style = "rounded";

            searchIcon = new ImageView { Image = ResourcesManager.GetImage("ico-search") };
            searchBox = new Eto.Forms.TextBox
            {
                TextColor = PrilatixColors.DefaultForeground,
                Font = PrilatixApplication.IsV2 ? FormHelper.PoppinsRegular : FormHelper.SansProRegular,
                Style = "searchBox",
                BackgroundColor = Colors.Transparent,
                PlaceholderText = Prilatix.Language.Translate("prilatix_type_to_search_lbl")
            };

            BeginHorizontal();
            // The icon keeps its natural size, gets 10 pixels of padding on each side horizontally
            // and is centered vertically only.
            AddCentered(searchIcon, new Padding(10, 0), xscale: false, yscale: false, horizontalCenter: false, verticalCenter: true);
            // The text box takes all remaining width and height.
            Add(searchBox, true, true);
            EndHorizontal();
            // The row is only built here, so Create has to come after EndHorizontal.
            Create();
        }
    }
}
