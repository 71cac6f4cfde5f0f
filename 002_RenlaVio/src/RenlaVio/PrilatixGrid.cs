/*
 * Runs a data grid made of two parts: a content grid and a companion HeaderGrid that holds the
 * column headers and the quick-filter cells. Both grids receive their columns in matching pairs,
 * so a given index refers to the same column in each. Setting ColumnsConfig schedules BuildColumns
 * on the UI thread. BuildColumns detaches the data, rebuilds both column sets (a sync column at 0,
 * an optional checkbox column at 1, then columns for enabled config entries with cell types chosen
 * by FilterType), reattaches the data and reapplies the sort icon. Paging, refresh and row-edit
 * requests leave the class as events, and PreserveSelectedCell followed by SetPreserverdCell
 * snapshots and then restores selection and focus.
 */
using Prilatix;
using RenlaVio.Cells.Grid;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using RenlaVio.v2.IStyle;

namespace RenlaVio
{
    public class PrilatixGrid : PrilatixGridBase
    {
        /// <summary>
        /// Delay in milliseconds that the ColumnsConfig setter waits after BuildColumns finishes
        /// and before it hides the busy indicator.
        /// </summary>
        public const int RebuilInterval = 1000;
        private bool _veltanorCheckColVisible;
        private int _frozenColCount;
        private bool bulkEdit;
        /// <summary>
        /// Backing field for ColumnsConfig; BuildColumns, FrozenColumnCount and SetSortIcon all
        /// read their column list and setting ids from it.
        /// </summary>
        private ColumnsConfig columnsConfig;
        /// <summary>
        /// These four fields are a selection snapshot written by PreserveSelectedCell and read back
        /// by SetPreserverdCell; nothing else touches them.
        /// </summary>
        private int selectedContentCol;
        private int selectedContentRow;
        private int selectedHeaderCol;
        private int selectedHeaderRow;
        /// <summary>
        /// Only stored and reported through property notification here; listeners decide what a
        /// reload in progress means.
        /// </summary>
        private bool _isDataSetReloading;
        public event EventHandler NextPage;
        public event EventHandler OnRefreshDataSet;
        public event EventHandler PrevPage;
        /// <summary>
        /// Raised by RefreshCells(int) with the row index, whether or not that row had refresh
        /// actions registered.
        /// </summary>
        public event EventHandler<int> RowEdited;
        public PrilatixGrid()
        {
            // The header grid gets a back-reference to this grid, and most members below assume
            // HeaderGrid is set, though BuildColumns and BeginEdit still check it for null.
            this.HeaderGrid = new HeaderGrid(this);
        }

        public bool IsDataSetReloading
        {
            get { return _isDataSetReloading; }
            set
            {
                // The guard keeps a repeated assignment of the same value from raising a second
                // notification.
                if (_isDataSetReloading != value)
                {
                    _isDataSetReloading = value;
                    OnPropertyChanged(nameof(IsDataSetReloading));
                }
            }
        }
        public bool VeltanorCheckColVisible
        {
            get => _veltanorCheckColVisible;
            set
            {
                // A change here reaches OnPropertyChanged, which shows or hides the checkbox
                // column in both grids.
                if (_veltanorCheckColVisible == value)
                    return;
                _veltanorCheckColVisible = value;
                OnPropertyChanged(nameof(VeltanorCheckColVisible));
            }
        }
        /// <summary>
        /// Callbacks keyed first by row index and then by an inner int key. RefreshCells runs them,
        /// and they are cleared whenever DataStore is replaced, columns are rebuilt or the grid is
        /// disposed.
        /// </summary>
        public Dictionary<int, Dictionary<int, Action>> CellRefreshActions { get; private set; } = new Dictionary<int, Dictionary<int, Action>>();

