/*
 * Grid cell that shows per-row sync controls. Its save, resync, delete and multi-save actions are
 * routed to the listing view model. In the header grid, a single filter context view held by the
 * cell is reused across header rows and bound to the view model's quick filter. Selecting the cell
 * records the column on the grid and raises the grid's custom selection change only when the row
 * key changes. A pending EditMode is turned into a real BeginEdit for this cell, and cancel and
 * commit clear EditMode after the base has run. Data-row views are cached, with their IsLoading
 * and Value bindings rebuilt on every call.
 */
using System;

using Eto.Drawing;
using Eto.Forms;

using RenlaVio.v2.IStyle;
using RenlaVio.v2.ViewModels.Listing;
using Prilatix;

using ValroRo;
using RenlaVio.Cells.Grid.Views;
using RenlaVio.v2.Models;

namespace RenlaVio.Cells.Grid
{
    public class PrilatixSyncCell : CdeskCacheCell
    {
        /// <summary>
        /// A filter view held by this cell instance. It is created on the first header request and
        /// on later requests is detached from its grid before being returned again.
        /// </summary>
        private CellFilterContextView filterRow;

        protected override void OnBeginEdit(CellEventArgs e)
        {
            if (e.IsSelected)
            {
                var cdeskGrid = e.Grid as PrilatixGridBase;
                if (cdeskGrid != null)
                {
                    (e.Grid as PrilatixGridBase).SelectedColumn = e.Column;
                    if(e.Object() is IListItem item)
                    {
                        // CustomOnSelectionChanged runs only when the row key differs from the
                        // last one, and only on a PrilatixGrid. Selecting another column in the
                        // same row keeps the key and skips it. LastSelectedKey is updated even
                        // when the grid is not a PrilatixGrid.
                        if(cdeskGrid.LastSelectedKey != item.Key)
                        {
                            (e.Grid as PrilatixGrid)?.CustomOnSelectionChanged();
                            cdeskGrid.LastSelectedKey = item.Key;
                        }
                    }
                    
                }
            }

            var gridTwo = e.Grid as PrilatixGridBase;
            // Whether or not the cell is selected, a grid in EditMode has the flag cleared and
            // then starts an edit at this row and column. If BeginEdit leads back here, EditMode
            // is already false and no second edit is started.
            if(gridTwo != null && gridTwo.EditMode)
            {
                gridTwo.EditMode = false;
                gridTwo.BeginEdit(e.Row, e.Column);
            }
        }

        protected override void OnCancelEdit(CellEventArgs e)
        {
            // EditMode is cleared only after the base cancel has run.
            base.OnCancelEdit(e);
            var cdeskGrid = e.Grid as PrilatixGridBase;
            if (cdeskGrid != null)
            {
                cdeskGrid.EditMode = false;
            }
        }

        protected override void OnCommitEdit(CellEventArgs e)
        {
            base.OnCommitEdit(e);
            var cdeskGrid = e.Grid as PrilatixGridBase;
            if (cdeskGrid != null)
            {
                cdeskGrid.EditMode = false;
            }
        }

        protected override Control OnCreateCell(CellEventArgs args)
        {
            if (args.Grid is HeaderGrid)
            {
                // Rows keyed "false" get a fresh zero-height view rather than the shared
                // filterRow.
                if (args.Object() is IListItem item && item.Key == "false")
                {
                    return new CellFilterContextView { Height = 0 };
                }

                if (filterRow == null)
                {
                    filterRow = new CellFilterContextView();
                    
                    // The grid and the quick filter binding are set only when the header grid's
                    // DataContext is a ListingViewModel. Otherwise filterRow is returned without a
                    // Grid.
                    if (args.Grid is HeaderGrid g)
                    {
                        if(g.DataContext is ListingViewModel listVM)
                        {
                            filterRow.Grid = g;
                            filterRow.Bind(c => c.QuickFilter, listVM, m => m.QuickFilter, DualBindingMode.OneWay);
                        }
                    }
                    
                }
                else
                {
                    // On later calls the existing filterRow is detached from its grid and returned
                    // again.
                    filterRow.DetachFromGrid();
                }
                
                return filterRow;
            }

            CellSyncView c = null;
            // Reuse a cached sync view when there is one. Its column and selection bindings are
            // made only when it is first created.
            c = (GetCachedControl(args) as CellSyncView);
            if (c == null)
            {
                c = new CellSyncView();
                c.Bind(p => p.PrilatixColumn, args.GridColumn as PrilatixGridColumn, p => p.ColumnConfig, DualBindingMode.OneWay);
                c.Bind(p => p.GridSelectedRow, args.Grid as PrilatixGrid, p => p.SelectedRow, DualBindingMode.TwoWay);
                c.Bind(p => p.GridSelectedColumn, args.Grid as PrilatixGrid, p => p.SelectedColumn, DualBindingMode.TwoWay);

                // The actions are wired only for a PrilatixGrid whose DataContext is a
                // ListingViewModel; otherwise they are left unset. The lambdas capture that view
                // model at creation time, so a cached view keeps using it after the DataContext
                // changes.
                if (args.Grid is PrilatixGrid grid)
                {
                    var vm = grid.DataContext;
                    
                    if (vm is ListingViewModel listingVM)
                    {
                        c.Save = async obj =>
                        {
                            // Save is called with false as its second argument.
                            await listingVM.Save(obj, false);
                        };
                        c.Refresh = async obj =>
                        {
                            await listingVM.ReSyncItem(obj);
                        };
                        c.Delete = async obj =>
                        {
                            await listingVM.DeleteItem(obj);
                        };
                        c.MultiSave = async () =>
                        {
                            await listingVM.MultiSave();
                        };

                        c.CanMultiSave = () =>
                        {
                            return listingVM.CanMultiSave();
                        };
                    }
                }
                // The view is cached only after its bindings and actions are in place, so a reused
                // view arrives already wired.
                CacheControl(args, c);
            }
            else
            {
                // For a reused view, the previous row's temporary bindings are released before the
                // new row's bindings are added.
                c.UnbindTempBindings();
            }

            var objectRef = args.Item as ObjectReference;

            // IsLoading is bound two-way, so loading state set by the view also reaches the row's
            // ObjectReference. Value is bound one way, from the row to the view.
            c.TempBindings.Add(
                c.Bind(p => p.IsLoading, 
                    objectRef, 
                    p => p.IsLoading, 
                    DualBindingMode.TwoWay
                )
            );
            c.TempBindings.Add(
                c.Bind(p => p.Value, 
                    objectRef, 
                    p => p.Value,
                    DualBindingMode.OneWay
                )
            );

            // Row, Column and grid are assigned on every call, so a reused view always reflects
            // its current position.
            c.Row = args.Row;
            c.Column = args.Column;
            c.PrilatixGrid = args.Grid as PrilatixGrid;
            return c;
        }


        protected override string OnGetIdentifier(CellEventArgs args)
        {
            // The identifier joins row and column with an underscore; for example, row 0, column 2
            // gives "0_2".
            return args.Row.ToString() + "_" + args.Column.ToString();
        }
    }
}
