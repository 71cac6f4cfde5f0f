/*
 * Hosts a list on the left and a detail, preview or catalog panel on the right of a horizontal Eto
 * splitter, and keeps the splitter widths in step with the list's SizeMode. InitAsync runs Init
 * once on the UI thread. Init builds the timers, picks the starting mode, puts a hidden
 * placeholder into Panel2 and may open an item. Opening goes through ShowDetailPanel. It first
 * lets TryCloseDetail close the current detail, which may refuse, then has the subclass create the
 * panel, updates the tab and installs the panel. Resize events are debounced by one timer, and a
 * second timer then ignores the resizes caused by the relayout itself. SectionRequest adds a
 * preview pane for plain selection, and SectionRequestCatalog opens with the catalog shown.
 */
using Prilatix;
using static Prilatix.Enums;
using Prilatix.EventArgs;
using static Prilatix.MenuManager;
using RenlaVio.Preview;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Timers;

namespace RenlaVio
{
    /// <summary>
    /// Container panel to show MainList -> Eto.Splitter -> MainDetail
    /// </summary>
    public abstract class SectionPanel<T> : Panel, ISectionActions
        where T : class, IDatabaseObject, IOfflineObject, new()
    {
        #region Protected Fields

        /// <summary>
        /// Built on first read of CloseAction and reused afterwards.
        /// </summary>
        protected Action _closeAction;
        protected MainListPanel _listPanel;
        /// <summary>
        /// closeChoosen becomes true only in CloseAction's detail branch. Callers clear it, ask the
        /// detail to go back, then read it to learn whether the close really happened. When
        /// closeLayout is false, CloseAction skips returning to the list-only layout, and
        /// CloseAction sets it back to true after each detail close.
        /// </summary>
        protected bool closeChoosen = false, closeLayout = true;
        protected MainDetailPanel<T> detailPanel;
        /// <summary>
        /// Set in Init and read by subclasses when they first build the list panel. If the list is
        /// built before Init runs, as in SectionRequestCatalog's constructor, it gets the enum's
        /// default value.
        /// </summary>
        protected MainListPanel.SizeMode initWithMode;
        /// <summary>
        /// Item keys, such as draft_id, for the item given to the constructor. Init uses them once
        /// and then clears them.
        /// </summary>
        protected Dictionary<string, object> keyValues;
        protected NavigationService navigationService = new NavigationService();
        /// <summary>
        /// Created lazily by SectionRequest.ValueChanged and reused for every later selection.
        /// </summary>
        protected PreviewPanel<T> previewPanel = null;

        #endregion Protected Fields

        #region Private Fields

        private StackLayout _layout;
        private Splitter _splitter;
        private StackLayoutItem _splitterLayoutItem;
        /// <summary>
        /// After ResizingDone relays out, this 300 ms timer keeps shouldResize false. Size changes
        /// caused by that relayout therefore do not start another resize cycle.
        /// </summary>
        private Timer ignoreTimer;
        /// <summary>
        /// The list size recorded after the last relayout. On Mac, Resize treats only a width
        /// change of more than 1 px against it as real.
        /// </summary>
        private Size listSize;
        /// <summary>
        /// The list mode in force before ToggleFullscreen switched to Fullscreen, so that the next
        /// toggle can return to it.
        /// </summary>
        private MainListPanel.SizeMode prevFullscreen;
        /// <summary>
        /// False until the first ShowDetailPanel call. Until then Resize and ResizingDone do
        /// nothing.
        /// </summary>
        private bool resizeEventHandlerSet = false;
        private Timer resizeTimer;
        private bool shouldResize = true;

        #endregion Private Fields

        #region Protected Constructors

        /// <summary>
        /// Wraps a detail panel that already exists. Init later installs it directly through
        /// SetLayout instead of calling CreateDetailPanel.
        /// </summary>
        protected SectionPanel(MainDetailPanel<T> mainDetail)
        {
            this.id = mainDetail.Id_obj;
            this.detailPanel = mainDetail;
        }

        /// <summary>
        /// An id of 0 shows only the list, -1 opens a new item (Init sets IsNew), and any other id
        /// is opened in Init through ShowDetailPanel.
        /// </summary>
        protected SectionPanel(int id = 0, Dictionary<string, object> keyValues = null)
        {
            this.id = id;
            this.keyValues = keyValues;
        }

        #endregion Protected Constructors

        #region Public Properties

        public abstract Section SectionId { get; }
        public abstract string TabIconPath { get; }
        public abstract string Title { get; }
        public PrilatixDesktopPage PrilatixDesktopPage { get; set; }

        /// <summary>
        /// Has two branches. If Panel2 holds a detail panel, the detail panel field is closed,
        /// disposed and cleared, and closeChoosen is set. Otherwise any container in Panel2, such
        /// as the catalog, is disposed. Both branches leave a hidden placeholder in Panel2 and
        /// reset the tab's item id and title. The tab is closed afterwards only if ForceCloseTab is
        /// set.
        /// </summary>
        public Action CloseAction
        {
            get
            {
                if (_closeAction == null)
                {
                    _closeAction = () =>
                    {
                        if (Splitter.Panel2 as IMainDetailPanel != null)
                        {
                            detailPanel.Closed = true;
                            detailPanel.OnClose();
                            detailPanel.Detach();
                            detailPanel.DetachAndDispose(true);
                            detailPanel = null;
                            // A PixelLayout placeholder rather than null. SetLayoutMode and
                            // SetDetailExpanded both treat a PixelLayout as having no detail and
                            // switch the list to DetailClosed.
                            Splitter.Panel2 = new PixelLayout { BackgroundColor = ColorHelper.CdeskDark };
                            Splitter.Panel2MinimumSize = 0;
                            Splitter.Panel2.Visible = false;
                            closeChoosen = true;
                            if (PrilatixDesktopPage != null)
                            {
                                this.PrilatixDesktopPage.TabSettings.itemId = 0;
                                this.PrilatixDesktopPage.SetTitle(this.Title);
                            }

                            // TryCloseDetail clears closeLayout because a new detail is laid out
                            // straight afterwards. Skipping the list-only layout here avoids a
                            // needless relayout in between.
                            if (closeLayout)
                            {
                                SetLayoutMode(ListPanel.ListingMode);
                                ListPanel.SetLayoutSize(12, true);
                            }
                            closeLayout = true;
                        }
                        else
                        {
                            Container c = Splitter.Panel2 as Container;
                            if (c != null)
                            {
                                c.DetachAndDispose(true);
                                Splitter.Panel2 = new PixelLayout { BackgroundColor = ColorHelper.CdeskDark };
                                Splitter.Panel2MinimumSize = 0;
                                Splitter.Panel2.Visible = false;

                                if (PrilatixDesktopPage != null)
                                {
                                    this.PrilatixDesktopPage.TabSettings.itemId = 0;
                                    this.PrilatixDesktopPage.SetTitle(this.Title);
                                }
                                SetLayoutMode(ListPanel.ListingMode);
                                ListPanel.SetLayoutSize(12, true);
                            }
                        }
                        // Runs after either branch, even if Panel2 held nothing that could be
                        // disposed.
                        if (ForceCloseTab && PrilatixDesktopPage != null)
                        {
                            this.PrilatixDesktopPage.CloseTab(true);
                        }

                        ListPanel.prevSelectedKey = "";
                    };
                }
                return _closeAction;
            }
        }

        public bool ForceCloseTab { get; set; }
        public int id { get; set; }

        /// <summary>
        /// True when there is no splitter or Panel2. It is also true when Panel2 is not a detail
        /// panel, such as the placeholder, a preview or the catalog, or when Panel2 is hidden.
        /// _listPanel_CloseDetail passes this to the list to enable or disable bulk editing.
        /// </summary>
        public bool IsDetailClosed
        {
            get
            {
                if (Splitter == null || Splitter.IsDisposed || Splitter.Panel2 == null)
                    return true;
                else
                    return Splitter.Panel2 as IMainDetailPanel == null ? true : !Splitter.Panel2.Visible;
            }
        }

        public bool IsNew { get; private set; }

        public string SelectedTab { get; set; }
        /// <summary>
        /// Created on first use. Reading it also builds the list panel, because ListPanel becomes
        /// Panel1. Panel1 is fixed, so when the window resizes only Panel2 changes width.
        /// SizeChanged feeds the debounced Resize.
        /// </summary>
        public Splitter Splitter
        {
            get
            {
                if (_splitter == null)
                {
                    _splitter = new Splitter
                    {
                        BackgroundColor = ColorHelper.AdamS_BackgorundColor,
                        Orientation = Orientation.Horizontal,
                        Panel1 = ListPanel,
                        FixedPanel = SplitterFixedPanel.Panel1,
                        Panel1MinimumSize = 450,
                        Style = "unified",
                    };
                    _splitter.SizeChanged += this.Resize;
                }

                return _splitter;
            }
        }

        public string SyncKey
        {
            get
            {
                return this.ListPanel.SyncKey;
            }
        }

        #endregion Public Properties

        #region Private Properties

        /// <summary>
        /// A vertical stack whose only item is the expanded splitter. Init assigns it to Content as
        /// its last layout step.
        /// </summary>
        private StackLayout Layout
        {
            get
            {
                if (_layout == null)
                {
                    _layout = new StackLayout
                    {
                        Orientation = Orientation.Vertical,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Stretch,
                        Items = { this.SplitterLayoutItem }
                    };
                }
                return _layout;
            }
        }

        private StackLayoutItem SplitterLayoutItem
        {
            get
            {
                if (_splitterLayoutItem == null)
                {
                    _splitterLayoutItem = new StackLayoutItem { Control = this.Splitter, Expand = true };
                }
                return _splitterLayoutItem;
            }
        }

        #endregion Private Properties

        #region Protected Properties

        /// <summary>
        /// Subclasses create this lazily and wire its events. The first read often comes through
        /// Splitter.
        /// </summary>
        protected abstract MainListPanel ListPanel { get; }
        /// <summary>
        /// SectionRequestCatalog overrides this to 500.
        /// </summary>
        protected virtual int DetailOpenInitDelay { get; } = 250;

        #endregion Protected Properties

        #region Public Methods

        /// <summary>
        /// Needs an open detail panel, because the permission check uses that panel's module. With
        /// no detail panel open, nothing happens. The id -1 makes CreateDetailPanel build a new
        /// item.
        /// </summary>
        public virtual void AddNewItem()
        {
            if (detailPanel == null)
                return;

            if (!Acl.Access(detailPanel.AclModule, Acl.Action.Create))
            {
                MessageBox.Show(Language.Translate("prilatix_default_perm_denied"), MessageBoxType.Information);
                return;
            }

            ShowDetailPanel(-1, null);
        }

        /// <summary>
        /// The detail panel decides in OnBackPressed how it closes. The catalog panel is not a
        /// detail panel, so it is closed through CloseAction directly.
        /// </summary>
        public void CloseDetail()
        {
            if (detailPanel != null)
                detailPanel.OnBackPressed();
            if (Splitter.Panel2 as RequestCatalogPanel != null)
            {
                CloseAction();
            }
        }

        public virtual void CollapseDetail()
        {
        }

        /// <summary>
        /// Init sets Content as its last step, so a null Content means the first call. Init is then
        /// run through Application.Invoke on the UI thread. Later calls only refresh the lists
        /// inside the detail. In both cases the list panel's own InitAsync is awaited afterwards.
        /// </summary>
        public async Task InitAsync()
        {
            if (this.Content == null)
            {
                Application.Instance.Invoke(() =>
                {
                    Init();
                });
            }
            else
            {
                RefreshDetailLists();
            }
            await this.ListPanel.InitAsync();
        }

        public string InitTitle()
        {
            if (detailPanel != null)
                return detailPanel.InitTitle();
            else
                return "";
        }

        /// <summary>
        /// The list gets the key first, and the detail sees it only if the list did not mark it as
        /// handled.
        /// </summary>
        public virtual void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (_listPanel != null && !_listPanel.IsDisposed)
            {
                _listPanel.OnKeyDown(sender, e);
                if (e.Handled)
                    return;
            }
            if (detailPanel != null && !detailPanel.IsDisposed)
            {
                detailPanel.OnKeyDown(sender, e);
            }
        }

