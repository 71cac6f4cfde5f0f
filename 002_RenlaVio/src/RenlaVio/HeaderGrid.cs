/*
 * Supplies the single-row filter header that sits above a content grid and turns clicks on its
 * cells into quick-filter editing. Clicking the sync column flips a "not synced only" flag.
 * Clicking any other column first turns quick filtering on in the content grid, then opens an
 * editor in this grid's only row. The filter text reaches the ListingViewModel through
 * UpdateFilter or RefreshDataSet, which then reload the data. Both grids share edit and focus
 * state, so starting an edit here cancels any edit in the content grid and records the header as
 * the last focused grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prilatix;
using Eto.Forms;
using RenlaVio.v2.ViewModels.Listing;
using RenlaVio.Cells.Grid;

namespace RenlaVio
{

    public class HeaderGrid : PrilatixGridBase
    {
        bool quickFilterEnabled;
        bool filterOnlyNotSynced;

        /// <summary>
        /// Bulk editing is always on for the header grid, and any value assigned to it is ignored.
        /// </summary>
        public override bool BulkEdit { get => true; set { } }
        public override ColumnsConfig ColumnsConfig { get; set; }

        public PrilatixGrid ContentGrid { get; private set; }

        public bool ContextMenuVisible { get; set; }
        public override bool QuickFilterEnabled
        {
            get => quickFilterEnabled;
            // The change event is raised for QuickFilter, not for QuickFilterEnabled. Refresh is
            // queued through Application.Instance.Invoke so the one-row DataStore is rebuilt on
            // the UI thread with the new key.
            set
            {
                quickFilterEnabled = value;
                OnPropertyChanged(nameof(QuickFilter));
                Application.Instance.Invoke(new Action(Refresh));
            }
        }

        public bool FilterOnlyNotSynced
        {
            get => filterOnlyNotSynced;
            set {
                // Work is done only on a real change, so setting the same value again raises no
                // event and leaves the sync column header alone.
                if(filterOnlyNotSynced != value)
                {
                    filterOnlyNotSynced = value;                    
                    GridColumn syncColumn = Columns.FirstOrDefault(arg => arg.DataCell is PrilatixSyncCell);
                    if (syncColumn != null)
                    {
                        syncColumn.HeaderText = filterOnlyNotSynced ? "syncColRestricted" : "syncColAll";                        
                    }
                    OnPropertyChanged(nameof(FilterOnlyNotSynced));
                }
            }
        }
        public override bool QuickFilterSupported { get; set; }

        public HeaderGrid(PrilatixGrid grid)
        {
            ContentGrid = grid;
            Style = "unified";
            // QuickFilterEnabled is still false at this point, so the grid starts with one row
            // keyed "false".
            Refresh();

        }
        /// <summary>
        /// Before this grid starts editing, any selected row in the content grid has its edit
        /// cancelled and its selection cleared, so only one grid holds an active editor. An
        /// ArgumentOutOfRangeException from an invalid row or column is swallowed, and no edit is
        /// started.
        /// </summary>
        public override void BeginEdit(int row, int col)
        {
            try
            {
                if (ContentGrid != null && ContentGrid.SelectedRow >= 0)
                {
                    ContentGrid.CancelEdit();
                    ContentGrid.SelectedColumn = -1;
                    ContentGrid.UnselectAll();
                }
                ContentGrid.LastFocus = FocusedGrid.Header;
                base.BeginEdit(row, col);
            }
            catch (ArgumentOutOfRangeException) { }
        }
        /// <summary>
        /// As an async void method, it returns to the caller at the first await, and its exceptions
        /// cannot be caught by that caller. A click on a column whose cell is a PrilatixSyncCell
        /// only toggles FilterOnlyNotSynced. A click on any other column, including an index with
        /// no column, opens the filter editor at row 0.
        /// </summary>
        public async void HeaderClick(int col)
        {
            GridColumn syncCol = this.Columns.ElementAtOrDefault(col);
            if (syncCol != null)
            {
                if (syncCol.DataCell is PrilatixSyncCell)
                {
                    FilterOnlyNotSynced = !FilterOnlyNotSynced;
                    return;
                }
            }
            if (!ContentGrid.QuickFilterEnabled)
            {
                ContentGrid.QuickFilterEnabled = true;
                // The 250 ms pause is taken only when quick filtering has just been switched on.
                // It lets that switch settle before this grid commits and starts editing.
                await System.Threading.Tasks.Task.Delay(250);
            }
            CommitEdit();
            await System.Threading.Tasks.Task.Delay(5);
            EditMode = true;
            BeginEdit(0, col);
        }
        /// <summary>
        /// Moving to the next page moves editing into the content grid's first row, in the same
        /// column.
        /// </summary>
        public override void OnNextPage()
        {
            ContentGrid.BeginEdit(0, SelectedColumn);
        }
        public override void OnPrevPage()
        {
            ContentGrid.OnPrevPage();
        }

        /// <summary>
        /// The DataStore always holds exactly one ListItem. Its key is "true" or "false" to match
        /// QuickFilterEnabled, and each call replaces the list with a new one.
        /// </summary>
        public void Refresh()
        {
            if (QuickFilterEnabled)
            {
                this.DataStore = new List<IListItem>() { new ListItem() { Key = "true" } };
            }
            else
            {
                this.DataStore = new List<IListItem>() { new ListItem() { Key = "false" } };
            }

        }

        /// <summary>
        /// Nothing happens unless the DataContext is a ListingViewModel. Otherwise the current
        /// QuickFilter is copied into it, a change is raised, and Refresh(false) is awaited between
        /// two 15 ms pauses.
        /// </summary>
        public async System.Threading.Tasks.Task UpdateFilter()
        {
            object oDataContext = DataContext;
            ListingViewModel dataContext = oDataContext as ListingViewModel;
            if (dataContext != null)
            {
                dataContext.QuickFilter = QuickFilter;
                OnPropertyChanged(nameof(QuickFilter));
                await System.Threading.Tasks.Task.Delay(15);
                await dataContext.Refresh(false);
                await System.Threading.Tasks.Task.Delay(15);
            }
        }
        public override async void RefreshDataSet()
        {
            // Whether an editor is open is captured before anything else runs, because the Refresh
            // call below replaces the DataStore. Editing is then restored in row 0 of the same
            // column.
            bool isEditing = EditMode && SelectedColumn >= 0 && QuickFilterEnabled;

            ListingViewModel dataContext = DataContext as ListingViewModel;
            if ((dataContext != null))
            {
                dataContext.QuickFilter = QuickFilter;
            }
            OnPropertyChanged(nameof(QuickFilter));
            await System.Threading.Tasks.Task.Delay(15);
            ContentGrid?.RefreshDataSet();
            // The 15 ms and 235 ms pauses put the content grid reload between the filter update
            // and the rebuild of this grid's row.
            await System.Threading.Tasks.Task.Delay(235);
            Refresh();
            if (isEditing)
            {
                BeginEdit(0, SelectedColumn);
            }
        }

        /// <summary>
        /// Focus arriving while ContextMenuVisible is true leaves the edit open. Otherwise any edit
        /// is committed, and edit mode and selection are cleared.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            if (!ContextMenuVisible)
            {
                CommitEdit();
                EditMode = false;
                this.UnselectAll();
                SelectedColumn = -1;
            }
        }
        protected override void OnSelectionChanged(EventArgs e)
        {
            OnPropertyChanged(nameof(SelectedRow));
            base.OnSelectionChanged(e);
        }
    }
}