        public override bool BulkEdit
        {
            get => bulkEdit;
            set
            {
                // The equality test runs before the gold-user check. A non-gold request for true
                // while the field is false becomes false and still goes through the whole body, so
                // EditedCells is cleared and the BulkEditFalse style is applied again.
                if (bulkEdit == value)
                    return;
                // Users without gold status can never turn bulk edit on, because any true value is
                // forced to false here.
                if (!PrilatixApp.Config.IsGoldUser & value)
                    value = false;
                bulkEdit = value;
                SetColumnsEditable();
                if (!value)
                {
                    // Leaving bulk edit drops every pending edited-cell record, so those changes
                    // can no longer be collected from EditedCells.
                    EditedCells.Clear();
                    // The style name is the only signal the platform side receives about the
                    // bulk-edit state.
                    Style = "BulkEditFalse";
                }
                else
                {
                    Style = "BulkEditTrue";
                }
                OnPropertyChanged();
            }
        }
        public override ColumnsConfig ColumnsConfig
        {
            get => columnsConfig;
            set
            {
                columnsConfig = value;
                // The header grid must share the same config, because it builds its own column set
                // in parallel from it.
                HeaderGrid.ColumnsConfig = value;
                // The rebuild is queued on the UI thread and not awaited, so the setter returns
                // before the columns exist. The busy indicator then stays up for the 50 ms
                // pre-delay, the build itself and RebuilInterval afterwards.
                Eto.Forms.Application.Instance.Invoke(async () =>
                {
                    PrilatixApplication.PrilatixInstance?.Main?.ShowBusy();
                    await Task.Delay(50);
                    await BuildColumns();
                    await Task.Delay(RebuilInterval);
                    PrilatixApplication.PrilatixInstance?.Main?.HideBusy();
                });
            }
        }
        private Dictionary<string, ObjectBaseManager> _controllers = new Dictionary<string, ObjectBaseManager>();

        public Dictionary<string, ObjectBaseManager> Controllers
        {
            get => _controllers;
            set
            {
                // Reference equality is used, so assigning the same dictionary instance raises no
                // notification.
                if (_controllers == value)
                    return;
                _controllers = value;
                OnPropertyChanged();
            }
        }

        public int CustomRowHeight { get; set; } = 30;

        new public IEnumerable<object> DataStore
        {
            get => base.DataStore;
            set
            {
                // Replacing the data invalidates every registered cell refresh callback, so they
                // are cleared, and the sort icon is reapplied. Assigning null also goes through
                // both steps.
                base.DataStore = value;
                ClearRowRefrehsActions();
                SetSortIcon();
            }
        }
        /// <summary>
        /// Keyed by the item's Key. Each entry lists the cell uuids edited on that item, as filled
        /// by AddEditedCell and trimmed by RemoveEditedCell.
        /// </summary>
        public Dictionary<string, ChangedItem> EditedCells { get; set; } = new Dictionary<string, ChangedItem>();
        public bool Disabled
        {
            get => !Enabled;
            set
            {
                // Disabled is the inverse of Enabled: setting Disabled to true sets Enabled to
                // false, and a value that already matches raises nothing.
                if (Enabled == !value)
                    return;
                Enabled = !value;
                OnPropertyChanged();
            }
        }

        public int FrozenColumnCount
        {
            get => _frozenColCount;
            set
            {
                if (_frozenColCount == value)
                    return;
                // The user's count is persisted per column set through ColsId before it is
                // adjusted.
                _frozenColCount = value;
                KeyValueDb.FrozenColumnCount(this.ColumnsConfig.ColsId, value);
                // One is added so the sync column at index 0 is frozen too. For example, a user
                // value of 2 freezes 3 columns in both grids, while the property still reports 2.
                value++;
                this.SetFrozenColumnCount(value);
                this.HeaderGrid.SetFrozenColumnCount(value);
                OnPropertyChanged();
            }
        }
        public HeaderGrid HeaderGrid { get; private set; }
        public bool IsSealed => OnlyEdited;
        public bool IsSuspended
        {
            get => base.IsSuspended;
            set
            {
                // True always calls SuspendLayout, even if the grid is already suspended. False
                // resumes only when the base reports a suspended layout, so an extra false is
                // ignored.
                if (value)
                {
                    SuspendLayout();
                    return;
                }
                if (!base.IsSuspended)
                    return;
                ResumeLayout();
            }
        }
        public FocusedGrid LastFocus { get; set; }
        public bool OnlyEdited { get; set; }

        public override bool QuickFilterEnabled
        {
            get => HeaderGrid.QuickFilterEnabled;
            set
            {
                // The flag lives on the header grid. Changing it asks listeners for a data reload
                // through RefreshDataSet, because the visible rows depend on whether the filter
                // applies.
                if (HeaderGrid.QuickFilterEnabled == value)
                    return;
                HeaderGrid.QuickFilterEnabled = value;
                RefreshDataSet();
                OnPropertyChanged();
            }
        }
        public override bool QuickFilterSupported
        {
            get => HeaderGrid.QuickFilterSupported;
            set => HeaderGrid.QuickFilterSupported = value;
        }

