/*
 * Shared base for list screens: it exposes an IListingModel through change-notifying properties,
 * keeps paging and search state in a MainContentManager, and turns property changes into reloads.
 * Nearly every public property reads and writes through the private Model, so InitializeAsync must
 * assign it before anything else touches them. The side effects live in the OnPropertyChanged
 * override: a SearchText change restarts a 250 ms debounce timer; QuickFilterEnabled,
 * IgnoreFilter, FilterOnlyNotSynced and PerPage changes run Refresh; and a DataSet assignment runs
 * ReloadItems. Derived classes do the data work through the abstract members, and RegisterHandlers
 * and RemoveHandlers attach and detach the timer and NotificationManager events as a matched pair.
 */
using Prilatix;
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using RenlaVio.v2.ViewModels.Detail;
using RenlaVio.v2.Views.Detail;
using Eto.Forms;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Task = System.Threading.Tasks.Task;
using CheckToolItem = RenlaVio.v2.Models.CheckToolItem;

namespace RenlaVio.v2.ViewModels.Listing
{
    public abstract class ListingViewModel : BaseViewModel, IListingModel
    {
        /// <summary>
        /// Widths copied into ToolPanelWidth whenever ToolPanelExpanded changes: 280 while the
        /// panel is expanded, 40 while it is collapsed.
        /// </summary>
        public const int ToolPanelCollapsedWidth = 40;
        public const int ToolPanelExpandedWidth = 280;
        #region Properties
        /// <summary>
        /// Page size that is also copied into manager.limit. InitializeAsync writes the stored
        /// value straight into this field, so loading it does not run the PerPage change handler,
        /// which would store it again, reset the offset and refresh.
        /// </summary>
        private int _perPage = 25;
        private bool _canCreateRecord = true;
        /// <summary>
        /// Latest source created by HandleCancelationToken. Each new call replaces it and cancels
        /// the one it replaces, so only the most recent caller keeps a live token.
        /// </summary>
        protected CancellationTokenSource prevCancellationTokenSource;
        private bool _detailSupported = true;
        protected IListingModel _model;
        protected MainContentManager manager;
        protected Services.INavigationService navigationService;
        /// <summary>
        /// Form managers keyed by an item's key, with a second entry under "advanced_" plus the
        /// key. The generic subclass reads and updates both entries when it validates, saves,
        /// reloads and deletes rows, and re-keys them when a save assigns a new id.
        /// </summary>
        private Dictionary<string, ObjectBaseManager> _managerCache = new Dictionary<string, ObjectBaseManager>();
        /// <summary>
        /// One-shot debounce timer. AutoReset is false, so Elapsed fires once, 250 ms after the
        /// most recent Start. OnPropertyChanged restarts it on every SearchText change. Without a
        /// synchronizing object, Elapsed is raised on a thread-pool thread rather than the UI
        /// thread.
        /// </summary>
        private System.Timers.Timer searchTimer = new System.Timers.Timer(250) { AutoReset = false };
        /// <summary>
        /// Pause in milliseconds used in InitializeAsync before the form view is cached, and before
        /// and after the refresh in the PerPage change handler.
        /// </summary>
        private const int InitDelay = 50;
        /// <summary>
        /// Progress value shown once the search count is known. SearchInternal in the generic
        /// subclass writes the same value, 85, as a literal, and its 25 ms pause matches
        /// ProgressBarDelay.
        /// </summary>
        protected const int ProgressBarAfterSearchValue = 85;
        protected const int ProgressBarDelay = 25;
        protected const int ProgressBarIndeterminateValue = 0;
        private DetailViewModel _detailViewModel;
        private string _errorNotification;
        private bool _isDataSetReloading;
        private bool _objectValuesChanged;
        private bool _previewSupported;
        private int _splitterPosition;
        private string _successNotification;
        private string _warningNotification;
        private ListingDetailContainer.Mode _viewMode;
        /// <summary>
        /// Guard shared by RegisterHandlers and RemoveHandlers. Each event is attached at most once
        /// and is detached only after it was attached. Subscribing twice would run every handler
        /// twice per event.
        /// </summary>
        private bool handlersRegistered;
        /// <summary>
        /// True while a custom-column table filter has been in effect since the filter was last
        /// cleared. OnTableFilterChanged uses it to decide whether the grid columns must be rebuilt
        /// or only the header refreshed.
        /// </summary>
        private bool prevCustomCols;
        private bool _addFromFilterVisible;
        private int spinnerValue;
        private bool _isMultiSaving;
        private bool _filterOnlyNotSynced;
        /// <summary>
        /// Cleared in the SelectedItem branch of OnPropertyChanged when the previous selection key
        /// was null. Set again on the first non-null selection after that.
        /// </summary>
        private bool splitterSet;
        /// <summary>
        /// Slider kept from InitSettings so the FrozenColumnCount handler can move it, and widen
        /// its maximum when a count arrives from somewhere other than the slider. FrozenColumnCount
        /// must not change before InitSettings has created it.
        /// </summary>
        private SliderToolItem frozenColCount;

        public abstract Task<bool> CanMultiSave();
        public abstract IOfflineObject CopyObject(IOfflineObject original);
        public abstract Task CreateItem();
        public abstract Task CreateItemFromFilter();
        public abstract Task CreateItemForBulkEdit();
        public abstract Task Refresh(bool resetPage = false);
        public abstract Task DeleteItem(IListItem item);
        public abstract void CacheFormView();
        public abstract Task MultiSave();
        public abstract Task ReSyncItem(IListItem item);
        public abstract Task<(bool success, string message)> Save(IListItem item, bool silent = false);
        public abstract Task<(bool success, string message)> SaveLocal(IListItem item, bool notify = true, bool resetTimestamps = false);
        protected abstract Task<ColumnsConfig> CreateColumnsConfig();
        protected abstract void InitFilter();
        protected abstract Task ReloadItems();
        protected abstract void ObjectDeletedLocal(object sender, IDatabaseObject e);
        protected abstract void ObjectSaved(object sender, ObjectSavedEventArgs e);
        protected abstract void ObjectSavedLocal(object sender, IDatabaseObject e);
        protected abstract void RefreshFilter();
        protected abstract Task Search();
        protected abstract void SyncCompleted(object sender, string arg);

        protected abstract void RefreshVirtualField(IListItem oldItem, IListItem newItem);

        /// <summary>
        /// A derived list returns true to offer the filter-row creation entry in CreateItemOptions.
        /// That entry appears only for gold users.
        /// </summary>
        protected virtual bool SupportAddFromFilter => false;

        public MainContentManager ContentManager => manager;

        public virtual bool BulkEdit
        {
            get => Model.BulkEdit;
            set
            {
                if (Model.BulkEdit != value)
                {
                    // Only gold users can switch bulk edit on. For anyone else a request to enable
                    // it becomes false, and both the notification and a warning box show the
                    // licence message. The model keeps false, but the change notification below
                    // still fires.
                    if (!PrilatixApp.Config.IsGoldUser & value)
                    {
                        value = false;
                        ErrorNotification = Language.Translate("bulk_edit_licence");
                        MessageBox.Show(Language.Translate("bulk_edit_licence"), MessageBoxType.Warning);
                    }

                    Model.BulkEdit = value;
                    // The notification makes OnPropertyChanged run
                    // CheckCreateRecordFromTableFilter, which re-evaluates AddFromFilterVisible.
                    OnPropertyChanged();
                }
            }
        }

