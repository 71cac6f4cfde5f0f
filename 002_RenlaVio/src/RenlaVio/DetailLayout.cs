/*
 * Builds the detail pane for a section and decides which of its sub-layouts are shown side by
 * side. The constructor stacks the parts vertically: a thin orange strip, the nav bar, an info
 * row, a hidden text box, the scroll panel and the bottom toolbar. RedrawUI picks one or two
 * panels from the current width, chooses a DetailSubLayout for each slot, and calls AttachTab,
 * which refreshes the layout, builds its tab buttons and adds it to Sublayouts. A tab button runs
 * BeforeResize and then AfterResize with its layout, which redraws and shows content again.
 * selectedFirst and selectedSecond keep the shown layouts' IDs between redraws. Ctrl+V in the
 * focused text box hands pasted file paths to AddFileAction.
 */
namespace RenlaVio
{
    using Prilatix;
    using Eto.Drawing;
    using Eto.Forms;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows.Input;

    public class DetailLayout : DynamicLayout
    {
        private Button _colapseBtn;
        private Label _detailTitle;
        private Button _fullscreenBtn;
        private StackLayout _infoPanel;
        private StackLayout _navBar;
        private ImageView _offlineImage;
        private StackLayout _progressBar;
        private Panel _scrollView;
        private Spinner _spinner;
        private Label _spinnerMsg;
        private StackLayout _sublayouts;
        private bool _supportsBottomToolbar;
        private TextBox _textBox;
        private StackLayout _toolbar2;
        private StackLayout _toolbarLayout;
        private StackLayout _toolbarLayoutBottom;
        private const int ToolbarLayoutHeight = 35;
        private static Color ToolbarBackground = ColorHelper.White;
        /// <summary>
        /// Number of panels last laid out, either 1 or 2 once RedrawUI has run. The initial -1
        /// never equals a computed count, so the first RedrawUI always rebuilds; UpdateSubLayouts
        /// resets it to -1 for the same reason.
        /// </summary>
        public int panelCount = -1;
        private Action closeAction;
        private List<DetailSubLayout> detailSubLayouts;
        /// <summary>
        /// Title of the layout in the first slot. It is seeded from the section's SelectedTab and
        /// written back to it whenever RedrawUI changes the first slot.
        /// </summary>
        private string lastSectionTab = "";
        private ISectionActions section;
        /// <summary>
        /// ID of the layout in the first slot. An empty value makes GetFirstItem take the first
        /// layout of the wanted kind instead of a specific one.
        /// </summary>
        private string selectedFirst = "";
        /// <summary>
        /// ID of the layout in the second, list-style slot when two panels are shown. It is kept
        /// while one panel is shown, so the same layout returns when the width allows two again.
        /// </summary>
        private string selectedSecond = "";

        /// <summary>
        /// Receives the converted local path of each file pasted with Ctrl+V; when unset, pasted
        /// files are dropped.
        /// </summary>
        public Action<string> AddFileAction { get; set; }

        /// <summary>
        /// This and the other control properties create their control on first read and cache it,
        /// so every caller and the layout itself share one instance.
        /// </summary>
        public Label DetailTitle
        {
            get
            {
                if (this._detailTitle == null)
                {
                    this._detailTitle = new Label
                    {
                        BackgroundColor = ColorHelper.White,
                        TextColor = ColorHelper.CdeskDark,
                        Font = FormHelper.SectionTitleFont,
                        TextAlignment = TextAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center,
                        Wrap = WrapMode.Word,
                        Style = "detailTitle"
                    };
                }
                return this._detailTitle;
            }
        }

        public bool FullscreenMode { get; set; }

        public EventHandler FullscreenModeChanged { get; set; }

        public StackLayout InfoPanel
        {
            get
            {
                if (this._infoPanel == null)
                {
                    this._infoPanel = new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        MinimumSize = new Size(1, 1),
                        Spacing = 10,
                        Padding = new Padding(20, 0, 20, 0),
                        BackgroundColor = ColorHelper.White
                    };
                }
                return this._infoPanel;
            }
        }

        public Panel ScrollView
        {
            get
            {
                if (this._scrollView == null)
                {
                    this._scrollView = new Panel
                    {
                        BackgroundColor =  ColorHelper.White,
                        Content = Sublayouts
                    };
                }
                return this._scrollView;
            }
        }

