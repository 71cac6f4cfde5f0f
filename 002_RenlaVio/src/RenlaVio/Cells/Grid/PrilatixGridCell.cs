/*
 * Shared edit lifecycle for cells of the header filter grid (HeaderGrid) and the data grid
 * (PrilatixGrid); subclasses supply OnCommit, OnEdit and OnSelected. OnCreateCell hands out one
 * cached view per row and column, bound to grid selection and to the row's ObjectReference.
 * OnBeginEdit opens a selected cell's editor: filter cells follow the grid's EditMode, data cells
 * load their form cell and manager and open only if enabled and not read-only, otherwise EditMode
 * is cleared and editing restarts. OnCommitEdit applies a changed quick filter or calls OnCommit,
 * OnCancelEdit backs out, and both leave the view disabled.
 */
namespace RenlaVio.Cells.Grid
{
    using System;
    using System.Threading.Tasks;
    using Task = System.Threading.Tasks.Task;
    using Prilatix;
    using Eto.Forms;
    using static RenlaVio.Cells.Grid.PrilatixGridCellBase;

    public abstract class PrilatixGridCell : PrilatixGridCellBase
    {
        /// <summary>
        /// Only selected cells in a PrilatixGridBase are handled; the selected column is recorded
        /// before anything else.
        /// </summary>
        protected override async void OnBeginEdit(CellEventArgs e)
        {
            if (!e.IsSelected)
                return; 

            var grid = e.Grid;
            if (!(grid is PrilatixGridBase prilatixGrid))
                return;

            prilatixGrid.SelectedColumn = e.Column;

            // Selection changed
            var item = e.Object() as Eto.Forms.IListItem;
            // CustomOnSelectionChanged fires only when the row key differs from LastSelectedKey,
            // so moving between columns of one row does not fire it; it is only called on a
            // PrilatixGrid.
            if (item != null && prilatixGrid.LastSelectedKey != item.Key)
            {
                (e.Grid as PrilatixGrid)?.CustomOnSelectionChanged();
                prilatixGrid.LastSelectedKey = item.Key;
            }

            // Filter menu
            var root = GetControl(e);
            if (root is CellFilterView filter)
            {
                // A filter cell without an edit-view factory cannot open an editor, so EditMode is
                // cleared and the same cell is begun again; otherwise the filter is enabled
                // exactly when the grid is in EditMode.
                if (filter.CreateEditView == null && prilatixGrid.EditMode)
                {
                    prilatixGrid.EditMode = false;
                    prilatixGrid.BeginEdit(e.Row, e.Column);
                }
                else
                {
                    filter.Enabled = prilatixGrid.EditMode;
                }
                return;
            }
            // Grid cell
            if (root is CellRootView root2)
            {
                // Outside EditMode a data cell stays disabled and only OnSelected runs.
                if (prilatixGrid.EditMode)
                {
                    e.Handled = true;
                    if (e.GridColumn is PrilatixGridColumn column)
                        if (column.ColumnConfig.EditField != null || column.ColumnConfig.EditCustomField != null)
                        {
                            // Every cell type except PrilatixTextCell turns off CommitOnNavigation
                            // for this edit.
                            if (!(this is PrilatixTextCell))
                                prilatixGrid.CommitOnNavigation = false;

                            // Loading is shown while the form cell is built off the UI thread;
                            // HideCellLoading clears it later.
                            root2.Loading = true;

                            FormCell cell = null;
                            // GetFormCell, and the GetManager call inside it, runs on the thread
                            // pool.
                            await Task.Run(() =>
                            {
                                cell = GetFormCell(e);
                            });
                            var controller = GetManager(e);

                            // Without a ReadOnly delegate the cell is editable when the manager is
                            // not read-only; with one, the delegate gets the manager's flag and
                            // its result is inverted, e.g. manager read-only true and delegate
                            // returning false gives editable true. A null cell counts as editable
                            // here but still fails the next check.
                            var isEditable = cell != null ? (cell.ReadOnly == null ? !controller.ReadOnly : !cell.ReadOnly(controller.ReadOnly)) : true;
                            if (cell != null && cell.IsEnabled && isEditable)
                            {
                                root2.Enabled = true;
                                OnEdit(e);
                            }
                            else
                            {
                                // Disabled or read-only cells leave EditMode and the same cell is
                                // begun again with EditMode off.
                                prilatixGrid.EditMode = false;
                                prilatixGrid.BeginEdit(e.Row, e.Column);
                            }
                            return;
                        }
                    // Columns with neither EditField nor EditCustomField cannot be edited and fall
                    // back the same way.
                    prilatixGrid.EditMode = false;
                    prilatixGrid.BeginEdit(e.Row, e.Column);
                }
                else
                {
                    root2.Enabled = false;
                    OnSelected(e);
                }
            }
        }