        public void OpenItem(int id, Dictionary<string, object> keyValues)
        {
            ShowDetailPanel(id, keyValues);
        }

        public void Refresh()
        {
            if (this.ListPanel != null)
            {
                this.ListPanel.Refresh(false);
            }
        }

        public void RefreshDetailLists()
        {
            if (detailPanel != null)
                detailPanel.RefreshLists();
        }

        /// <summary>
        /// With no title given, the detail's title is used. The tab's item id comes from the open
        /// detail. Without a detail it comes from id, where 0 or a negative value becomes -1: id 0
        /// gives -1, and id 42 gives 42.
        /// </summary>
        public void SetDesktopPageValues(string title = "")
        {
            if (PrilatixDesktopPage != null)
            {
                if (string.IsNullOrEmpty(title) && detailPanel != null)
                    title = detailPanel.InitTitle();

                if (detailPanel == null)
                    PrilatixDesktopPage.TabSettings.itemId = id <= 0 ? -1 : id;
                else
                    PrilatixDesktopPage.TabSettings.itemId = detailPanel.Id_obj;

                PrilatixDesktopPage.TabSettings.title = title;
                PrilatixDesktopPage.SetTitle(PrilatixDesktopPage.TabSettings.title);
            }
        }

        /// <summary>
        /// Turns a SizeMode into splitter sizes for the current width. With a preview in Panel2 the
        /// sizes are left alone and only the list style is updated. Example for width 1200: small =
        /// min(400, 300) = 300. Small gives a 300 px list and a detail of at least 900. Medium
        /// gives a 300 px list, or 600 on Mac, and a detail of at least 600. Large gives max =
        /// min(400, 500) = 400, an 800 px list and a detail of at least 400.
        /// </summary>
        public void SetLayoutMode(MainListPanel.SizeMode mode)
        {
            bool is_mac = PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac;

            int width = Splitter.Bounds.Width;
            // A negative width means the splitter has no bounds yet, so the method returns without
            // restyling the list.
            if (width < 0) return;

            int small = Math.Min(width / 3, 300); // no more than a third of the pane
            if (Splitter.Panel2 as PreviewPanel<T> == null)
            {
                // With no real detail, or when DetailClosed is asked for, the list gets the full
                // width. ListingMode is forced to DetailClosed whatever mode was requested.
                if (Splitter.Panel2 == null || Splitter.Panel2 as PixelLayout != null || mode == MainListPanel.SizeMode.DetailClosed)
                {
                    Splitter.Panel1MinimumSize = 1;
                    Splitter.Panel1.Width = width;
                    Splitter.Panel2MinimumSize = 0;
                    ListPanel.ListingMode = MainListPanel.SizeMode.DetailClosed;
                }
                else
                {
                    switch (mode)
                    {
                        // Fullscreen means the right-hand panel gets the whole width: the list
                        // shrinks to 1 px and Panel2 is held at the rest.
                        case MainListPanel.SizeMode.Fullscreen:
                            Splitter.Panel1MinimumSize = 1;
                            Splitter.Panel1.Width = 1;
                            Splitter.Panel2MinimumSize = (width - 1);
                            break;

                        case MainListPanel.SizeMode.Small:
                            Splitter.Panel1MinimumSize = small;
                            Splitter.Panel1.Width = small;
                            Splitter.Panel2MinimumSize = width - small;
                            break;

                        case MainListPanel.SizeMode.Medium:
                            Splitter.Panel1MinimumSize = is_mac ? (width / 2) : small;
                            Splitter.Panel1.Width = is_mac ? (width / 2) : small;
                            Splitter.Panel2MinimumSize = width / 2;
                            break;

                        case MainListPanel.SizeMode.Large:
                            {
                                int max = Math.Min(width / 3, 500); // no more than a third of the pane
                                Splitter.Panel1MinimumSize = is_mac ? (width / 2) : small;
                                Splitter.Panel1.Width = width - max;
                                Splitter.Panel2MinimumSize = max;
                            }
                            break;

                        default:
                            break;
                    }
                }
            }

            this.ListPanel.ChangeStyle();
        }