        new public string SelectedKey
        {
            get => (SelectedItem as IListItem)?.Key;
            set
            {
                // Looks up the row whose IListItem Key equals the new value. The result is null
                // when DataStore is null and -1 when no item matches; both cases, and a null key,
                // fall to the unselect branch.
                int? nullable = DataStore?.ToList().FindIndex(arg =>
                {
                    IListItem listItem = arg as IListItem;
                    return listItem != null && listItem.Key == value;
                });
                if (value != null && nullable.HasValue && nullable.Value >= 0)
                {
                    // When the key's row is already selected, or the platform handler cannot
                    // select cells, nothing changes and no notification is raised.
                    if (!(Handler is ISelectedCell handler) || nullable.Value == SelectedRow)
                        return;
                    // The current column is kept when there is one; otherwise column 0 (the sync
                    // column) is selected.
                    handler.SetSelectedCell(nullable.Value, SelectedColumn >= 0 ? SelectedColumn : 0);
                    OnPropertyChanged(nameof(SelectedRow));
                }
                else
                {
                    UnselectAll();
                    // Clearing LastSelectedKey means no previous key remains to reselect after the
                    // grid is unselected.
                    LastSelectedKey = null;
                    OnPropertyChanged(nameof(SelectedRow));
                }
            }
        }

        public bool UsingBindings { get; set; }

        /// <summary>
        /// Asks the platform grid to build the columns again when it is invalidated.
        /// </summary>
        public bool RebulidColsOnInvalidate { get; set; }
        public void AddEditedCell(IListItem item, string uuid)
        {
            // A null dictionary is recreated so callers can add edits even after EditedCells was
            // set to null from outside.
            if (EditedCells == null)
                EditedCells = new Dictionary<string, ChangedItem>();
            if (!EditedCells.ContainsKey(item.Key))
            {
                // The first edit on an item creates its record. Later edits append to the uuid
                // list without checking for duplicates, so the same uuid can appear more than
                // once.
                EditedCells.Add(item.Key, new ChangedItem()
                {
                    Item = item,
                    CellUuids =
                    new List<string>()
                    {
                    uuid
                    }
                });
            }
            else
                EditedCells[item.Key].CellUuids.Add(uuid);
        }

        public override void BeginEdit(int row, int col)
        {
            if (HeaderGrid != null)
            {
                // Any edit in the header grid is committed and its selection cleared first, so
                // only one of the two grids is ever in edit mode.
                HeaderGrid?.CommitEdit();
                HeaderGrid.EditMode = false;
                HeaderGrid.UnselectAll();
                HeaderGrid.SelectedColumn = -1;
            }
            base.BeginEdit(row, col);
            // Records that the content grid now has focus; OnPrevPage and SetPreserverdCell branch
            // on this.
            LastFocus = FocusedGrid.Content;
        }