        /// <summary>
        /// Cancelling a filter cell discards its pending filter edits only while the filter is
        /// enabled, then disables it, leaves the header grid's EditMode and hides its context menu.
        /// </summary>
        protected override void OnCancelEdit(CellEventArgs e)
        {
            base.OnCancelEdit(e);
            if (GetControl(e) is CellFilterView filter)
            {
                if (e.Grid is HeaderGrid headerGrid)
                {
                    if (filter.EditView is PrilatixFilterView editView)
                    {
                        if (e.Grid is PrilatixGridBase grid && e.GridColumn is PrilatixGridColumn columm && filter.Enabled == true)
                        {
                            editView.Cancel();
                        }
                    }
                    filter.Enabled = false;
                    headerGrid.EditMode = false;
                    headerGrid.ContextMenuVisible = false;
                    return;
                }
            }
            if (GetControl(e) is CellRootView root)
            {
                // Data cells just become disabled; the value in the view is not written back.
                root.Enabled = false;
            }
        }

        protected override async void OnCommitEdit(CellEventArgs e)
        {
            // Set before any await: this method is async void, so the caller only sees changes
            // made before the first await returns control.
            e.Handled = true;

            // Quickfilter menu
            if (GetControl(e) is CellFilterView filter)
            {
                if (filter.EditView is PrilatixFilterView editView)
                {
                    if (e.Grid is HeaderGrid headerGrid)
                        if (e.GridColumn is PrilatixGridColumn column && filter.Enabled == true)
                        {
                            // The filter view is saved first, then the column config is
                            // serialized; Item1 becomes the QuickFilter text and Item2 the
                            // QuickFilterExtraJoin stored with it.
                            editView.Save();

                            //Get new value
                            var result = column.ColumnConfig.SerializeQuickFilter();


                            //Set new value and update
                            if (column.ColumnConfig.QuickFilter == null)
                                column.ColumnConfig.QuickFilter = "";

                            // QuickFilter was turned from null into "" just above, so an unset
                            // filter and an empty serialized result compare equal; only a real
                            // change is logged, stored and refreshes the header grid's data.
                            if(result.Item1 != column.ColumnConfig.QuickFilter)
                            {
                                LogHistory.Add("QuickFilterChanged: " + column.ColumnConfig.QuickFilter + " \n->\n " + result.Item1);

                                column.ColumnConfig.QuickFilter = result.Item1;
                                column.ColumnConfig.QuickFilterExtraJoin = result.Item2;
                                headerGrid.RefreshDataSet();
                            }
                        }
                }
                // Whether or not anything changed, the filter closes and the header's context menu
                // is hidden.
                filter.Enabled = false;
                if (e.Grid is HeaderGrid header)
                {
                    header.ContextMenuVisible = false;
                }
            }
            // Grid
            else if (GetControl(e) is CellRootView root)
            {
                // The subclass save is awaited before the view is disabled, and its bool result is
                // not used; the logged flag is read before Enabled is set to false.
                await OnCommit(e);
                LogHistory.AddCellRootView("OnCommitEdit EditMode " + (!root.Enabled).ToString(), root);
                root.Enabled = false;

            }
        }

        protected override Control OnCreateCell(CellEventArgs args)
        {
            if (args.Grid is HeaderGrid headerGrid)
            {
                // Rows whose item key is "false" get a fresh zero-height view that is neither
                // cached nor bound.
                if(CellEventArgsExtenstion.Object(args)  is IListItem item && item.Key == "false")
                {
                    return new CellFilterView()
                    {
                        Height = 0
                    };
                }

                var filter = GetCachedControl(args) as CellFilterView;
                if (filter == null)
                {
                    filter = new CellFilterView();
                    filter.Bind(c => c.GridSelectedRow, (HeaderGrid)args.Grid, m => m.SelectedRow, DualBindingMode.TwoWay);
                    filter.Bind(c => c.GridSelectedColumn, (HeaderGrid)args.Grid, m => m.SelectedColumn, DualBindingMode.TwoWay);
                    CacheControl(args, filter);
                }

                // A reused filter view drops its unsaved filter edits whenever the cell is created
                // again.
                if (filter.EditView is PrilatixFilterView editView)
                {
                    editView.Cancel();
                }
                // Grid, Row and Column are reassigned on each call because a cached view may be
                // handed out again.
                filter.Grid = (PrilatixGridBase)args.Grid;
                filter.Row = args.Row;
                filter.Column = args.Column;
                return filter;
            }
            if (args.Grid is PrilatixGrid prilatixGrid)
            {
                var root = GetCachedControl(args) as CellRootView;
                if (root == null)
                {
                    root = new CellRootView(prilatixGrid.CustomRowHeight)
                    {
                        Enabled = false
                    };
                    // Column, bulk-edit and selection bindings are made once, when the view is
                    // first cached.
                    root.Bind(c => c.PrilatixColumn, (PrilatixGridColumn)args.GridColumn, m => m.ColumnConfig, DualBindingMode.TwoWay);
                   
                    root.Bind(c => c.BulkEdit, (PrilatixGrid)args.Grid, m => m.BulkEdit, DualBindingMode.TwoWay);
                    root.Bind(c => c.GridSelectedRow, (PrilatixGrid)args.Grid, m => m.SelectedRow, DualBindingMode.OneWay);
                    root.Bind(c => c.GridSelectedColumn, (PrilatixGrid)args.Grid, m => m.SelectedColumn, DualBindingMode.OneWay);
                    root.Bind(c => c.GridFocus, (PrilatixGrid)args.Grid, m => m.GridFocus, DualBindingMode.OneWay);
                    CacheControl(args, root);
                }
                else
                {
                    // Reused views drop the per-row bindings of the row they showed before.
                    root.UnbindTempBindings();
                }
                root.Grid = (PrilatixGridBase)args.Grid;   
                root.Row = args.Row;
                root.Column = args.Column;
                var objectReference = args.Item as v2.Models.ObjectReference;
                if(objectReference != null)
                {
                    root.TempBindings.Add(root.Bind(c => c.Value, objectReference, m => m.Value));
                    // RefreshKey follows ObjectReference.RefreshManager, which GetManager sets to
                    // the manager key once the background BulkInit finishes.
                    root.TempBindings.Add(root.Bind(c => c.RefreshKey, objectReference, m => m.RefreshManager));
                }
                return root;
            }
            // Grids of any other type get no cell view.
            return null;
        }

