/*
 * Abstract Eto.Forms panel that lists one section's records in a PrilatixGrid, with two search
 * bars, saved filter buttons, tab or radio filters, paging, listing-size buttons and a bulk-edit
 * mode. Subclasses supply the manager type through Init<T>, the default columns, filter scopes,
 * radio group and per-item hooks. The MainContentManager kept in BaseManager holds the query state
 * that every refresh reads: limit, offset, user filters and quick filters. Typing restarts a 500
 * ms timer whose PerformSearch runs off the UI thread, asks BaseManager for rows and a total, lets
 * the subclass fill Items, then updates paging and selection through Application.Instance.Invoke.
 * Menus, buttons and checkboxes store their choices as DbSetting or SectionFilter rows and then
 * call FilterRefresh, which resets the offset, copies the filters into BaseManager and refreshes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using static Prilatix.Enums;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;

namespace RenlaVio
{
    /// <summary>
    /// The control tree is built lazily from the top: Root holds a colored strip, TitleLayout and
    /// Layout; Layout holds SearchLayout, TableFilterScrollable, TabLayout and ListMainPanelItem;
    /// the grid sits in TableLayout, but only after AttachTable has inserted it there.
    /// </summary>
    public abstract class MainListPanel : Panel
    {
        /// <summary>
        /// Adds a copy command to the given menu only when value is a string that is not null,
        /// empty or whitespace; any other value adds nothing. The menu label is the translated copy
        /// text followed by the value itself, so a long value makes a long menu entry.
        /// </summary>
        public static void AddCopyBtn(object value, ContextMenu menu)
        {
            var val = value as string;
            if (val != null && !string.IsNullOrWhiteSpace(val))
            {
                var copyDialogMenu = new Command((sender, e) =>
                                                 {
                                                     // The lambda captures val, so a click later copies
                                                     // the string as it was when the menu was built.
                                                     Clipboard.Instance.Text = val;
                                                 })
                                     {
                                         MenuText = Language.Translate("cdesk_default_copy") + ": " + val,
                                         Enabled = true
                                     };

                menu.Items.Add(copyDialogMenu);
            }
        }

        /// <summary>
        /// Maps the requested mode to a button tag and calls SetLayoutSize with ignoreEventHandler
        /// true, so no LayoutModeChanged is raised while constructing. Small uses tag 21 and Medium
        /// 11; every other mode, including Undefined, DetailClosed and Fullscreen, uses 12.
        /// </summary>
        protected MainListPanel(SizeMode mode)
        {
            if (mode == SizeMode.Small)
            {
                // SetLayoutSize reads SmBtn, MeBtn and LaBtn, so the three size buttons are
                // created here by GenButton while ListingMode is still Undefined; they start with
                // off images and SetLayoutSize then swaps in the right ones.
                SetLayoutSize(21, true);
            }
            else if (mode == SizeMode.Medium)
            {
                SetLayoutSize(11, true);
            }
            else
            {
                SetLayoutSize(12, true);
            }

            // Overwrites the mode that SetLayoutSize set; for example with Fullscreen the images
            // show the large button as on, while ListingMode keeps Fullscreen.
            ListingMode = mode;
        }

        public virtual string Title
        {
            // Needs BaseManager, which Init<T> sets; before that it is null and reading Title
            // throws NullReferenceException.
            get { return BaseManager.Title; }
        }

        /// <summary>
        /// Raised with a row index when the grid reports an edited row (through Table_RowEdited)
        /// and at the end of ContinueBulkEditing with the selected row.
        /// </summary>
        public EventHandler<Int32> RowEdited { get; set; }
        public EventHandler<Prilatix.EventArgs.Object> ValueChanged { get; set; }

        /// <summary>
        /// The grid's Parent tells whether it is already placed, so a second call inserts nothing.
        /// Both inserts go to index 0, so the header grid, inserted last, ends above the table
        /// item, and TablePagingLayout, which TableLayout starts with, is pushed below both.
        /// </summary>
        public void AttachTable()
        {
            if (Table.Parent == null)
            {
                TableLayout.Items.Insert(0, TableStackLayoutItem);
                TableLayout.Items.Insert(0, Table.HeaderGrid);
            }
        }

        /// <summary>
        /// Undoes AttachTable in the same index order: the first RemoveAt(0) takes the header grid,
        /// the second the table item, and each control is detached so AttachTable can insert it
        /// again later. It relies on items 0 and 1 still being what AttachTable put there.
        /// </summary>
        public void DetachTable()
        {
            if (Table.Parent != null)
            {
                TableLayout.Items.RemoveAt(0);
                ((Control)Table.HeaderGrid).Detach();

                TableLayout.Items.RemoveAt(0);
                ((Control)Table).Detach();
            }
        }

        /// <summary>
        /// While the grid is sealed in bulk edit, only shows the finish-bulk-edit message on the UI
        /// thread and changes no filter state. Otherwise it resets paging, copies the quick filter
        /// and the selected saved filter into BaseManager, and starts Refresh without awaiting it,
        /// so it returns before the data reloads.
        /// </summary>
        public virtual void FilterRefresh(Boolean tabbar = true, Boolean clearSearchBar = false)
        {
            if (Table.IsSealed)
            {
                Application.Instance.Invoke(() =>
                {
                    return MessageBox.Show(Language.Translate("cdesk_finish_bulk_edit"));
                });

                return;
            }

            // Every filter change restarts at the first page, so an offset from the previous
            // result cannot point past the end of the new one.
            BaseManager.LimitOffset = 0;
            
            // IgnoreSearch keeps the search bars' TextChanged handlers from restarting the
            // debounce timer for the text cleared here; the Refresh below already runs the search.
            if (clearSearchBar)
            {
                IgnoreSearch = true;
                SearchBar1.Text = "";
                SearchBar2.Text = "";
            }

            // The grid's quick filter pair is split: Item1 goes to QuickFilter and Item2 to
            // QuickFilterJoinClause.
            BaseManager.QuickFilter = Table.QuickFilter.Item1;
            BaseManager.QuickFilterJoinClause = Table.QuickFilter.Item2;

            // A selected saved filter supplies both query and joins; with none selected both are
            // emptied, so an earlier filter does not stay in force.
            if (SelectedFilter != null && BaseManager != null)
            {
                BaseManager.UserFilters = SelectedFilter.query;
                BaseManager.UserFiltersJoinClause = SelectedFilter.joins;
            }
            else if (BaseManager != null)
            {
                BaseManager.UserFilters = "";
                BaseManager.UserFiltersJoinClause = "";
            }

            Refresh(tabbar);

            if (clearSearchBar)
            {
                // The flag drops back once the cleared text has been set, so later typing restarts
                // the timer as usual.
                IgnoreSearch = false;
            }
        }

        /// <summary>
        /// Loads up to 10000 records for an export without changing what the grid shows. It saves
        /// BaseManager.limit and LimitOffset, runs the same refresh or search with limit 10000 and
        /// offset 0 on a background task, gives an IList result to the ExportDialog, then restores
        /// the paging values and reloads the current page on another task. The progress dialog is
        /// closed on the UI thread on both the success and failure paths.
        /// </summary>
        public void GenerateExport1()
        {
            var dialog = new DialogProgressBar(Language.Translate("cdesk_loading_lbl"));
            dialog.ShowModalAsync();

            // Search text is read here on the UI thread, before the background work starts.
            var searchFor = SearchBar1.Text;
            var tagId = 0;

            try
            {
                // If GetTagId throws, for example when the radio key is not a number, the export
                // keeps tag 0.
                tagId = GetTagId();
            }
            catch
            {
            }

            // Created on the UI thread because it is a control; the background task only assigns
            // its Items.
            var exportDialog = new ExportDialog(Section, Title, Table.ColumnsConfig);


            Task.Factory.StartNew(() =>
            {
                var prevlimit = BaseManager.limit;
                var prevOffset = BaseManager.LimitOffset;
                try
                {
                // 10000 caps the export size, and offset 0 starts at the first record whatever
                // page the user is on.
                BaseManager.limit = 10000;
                BaseManager.LimitOffset = 0;

                if (String.IsNullOrEmpty(searchFor))
                {
                    BaseManager.Refresh();
                    BaseManager.SelectedTab(tagId);
                }
                else
                {
                    BaseManager.PerformSearch(searchFor, tagId, false, false);
                }

                // Only an IList result is handed over; any other result type leaves the dialog's
                // Items as the dialog set them.
                if (BaseManager.LastSearchResult is IList result)
                {
                    exportDialog.Items = result;
                }
                }
                catch
                {
                    // On failure the saved paging values come back and the progress dialog closes
                    // before the exception is rethrown, so the exception faults this background
                    // task instead of reaching the UI thread.
                    BaseManager.limit = prevlimit;
                    BaseManager.LimitOffset = prevOffset;
                    Application.Instance.Invoke(() => dialog.Close());
                    throw;
                }
                

                // Reloading the current page with the restored limit and offset runs on its own
                // task, so the export dialog can open without waiting for that reload.
                Task.Factory.StartNew(() =>
                {
                    BaseManager.limit = prevlimit;
                    BaseManager.LimitOffset = prevOffset;
                    
                    if (String.IsNullOrEmpty(searchFor))
                    {
                        BaseManager.Refresh();
                        BaseManager.SelectedTab(tagId);
                    }
                    else
                    {
                        BaseManager.PerformSearch(searchFor, tagId, false, false);
                    }
                });

                // Back on the UI thread the progress dialog closes first; the export dialog opens
                // modally only when it received at least one item.
                Application.Instance.Invoke(() =>
                {
                    dialog.Close();

                    if (exportDialog.Items.Count > 0)
                    {
                        exportDialog.ShowModal();
                    }
                });
            });
        }

        /// <summary>
        /// Rebuilds the search, title and main layouts only when ListingMode differs from the mode
        /// last handled here; a repeat call with the same mode returns at once. PrevListingMode
        /// starts as Undefined, so a panel whose mode is still Undefined is not rebuilt on its
        /// first call.
        /// </summary>
        public virtual void ChangeStyle()
        {
            if (PrevListingMode == ListingMode)
            {
                return;
            }

            PrevListingMode = ListingMode;

            // All three layouts are emptied first so the same cached child items can be added back
            // without duplicates.
            SearchLayout.Items.Clear();
            TitleLayout.Items.Clear();
            Layout.Items.Clear();

            Button reqCatalog = null;

            // For request lists with an enabled catalog and create rights, the catalog button is
            // taken out of its current parent first, so it can go back to the front of the toolbar
            // after the rebuild.
            if (this is RequestListPanel rlp && PrilatixApp.Config.GlobalSettings.request.catalog != null &&
                PrilatixApp.Config.GlobalSettings.request.catalog.enabled &&
                Acl.Access(Acl.Modules.request_reqCatalog, Acl.Action.Create))
            {
                reqCatalog = rlp.AddCatalogBtn;
                if (reqCatalog.VisualParent != null)
                {
                    reqCatalog.Detach();
                }
            }

            // Every listed mode gets the same arrangement. Fullscreen has no case, so in that mode
            // the three layouts stay empty after being cleared.
            switch (ListingMode)
            {
                case SizeMode.Undefined:
                case SizeMode.Small:
                case SizeMode.Medium:
                case SizeMode.Large:
                case SizeMode.DetailClosed:
                    InitControlsLayout();

                    // Children are re-added in the same order their getters use when first built:
                    // title strip then toolbar, search box then buttons, and the four sections of
                    // Layout from top to bottom.
                    TitleLayout.Items.Add(BulkEditLayoutItem);
                    TitleLayout.Items.Add(ToolbarLayout);

                    SearchLayout.Items.Add(SearchBoxItem);
                    SearchLayout.Items.Add(ControlsLayout);

                    Layout.Items.Add(SearchLayout);
                    Layout.Items.Add(TableFilterScrollable);
                    Layout.Items.Add(TabLayout);
                    Layout.Items.Add(ListMainPanelItem);

                    break;
            }

            // Inserted at index 0 only when it still has no parent, so the catalog button is never
            // added twice.
            if (reqCatalog != null && reqCatalog.VisualParent == null)
            {
                ToolbarLayout.Items.Insert(0, reqCatalog);
            }

            SetRowStyle();
        }

        /// <summary>
        /// Runs the subclass's one-time InitAsyncInternal on the first call only; the flag is set
        /// before the await, so a second call made during the first one skips it rather than
        /// running it twice. Every call then waits 500 ms, refreshes and attaches the grid, and
        /// AttachTable leaves an already placed grid alone.
        /// </summary>
        public virtual async Task InitAsync()
        {
            if (!inited)
            {
                inited = true;
                await InitAsyncInternal();
            }
            
            await Task.Delay(500);
            await Refresh();

            AttachTable();
        }

        /// <summary>
        /// Rebuilds the saved-filter buttons from the SectionFilter rows of this section.
        /// BaseManager's user filters are cleared first and set again only from a row with selected
        /// true, so with no selected row no saved filter applies. If several rows are marked
        /// selected, each gets the selected style and the last one read becomes SelectedFilter and
        /// sets the manager's filters.
        /// </summary>
        public void LoadFilters()
        {
            if (BaseManager != null)
            {
                BaseManager.UserFilters = "";
                BaseManager.UserFiltersJoinClause = "";
            }

            // The ? placeholder is a bound parameter, filled with the section's integer value.
            Filters = PrilatixRepository.Query<SectionFilter>("SELECT * FROM SectionFilter WHERE section = ?", (int)Section).ToList();
            SavedFiltes.Items.Clear();
            SelectedFilter = null;

            foreach (var filter in Filters)
            {
                //add filter
                var color = Eto.Drawing.Brushes.DarkGray.Color;
                // Defaults are dark gray background and white text; a stored color string that
                // Color.Parse cannot read throws, the exception is caught and the default stays.
                var font = Eto.Drawing.Brushes.White.Color;
                
                try
                {
                    color = Eto.Drawing.Color.Parse(filter.color);
                }
                catch { }
                
                try
                {
                    font = Eto.Drawing.Color.Parse(filter.fontColor);
                }
                catch { }
                
                // Each button's handler captures its own filter, because foreach gives a fresh
                // loop variable per iteration.
                var a = new Button(
                                   (s, e) =>
                                   {
                                       // A click first clears selected on every filter of the
                                       // section, then marks the clicked one unless it was already
                                       // SelectedFilter, so clicking the active filter again turns
                                       // it off. LoadFilters then rebuilds the buttons from the
                                       // stored flags and FilterRefresh applies them with a tab
                                       // bar rebuild.
                                       PrilatixRepository.Execute("UPDATE SectionFilter SET selected = ? WHERE section = ? ", false, (int)Section);

                                       if (SelectedFilter == null || (SelectedFilter != null && filter.id != SelectedFilter.id))
                                       {
                                           PrilatixRepository.Execute("UPDATE SectionFilter SET selected = ? WHERE id = ? ", true, filter.id);
                                       }

                                       LoadFilters();
                                       FilterRefresh(true);
                                   })
                    {
                        Text = filter.title,
                        BackgroundColor = color,
                        TextColor = font,
                        Font = FormHelper.SansProRegular,
                        Height = 25
                    };

                // The selected filter's button is 35 high instead of 25 and bold; this pass also
                // makes it SelectedFilter and pushes its query and joins into the manager.
                if (filter.selected)
                {
                    a.Height = 35;
                    a.Font = FormHelper.SansProBold;
                    SelectedFilter = filter;

                    if (BaseManager != null)
                    {
                        BaseManager.UserFilters = filter.query;
                        BaseManager.UserFiltersJoinClause = filter.joins;
                    }
                }

                a.Style = "rounded";
                SavedFiltes.Items.Add(a);
            }
        }

        /// <summary>
        /// Empty base handler; subclasses override it to react to keys.
        /// </summary>
        public virtual void OnKeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Runs one search pass and is called from background threads by the debounce timer and by
        /// _Refresh; every control access goes through Application.Instance.Invoke. SearchBar2's
        /// text takes priority over SearchBar1's and also sets ignoreFilter. Any exception in the
        /// method is caught and discarded, so a failed pass leaves the grid content as it was.
        /// </summary>
        public void PerformSearch()
        {
            try
            {
                // In bulk edit no search runs: typed text is cleared in both bars and a message
                // shown. Clearing fires TextChanged and restarts the timer, but that next pass
                // finds both bars empty and returns without another message.
                if (Table.IsSealed)
                {
                    if (!String.IsNullOrEmpty(SearchBar1.Text) || !String.IsNullOrEmpty(SearchBar2.Text))
                    {
                        try
                        {
                            Application.Instance.Invoke(() =>
                            {
                                SearchBar1.Text = "";
                                SearchBar2.Text = "";
                                MessageBox.Show(Language.Translate("cdesk_finish_bulk_edit"));
                            });
                        }
                        catch
                        {
                            
                        }
                    }

                    return;
                }
                
                // Values used when the UI block below cannot set them: empty text, tag -1 and
                // filters applied.
                var searchFor = "";
                var tagId = -1;
                var ignoreFilter = false;

                Application.Instance.Invoke(() =>
                {
                    ShowProgressBar();

                    searchFor = SearchBar1.Text;

                    // SearchBar2 text replaces SearchBar1 text and sets ignoreFilter, which goes
                    // to BaseManager.PerformSearch as its third argument.
                    if (!String.IsNullOrEmpty(SearchBar2.Text))
                    {
                        searchFor = SearchBar2.Text;
                        ignoreFilter = true;
                    }

                    try
                    {
                        // Any exception from GetTagId is caught, so tagId stays -1 when no tag can
                        // be read.
                        tagId = GetTagId();
                    }
                    catch
                    {
                    }
                });

                var sw = new Stopwatch();
                sw.Start();

                // The manager returns the total count, kept in TotalRecords; the paging handlers
                // and SetPagingCount use it as the upper bound.
                TotalRecords = BaseManager.PerformSearch(searchFor, tagId, ignoreFilter);
                sw.Stop();

                BaseManager.SetSearchResult(searchFor);

                // Abstract hook in which the subclass fills Items from BaseManager.
                UpdateTableData();

                // On the UI thread the paging label is updated and the selected cell saved and
                // restored around the data store check; DataStore is reset to Items only when the
                // grid has none.
                Application.Instance.Invoke(() =>
                {
                    
                    SetPagingCount();
                    Table.PreserveSelectedCell();

                    if (Table.DataStore == null)
                    {
                        Table.DataStore = Items;
                    }
                    
                    Table.SetPreserverdCell();
                });
                
                // IsInited turns true after the first completed pass; RadioGroupSelectedKeyChanged
                // ignores radio changes until then.
                if (!IsInited)
                {
                    IsInited = true;
                }

                // TableRefresh is raised on the calling background thread, not on the UI thread.
                TableRefresh?.Invoke(this, new Prilatix.EventArgs.Object(""));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Skips while the grid is sealed or in edit mode, so paging or filter changes do not
        /// replace rows under edit. Otherwise _Refresh runs on a thread-pool thread and the
        /// returned task completes when its search pass finishes.
        /// </summary>
        public virtual async Task Refresh(bool tabbar = false)
        {
            if (Table.IsSealed || Table.EditMode)
            {
                return;
            }

            await Task.Run(() =>
            {
                _Refresh(tabbar);
            });
        }

        /// <summary>
        /// Resets each column width to its default, or to 100 when the default is 0, then saves the
        /// column info through the grid and rebuilds the columns; enabled state and order are left
        /// as they are.
        /// </summary>
        public void ResetColumnsConfig()
        {
            foreach (var col in Columns.Columns)
            {
                col.Width = (col.DefaultWidth == 0) ? 100 : col.DefaultWidth;
            }

            Table.SaveColumnsInfo();
            Table.BuildColumns(true);
        }

        /// <summary>
        /// With hidden true the saved-filter buttons are shown and the filter panel dropped; with
        /// false the FilterPanel is shown instead. Setting FilterPanel to null clears TempFilter
        /// through its setter, TempFilter is cleared again here, and both empty
        /// BaseManager.UserFilters; LoadFilters then restores the selected saved filter's query, if
        /// any.
        /// </summary>
        public void ShowFilter(Boolean hidden)
        {
            TableFilterLayout.Items.Clear();

            if (hidden)
            {
                FilterPanel = null;
                TempFilter = "";

                // Height -1 lets the scrollable size itself again after its SizeChanged handler
                // may have fixed it at half of Layout.
                TableFilterScrollable.Height = -1;
                TableFilterLayout.Items.Add(SavedFiltes);

                LoadFilters();
            }

            if (!hidden)
            {
                // FilterPanel was nulled on the last hide, so reading it here builds a new panel
                // with the current SelectedFilter.
                TableFilterLayout.Items.Add(FilterPanel);
            }
        }

        /// <summary>
        /// Reading Root builds the whole lazy control tree on first use; any exception while
        /// setting Content is caught and ignored. Category panel filters are built only for
        /// sections that support the panel.
        /// </summary>
        public virtual void ShowView()
        {
            try
            {
                Content = Root;
            }
            catch { }

            if (CategoryPanelSupported)
            {
                InitFilter();
            }
        }

        /// <summary>
        /// Written by the constructor, SetLayoutSize and the fullscreen handlers; ChangeStyle
        /// compares it with PrevListingMode and GenButton reads it for the initial button images.
        /// </summary>
        public MainListPanel.SizeMode ListingMode { get; set; }


        /// <summary>
        /// Mode that ChangeStyle last laid out; starts as Undefined, the enum's default value.
        /// </summary>
        public MainListPanel.SizeMode PrevListingMode;

        public abstract MenuManager.Section Section { get; }



        public abstract string SyncKey { get; }

        /// <summary>
        /// Called on the UI thread by Table_SelectedItemsChanged with the selected item's key and
        /// doubleClick false.
        /// </summary>
        public abstract void RowClicked(string key, bool doubleClick);

        /// <summary>
        /// Given the selected item just before the panel switches to Fullscreen on a double click
        /// or on the grid's fullscreen request.
        /// </summary>
        public System.Action<object> TempAction { get; set; }

        public abstract void UpdateTableData();

        /// <summary>
        /// Set only by Init&lt;T&gt;; it is null until then, which _Refresh, InitControlsLayout and
        /// the paging handlers check before use.
        /// </summary>
        protected MainContentManager BaseManager { get; private set; }

        public bool IsInited;

        /// <summary>
        /// Stores the current selection as a string so SetSelectedKey can restore it after
        /// GenerateTabs rebuilds the tabs. A tab filter wins over the radio group, and a radio
        /// group without a selection stores "0"; with neither, SelectedKey keeps its old value.
        /// </summary>
        protected void GetSelectedKey()
        {
            if (tabFilter != null)
            {
                SelectedKey = tabFilter.GetSelectedId().ToString();
            }
            else if (RadioGroup != null)
            {
                SelectedKey = RadioGroup.SelectedKey;
                if (string.IsNullOrEmpty(SelectedKey))
                {
                    SelectedKey = "0";
                }
            }
        }

        /// <summary>
        /// With a tab filter returns its selected id. Otherwise Convert.ToInt32 on
        /// RadioGroup.SelectedKey gives 0 for a null key and throws FormatException for an empty or
        /// non-numeric one; callers catch this and keep their own default.
        /// </summary>
        protected virtual int GetTagId()
        {
            if (tabFilter != null)
            {
                return tabFilter.GetSelectedId();
            }

            return Convert.ToInt32(RadioGroup.SelectedKey);
        }

        /// <summary>
        /// Touches controls, so it has to run on the UI thread; background callers wrap it in
        /// Application.Instance.Invoke.
        /// </summary>
        protected void HideProgressBar()
        {
            Spinner.Visible = false;
            SpinnerMsg.Visible = false;
        }

        /// <summary>
        /// On a background task: saved filters are loaded on the UI thread first so SelectedFilter
        /// is known, then T is created with the selected filter's query, or an empty string, as
        /// constructor argument. If that throws, for example when T has no constructor taking a
        /// string, the parameterless constructor is used. Controls, tabs and the view are built
        /// afterwards on the UI thread because they read BaseManager.
        /// </summary>
        protected async Task Init<T>(bool useSwipeList = false) where T : MainContentManager, new()
        {
            await Task.Factory.StartNew(() =>
            {
                Application.Instance.Invoke(() =>
                {
                    // BaseManager is still null at this point, so LoadFilters cannot push the
                    // selected filter into it; passing the query to the constructor below covers
                    // that.
                    LoadFilters();
                    ShowProgressBar();
                });

                try
                {
                    BaseManager = (MainContentManager)(T)Activator.CreateInstance(typeof(T), (SelectedFilter != null ? SelectedFilter.query : ""));
                }
                catch
                {
                    BaseManager = (MainContentManager)new T();
                }

                Application.Instance.Invoke(() =>
                {
                    InitControlsLayout();
                    InitTabLayout();
                    ShowView();

                    if (ListingTitle != null)
                    {
                        try
                        {
                            // Reading Title needs the manager just created; any exception is
                            // caught and the label keeps its text.
                            ListingTitle.Text = BaseManager.Title;
                        }
                        catch { }
                    }
                });
            });
        }

        /// <summary>
        /// Merges saved column settings into the section's default columns. The JSON stored under
        /// SelectedColsId is read into a ColumnsConfig; a missing, empty or unreadable value leaves
        /// config null and the defaults apply unchanged. Columns disabled by ACL are removed first,
        /// so saved entries for them find no match and are skipped. SetOrder runs last in every
        /// case.
        /// </summary>
        protected virtual void InitColumnsConfig()
        {
            ColumnsConfig config = null;
            var configDB = PrilatixRepository.GetItem<DbSetting>((int)SelectedColsId);

            // TypeNameHandling.Auto lets the saved JSON name concrete column types, which the
            // deserializer then creates when they are column types.
            if (configDB != null && !string.IsNullOrEmpty(configDB.value))
            {
                var deserializeSetting = new Newtonsoft.Json.JsonSerializerSettings
                                         {
                                             TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto,
                                             SerializationBinder = new TableFilter.ConfigTypeBinder()
                                         };

                try
                {
                    // A deserialization error is caught and config stays null, so a damaged stored
                    // value falls back to the defaults instead of failing.
                    config = Newtonsoft.Json.JsonConvert.DeserializeObject<ColumnsConfig>(configDB.value, deserializeSetting);
                }
                catch { }
            }

            // Assigning _columns also ends the null check in the Columns getter, so that getter
            // runs this method only once.
            _columns = DefaultSectionColumns;
            _columns.Columns = _columns.Columns.Where(arg => !arg.DisabledByAcl).ToList();

            if (config != null)
            {
                var position = 0;

                foreach (var savedColumnKey in config.Columns)
                {
                    foreach (var column in _columns.Columns)
                    {
                        // Matching is by key. A saved entry with Width 0 on a column whose
                        // DefaultWidth is 0 gets width 100, while a saved width of 180 is kept as
                        // 180; Enabled and Order always come from the saved entry.
                        if (savedColumnKey.key == column.key)
                        {
                            column.Enabled = savedColumnKey.Enabled;
                            column.Order = savedColumnKey.Order;

                            column.Width = savedColumnKey.Width == 0 ?
                                           (column.DefaultWidth == 0 ? 100 : column.DefaultWidth) :
                                           savedColumnKey.Width;
                            break;
                        }
                    }

                    position++;
                }
            }

            _columns.SetOrder();
        }

        /// <summary>
        /// Saves the current tab or radio selection, lets the subclass rebuild its tabs, then
        /// restores the selection; any exception in these steps is caught and ignored so a failed
        /// rebuild does not stop initialisation.
        /// </summary>
        protected void InitTabLayout()
        {
            try
            {
                GetSelectedKey();
                GenerateTabs();
                SetSelectedKey();
            }
            catch { }
        }

        /// <summary>
        /// Handlers are attached on load and removed in OnUnLoad with the same list, so each load
        /// and unload pair leaves one subscription per event; a handler added here must also be
        /// removed there.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            Table.SelectionChanged     += Table_SelectedItemsChanged;
            Table.MouseDoubleClick     += Table_MouseDoubleClick;
            Table.ColumnsInfoSaved     += Table_ColumnsInfoSaved;
            Table.OnRefreshDataSet     += Table_OnRefreshDataSet;
            Table.RightCLick           += Table_RightClick;
            Table.EnterFullscreen      += _table_EnterFullscreen;
            Table.CreateNewRecordFromFilter += Table_CreateNewRecordFromFilter;
            Table.RowEdited += Table_RowEdited;
            Table.NextPage += Table_NextPage;
            Table.PrevPage += Table_PrevPage;
            Table.ResetColumnConfig += Table_ResetColumnConfig;
        }

        /// <summary>
        /// Mirror of OnLoad; keep both lists matched one to one.
        /// </summary>
        protected override void OnUnLoad(EventArgs e)
        {
            base.OnUnLoad(e);

            Table.SelectionChanged     -= Table_SelectedItemsChanged;
            Table.MouseDoubleClick     -= Table_MouseDoubleClick;
            Table.ColumnsInfoSaved     -= Table_ColumnsInfoSaved;
            Table.OnRefreshDataSet     -= Table_OnRefreshDataSet;
            Table.RightCLick           -= Table_RightClick;
            Table.EnterFullscreen      -= _table_EnterFullscreen;
            Table.CreateNewRecordFromFilter -= Table_CreateNewRecordFromFilter;
            Table.RowEdited -= Table_RowEdited;
            Table.NextPage -= Table_NextPage;
            Table.PrevPage -= Table_PrevPage;
            Table.ResetColumnConfig -= Table_ResetColumnConfig;
        }

        /// <summary>
        /// Acts only after the first search has completed and only when the key differs from the
        /// last one handled, so selecting the same radio again does nothing. It then refreshes
        /// without a tab bar rebuild and clears both search bars.
        /// </summary>
        protected void RadioGroupSelectedKeyChanged(object sender, EventArgs e)
        {
            if (IsInited && RadioGroup.SelectedKey != null && lastRadionGroupKey != RadioGroup.SelectedKey)
            {
                lastRadionGroupKey = RadioGroup.SelectedKey;
                FilterRefresh(false, true);
            }
        }

        protected void SetRowStyle()
        {
            switch (ListingMode)
            {
                case SizeMode.Undefined:
                    break;
                case SizeMode.Small:
                    break;

                case SizeMode.Medium:
                    break;

                case SizeMode.Large:
                    break;
                
                case SizeMode.DetailClosed:

                    break;
            }


        }

        /// <summary>
        /// Restores the key saved by GetSelectedKey: a tab filter selects by the key's integer
        /// value, and a conversion failure or unknown key is ignored; a radio group receives the
        /// string directly.
        /// </summary>
        protected void SetSelectedKey()
        {
            if (tabFilter != null)
            {
                try
                {
                    tabFilter.VerticalBar.SelectItemByKey(Convert.ToInt32(SelectedKey));
                }
                catch { }
            }
            else if (RadioGroup != null)
            {
                RadioGroup.SelectedKey = SelectedKey;
            }
        }

        protected void ShowProgressBar()
        {
            Spinner.Visible = true;
            SpinnerMsg.Visible = true;
        }

        protected virtual void TableIndexChanged()
        {
        }

        /// <summary>
        /// Ignored in bulk edit. Otherwise gives the selected item to TempAction, switches
        /// ListingMode to Fullscreen and raises LayoutModeChanged so listeners can rearrange the
        /// panel.
        /// </summary>
        private void _table_EnterFullscreen(object sender, System.EventArgs e)
        {
            if (_table.BulkEdit)
            {
                return;
            }

            TempAction?.Invoke(Table.SelectedItem);

            ListingMode = SizeMode.Fullscreen;
            LayoutModeChanged?.Invoke(this, new Prilatix.EventArgs.Object(""));
        }

        /// <summary>
        /// Runs on a background thread started by Refresh and returns at once while BaseManager is
        /// null. It reads SearchBar2's text on the UI thread, refreshes the manager when allowed,
        /// rebuilds the tabs on the UI thread when asked, and always ends with PerformSearch.
        /// </summary>
        private void _Refresh(bool tabbar = false)
        {
            if (BaseManager == null)
            {
                return;
            }

            var searchFor = "";

            Application.Instance.Invoke(() =>
            {
                ShowProgressBar();

                if (!String.IsNullOrEmpty(SearchBar2.Text))
                {
                    searchFor = SearchBar2.Text;
                }
            });

            var sw = new Stopwatch();
            sw.Start();

            // The condition reduces to: paging off, or SearchBar2 text blank. With paging on and
            // "abc" in SearchBar2 the manager refresh is skipped and only the search runs; with
            // paging off the refresh always runs unless IgnoreRefresh is set.
            if (!BaseManager.UseLimit || (BaseManager.UseLimit && String.IsNullOrWhiteSpace(searchFor)))
            {
                if (!IgnoreRefresh)
                {
                    BaseManager.Refresh();
                }
            }

            if (tabbar)
            {
                // InitTabLayout is passed as a method group and runs synchronously on the UI
                // thread.
                Application.Instance.Invoke(InitTabLayout);
            }

            sw.Stop();

            PerformSearch();
        }

        /// <summary>
        /// Moves one page on when paging is on and the next offset is below TotalRecords. With
        /// offset 50, limit 50 and 120 records the offset becomes 100; at offset 100 the next value
        /// 150 is not below 120 and nothing happens. After the refresh edit mode is cleared, row 0
        /// selected, and editing resumes in the same column when one was selected.
        /// </summary>
        private async void Table_NextPage(object sender, EventArgs e)
        {
            if (BaseManager != null && BaseManager.UseLimit)
            {
                var currPage = BaseManager.LimitOffset + BaseManager.limit;
                if (currPage < TotalRecords)
                {
                    BaseManager.LimitOffset = currPage;
                    await Refresh();
                    Table.EditMode = false;
                    ((Grid) Table).SelectedRow = 0;

                    if (Table.SelectedColumn >= 0)
                    {
                        Table.BeginEdit(((Grid) Table).SelectedRow, Table.SelectedColumn);
                    }
                }
            }
        }

        /// <summary>
        /// Steps back one page while the new offset stays at or above 0: offset 50 with limit 50
        /// goes to 0, while offset 0 would give -50 and is ignored. The last row of the loaded page
        /// becomes selected and, with a selected column, goes into edit.
        /// </summary>
        private async void Table_PrevPage(object sender, EventArgs e)
        {
            if (BaseManager != null && BaseManager.UseLimit)
            {
                var currPage = BaseManager.LimitOffset - BaseManager.limit;
                if (currPage >= 0)
                {
                    BaseManager.LimitOffset = currPage;
                    await Refresh();
                    Table.EditMode = false;

                    if (Items.Count > 0)
                    {
                        ((Grid) Table).SelectedRow = Items.Count - 1;

                        if (Table.SelectedColumn >= 0)
                        {
                            Table.BeginEdit(((Grid) Table).SelectedRow, Table.SelectedColumn);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tidies bulk-edit tracking after a save. Edited OBJECT items whose mobile_sync is 0 lose
        /// their EditedCells entry and controller, and so do new-record entries whose OBJECT item
        /// is Unmodified. The list is refreshed only when no entry with changed cells or a new
        /// record remains; then the edited-only view is switched off, cells redrawn and RowEdited
        /// raised with the selected row.
        /// </summary>
        public async void ContinueBulkEditing<OBJECT>() where OBJECT: class, IListItem, IDatabaseObject, IOfflineObject, new()
        {
            var changedEditedCells = Table.EditedCells.Where(arg => arg.Value.CellUuids != null && arg.Value.CellUuids.Count > 0)
                                                            .Select(arg => arg.Value.Item).ToList();
            
            // The filtered items are collected into a list first, so removing from EditedCells
            // inside the loop does not disturb the enumeration.
            foreach (var item in changedEditedCells.Where(arg => arg is OBJECT).Select(arg => arg as OBJECT).ToList())
            {
                if (item.mobile_sync == 0 && Table.EditedCells.ContainsKey(item.Key))
                {
                    Table.EditedCells.Remove(item.Key);
                    if (Table.Controllers.ContainsKey(item.Key))
                    {
                        Table.Controllers.Remove(item.Key); 
                    }
                }
            }

            // Keys are collected with ToList before any removal, because removing from a
            // dictionary while enumerating it throws InvalidOperationException.
            foreach (var key in Table.EditedCells.Where(arg => arg.Value.NewRecord && arg.Value.Item is OBJECT o && o.mobile_sync == ObjectStatus.Unmodified).Select(arg => arg.Key).ToList())
            {
                if (Table.EditedCells.ContainsKey(key))
                {
                    Table.EditedCells.Remove(key);

                    if (Table.Controllers.ContainsKey(key))
                    {
                        Table.Controllers.Remove(key);
                    }
                }
            }

            // && binds tighter than ||, so an entry counts when it has changed cells or is a new
            // record; the list reloads only when none count.
            if (Table.EditedCells.Where(arg => arg.Value.CellUuids != null && arg.Value.CellUuids.Count > 0 || arg.Value.NewRecord).Count() == 0)
            {
                await Refresh();
            }

            // Checked is a nullable bool, so an indeterminate box is left alone.
            if (ShowOnlyEdited.Checked == true)
            {
                ShowOnlyEdited.Checked = false;
            }

            Table.RefreshCells();
            RowEdited?.Invoke(this, Table.SelectedRow);
        }
       
        /// <summary>
        /// Queued to the UI thread with AsyncInvoke, so it returns before Items changes. Items is
        /// rebuilt with unsaved New items that have changed cells first, then the manager's DataSet
        /// rows with edited versions swapped in by key, so unsaved edits survive a page reload.
        /// Nothing from the DataSet is added when it is null, empty or not a List&lt;OBJECT&gt;,
        /// and the progress bar is hidden at the end in every case.
        /// </summary>
        public virtual void UpdateTableData<OBJECT>() where OBJECT : class, IListItem, IDatabaseObject, IOfflineObject, new()
        {
            Application.Instance.AsyncInvoke(
                () =>
                {
                    Items.Clear();

                    var changedEditedCells = Table.EditedCells.Where(arg => arg.Value.CellUuids != null && arg.Value.CellUuids.Count > 0)
                                                              .Select(arg => arg.Value.Item).ToList();
        
                    var editedItems = changedEditedCells.Where(arg => arg is OBJECT).Select(arg => arg as OBJECT).ToList();

                    var newData = editedItems.Where(arg => arg.mobile_sync == ObjectStatus.New);
                    Items.AddRange(newData);

                    if (BaseManager.DataSet != null && BaseManager.DataSet.Count > 0)
                    {
                        if (BaseManager.DataSet is List<OBJECT> items)
                        {
                            foreach (var item in editedItems)
                            {
                                // Only rows not marked New can be replaced. items is the same list
                                // object as BaseManager.DataSet, so the replacement writes into
                                // the manager's data set.
                                var index = items.FindIndex(arg => arg.Key == item.Key && (arg as OBJECT) != null && !((arg as OBJECT).mobile_sync == ObjectStatus.New));

                                if (index >= 0)
                                {
                                    items[index] = item;
                                }
                            }
                        
                            // Controllers of rows on this page that have no edited item with the
                            // same id are removed; controllers of edited rows are kept.
                            foreach (var item in items)
                            {
                                if (Table.Controllers.TryGetValue(item.Key, out var controller))
                                {
                                    if (editedItems.FirstOrDefault(arg => arg.id == item.id) == null)
                                    {
                                        Table.Controllers.Remove(item.Key);
                                    }
                                }
                            }
        
                            SetRowStyle();
                            Items.AddRange(items);
                        }
                    }

                    HideProgressBar();
                });
        }

        /// <typeparam name="OBJECT">Model it</typeparam>
        /// <param name="item">set this for example with quick filter values</param>
        protected async Task<OBJECT> CreateNewRecord<OBJECT>(OBJECT item = null) where OBJECT : class, IListItem, IDatabaseObject, IOfflineObject, new()
        {
            // When no item is passed NewItem supplies one; the base NewItem returns null, so
            // without an override this hides the spinner and returns null. A created item gets an
            // EditedCells entry marked NewRecord and a fresh controller under its key, replacing
            // any controller already stored there.
            ShowProgressBar();

            if (item == null)
            {
                item = NewItem<OBJECT>();
            }

            if (item == null)
            {
                HideProgressBar();
                return null;
            }

            Table.EditedCells.Add(item.Key, new PrilatixGridBase.ChangedItem {Item = item, NewRecord = true});

            // Controller creation runs on a thread-pool thread; the spinner stays visible until it
            // finishes.
            await Task.Run(() =>
                           {
                               if (Table.Controllers.ContainsKey(item.Key))
                               {
                                   Table.Controllers.Remove(item.Key);
                               }

                               Table.Controllers.Add(item.Key, Table.ColumnsConfig.CreateManagerAction(item, ""));
                           });

            HideProgressBar();

            return item;
        }

        /// <summary>
        /// The bulk insert button calls AddNewBulkRecord; the add-from-filter button and the grid's
        /// CreateNewRecordFromFilter event call AddNewBulkRecordFromFilter.
        /// </summary>
        protected abstract void AddNewBulkRecord();

        protected abstract void AddNewBulkRecordFromFilter();

        protected abstract void ContinueBulkEditing();

        protected virtual async Task AddNewBulkRecord<OBJECT>() where OBJECT: class, IListItem, IDatabaseObject, IOfflineObject, new()
        {
            // Adds a row only when the manager's DataSet is a non-empty List<OBJECT>; an empty
            // list or another element type adds nothing. After creation the grid reloads rows 0
            // through Items.Count - 1, and any exception from that reload is ignored; Items itself
            // is not changed here.
            if (BaseManager.DataSet != null && BaseManager.DataSet.Count > 0 && BaseManager.DataSet is List<OBJECT>)
            {
                await CreateNewRecord<OBJECT>();

                try
                {
                    Table.ReloadData(Eto.Forms.Range.FromLength(0, Items.Count));
                }
                catch
                {
                }
            }
        }
        
        /// <typeparam name="OBJECT">Model it</typeparam>
        protected virtual async Task AddNewBulkRecordFromFilter<OBJECT>() where OBJECT: class, IListItem, IDatabaseObject, IOfflineObject, new()
        {
            // Creates a record and pre-fills it from each column whose quick filter has exactly
            // one chosen value and which has an edit field; a column filtered to a single value
            // gives the new row that value. Disabled cells, and cells whose ReadOnly delegate
            // returns true when called with false, are skipped.
            if (BaseManager.DataSet != null && BaseManager.DataSet.Count > 0 && BaseManager.DataSet is List<OBJECT>)
            {
                var item = await CreateNewRecord<OBJECT>();
                
                if (item == null)
                {
                    return;
                }
                
                // CreateNewRecord stored the controller under the item's key, so this lookup finds
                // it.
                var controller = Table.Controllers[item.Key];
                
                foreach (var col in Table.ColumnsConfig.Columns)
                {
                    if (col.QuickFilterRecords != null && col.QuickFilterRecords.Count == 1 && col.EditField != null)
                    {
                        var cell = col.EditField(controller);
                        if (cell != null && cell.IsEnabled)
                        {
                            if (cell.ReadOnly == null || ((cell.ReadOnly != null) && !cell.ReadOnly(false)))
                            {
                                // The original value is recorded before saving, the change is
                                // reported, and the cell is registered as edited so bulk save sees
                                // it among the changed cells.
                                cell.SetOriginalValue();
                                await cell.SaveValue(col.QuickFilterRecords[0].Value);
                                await cell.ValueHasChanged(null, col.QuickFilterRecords[0].Value); 
                                Table.AddEditedCell(item, cell.Uuid);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Leaves bulk edit: disposes the controllers and replaces the dictionary with an empty
        /// one, restores the normal title strip, and starts a refresh without awaiting it.
        /// </summary>
        protected void FinishBulkEditing()
        {
            Table.BulkEdit = false;

            Table.DisposeControllers();
            Table.Controllers = new Dictionary<string, ObjectBaseManager>();

            InitBulkLayout();

            Refresh();
        }

        /// <summary>
        /// CreateNewRecord stops and returns null whenever this gives null, as the base version
        /// does for every type.
        /// </summary>
        protected virtual OBJECT NewItem<OBJECT>() where OBJECT: class, IListItem, IDatabaseObject, IOfflineObject, new()
        {
            // Vráti nový item danej kolekcie učelovo ako handler
            return (OBJECT)null;
        }

        /// <summary>
        /// Reached from the bulk save confirmation; the base version only shows a message with the
        /// listing title, and subclasses override it to save.
        /// </summary>
        protected virtual void ShowBulkSaveDialog()
        {
            MessageBox.Show("Not implemented for - " + ListingTitle.Text);
        }

        /// <summary>
        /// Built on first read together with its handlers: the clear icon deselects all saved
        /// filters of the section, reloads them and refreshes; the expand icon toggles between
        /// saved-filter buttons and the filter panel; the filter icon opens a menu whose only
        /// possible entry is the export command.
        /// </summary>
        public SearchBar SearchBar1
        {
            get
            {
                if (_searchBar1 != null)
                    return _searchBar1;

                _searchBar1 = new SearchBar();

                _searchBar1.ClearIconClicked += (s, e) =>
                                                {
                                                    PrilatixRepository.Execute("UPDATE SectionFilter SET selected = ? WHERE section = ? ", false, (int)Section);
                                                    SelectedFilter = null;

                                                    LoadFilters();
                                                    FilterRefresh(true);
                                                };

                // filterHidden lives in this getter's closure, created once with the bar, so it
                // keeps the toggle state across clicks; the first click passes false and shows the
                // filter panel.
                var filterHidden = true;

                _searchBar1.ExpandClicked += (s, e) =>
                                             {
                                                 filterHidden = !filterHidden;
                                                 ShowFilter(filterHidden);
                                             };

                _searchBar1.FilterClicked += (s, e) =>
                                             {
                                                 var cm = new ContextMenu();

                                                 if (SupportsExport)
                                                 {
                                                     var exportDialog = new Command((sender2, e2) =>
                                                                                    {
                                                                                        GenerateExport1();
                                                                                    })
                                                                     {
                                                                         MenuText = Language.Translate("cdesk_export_xls"),
                                                                         Enabled = true
                                                                     };
                                                     cm.Items.Add(exportDialog);
                                                 }
                                                 

                                                 // A menu with no items is disposed instead of shown,
                                                 // which happens when SupportsExport is false.
                                                 if (cm.Items.Count > 0)
                                                 {
                                                     cm.Show();
                                                 }
                                                 else
                                                 {
                                                     cm.Dispose();
                                                 }
                                             };

                // Typing into SearchBar1 clears SearchBar2 so only one bar holds text; the two
                // handlers cannot loop, because each clears the other only while its own text is
                // non-empty. Every change restarts the 500 ms timer, so the search runs once
                // typing pauses.
                _searchBar1.TextChanged += (s, e) =>
                                           {
                                               if (!String.IsNullOrEmpty(_searchBar1.Text))
                                               {
                                                   if (!String.IsNullOrEmpty(SearchBar2.Text))
                                                   {
                                                       SearchBar2.Text = "";
                                                   }
                                               }

                                               if (!IgnoreSearch)
                                               {
                                                   Timer.Stop();
                                                   Timer.Start();
                                               }
                                               
                                           };

                return _searchBar1;
            }
        }

        /// <summary>
        /// Returns null when there are no columns, which leaves ColumnsButton unbuilt; otherwise an
        /// action that opens the column dialog modally and rebuilds the columns only when the
        /// dialog reports Saved. Reading Columns here may run InitColumnsConfig for the first time.
        /// </summary>
        protected virtual Action ColumnsClick
        {
            get
            {
                if (Columns.Columns == null || Columns.Columns.Count == 0)
                {
                    return null;
                }
                else
                {
                    return async () =>
                           {
                               var confDlg = new ColumnConfigDialog(Table)
                                             {
                                                 ShowInTaskbar = true
                                             };
                               confDlg.ShowModal();

                               if (confDlg.Saved)
                               {
                                   await Table.BuildColumns(true);
                               }
                           };
                }
            }
        }

        /// <summary>
        /// Built once; while ColumnsClick is null the field stays null and the check repeats on the
        /// next read. FilterButton, OrderButton, SearchButton and SortButton follow the same
        /// pattern with their own actions.
        /// </summary>
        protected virtual Button ColumnsButton
        {
            get
            {
                if (_columnsButton == null)
                {
                    if (ColumnsClick != null)
                    {
                        _columnsButton = new Button((sender, e) => { ColumnsClick(); })
                                         {
                                             Font = FormHelper.SansProRegular,
                                             Text = Language.Translate("cdesk_columns"),
                                             BackgroundColor = ColorHelper.White,
                                             Image = Bitmap.FromResource("RenlaVio.Resources.fa_gray.medium.columns.png"),
                                             TextColor = ColorHelper.DetailTitleColor,
                                             Style = "rounded",
                                             ImagePosition = ButtonImagePosition.Left
                                         };
                    }
                }

                return _columnsButton;
            }
        }

        /// <summary>
        /// No menu for sections with the category panel, which show filters through InitFilter, and
        /// none when there are neither filter fields nor scopes. The menu holds one radio item per
        /// scope, checked against the stored scope, a separator, then one check item per filter
        /// field.
        /// </summary>
        protected virtual Action FilterClick
        {
            get
            {
                if (CategoryPanelSupported)
                {
                    return null;
                }

                if ((BaseManager.FilterFields == null || BaseManager.FilterFields.Count <= 0) && (FilterScopes == null || FilterScopes.Count <= 0))
                {
                    return null;
                }

                return () =>
                       {
                           var cm = new ContextMenu();

                           if (FilterScopes != null && FilterScopes.Count > 0)
                           {
                               var dbFilter = PrilatixRepository.GetItem<DbSetting>(ObjectFilterScope);
                               // With no stored scope the first scope is saved as the default, so
                               // the menu always has one checked radio item.
                               if (dbFilter == null)
                               {
                                   dbFilter = new DbSetting
                                              {
                                                  id    = ObjectFilterScope,
                                                  value = FilterScopes[0].Key
                                              };
                                   PrilatixRepository.SaveItem(dbFilter);
                               }

                               foreach (var item in FilterScopes)
                               {
                                   cm.Items.Add(new RadioMenuItem(new RadioCommand((sender2, e2) =>
                                                                  {
                                                                      // Only a command that ends up checked saves its
                                                                      // scope key and refreshes.
                                                                      if ((sender2 as RadioCommand).Checked)
                                                                      {
                                                                          var set = new DbSetting
                                                                                    {
                                                                                        id    = ObjectFilterScope,
                                                                                        value = item.Key
                                                                                    };
                                                                          PrilatixRepository.SaveItem(set);
                                                                          FilterRefresh();
                                                                      }
                                                                  }))
                                                {
                                                    Text    = item.Text,
                                                    Checked = item.Key == dbFilter.value
                                                });
                               }

                               cm.Items.Add(new SeparatorMenuItem());
                           }

                           foreach (var filter in BaseManager.FilterFields)
                           {
                               var item = PrilatixRepository.GetItem<DbSetting>((int)filter.id);

                               // A field with no stored setting is saved as "true", so it shows as
                               // checked the first time the menu opens.
                               if (item == null)
                               {
                                   item = new DbSetting
                                          {
                                              id    = (int)filter.id,
                                              value = "true"
                                          };
                                   PrilatixRepository.SaveItem(item);
                               }

                               cm.Items.Add(new CheckMenuItem(new CheckCommand((sender2, e2) =>
                                                              {
                                                                  var sender = sender2 as CheckCommand;

                                                                  // CheckFilterClick lets a subclass refuse the
                                                                  // change; when it returns false nothing is stored
                                                                  // and no refresh runs.
                                                                  if (CheckFilterClick((int)filter.id, sender.Checked))
                                                                  {
                                                                      var setcolum = new DbSetting();
                                                                      setcolum.id    = (int)filter.id;
                                                                      setcolum.value = sender.Checked ? "true" : "false";
                                                                      PrilatixRepository.SaveItem(setcolum);

                                                                      FilterRefresh();
                                                                  }
                                                              }))
                                            {
                                                Text    = filter.value,
                                                Checked = item.value == "true"
                                            });
                           }

                           cm.Show(FilterButton);
                       };
            }
        }

        /// <summary>
        /// Base accepts every change. The filter menu and the category checkboxes call it before
        /// storing a filter setting; a false result keeps the stored value and, for checkboxes,
        /// flips the box back.
        /// </summary>
        protected virtual bool CheckFilterClick(int id, bool isChecked)
        {
            return true;
        }

        protected virtual Button FilterButton
        {
            get
            {
                if (_filterButton == null)
                {
                    if (FilterClick != null)
                    {
                        _filterButton = new Button((sender, e) => { FilterClick(); })
                                        {
                                            Font = FormHelper.SansProRegular,
                                            Text = Language.Translate("cdesk_main_actionbar_filter"),
                                            BackgroundColor = ColorHelper.White,
                                            Image = Bitmap.FromResource("RenlaVio.Resources.fa_gray.medium.filter.png"),
                                            TextColor = ColorHelper.DetailTitleColor,
                                            Style = "rounded",
                                            ImagePosition = ButtonImagePosition.Left
                                        };
                    }
                }

                return _filterButton;
            }
        }

        /// <summary>
        /// The field is assigned before InitBulkLayout runs, because InitBulkLayout reads this
        /// property and would otherwise build it again; later InitBulkLayout calls clear and refill
        /// the same layout.
        /// </summary>
        public StackLayout BulkEditLayout
        {
            get
            {
                if (_bulkEditLayout == null)
                {
                    _bulkEditLayout = new StackLayout
                                      {
                                          Orientation = Orientation.Horizontal,
                                          HorizontalContentAlignment = HorizontalAlignment.Left,
                                          VerticalContentAlignment = VerticalAlignment.Top,
                                          Spacing = 1,
                                          BackgroundColor = ColorHelper.White
                                      };

                    InitBulkLayout();
                }

                return _bulkEditLayout;
            }
        }

        protected virtual Button OrderButton
        {
            get
            {
                if (_orderButton == null)
                {
                    if (OrderClick != null)
                    {
                        _orderButton = new Button((sender, e) => { OrderClick(); })
                                       {
                                           Font = FormHelper.SansProRegular,
                                           Text = Language.Translate("main_request_setting_sort_order_lbl"),
                                           BackgroundColor = ColorHelper.White,
                                           Image = Bitmap.FromResource("RenlaVio.Resources.fa_gray.medium.sort.png"),
                                           TextColor = ColorHelper.DetailTitleColor,
                                           Style = "rounded",
                                           ImagePosition = ButtonImagePosition.Left
                                       };
                    }
                }

                return _orderButton;
            }
        }

        /// <summary>
        /// Sort direction menu. The DbSetting with id Columns.SortOrder is created as "desc" and
        /// saved when missing; each item writes "asc" or "desc" only when its command is checked
        /// after the click, then refreshes. The setting is read again each time the menu opens.
        /// </summary>
        protected virtual Action OrderClick
        {
            get
            {
                return () =>
                       {
                           var cm   = new ContextMenu();
                           var setOrder = PrilatixRepository.GetItem<DbSetting>(Columns.SortOrder);

                           if (setOrder == null)
                           {
                               setOrder = new DbSetting
                                          {
                                              id    = Columns.SortOrder,
                                              value = "desc"
                                          };
                               PrilatixRepository.SaveItem(setOrder);
                           }

                           cm.Items.Add(new CheckMenuItem(new CheckCommand((sender2, e2) =>
                                                          {
                                                              if ((sender2 as CheckCommand).Checked)
                                                              {
                                                                  setOrder.value = "asc";
                                                                  PrilatixRepository.SaveItem(setOrder);
                                                                  FilterRefresh();
                                                              }
                                                          }))
                                        {
                                            Text    = Language.Translate("main_request_setting_sort_orderAsc_lbl"),
                                            Checked = setOrder.value == "asc"
                                        });

                           cm.Items.Add(new CheckMenuItem(new CheckCommand((sender2, e2) =>
                                                          {
                                                              if ((sender2 as CheckCommand).Checked)
                                                              {
                                                                  setOrder.value = "desc";
                                                                  PrilatixRepository.SaveItem(setOrder);
                                                                  FilterRefresh();
                                                              }
                                                          }))
                                        {
                                            Text    = Language.Translate("main_request_setting_sort_orderDesc_lbl"),
                                            Checked = setOrder.value == "desc"
                                        });

                           cm.Show(OrderButton);
                       };
            }
        }

        /// <summary>
        /// Setting it also writes the value into BaseManager.UserFilters, so it stays in force
        /// until the next FilterRefresh or LoadFilters overwrites the manager's filters;
        /// BaseManager must already exist.
        /// </summary>
        public string TempFilter
        {
            get { return _tempFilter; }
            set
            {
                _tempFilter = value;
                BaseManager.UserFilters = _tempFilter;
            }
        }

        /// <summary>
        /// Same as TempFilter for the join clause, written to BaseManager.UserFiltersJoinClause.
        /// </summary>
        public string TempJoins
        {
            get { return _tempJoins; }
            set
            {
                _tempJoins = value;
                BaseManager.UserFiltersJoinClause = _tempJoins;
            }
        }

        /// <summary>
        /// Created on first read and bound to Columns and Items, so the first read also builds the
        /// column config; quick filter support follows SupportsBulkEdit. SelectedRow -1 starts with
        /// no row selected.
        /// </summary>
        public PrilatixGrid Table
        {
            get
            {
                if (_table == null)
                {
                    _table = new PrilatixGrid
                             {
                                 AllowEmptySelection = true,
                                 BackgroundColor = ColorHelper.White,
                                 ColumnsConfig = Columns,
                                 DataStore = Items,
                                 Style = "unified",
                                 QuickFilterSupported = SupportsBulkEdit,
                                 QuickFilterEnabled = SupportsBulkEdit
                             };
                    _table.SelectedRow = -1;
                }

                return _table;
            }
        }

        protected virtual Button SearchButton
        {
            get
            {
                if (_searchButton == null)
                {
                    if (SearchByClick != null)
                    {
                        _searchButton = new Button((sender, e) => { SearchByClick(); })
                                        {
                                            Font = FormHelper.SansProRegular,
                                            Text = Language.Translate("cm_main_searchby"),
                                            BackgroundColor = ColorHelper.White,
                                            Image = Bitmap.FromResource("RenlaVio.Resources.fa_gray.medium.search-plus.png"),
                                            TextColor = ColorHelper.DetailTitleColor,
                                            Style = "rounded",
                                            ImagePosition = ButtonImagePosition.Left
                                        };
                    }
                }

                return _searchButton;
            }
        }

        /// <summary>
        /// Returns null when the manager has no search fields, which leaves SearchButton unbuilt.
        /// Each field gets a check item whose DbSetting defaults to "true"; toggling saves the new
        /// state and refreshes.
        /// </summary>
        protected virtual Action SearchByClick
        {
            get
            {
                if (BaseManager.SearchFields == null || BaseManager.SearchFields.Count == 0)
                {
                    return null;
                }

                return () =>
                       {
                           var cm = new ContextMenu();

                           foreach (var filter in BaseManager.SearchFields)
                           {
                               var item = PrilatixRepository.GetItem<DbSetting>((int) filter.id);

                               if (item == null)
                               {
                                   item = new DbSetting
                                          {
                                              id    = (int) filter.id,
                                              value = "true"
                                          };
                                   PrilatixRepository.SaveItem(item);
                               }

                               cm.Items.Add(new CheckMenuItem(new CheckCommand((sender2, e2) =>
                                                              {
                                                                  var sender        = sender2 as CheckCommand;
                                                                  var setColum      = new DbSetting();
                                                                  setColum.id       = (int)filter.id;
                                                                  setColum.value    = sender.Checked ? "true" : "false";
                                                                  PrilatixRepository.SaveItem(setColum);
                                                                  FilterRefresh();
                                                              }))
                                            {
                                                // Keeps the first character and lowercases the rest
                                                // after dropping colons: "NAME:" gives "N" + "ame" =
                                                // "Name", and "A" stays "A". An empty value makes
                                                // Substring throw.
                                                Text    = filter.value.Substring(0, 1) + filter.value.Replace(":", "").ToLower().Substring(1),
                                                Checked = item.value == "true"
                                            });
                           }

                           cm.Show(SearchButton);
                       };
            }
        }

        protected virtual Button SortButton
        {
            get
            {
                if (_sortButton == null)
                {
                    if (SortClick != null)
                    {
                        _sortButton =  new Button((sender, e) => { SortClick(); })
                                       {
                                           Font = FormHelper.SansProRegular,
                                           Text = Language.Translate("main_request_setting_sort_by_lbl"),
                                           BackgroundColor = ColorHelper.White,
                                           Image = Bitmap.FromResource("RenlaVio.Resources.fa_gray.medium.sort-alpha-asc.png"),
                                           TextColor = ColorHelper.DetailTitleColor,
                                           Style = "rounded",
                                           ImagePosition = ButtonImagePosition.Left
                                       };  
                    }
                }

                return _sortButton;
            }
        }

        /// <summary>
        /// One check item per column, checked when the stored SortBy value equals the column key.
        /// The setting is read once when the menu opens; a click stores that column's key and
        /// refreshes, creating the setting if none existed, and because all handlers share
        /// dbSetting a setting created by one click is reused by the others in the same menu.
        /// </summary>
        protected virtual Action SortClick
        {
            get
            {
                return () =>
                       {
                           var cm = new ContextMenu();
                           var dbSetting = PrilatixRepository.GetItem<DbSetting>(Columns.SortBy);
                           foreach (var item in Columns.Columns)
                           {
                               cm.Items.Add(new CheckMenuItem(new CheckCommand((sender2, e2) =>
                                                              {
                                                                  if (dbSetting == null)
                                                                  {
                                                                      dbSetting = new DbSetting
                                                                                  {
                                                                                      id = Columns.SortBy
                                                                                  };
                                                                  }

                                                                  dbSetting.value = item.key;
                                                                  PrilatixRepository.SaveItem(dbSetting);
                                                                  FilterRefresh();
                                                              }))
                                            {
                                                Text    = item.Title,
                                                Checked = dbSetting != null && dbSetting.value == item.key
                                            });
                           }

                           cm.Show(SortButton);
                       };
            }
        }

        /// <summary>
        /// Built once: section-specific buttons first, each followed by a 5-wide gap, then the add
        /// button if supported, a 20-wide gap and the three size buttons. Which section buttons
        /// appear depends on the concrete panel type and on the global config at first access.
        /// </summary>
        public StackLayout ToolbarLayout
        {
            get
            {
                if (_toolbarLayout == null)
                {
                    _toolbarLayout = new StackLayout
                                     {
                                         Orientation = Orientation.Horizontal,
                                         HorizontalContentAlignment = HorizontalAlignment.Left,
                                         VerticalContentAlignment = VerticalAlignment.Top,
                                         Spacing = 1,
                                         BackgroundColor = ColorHelper.White
                                     };

                    if (this is RequestListPanel rlp && PrilatixApp.Config.GlobalSettings.request.catalog != null &&
                        PrilatixApp.Config.GlobalSettings.request.catalog.enabled)
                    {
                        _toolbarLayout.Items.Add(rlp.AddCatalogBtn);
                        _toolbarLayout.Items.Add(new Panel
                                                 {
                                                     Width = 5
                                                 });
                    }

                    if (this is FillListPanel cmlp && PrilatixApp.Config.GlobalSettings.fill != null &&
                        PrilatixApp.Config.GlobalSettings.fill._internal != null && PrilatixApp.Config.GlobalSettings.fill._internal.enabled)
                    {
                        _toolbarLayout.Items.Add(cmlp.AddInteralBtn);
                        _toolbarLayout.Items.Add(new Panel
                                                 {
                                                     Width = 5
                                                 });
                    }

                    if (this is DiscussionListPanel dlp)
                    {
                        _toolbarLayout.Items.Add(dlp.AddEmailWithReqBtn);
                        _toolbarLayout.Items.Add(new Panel
                                                 {
                                                     Width = 5
                                                 });
                    }
                    
                    if (this is WallListPanel wlp)
                    {
                        _toolbarLayout.Items.Add(wlp.DelButton);
                        _toolbarLayout.Items.Add(new Panel
                                                 {
                                                     Width = 5
                                                 });
                    }

                    if (AddButtonSupported)
                    {
                        _toolbarLayout.Items.Add(AddBtn);
                    }

                    _toolbarLayout.Items.Add(new Panel
                                             {
                                                 Width = 20
                                             });
                    _toolbarLayout.Items.Add(SmBtn);
                    _toolbarLayout.Items.Add(MeBtn);
                    _toolbarLayout.Items.Add(LaBtn);
                }

                return _toolbarLayout;
            }
        }

        /// <summary>
        /// False by default; decides quick filter support in Table and whether InitBulkLayout adds
        /// the bulk buttons.
        /// </summary>
        protected virtual Boolean SupportsBulkEdit
        {
            get { return false; }
        }

        /// <summary>
        /// Shows the spinner at once and, later on the UI thread through InvokeAsync, switches the
        /// grid's bulk mode, rebuilds the title strip and hides the spinner; the first call touches
        /// controls, so the caller must be on the UI thread.
        /// </summary>
        public void CanBulkEdit(bool value)
        {
            ShowProgressBar();

            Application.Instance.InvokeAsync(() =>
                                             {
                                                 Table.BulkEdit = value;
                                                 InitBulkLayout();
                                                 HideProgressBar();
                                             });
        }

        /// <summary>
        /// Tag 11 selects Medium, 12 Large and 21 Small and sets the images so only the chosen
        /// button shows its on image. Any other tag changes neither mode nor images but still
        /// raises LayoutModeChanged unless ignoreEventHandler is true.
        /// </summary>
        public void SetLayoutSize(int btnTag, Boolean ignoreEventHandler = false)
        {
            switch (btnTag)
            {
                case 11:
                    ListingMode = SizeMode.Medium;
                    SmBtn.Image = Bitmap.FromResource("RenlaVio.Resources.listing.off_21.png");
                    MeBtn.Image = Bitmap.FromResource("RenlaVio.Resources.listing.on_11.png");
                    LaBtn.Image = Bitmap.FromResource("RenlaVio.Resources.listing.off_12.png");
                    break;

                case 12:
                    ListingMode = SizeMode.Large;
                    SmBtn.Image = Bitmap.FromResource("RenlaVio.Resources.listing.off_21.png");
                    MeBtn.Image = Bitmap.FromResource("RenlaVio.Resources.listing.off_11.png");
                    LaBtn.Image = Bitmap.FromResource("RenlaVio.Resources.listing.on_12.png");
                    break;

                case 21:
                    ListingMode = SizeMode.Small;
                    SmBtn.Image = Bitmap.FromResource("RenlaVio.Resources.listing.on_21.png");
                    MeBtn.Image = Bitmap.FromResource("RenlaVio.Resources.listing.off_11.png");
                    LaBtn.Image = Bitmap.FromResource("RenlaVio.Resources.listing.off_12.png");
                    break;
            }

            if (!ignoreEventHandler)
            {
                LayoutModeChanged?.Invoke(this, new Prilatix.EventArgs.Object(""));
            }
        }

        /// <summary>
        /// Clears the search-row buttons and re-adds the filter, search and columns buttons that
        /// exist. With no manager the row stays empty, because FilterClick and SearchByClick read
        /// BaseManager.
        /// </summary>
        protected void InitControlsLayout()
        {
            ControlsLayout.Items.Clear();

            if (BaseManager == null)
            {
                return;
            }

            if (FilterButton != null)
            {
                ControlsLayout.Items.Add(FilterButton);
            }

            if (SearchButton != null)
            {
                ControlsLayout.Items.Add(SearchButton);
            }

            if (ColumnsButton != null)
            {
                ControlsLayout.Items.Add(ColumnsButton);
            }
        }

        protected virtual bool AddButtonSupported
        {
            get { return true; }
        }

        /// <summary>
        /// Read once when AddBtn is built, so an override must return its label by then.
        /// </summary>
        protected virtual string AddButtonLabel
        {
            get { return "+ " + Language.Translate("cdesk_default_add"); }
        }

        /// <summary>
        /// Raises AddClicked with the button as sender and an empty string; the panel itself adds
        /// no record here.
        /// </summary>
        private Button AddBtn
        {
            get
            {
                if (_addBtn == null)
                {
                    _addBtn = new Button((sender, e) =>
                                         {
                                             AddClicked?.Invoke(AddBtn, "");
                                         })
                              {
                                  Font = FormHelper.SansProRegular,
                                  Text = AddButtonLabel,
                                  ImagePosition = ButtonImagePosition.Left,
                                  BackgroundColor = ColorHelper.CdeskOrange,
                                  TextColor = ColorHelper.White,
                                  Style = "mainList",
                                  Height = 30
                              };
                }

                return _addBtn;
            }
        }

        /// <summary>
        /// Calls the section's AddNewBulkRecordFromFilter; Table_OnRefreshDataSet shows it only
        /// when quick filtering is enabled and some column has exactly one quick filter value.
        /// </summary>
        private Button AddFromFilterBtn
        {
            get
            {
                if (_addFromFilterBtn == null)
                {
                    _addFromFilterBtn = new Button((sender, e) =>
                                                   {
                                                       AddNewBulkRecordFromFilter();
                                                   })
                                        {
                                            Font = FormHelper.SansProRegular,
                                            Text = "+ " + Language.Translate("add_from_filter"),
                                            ImagePosition = ButtonImagePosition.Left,
                                            BackgroundColor = ColorHelper.CdeskInternalFillOrange,
                                            TextColor = ColorHelper.White,
                                            Style = "mainList",
                                            Height = 30
                                        };
                }

                return _addFromFilterBtn;
            }
        }

        /// <summary>
        /// Leaves bulk edit at once when no entry has changed cells; otherwise a yes/no dialog asks
        /// first and FinishBulkEditing runs only on yes.
        /// </summary>
        private Button BulkCancel
        {
            get
            {
                if (_bulkCancel == null)
                {
                    _bulkCancel = DetailLayout.GenerateMenuItem(Language.Translate("cdesk_default_cancel_lbl"),
                                                                "RenlaVio.Resources.fa.small.close.png",
                                                                Brushes.Gray.Color,
                                                                () =>
                                                                {
                                                                    var editedCells = Table.EditedCells.Where(arg => arg.Value.CellUuids != null && arg.Value.CellUuids.Count > 0).Select(arg => arg.Value.Item).ToList();
                                                                    if (editedCells == null || editedCells.Count == 0)
                                                                    {
                                                                        FinishBulkEditing();
                                                                    }
                                                                    else
                                                                    {
                                                                        var dialog = new DialogOkCancel(Language.Translate("cdesk_lbl_warning"),
                                                                                                        Language.Translate("cdesk_discard_lbl"),
                                                                                                        Language.Translate("yes"),
                                                                                                        Language.Translate("no"))
                                                                                     {
                                                                                         PositiveAction = () =>
                                                                                                          {
                                                                                                              FinishBulkEditing();
                                                                                                          },
                                                                                         ShowNeutralButton = false
                                                                                     };

                                                                        dialog.ShowModal();
                                                                    }
                                                                });
                }

                return _bulkCancel;
            }
        }

        /// <summary>
        /// Only raises CloseDetail with this button as sender; switching the grid into bulk mode is
        /// done by CanBulkEdit(true).
        /// </summary>
        private Button BulkEdit
        {
            get
            {
                if (_bulkEdit == null)
                {
                    _bulkEdit = DetailLayout.GenerateMenuItem(Language.Translate("cdesk_bulk_edit"),
                                                              "RenlaVio.Resources.fa.small.edit.png",
                                                              ColorHelper.CdeskOrange,
                                                              () =>
                                                              {
                                                                  CloseDetail?.Invoke(BulkEdit, new Prilatix.EventArgs.Object(""));
                                                              });
                }

                return _bulkEdit;
            }
        }

        /// <summary>
        /// Adds a bulk record through the section's AddNewBulkRecord and then rebuilds Items with
        /// UpdateTableData.
        /// </summary>
        private Button BulkInsert
        {
            get
            {
                if (_bulkInsert == null)
                {
                    _bulkInsert = new Button((sender, e) =>
                                             {
                                                 AddNewBulkRecord();
                                                 UpdateTableData();
                                             })
                                  {
                                      Text = "+ " + Language.Translate("cdesk_default_add"),
                                      ImagePosition = ButtonImagePosition.Left,
                                      BackgroundColor = ColorHelper.CdeskOrange,
                                      TextColor = ColorHelper.White,
                                      Style = "mainList",
                                      Height = 30
                                  };
                }

                return _bulkInsert;
            }
        }

        /// <summary>
        /// Refuses with a no-changes message when no entry has changed cells; a new record without
        /// changed cells does not count here. With changes it asks for confirmation and calls
        /// ShowBulkSaveDialog on yes.
        /// </summary>
        private Button BulkSave
        {
            get
            {
                if (_bulkSave == null)
                {
                    _bulkSave = DetailLayout.GenerateMenuItem(Language.Translate("save"),
                                                              "RenlaVio.Resources.fa.small.save.png",
                                                              ColorHelper.CdeskOrange,
                                                              () =>
                                                              {
                                                                  if (Table.EditedCells.Where(arg => arg.Value.CellUuids != null && arg.Value.CellUuids.Count > 0).Count() == 0)
                                                                  {
                                                                      MessageBox.Show(Language.Translate("cdesk_no_changes"));
                                                                      return;
                                                                  }
                                                                      

                                                                  var dialog = new DialogOkCancel(Language.Translate("cdesk_lbl_warning"),
                                                                                                  Language.Translate("cdesk_default_saveDialog"),
                                                                                                  Language.Translate("yes"),
                                                                                                  Language.Translate("no"))
                                                                               {
                                                                                   PositiveAction = () =>
                                                                                                    {
                                                                                                        ShowBulkSaveDialog();
                                                                                                    },
                                                                                   ShowNeutralButton = false
                                                                               };

                                                                  dialog.ShowModal();
                                                              });
                }

                return _bulkSave;
            }
        }

        /// <summary>
        /// Added to the bulk strip only for CmdbCiListPanel; toggling it switches the grid's data
        /// store.
        /// </summary>
        protected CheckBox ShowOnlyEdited
        {
            get
            {
                if (_showOnlyEdited == null)
                {
                    _showOnlyEdited = new CheckBox
                                      {
                                          Text = "Zobraziť len editované"
                                      };

                    _showOnlyEdited.CheckedChanged += _showOnlyEdited_CheckedChanged;
                }

                return _showOnlyEdited;
            }
        }

        private Label PagingLbl
        {
            get
            {
                if (_pagingLbl == null)
                {
                    _pagingLbl = new Label
                                 {
                                     Text = "",
                                     TextAlignment = TextAlignment.Center,
                                     TextColor = ColorHelper.CdeskDark
                                 };
                }

                return _pagingLbl;
            }
        }

        /// <summary>
        /// An indeterminate (null) state counts as unchecked. Checked shows a new list holding only
        /// the edited CmdbCi items, so items of other types are left out; unchecked rebinds Items.
        /// PerformSearch resets DataStore only when it is null, so the edited-only list stays until
        /// this box is cleared.
        /// </summary>
        private void _showOnlyEdited_CheckedChanged(object sender, EventArgs e)
        {
            Table.OnlyEdited = ShowOnlyEdited.Checked.HasValue ? ShowOnlyEdited.Checked.Value : false;

            if (Table.OnlyEdited)
            {
                var editedItems = 
                    Table.EditedCells.Where(arg => arg.Value.CellUuids != null && arg.Value.CellUuids.Count > 0)
                                 .Select(arg => arg.Value.Item).Where(arg => arg is CmdbCi).Select(arg => arg as CmdbCi).ToList();

                Table.DataStore = editedItems;
            }
            else
            {
                Table.DataStore = Items;
            }
        }

        private StackLayout SavedFiltes
        {
            get
            {
                if (_savedFiltes == null)
                {
                    _savedFiltes = new StackLayout
                                   {
                                       Orientation = Orientation.Horizontal,
                                       Spacing = 5
                                   };
                }

                return _savedFiltes;
            }
        }

        /// <summary>
        /// Holds SearchBar1 and, only for sections with the category panel, SearchBar2. SearchBar2
        /// is still created on first read and searched by PerformSearch and _Refresh even when it
        /// is not shown.
        /// </summary>
        private StackLayout SearchBar
        {
            get
            {
                if (_searchBar == null)
                {
                    _searchBar =  new StackLayout
                                  {
                                      Orientation = Orientation.Horizontal,
                                      VerticalContentAlignment = VerticalAlignment.Stretch,
                                      HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                      Spacing = 10,
                                      Items =
                                      {
                                          new StackLayoutItem
                                          {
                                              Control = SearchBar1,
                                              Expand = true
                                          }
                                      }
                                  };
                    if (CategoryPanelSupported)
                    {
                        _searchBar.Items.Add(new StackLayoutItem
                                               {
                                                   Control = SearchBar2,
                                                   Expand = true
                                               });
                    }
                }

                return _searchBar;
            }
        }

        private StackLayout SecondToolbarLayout
        {
            get
            {
                if (_secondToolbarLayout == null)
                {
                    _secondToolbarLayout = new StackLayout
                                           {
                                               Orientation = Orientation.Horizontal,
                                               VerticalContentAlignment = VerticalAlignment.Top,
                                               HorizontalContentAlignment = HorizontalAlignment.Left,
                                               Spacing = 1,
                                               Items =
                                               {
                                                   new Panel
                                                   {
                                                       Width = 5
                                                   }
                                               }
                                           };
                }

                return _secondToolbarLayout;
            }
        }

        /// <summary>
        /// Shown and hidden together with SpinnerMsg by ShowProgressBar and HideProgressBar;
        /// InitBulkLayout places both in the title strip.
        /// </summary>
        private Spinner Spinner
        {
            get
            {
                if (_spinner == null)
                {
                    _spinner = new Spinner
                               {
                                   Size = new Size(25, 25),
                                   Enabled = true
                               };
                }

                return _spinner;
            }
        }

        private Label SpinnerMsg
        {
            get
            {
                if (_spinnerMsg == null)
                {
                    _spinnerMsg = new Label
                                  {
                                      Font = FormHelper.SansProRegular,
                                      Text = "Loading",
                                      TextColor = ColorHelper.CdeskDark,
                                      TextAlignment = TextAlignment.Center,
                                      Enabled = true
                                  };
                }

                return _spinnerMsg;
            }
        }

        /// <summary>
        /// Starts with the saved-filter buttons; ShowFilter swaps its content between these and
        /// FilterPanel.
        /// </summary>
        private StackLayout TableFilterLayout
        {
            get
            {
                if (_tableFilterLayout == null)
                {
                    _tableFilterLayout = new StackLayout
                                         {
                                             Orientation = Orientation.Vertical,
                                             HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                             VerticalContentAlignment = VerticalAlignment.Stretch,
                                             Items =
                                             {
                                                 SavedFiltes
                                             }
                                         };
                }

                return _tableFilterLayout;
            }
        }

        /// <summary>
        /// Starts with only the paging row; AttachTable inserts the header grid and the table above
        /// it.
        /// </summary>
        private StackLayout TableLayout
        {
            get
            {
                if (_tableLayout == null)
                {
                    _tableLayout = new StackLayout
                                   {
                                       HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                       VerticalContentAlignment = VerticalAlignment.Stretch,
                                       Orientation = Orientation.Vertical,
                                       Items =
                                       {
                                           TablePagingLayout
                                       }
                                   };
                }

                return _tableLayout;
            }
        }

        /// <summary>
        /// Paging row: an expanding spacer pushes the label, the previous button, the paging
        /// spinner and the next button to the right.
        /// </summary>
        private StackLayout TablePagingLayout
        {
            get
            {
                if (_tablePagingLayout == null)
                {
                    _tablePagingLayout = new StackLayout
                                         {
                                             HorizontalContentAlignment = HorizontalAlignment.Left,
                                             VerticalContentAlignment = VerticalAlignment.Top,
                                             BackgroundColor = ColorHelper.White,
                                             Spacing = 5,
                                             Orientation = Orientation.Horizontal
                                         };

                    _tablePagingLayout.Items.Add(new StackLayoutItem
                                                 {
                                                     Expand = true
                                                 });
                    _tablePagingLayout.Items.Add(PagingLbl);

                    _tablePagingLayout.Items.Add(new Button((sender2, e2) =>
                                                            {
                                                                // The async lambda runs as an async void action, so
                                                                // Invoke returns at its first await. The previous
                                                                // button hides itself and shows pagingSpinner until
                                                                // the refresh completes, so it cannot be clicked
                                                                // again meanwhile; the offset rule matches
                                                                // Table_PrevPage, but selection and edit mode are
                                                                // not touched.
                                                                Application.Instance.Invoke(async () =>
                                                                                            {
                                                                                                if (Table.IsSealed)
                                                                                                {
                                                                                                    MessageBox.Show(Language.Translate("cdesk_finish_bulk_edit"), MessageBoxType.Information);
                                                                                                    return;
                                                                                                }

                                                                                                var btn = sender2 as Button;

                                                                                                if (btn != null)
                                                                                                {
                                                                                                    btn.Visible = false;
                                                                                                    pagingSpinner.Visible = true;

                                                                                                    if (BaseManager != null)
                                                                                                    {
                                                                                                        if (BaseManager.UseLimit)
                                                                                                        {
                                                                                                            var currPage = BaseManager.LimitOffset - BaseManager.limit;
                                                                                                            if (currPage >= 0)
                                                                                                            {
                                                                                                                BaseManager.LimitOffset = currPage;
                                                                                                                await Refresh();
                                                                                                            }
                                                                                                        }
                                                                                                    }

                                                                                                    pagingSpinner.Visible = false;
                                                                                                    btn.Visible = true;
                                                                                                }
                                                                                            });
                                                            })
                                                 {
                                                     Image = Bitmap.FromResource("RenlaVio.Resources.fa_black.small22.chevron-sign-to-left.png"),
                                                     Style = "overlay",
                                                     Width = 24,
                                                     ImagePosition = ButtonImagePosition.Overlay
                                                 });
                    _tablePagingLayout.Items.Add(pagingSpinner);
                    // Same pattern forward: the offset moves only when offset plus limit is below
                    // TotalRecords.
                    _tablePagingLayout.Items.Add(new Button((sender2, e2) =>
                                                            {
                                                                Application.Instance.Invoke(async () =>
                                                                                            {
                                                                                                if (Table.IsSealed)
                                                                                                {
                                                                                                    MessageBox.Show(Language.Translate("cdesk_finish_bulk_edit"), MessageBoxType.Information);
                                                                                                    return;
                                                                                                }

                                                                                                var btn = sender2 as Button;

                                                                                                if (btn != null)
                                                                                                {
                                                                                                    btn.Visible = false;
                                                                                                    pagingSpinner.Visible = true;

                                                                                                    if (BaseManager != null)
                                                                                                    {
                                                                                                        if (BaseManager.UseLimit)
                                                                                                        {
                                                                                                            var currPage = BaseManager.LimitOffset + BaseManager.limit;
                                                                                                            if (currPage < TotalRecords)
                                                                                                            {
                                                                                                                BaseManager.LimitOffset = currPage;
                                                                                                                await Refresh();
                                                                                                            }
                                                                                                        }
                                                                                                    }

                                                                                                    pagingSpinner.Visible = false;
                                                                                                    btn.Visible = true;
                                                                                                }
                                                                                            });
                                                            })
                                                 {
                                                     Image = Bitmap.FromResource("RenlaVio.Resources.fa_black.small22.chevron-sign-to-right.png"),
                                                     Style = "overlay",
                                                     Width = 24,
                                                     ImagePosition = ButtonImagePosition.Overlay
                                                 });
                }

                

                return _tablePagingLayout;
            }
        }

        private System.Timers.Timer _timer;

        /// <summary>
        /// Debounce timer of 500 ms with AutoReset false, so each Start fires at most once; the
        /// search bars call Stop then Start on every change, pushing the search back until 500 ms
        /// after the last change. Elapsed runs on a thread-pool thread and starts PerformSearch on
        /// yet another task.
        /// </summary>
        private System.Timers.Timer Timer
        {
            get
            {
                if (_timer == null)
                {
                    _timer = new System.Timers.Timer(500);

                    _timer.AutoReset = false;

                    _timer.Elapsed += (sender, e) =>
                                      {
                                          Task.Run(() =>
                                                   {
                                                       PerformSearch();
                                                   });
                                      };
                }


                return _timer;
            }
        }

        /// <summary>
        /// Its initial items are the same two that ChangeStyle re-adds after clearing it.
        /// </summary>
        protected StackLayout TitleLayout
        {
            get
            {
                if (_titleLayout == null)
                {
                    _titleLayout = new StackLayout
                                   {
                                       Orientation = Orientation.Horizontal,
                                       HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                       VerticalContentAlignment = VerticalAlignment.Top,
                                       MinimumSize = new Size(1, 30),
                                       Padding = new Padding(20, 5, 20, 5),
                                       BackgroundColor = ColorHelper.White,
                                       Items = { BulkEditLayoutItem, ToolbarLayout }
                                   };
                }

                return _titleLayout;
            }
        }

        protected StackLayout ControlsLayout
        {
            get
            {
                if (_controlsLayout == null)
                {
                    _controlsLayout = new StackLayout
                                      {
                                          Orientation = Orientation.Horizontal
                                      };
                }

                return _controlsLayout;
            }
        }

        /// <summary>
        /// Text comes from BaseManager.Title in Init&lt;T&gt; and InitBulkLayout, with the
        /// translated bulk-edit suffix in bulk mode.
        /// </summary>
        protected Label ListingTitle
        {
            get
            {
                if (_listingTitle == null)
                {
                    _listingTitle = new Label
                                    {
                                        BackgroundColor = ColorHelper.White,
                                        TextColor = ColorHelper.CdeskDark,
                                        Font = FormHelper.SectionTitleFont,
                                        VerticalAlignment = VerticalAlignment.Top,
                                        TextAlignment = TextAlignment.Left
                                    };
                }

                return _listingTitle;
            }
        }

        /// <summary>
        /// Tag 12 makes this the Large button; MeBtn uses 11 and SmBtn 21, matching the cases in
        /// SetLayoutSize.
        /// </summary>
        protected Button LaBtn
        {
            get
            {
                if (_laBtn == null)
                {
                    _laBtn = GenButton(12);
                }

                return _laBtn;
            }
        }

        /// <summary>
        /// Initial items follow the order ChangeStyle rebuilds; TableFilterScrollable also reads
        /// Layout.Height to cap the filter area at half of it.
        /// </summary>
        protected StackLayout Layout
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
                                  Padding = new Padding(10, 0, 10, 5),
                                  Spacing = 5,
                                  BackgroundColor = ColorHelper.White,
                                  Items =
                                  {
                                      SearchLayout, TableFilterScrollable, TabLayout, ListMainPanelItem
                                  }
                              };
                }

                return _layout;
            }
        }

        /// <summary>
        /// With the category panel supported, the panel comes first, wrapped in a Scrollable or a
        /// plain Panel per CategoryPanelScrollable, and the table area after it takes the remaining
        /// space.
        /// </summary>
        protected StackLayout ListMainPanel
        {
            get
            {
                if (_listMainPanel == null)
                {
                    _listMainPanel = new StackLayout
                                     {
                                         Orientation = Orientation.Horizontal,
                                         HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                         VerticalContentAlignment = VerticalAlignment.Stretch,
                                         Spacing = 3,
                                         BackgroundColor = ColorHelper.White
                                       };

                    if (CategoryPanelSupported)
                    {
                        if (CategoryPanelScrollable)
                        {
                            _listMainPanel.Items.Add(new Scrollable
                                                     {
                                                         Content = CategoriesPanel,
                                                         Style = "CategoriesPanel",
                                                         BackgroundColor = ColorHelper.White
                                                     });
                        }
                        else
                        {
                            _listMainPanel.Items.Add(new Panel
                                                     {
                                                         Content = CategoriesPanel,
                                                         Style = "CategoriesPanel"
                                                     });
                        }
                        
                    }
                    
                    _listMainPanel.Items.Add(TableLayoutItem);
                }

                return _listMainPanel;
            }
        }

        /// <summary>
        /// A 3-high orange strip, then the title strip, then Layout expanding to fill the rest.
        /// </summary>
        protected StackLayout Root
        {
            get
            {
                if (_root == null)
                {
                    _root = new StackLayout
                            {
                                Orientation = Orientation.Vertical,
                                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                Padding = new Padding(10, 5, 10, 0),
                                BackgroundColor = ColorHelper.AdamS_BackgorundColor,
                                Items =
                                {
                                    new Panel
                                    {
                                        BackgroundColor = ColorHelper.CdeskOrange,
                                        Height = 3
                                    },
                                    TitleLayout,
                                    new StackLayoutItem
                                    {
                                        Control = Layout,
                                        Expand = true
                                    }
                                }
                            };
                }

                return _root;
            }
        }


        protected StackLayoutItem SearchBoxItem
        {
            get
            {
                if (_searchBoxItem == null)
                {
                    _searchBoxItem = new StackLayoutItem
                                     {
                                         VerticalAlignment = VerticalAlignment.Top,
                                         HorizontalAlignment = HorizontalAlignment.Stretch,
                                         Expand = true,
                                         Control = SearchBar
                                     };
                }

                return _searchBoxItem;
            }
        }

        protected StackLayout SearchLayout
        {
            get
            {
                if (_searchLayout == null)
                {
                    _searchLayout = new StackLayout
                                    {
                                        VerticalContentAlignment = VerticalAlignment.Top,
                                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 10,
                                        Padding = new Padding(10, 0, 10, 0),
                                        Items =
                                        {
                                            SearchBoxItem,
                                            ControlsLayout
                                        }
                                    };
                }

                return _searchLayout;
            }
        }



        protected StackLayoutItem ListMainPanelItem
        {
            get
            {
                if (_listMainPanelItem == null)
                {
                    _listMainPanelItem = new StackLayoutItem
                                         {
                                             VerticalAlignment = VerticalAlignment.Stretch,
                                             Control = ListMainPanel,
                                             Expand = true
                                         };
                }


                return _listMainPanelItem;
            }
        }
        
        

        protected Button MeBtn
        {
            get
            {
                if (_meBtn == null)
                {
                    _meBtn = GenButton(11);
                }

                return _meBtn;
            }
        }

        protected Button SmBtn
        {
            get
            {
                if (_smBtn == null)
                {
                    _smBtn = GenButton(21);
                }

                return _smBtn;
            }
        }

        /// <summary>
        /// Whenever it grows taller than half of Layout its height is fixed at that half, with the
        /// content detached and reassigned around the change; with Layout 800 high, a 500-high
        /// filter area is cut to 400.
        /// </summary>
        protected Scrollable TableFilterScrollable
        {
            get
            {
                if (_tableFilterScrollable == null)
                {
                    _tableFilterScrollable = new Scrollable
                                             {
                                                 Content = TableFilterLayout,
                                                 Border = BorderType.None,
                                                 ExpandContentWidth = true,
                                                 ExpandContentHeight = true,
                                                 Style = "unified"
                                             };

                    TableFilterScrollable.SizeChanged += (sender, e) =>
                                                         {
                                                             if (TableFilterScrollable.Height > Layout.Height / 2)
                                                             {
                                                                 TableFilterLayout.Detach();
                                                                 TableFilterScrollable.Height = Layout.Height / 2;
                                                                 TableFilterScrollable.Content = TableFilterLayout;
                                                             }
                                                         };
                }

                return _tableFilterScrollable;
            }
        }

        protected StackLayoutItem TableLayoutItem
        {
            get
            {
                if (_tableLayoutItem == null)
                {
                    _tableLayoutItem = new StackLayoutItem
                                       {
                                           VerticalAlignment = VerticalAlignment.Stretch,
                                           Control = TableLayout,
                                           Expand = true
                                       };
                }

                return _tableLayoutItem;
            }
        }

        /// <summary>
        /// Wraps Table so AttachTable can insert it and DetachTable remove it as one item.
        /// </summary>
        protected StackLayoutItem TableStackLayoutItem
        {
            get
            {
                if (_tableStackLayoutItem == null)
                {
                    _tableStackLayoutItem = new StackLayoutItem
                                            {
                                                Expand = true,
                                                Control = Table
                                            };
                }
                return _tableStackLayoutItem;
            }
        }

        protected virtual StackLayout TabStack { get; }

        /// <summary>
        /// One horizontal row: the optional TabStack, then RadioGroup and the optional TabCheckBox
        /// centered between two expanding spaces. The nested TabLayout reads return the field,
        /// which is already assigned.
        /// </summary>
        protected DynamicLayout TabLayout
        {
            get
            {
                if (_tabLayout == null)
                {
                    _tabLayout = new DynamicLayout();
                    _tabLayout.BeginHorizontal();

                    if (TabStack != null)
                    {
                        TabLayout.Add(TabStack, false);
                    }

                    _tabLayout.AddSpace(true);
                    TabLayout.Add(RadioGroup, false);

                    if (TabCheckBox != null)
                    {
                        TabLayout.Add(TabCheckBox, false);
                    }

                    _tabLayout.AddSpace(true);
                }

                return _tabLayout;
            }
        }

        /// <summary>
        /// The clear icon only empties the text; the resulting TextChanged restarts the timer, and
        /// the next pass searches with SearchBar1's text and with filters applied.
        /// </summary>
        public SearchBar2 SearchBar2
        {
            get
            {
                if (_searchBar2 == null)
                {
                    _searchBar2 = new SearchBar2();

                    _searchBar2.ClearIconClicked += (s, e) =>
                                                    {
                                                        SearchBar2.Text = "";
                                                    };

                    _searchBar2.TextChanged +=  (s, e) =>
                                                {
                                                    if (!String.IsNullOrEmpty(SearchBar1.Text))
                                                    {
                                                        if (!String.IsNullOrEmpty(SearchBar2.Text))
                                                        {
                                                            SearchBar1.Text = "";
                                                        }
                                                    }

                                                    if (!IgnoreSearch)
                                                    {
                                                        Timer.Stop();
                                                        Timer.Start(); 
                                                    }
                                                };
                }

                return _searchBar2;
            }
        }

        /// <summary>
        /// While true, text changes in either search bar do not restart the debounce timer.
        /// </summary>
        protected bool IgnoreSearch { get; set; }

        protected virtual bool SupportsExport { get { return true; } }
        /// <summary>
        /// When true, _Refresh skips BaseManager.Refresh and only runs the search.
        /// </summary>
        protected virtual bool IgnoreRefresh { get { return false; } }
        protected virtual bool ForceRowStyle { get { return false; } }

        protected virtual bool CategoryPanelScrollable { get { return true; } }
        /// <summary>
        /// Turns on SearchBar2, the category panel and InitFilter, and turns off the filter menu.
        /// </summary>
        protected virtual bool CategoryPanelSupported { get { return false; } }

        /// <summary>
        /// Single collection bound to the grid; UpdateTableData&lt;OBJECT&gt; clears and refills it
        /// instead of replacing it, so the binding made in Table stays valid.
        /// </summary>
        protected FilterCollection<IListItem> Items { get; } = new FilterCollection<IListItem>();

        protected string SelectedKey { get; set; }

        protected StackLayoutItem BulkEditLayoutItem
        {
            get
            {
                if (_bulkEditLayoutItem == null)
                {
                    _bulkEditLayoutItem = new StackLayoutItem
                                          {
                                              Control = BulkEditLayout,
                                              Expand = true
                                          };
                }

                return _bulkEditLayoutItem;
            }
        }

        protected ListCategoryPanel CategoriesPanel
        {
            get
            {
                if (_categoriesPanel == null)
                {
                    _categoriesPanel = new ListCategoryPanel
                                       {
                                           BackgroundColor = ColorHelper.White
                                       };
                }

                return _categoriesPanel;
            }
        }

        /// <summary>
        /// Created on first read with the current SelectedFilter; when it becomes shorter than half
        /// the table, the filter area's fixed height is released with -1. Setting null also clears
        /// TempFilter and with it BaseManager.UserFilters.
        /// </summary>
        protected FilterPanel FilterPanel
        {
            get
            {
                if (_filterPanel == null)
                {
                    _filterPanel = new FilterPanel(this, SearchLayout, SelectedFilter);
                    _filterPanel.SizeChanged += (sender, e) =>
                                                {
                                                    if (_filterPanel.Height < Table.Height / 2)
                                                    {
                                                        TableFilterScrollable.Height = -1;
                                                    }
                                                };
                }

                return _filterPanel;
            }
            set
            {
                _filterPanel = value;

                if (value == null)
                {
                    TempFilter = "";
                }
            }
        }

        protected abstract ColumnsConfig DefaultSectionColumns { get; }

        /// <summary>
        /// Built through InitColumnsConfig on first read.
        /// </summary>
        protected virtual ColumnsConfig Columns
        {
            get
            {
                if (_columns == null)
                {
                    InitColumnsConfig();
                }

                return _columns;
            }
        }

        protected abstract List<ListItem> FilterScopes { get; }

        /// <summary>
        /// DbSetting id under which the chosen scope key is stored; the filter menu, InitFilter and
        /// SetSelectedFilters read it.
        /// </summary>
        protected abstract int ObjectFilterScope { get; }

        protected virtual string LocalFilterLbl { get; }

        protected virtual string SharedFilterLbl { get; }

        protected ListCategoryPanel.Section localFilter;
        protected ListCategoryPanel.Section sharedFilter;
        /// <summary>
        /// When a subclass sets tabFilter, it takes priority over RadioGroup in GetSelectedKey,
        /// SetSelectedKey and GetTagId.
        /// </summary>
        protected ListCategoryPanel.Section tabFilter;
        protected virtual CheckBox TabCheckBox { get; } = null;

        protected abstract RadioButtonList RadioGroup { get; }
        protected abstract DbSetting.Id SelectedColsId { get; }
        protected abstract CellStyle SmallCell { get; }

        protected bool ignoreTabBarSelected = false;

        public abstract void GenerateTabs();
        public abstract Task InitAsyncInternal();
        protected abstract void OnRightClick(object sender, object item);

        protected List<SectionFilter> Filters;
        /// <summary>
        /// Set by LoadFilters from the selected row and cleared by SearchBar1's clear icon;
        /// Init&lt;T&gt;, FilterRefresh and FilterPanel read it.
        /// </summary>
        protected SectionFilter SelectedFilter;
        protected List<ListItem> _filterScopes;
        protected ColumnsConfig _columns;

        protected RadioButtonList _radioGroup;

        protected FrameMode Mode;
        /// <summary>
        /// Guards InitAsyncInternal so InitAsync runs it only once.
        /// </summary>
        private Boolean inited = false;
        /// <summary>
        /// Last radio key acted on; null at first, so the first real selection after IsInited
        /// always triggers a refresh.
        /// </summary>
        private string lastRadionGroupKey;

        public event EventHandler<Prilatix.EventArgs.Object> TableRefresh;
        public event EventHandler<Prilatix.EventArgs.Object> LayoutModeChanged;
        public event EventHandler<string> AddClicked;
        public event EventHandler<Prilatix.EventArgs.Object> CloseDetail;

        /// <summary>
        /// Key of the last row reported to RowClicked; selecting the same row again does not call
        /// RowClicked a second time.
        /// </summary>
        public String prevSelectedKey = "";

        /// <summary>
        /// Builds the category panel sections. Scopes become a local section whose rows store the
        /// scope key and refresh. Filter fields whose type is "select" or "token" become a
        /// single-choice ApiSelectItem with a stored id defaulting to "0"; other fields become
        /// checkboxes with a stored value defaulting to "false", while FilterClick saves "true" for
        /// a field not yet stored, so whichever runs first decides the default. The stored scope is
        /// marked selected at the end.
        /// </summary>
        protected virtual void InitFilter()
        {
            if (FilterScopes != null && FilterScopes.Count > 0)
            {
                localFilter = new ListCategoryPanel.Section(LocalFilterLbl);
                
                foreach (var filter in FilterScopes)
                {
                    localFilter.AddTabItem(new ListCategoryPanel.Section.VerticalTabBar.Row
					{
						Action = () =>
						{
							PrilatixRepository.SaveItem(new DbSetting
							{
								id    = ObjectFilterScope,
								value = filter.Key
							});
							FilterRefresh();
						},
                        Id = filter.Key,
						Title = filter.Text
					});
                }
                
                localFilter.Refresh();
                CategoriesPanel.AddSection(localFilter);
            }


            if (BaseManager.FilterFields != null && BaseManager.FilterFields.Count > 0)
            {
                sharedFilter = new ListCategoryPanel.Section(SharedFilterLbl);

                foreach (var filter in BaseManager.FilterFields)
                {
                    if (filter.customFields != null && filter.customFields.ContainsKey("type"))
                    {
                        if ((filter.customFields["type"] as String) == "select" || (filter.customFields["type"] as String) == "token")
                        {
                            var item = PrilatixRepository.GetItem<DbSetting>((int)filter.id);

                            if (item == null)
                            {
                                item = new DbSetting
                                       {
                                           id = (int)filter.id,
                                           value = "0"
                                       };
                                PrilatixRepository.SaveItem(item);
                            }

                            List<InovaObject> items;

                            try
                            {
                                // A missing "dataset" key or a value of another type throws, and
                                // the selector gets an empty list.
                                items = (List<InovaObject>)filter.customFields["dataset"];
                            }
                            catch
                            {
                                items = new List<InovaObject>();
                            }
                            

                            var sel = new ApiSelectItem(false)
                                      {
                                          AllowDuplicates = false,
                                          AllowMultipleTokens = false,
                                          Items = items,
                                          Title = filter.value,
                                          Size = new Size(200, 25),
                                          RemoveTokenDisabled = ((filter.customFields["type"] as String) == "select")
                                      };

                            try
                            {
                                sel.SelectedItems = new List<InovaObject>();

                                // Preselects each item whose id text equals the stored value; with
                                // the default "0" only an item whose id is 0 would match.
                                foreach (var d in items)
                                {
                                    if (d.id.ToString() == item.value)
                                    {
                                        sel.SelectedItems.Add(d);
                                    }
                                }
                            }
                            catch
                            {
                            }

                            sel.ValueChanged += (s, e) =>
                                                {
                                                    var value = "0";

                                                    try
                                                    {
                                                        // With nothing selected, indexing throws and "0" is
                                                        // stored.
                                                        value = sel.SelectedItems[0].id.ToString();
                                                    }
                                                    catch
                                                    {
                                                    }

                                                    PrilatixRepository.SaveItem(new DbSetting
                                                                             {
                                                                                 id = item.id,
                                                                                 value = value
                                                                             });
                                                    FilterRefresh();
                                                };

                            sel.Init();

                            sharedFilter.AddControl(new StackLayout
                                                    {
                                                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                                        VerticalContentAlignment = VerticalAlignment.Stretch,
                                                        Orientation = Orientation.Vertical,
                                                        Items =
                                                        {
                                                            new Label
                                                            {
                                                                Text = filter.value,
                                                                Font = FormHelper.SansProBold,
                                                                TextColor = ColorHelper.Black
                                                            },
                                                            new StackLayoutItem
                                                            {
                                                                Control = sel.ControlLayout,
                                                                Expand = true
                                                            }
                                                        }
                                                    });
                            // Select and token fields are complete here, so the checkbox code
                            // below is skipped for them.
                            continue;
                        }
                    }

                    var v = PrilatixRepository.GetItem<DbSetting>((int) filter.id);

                    if (v == null)
                    {
                        v = new DbSetting
                            {
                                id    = (int) filter.id,
                                value = "false"
                            };
                        PrilatixRepository.SaveItem(v);
                    }

                    var chk = new CheckBox()
                              {
                                  Text    = filter.value,
                                  Checked = v.value == "true"
                              };

                    chk.CheckedChanged += (s, e) =>
                                          {
                                              // When CheckFilterClick refuses, the box is flipped
                                              // back; that flip fires CheckedChanged again, which
                                              // calls CheckFilterClick with the restored state. A
                                              // null state is treated as unchecked and flips to
                                              // true.
                                              if (CheckFilterClick((int)filter.id, (chk.Checked == null ? false : chk.Checked.Value)))
                                              {
                                                  v = new DbSetting()
                                                      {
                                                          id = (int)filter.id,
                                                          value = ((chk.Checked != null && chk.Checked == true) ? "true" : "false")
                                                      };

                                                  PrilatixRepository.SaveItem(v);
                                                  FilterRefresh();
                                              }
                                              else
                                              {
                                                  chk.Checked = (chk.Checked == true) ? false : true;
                                              }
                                          };

                    sharedFilter.AddControl(chk);
                }
                
                sharedFilter.Refresh();
                CategoriesPanel.AddSection(sharedFilter);
            }

            SetSelectedFilters();
        }

        /// <summary>
        /// Marks the local section row whose string Id equals the stored scope key; with no stored
        /// setting item?.value is null and no row with a string Id matches.
        /// </summary>
        protected virtual void SetSelectedFilters()
        {
            if (localFilter != null)
            {
                var item = PrilatixRepository.GetItem<DbSetting>(ObjectFilterScope);
                foreach (var item2 in localFilter.VerticalBar.controls)
                {
                    if (item2.Id is String k && k == (item?.value))
                    {
                        localFilter.SelectItem(item2, true);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the title strip: the title, then for bulk-capable sections either the bulk
        /// controls with a bulk suffix on the title or the single bulk edit button, and in every
        /// case gaps, the spinner and its message. Title updates throw while BaseManager is null;
        /// the exception is caught and the title keeps its text.
        /// </summary>
        private void InitBulkLayout()
        {
            BulkEditLayout.Items.Clear();

            BulkEditLayout.Items.Add(ListingTitle);
            if (SupportsBulkEdit)
            {
                BulkEditLayout.Items.Add(new Panel
                                         {
                                             Width = 20
                                         }); 



                if (Table.BulkEdit)
                {
                    try
                    {
                        ListingTitle.Text = BaseManager.Title + " - "  + Language.Translate("cdesk_bulk_edit");
                    }
                    catch { }

                    BulkEditLayout.Items.Add(BulkInsert);
                    BulkEditLayout.Items.Add(BulkSave);
                    BulkEditLayout.Items.Add(BulkCancel);
                    // The edited-only checkbox is offered only on CmdbCiListPanel, matching its
                    // handler, which keeps only CmdbCi items.
                    if (this is CmdbCiListPanel)
                    {
                        BulkEditLayout.Items.Add(ShowOnlyEdited);
                    }
                    BulkEditLayout.Items.Add(AddFromFilterBtn);
                }
                else
                {
                    try
                    {
                        ListingTitle.Text = BaseManager.Title;
                    }
                    catch { }

                    BulkEditLayout.Items.Add(BulkEdit);
                }
            }

            BulkEditLayout.Items.Add(new Panel
                                     {
                                         Width = 20
                                     });

            BulkEditLayout.Items.Add(Spinner);
            BulkEditLayout.Items.Add(new Panel
                                     {
                                         Width = 10
                                     });
            BulkEditLayout.Items.Add(SpinnerMsg);
        }

        /// <summary>
        /// Offset 100, limit 50 and total 120 give from 100, to min(150, 120) = 120 and total 120;
        /// the from value is the raw zero-based offset.
        /// </summary>
        private void SetPagingCount()
        {
            var to = Math.Min(BaseManager.LimitOffset + BaseManager.limit, TotalRecords);

            PagingLbl.Text = Language.Translate("cdesk_default_from") + ": " + BaseManager.LimitOffset +
                             "   " + Language.Translate("cdesk_default_to") + ": " + to +
                             "   " + Language.Translate("cdesk_default_total") + ": " + TotalRecords;
        }

        /// <summary>
        /// The resource name is built from state and tag, so tag 11 in Medium mode gives
        /// listing.on_11.png and other combinations the off image. The tag is stored on the button
        /// for FireButtonLayoutSize.
        /// </summary>
        private Button GenButton(int tag)
        {
            var state = "off";

            if (ListingMode == SizeMode.Small && tag == 21)
            {
                state = "on";
            }

            if (ListingMode == SizeMode.Medium && tag == 11)
            {
                state = "on";
            }

            if (ListingMode == SizeMode.Large && tag == 12)
            {
                state = "on";
            }

            var btn = new Button((sender, e) => { FireButtonLayoutSize(sender); })
                      {
                          BackgroundColor = ColorHelper.White,
                          ImagePosition = ButtonImagePosition.Overlay,
                          Image = Bitmap.FromResource("RenlaVio.Resources.listing." + state + "_" + tag + ".png"),
                          Tag = tag,
                          Style = "overlay",
                          Width = 32,
                          Height = 32
                      };

            return btn;
        }

        private void FireButtonLayoutSize(object sender)
        {
            var btn = sender as Button;

            if (btn != null)
            {
                // Unboxes the int stored by GenButton; SetLayoutSize is called with
                // ignoreEventHandler false, so LayoutModeChanged is raised.
                var tag = (int)btn.Tag;

                SetLayoutSize(tag);
            }
        }

        private void Table_CreateNewRecordFromFilter(object sender, EventArgs e)
        {
            AddNewBulkRecordFromFilter();
        }

        private async void Table_ColumnsInfoSaved(object sender, String e)
        {
            // Only CmdbCiListPanel saves column info per CI type; other panels ignore the event.
            if (this is CmdbCiListPanel ciListPanel)
            {
                await ciListPanel.SaveCiTypeColumns(e);
            }
        }

        private void Table_OnRefreshDataSet(object sender, EventArgs e)
        {
            // Visibility of the add-from-filter button is set on the UI thread before the refresh;
            // FilterRefresh then copies the grid's quick filter into BaseManager.
            Application.Instance.Invoke(() =>
            {
                if (Table.QuickFilterEnabled && Table.ColumnsConfig.Columns.Any(arg => arg.QuickFilterRecords != null && arg.QuickFilterRecords.Count == 1))
                {
                    AddFromFilterBtn.Visible = true;
                }
                else
                {
                    AddFromFilterBtn.Visible = false;
                }
            });

            FilterRefresh();
        }

        private void Table_ResetColumnConfig(object sender, EventArgs e)
        {
            ResetColumnsConfig();
        }

        private void Table_RightClick(object sender, object e)
        {
            OnRightClick(sender, e);
        }

        private void Table_RowEdited(object sender, int e)
        {
            RowEdited?.Invoke(sender, e);
        }

        private void Table_SelectedItemsChanged(object sender, EventArgs e)
        {
            try
            {
                // In bulk edit selection changes are ignored, except on RequestListPanel,
                // CmdbCiListPanel and DiscussionListPanel.
                if (_table.BulkEdit && !(this is RequestListPanel) && !(this is CmdbCiListPanel) && !(this is DiscussionListPanel))
                {
                    return;
                }
                
                // RowClicked runs only for an IListItem whose key differs from prevSelectedKey;
                // exceptions are logged with class and method name.
                if (_table.SelectedItem is IListItem i && prevSelectedKey != i.Key)
                {
                    prevSelectedKey = i.Key;
                    Application.Instance.Invoke(() => RowClicked(i.Key, false));
                }
            }
            catch (Exception ex)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        private void Table_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            try
            {
                // Bulk edit blocks the fullscreen switch; otherwise this repeats
                // _table_EnterFullscreen, adding exception logging.
                if (_table.BulkEdit)
                {
                    return;
                }

                TempAction?.Invoke(Table.SelectedItem);

                ListingMode = SizeMode.Fullscreen;
                LayoutModeChanged?.Invoke(this, new Prilatix.EventArgs.Object(""));
            }
            catch (Exception ex)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        private string _tempFilter;
        private string _tempJoins;
        private Button _addBtn;
        private Button _addFromFilterBtn;
        private Button _bulkCancel;
        private Button _bulkEdit;
        private StackLayout _bulkEditLayout;
        private StackLayoutItem _bulkEditLayoutItem;
        private Button _bulkInsert;
        private Button _bulkSave;
        private Button _columnsButton;
        private ListCategoryPanel _categoriesPanel;
        /// <summary>
        /// Created with the panel rather than on first read; hidden until a paging button is
        /// clicked.
        /// </summary>
        private Spinner pagingSpinner = new Spinner { Style = "unified", Size = new Eto.Drawing.Size(24, 24), Enabled = true, Visible = false };
        private Label _pagingLbl;
        private StackLayout _controlsLayout;
        private Button _filterButton;
        private FilterPanel _filterPanel;
        private Button _laBtn;
        private Label _listingTitle;
        private  StackLayout _layout;
        private StackLayout _listMainPanel;
        private StackLayoutItem _listMainPanelItem;
        private Button _meBtn;
        private Button _orderButton;
        private StackLayout _root;
        private Button _searchButton;
        private StackLayout _searchLayout;
        private  StackLayout _savedFiltes;
        private CheckBox _showOnlyEdited;
        private Button _sortButton;
        private StackLayout _searchBar;
        private StackLayoutItem _searchBoxItem;
        private StackLayout _secondToolbarLayout;
        private Button _smBtn;
        private Label _spinnerMsg;
        private Spinner _spinner;
        private DynamicLayout _tabLayout;
        private PrilatixGrid _table;
        private StackLayout _tableFilterLayout;
        private Scrollable _tableFilterScrollable;
        private StackLayout _tableLayout;
        private StackLayoutItem _tableLayoutItem;
        private StackLayout _tablePagingLayout;
        private StackLayoutItem _tableStackLayoutItem;
        private StackLayout _titleLayout;
        private StackLayout _toolbarLayout;

        private SearchBar _searchBar1;
        private SearchBar2 _searchBar2;
        /// <summary>
        /// Total from the last PerformSearch; bounds forward paging and the paging label.
        /// </summary>
        private int TotalRecords;

        /// <summary>
        /// List that raises a Replace CollectionChanged event, with the whole list as both old and
        /// new items, only when Notify is called; adds and removes through List&lt;T&gt; raise
        /// nothing.
        /// </summary>
        public class TestList<T> : List<T>, INotifyCollectionChanged
        {
            public event NotifyCollectionChangedEventHandler CollectionChanged;

            public void Notify()
            {
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, (IList)this, (IList)this));
            }
        }
        
        protected enum FrameMode
        {
            Small,
            Medium,
            Large
        }
        /// <summary>
        /// Undefined is the enum's default value, so an unset ListingMode or PrevListingMode reads
        /// as Undefined.
        /// </summary>
        public enum SizeMode
        {
            Undefined,
            Small,
            Medium,
            Large,
            DetailClosed,
            Fullscreen
        }
    }
}
