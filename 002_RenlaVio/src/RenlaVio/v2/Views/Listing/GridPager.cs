/*
 * Renders a pager for a ListingViewModel-backed list: a page-size selector, previous/next arrows,
 * and numbered page buttons with ellipsis labels for skipped ranges. FromRecords, TotalRecords and
 * PerPage describe the current window. Changing any of them raises PropertyChanged and schedules
 * RefreshLayout through Application.Instance.Invoke, which empties the strip and rebuilds it from
 * those numbers. PerPage is chained two-way from the select box, through this control, to the view
 * model. Clicks never change the pager state directly: arrows and page buttons call NextPage,
 * PrevPage or SetPage on the view model, and new values reach the pager only through its
 * properties.
 */
using RenlaVio.v2.Controls.Select;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.ViewModels.Listing;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
using static RenlaVio.v2.Views.Listing.MainGridView;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RenlaVio.v2.Views.Listing
{
    internal class GridPager : Panel, INotifyPropertyChanged
    {
        /// <summary>
        /// Page buttons are reused across rebuilds, keyed by their position in the strip rather
        /// than by page number, so a refresh only reassigns Page and Selected.
        /// </summary>
        private readonly Dictionary<int, PageView> cache = new Dictionary<int, PageView>();
        private int _fromRecords;
        /// <summary>
        /// Default page size, matching the 25 entry of the select box.
        /// </summary>
        private int _perPage = 25;
        private int _toRecords;
        private int _totalRecords;
        private Label lblEnd;
        private Label lblStart;
        private NavButton nextBtn;
        private SelectBox perPageSelect;
        private NavButton prevBtn;
        private StackLayout layout;
        public int FromRecords
        {
            get { return _fromRecords; }
            set
            {
                if (_fromRecords != value)
                {
                    _fromRecords = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Upper bound on the window of numbered buttons shown between the first and last page;
        /// RefreshPages caps it at the page count.
        /// </summary>
        public int MaxVisiblePages { get; set; } = 8;

        public int PerPage
        {
            get { return _perPage; }
            set
            {
                if (_perPage != value)
                {
                    _perPage = value;
                    OnPropertyChanged();
                }
            }
        }

        public int ToRecords
        {
            get { return _toRecords; }
            set
            {
                if (_toRecords != value)
                {
                    _toRecords = value;
                    OnPropertyChanged();
                }
            }
        }

        public int TotalRecords
        {
            get { return _totalRecords; }
            set
            {
                if (_totalRecords != value)
                {
                    _totalRecords = value;
                    OnPropertyChanged();
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        public GridPager()
        {
            InitLayout();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Handlers are attached on load and removed on unload, so each load subscribes exactly
            // once.
            nextBtn.MouseUp += NextBtn_MouseUp;
            prevBtn.MouseUp += PrevBtn_MouseUp;
        }


        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            // Invoke hands the rebuild to the UI thread; only properties that affect page
            // numbering trigger it, so a ToRecords change does not.
            if (propertyName == nameof(FromRecords) || propertyName == nameof(TotalRecords) || propertyName == nameof(MaxVisiblePages) || propertyName == nameof(PerPage))
                Application.Instance.Invoke(RefreshLayout);
        }

        protected override void OnUnLoad(EventArgs e)
        {
            nextBtn.MouseUp -= NextBtn_MouseUp;
            prevBtn.MouseUp -= PrevBtn_MouseUp;
            base.OnUnLoad(e);
        }

        private PageView CreatePage(int count, int currentPage, int cacheIndex)
        {
            // On a cache hit, the existing button is renumbered and its highlight is recomputed
            // against the current page.
            if (cache.TryGetValue(cacheIndex, out PageView view))
            {
                view.Page = count;
                view.Selected = view.Page == currentPage;
                return view;
            }
            else
            {
                var pageView = new PageView() { Page = count, Selected = count == currentPage };
                // The key was just missed, so this add succeeds.
                cache.TryAdd(cacheIndex, pageView);
                return pageView;
            }
        }

        private void InitLayout()
        {
            layout = new StackLayout() { Orientation = Orientation.Horizontal, Spacing = 10 };

            nextBtn = new NavButton();
            nextBtn.Image = ResourcesManager.GetImage("ico-arrow-right3");
            prevBtn = new NavButton();
            prevBtn.Image = ResourcesManager.GetImage("ico-arrow-left3");

            // The arrows are disabled while the view model reports IsLoading.
            nextBtn.BindDataContext(c => c.Disabled, (ListingViewModel m) => m.IsLoading, DualBindingMode.TwoWay);
            prevBtn.BindDataContext(c => c.Disabled, (ListingViewModel m) => m.IsLoading, DualBindingMode.TwoWay);

            lblStart = new Label() { Text = "...", TextColor = PrilatixColors.DefaultForeground };
            lblEnd = new Label() { Text = "...", TextColor = PrilatixColors.DefaultForeground };
            // Each option's id is the page size that SelectedIntKey carries.
            perPageSelect = new SelectBox()
            {
                Size = new Size(75, 30),
                BackgroundColor = PrilatixColors.DefaultBackground,
                IsClosedBackgroundColor = PrilatixColors.DefaultBackground,
                ItemSource = new List<IListItem>()
                {
                    new InovaObject { id = 10, value = "10"},
                    new InovaObject { id = 25, value = "25"},
                    new InovaObject { id = 50, value = "50"},
                    new InovaObject { id = 100, value = "100"}
                }
            };
            // Select box to PerPage to ListingViewModel.PerPage, both links two-way: picking 50
            // sets PerPage to 50, which triggers a rebuild.
            perPageSelect.Bind(c => c.SelectedIntKey, this, c => c.PerPage, DualBindingMode.TwoWay);

            this.BindDataContext(c => c.PerPage, (ListingViewModel m) => m.PerPage, DualBindingMode.TwoWay);
        }

        private void NextBtn_MouseUp(object sender, MouseEventArgs e)
        {
            // Clicks without a ListingViewModel context do nothing.
            var dm = DataContext as ListingViewModel;
            if (dm != null)
            {
                dm.NextPage();
            }
        }

        private void PrevBtn_MouseUp(object sender, MouseEventArgs e)
        {
            var dm = DataContext as ListingViewModel;
            if (dm != null)
            {
                dm.PrevPage();
            }
        }
        private void RefreshPages()
        {
            // Ceiling division: 230 records at 25 per page gives 9 full pages plus 1, for 10
            // pages.
            int mod = TotalRecords % PerPage > 0 ? 1 : 0;
            int pages = TotalRecords / PerPage + mod; // number of pages
            // With one page or none, the strip holds only the page-size select box that
            // RefreshLayout added.
            if (pages <= 1)
                return;

            // FromRecords is read as a zero-based record offset: 0 gives page 1, and 100 at 25 per
            // page gives page 5.
            int currentPage = FromRecords / PerPage + 1; // current page

            var maxVisible = Math.Min(MaxVisiblePages, pages);

            var end = currentPage;

            // The loop leaves end at the current page minus half the window; for example, page 21
            // with 8 visible gives 17.
            for (int i = 1; i <= maxVisible / 2; i++)
            {
                end = Math.Min(end, currentPage - i);
            }

            // Near the end, the window is pinned to the last maxVisible pages: with 40 pages and
            // page 38 current, end becomes 32.
            if (currentPage > pages - maxVisible / 2)
                end = pages - maxVisible;

            // Never below 2, because page 1 always gets its own button.
            end = Math.Max(2, end);
            layout.Items.Add(prevBtn);
            int cacheIndex = 0;
            // Cache slots follow button order, so the first-page button always reuses slot 0.
            layout.Items.Add(CreatePage(1, currentPage, cacheIndex++));

            // An ellipsis marks the gap between page 1 and the window when the window starts after
            // page 2.
            if (end > 2)
            {
                layout.Items.Add(lblStart);
            }

            // With 40 pages, current 21 and end 17, this adds pages 17 to 25, followed by the
            // trailing ellipsis and page 40; with 10 pages and current 5, end is 2, so it adds 2
            // to 9 and no ellipses.
            for (int i = end; i <= Math.Min(end + maxVisible, pages - 1); i++)
            {
                if (i == 1 || i == pages)
                    continue;
                layout.Items.Add(CreatePage(i, currentPage, cacheIndex++));
            }

            if (end + maxVisible < pages - 1)
            {
                layout.Items.Add(lblEnd);
            }

            // The last page always gets its own button after the window.
            layout.Items.Add(CreatePage(pages, currentPage, cacheIndex++));


            layout.Items.Add(nextBtn);
        }

        private void RefreshLayout()
        {
            // The strip is detached from its current parent before its items are replaced and it
            // is set as Content again.
            layout.Detach();
            layout.Items.Clear();
            layout.Items.Add(perPageSelect);
            // RefreshPages divides by PerPage, so a zero page size leaves only the select box.
            if (PerPage != 0)
                RefreshPages();
            Content = layout;
        }

        /// <summary>
        /// One numbered page button; clicking it asks the view model for that page.
        /// </summary>
        internal class PageView : Panel
        {
            private int _page;
            private Label label;

            /// <summary>
            /// Inverse of Enabled, so it can be bound to IsLoading the same way as the arrows.
            /// </summary>
            public bool Disabled
            {
                get { return !Enabled; }
                set { Enabled = !value; }
            }

            public int Page
            {
                get { return _page; }
                set
                {
                    _page = value;
                    // Setting Page also updates the visible number; the constructor creates the
                    // label before any assignment can happen.
                    label.Text = value.ToString();
                }
            }
            /// <summary>
            /// Write-only highlight: a selected button uses the pager-selected background with the
            /// background color as its text color.
            /// </summary>
            public bool Selected
            {
                set
                {
                    if (value)
                    {
                        BackgroundColor = PrilatixColors.GridPagerSelected;
                        label.TextColor = PrilatixColors.DefaultBackground;
                    }
                    else
                    {
                        BackgroundColor = PrilatixColors.DefaultBackground;
                        label.TextColor = PrilatixColors.DefaultForeground;
                    }
                }
            }

            public PageView()
            {
                InitLayout();
            }

            protected override void OnEnabledChanged(EventArgs e)
            {
                base.OnEnabledChanged(e);
                // Shows the pointer cursor only while the button is clickable.
                Cursor = Enabled ? Cursors.Pointer : Cursors.Default;
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                var dm = DataContext as ListingViewModel;
                if (dm != null)
                {
                    // Requests this button's page; the pager redraws only when its record
                    // properties change.
                    dm.SetPage(Page);
                }
            }

            private void InitLayout()
            {
                MinimumSize = new Size(30, 30);
                Cursor = Cursors.Pointer;
                label = new Label() { Font = FormHelper.PoppinsSemiBold11, TextColor = PrilatixColors.DefaultForeground, TextAlignment = TextAlignment.Center };
                Padding = new Padding(4);
                this.SetBorder(PrilatixColors.FieldBorder, 1, 4);

                this.BindDataContext(c => c.Disabled, (ListingViewModel m) => m.IsLoading, DualBindingMode.TwoWay);

                Content = label;
            }
        }
    }
}
