/*
 * A horizontal search bar: a stretching search box followed by a search icon, a clear icon, an
 * expand arrow and a filter-menu icon. Each part is created on first use. A mouse release on the
 * clear, expand or filter part invokes the matching handler property, and typing is passed on
 * through TextChanged. The handlers are plain delegate properties rather than events, so assigning
 * one replaces the last, and an unset one is skipped. The virtual Init runs from the constructor
 * and decides which parts are added; subclasses override it to choose a different set.
 */
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Reflection;

namespace RenlaVio
{
    public class SearchBar : StackLayout
    {
        private StackLayout _clearIcon;
        private StackLayout _expandFilter;
        private StackLayout _filterActions;
        private SearchBox _searchBox;
        private StackLayout _searchIcon;

        /// <summary>
        /// Each is invoked with ?., so leaving one null means a click does nothing.
        /// </summary>
        public EventHandler ClearIconClicked { get; set; }
        public EventHandler ExpandClicked { get; set; }
        public EventHandler FilterClicked { get; set; }

        public SearchBox SearchBox
        {
            get
            {
                if (_searchBox == null)
                {
                    _searchBox = new SearchBox
                    {
                        ShowBorder = false,
                        PlaceholderText = Prilatix.Language.Translate("search_with_filter"),
                        TextColor = ColorHelper.CdeskDark,
                        BackgroundColor = ColorHelper.White,
                        TextAlignment = TextAlignment.Left,
                        Height = 25,
                        Style = "unified"
                    };
                    // TextChanged is read when the box fires, so a handler assigned after the box
                    // exists still gets the change.
                    _searchBox.TextChanged += (sender, e) => TextChanged?.Invoke(sender, e);
                }
                return _searchBox;
            }
        }

        /// <summary>
        /// Reading or writing Text creates the SearchBox if it does not exist yet.
        /// </summary>
        public string Text
        {
            get { return SearchBox.Text; }
            set { SearchBox.Text = value; }
        }

        public EventHandler TextChanged { get; set; }
        /// <summary>
        /// A width of -1 leaves the width automatic, and the height of 25 matches the search box. A
        /// click only raises ClearIconClicked and does not itself clear the text.
        /// </summary>
        protected StackLayout ClearIcon
        {
            get
            {
                if (_clearIcon == null)
                {
                    _clearIcon = new StackLayout
                    {
                        Size = new Size(-1, 25),
                        Padding = new Padding(5, 0),
                        Orientation = Orientation.Horizontal,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        BackgroundColor = ColorHelper.WelvaVik_BackgorundColor,
                        Items =
                        {
                            new ImageView
                            {
                                Image = Bitmap.FromResource("RenlaVio.Resources.fa.small.close.png", Assembly.GetExecutingAssembly())
                            }
                        }
                    };
                    _clearIcon.MouseUp += (sender, e) => ClearIconClicked?.Invoke(sender, e);
                }
                return _clearIcon;
            }
        }
        /// <summary>
        /// The orange part with a down-arrow image; a click raises ExpandClicked.
        /// </summary>
        protected StackLayout ExpandFilter
        {
            get
            {
                if (_expandFilter == null)
                {
                    _expandFilter = new StackLayout
                    {
                        Size = new Size(-1, 25),
                        Padding = new Padding(5, 0),
                        Orientation = Orientation.Horizontal,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        BackgroundColor = ColorHelper.CdeskOrange,
                        Items =
                        {
                            new ImageView
                            {
                                Image = Bitmap.FromResource("RenlaVio.Resources.fa.small.angle-down.png", Assembly.GetExecutingAssembly())
                            }
                        }
                    };
                    _expandFilter.MouseUp += (sender, e) => ExpandClicked?.Invoke(sender, e);
                }
                return _expandFilter;
            }
        }
        /// <summary>
        /// The orange part with a bars image; a click raises FilterClicked.
        /// </summary>
        protected StackLayout FilterActions
        {
            get
            {
                if (_filterActions == null)
                {
                    _filterActions = new StackLayout
                    {
                        Size = new Size(-1, 25),
                        Padding = new Padding(5, 0),
                        Orientation = Orientation.Horizontal,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        BackgroundColor = ColorHelper.CdeskOrange,
                        Items =
                        {
                            new ImageView
                            {
                                Image = Bitmap.FromResource("RenlaVio.Resources.fa.small.bars.png", Assembly.GetExecutingAssembly())
                            }
                        }
                    };
                    _filterActions.MouseUp += (sender, e) => FilterClicked?.Invoke(sender, e);
                }
                return _filterActions;
            }
        }

        /// <summary>
        /// Has a white background so it blends with the search box, and has no mouse handler
        /// attached.
        /// </summary>
        protected StackLayout SearchIcon
        {
            get
            {
                if (_searchIcon == null)
                {
                    _searchIcon = new StackLayout
                    {
                        Size = new Size(-1, 25),
                        Padding = new Padding(5, 0),
                        Orientation = Orientation.Horizontal,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        BackgroundColor = ColorHelper.White,
                        Items =
                        {
                            new ImageView
                            {
                                Image = Bitmap.FromResource("RenlaVio.Resources.fa_gray.small.search.png", Assembly.GetExecutingAssembly())
                            }
                        }
                    };
                }
                return _searchIcon;
            }
        }

        /// <summary>
        /// Init is virtual, so an override runs here from the base constructor.
        /// </summary>
        public SearchBar()
        {
            Init();
        }

        /// <summary>
        /// The padding of 1 lets the gray background show as a thin frame around the parts.
        /// </summary>
        public virtual void Init()
        {
            Orientation = Orientation.Horizontal;
            VerticalContentAlignment = VerticalAlignment.Center;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            Style = "rounded";
            Padding = 1;
            BackgroundColor = Colors.Gray;

            // Expand gives the search box all the width the icons do not use.
            Items.Add(new StackLayoutItem { Control = SearchBox, Expand = true });
            Items.Add(SearchIcon);
            Items.Add(ClearIcon);
            Items.Add(ExpandFilter);
            Items.Add(FilterActions);
        }
    }
}