        public async Task BuildColumns(bool keepDataSet = true)
        {
            if (HeaderGrid == null)
                return;
            // The two style names bracket the rebuild, with the unhook names set here and the hook
            // names set at the end, so column width changes during construction are handled apart
            // from user resizing.
            Style = "unHookColumndWidthChange";
            HeaderGrid.Style = "unHookColumndWidthChange";
            ClearRowRefrehsActions();
            IEnumerable<object> tempDataStore = null;
            // With bindings the data source is left alone. Otherwise the data is detached while
            // columns are replaced and reattached afterwards only if keepDataSet is true.
            if (!UsingBindings)
            {
                tempDataStore = DataStore;
                DataStore = null;
            }
            // Yields to the UI loop so the detached data source takes effect before the columns
            // are cleared.
            await Task.Delay(50);
            if (Columns.Count > 0)
            {
                Columns.Clear();
                HeaderGrid.Columns.Clear();
            }
            // The config is ordered before the loop, so the order of ColumnsConfig.Columns is the
            // order the columns are added.
            ColumnsConfig.SetOrder();
            // Both grids always start with a fixed 30-pixel sync column at index 0. Data column
            // indexes therefore begin at 1, and FrozenColumnCount adds one to account for it.
            var CellsSync = new PrilatixGridColumn(null, 0)
            {
                HeaderText = string.Empty,
                Width = 30,
                AutoSize = false,
                Sortable = false,
                Editable = true,
                Resizable = false,
                DataCell = new PrilatixSyncCell()
            };
            var headerSync = new PrilatixGridColumn(null, 0)
            {
                HeaderText = HeaderGrid.FilterOnlyNotSynced ? "syncColRestricted" : "syncColAll",
                Width = 30,
                AutoSize = false,
                Sortable = false,
                Editable = true,
                Resizable = false,
                DataCell = new PrilatixSyncCell()
            };
            Columns.Add(CellsSync);
            HeaderGrid.Columns.Add(headerSync);

            int colIndex = 1;
            // A VeltanorCheckbox column, if configured, always takes index 1 and pushes every other
            // data column one place to the right.
            PrilatixColumn prilatixColumn1 = ColumnsConfig.Columns.FirstOrDefault(arg => arg.FilterType == FilterType.VeltanorCheckbox);
            if (prilatixColumn1 != null)
            {
                // The checkbox columns are reused when they already exist, so their visibility is
                // still driven by VeltanorCheckColVisible through OnPropertyChanged.
                if (prilatixColumn1.GridColumn == null)
                    prilatixColumn1.GridColumn = new PrilatixGridColumn(prilatixColumn1, 1)
                    {
                        HeaderText = prilatixColumn1.Title,
                        Width = 50,
                        AutoSize = false,
                        Sortable = false,
                        Editable = true,
                        Resizable = true,
                        DataCell = new VeltanorCheckCell(),
                        Visible = VeltanorCheckColVisible
                    };
                if (prilatixColumn1.HeaderColumn == null)
                    prilatixColumn1.HeaderColumn = new PrilatixGridColumn(prilatixColumn1, 1)
                    {
                        HeaderText = prilatixColumn1.Title,
                        Width = 50,
                        AutoSize = false,
                        Sortable = false,
                        Editable = true,
                        Resizable = true,
                        DataCell = new VeltanorCheckCell(),
                        Visible = VeltanorCheckColVisible
                    };
                Columns.Add(prilatixColumn1.GridColumn);
                HeaderGrid.Columns.Add(prilatixColumn1.HeaderColumn);
                ++colIndex;
            }
            // colIndex grows only for enabled entries, so disabled columns leave no gaps. For
            // example, with a checkbox column and entries A enabled, B disabled and C enabled, A
            // gets index 2, B is built but not added, and C gets index 3.
            foreach (PrilatixColumn prilatixColumn2 in ColumnsConfig.Columns)
            {
                // Widths below 5 are treated as unset and replaced by 100.
                if (prilatixColumn2.Width < 5)
                    prilatixColumn2.Width = 100;
                // GridColumn is cleared on every pass, so each build creates a new content-grid
                // column. HeaderColumn objects, once created, are kept across builds. This
                // includes the checkbox entry, which was already added above.
                prilatixColumn2.GridColumn = null;
                switch (prilatixColumn2.FilterType)
                {
                    case FilterType.Object:
                    case FilterType.ObjectJson:
                    case FilterType.Tag:
                        if (prilatixColumn2.GridColumn == null)
                            prilatixColumn2.GridColumn = new PrilatixGridColumn(prilatixColumn2, colIndex)
                            {
                                HeaderText = prilatixColumn2.Title,
                                Width = prilatixColumn2.Width,
                                AutoSize = false,
                                Sortable = !prilatixColumn2.DisableSort,
                                Editable = true,
                                Resizable = true,
                                DataCell = new PrilatixSelectCell()
                            };
                        if (prilatixColumn2.HeaderColumn == null)
                            prilatixColumn2.HeaderColumn = new PrilatixGridColumn(prilatixColumn2, colIndex)
                            {
                                HeaderText = prilatixColumn2.Title,
                                Width = prilatixColumn2.Width,
                                AutoSize = false,
                                Sortable = !prilatixColumn2.DisableSort,
                                Editable = true,
                                Resizable = true,
                                DataCell = new PrilatixSelectCell()
                            };
                        // A disabled entry still gets its column objects built, but neither grid
                        // receives them and colIndex stays where it was.
                        if (prilatixColumn2.Enabled)
                        {
                            // SetColumn refreshes the index on column objects reused from an
                            // earlier build, where the entry may have had a different position.
                            prilatixColumn2.GridColumn.SetColumn(colIndex);
                            prilatixColumn2.HeaderColumn.SetColumn(colIndex);
                            Columns.Add(prilatixColumn2.GridColumn);
                            HeaderGrid.Columns.Add(prilatixColumn2.HeaderColumn);
                        }
                        break;
                    case FilterType.String:
                    case FilterType.Number:
                        // An HTML string or number column uses an HTML cell. Otherwise the branch
                        // falls through to the plain text cell below.
                        if (prilatixColumn2.IsHtml)
                        {
                            if (prilatixColumn2.GridColumn == null)
                                prilatixColumn2.GridColumn = new PrilatixGridColumn(prilatixColumn2, colIndex)
                                {
                                    HeaderText = prilatixColumn2.Title,
                                    Width = prilatixColumn2.Width,
                                    AutoSize = false,
                                    Sortable = !prilatixColumn2.DisableSort,
                                    Editable = true,
                                    Resizable = true,
                                    DataCell = new PrilatixHtmlCell()
                                };
                            if (prilatixColumn2.HeaderColumn == null)
                                prilatixColumn2.HeaderColumn = new PrilatixGridColumn(prilatixColumn2, colIndex)
                                {
                                    HeaderText = prilatixColumn2.Title,
                                    Width = prilatixColumn2.Width,
                                    AutoSize = false,
                                    Sortable = !prilatixColumn2.DisableSort,
                                    Editable = true,
                                    Resizable = true,
                                    DataCell = new PrilatixHtmlCell()
                                };
                            if (prilatixColumn2.Enabled)
                            {
                                prilatixColumn2.GridColumn.SetColumn(colIndex);
                                prilatixColumn2.HeaderColumn.SetColumn(colIndex);
                                Columns.Add(prilatixColumn2.GridColumn);
                                HeaderGrid.Columns.Add(prilatixColumn2.HeaderColumn);
                                break;
                            }
                            break;
                        }
                        if (prilatixColumn2.GridColumn == null)
                            prilatixColumn2.GridColumn = new PrilatixGridColumn(prilatixColumn2, colIndex)
                            {
                                HeaderText = prilatixColumn2.Title,
                                Width = prilatixColumn2.Width,
                                AutoSize = false,
                                Sortable = !prilatixColumn2.DisableSort,
                                Editable = true,
                                Resizable = true,
                                DataCell = new PrilatixTextCell()
                            };
                        if (prilatixColumn2.HeaderColumn == null)
                            prilatixColumn2.HeaderColumn = new PrilatixGridColumn(prilatixColumn2, colIndex)
                            {
                                HeaderText = prilatixColumn2.Title,
                                Width = prilatixColumn2.Width,
                                AutoSize = false,
                                Sortable = !prilatixColumn2.DisableSort,
                                Editable = true,
                                Resizable = true,
                                DataCell = new PrilatixTextCell()
                            };
                        if (prilatixColumn2.Enabled)
                        {
                            prilatixColumn2.GridColumn.SetColumn(colIndex);
                            prilatixColumn2.HeaderColumn.SetColumn(colIndex);
                            Columns.Add(prilatixColumn2.GridColumn);
                            HeaderGrid.Columns.Add(prilatixColumn2.HeaderColumn);
                            break;
                        }
                        break;
                    case FilterType.ObjectQuery:
                        if (prilatixColumn2.GridColumn == null)
                            prilatixColumn2.GridColumn = new PrilatixGridColumn(prilatixColumn2, colIndex)
                            {
                                HeaderText = prilatixColumn2.Title,
                                Width = prilatixColumn2.Width,
                                AutoSize = false,
                                Sortable = !prilatixColumn2.DisableSort,
                                Editable = true,
                                Resizable = true,
                                DataCell = new PrilatixSelectQueryCell()
                            };
                        if (prilatixColumn2.HeaderColumn == null)
                            prilatixColumn2.HeaderColumn = new PrilatixGridColumn(prilatixColumn2, colIndex)
                            {
                                HeaderText = prilatixColumn2.Title,
                                Width = prilatixColumn2.Width,
                                AutoSize = false,
                                Sortable = !prilatixColumn2.DisableSort,
                                Editable = true,
                                Resizable = true,
                                DataCell = new PrilatixSelectQueryCell()
                            };
                        if (prilatixColumn2.Enabled)
                        {
                            prilatixColumn2.GridColumn.SetColumn(colIndex);
                            prilatixColumn2.HeaderColumn.SetColumn(colIndex);
                            Columns.Add(prilatixColumn2.GridColumn);
                            HeaderGrid.Columns.Add(prilatixColumn2.HeaderColumn);
                        }
                        break;
                    case FilterType.Date:
                        if (prilatixColumn2.GridColumn == null)
                            prilatixColumn2.GridColumn = new PrilatixGridColumn(prilatixColumn2, colIndex)
                            {
                                HeaderText = prilatixColumn2.Title,
                                Width = prilatixColumn2.Width,
                                AutoSize = false,
                                Sortable = !prilatixColumn2.DisableSort,
                                Editable = true,
                                Resizable = true,
                                DataCell = new PrilatixDateCell()
                            };
                        if (prilatixColumn2.HeaderColumn == null)
                            prilatixColumn2.HeaderColumn = new PrilatixGridColumn(prilatixColumn2, colIndex)
                            {
                                HeaderText = prilatixColumn2.Title,
                                Width = prilatixColumn2.Width,
                                AutoSize = false,
                                Sortable = !prilatixColumn2.DisableSort,
                                Editable = true,
                                Resizable = true,
                                DataCell = new PrilatixDateCell()
                            };
                        if (prilatixColumn2.Enabled)
                        {
                            prilatixColumn2.GridColumn.SetColumn(colIndex);
                            prilatixColumn2.HeaderColumn.SetColumn(colIndex);
                            Columns.Add(prilatixColumn2.GridColumn);
                            HeaderGrid.Columns.Add(prilatixColumn2.HeaderColumn);
                        }
                        break;
                    case FilterType.Navigation:
                    case FilterType.NavigationDate:
                        if (prilatixColumn2.GridColumn == null)
                            prilatixColumn2.GridColumn = new PrilatixGridColumn(prilatixColumn2, colIndex)
                            {
                                HeaderText = prilatixColumn2.Title,
                                Width = prilatixColumn2.Width,
                                AutoSize = false,
                                Sortable = !prilatixColumn2.DisableSort,
                                Editable = true,
                                Resizable = true,
                                DataCell = new PrilatixNavigationCell()
                            };
                        if (prilatixColumn2.HeaderColumn == null)
                            prilatixColumn2.HeaderColumn = new PrilatixGridColumn(prilatixColumn2, colIndex)
                            {
                                HeaderText = prilatixColumn2.Title,
                                Width = prilatixColumn2.Width,
                                AutoSize = false,
                                Sortable = !prilatixColumn2.DisableSort,
                                Editable = true,
                                Resizable = true,
                                DataCell = new PrilatixNavigationCell()
                            };
                        if (prilatixColumn2.Enabled)
                        {
                            prilatixColumn2.GridColumn.SetColumn(colIndex);
                            prilatixColumn2.HeaderColumn.SetColumn(colIndex);
                            Columns.Add(prilatixColumn2.GridColumn);
                            HeaderGrid.Columns.Add(prilatixColumn2.HeaderColumn);

                        }
                        break;
                    case FilterType.File:
                        // File columns are never sortable, whatever DisableSort says.
                        if (prilatixColumn2.GridColumn == null)
                            prilatixColumn2.GridColumn = new PrilatixGridColumn(prilatixColumn2, colIndex)
                            {
                                HeaderText = prilatixColumn2.Title,
                                Width = prilatixColumn2.Width,
                                AutoSize = false,
                                Sortable = false,
                                Editable = true,
                                Resizable = true,
                                DataCell = new PrilatixFileCell()
                            };
                        if (prilatixColumn2.HeaderColumn == null)
                            prilatixColumn2.HeaderColumn = new PrilatixGridColumn(prilatixColumn2, colIndex)
                            {
                                HeaderText = prilatixColumn2.Title,
                                Width = prilatixColumn2.Width,
                                AutoSize = false,
                                Sortable = false,
                                Editable = true,
                                Resizable = true,
                                DataCell = new PrilatixFileCell()
                            };
                        if (prilatixColumn2.Enabled)
                        {
                            prilatixColumn2.GridColumn.SetColumn(colIndex);
                            prilatixColumn2.HeaderColumn.SetColumn(colIndex);
                            Columns.Add(prilatixColumn2.GridColumn);
                            HeaderGrid.Columns.Add(prilatixColumn2.HeaderColumn);
                        }
                        break;
                    case FilterType.Time:
                        if (prilatixColumn2.GridColumn == null)
                            prilatixColumn2.GridColumn = new PrilatixGridColumn(prilatixColumn2, colIndex)
                            {
                                HeaderText = prilatixColumn2.Title,
                                Width = prilatixColumn2.Width,
                                AutoSize = false,
                                Sortable = !prilatixColumn2.DisableSort,
                                Editable = true,
                                Resizable = true,
                                DataCell = new PrilatixTimeCell()
                            };
                        if (prilatixColumn2.HeaderColumn == null)
                            prilatixColumn2.HeaderColumn = new PrilatixGridColumn(prilatixColumn2, colIndex)
                            {
                                HeaderText = prilatixColumn2.Title,
                                Width = prilatixColumn2.Width,
                                AutoSize = false,
                                Sortable = !prilatixColumn2.DisableSort,
                                Editable = true,
                                Resizable = true,
                                DataCell = new PrilatixTimeCell()
                            };
                        if (prilatixColumn2.Enabled)
                        {
                            prilatixColumn2.GridColumn.SetColumn(colIndex);
                            prilatixColumn2.HeaderColumn.SetColumn(colIndex);
                            Columns.Add(prilatixColumn2.GridColumn);
                            HeaderGrid.Columns.Add(prilatixColumn2.HeaderColumn);
                            break;
                        }
                        break;
                    case FilterType.VeltanorCheckbox:
                        // The checkbox entry was placed before the loop; continue skips the
                        // increment below, so it is not counted a second time.
                        continue;
                }
                // FilterType values with no case here still advance colIndex when enabled,
                // although neither grid received a column for them.
                if (prilatixColumn2.Enabled)
                    ++colIndex;
            }
            // The detached data is restored only when it was detached (no bindings) and the caller
            // asked to keep it. With keepDataSet false, the grid stays empty.
            if (keepDataSet && !UsingBindings)
                DataStore = tempDataStore;
            HeaderGrid.Refresh();
            SetSortIcon();
            Style = "hookColumndWidthChange";
            HeaderGrid.Style = "hookColumndWidthChange";
            // If the rebuild left fewer columns than the frozen count, the count falls back to 1;
            // through the setter, that freezes the sync column and one data column.
            if (Columns.Count < FrozenColumnCount)
                FrozenColumnCount = 1;
        }

