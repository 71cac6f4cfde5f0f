/*
 * Cell for file columns that builds its own views instead of the base ones and does no editing:
 * commit saves nothing and the edit and selection handlers are empty. Header cells reuse a cached
 * CellFilterView; data cells reuse a cached CellFileView per row and column, rebinding its Value
 * to the current row's ObjectReference each time the cell is created.
 */
using RenlaVio.Cells.Grid.Views;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Threading.Tasks;

namespace RenlaVio.Cells.Grid
{
    public class PrilatixFileCell : PrilatixGridCell
    {
        /// <summary>
        /// Always reports that nothing was saved, so OnCommitEdit only disables the view.
        /// </summary>
        protected override async Task<bool> OnCommit(CellEventArgs e)
        {
            return false;
        }

        protected override Control OnCreateCell(CellEventArgs args)
        {
            CellRootView root = null;
            if (args.Grid is HeaderGrid)
            {
                if (args.GridColumn is PrilatixGridColumn column)
                {
                    // Items keyed "false" get a fresh, uncached zero-height filter view.
                    if(CellEventArgsExtenstion.Object(args) is IListItem item && item.Key == "false")
                    {
                        return new CellFilterView()
                        {
                            Height = 0
                        };
                    }
                    // Controls are cached under OnGetIdentifier's row_column key, so a header cell
                    // created again at the same position reuses its view and bindings.
                    root = GetCachedControl(args) as CellRootView;
                    if (root == null)
                    {
                        root = new CellFilterView();
                        root.Bind(c => c.GridSelectedRow, (HeaderGrid)args.Grid, m => m.SelectedRow, DualBindingMode.TwoWay);
                        root.Bind(c => c.GridSelectedColumn, (HeaderGrid)args.Grid, m => m.SelectedColumn, DualBindingMode.TwoWay);
                        CacheControl(args, root);
                    }
                    if (column.ColumnConfig.DisabledInFilter == false)
                    {
                        root.Enabled = false;
                    }
                    root.Row = args.Row;
                    root.Column = args.Column;
                    return root;
                }
            }
            if (args.Grid is PrilatixGrid prilatixGrid)
            {
                root = GetCachedControl(args) as CellRootView;
                if (root == null)
                {
                    root = new RenlaVio.Cells.Grid.Views.CellFileView(prilatixGrid.CustomRowHeight)
                    {
                        Enabled = false
                    };
                    // These bindings are made once per cached view; only the Value binding below
                    // is per row.
                    root.Bind(c => c.PrilatixColumn, (PrilatixGridColumn)args.GridColumn, m => m.ColumnConfig, DualBindingMode.TwoWay);
                    root.Bind(c => c.BulkEdit, (PrilatixGrid)args.Grid, m => m.BulkEdit, DualBindingMode.TwoWay);
                    root.Bind(c => c.GridSelectedRow, (PrilatixGrid)args.Grid, m => m.SelectedRow, DualBindingMode.OneWay);
                    root.Bind(c => c.GridSelectedColumn, (PrilatixGrid)args.Grid, m => m.SelectedColumn, DualBindingMode.OneWay);
                    root.Bind(c => c.GridFocus, (PrilatixGrid)args.Grid, m => m.HasFocus, DualBindingMode.OneWay);
                    CacheControl(args, root);
                }
                else
                {
                    // A reused view first drops the Value binding to the row it showed before, so
                    // it does not follow two rows at once.
                    root.UnbindTempBindings();
                }
                root.TempBindings.Add(root.Bind(c => c.Value, args.Item as v2.Models.ObjectReference, m => m.Value));
                root.Row = args.Row;
                root.Column = args.Column;
                // Unlike the base data cell, which creates its view disabled, file views are
                // enabled on every creation.
                root.Enabled = true;
            }
            return root;
        }

        protected override void OnEdit(CellEventArgs e)
        {
        }

        protected override string OnGetIdentifier(CellEventArgs args)
        {
            // Cache key: row 12, column 3 gives "12_3"; the separator keeps it apart from row 1,
            // column 23 ("1_23").
            return args.Row + "_" + args.Column;
        }

        protected override void OnSelected(CellEventArgs e)
        {
        }

    }
}