        /// <summary>
        /// Returns true when it switches into Fullscreen and false when it leaves. On leaving,
        /// DetailClosed, Small and Medium are restored as they were, and Large or any other value
        /// becomes Large. Entering from DetailClosed with no detail open still ends in
        /// DetailClosed, because SetLayoutMode forces that mode.
        /// </summary>
        public bool ToggleFullscreen()
        {
            switch (ListPanel.ListingMode)
            {
                case MainListPanel.SizeMode.DetailClosed:
                case MainListPanel.SizeMode.Small:
                case MainListPanel.SizeMode.Medium:
                case MainListPanel.SizeMode.Large:
                    prevFullscreen = ListPanel.ListingMode;
                    ListPanel.ListingMode = MainListPanel.SizeMode.Fullscreen;
                    SetLayoutMode(ListPanel.ListingMode);
                    return true;

                case MainListPanel.SizeMode.Fullscreen:
                    switch (prevFullscreen)
                    {
                        case MainListPanel.SizeMode.DetailClosed:
                        case MainListPanel.SizeMode.Small:
                        case MainListPanel.SizeMode.Medium: ListPanel.ListingMode = prevFullscreen; break;
                        case MainListPanel.SizeMode.Large:
                        default: ListPanel.ListingMode = MainListPanel.SizeMode.Large; break;
                    }
                    SetLayoutMode(ListPanel.ListingMode);
                    return false;
            }
            // Reached for a ListingMode outside the listed cases, such as the enum's zero value.
            // Nothing changes then.
            return false;
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Handles the list's CloseDetail event. After the attempt, the list is told whether bulk
        /// editing is now allowed.
        /// </summary>
        protected void _listPanel_CloseDetail(object sender, Prilatix.EventArgs.Object e)
        {
            TryCloseDetail();
            ListPanel.CanBulkEdit(IsDetailClosed);
        }

        /// <summary>
        /// A null dictionary, a missing key or a value that cannot be converted all yield 0,
        /// because the exception is swallowed.
        /// </summary>
        protected int GetDraftId(Dictionary<string, object> keyValues)
        {
            int draft_id = 0;
            try
            {
                draft_id = Convert.ToInt32(keyValues["draft_id"]);
            }
            catch { }
            return draft_id;
        }

        /// <summary>
        /// Ends the ignore window started by ResizingDone, so that Resize reacts again.
        /// </summary>
        protected void IgnoreDone(object sender, ElapsedEventArgs e)
        {
            ignoreTimer.Stop();
            this.shouldResize = true;
        }

        protected override void OnShown(System.EventArgs e)
        {
            base.OnShown(e);
            Tag = (float)0.5;
            Style = "animateOpacity";
        }

        /// <summary>
        /// Debounces size changes. They are ignored before the first detail opens and during the
        /// ignore window. Invoke runs synchronously, so the ignore flag is set before it is
        /// checked. Only when a detail is open, and on Mac the list width changed by more than 1
        /// px, is BeforeResize called. The timer is then restarted, so ResizingDone fires 300 ms
        /// after the last qualifying event.
        /// </summary>
        protected void Resize(object sender, EventArgs e)
        {
            if (shouldResize && resizeEventHandlerSet)
            {
                bool ignore = false;
                Application.Instance.Invoke(() =>
                {
                    bool change = true;
                    if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac)
                        change = (ListPanel.Size.Width - listSize.Width) > 1 || (ListPanel.Size.Width - listSize.Width) < -1;
                    if (detailPanel != null && change)
                        detailPanel.BeforeResize();
                    else
                        ignore = true;
                });
                if (!ignore)
                {
                    resizeTimer.Stop();
                    resizeTimer.Start();
                }
            }
        }