        public StackLayout Sublayouts
        {
            get
            {
                if (this._sublayouts == null)
                {
                    this._sublayouts = new StackLayout
                    {
                        ID = Guid.NewGuid().ToString(),
                        Orientation = Orientation.Horizontal,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Stretch,
                        BackgroundColor = ColorHelper.White
                    };
                }
                return this._sublayouts;
            }
        }

        public bool SupportsBottomToolbar
        {
            get
            {
                return _supportsBottomToolbar;
            }
            set
            {
                // Reading ToolbarBottom here creates the bottom toolbar if needed. A height of -1
                // lets Eto size it from its contents, while 0 collapses it, which is also its
                // initial height.
                if(value)
                {
                    ToolbarBottom.Height = -1;
                } else
                {
                    ToolbarBottom.Height = 0;
                }
                _supportsBottomToolbar = value;
            }
        }

        public TextBox TextBox
        {
            get
            {
                if (this._textBox == null)
                {
                    // The box has zero size, no border and is read-only, so it takes no visible
                    // space. DetailLayout_MouseUp focuses it so that its KeyUp handler can catch
                    // Ctrl+V anywhere in the pane.
                    this._textBox = new TextBox
                    {
                        Size = new Size(0,0),
                        ShowBorder = false,
                        BackgroundColor = ColorHelper.White,
                        ReadOnly = true
                    };
                }
                return this._textBox;
            }
        }

