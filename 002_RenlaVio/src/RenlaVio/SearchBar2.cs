/*
 * A reduced SearchBar with just the search box, search icon and clear icon, and the translated
 * "search_ignore_filter" text as placeholder.
 */
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    public class SearchBar2 : SearchBar
    {
        /// <summary>
        /// Does not call base.Init, so the expand and filter parts are never added to this bar.
        /// </summary>
        public override void Init()
        {
            Orientation = Orientation.Horizontal;
            VerticalContentAlignment = VerticalAlignment.Center;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            Style = "rounded";
            Padding = 1;
            BackgroundColor = Colors.Gray;
            SearchBox.PlaceholderText = Prilatix.Language.Translate("search_ignore_filter");
            Items.Add(new StackLayoutItem { Control = SearchBox, Expand = true });
            Items.Add(SearchIcon);
            Items.Add(ClearIcon);
        }
    }
}