        /// <summary>
        /// System.Timers raises Elapsed on a pool thread, so all control work is marshalled through
        /// Invoke. The method picks the mode again, reapplies the sizes, records the list size and
        /// shows the detail again. Exceptions in that block are swallowed. It then starts the 300
        /// ms ignore window.
        /// </summary>
        protected void ResizingDone(object sender, ElapsedEventArgs e)
        {
            resizeTimer.Stop();
            if (resizeEventHandlerSet)
            {
                Application.Instance.Invoke(() =>
                {
                    try
                    {
                        this.shouldResize = false;
                        SetDetailExpanded();
                        SetLayoutMode(ListPanel.ListingMode);
                        listSize = ListPanel.Size;
                        if (detailPanel != null)
                        {
                            detailPanel.Visible = true;
                            detailPanel.AfterResize();
                        }
                    }
                    catch { }
                });
            }
            this.shouldResize = false;
            ignoreTimer.Stop();
            ignoreTimer.Start();
        }

        /// <summary>
        /// Chooses the mode from what Panel2 holds. No real detail gives DetailClosed. A previous
        /// mode that is set and is not DetailClosed is restored. Anything else falls back to Large.
        /// </summary>
        protected void SetDetailExpanded()
        {
            if (Splitter.Panel2 == null || Splitter.Panel2 as PixelLayout != null)
            {
                ListPanel.ListingMode = MainListPanel.SizeMode.DetailClosed;
            }
            else if (ListPanel.PrevListingMode != 0 && ListPanel.PrevListingMode != MainListPanel.SizeMode.DetailClosed)
            {
                ListPanel.ListingMode = ListPanel.PrevListingMode;
            }
            else
            {
                ListPanel.ListingMode = MainListPanel.SizeMode.Large;
                ListPanel.SetLayoutSize(12, true);
            }
        }