        public void CustomOnSelectionChanged()
        {
            OnPropertyChanged(nameof(SelectedRow));
            // OnSelectionChanged is overridden to do nothing, so selection notifications leave
            // this grid only when this method calls the base directly.
            base.OnSelectionChanged(EventArgs.Empty);
        }

        public void DisposeControllers()
        {
            if (Controllers != null)
            {
                // Every manager is disposed before the dictionary is dropped. Setting Controllers
                // to null raises a notification, and a second call does nothing.
                foreach (var controller in Controllers)
                {
                    controller.Value.Dispose();
                }
                Controllers.Clear();
                Controllers = null;
            }
        }

        public override void OnNextPage()
        {
            NextPage?.Invoke(this, new EventArgs());
        }

        public override void OnPrevPage()
        {
            // While the header grid has focus and quick filtering is active, this request moves
            // editing into the header filter row at the current column instead of raising
            // PrevPage.
            if (LastFocus == FocusedGrid.Header && QuickFilterSupported && QuickFilterEnabled)
            {
                CancelEdit();
                HeaderGrid.BeginEdit(0, SelectedColumn);
                return;
            }
            PrevPage?.Invoke(this, new EventArgs());
        }

        public void PreserveSelectedCell()
        {
            selectedContentCol = SelectedColumn;
            selectedContentRow = SelectedRow;
            selectedHeaderRow = HeaderGrid.SelectedRow;
            selectedHeaderCol = HeaderGrid.SelectedColumn;
        }

