/*
 * Grid cell that shows a navigation view in data rows and a filter input in the header grid. The
 * filter editor depends on the column: date columns get a date/time picker, and every other column
 * gets a query-backed select. Data-row views are cached and reused. Persistent bindings tie each
 * view to the column config and to the grid's bulk-edit, selection and focus state, while the
 * per-row Value binding lives in TempBindings and is rebuilt on every call. Begin, cancel and
 * commit of an edit reach the base mainly for filter views, and OnCommit saves only from a query
 * select editor.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

using Eto.Drawing;
using Eto.Forms;

using Prilatix;
using ValroRo;

using Polly;
using RenlaVio.Cells.Grid.Views;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Models;

namespace RenlaVio.Cells.Grid
{
    public class PrilatixNavigationCell : PrilatixGridCell
    {
        protected override void OnBeginEdit(CellEventArgs e)
        {
            // Filter views always start editing. Any other control starts only when the cell is
            // selected, the grid is a PrilatixGridBase and the control is a CellRootView.
            if (GetControl(e) is CellFilterView)
            {
                base.OnBeginEdit(e);
            }
            else
            {
                if (e.IsSelected && e.Grid is PrilatixGridBase && GetControl(e) is CellRootView)
                {
                    base.OnBeginEdit(e);
                }
            }
        }

        protected override void OnCancelEdit(CellEventArgs e)
        {
            // Only filter views forward cancel to the base; for navigation views cancel is
            // ignored.
            if (GetControl(e) is CellFilterView)
            {
                base.OnCancelEdit(e);
            }
            
        }

        protected override async Task<bool> OnCommit(CellEventArgs e)
        {
            if (e.Grid is PrilatixGridBase)
            {
                // Only header filter views can commit. A navigation view fails the cast, and the
                // method returns false.
                var c = GetControl(e) as CellFilterView;
                if (c != null)
                {
                    var editView = c.EditView as ApiSelectQuery2;
                    // The commit needs an ApiSelectQuery2 editor, a PrilatixGridColumn and an
                    // enabled cell. When the filter editor is a date picker, this check fails and
                    // nothing is saved here.
                    if (editView != null && e.GridColumn is PrilatixGridColumn && c.Enabled)
                    {
                        // Handle is called on the editor before its Value is read and saved.
                        editView.Handle();
                        return await SaveValue(e, editView.Value);
                    }
                }
            }
            return false;
        }

        protected override void OnCommitEdit(CellEventArgs e)
        {
            if (GetControl(e) is CellFilterView)
            {
                base.OnCommitEdit(e);
            }

        }

        protected override Control OnCreateCell(CellEventArgs args)
        {
            PrilatixGridColumn gridColumn2;
            CellRootView c = null;

            // the headerGrid is the Grid showing the header of the table. Here we are extracting the GridCell from the cloumn string and use the techniques of this control.
            // we are basically rebuilding the header
            if (args.Grid is HeaderGrid)
            {
                var gridColumn = args.GridColumn;
                gridColumn2 = gridColumn as PrilatixGridColumn;
                if (gridColumn2 != null)
                {
                    var item = args.Object() as IListItem;
                    // Header rows whose item key is the string "false" get an empty zero-height
                    // filter view with no edit factory, instead of a filter input.
                    if (item != null && item.Key == "false")
                    {
                        return new CellFilterView { Height = 0 };
                    }

                    c = (CellRootView)base.OnCreateCell(args);
                    if (!gridColumn2.ColumnConfig.DisabledInFilter)
                    {
                        c.CreateEditView = (() =>
                        {
                            // The column's DataType is read each time the factory runs, not when
                            // the cell is created.
                            if (gridColumn2.ColumnConfig.DataType == DataType.Date)
                            {
                                return new PrilatixFilterView(gridColumn2, () => //Filter for Date
                                {
                                    var detailView = new PrilatixDateCell.CellDateTimePicker
                                    {
                                        Mode = DateTimePickerMode.DateTime,
                                        BackgroundColor = Colors.Transparent,
                                        TextColor = Colors.Black,
                                        Value = DateTime.Now,
                                        DisabledTextColor = new Color?(Colors.White),
                                        EnabledTextColor = new Color?(Colors.Black)
                                    };

                                    detailView.Style2();

                                    // The picker mode follows the base property type. Any other
                                    // base type keeps the DateTime mode from the initializer.
                                    switch (gridColumn2.ColumnConfig.BasePropertyType)
                                    {
                                        case v2.Static.EBaseType.DATE:
                                            detailView.Mode = DateTimePickerMode.Date;
                                            break;
                                        case v2.Static.EBaseType.TIME:
                                            detailView.Mode = DateTimePickerMode.Time;
                                            break;
                                        case v2.Static.EBaseType.DATETIME:
                                            detailView.Mode = DateTimePickerMode.DateTime;
                                            break;
                                    }

                                    // Value starts as DateTime.Now in the initializer and is
                                    // cleared only after styling and mode selection, so the filter
                                    // opens with no date.
                                    detailView.Value = null;
                                    return detailView;
                                });
                            }

                            // return string filter query for db

                            return new PrilatixFilterView(gridColumn2, () =>
                            {
                                // Non-date columns get a query select whose parameters come from
                                // the column's DataQuery, with null allowed as a value.
                                var editView = new ApiSelectQuery2
                                {
                                    TextColor = Colors.Black,
                                    AllowNullValue = true,
                                    EnabledTextColor = new Color?(Colors.Black),
                                    DisabledTextColor = new Color?(Colors.White),
                                    DbParams = gridColumn2.ColumnConfig.DataQuery
                                };
                                // Recreate runs after DbParams has been assigned in the
                                // initializer, and focus is requested on the new editor
                                // afterwards.
                                editView.Recreate();
                                editView.RequestFocus();

                                return editView;
                            });
                        });
                        c.Enabled = false;
                    }

                    return c;
                }
            }

            // Header cells whose column is not a PrilatixGridColumn also fall through to here. If
            // args.Grid is not a PrilatixGrid, c stays null and null is returned.
            var grid = args.Grid as PrilatixGrid;
            if (grid != null)
            {
                // A cached view is reused when one exists for these args; otherwise a new view is
                // built, bound and cached.
                c = (GetCachedControl(args) as CellRootView);
                if (c == null)
                {
                    // The new view takes the grid's custom row height and starts disabled.
                    c = new Views.CellNavigationView(grid.CustomRowHeight) { Enabled = false };
                    // These bindings are made only once per cached view. Column config and bulk
                    // edit flow one way into the view, while selected row, selected column and
                    // focus are two-way, so changes made in the view reach the grid.
                    c.Bind(p => p.PrilatixColumn, args.GridColumn as PrilatixGridColumn, p => p.ColumnConfig, DualBindingMode.OneWay);
                    c.Bind(p => p.BulkEdit, args.Grid as PrilatixGrid, p => p.BulkEdit, DualBindingMode.OneWay);
                    c.Bind(p => p.GridSelectedRow, args.Grid as PrilatixGrid, p => p.SelectedRow, DualBindingMode.TwoWay);
                    c.Bind(p => p.GridSelectedColumn, args.Grid as PrilatixGrid, p => p.SelectedColumn, DualBindingMode.TwoWay);
                    c.Bind(p => p.GridFocus, args.Grid as PrilatixGrid, p => p.HasFocus, DualBindingMode.TwoWay);

                    CacheControl(args, c);
                }
                else
                {
                    // On reuse, UnbindTempBindings runs before the new row's Value binding is
                    // added. The persistent bindings above are kept, and only the row-specific
                    // binding is redone.
                    c.UnbindTempBindings();
                }

                // Value is bound one way from the row's ObjectReference, and the binding is stored
                // in TempBindings so the next reuse can release it.
                c.TempBindings.Add(c.Bind(p => p.Value, args.Item as ObjectReference, p => p.Value, DualBindingMode.OneWay));
                // Row and Column are assigned on every call, for new and reused views alike.
                c.Row = args.Row;
                c.Column = args.Column;
            }


            return c;
        }

        protected override void OnEdit(CellEventArgs e)
        {
        }

        protected override string OnGetIdentifier(CellEventArgs args)
        {
            // The identifier joins row and column with an underscore. For example, row 3, column 5
            // gives "3_5"; the separator keeps row 1, column 23 ("1_23") apart from row 12, column
            // 3 ("12_3").
            return args.Row.ToString() + "_" + args.Column.ToString();
        }

        protected override void OnSelected(CellEventArgs e)
        {
        }
    }
}