        /// <summary>
        /// Installs detailPanel, which must not be null, into Panel2 and lays it out. The minimum
        /// size for the right pane comes from the primary screen. A working width of 1920 gives
        /// maxSize 1470 and a minimum of 300 + 585 = 885. A width of 700 gives 250 and a minimum of
        /// 300. SetLayoutMode then applies the sizes for the chosen mode.
        /// </summary>
        protected async void SetLayout()
        {
            Splitter.Panel1.Width = 400;
            Splitter.Panel2MinimumSize = 0;
            Splitter.Panel2.Visible = false;
            float maxSize = Screen.PrimaryScreen.WorkingArea.Width - 450;
            if (maxSize > 300)
                Splitter.Panel2MinimumSize = (int)(300 + (maxSize - 300) / 2);
            else
                Splitter.Panel2MinimumSize = 300;
            if (!Splitter.Panel2.Visible)
                Splitter.Panel2.Visible = true;

            // A panel is new when its object's mobile_sync status is New.
            this.IsNew = detailPanel.Object.mobile_sync == ObjectStatus.New;

            Splitter.Panel2 = detailPanel;
            detailPanel.InitTitle();
            // A detail opened while only the list was showing starts in Large.
            if (ListPanel.ListingMode == MainListPanel.SizeMode.DetailClosed)
            {
                ListPanel.ListingMode = MainListPanel.SizeMode.Large;
            }
            SetLayoutMode(ListPanel.ListingMode);

            int currentObjectId = detailPanel.Id_obj;

            // The method is async void, so this delay does not hold up the caller. The refresh is
            // skipped if the detail was closed in the meantime or now shows another object.
            await Task.Delay(1000);
            if (detailPanel != null && !detailPanel.Closed && currentObjectId == detailPanel.Id_obj)
                detailPanel.RefreshContent();
        }

        /// <summary>
        /// The first call turns on resize handling. If the open detail refuses to close, nothing
        /// opens. The order matters: CreateDetailPanel must assign detailPanel before
        /// SetDesktopPageValues and SetLayout read it.
        /// </summary>
        protected void ShowDetailPanel(int id, Dictionary<string, object> keyValues)
        {
            if (!resizeEventHandlerSet)
            {
                resizeEventHandlerSet = true;
            }

            if (!TryCloseDetail())
                return;

            CreateDetailPanel(id, keyValues);
            SetDesktopPageValues();
            SetLayout();
        }

        /// <summary>
        /// Implementations must assign detailPanel, because ShowDetailPanel reads it straight
        /// afterwards.
        /// </summary>
        protected abstract void CreateDetailPanel(int id, Dictionary<string, object> keyValues);

        /// <summary>
        /// Handles a selection from the list. The ids are compared as strings, and if the selection
        /// is already open nothing happens. An internal fill opens in its own modal form and leaves
        /// the splitter unchanged. Any other item opens as a detail with its draft_id, and the
        /// layout is then reapplied, using Large if the list was in DetailClosed.
        /// </summary>
        protected virtual void ValueChanged(object sender, Prilatix.EventArgs.Object e)
        {
            T args = ((T)e.Data);
            if (detailPanel != null)
            {
                if (detailPanel.Id_obj.ToString() == args.id.ToString())
                {
                    return;
                }
            }
            if (args as BaseFill != null && (args as BaseFill)._internal)
            {
                FormObjectModal<InteralFill> m = new FormObjectModal<InteralFill>(new InternalFillDetailPanel((args as BaseFill).id, (args as BaseFill).fill_id));
                m.Show();
            }
            else
            {
                ShowDetailPanel(args.id, new Dictionary<string, object> { { "draft_id", args.draft_id } });

                // This is a HACK to trigger layout change on expanse of side-pane
                Splitter.Panel2.Visible = false;
                Splitter.Panel2.Visible = true;

                if (ListPanel.ListingMode == MainListPanel.SizeMode.DetailClosed)
                {
                    ListPanel.ListingMode = MainListPanel.SizeMode.Large;
                }

                SetLayoutMode(ListPanel.ListingMode);
            }
        }

        protected virtual void ViewDidLoad()
        {
        }

        #endregion Protected Methods

        #region Private Methods