        public void RefreshCells()
        {
            // The query is lazy: it flattens every row's inner dictionary into one sequence of
            // actions and is only enumerated inside the UI-thread callback.
            IEnumerable<Action> list = CellRefreshActions.SelectMany(arg => arg.Value).Select(arg => arg.Value);
            Application.Instance.Invoke(() =>
            {
                foreach (Action action in list)
                    action();
            });
            list = null;
        }

        public void RefreshCells(int row)
        {
            // A row with no registered actions runs nothing, but RowEdited is still raised for it.
            if (CellRefreshActions.ContainsKey(row))
            {
                IEnumerable<Action> list = CellRefreshActions[row].Select(arg => arg.Value);
                Application.Instance.Invoke(() =>
                {
                    foreach (Action action in list)
                        action();
                });
                list = null;
            }
            RowEdited?.Invoke(this, row);
        }

        public override void RefreshDataSet()
        {
            // Reloading is left to subscribers; with none attached, nothing happens.
            OnRefreshDataSet?.Invoke(this, new EventArgs());
        }

        public void RemoveEditedCell(IListItem item, string uuid)
        {
            if (EditedCells == null)
                return;
            // Only the first matching uuid is removed. The item's record stays in EditedCells even
            // when its uuid list becomes empty.
            if (EditedCells.ContainsKey(item.Key))
                EditedCells[item.Key].CellUuids.Remove(uuid);
        }

