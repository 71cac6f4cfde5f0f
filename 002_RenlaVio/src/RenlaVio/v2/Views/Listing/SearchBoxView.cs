using Eto.Drawing;
using Eto.Forms;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.ViewModels.Listing;

namespace RenlaVio.v2.Views.Listing
{
    /// <summary>
    /// Search line of a listing: the typed text goes to the listing's SearchText, and the switch
    /// beside it searches with or without the active filter (IgnoreFilter). The switch takes its
    /// two pictures, Icon1 and Icon2, from this view.
    /// </summary>
    public class SearchBoxView : StackLayout
    {
        private readonly CheckBox filterSwitch;
        private readonly ImageView searchIcon;
        private readonly Eto.Forms.TextBox textBox;

        public SearchBoxView()
        {
            Icon1 = ResourcesManager.GetImage("ico-filter-active");
            Icon2 = ResourcesManager.GetImage("ico-filter-inactive");

            searchIcon = new ImageView { Image = ResourcesManager.GetImage("ico-search") };
            textBox = new Eto.Forms.TextBox
            {
                Style = "searchBox",
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.DefaultForeground,
                BackgroundColor = Colors.Transparent
            };
            filterSwitch = new CheckBox { Cursor = Cursors.Pointer };

            Orientation = Orientation.Horizontal;
            VerticalContentAlignment = VerticalAlignment.Center;
            Padding = new Padding(10, 0, 5, 0);
            Spacing = 10;
            BackgroundColor = PrilatixColors.SearchBoxBackground;
            Items.Add(searchIcon);
            Items.Add(new StackLayoutItem(textBox, true));
            Items.Add(filterSwitch);
            // The style reads the pictures from the parent, so it is set once the switch is in
            // this view.
            filterSwitch.Style = "searchBoxFilter";
            this.Rounded(5);

            textBox.BindDataContext(c => c.Text, (ListingViewModel m) => m.SearchText, DualBindingMode.TwoWay);
            textBox.BindDataContext(c => c.PlaceholderText, (ListingViewModel m) => m.SearchBoxPlaceholder, DualBindingMode.OneWay);
            filterSwitch.BindDataContext(c => c.Checked, (ListingViewModel m) => m.IgnoreFilter, DualBindingMode.TwoWay);
            filterSwitch.BindDataContext(c => c.ToolTip, (ListingViewModel m) => m.SearchBoxPlaceholder, DualBindingMode.OneWay);
        }

        /// <summary>
        /// Picture of the switch while the filter is used.
        /// </summary>
        public Image Icon1 { get; }

        /// <summary>
        /// Picture of the switch while the filter is ignored.
        /// </summary>
        public Image Icon2 { get; }
    }
}