        /// <summary>
        /// Runs once, from InitAsync. Both timers are created stopped. The starting mode is
        /// DetailClosed with no item, Fullscreen for a new item, Large for the discussion section
        /// and Medium otherwise. Exactly one of three paths follows: install the given detail, open
        /// the given id, or show only the list. Content is set last, which marks initialisation as
        /// done for InitAsync.
        /// </summary>
        private void Init()
        {
            this.Style = "unified";
            resizeTimer = new Timer(300) { Enabled = false };
            ignoreTimer = new Timer(300) { Enabled = false };
            resizeTimer.Elapsed += ResizingDone;
            ignoreTimer.Elapsed += IgnoreDone;

            if (detailPanel != null && detailPanel.Object.mobile_sync == ObjectStatus.New)
            {
                IsNew = true;
            }
            else
            {
                // Using |= keeps a true value and adds the id -1 case.
                IsNew |= id == -1;
            }
            if (this.detailPanel == null && id == 0)
            {
                initWithMode = MainListPanel.SizeMode.DetailClosed;
            }
            else if (IsNew)
            {
                initWithMode = MainListPanel.SizeMode.Fullscreen;
            } else if (this as SectionDiscussion != null) {
                initWithMode = MainListPanel.SizeMode.Large;
            }
            else
            {
                initWithMode = MainListPanel.SizeMode.Medium;
            }

            // Preset detailpanel to splitter - always visible incase of multitasking
            Splitter.Panel2 = new PixelLayout() { BackgroundColor = ColorHelper.AdamS_BackgorundColor };
            Splitter.Panel2.Visible = false;

            if (detailPanel != null)
            {
                this.id = detailPanel.Id_obj;
                SetDesktopPageValues();
                SetLayout();
            }
            else if (id != 0)
            {
                ShowDetailPanel(id, keyValues);
                keyValues = null;
            }
            else
            {
                // The placeholder is in Panel2, so SetLayoutMode switches the list to DetailClosed
                // and gives it the full width.
                SetLayoutMode(ListPanel.ListingMode);
            }

            Content = Layout;
            ViewDidLoad();
        }

        /// <summary>
        /// Returns true when no detail is open or when the open one really closed, and false
        /// otherwise. closeChoosen is cleared first and only CloseAction's detail branch sets it,
        /// so a back action that does not reach CloseAction counts as refused. A synced object is
        /// asked through OnBackPressed, while an unsynced one is closed directly. closeLayout is
        /// cleared because the caller lays out a new detail straight away.
        /// </summary>
        private bool TryCloseDetail()
        {
            if (Splitter.Panel2 as IMainDetailPanel != null)
            {
                ValroRo.IObjectFields iobj = Splitter.Panel2 as ValroRo.IObjectFields;
                if (iobj != null && iobj.ObjectSynced)
                {
                    closeChoosen = false; closeLayout = false;
                    if (detailPanel != null)
                    {
                        detailPanel.OnBackPressed();
                    }

                    if (!closeChoosen)
                        return false;
                }
                else
                {
                    closeChoosen = false; closeLayout = false;
                    if (detailPanel != null)
                        CloseAction();
                    if (!closeChoosen)
                        return false;
                }
            }
            return true;
        }