        protected override string OnGetIdentifier(CellEventArgs args)
        {
            return args.Row + "_" + args.Column;
        }

        protected abstract Task<bool> OnCommit(CellEventArgs e);

        protected abstract void OnEdit(CellEventArgs e);

        protected abstract void OnSelected(CellEventArgs e);

        protected virtual void CellTextChanged(CellEventArgs e, string str)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // Each cached control not yet disposed is disposed; an exception from one is swallowed
            // so the rest are still disposed, and the cache is emptied afterwards.
            foreach (var cached in ControlCache)
            {
                if (cached.Value != null && !cached.Value.IsDisposed)
                {
                    try
                    {
                        cached.Value?.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            ControlCache?.Clear();
            base.Dispose(disposing);
        }

        protected void RefreshRow(CellEventArgs e)
        {
            // Items that are not an ObjectReference are left as they are.
            if(e.Item is v2.Models.ObjectReference reference)
            {
                reference.Refresh();
            }
        }

        /// <summary>
        /// Needs a PrilatixGrid, a CellRootView, a PrilatixGridColumn, a list item and a form cell;
        /// if any is missing, nothing is saved and false is returned. Otherwise it returns true
        /// after the save, whether or not the value changed.
        /// </summary>
        protected async Task<bool> SaveValue(CellEventArgs e, object value)
        {
            if (e.Grid is PrilatixGrid prilatixGrid)
                if (GetControl(e) is CellRootView box)
                    if (e.GridColumn is PrilatixGridColumn column)
                    {

                        var item = e.Object() as Eto.Forms.IListItem;
                        if (item != null)
                        {
                            var cell = GetFormCell(e);
                            if(cell != null) 
                            {
                                await cell.SaveValue(value);

                                // After the form cell saves, its view's Data is set to the same
                                // value and the view is then asked whether it changed.
                                if (cell.View != null)
                                {
                                    cell.View.Data = value;
                                    if (cell.View is v2.Views.FormField.FieldBase fieldBase)
                                    {
                                        if (fieldBase.CheckValueChanged())
                                        {
                                            fieldBase.HasChanged = true;

                                            // Only a ListingViewModel whose columns config has
                                            // auto-save turned on in KeyValueDb saves the row
                                            // locally; that save runs on the thread pool and is
                                            // not awaited, so SaveValue can return before it
                                            // finishes.
                                            var result = prilatixGrid.DataContext;
                                            if (result is RenlaVio.v2.ViewModels.Listing.ListingViewModel listingViewModel)
                                            {
                                                var viewConfigId = listingViewModel.ColumnsConfigId;
                                                if(KeyValueDb.AutoSaveToDb((int)viewConfigId))
                                                {
                                                _ = Task.Run(() =>
                                                    {
                                                        listingViewModel.SaveLocal(item, true, false);
                                                    });
                                                }
                                            }
                                        }
                                    }
                                }
                                // The row's ObjectReference is refreshed after every successful
                                // save, changed or not.
                                if (e.Item is v2.Models.ObjectReference reference)
                                {
                                    reference.Refresh();
                                }
                                return true;
                            }
                           
                        }
                    }
            return false;
        }

        #region class

        /// <summary>
        /// Cell view built with 0 where data cells pass the grid's CustomRowHeight.
        /// </summary>
        public class EmptyCell : CellRootView
        {
            public EmptyCell() : base(0)
            {
            }
        }

        #endregion

    }
}
