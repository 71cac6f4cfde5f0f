/*
 * Base of the listing grids; it turns keyboard input into editing, paging and opening a row, and
 * reports its state through PropertyChanged. EditMode, SelectedColumn and GridFocus raise the
 * event only when their value changes. HeaderHeight raises it on every set and passes the height
 * to a handler that implements IGridViewStyle. OnKeyDown relies on the derived grid for paging and
 * passes every key it does not handle to the base grid. Column settings are serialized with their
 * type names and stored both locally and on the server.
 */
using Eto.Forms;
using Newtonsoft.Json;
using Prilatix;
using RenlaVio.Cells.Grid;
using RenlaVio.v2.IStyle;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RenlaVio
{
    /// <summary>
    /// Grid of the listings, shared by the content grid and the quick-filter header above it. It
    /// tracks the selected column, the edit mode that the cells follow, and turns keys into edits,
    /// paging and opening a row.
    /// </summary>
    public abstract class PrilatixGridBase : GridView, INotifyPropertyChanged
    {
        /// <summary>
        /// Which grid of a listing had the focus last. The cell grids are the grids themselves.
        /// </summary>
        public enum FocusedGrid
        {
            Content = 0,
            Header = 1,
            /// <summary>
            /// The cell-grid names are aliases with the same values, so ContentCellGrid equals
            /// Content and HeaderCellGrid equals Header.
            /// </summary>
            ContentCellGrid = Content,
            HeaderCellGrid = Header
        }

        /// <summary>
        /// A row with unsaved edits and the cells that changed in it.
        /// </summary>
        public class ChangedItem
        {
            public IListItem Item { get; set; }
            public bool NewRecord { get; set; }
            /// <summary>
            /// Starts as an empty list, so cell ids can be added without a null check.
            /// </summary>
            public List<string> CellUuids { get; set; } = new List<string>();
        }

        private bool editMode;
        private int selectedColumn = -1;
        private bool gridFocus;
        private int headerHeight;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<string> ColumnsInfoSaved;
        public event EventHandler ResetColumnConfig;
        public event EventHandler EnterFullscreen;
        public event EventHandler CreateNewRecordFromFilter;
        public event EventHandler<object> RightCLick;

        public abstract bool BulkEdit { get; set; }
        public abstract ColumnsConfig ColumnsConfig { get; set; }
        public abstract bool QuickFilterEnabled { get; set; }
        public abstract bool QuickFilterSupported { get; set; }

        /// <summary>
        /// While true, selecting a cell opens its editor.
        /// </summary>
        public bool EditMode
        {
            get => editMode;
            set
            {
                if (editMode == value)
                    return;
                editMode = value;
                OnPropertyChanged();
            }
        }

        public int SelectedColumn
        {
            get => selectedColumn;
            set
            {
                if (selectedColumn == value)
                    return;
                selectedColumn = value;
                OnPropertyChanged();
            }
        }

        public bool GridFocus
        {
            get => gridFocus;
            set
            {
                if (gridFocus == value)
                    return;
                gridFocus = value;
                OnPropertyChanged();
            }
        }

        public int HeaderHeight
        {
            get => headerHeight;
            set
            {
                headerHeight = value;
                (Handler as IGridViewStyle)?.SetColumnHeaderHeight(value);
                OnPropertyChanged();
            }
        }

        public string LastSelectedKey { get; set; }

        /// <summary>
        /// Text typed into the grid before its editor opened; the editor takes it over.
        /// </summary>
        public string BufferedText { get; set; } = "";

        /// <summary>
        /// Arrow keys commit the open editor and move on; an editor that needs the arrows itself
        /// turns this off for its edit.
        /// </summary>
        public bool CommitOnNavigation { get; set; } = true;

        public bool IgnoreKeyDown { get; set; }

        /// <summary>
        /// The quick filters of the enabled columns as a where clause and its extra joins, empty
        /// while quick filters are off.
        /// </summary>
        public (string, string) QuickFilter
        {
            get
            {
                // With quick filters off or no columns, both the where clause and the joins are
                // empty strings, not null.
                if (!QuickFilterEnabled || ColumnsConfig?.Columns == null)
                    return ("", "");
                return ColumnsConfig.SerializeFilter();
            }
        }

        /// <summary>
        /// The new modifier hides GridView.BeginEdit, so only calls made through this type or a
        /// derived one reset CommitOnNavigation. Each such edit starts with arrow navigation turned
        /// back on.
        /// </summary>
        public virtual new void BeginEdit(int row, int column)
        {
            CommitOnNavigation = true;
            base.BeginEdit(row, column);
        }

        public abstract void OnNextPage();

        public abstract void OnPrevPage();

        public abstract void RefreshDataSet();

        /// <summary>
        /// Frozen columns take effect only when the platform handler implements IGridViewStyle;
        /// otherwise the call does nothing.
        /// </summary>
        public void SetFrozenColumnCount(int count)
        {
            (Handler as IGridViewStyle)?.SetFrozenColumnCount(count);
        }

        /// <summary>
        /// Stores the columns' order, widths and visibility locally and on the server, and tells
        /// the listing.
        /// </summary>
        public void SaveColumnsInfo()
        {
            if (ColumnsConfig == null)
                return;
            var saveItem = new DbSetting { id = ColumnsConfig.ColsId };
            // Object type names are written into the JSON so the stored configuration can be read
            // back with the same column types.
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects };
            saveItem.value = JsonConvert.SerializeObject(ColumnsConfig, settings);
            // Listeners get the JSON before it is saved locally and posted to the server.
            ColumnsInfoSaved?.Invoke(this, saveItem.value);
            PrilatixRepository.SaveItem(saveItem, false, true);
            ApiPortal.PostObject<bool>(string.Concat("api/user/mdevice/", "columnsconfig"), saveItem);
        }

        /// <summary>
        /// The menu of a column header: the columns dialog, hiding the column, a new record from
        /// the quick filter, and the default columns.
        /// </summary>
        public void ColumnHeaderRighClick(PrilatixGridColumn column)
        {
            var menu = new ContextMenu();
            menu.Items.Add(new ButtonMenuItem((sender, e) =>
            {
                var dialog = new ColumnConfigDialog(this) { ShowInTaskbar = true };
                dialog.ShowModal();
                // Columns are rebuilt only after the dialog was saved and only when this grid is a
                // PrilatixGrid; the returned task is not awaited.
                if (dialog.Saved && this is PrilatixGrid grid)
                    _ = grid.BuildColumns(true);
            }) { Text = Language.Translate("cdesk_columns") });
            // The hide entry appears only for a column with its own configuration; hiding disables
            // the column, saves the settings and rebuilds.
            if (column?.ColumnConfig != null)
            {
                menu.Items.Add(new ButtonMenuItem((sender, e) =>
                {
                    column.ColumnConfig.Enabled = false;
                    SaveColumnsInfo();
                    if (this is PrilatixGrid grid)
                        _ = grid.BuildColumns(true);
                }) { Text = Language.Translate("hide_column") + " " + column.ColumnConfig.Title });
            }
            if (QuickFilterEnabled)
            {
                menu.Items.Add(new ButtonMenuItem((sender, e) => CreateNewRecordFromFilter?.Invoke(this, EventArgs.Empty))
                {
                    Text = Language.Translate("add_from_filter")
                });
            }
            menu.Items.Add(new SeparatorMenuItem());
            menu.Items.Add(new ButtonMenuItem((sender, e) => ResetColumnConfig?.Invoke(this, EventArgs.Empty))
            {
                Text = Language.Translate("reset_columns")
            });
            menu.Show(this);
        }

        /// <summary>
        /// Shows the active quick filters in readable form.
        /// </summary>
        public void ShowFilterQueryPreviewPopup()
        {
            if (ColumnsConfig == null)
                return;
            var menu = new ContextMenu();
            // Each '&'-separated part of the readable filter becomes a disabled menu line. Blank
            // parts are skipped, so with no active filter the menu is not shown.
            foreach (var line in ColumnsConfig.SerializeFilterUserFriendly().Split('&').Where(arg => !string.IsNullOrWhiteSpace(arg)))
            {
                menu.Items.Add(new ButtonMenuItem { Text = line.Trim(), Enabled = false });
            }
            if (menu.Items.Count > 0)
                menu.Show(this);
        }

        protected override void OnCellClick(GridCellMouseEventArgs e)
        {
            base.OnCellClick(e);
            // Only a right click on an actual row reports that row's item; a right click on empty
            // space raises nothing.
            if (e.Buttons == MouseButtons.Alternate && e.Item != null)
                RightCLick?.Invoke(this, e.Item);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // While this is set, every key is swallowed, including keys the base grid would
            // handle.
            if (IgnoreKeyDown)
            {
                e.Handled = true;
                return;
            }
            // Row count of the data store, used to find the last row; 0 when there is no store.
            int count = DataStore?.Count() ?? 0;
            switch (e.KeyData)
            {
                case Keys.Escape:
                    // Escape outside edit mode is left unhandled and goes on to the base grid.
                    if (EditMode)
                    {
                        CancelEdit();
                        EditMode = false;
                        e.Handled = true;
                    }
                    break;
                // Enter and F2 commit and close an open editor. Otherwise, in bulk edit with a
                // selected cell, they open the editor. Only Enter, with a selected row, asks to
                // open the row in full screen.
                case Keys.Enter:
                case Keys.F2:
                    if (EditMode)
                    {
                        CommitEdit();
                        EditMode = false;
                        e.Handled = true;
                    }
                    else if (BulkEdit && SelectedRow >= 0 && SelectedColumn >= 0)
                    {
                        EditMode = true;
                        BeginEdit(SelectedRow, SelectedColumn);
                        e.Handled = true;
                    }
                    else if (e.KeyData == Keys.Enter && SelectedRow >= 0)
                    {
                        EnterFullscreen?.Invoke(this, EventArgs.Empty);
                        e.Handled = true;
                    }
                    break;
                case Keys.PageDown:
                    OnNextPage();
                    e.Handled = true;
                    break;
                case Keys.PageUp:
                    OnPrevPage();
                    e.Handled = true;
                    break;
                case Keys.Down:
                    // When the editor keeps the arrows for itself, the key is left unhandled and
                    // passes to the base grid.
                    if (EditMode && !CommitOnNavigation)
                        break;
                    // At the last row, Down pages forward: with 20 rows, SelectedRow 19 loads the
                    // next page. With an empty store, count - 1 is -1, so any selection pages.
                    if (SelectedRow >= count - 1)
                    {
                        OnNextPage();
                        e.Handled = true;
                    }
                    else if (EditMode)
                    {
                        // In edit mode the edit is committed and the editor reopens one row lower
                        // in the same column; outside edit mode the base grid moves the selection.
                        CommitEdit();
                        BeginEdit(SelectedRow + 1, SelectedColumn);
                        e.Handled = true;
                    }
                    break;
                case Keys.Up:
                    if (EditMode && !CommitOnNavigation)
                        break;
                    // Up mirrors Down: at the first row, or with no selection at -1, it pages
                    // back.
                    if (SelectedRow <= 0)
                    {
                        OnPrevPage();
                        e.Handled = true;
                    }
                    else if (EditMode)
                    {
                        CommitEdit();
                        BeginEdit(SelectedRow - 1, SelectedColumn);
                        e.Handled = true;
                    }
                    break;
                case Keys.Left:
                case Keys.Right:
                    if (EditMode && CommitOnNavigation && SelectedColumn >= 0)
                    {
                        // Left and Right move the editor by one column and stop at the edges,
                        // where the key goes to the base grid: in column 0, Left gives -1 and is
                        // not handled.
                        int column = SelectedColumn + (e.KeyData == Keys.Left ? -1 : 1);
                        if (column >= 0 && column < Columns.Count)
                        {
                            CommitEdit();
                            BeginEdit(SelectedRow, column);
                            e.Handled = true;
                        }
                    }
                    break;
                default:
                    // A typed character in bulk edit opens the editor on the selected cell; the
                    // key stays unhandled, so the base grid still receives it.
                    if (e.IsChar && BulkEdit && !EditMode && SelectedRow >= 0 && SelectedColumn >= 0)
                    {
                        EditMode = true;
                        BeginEdit(SelectedRow, SelectedColumn);
                    }
                    break;
            }
            if (!e.Handled)
                base.OnKeyDown(e);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // propertyName defaults to the calling member's name, so the setters above pass
            // nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