        public void SetColumnsEditable()
        {
            foreach (GridColumn column in Columns)
            {
            }
        }

        public void SetPreserverdCell()
        {
            // Each saved row is restored only when it is still inside the current data, and each
            // saved column only when it is not negative and not above the column count. Otherwise
            // the selection becomes -1.
            if (selectedContentRow >= 0 && DataStore.Count() > selectedContentRow)
                SelectedRow = selectedContentRow;
            else
                SelectedRow = -1;
            if (selectedContentCol >= 0 && Columns.Count >= selectedContentCol)
                SelectedColumn = selectedContentCol;
            else
                SelectedColumn = -1;
            // The header grid's data must be set here, because Count() is called on it.
            if (selectedHeaderRow >= 0 && HeaderGrid.DataStore.Count() > selectedHeaderRow)
                HeaderGrid.SelectedRow = selectedHeaderRow;
            else
                HeaderGrid.SelectedRow = -1;
            if (selectedHeaderCol >= 0 && HeaderGrid.Columns.Count >= selectedHeaderCol)
                HeaderGrid.SelectedColumn = selectedHeaderCol;
            else
                HeaderGrid.SelectedColumn = -1;
            // Focus returns to the grid that had it. The header grid re-enters edit mode at the
            // restored cell, while the content grid has its cell selected through the platform
            // handler.
            if (LastFocus == FocusedGrid.Header)
            {
                if (HeaderGrid.SelectedColumn < 0 || HeaderGrid.SelectedRow < 0)
                    return;
                HeaderGrid.BeginEdit(HeaderGrid.SelectedRow, HeaderGrid.SelectedColumn);
            }
            else if (SelectedColumn >= 0 && SelectedRow >= 0)
            {
                if (!(Handler is ISelectedCell handler))
                    return;
                handler.SetSelectedCell(SelectedRow, SelectedColumn);
            }
            else
                SelectedRow = -1;
        }

