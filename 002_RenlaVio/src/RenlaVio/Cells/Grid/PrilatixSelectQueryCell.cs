/*
 * Grid cell whose editor is a query-backed select. In the header grid it becomes a filter input: a
 * query select when the column has a DataQuery, otherwise a styled text area. In a PrilatixGrid
 * data cell the editor factory makes a plain ApiSelectQuery2. OnEdit loads its query parameters
 * from the row's form cell and its value from the column's id for the row object, then seeds the
 * text from the grid's BufferedText. OnCommit calls Handle on the editor and then saves its Value.
 */
using System;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

using Eto.Drawing;
using Eto.Forms;

using Prilatix;
using ValroRo;

using Polly;

namespace RenlaVio.Cells.Grid
{
    public class PrilatixSelectQueryCell : PrilatixGridCell
    {
        protected override async Task<bool> OnCommit(CellEventArgs e)
        {
            if (e.Grid is PrilatixGridBase)
            {
                var c = GetControl(e) as CellRootView;
                if (c != null)
                {
                    var editView = c.EditView as ApiSelectQuery2;
                    // Saving needs an ApiSelectQuery2 edit view, a PrilatixGridColumn and an
                    // enabled cell; otherwise the method returns false.
                    if (editView != null && e.GridColumn is PrilatixGridColumn && c.Enabled)
                    {
                        editView.Handle();
                        return await SaveValue(e, editView.Value);
                    }
                }
            }

            return false;
        }

        protected override Control OnCreateCell(CellEventArgs args)
        {
            PrilatixGridColumn gridColumn2;
            CellRootView c = (CellRootView)base.OnCreateCell(args);
            if (args.Grid is HeaderGrid)
            {
                var gridColumn = args.GridColumn;
                gridColumn2 = gridColumn as PrilatixGridColumn;
                
                if (gridColumn2 != null && !gridColumn2.ColumnConfig.DisabledInFilter)
                {
                    c.CreateEditView = (() => new PrilatixFilterView(gridColumn2, () =>
                    {
                        // The filter type is chosen each time the factory runs. A column with a
                        // DataQuery gets a query select using it as DbParams, and a column without
                        // one gets free-text input.
                        if (gridColumn2.ColumnConfig.DataQuery != null)
                        {
                            var editView = new ApiSelectQuery2
                            {
                                TextColor = Colors.Black,
                                AllowNullValue = true,
                                EnabledTextColor = new Color?(Colors.Black),
                                DisabledTextColor = new Color?(Colors.White),
                                DbParams = gridColumn2.ColumnConfig.DataQuery
                            };
                            editView.Recreate();
                            editView.RequestFocus();
                            return editView;
                        }

                        // The text-area fallback uses the "gridFilter" style and takes its font
                        // from IsV2, the same setup as the HTML cell's filter.
                        return new PrilatixTextCell.GridTextArea
                        {
                            EnabledTextColor = new Color?(Colors.Black),
                            DisabledTextColor = new Color?(Colors.White),
                            TextColor = Colors.Black,
                            Font = PrilatixApplication.IsV2 ? FormHelper.PoppinsRegular : FormHelper.SansProRegular,
                            Style = "gridFilter"
                        };

                    }));
                    // Header filter cells start disabled.
                    c.Enabled = false;
                }
            }
            // This replaces any factory set above, but only for PrilatixGrid data cells. A header
            // grid skips this block and keeps its filter factory.
            if (args.Grid is PrilatixGrid)
            {
                c.CreateEditView = (() => new ApiSelectQuery2()
                {
                    TextColor = Colors.White
                });
            }

            return c;
        }

        protected override async void OnEdit(CellEventArgs e)
        {
            var c = GetControl(e) as CellRootView;
            if (c != null)
            {
                var apiSelect = c.EditView as ApiSelectQuery2;
                if (apiSelect != null)
                {
                    var gridColumn = e.GridColumn as PrilatixGridColumn;
                    var cdeskGrid = e.Grid as PrilatixGridBase;
                    if (gridColumn != null && cdeskGrid != null)
                    {
                        // no viewitem in gridbindable => do not create edit View
                        var formCell = await GetFormCellForEditing(e);
                        // No form cell means the editor is left as it is, and BufferedText is not
                        // cleared.
                        if (formCell == null)
                        {
                            return;
                        }

                        // Multiple selection is enabled only when the form cell's view is a
                        // MultiFieldBase.
                        apiSelect.Multiple = formCell.View is v2.Views.FormField.MultiFieldBase;
                        // The form cell's DataSet is cast to string[] and used as the query
                        // parameters. A null DataSet passes through as null, and a DataSet of
                        // another type throws InvalidCastException.
                        apiSelect.DbParams = (string[]) formCell.View.DataSet;
                        // The value comes from the column config's id for the row object, not from
                        // the form cell's data as in the item select cell.
                        apiSelect.Value = gridColumn.ColumnConfig.GetId(e.Object());
                        apiSelect.Recreate();
                        // Non-empty BufferedText becomes the starting text; null or "" leaves the
                        // editor text empty.
                        if (cdeskGrid.BufferedText != null && cdeskGrid.BufferedText != "")
                        {
                            apiSelect.Text = cdeskGrid.BufferedText;
                        }
                        else
                        {
                            apiSelect.Text = "";
                        }
                        apiSelect.RequestFocus();
                        formCell = null;
                    }
                }
            }
        }

        protected override void OnSelected(CellEventArgs e)
        {
        }
    }
}