        public bool FilterOnlyNotSynced
        {
            get => _filterOnlyNotSynced;
            set
            {
                if (_filterOnlyNotSynced != value)
                {
                    _filterOnlyNotSynced = value;
                    // The change handler copies this flag into manager.FilterOnlyNotSynced and
                    // runs a full Refresh.
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Read by the generic subclass's SyncCompleted. When it is set, the next sync completion
        /// with an empty argument, outside a multi-save, clears it and runs one full Refresh
        /// instead of the incremental reload.
        /// </summary>
        public bool RefreshRequested { get; set; } = false;

        public int PerPage
        {
            get => _perPage;
            set
            {
                if (_perPage != value)
                {
                    _perPage = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool AddFromFilterVisible
        {
            get => _addFromFilterVisible;
            set
            {
                if (_addFromFilterVisible != value)
                {
                    _addFromFilterVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsMultiSaving
        {
            get => _isMultiSaving;
            set
            {
                if (_isMultiSaving != value)
                {
                    _isMultiSaving = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool CanCreateRecord
        {
            get => _canCreateRecord;
            set
            {
                if (_canCreateRecord != value)
                {
                    _canCreateRecord = value;
                    OnPropertyChanged();
                }
            }
        }

        public string[] PrilatixSyncKey => Model.PrilatixSyncKey;

        public ColumnsConfig ColumnsConfig
        {
            get => Model.ColumnsConfig;
            set
            {
                Model.ColumnsConfig = value;
                OnPropertyChanged();
            }
        }

        public bool ColumnsConfigEditing
        {
            get => Model.ColumnsConfigEditing;
            set
            {
                if (Model.ColumnsConfigEditing != value)
                {
                    Model.ColumnsConfigEditing = value;
                    OnPropertyChanged();
                }
            }
        }

        public KeyValueDb.NewRecordViewType NewRecordType
        {
            get => Model.NewRecordType;
            set
            {
                if (Model.NewRecordType != value)
                {
                    Model.NewRecordType = value;
                    OnPropertyChanged();
                }
            }
        }

        public DbSetting.Id ColumnsConfigId => Model.ColumnsConfigId;

        public IList DataSet
        {
            // Reads null while Model is unset. The setter has no such guard and needs Model
            // assigned. Every assignment, even of the same list, makes OnPropertyChanged run
            // ReloadItems, which rebuilds Items from the new data.
            get => Model?.DataSet;
            set
            {
                Model.DataSet = value;
                OnPropertyChanged();
            }
        }

        public bool DetailSupported
        {
            get => _detailSupported;
            set
            {
                if (_detailSupported != value)
                {
                    _detailSupported = value;
                    OnPropertyChanged();
                }
            }
        }

        public DetailViewModel DetailViewModel
        {
            get => _detailViewModel;
            set => _detailViewModel = value;
        }

        public string ErrorNotification
        {
            get => _errorNotification;
            set
            {
                if (_errorNotification != value)
                {
                    _errorNotification = value;
                    OnPropertyChanged();
                }
            }
        }

        public List<BaseToolGroup> FilterItems
        {
            get => Model.FilterItems;
            set
            {
                Model.FilterItems = value;
                OnPropertyChanged();
            }
        }

        public DbSetting.Id? FilterScope => Model.FilterScope;

        public int FilterTagId
        {
            get => Model.FilterTagId;
            set
            {
                if (Model.FilterTagId != value)
                {
                    Model.FilterTagId = value;
                    OnPropertyChanged();
                }
            }
        }

        public int FromRecords
        {
            get => Model.FromRecords;
            set
            {
                if (Model.FromRecords != value)
                {
                    Model.FromRecords = value;
                    OnPropertyChanged();
                }
            }
        }

        public int FrozenColumnCount
        {
            get => Model.FrozenColumnCount;
            set
            {
                if (Model.FrozenColumnCount != value)
                {
                    Model.FrozenColumnCount = value;
                    OnPropertyChanged();
                }
            }
        }

        public int HeaderHeight
        {
            get => Model.HeaderHeight;
            set
            {
                if (Model.HeaderHeight != value)
                {
                    Model.HeaderHeight = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IgnoreFilter
        {
            get => Model.IgnoreFilter;
            set
            {
                if (Model.IgnoreFilter != value)
                {
                    Model.IgnoreFilter = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// While true, the SelectedItem setter ignores every assignment. The generic
        /// ReloadItemsInternal holds it true for the whole row rebuild, so selection writes made
        /// during the rebuild are dropped.
        /// </summary>
        public bool IsDataSetReloading
        {
            get => _isDataSetReloading;
            set
            {
                if (_isDataSetReloading != value)
                {
                    _isDataSetReloading = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsLoading
        {
            get => Model.IsLoading;
            set
            {
                if (Model.IsLoading != value)
                {
                    Model.IsLoading = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Rows bound to the grid. The generic subclass fills this with ObjectReference wrappers
        /// around DataSet entries and reuses existing wrappers by position.
        /// </summary>
        public FilterCollection<IListItem> Items => Model.Items;

        public Dictionary<string, ObjectBaseManager> ManagerCache
        {
            get => _managerCache;
            set
            {
                if (_managerCache != value)
                {
                    _managerCache = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool ObjectValuesChanged
        {
            get => _objectValuesChanged;
            set
            {
                _objectValuesChanged = value;
                OnPropertyChanged();
            }
        }

        public string PaginationString
        {
            get => Model.PaginationString;
            set
            {
                if (Model.PaginationString != value)
                {
                    Model.PaginationString = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool PreviewSupported
        {
            get => _previewSupported;
            set
            {
                if (_previewSupported != value)
                {
                    _previewSupported = value;
                    OnPropertyChanged();
                }
            }
        }

        public int ProgressBarValue
        {
            get => spinnerValue;
            set
            {
                if (spinnerValue != value)
                {
                    spinnerValue = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Pair of filter clause and join clause, in that order. Both are copied into
        /// manager.QuickFilter and manager.QuickFilterJoinClause while quick filtering is on.
        /// </summary>
        public (string, string) QuickFilter
        {
            get => Model.QuickFilter;
            set
            {
                // There is no equality check here, so every assignment reruns OnQuickFilterChanged
                // and CheckCreateRecordFromTableFilter through the change handler.
                Model.QuickFilter = value;
                OnPropertyChanged();
            }
        }

        public bool QuickFilterEnabled
        {
            get => Model.QuickFilterEnabled;
            set
            {
                if (Model.QuickFilterEnabled != value)
                {
                    Model.QuickFilterEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        public int RowHeight
        {
            get => Model.RowHeight;
            set
            {
                if (Model.RowHeight != value)
                {
                    Model.RowHeight = value;
                    OnPropertyChanged();
                }
            }
        }

        public string SearchBoxPlaceholder
        {
            get => Model.SearchBoxPlaceholder;
            set
            {
                if (Model.SearchBoxPlaceholder != value)
                {
                    Model.SearchBoxPlaceholder = value;
                    OnPropertyChanged();
                }
            }
        }

        public List<ValroRo.InovaObject> SearchFields => manager.SearchFields;

        public string SearchText
        {
            get => Model?.SearchText;
            set
            {
                // Every change restarts the 250 ms search timer through OnPropertyChanged, so the
                // search runs only after typing pauses.
                if (Model.SearchText != value)
                {
                    Model.SearchText = value;
                    OnPropertyChanged();
                }
            }
        }

        public MenuManager.Section SectionId => Model.SectionId;

        public ObjectReference SelectedItem
        {
            get => Model.SelectedItem;
            set
            {
                // Assignments made while Items is being rebuilt are discarded, so the selection
                // held before the rebuild survives it.
                if (IsDataSetReloading)
                    return;

                // A different row is stored and announced. The change handler then copies its key
                // into SelectedKey and updates the splitter flag.
                if (Model.SelectedItem != value)
                {
                    Model.SelectedItem = value;
                    OnPropertyChanged();
                    return;
                }
                else
                {
                    // Assigning the row that is already selected pushes its value into
                    // SelectedObject when the two have drifted apart, for example after a reload
                    // replaced the row's Value.
                    if (SelectedObject != SelectedItem?.Value)
                        SelectedObject = SelectedItem?.Value;
                }
            }
        }

        public string SelectedKey
        {
            get => Model.SelectedKey;
            set
            {
                if (Model.SelectedKey != value)
                {
                    Model.SelectedKey = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Serialises SelectedObject changes, so the auto-save check and the model update for one
        /// change finish before the next change starts.
        /// </summary>
        private object _selectedObjectLock = new object();

        public IListItem SelectedObject
        {
            get => Model.SelectedObject;
            set
            {
                lock (_selectedObjectLock)
                {
                    // Before the switch, the outgoing selection's row is found by key. If it holds
                    // a New or Edited offline object that is not already being sent, auto-sync is
                    // on for this list, and the incoming object has a different key, a background
                    // save of the outgoing object is queued. Example: edit record 12, then select
                    // record 13, and record 12 is saved.
                    if (Model.SelectedObject != value)
                    {
                        //Currently selected item
                        var selItem = Items.FirstOrDefault((arg) => arg.Key == Model.SelectedObject?.Key) as ObjectReference;

                        //Save selected Item automatically if AutoSync enabled and IOfflineObject
                        if (selItem != null && !selItem.IsSendingToServer)
                            if (selItem.Value is IOfflineObject offlineObject)
                                if (offlineObject.mobile_sync == Enums.ObjectStatus.New || offlineObject.mobile_sync == Enums.ObjectStatus.Edited)
                                    if (KeyValueDb.AutoSyncToServer((int)ColumnsConfigId))
                                        if (selItem.Value?.Key != value?.Key)
                                            Task.Run(async () =>
                                            {
                                                // The save runs off the calling thread after a 100
                                                // ms pause, so the setter returns without waiting.
                                                // The result of Save is discarded here.
                                                await Task.Delay(100);
                                                await Save(selItem.Value, false);
                                            });

                        Model.SelectedObject = value;

                        // The selected row's Value is replaced when it has the same key as the new
                        // object, or when it holds a New offline object. Either way the row and
                        // the selection then share the instance being edited.
                        if (SelectedItem != null && value != null
                            && (SelectedItem.Value?.Key == value.Key || (SelectedItem.Value as IOfflineObject)?.mobile_sync == Enums.ObjectStatus.New))
                        {
                            SelectedItem.Value = value;
                        }

                        OnPropertyChanged();
                    }
                }
            }
        }

        public string SelectedScope
        {
            get => Model.SelectedScope;
            set
            {
                if (Model.SelectedScope != value)
                {
                    Model.SelectedScope = value;
                    OnPropertyChanged();
                }
            }
        }

        public List<BaseToolGroup> SettingItems
        {
            get => Model.SettingItems;
            set
            {
                Model.SettingItems = value;
                OnPropertyChanged();
            }
        }

        public int SplitterPosition
        {
            get => _splitterPosition;
            set
            {
                if (_splitterPosition != value)
                {
                    _splitterPosition = value;
                    OnPropertyChanged();
                }
            }
        }

        public string SuccessNotification
        {
            get => _successNotification;
            set
            {
                if (_successNotification != value)
                {
                    _successNotification = value;
                    OnPropertyChanged();
                }
            }
        }

        public string WarningNotification
        {
            get => _warningNotification;
            set
            {
                if (_warningNotification != value)
                {
                    _warningNotification = value;
                    OnPropertyChanged();
                }
            }
        }


        public TableFilter TableFilter
        {
            get => Model.TableFilter;
            set
            {
                if (Model.TableFilter != value)
                {
                    Model.TableFilter = value;
                    OnPropertyChanged();
                }
            }
        }

        public FilterCollection<TableFilter> TableFilters
        {
            get => Model.TableFilters;
            set
            {
                Model.TableFilters = value;
                OnPropertyChanged();
            }
        }

        public bool ToolPanelExpanded
        {
            get => Model.ToolPanelExpanded;
            set
            {
                if (Model.ToolPanelExpanded != value)
                {
                    Model.ToolPanelExpanded = value;
                    OnPropertyChanged();
                }
            }
        }

        public int ToolPanelWidth
        {
            get => Model.ToolPanelWidth;
            set
            {
                if (Model.ToolPanelWidth != value)
                {
                    Model.ToolPanelWidth = value;
                    OnPropertyChanged();
                }
            }
        }

        public int ToRecords
        {
            get => Model.ToRecords;
            set
            {
                if (Model.ToRecords != value)
                {
                    Model.ToRecords = value;
                    OnPropertyChanged();
                }
            }
        }

        public int TotalRecords
        {
            get => Model.TotalRecords;
            set
            {
                if (Model.TotalRecords != value)
                {
                    Model.TotalRecords = value;
                    OnPropertyChanged();
                }
            }
        }

        public IListingModel.ListtingCommands ViewCmd
        {
            get => Model.ViewCmd;
            set
            {
                if (Model.ViewCmd != value)
                {
                    Model.ViewCmd = value;
                    OnPropertyChanged();
                }
            }
        }

        public ListingDetailContainer.Mode ViewMode
        {
            get => _viewMode;
            set
            {
                if (_viewMode != value)
                {
                    _viewMode = value;
                    OnPropertyChanged();
                }
            }
        }

        private IListingModel Model
        {
            get => _model;
            set
            {
                _model = value;
                OnPropertyChanged();
            }
        }

        #endregion Properties

        /// <summary>
        /// Each list gets its own NavigationService. The manager passed in holds the paging, search
        /// and dataset state that every refresh and search in this class and its subclass works on.
        /// </summary>
        public ListingViewModel(MainContentManager _service)
        {
            manager = _service;
            navigationService = new Services.NavigationService();
        }

        /// <summary>
        /// Does nothing unless data is an IListingModel. All setup runs on a worker thread, and
        /// only form caching is marshalled to the UI thread explicitly.
        /// </summary>
        public override async Task InitializeAsync(object data)
        {
            if (data is IListingModel recordsListModel)
            {
                await Task.Run(async () =>
                {
                    // Assign properties
                    Model = recordsListModel;
                    // Model must already be assigned here, because NewRecordType, ColumnsConfigId
                    // and every later property read through it.
                    NewRecordType = KeyValueDb.TableNewRecordViewType((int)ColumnsConfigId);

                    // Written to the field rather than to PerPage, so loading the stored page size
                    // does not store it again, reset the offset or start a refresh.
                    _perPage = KeyValueDb.PerPage((int)ColumnsConfigId);
                    manager.limit = PerPage;

                    // Row-based creation modes are limited to gold users. For anyone else a stored
                    // Row or FilterRow choice is downgraded to Modal and written back, so the next
                    // start reads Modal directly.
                    if (NewRecordType == KeyValueDb.NewRecordViewType.FilterRow
                        || NewRecordType == KeyValueDb.NewRecordViewType.Row)
                        if (!PrilatixApp.Config.IsGoldUser)
                        {
                            KeyValueDb.TableNewRecordViewType((int)ColumnsConfigId, KeyValueDb.NewRecordViewType.Modal);
                            NewRecordType = KeyValueDb.NewRecordViewType.Modal;
                        }

                    // Filters and setting groups are built first. InitSettings also creates the
                    // frozen-column slider before it sets FrozenColumnCount, whose change handler
                    // uses that slider.
                    InitFilter();

                    InitSettings();

                    // Goes through the BulkEdit setter, so a stored true is refused for non-gold
                    // users and shows the licence warning.
                    BulkEdit = KeyValueDb.AutoBulkEdit((int)ColumnsConfigId);
                    SearchBoxPlaceholder = IgnoreFilter ? Language.Translate("search_ignore_filter") : Language.Translate("search_with_filter");

                    await Task.Delay(InitDelay);

                    // Caches the form view on the UI thread after the 50 ms pause.
                    Application.Instance.Invoke(CacheFormView);

                    // InitQuickFilters writes the selected stored filter straight into
                    // Model.TableFilter. That bypasses the TableFilter change handler, so the
                    // branch below applies the filter exactly once.
                    InitQuickFilters();

                    // With no selected filter, columns are built from the saved layout and data is
                    // loaded. With a filter, OnTableFilterChanged builds or overlays the columns
                    // and starts the load itself.
                    if (TableFilter == null)
                    {
                        await InitColumnsConfig();
                        await Refresh();
                    }
                    else
                    {
                        await OnTableFilterChanged();
                    }
                });
            }
        }

        /// <summary>
        /// Moves forward one page when paging is on and the next offset is still below
        /// TotalRecords, then refreshes and returns true; otherwise it returns false. Example:
        /// limit 25 and offset 50 with 60 records gives 75, which is not below 60, so the list
        /// stays on the last page.
        /// </summary>
        public async Task<bool> NextPage()
        {
            if (manager != null && manager.UseLimit)
            {
                var o = manager.LimitOffset + manager.limit;
                if (o < TotalRecords)
                {
                    manager.LimitOffset = o;
                    await Refresh();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Pages count from 1: page 3 with limit 25 gives offset 50, and page 0 or below clamps to
        /// offset 0. The page number is not checked against TotalRecords.
        /// </summary>
        public async Task SetPage(int page)
        {
            if (manager != null && manager.UseLimit)
            {
                manager.LimitOffset = manager.limit * Math.Max(0, page - 1);
                await Refresh();
            }
        }

        /// <summary>
        /// Creates a source linked to cancelToken, stores it as the current one and cancels the
        /// source it replaced, so an older operation sees cancellation once a newer one starts.
        /// Throws OperationCanceledException immediately when cancelToken is already cancelled.
        /// </summary>
        protected CancellationTokenSource HandleCancelationToken(CancellationToken cancelToken)
        {
            CancellationTokenSource prev = prevCancellationTokenSource;
            var currentCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
            prevCancellationTokenSource = currentCancellationTokenSource;

            if (prev != null)
                prev.Cancel();

            currentCancellationTokenSource.Token.ThrowIfCancellationRequested();
            return currentCancellationTokenSource;
        }

        /// <summary>
        /// Each entry stores its creation mode for this list, updates NewRecordType and starts
        /// CreateItem without awaiting it. Tab, modal and right-panel entries are always present.
        /// The row entry is added only for gold users, and the filter-row entry also needs
        /// SupportAddFromFilter, matching the downgrade done in InitializeAsync.
        /// </summary>
        public virtual ContextMenu CreateItemOptions()
        {
            var menu = new ContextMenu();

            menu.Items.Add(new ButtonMenuItem(new CheckCommand((s2, e2) =>
            {
                KeyValueDb.TableNewRecordViewType((int)ColumnsConfigId, KeyValueDb.NewRecordViewType.Tab);
                NewRecordType = KeyValueDb.NewRecordViewType.Tab;
                CreateItem();
            }))
            {
                Text = Language.Translate("add_via_tab"),
                Image = ResourcesManager.GetImage("ico-add-record-modal1")
            });
            menu.Items.Add(new ButtonMenuItem(new CheckCommand((s2, e2) =>
            {
                KeyValueDb.TableNewRecordViewType((int)ColumnsConfigId, KeyValueDb.NewRecordViewType.Modal);
                NewRecordType = KeyValueDb.NewRecordViewType.Modal;
                CreateItem();
            }))
            {
                Text = Language.Translate("add_modal"),
                Image = ResourcesManager.GetImage("ico-add-record-modal1")
            });
            menu.Items.Add(new ButtonMenuItem(new CheckCommand((s2, e2) =>
            {
                KeyValueDb.TableNewRecordViewType((int)ColumnsConfigId, KeyValueDb.NewRecordViewType.RightPanel);
                NewRecordType = KeyValueDb.NewRecordViewType.RightPanel;
                CreateItem();
            }))
            {
                Text = Language.Translate("add_via_panel"),
                Image = ResourcesManager.GetImage("ico-add-record-panel1")
            });
            if (PrilatixApp.Config.IsGoldUser)
            {
                menu.Items.Add(new ButtonMenuItem(new CheckCommand((s2, e2) =>
                {
                    KeyValueDb.TableNewRecordViewType((int)ColumnsConfigId, KeyValueDb.NewRecordViewType.Row);
                    NewRecordType = KeyValueDb.NewRecordViewType.Row;
                    CreateItem();
                }))
                {
                    Text = Language.Translate("add_via_row"),
                    Image = ResourcesManager.GetImage("ico-add-record-row1")
                });
                if (SupportAddFromFilter)
                {
                    menu.Items.Add(new ButtonMenuItem(new CheckCommand((s2, e2) =>
                    {
                        KeyValueDb.TableNewRecordViewType((int)ColumnsConfigId, KeyValueDb.NewRecordViewType.FilterRow);
                        NewRecordType = KeyValueDb.NewRecordViewType.FilterRow;
                        CreateItem();
                    }))
                    {
                        Text = Language.Translate("add_via_row_filter"),
                        Image = ResourcesManager.GetImage("ico-add-record-filter1")
                    });
                }
            }

            return menu;
        }
        /// <summary>
        /// Rebuilds the columns from their defaults, skipping the saved layout and any table
        /// filter, then stores that default layout through SaveColumnsInfo so it replaces the saved
        /// one.
        /// </summary>
        public virtual async Task OnColumnsConfigReset()
        {
            await InitColumnsConfig(false);
            await SaveColumnsInfo();
        }

        /// <summary>
        /// Hook that SaveColumnsInfo calls with the serialised layout before storing it, only for
        /// ColsId 15002. The base version does nothing.
        /// </summary>
        public virtual async Task OnColumnsConfigSaved(string json)
        {
            await Task.FromResult(true);
        }

        /// <summary>
        /// Steps back one page while the offset stays non-negative. Example: offset 25 with limit
        /// 25 gives 0, refreshes and returns true; from 0 the result would be -25, so it returns
        /// false.
        /// </summary>
        public async Task<bool> PrevPage()
        {
            if (manager != null && manager.UseLimit)
            {
                var o = manager.LimitOffset - manager.limit;
                if (o >= 0)
                {
                    manager.LimitOffset = o;
                    await Refresh();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Calling this again does nothing while the handlers are attached, so each handler runs
        /// once per event.
        /// </summary>
        public void RegisterHandlers()
        {
            if (handlersRegistered)
                return;

            handlersRegistered = true;

            searchTimer.Elapsed += Timer_Elapsed;
            NotificationManager.SyncCompleted += SyncCompleted;
            NotificationManager.ObjectSaved += ObjectSaved;
            NotificationManager.ObjectSavedLocal += ObjectSavedLocal;
            NotificationManager.ObjectDeletedLocal += ObjectDeletedLocal;
        }

        /// <summary>
        /// Detaches exactly what RegisterHandlers attached. Does nothing unless they are attached.
        /// </summary>
        public void RemoveHandlers()
        {
            if (!handlersRegistered)
                return;

            handlersRegistered = false;

            searchTimer.Elapsed -= Timer_Elapsed;
            NotificationManager.SyncCompleted -= SyncCompleted;
            NotificationManager.ObjectSaved -= ObjectSaved;
            NotificationManager.ObjectSavedLocal -= ObjectSavedLocal;
            NotificationManager.ObjectDeletedLocal -= ObjectDeletedLocal;
        }

        /// <summary>
        /// Stores the column layout only while no table filter is selected; with a filter selected
        /// it does nothing. The work runs on a worker thread.
        /// </summary>
        public async Task SaveColumnsInfo()
        {
            await Task.Run(async () =>
            {
                if (TableFilter == null)
                {
                    var saveItem = new DbSetting();
                    saveItem.id = ColumnsConfig.ColsId;
                    // TypeNameHandling.Objects writes a type name for every object in the JSON.
                    var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects };
                    saveItem.value = JsonConvert.SerializeObject(ColumnsConfig, settings);
                    // For ColsId 15002 the hook runs first. If setting 15008 holds a positive
                    // integer, the method returns without storing locally or posting. A missing
                    // setting throws inside the try and counts as 0, and so does a value that does
                    // not convert, so in those cases saving continues.
                    if (ColumnsConfig.ColsId == 15002)
                    {
                        await OnColumnsConfigSaved(saveItem.value);
                        var dbColsIdInfo = PrilatixRepository.GetItem<DbSetting>(15008);
                        var dbColsInt = 0;
                        try
                        {
                            dbColsInt = Convert.ToInt32(dbColsIdInfo.value);
                        }
                        catch { }
                        if (dbColsInt > 0)
                        {
                            return;
                        }
                    }
                    // Stored locally first, then posted through ApiPortal.PostObject. The post's
                    // return value is not used.
                    PrilatixRepository.SaveItem(saveItem, false, true);
                    ApiPortal.PostObject<bool>(string.Concat("api/user/mdevice/", "columnsconfig"), saveItem);
                }
            });
        }

        /// <summary>
        /// Picks the first filter flagged Selected, or null when none is flagged. A change in
        /// TableFilter runs OnTableFilterChanged through the setter.
        /// </summary>
        public void SetSelecltedFilter()
        {
            TableFilter = TableFilters?.FirstOrDefault(arg => arg.Selected);
        }

        /// <summary>
        /// The item's command stores val under the FilterScope setting id, makes it the
        /// SelectedScope, returns to the first record and refreshes. FilterScope must have a value,
        /// because casting a null int? to int throws.
        /// </summary>
        protected virtual SegmentToolItem CreateScopeItem(string val, string stringRef, string iconRef = null)
        {
            return new SegmentToolItem
            {
                Id = val,
                IconResource = iconRef,
                DefaultTitle = Language.Translate(stringRef),
                Title = Language.Translate(stringRef),
                Command = new Command
                {
                    ExecuteCmd = async (object obj) =>
                    {
                        PrilatixRepository.SaveItem(new DbSetting { id = (int)FilterScope, value = val });

                        SelectedScope = val;
                        manager.LimitOffset = 0;
                        await Refresh();
                    }
                }
            };
        }

        /// <summary>
        /// Returns false when any enabled cell in any group of manager.Cells fails its
        /// required-field check. Disabled cells do not count. A null manager or null Cells gives
        /// true. Every cell is visited even after the first failure.
        /// </summary>
        protected bool CheckRequiredFields(ObjectBaseManager manager)
        {
            bool result = true;
            //Check if related required fields are filled
            if (manager?.Cells != null)
                foreach (var keyValuePair in manager.Cells)
                    foreach (var cell in keyValuePair.Value)
                        if (!cell.CheckIsRequiredFieldValid() && cell.IsEnabled)
                            result = false;

            return result;
        }

        /// <summary>
        /// Builds a fresh configuration, drops the columns that are DisabledByAcl, optionally
        /// overlays the saved layout and the selected filter, then orders the result and assigns
        /// it. With loadSaved false only the defaults remain, which is what OnColumnsConfigReset
        /// relies on.
        /// </summary>
        protected virtual async Task InitColumnsConfig(bool loadSaved = true)
        {
            await Task.Run(async () =>
            {
                var _columns = await CreateColumnsConfig();
                _columns.Columns = _columns.Columns.Where(arg => !arg.DisabledByAcl).ToList();

                if (loadSaved)
                {
                    //set default filter
                    if (TableFilter != null && !TableFilter.custom_cols)
                    {
                        // A filter without its own columns starts from the general saved layout,
                        // and LoadTableFilter then lays the filter's quick-filter values over it.
                        // With no filter at all, LoadTableFilter falls back to LoadDefaultFilter
                        // by itself.
                        await LoadDefaultFilter(_columns);
                    }

                    //set table filter
                    await LoadTableFilter(_columns);
                }

                // SetOrder runs after every overlay, so it sees the restored Order values.
                // ColumnsConfig is assigned, and its change raised, only once the configuration is
                // complete.
                _columns.SetOrder();
                ColumnsConfig = _columns;
            });
        }

        /// <summary>
        /// Loads every stored table filter for this list through a parameterised query on
        /// module_id. The selected one is written straight into Model.TableFilter, bypassing the
        /// setter and its change handler.
        /// </summary>
        protected virtual void InitQuickFilters()
        {
            TableFilters = new FilterCollection<TableFilter>(PrilatixRepository
                .Query<TableFilter>("SELECT * FROM TableFilter WHERE module_id = ? ", ColumnsConfigId));

            Model.TableFilter = TableFilters?.FirstOrDefault(arg => arg.Selected);
        }

        /// <summary>
        /// Builds the settings panel as five groups, added in the order sync, edit, object, order,
        /// view. Each check item starts from the value stored for this list in KeyValueDb, and its
        /// command writes the new boolean back there; values that are not bool are ignored.
        /// </summary>
        protected virtual void InitSettings()
        {
            Model.SettingItems = new List<BaseToolGroup>();
            var syncSettings = new SegmentToolGroup
            {
                Items = new List<BaseToolItem>(),
                TableAction = BaseToolGroup.TableClickAction.None,
                Title = Language.Translate("cdesk_setting_autosync_lbl")
            };
            // When Language.Translate returns the key unchanged, the hard-coded title is used
            // instead. Every title built with the same comparison further down works the same way.
            var autosave_title = Language.Translate("auto_save_to_db");
            var autoSave = new CheckToolItem
            {
                Title = autosave_title == "auto_save_to_db" ? "Ukladanie do lokálnej DB po každej zmene" : autosave_title,
                Command = new Command { ExecuteCmd = (object obj) => { if (obj is bool) { var val = (bool)obj; KeyValueDb.AutoSaveToDb((int)ColumnsConfigId, val); } } },
                Selected = KeyValueDb.AutoSaveToDb((int)ColumnsConfigId)
            };
            var autosync_title = Language.Translate("auto_sync_to_server");
            var autoSync = new CheckToolItem
            {
                Title = autosync_title == "auto_sync_to_server" ? "Automaticky synchronizovať na server po každej zmene" : autosync_title,
                Command = new Command { ExecuteCmd = (object obj) => { if (obj is bool) { var val = (bool)obj; KeyValueDb.AutoSyncToServer((int)ColumnsConfigId, val); } } },
                Selected = KeyValueDb.AutoSyncToServer((int)ColumnsConfigId)
            };
            syncSettings.Items.Add(autoSave);
            syncSettings.Items.Add(autoSync);

            var editSettings = new SegmentToolGroup
            {
                Items = new List<BaseToolItem>(),
                TableAction = BaseToolGroup.TableClickAction.None,
                Title = Language.Translate("cdesk_bulk_edit")
            };
            var autobulkedit_title = Language.Translate("auto_bulk_edit");
            var autoBulk = new CheckToolItem
            {
                Title = autobulkedit_title == "auto_bulk_edit" ? "Automaticky otvárať v režime tabuľkovej editácie" : autobulkedit_title,
                Command = new Command { ExecuteCmd = (object obj) => { if (obj is bool) { var val = (bool)obj; KeyValueDb.AutoBulkEdit((int)ColumnsConfigId, val); } } },
                Selected = KeyValueDb.AutoBulkEdit((int)ColumnsConfigId)
            };
            var autoRefreshBulk_title = Language.Translate("auto_refresh_bulk_edit");
            var autoRefreshBulk = new CheckToolItem
            {
                Title = autoRefreshBulk_title == "auto_refresh_bulk_edit" ? "Povoliť aktualizáciu zoznamu tabuľky v režime editácie" : autoRefreshBulk_title,
                Command = new Command { ExecuteCmd = (object obj) => { if (obj is bool) { var val = (bool)obj; KeyValueDb.AutoRefreshBulkEdit((int)ColumnsConfigId, val); } } },
                Selected = KeyValueDb.AutoRefreshBulkEdit((int)ColumnsConfigId)
            };
            editSettings.Items.Add(autoBulk);
            editSettings.Items.Add(autoRefreshBulk);

            var objectSettings = new SegmentToolGroup
            {
                Items = new List<BaseToolItem>(),
                TableAction = BaseToolGroup.TableClickAction.None,
                Title = Language.Translate("cdesk_bulk_edit_off")
            };
            var objectNavTypePopup_title = Language.Translate("obj_navigation_type");
            var objectNavTypePopup = new CheckToolItem
            {
                Title = objectNavTypePopup_title == "obj_navigation_type" ? "Otvárať na doubleclick/Enter v modálnom okne" : objectNavTypePopup_title,
                Command = new Command { ExecuteCmd = (object obj) => { if (obj is bool) { var val = (bool)obj; KeyValueDb.TableNewRecordsModal((int)ColumnsConfigId, val); } } },
                Selected = KeyValueDb.TableNewRecordsModal((int)ColumnsConfigId)
            };
            objectSettings.Items.Add(objectNavTypePopup);

            var viewSettings = new SegmentToolGroup
            {
                Items = new List<BaseToolItem>(),
                TableAction = BaseToolGroup.TableClickAction.None,
                Title = Language.Translate("preferential_listing_other_api")
            };
            // The row-height and header-height sliders both run from 30 to 200. Each command sets
            // the property and stores the value for this list, and each property is also set from
            // the stored value right after its slider is built.
            var rowHeight = new SliderToolItem
            {
                MinValue = 30,
                MaxValue = 200,
                Title = Language.Translate("row_height"),
                IconResource = "ico-line-text",
                Command = new Command { ExecuteCmd = (object obj) => { if (obj is int) { var val = (int)obj; RowHeight = val; KeyValueDb.RowHeight((int)ColumnsConfigId, val); } } },
                Value = KeyValueDb.RowHeight((int)ColumnsConfigId)
            };
            // A RowHeight of 0 marks the empty placeholder state in ReloadItemsInternal. When real
            // rows return, that method restores the stored value read here.
            RowHeight = rowHeight.Value;
            var headerHeight = new SliderToolItem
            {
                MinValue = 30,
                MaxValue = 200,
                Title = Language.Translate("header_height"),
                IconResource = "ico-line-text",
                Command = new Command { ExecuteCmd = (object obj) => { if (obj is int) { var val = (int)obj; HeaderHeight = val; KeyValueDb.HeaderHeight((int)ColumnsConfigId, val); } } },
                Value = KeyValueDb.HeaderHeight((int)ColumnsConfigId)
            };
            HeaderHeight = headerHeight.Value;
            // The frozen-column slider runs from 0 to 5, and its command only sets
            // FrozenColumnCount; here the stored count is only read, as the starting value.
            // Because the field keeps the slider, a count of 7 set from elsewhere raises MaxValue
            // from 5 to 7 in the change handler.
            frozenColCount = new SliderToolItem
            {
                MinValue = 0,
                MaxValue = 5,
                Title = Language.Translate("frozen_column_count"),
                IconResource = "ico-frozen-col",
                Command = new Command { ExecuteCmd = (object obj) => { if (obj is int) { var val = (int)obj; FrozenColumnCount = val; } } },
                Value = KeyValueDb.FrozenColumnCount((int)ColumnsConfigId)
            };
            FrozenColumnCount = frozenColCount.Value;

            viewSettings.Items.Add(frozenColCount);
            viewSettings.Items.Add(headerHeight);
            viewSettings.Items.Add(rowHeight);

            var newRecordsOrder = Language.Translate("new_records_sort");
            var orderSettings = new SegmentToolGroup
            {
                Title = newRecordsOrder == "new_records_sort" ? "Nové záznamy" : newRecordsOrder,
                TableAction = BaseToolGroup.TableClickAction.Refresh,
                Items = new List<BaseToolItem>()
            };

            // Both variables are declared before either item is built, so each command's closure
            // can reach both items and leave exactly one of them selected.
            SegmentToolItem start = null;
            SegmentToolItem end = null;

            var newRecordStartOrder = Language.Translate("new_record_start_order");
            start = new SegmentToolItem
            {
                Title = newRecordStartOrder == "new_record_start_order" ? "na začiatok zoznamu" : newRecordStartOrder,
                Command = new Command { ExecuteCmd = async (object obj) =>
                     {
                         // Stores the position that CreateItem and AddFromFilter use to choose the
                         // page for a new record, switches the selection to this item, and
                         // refreshes.
                         KeyValueDb.NewRecordsPosition((int)ColumnsConfigId, KeyValueDb.NewRecordPosition.Start);
                         start.Selected = true;
                         end.Selected = false;
                         await Refresh();
                     }
                },
                Selected = KeyValueDb.NewRecordsPosition((int)ColumnsConfigId) == KeyValueDb.NewRecordPosition.Start
            };

            var newRecordEndOrder = Language.Translate("new_record_end_order");
            end = new SegmentToolItem
            {
                Title = newRecordEndOrder == "new_record_end_order" ? "na koniec zoznamu" : newRecordEndOrder,
                Command = new Command { ExecuteCmd = async (object obj) =>
                     {
                         KeyValueDb.NewRecordsPosition((int)ColumnsConfigId, KeyValueDb.NewRecordPosition.End);
                         start.Selected = false;
                         end.Selected = true;
                         await Refresh();
                     }
                },
                Selected = KeyValueDb.NewRecordsPosition((int)ColumnsConfigId) == KeyValueDb.NewRecordPosition.End
            };

            orderSettings.Items.Add(start);
            orderSettings.Items.Add(end);

            // The view group is built before the order group but added after it, so it appears
            // last.
            Model.SettingItems.Add(syncSettings);
            Model.SettingItems.Add(editSettings);
            Model.SettingItems.Add(objectSettings);
            Model.SettingItems.Add(orderSettings);
            Model.SettingItems.Add(viewSettings);
        }



        /// <summary>
        /// Restores visibility, order and width from the layout stored under ColumnsConfigId, and
        /// clears every restored column's quick-filter values. Saved columns that no longer exist
        /// are skipped, and columns missing from the saved layout keep their defaults. JSON that
        /// fails to deserialise counts as no saved layout.
        /// </summary>
        protected virtual async Task LoadDefaultFilter(ColumnsConfig _columns)
        {
            await Task.Run(() =>
            {
                ColumnsConfig savedConfig = null;
                var setting = PrilatixRepository.GetItem<DbSetting>((int)ColumnsConfigId);
                if (setting != null && !string.IsNullOrEmpty(setting.value))
                {
                    //create settings for serialization/deserialization
                    var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None };
                    try { savedConfig = JsonConvert.DeserializeObject<ColumnsConfig>(setting.value, settings); }
                    catch { savedConfig = null; }
                }

                if (savedConfig != null)
                {
                    foreach (var savedItem in savedConfig.Columns)
                    {
                        var columnItem = _columns.Columns.FirstOrDefault(arg => arg.key == savedItem.key);
                        if (columnItem != null)
                        {
                            columnItem.Enabled = savedItem.Enabled;
                            columnItem.Order = savedItem.Order;
                            // A saved width of 0 falls back to the column's default width, and a
                            // default of 0 falls back to 100. Examples: saved 0 with default 80
                            // gives 80, saved 0 with default 0 gives 100, saved 120 gives 120.
                            columnItem.Width = savedItem.Width == 0 ? (columnItem.DefaultWidth == 0 ? 100 : columnItem.DefaultWidth) : savedItem.Width;
                            columnItem.QuickFilter = "";
                            columnItem.QuickFilterExtraJoin = "";
                            columnItem.QuickFilterRecords = null;
                        }
                    }
                }
            });
        }
        /// <summary>
        /// Overlays the selected filter's saved columns. Visibility, order and width are taken only
        /// when the filter has custom columns; quick-filter values are always taken. Without a
        /// filter configuration it falls back to LoadDefaultFilter, which clears the quick filters
        /// instead.
        /// </summary>
        protected virtual async Task LoadTableFilter(ColumnsConfig _columns)
        {
            await Task.Run(async () =>
            {
                if (TableFilter?.Config != null)
                {
                    foreach (var savedItem in TableFilter.Config.Columns)
                    {
                        var columnItem = _columns.Columns.FirstOrDefault(arg => arg.key == savedItem.key);
                        if (columnItem != null)
                        {
                            if (TableFilter.custom_cols)
                            {
                                columnItem.Enabled = savedItem.Enabled;
                                columnItem.Order = savedItem.Order;
                                columnItem.Width = savedItem.Width == 0 ? (columnItem.DefaultWidth == 0 ? 100 : columnItem.DefaultWidth) : savedItem.Width;
                            }
                            columnItem.QuickFilter = savedItem.QuickFilter;
                            columnItem.QuickFilterExtraJoin = savedItem.QuickFilterExtraJoin;
                            columnItem.QuickFilterRecords = savedItem.QuickFilterRecords;
                        }
                    }
                }
                else
                {
                    await LoadDefaultFilter(_columns);
                }
            });
        }

        /// <summary>
        /// Declared async void because it overrides the base notifier. Setter callers therefore do
        /// not wait for the refresh or reload started here, and exceptions outside the try block do
        /// not reach them. Base notification runs first, so bindings update before the side effects
        /// below.
        /// </summary>
        protected override async void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            switch (propertyName)
            {
                case nameof(DataSet):
                    try
                    {
                        // Failures while rebuilding rows are swallowed, including a rebuild
                        // cancelled by a newer one.
                        await ReloadItems();
                    }
                    catch { }
                    break;
                case nameof(FilterOnlyNotSynced):
                    manager.FilterOnlyNotSynced = FilterOnlyNotSynced;
                    await Refresh();
                    break;
                case nameof(BulkEdit):
                    CheckCreateRecordFromTableFilter();
                    break;
                case nameof(Model):
                    // Replacing the model re-raises ToolPanelExpanded, so ToolPanelWidth is
                    // recomputed from the new model's state.
                    OnPropertyChanged(nameof(ToolPanelExpanded));
                    break;
                case nameof(SearchText):
                    // Stop followed by Start restarts the 250 ms countdown, so fast typing
                    // produces one search after the last keystroke.
                    searchTimer.Stop();
                    searchTimer.Start();
                    break;
                case nameof(IgnoreFilter):
                    SearchBoxPlaceholder = IgnoreFilter ? Language.Translate("search_ignore_filter") : Language.Translate("search_with_filter");
                    await Refresh();
                    break;
                case nameof(ToolPanelExpanded):
                    // Expanded gives 280 and collapsed gives 40.
                    ToolPanelWidth = ToolPanelExpanded ? ToolPanelExpandedWidth : ToolPanelCollapsedWidth;
                    break;
                case nameof(QuickFilterEnabled):
                    // Switching quick filtering on copies the clause pair into the manager, and
                    // switching it off clears both. Either way paging restarts at the first record
                    // before the refresh.
                    if (QuickFilterEnabled)
                    {
                        manager.QuickFilter = QuickFilter.Item1;
                        manager.QuickFilterJoinClause = QuickFilter.Item2;
                        manager.LimitOffset = 0;
                    }
                    else
                    {
                        manager.QuickFilter = "";
                        manager.QuickFilterJoinClause = "";
                        manager.LimitOffset = 0;
                    }
                    await Refresh();
                    break;
                case nameof(QuickFilter):
                    await OnQuickFilterChanged();
                    CheckCreateRecordFromTableFilter();
                    break;
                case nameof(TableFilter):
                    await OnTableFilterChanged();
                    break;
                case nameof(ColumnsConfigEditing):
                    break;
                case nameof(SelectedItem):
                    // The flag is cleared only when the previous key was null. The first non-null
                    // selection after that sets it.
                    if (SelectedKey == null)
                        splitterSet = false;

                    SelectedKey = SelectedItem?.Key;

                    if (SelectedItem != null && !splitterSet)
                    {
                        splitterSet = true;
                    }
                    break;
                case nameof(FrozenColumnCount):
                    // Keeps the slider in step with a count set from elsewhere, widening its range
                    // first when the count exceeds the current maximum.
                    if (frozenColCount.MaxValue < FrozenColumnCount)
                        frozenColCount.MaxValue = FrozenColumnCount;
                    frozenColCount.Value = FrozenColumnCount;
                    break;
                case nameof(SplitterPosition):
                    // The splitter position is stored for this list only while a row is selected.
                    if (SelectedItem != null)
                        KeyValueDb.SplitterPosition((int)ColumnsConfigId, SplitterPosition);
                    break;
                case nameof(PerPage):
                    // Shows the busy indicator, stores the new size, returns to the first record
                    // with the new limit and refreshes, pausing 50 ms before and after. Example:
                    // switching from 25 to 50 per page while at offset 75 goes back to offset 0.
                    PrilatixApplication.PrilatixInstance?.Main?.ShowBusy();


                    KeyValueDb.PerPage((int)ColumnsConfigId, PerPage);
                    await Task.Delay(InitDelay);
                    manager.LimitOffset = 0;
                    manager.limit = PerPage;
                    await Refresh();

                    await Task.Delay(InitDelay);
                    PrilatixApplication.PrilatixInstance?.Main?.HideBusy();
                    break;

            }


        }

        /// <summary>
        /// Copies the new clauses into the manager only while quick filtering is on and only when
        /// they differ, and resets to the first record. It does not refresh; OnTableFilterChanged
        /// or the QuickFilterEnabled handler does.
        /// </summary>
        protected virtual async Task OnQuickFilterChanged()
        {
            if (QuickFilterEnabled)
                if (manager.QuickFilter != QuickFilter.Item1 || manager.QuickFilterJoinClause != QuickFilter.Item2)
                {
                    manager.QuickFilter = QuickFilter.Item1;
                    manager.QuickFilterJoinClause = QuickFilter.Item2;
                    manager.LimitOffset = 0;
                }
        }

        /// <summary>
        /// The base version keeps the add-from-filter action hidden. Derived lists can override it
        /// to show the action.
        /// </summary>
        protected virtual void CheckCreateRecordFromTableFilter()
        {
            AddFromFilterVisible = false;
        }

        private async Task OnTableFilterChanged()
        {
            // Builds the columns when none exist yet, which already applies the new filter;
            // otherwise it overlays the new filter on the existing columns.
            if (ColumnsConfig == null)
            {
                await InitColumnsConfig();
            }
            else
            {
                await LoadTableFilter(ColumnsConfig);
            }
            ColumnsConfig.SetOrder();
            // Serialising the columns' quick filters into QuickFilter hands them to the manager
            // through OnQuickFilterChanged.
            QuickFilter = ColumnsConfig.SerializeFilter();
            // Quick filtering is on exactly when a filter is selected. If the flag has to flip,
            // its change handler does the refresh; otherwise the refresh happens here, so one
            // refresh runs either way.
            if (QuickFilterEnabled != (TableFilter != null))
            {
                QuickFilterEnabled = TableFilter != null;
            }
            else
            {
                await Refresh();
            }
            // Columns are rebuilt when the new filter defines its own columns or a custom-column
            // filter was in effect before. Otherwise only the grid header is refreshed.
            if ((TableFilter != null && TableFilter.custom_cols) || prevCustomCols)
            {
                ViewCmd = IListingModel.ListtingCommands.RebuilColumns;
            }
            else
            {
                ViewCmd = IListingModel.ListtingCommands.RefreshHeaderGrid;
            }
            // Trace: selecting custom filter A sets true; switching to plain filter B still
            // rebuilds and keeps true; clearing the filter rebuilds and resets the flag to false.
            prevCustomCols = TableFilter != null && (prevCustomCols || TableFilter.custom_cols);
        }

        /// <summary>
        /// Override points for derived lists; the base versions do nothing.
        /// </summary>
        protected virtual void RefreshSettings()
        {
            // Do nothing
        }

        protected virtual void SetCounts()
        {
            // Do nothing
        }

        protected virtual Task SetCounts(CancellationToken cancelToken)
        {
            // Do nothing
            return null;
        }

        /// <summary>
        /// Runs when the debounce timer fires, on a thread-pool thread. If the search box was
        /// cleared while the manager still holds a previous query, a Refresh that resets to page
        /// one drops the old search; any other text runs Search. Exceptions are swallowed so
        /// nothing escapes the timer callback.
        /// </summary>
        private async void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(SearchText) && !String.IsNullOrEmpty(manager.lastSearchQuery))
                    await Refresh(true);
                else
                    await Search();
            }
            catch { }
        }
    }
}