        public void SetSortIcon()
        {
            if (ColumnsConfig == null)
                return;
            // Both settings are looked up by ids held in ColumnsConfig. If either is missing, the
            // icon is left unchanged.
            DbSetting sortOrder = PrilatixRepository.GetItem<DbSetting>(ColumnsConfig.SortOrder);
            DbSetting sortBy = PrilatixRepository.GetItem<DbSetting>(ColumnsConfig.SortBy);
            if (sortBy == null || sortOrder == null)
                return;
            // The sort column is matched by comparing each header column's config key with the
            // stored sort-by value, so only the header grid's column is restyled.
            GridColumn gridColumn = HeaderGrid?.Columns.FirstOrDefault(arg =>
            {
                PrilatixGridColumn prilatixGridColumn = arg as PrilatixGridColumn;
                return prilatixGridColumn != null && prilatixGridColumn.ColumnConfig != null && prilatixGridColumn.ColumnConfig.key == sortBy.value;
            });
            if (gridColumn == null)
                return;
            // The style is reset to empty before the new one is set. Only the exact value desc
            // gives setDesc; anything else, such as asc or an empty value, gives setAsc.
            gridColumn.Style = "";
            if (sortOrder.value == "desc")
                gridColumn.Style = "setDesc";
            else
                gridColumn.Style = "setAsc";
        }

        protected override void Dispose(bool disposing)
        {
            ClearRowRefrehsActions();
            // The dictionary is set to null after clearing, and the null-conditional clear in
            // ClearRowRefrehsActions keeps later calls from failing.
            CellRefreshActions = null;
            DisposeControllers();
            base.Dispose(disposing);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A mouse press in the content grid marks it as focused, so later paging and selection
            // restore treat the content grid as active.
            LastFocus = FocusedGrid.Content;
        }

        /// <summary>
        /// A change of VeltanorCheckColVisible is pushed to the checkbox column in both grids, found
        /// by its cell type. Every other property only raises the base notification.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (!(propertyName == nameof(VeltanorCheckColVisible)))
                return;
            if (this.Columns != null)
            {
                GridColumn gridColumn = this.Columns.FirstOrDefault(arg => arg.DataCell is VeltanorCheckCell);
                if (gridColumn != null)
                    gridColumn.Visible = VeltanorCheckColVisible;
            }
            if (HeaderGrid?.Columns != null)
            {
                GridColumn gridColumn = HeaderGrid.Columns.FirstOrDefault(arg => arg.DataCell is VeltanorCheckCell);
                if (gridColumn == null)
                    return;
                gridColumn.Visible = VeltanorCheckColVisible;
            }
        }

        /// <summary>
        /// Left empty so the base selection event is not raised automatically;
        /// CustomOnSelectionChanged raises it on demand.
        /// </summary>
        protected override void OnSelectionChanged(EventArgs e)
        {
        }

        private void ClearRowRefrehsActions()
        {
            CellRefreshActions?.Clear();
        }

        public void NextItem()
        {
            // Moves the selection by simulating an arrow key press, so the grid's normal key
            // handling picks the next row.
            OnKeyDown(new KeyEventArgs(Keys.Down, KeyEventType.KeyDown));
        }

        public void PrevItem()
        {
            OnKeyDown(new KeyEventArgs(Keys.Up, KeyEventType.KeyDown));
        }

        /// <summary>
        /// Implemented by the platform handler to move selection and focus to a given row and
        /// column; SelectedKey and SetPreserverdCell use it when the handler supports it.
        /// </summary>
        public interface ISelectedCell
        {
            void SetSelectedCell(int row, int col);
        }
    }
}