        #endregion Private Methods
    }

    /// <summary>
    /// Request section. A plain selection shows the request in a preview beside the list. Expanding
    /// the preview, a temp action or an already open detail leads to the full detail panel through
    /// the base ValueChanged. New requests open in a modal window or through the catalog.
    /// </summary>
    public class SectionRequest : SectionPanel<Prilatix.Request>
    {
        #region Protected Fields

        /// <summary>
        /// Runs once at the end of Init through ViewDidLoad and is then cleared.
        /// SectionRequestCatalog sets it.
        /// </summary>
        protected Action ViewDidLoadAction;

        #endregion Protected Fields

        #region Public Properties

        public override Section SectionId
        {
            get
            {
                return Section.Request;
            }
        }

        public override string TabIconPath
        {
            get { return "RenlaVio.Resources.fa_black.small.check-circle-o.png"; }
        }

        public override string Title
        {
            get { return Language.Translate("prilatix_request_lbl"); }
        }

        #endregion Public Properties

        #region Protected Properties

        /// <summary>
        /// Built with the value initWithMode has on first access. LayoutModeChanged reapplies the
        /// splitter sizes. TempAction calls the base ValueChanged directly, skipping the preview,
        /// so the request opens as a full detail.
        /// </summary>
        protected override MainListPanel ListPanel
        {
            get
            {
                if (_listPanel == null)
                {
                    _listPanel = new RequestListPanel(initWithMode)
                    {
                        AddFromCatalog = async () =>
                        {
                            await navigationService.NavigateToSection(Section.ReqCatalog, false);
                        }
                    };
                    _listPanel.ValueChanged += ValueChanged;
                    _listPanel.SizeChanged += this.Resize;
                    _listPanel.AddClicked += _listPanel_AddClicked;
                    _listPanel.CloseDetail += _listPanel_CloseDetail;
                    _listPanel.LayoutModeChanged += (sender, e) =>
                    {
                        SetLayoutMode(_listPanel.ListingMode);
                    };
                    _listPanel.RowEdited += _listPanel_RowEdited;
                    _listPanel.TempAction = item =>
                    {
                        Prilatix.Request request = item as Prilatix.Request;
                        if (request != null)
                        {
                            base.ValueChanged(_listPanel, new Prilatix.EventArgs.Object(request));
                        }
                    };
                }
                return _listPanel;
            }
        }

        #endregion Protected Properties

        #region Public Constructors

        public SectionRequest(RequestDetailPanel detailPanel)
            : base(detailPanel)
        {
        }

        public SectionRequest(int id = 0, Dictionary<string, object> keyValues = null)
            : base(id, keyValues)
        {
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Permission is checked per request type through Request.CanCreate, not through the base
        /// module check. With more than one type, a modal dialog asks for a type. Choosing catalog
        /// closes any open detail, unless it refuses, and shows the catalog with a Small list. With
        /// one type, that type is taken. The request opens in a modal window only if a type was set
        /// and access is granted. Otherwise the unused panel is disposed.
        /// </summary>
        public override async void AddNewItem()
        {
            RequestDetailPanel newRequestPanel = new RequestDetailPanel(-1, "", "", 0, 0);
            List<ValroRo.InovaObject> types = EnumManager.RequestType;
            if (types.Count > 1)
            {
                DialogRadioButton dialog = new DialogRadioButton(Language.Translate("req_request_newTitle_lbl"), Language.Translate("cm_filter_type"), types);
                dialog.SavePressed += (sender, e) =>
                {
                    if (e.Data.ToString() == "catalog")
                    {
                        IMainDetailPanel test = Splitter.Panel2 as IMainDetailPanel;
                        if (test != null)
                        {
                            closeChoosen = false; closeLayout = false;
                            test.OnBackPressed();

                            if (!closeChoosen)
                                return;
                        }
                        RequestCatalogPanel catalogPanel = new RequestCatalogPanel(this);
                        Splitter.Panel2 = catalogPanel;
                        ListPanel.ListingMode = MainListPanel.SizeMode.Small;
                        SetLayoutMode(ListPanel.ListingMode);
                    }
                    else
                    {
                        newRequestPanel.Object.type = e.Data.ToString();
                    }
                };
                dialog.ShowModal();
            }
            else
            {
                newRequestPanel.Object.type = types[0].id.ToString();
            }

            bool access = Prilatix.Request.CanCreate(newRequestPanel.Object.type, () =>
            {
                MessageBox.Show(Language.Translate("prilatix_default_perm_denied"), MessageBoxType.Information);
            });
            if (!string.IsNullOrEmpty(newRequestPanel.Object.type) && access)
            {
                await navigationService.NavigateToObjectModal<Prilatix.Request>(newRequestPanel);
            }
            else
            {
                newRequestPanel.DetachAndDispose(true);
            }
        }

        /// <summary>
        /// Acts only on a full RequestDetailPanel. Panel2 is emptied first, so the ValueChanged
        /// call that follows takes its preview branch and the same request shows in the preview.
        /// The old panel is disposed after that.
        /// </summary>
        public override async void CollapseDetail()
        {
            Control detail = this.Splitter.Panel2;
            RequestDetailPanel req = detail as RequestDetailPanel;
            if (req != null)
            {
                Splitter.Panel2.Visible = false;
                Splitter.Panel2MinimumSize = 0;
                Splitter.Panel2.Width = 0;
                Splitter.Panel2 = null;
                await Task.Delay(10);
                ValueChanged(this, new Prilatix.EventArgs.Object(req.Object));
                req.DetachAndDispose(false);
                detailPanel = null;
            }
        }

        /// <summary>
        /// Replaces whatever Panel2 holds, typically the catalog, with a new request built from a
        /// template and a company. The tab is marked with item id -1. SetLayout lays out with the
        /// list's current mode, and Small is assigned after it.
        /// </summary>
        public void OpenFromCatalog(int template, int company)
        {
            Container c = Splitter.Panel2 as Container;
            if (c != null)
            {
                c.DetachAndDispose(true);
            }
            detailPanel = new RequestDetailPanel(-1, template, company);
            detailPanel.SetSectionPanel(this);
            if (this.PrilatixDesktopPage != null)
            {
                this.PrilatixDesktopPage.TabSettings.itemId = -1;
                this.PrilatixDesktopPage.TabSettings.title = detailPanel.InitTitle();
                this.PrilatixDesktopPage.SetTitle(this.PrilatixDesktopPage.TabSettings.title);
            }
            SetLayout();
            ListPanel.ListingMode = MainListPanel.SizeMode.Small;
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// The draft id comes from keyValues and is 0 when it is missing.
        /// </summary>
        protected override void CreateDetailPanel(int id, Dictionary<string, object> keyValues)
        {
            detailPanel = new RequestDetailPanel(this, id, "", "", 0, 0, GetDraftId(keyValues));
        }

        /// <summary>
        /// A null request, such as a cleared selection, removes Panel2 entirely. When a full detail
        /// is open, the base path is used unless the same id is already shown. Otherwise the shared
        /// preview is loaded with the request. Its handlers are wired only once, when it is
        /// created.
        /// </summary>
        protected override async void ValueChanged(object sender, Prilatix.EventArgs.Object e)
        {
            Prilatix.Request args = ((Prilatix.Request)e.Data);
            if (args == null)
            {
                if (Splitter.Panel2 != null)
                {
                    Splitter.Panel2.Visible = false;
                    Splitter.Panel2MinimumSize = 0;
                    Splitter.Panel2.Width = 0;
                    Splitter.Panel2 = null;
                }
                return;
            }
            if (Splitter.Panel2 as RequestDetailPanel != null)
            {
                if (detailPanel != null)
                {
                    if (detailPanel.Id_obj.ToString() == args.id.ToString())
                    {
                        return;
                    }
                }
                base.ValueChanged(sender, new Prilatix.EventArgs.Object(args));
            }
            else
            {
                if (previewPanel == null)
                {
                    previewPanel = new RequestPreview();
                    previewPanel.ExpandClicked += PreviewPanel_ExpandClicked;
                    previewPanel.ObjectSaved += PreviewPanel_ObjectSaved;
                    previewPanel.CloseClicked += PreviewPanel_CloseClicked;
                }

                // The preview is installed and sized only if it is not already in Panel2. A
                // repeated selection just reloads its content.
                if (!(Splitter.Panel2 as RequestPreview != null))
                {
                    Splitter.Panel2 = previewPanel;
                    Splitter.Panel2.Visible = false;
                    Splitter.Panel1MinimumSize = 400;
                    Splitter.Panel2MinimumSize = 350;
                    Splitter.Panel2.Width = 400;
                    Splitter.Panel2.Visible = true;
                }

                await previewPanel.InitAsync(args, new System.Threading.CancellationTokenSource().Token);
            }
        }

        protected override void ViewDidLoad()
        {
            if (ViewDidLoadAction != null)
            {
                ViewDidLoadAction();
                ViewDidLoadAction = null;
            }
        }

        #endregion Protected Methods

        #region Private Methods

        private void _listPanel_AddClicked(object sender, string e)
        {
            AddNewItem();
        }

        /// <summary>
        /// Reloads the preview with the edited row while a preview is shown. A row index outside
        /// the data store, or a row that is not a request, is skipped.
        /// </summary>
        private async void _listPanel_RowEdited(object sender, int row)
        {
            RequestPreview preview = Splitter.Panel2 as RequestPreview;
            if (preview != null)
            {
                IList<Eto.Forms.IListItem> dataStore = ListPanel.Table.DataStore as IList<Eto.Forms.IListItem>;
                if (dataStore != null)
                {
                    Prilatix.Request request = null;
                    try
                    {
                        request = dataStore[row] as Prilatix.Request;
                    }
                    catch { }
                    if (request != null)
                    {
                        await preview.InitAsync(request, new System.Threading.CancellationTokenSource().Token);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the preview from the splitter. The previewPanel field keeps the instance, so
        /// ValueChanged reuses it later.
        /// </summary>
        private void PreviewPanel_CloseClicked(object sender, EventArgs e)
        {
            Splitter.Panel2.Visible = false;
            Splitter.Panel2MinimumSize = 0;
            Splitter.Panel2.Width = 0;
            Splitter.Panel2 = null;
        }

        /// <summary>
        /// Opens the previewed request as a full detail through the base path.
        /// </summary>
        private void PreviewPanel_ExpandClicked(object sender, Prilatix.Request e)
        {
            base.ValueChanged(sender, new Prilatix.EventArgs.Object(e));
        }

        /// <summary>
        /// ListPanel is built as a RequestListPanel by the getter above, so the cast holds here.
        /// </summary>
        private void PreviewPanel_ObjectSaved(object sender, Prilatix.Request item)
        {
            (ListPanel as RequestListPanel).ContinueBulkEditing<Prilatix.Request>();
        }

        #endregion Private Methods
    }

    /// <summary>
    /// Request section that opens with the catalog taking the right-hand pane and the list shrunk
    /// to 1 px.
    /// </summary>
    public class SectionRequestCatalog : SectionRequest
    {
        #region Protected Properties

        protected override int DetailOpenInitDelay
        {
            get
            {
                return 500;
            }
        }

        #endregion Protected Properties

        #region Public Constructors

        /// <summary>
        /// The catalog is created here, but it is installed in ViewDidLoadAction. Init puts the
        /// placeholder into Panel2, and the action runs after that, so the catalog replaces the
        /// placeholder. Reading ListPanel here builds the list before Init sets initWithMode.
        /// </summary>
        public SectionRequestCatalog()
            : base()
        {
            RequestCatalogPanel catalogPanel = new RequestCatalogPanel(this);
            ListPanel.ListingMode = MainListPanel.SizeMode.Fullscreen;
            ViewDidLoadAction = () =>
            {
                IMainDetailPanel test = Splitter.Panel2 as IMainDetailPanel;
                if (test != null)
                {
                    closeChoosen = false; closeLayout = false;
                    test.OnBackPressed();

                    if (!closeChoosen)
                        return;
                }
                // The catalog is neither a PixelLayout nor a preview, so SetLayoutMode applies
                // Fullscreen. The list shrinks to 1 px and the catalog gets the rest of the width.
                Splitter.Panel2 = catalogPanel;
                ListPanel.ListingMode = MainListPanel.SizeMode.Fullscreen;
                SetLayoutMode(ListPanel.ListingMode);
            };
        }

        #endregion Public Constructors
    }
}