        public StackLayout Toolbar2
        {
            get
            {
                if (this._toolbar2 == null)
                {
                    this._toolbar2 = new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalContentAlignment = HorizontalAlignment.Right,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        MinimumSize = new Size(1, 1),
                        Spacing = 10,
                        Padding = new Padding(20, 5, 25, 5),
                        BackgroundColor = ColorHelper.White
                    };
                }
                return this._toolbar2;
            }
        }

        public StackLayout ToolbarBottom
        {
            get
            {
                if (this._toolbarLayoutBottom == null)
                {
                    this._toolbarLayoutBottom = new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Stretch,
                        Height = 0,
                        Padding = new Padding(5),
                        Spacing = 2,
                        BackgroundColor = ToolbarBackground
                    };
                }
                return this._toolbarLayoutBottom;
            }
        }

        public StackLayout ToolbarLayout
        {
            get
            {
                if (this._toolbarLayout == null)
                {
                    this._toolbarLayout = new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalContentAlignment = HorizontalAlignment.Right,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Padding = new Padding(5, 10, 5, 5),
                        Spacing = 3,
                        BackgroundColor = Colors.Transparent
                    };
                }
                return this._toolbarLayout;
            }
        }

        private Button ColapseBtn
        {
            get
            {
                if (this._colapseBtn == null)
                {
                    // Does nothing when no section was given.
                    this._colapseBtn = new Button((sender, e) => { section?.CollapseDetail(); })
                    {
                        Image = Bitmap.FromResource("RenlaVio.Resources.fa_black.small22.arrow-circle-right.png"),
                        Size = new Size(22, 22),
                        ImagePosition = ButtonImagePosition.Overlay,
                        Style = "rounded"
                    };
                }
                return this._colapseBtn;
            }
        }

        private Button FullscreenBtn
        {
            get
            {
                if (this._fullscreenBtn == null)
                {
                    this._fullscreenBtn = new Button((sender, e) => {
                        if (this.section != null)
                        {
                            // ToggleFullscreen reports the new state: true shows the compress icon
                            // and sets FullscreenMode, false restores the expand icon. Subscribers
                            // are notified after FullscreenMode is updated, and nothing is raised
                            // when there is no section.
                            if (this.section.ToggleFullscreen())
                            {
                                _fullscreenBtn.Image = Bitmap.FromResource("RenlaVio.Resources.fa_black.small22.compress.png");
                                FullscreenMode = true;
                            }
                            else
                            {
                                _fullscreenBtn.Image = Bitmap.FromResource("RenlaVio.Resources.fa_black.small22.expand.png");
                                FullscreenMode = false;
                            }
                            FullscreenModeChanged?.Invoke(this, new EventArgs());
                        }
                    })
                    {
                        Image = Bitmap.FromResource("RenlaVio.Resources.fa_black.small22.expand.png"),
                        Size = new Size(22, 22),
                        ImagePosition = ButtonImagePosition.Overlay,
                        Style = "rounded"
                    };
                }
                return this._fullscreenBtn;
            }
        }

        private StackLayout NavBar
        {
            get
            {
                if (this._navBar == null)
                {
                    // Base order is fullscreen button, expanding title, then the right-aligned
                    // toolbar; later inserts at index 0 push items in front of the fullscreen
                    // button.
                    this._navBar = new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        MinimumSize = new Size(1, 30),
                        Padding = new Padding(20, 0, 20, 0),
                        BackgroundColor = ColorHelper.White,
                        Spacing = 3,
                        Items = {
                            FullscreenBtn,
                            new StackLayoutItem { Control = DetailTitle, Expand = true },
                            ToolbarLayout
                        }
                    };

                    // The collapse button is only offered for Request and CmdbCi sections and sits
                    // left of the fullscreen button.
                    if (this.section != null)
                    {
                        // section is read only once, when the bar is first built; the constructor
                        // assigns it before adding NavBar, so this check sees the real section.
                        if (this.section.SectionId == MenuManager.Section.Request || this.section.SectionId == MenuManager.Section.CmdbCi)
                        {
                            this._navBar.Items.Insert(0, ColapseBtn);
                        }
                    }

                    // Inserted after the collapse button, so the offline icon ends up leftmost.
                    // This only reflects connectivity at build time; SetOfflineIcon adds or
                    // removes it later.
                    if (!InternetAccess.HasInternetAccess)
                        _navBar.Items.Insert(0, OfflineImage);
                }
                return this._navBar;
            }
        }

        private ImageView OfflineImage
        {
            get
            {
                if (_offlineImage == null)
                {
                    _offlineImage = new ImageView
                    {
                        ID = "offline_connection",
                        Image = Bitmap.FromResource("RenlaVio.Resources.fa_orange.small22.fa-warning.png"),
                        ToolTip = Language.Translate("prilatix_desktop_offline_mode")
                    };
                }
                return this._offlineImage;
            }
        }

        private StackLayout ProgressBar
        {
            get
            {
                if (this._progressBar == null)
                {
                    // Spinner above its message, both centred in a vertical stack.
                    this._progressBar = new StackLayout
                    {
                        ID = Guid.NewGuid().ToString(),
                        VerticalContentAlignment = VerticalAlignment.Center,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        Orientation = Orientation.Vertical
                    };

                    this._progressBar.Items.Add(Spinner);
                    this._progressBar.Items.Add(SpinnerMsg);
                }

                return this._progressBar;
            }
        }

        private Spinner Spinner
        {
            get
            {
                if (this._spinner == null)
                {
                    this._spinner = new Spinner();
                    _spinner.Size = new Size(100, 100);
                    _spinner.Enabled = true;
                }
                return this._spinner;
            }
        }

        private Label SpinnerMsg
        {
            get
            {
                if (this._spinnerMsg == null)
                {
                    this._spinnerMsg = new Label();
                    _spinnerMsg.Font = FormHelper.SansProRegular;
                    _spinnerMsg.Text = "Loading";
                    _spinnerMsg.TextColor = ColorHelper.Black;
                    _spinnerMsg.Size = new Size(100, 100);
                    _spinnerMsg.TextAlignment = TextAlignment.Center;
                    _spinnerMsg.Enabled = true;
                }
                return this._spinnerMsg;
            }
        }

        public DetailLayout(List<DetailSubLayout> detailSubLayouts, Action closeAction, ISectionActions section)
        {
            this.closeAction = closeAction;
            this.detailSubLayouts = detailSubLayouts;
            this.section = section;

            // MouseUp on the whole pane moves focus to the hidden text box, and only that box's
            // KeyUp is handled, so pasting depends on both handlers.
            MouseUp += DetailLayout_MouseUp;
            TextBox.KeyUp += DetailLayout_KeyUp;

            if (section != null)
            {
                lastSectionTab = section.SelectedTab;
            }
            // Turns the remembered tab title into an ID by matching titles. If several layouts
            // share the title the last one wins; if none match, selectedFirst stays empty and the
            // first eligible layout is used.
            foreach (var item in detailSubLayouts)
            {
                if (this.lastSectionTab == item.Title)
                {
                    selectedFirst = item.ID;
                }
            }
            Padding = new Padding(0, 5, 10, 5);
            BackgroundColor = ColorHelper.WelvaVik_BackgorundColor;
            // Add(control, xscale, yscale): only the scroll panel scales vertically, so it takes
            // the remaining height while the bars above and below keep their own height.
            BeginVertical();
            Add(new Panel { BackgroundColor = ColorHelper.CdeskOrange, Height = 3 }, true);
            Add(NavBar, true);
            Add(
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    BackgroundColor = Colors.White,
                    Items = {
                        InfoPanel,
                        new StackLayoutItem { Control = Toolbar2, Expand = true }
                    }
                }
            , true);

            Add(TextBox);

            Add(ScrollView, true, true);
            Add(ToolbarBottom, true, false);

            // panelCount is still -1, so this always builds the panels. If Width is below 500 at
            // this point, which includes an unset or negative width, one panel is used.
            RedrawUI();
        }

        /// <summary>
        /// Builds a coloured button with a left image; a null action makes the click do nothing.
        /// </summary>
        public static Button GenerateMenuItem(string title, string imagePath, Color color, Action action)
        {
            var buttonsmenu = new Button
            {
                ToolTip = title,
                Text = title,
                Font = FormHelper.SansProRegular,
                TextColor = ColorHelper.White,
                BackgroundColor = color,
                MinimumSize = new Size(100, 30),
                Command = new Command((sender, e) =>
                {
                    if(action != null)
                    {
                        action.Invoke();
                    }
                }),
                ImagePosition = ButtonImagePosition.Left
            };

            // A resource that cannot be loaded is ignored and the button shows only its text.
            try
            {
                buttonsmenu.Image = Bitmap.FromResource(imagePath);
            }
            catch
            { }
            buttonsmenu.Style = "leftImage";
            return buttonsmenu;
        }

        public void AddInfoItem(Control item)
        {
            this.InfoPanel.Items.Add(item);
        }

        public void AddInfoItem(StackLayoutItem item)
        {
            this.InfoPanel.Items.Add(item);
        }

        /// <summary>
        /// Redraws with an optional requested tab, then calls ShowContent on every shown
        /// sub-layout, then runs action. Any exception in these steps is swallowed, so action is
        /// skipped when an earlier step throws.
        /// </summary>
        public void AfterResize(DetailSubLayout tabSelected = null, Action action = null)
        {
            try
            {
                if (this.ScrollView != null)
                {
                    // When ScrollView holds something other than Sublayouts (by ID) or nothing,
                    // the stack is redrawn first and then put back as its content.
                    if((ScrollView.Content != null && ScrollView.Content.ID != Sublayouts.ID) || ScrollView.Content == null)
                    {
                        RedrawUI(tabSelected);
                        this.ScrollView.Content = this.Sublayouts;
                    }
                    else
                    {
                        RedrawUI(tabSelected);
                    }
                }
                else
                {
                    RedrawUI(tabSelected);
                }

                // AttachTab adds the DetailSubLayout objects themselves to Sublayouts.Items, so
                // this cast finds them again.
                foreach (StackLayoutItem subItem in this.Sublayouts.Items)
                {
                    DetailSubLayout layout = subItem as DetailSubLayout;
                    if (layout != null)
                    {
                        layout.ShowContent();
                    }
                }

                if (action != null)
                {
                    action.Invoke();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Counterpart of AfterResize: hides the content of each shown sub-layout before the panels
        /// are rebuilt. It does nothing while ScrollView has no content, and exceptions are
        /// swallowed.
        /// </summary>
        public void BeforeResize()
        {
            try
            {
                if (ScrollView.Content != null)
                {
                    foreach (StackLayoutItem subItem in this.Sublayouts.Items)
                    {
                        DetailSubLayout layout = subItem as DetailSubLayout;
                        if (layout != null)
                        {
                            layout.HideContent();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void ClearInfoItems()
        {
            this.InfoPanel.Items.Clear();
        }

        public void RedrawUI(DetailSubLayout tabSelected = null)
        {
            // Allows one panel per 500 pixels, clamped to 1..2. For example, 1200 / 500 = 2 gives
            // two panels, 700 gives 1, and 400 gives 0, which becomes 1.
            var newPanelCount = this.Width / 500;
            if (newPanelCount > 2)
                newPanelCount = 2;
            if (newPanelCount == 0)
                newPanelCount = 1;

            bool textboxEditorCell = false;
            try
            {
                textboxEditorCell = (tabSelected is HtmlEditorSubLayout);
            }
            catch
            {

            }
            // The panels are rebuilt only when the count changes or a tab is explicitly requested;
            // otherwise only the sizes are adjusted in the else branch.
            if ((this.panelCount != newPanelCount || tabSelected != null) || textboxEditorCell)
            {
                this.panelCount = (newPanelCount == 0 || newPanelCount == 1) ? 1 : 2;
                // All shown layouts are removed first; AttachTab adds back the chosen ones.
                this.Sublayouts.Items.Clear();

                //WITH ONLY ONE PANEL
                if (this.panelCount == 1)
                {
                    // With no requested tab, it takes the cell-style layout matching
                    // selectedFirst, or the first cell-style one if selectedFirst is empty, and
                    // then tries list-style layouts the same way. If selectedFirst names a layout
                    // found by neither search, nothing is attached.
                    if (tabSelected == null)
                    {
                        var firstItem = GetFirstItem(true, selectedFirst);
                        tabSelected = (firstItem >= 0) ? this.detailSubLayouts[firstItem] : null;
                        if(tabSelected == null)
                        {
                            firstItem = GetFirstItem(false, selectedFirst);
                            tabSelected = (firstItem >= 0) ? this.detailSubLayouts[firstItem] : null;
                        }
                    }
                    // Showing an HtmlEditorSubLayout leaves selectedFirst and the section's
                    // SelectedTab unchanged, so the previously remembered tab still applies.
                    if (!textboxEditorCell)
                    {
                        this.selectedFirst = tabSelected != null ? tabSelected.ID : "";
                        lastSectionTab = tabSelected != null ? tabSelected.Title : "";
                        if (this.section != null)
                        {
                            this.section.SelectedTab = lastSectionTab;
                        }
                    }
                    this.AttachTab(tabSelected);
                }
                else
                {
                    //WITH TWO PANELS
                    ClearListTabsFromFirst();
                    DetailSubLayout firstTabSelected = null;
                    DetailSubLayout secondTabSelected = null;
                    if (tabSelected == null)
                    {
                        var firstItem = GetFirstItem(true, selectedFirst);
                        firstTabSelected = (firstItem >= 0) ? this.detailSubLayouts[firstItem] : null;
                        firstItem = GetFirstItem(false, selectedSecond);
                        secondTabSelected = (firstItem >= 0) ? this.detailSubLayouts[firstItem] : null;
                    }
                    else
                    {
                        // A requested tab goes into the slot for its kind, and the other slot
                        // keeps its remembered layout. For example, clicking a list-style tab
                        // keeps the current cell-style layout on the left and puts the clicked one
                        // on the right.
                        if (this.IsCellLayout(tabSelected))
                        {
                            firstTabSelected = tabSelected;
                            var firstItem = GetFirstItem(false, selectedSecond);
                            secondTabSelected = (firstItem >= 0) ? this.detailSubLayouts[firstItem] : null;
                        }
                        else
                        {
                            var firstItem = GetFirstItem(true, selectedFirst);
                            firstTabSelected = (firstItem >= 0) ? this.detailSubLayouts[firstItem] : null;
                            secondTabSelected = tabSelected;
                        }
                    }
                    if (!textboxEditorCell)
                    {
                        this.selectedFirst = firstTabSelected != null ? firstTabSelected.ID : "";
                        lastSectionTab = firstTabSelected != null ? firstTabSelected.Title : "";
                        if (this.section != null)
                        {
                            this.section.SelectedTab = lastSectionTab;
                        }
                    }
                    // Unlike selectedFirst, this is updated even when the requested tab is an HTML
                    // editor.
                    this.selectedSecond = secondTabSelected != null ? secondTabSelected.ID : "";
                    // Attaching in this order puts the cell-style layout left of the list-style
                    // one in the horizontal stack.
                    this.AttachTab(firstTabSelected, true);
                    this.AttachTab(secondTabSelected, true);
                }
            }
            else
            {
                // Same panel count and no requested tab: the existing layouts are kept and only
                // resized, because the list-style width depends on the current Width.
                foreach (StackLayoutItem subItem in this.Sublayouts.Items)
                {
                    DetailSubLayout layout = subItem as DetailSubLayout;
                    if (layout != null)
                    {
                        this.SubLayoutExpandSize(layout, this.panelCount > 1);
                    }
                }
            }
        }

        public void SetOfflineIcon(bool enabled)
        {
            // Marshals the change onto the UI thread, so it may be called from any thread.
            Application.Instance.Invoke(() =>
            {
                int pos = 0;
                int posOffline = -1;
                // Finds the icon by its fixed ID. It is inserted only when absent and removed only
                // when present, so repeated calls with the same value change nothing.
                foreach (StackLayoutItem item in NavBar.Items)
                {
                    if (item.Control.ID == "offline_connection")
                    {
                        posOffline = pos;
                        break;
                    }
                    pos++;
                }
                if (enabled && posOffline == -1)
                    NavBar.Items.Insert(0, OfflineImage);
                if (!enabled && posOffline != -1)
                    NavBar.Items.RemoveAt(posOffline);
            });
        }

        public void UpdateSubLayouts(List<DetailSubLayout> detailSubLayouts)
        {
            // The list is replaced only when the number of layouts differs; a list of the same
            // length is ignored. Resetting panelCount forces RedrawUI to rebuild.
            if (this.detailSubLayouts.Count != detailSubLayouts.Count)
            {
                this.panelCount = -1;
                this.detailSubLayouts = detailSubLayouts;
                RedrawUI();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Detaches the MouseUp handler added in the constructor before the base class
            // disposes.
            MouseUp -= DetailLayout_MouseUp;
            KeyUp -= DetailLayout_KeyUp;
            base.Dispose(disposing);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
        }

        /// <summary>
        /// Refreshes the layout, sizes it, rebuilds its tab strip and appends it to Sublayouts; a
        /// null layout is skipped, which leaves that slot empty.
        /// </summary>
        private void AttachTab(DetailSubLayout tabSelected, bool dualTab = false)
        {
            if(tabSelected == null)
            {
                return;
            }

            if(tabSelected is CellSubLayout)
            {
                var cellLayout = tabSelected as CellSubLayout;
                // A CellSubLayout whose CellManager is a RequestDiscussionManager and whose
                // ShouldRefresh is true is not refreshed here; every other layout is.
                if(!(cellLayout != null && cellLayout.CellManager is RequestDiscussionManager && cellLayout.ShouldRefresh))
                {
                    tabSelected.Refresh();
                }
            }
            else
            {
                tabSelected.Refresh();
            }

            SubLayoutExpandSize(tabSelected, dualTab);
            
            try
            {
                // Errors while clearing the old tab buttons are ignored so that the strip can
                // still be rebuilt.
                tabSelected.Tablayout.Items.Clear();
            } 
            catch
            {
            }
            if (dualTab)
            {
                // In two-panel mode a list-style layout's strip starts with a 5-pixel dark bar,
                // which visually separates it from the left panel.
                if (!IsCellLayout(tabSelected))
                {
                    tabSelected.Tablayout.Items.Add(new Panel { BackgroundColor = ColorHelper.CdeskDark, Width = 5 });
                }
            }
            foreach (DetailSubLayout item in detailSubLayouts)
            {
                // In two-panel mode a strip only lists layouts of the same kind as its own, so
                // each panel switches within its own group. In one-panel mode every layout gets a
                // button.
                if (!dualTab || (IsCellLayout(tabSelected) == IsCellLayout(item)))
                {
                    Color tabColor = ColorHelper.WelvaVik_TabBackgorund;
                    Color textColor = ColorHelper.CdeskDark;
                    if (tabSelected != null && item.ID == tabSelected.ID)
                    {
                        tabColor = ColorHelper.CdeskOrange;
                        textColor = ColorHelper.White;
                    }
                    // For the Discussion section no buttons are made and the strip is hidden
                    // instead.
                    if(section == null || (section.SectionId != MenuManager.Section.Discussion))
                    {
                        var tabButton = new Button((sender2, e2) =>
                        {
                            // Hides the current content, then redraws with the clicked layout as
                            // the requested tab, which puts it in the slot for its kind.
                            BeforeResize();
                            AfterResize(item);
                        })
                        {
                            // The label is the title with GetCount() appended directly after it.
                            Font = FormHelper.SansProRegular,
                            Text = item.Title + item.GetCount(),
                            BackgroundColor = tabColor,
                            TextColor = textColor,
                            Height = 30,
                            ImagePosition = ButtonImagePosition.Above,
                            Style = "rounded"
                        };
                        // The layout keeps a reference to its newest button; each rebuild replaces
                        // it.
                        item.TabButton = tabButton;
                        tabSelected.Tablayout.Items.Add(tabButton);
                    }
                    else
                    {
                        tabSelected.Tablayout.Visible = false;
                    }
                }
            }
            this.Sublayouts.Items.Add(tabSelected);
        }

        /// <summary>
        /// Clears selectedFirst if it holds the ID of a list-style layout and stops at the first
        /// match; cell-style IDs are left as they are.
        /// </summary>
        private void ClearListTabsFromFirst()
        {
            foreach (DetailSubLayout item in detailSubLayouts)
            {
                if (!this.IsCellLayout(item) && item.ID == selectedFirst)
                {
                    selectedFirst = "";
                    return;
                }
            }
        }

        private void DetailLayout_KeyUp(object sender, KeyEventArgs e)
        {
            // Only Ctrl with no other modifier counts; the event is marked handled so the key
            // press goes no further.
            if (e.Key == Keys.V && e.Modifiers == Keys.Control)
            {
                PasteFiles();
                e.Handled = true;
            }
        }

        private void DetailLayout_MouseUp(object sender, MouseEventArgs e)
        {
            if (!this.TextBox.HasFocus)
            {
                this.TextBox.Focus();
            }
        }

        /// <summary>
        /// Returns the index in the full detailSubLayouts list, not among matching layouts only. It
        /// finds the first layout of the wanted kind whose ID equals id, or the first of that kind
        /// when id is empty, and returns -1 if there is none. For example, with [list A, cell B,
        /// cell C], (true, "") gives 1, (true, C's ID) gives 2 and (false, C's ID) gives -1.
        /// </summary>
        private int GetFirstItem(bool cellTab, string id)
        {
            var count = 0;
            foreach (DetailSubLayout item in detailSubLayouts)
            {
                if(IsCellLayout(item) == cellTab)
                {
                    if(string.IsNullOrEmpty(id) || id == item.ID)
                    {
                        return count;
                    }
                    
                }
                count++;
            }
            return -1;
        }

        /// <summary>
        /// Decides which slot a layout belongs to. In Auto mode CellSubLayout and
        /// HtmlEditorSubLayout are cell-style; any other layout is cell-style only when its
        /// TabPosition is Left. So an Auto layout of another type is list-style, and a
        /// CellSubLayout with a non-Left explicit mode is too.
        /// </summary>
        private bool IsCellLayout(DetailSubLayout layout)
        {
            if(layout.TabPosition == DetailSubLayout.TabMode.Auto)
            {

            if (layout is CellSubLayout || layout is HtmlEditorSubLayout)
            {
                return true;
            }
            }
            return layout.TabPosition == DetailSubLayout.TabMode.Left;
        }
        
        private void PasteFiles()
        {
            // Only URIs with a local path are handled, and a failure on one file is logged before
            // the loop moves on to the next.
            var uris = Clipboard.Instance.Uris;
            if (uris != null)
            {
                foreach (var file in uris)
                {
                    if (!string.IsNullOrEmpty(file.LocalPath))
                    {
                        try
                        {
                            string url = PrilatixApplication.PrilatixInstance.ConvertUrlFromPasteboard(file.LocalPath);
                            // The path comes from the platform-converted pasteboard form, not the raw
                            // URI. A path that does not exist throws; it is logged and skipped.
                            FileAttributes attr = File.GetAttributes(url);
                            if (attr.HasFlag(FileAttributes.Directory))
                            {
                                // A directory ends the whole paste, so files listed after it in
                                // the clipboard are not added.
                                return;
                            }
                            if (url != Path.GetDirectoryName(url))
                            {
                                if (this.AddFileAction != null)
                                {
                                    this.AddFileAction(url);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            PrilatixLogger.Log("", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// In two-panel mode a list-style layout gets a fixed width of 2/5 of this pane and does
        /// not expand, so the cell-style panel takes the rest. For example, Width 1200 gives 2400 /
        /// 5 = 480 pixels, with the height left automatic. In every other case the layout expands.
        /// </summary>
        private void SubLayoutExpandSize(DetailSubLayout tabSelected, bool dualTab)
        {
            if(dualTab && !IsCellLayout(tabSelected))
            {
                tabSelected.Expand = false;
                tabSelected.InternalLayout.Size = new Size((int)(this.Width * 2/5), -1);
            } else
            {
                tabSelected.Expand = true;
            }
        }
    }
}
