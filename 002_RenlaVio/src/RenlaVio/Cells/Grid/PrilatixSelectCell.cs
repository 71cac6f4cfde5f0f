/*
 * Grid cell whose editor is an item select. In the header grid it becomes a filter input listing
 * the column's DataSet. In a PrilatixGrid data cell the editor factory makes a plain
 * ApiSelectItem2, and OnEdit fills it from the row's form cell (items, current data, multi-select
 * flag) and seeds its text from the grid's BufferedText. OnCommit calls Handle on the editor and
 * then saves its Value through SaveValue.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

using Eto.Drawing;
using Eto.Forms;

using Prilatix;
using ValroRo;

using Polly;

namespace RenlaVio.Cells.Grid
{
    public class PrilatixSelectCell : PrilatixGridCell
    {
        protected override async Task<bool> OnCommit(CellEventArgs e)
        {
            if (e.Grid is PrilatixGridBase)
            {
                var c = GetControl(e) as CellRootView;
                if (c != null)
                {
                    var editView = c.EditView as ApiSelectItem2;
                    // Saving needs an ApiSelectItem2 edit view, a PrilatixGridColumn and an
                    // enabled cell. Any other combination, or a grid that is not a
                    // PrilatixGridBase, returns false.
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
                    // The filter factory wraps an inner factory. The item select is built only
                    // when the filter view needs it, and its items are taken from the column's
                    // DataSet at that moment.
                    c.CreateEditView = (() => new PrilatixFilterView(gridColumn2, () =>
                    {
                        var editView = new ApiSelectItem2
                        {
                            TextColor = Colors.Black,
                            AllowNullValue = true,
                            EnabledTextColor = new Color?(Colors.Black),
                            DisabledTextColor = new Color?(Colors.White),
                            Items = gridColumn2.ColumnConfig.DataSet
                        };
                        editView.Recreate();
                        editView.RequestFocus();
                        return editView;
                    }));
                    // Header filter cells start disabled.
                    c.Enabled = false;
                }
            }

            // Data cells in a PrilatixGrid get an item select as their editor. For a HeaderGrid this
            // check is false, so the filter editor set above is kept.
            if (args.Grid is PrilatixGrid)
            {
                // The data-cell editor starts empty. Its items, value and text are filled in later
                // by OnEdit.
                c.CreateEditView = (() => new ApiSelectItem2()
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
                var apiSelect = c.EditView as ApiSelectItem2;
                var gridColumn = e.GridColumn as PrilatixGridColumn;
                var cdeskGrid = e.Grid as PrilatixGridBase;
                if (apiSelect != null && gridColumn != null && cdeskGrid != null)
                {
                    // With no form cell for the row, the editor is left unfilled and BufferedText
                    // is not touched.
                    var formCell = await GetFormCellForEditing(e);
                    if (formCell == null)
                    {
                        return; // not loaded formCell => not visible form => dont create editView
                    }

                    // The editor allows multiple selection only when the form cell's view is a
                    // MultiFieldBase.
                    apiSelect.Multiple = formCell.View is v2.Views.FormField.MultiFieldBase;
                    // DataSet is cast to List<InovaObject>. A null DataSet gives null items, and a
                    // non-null DataSet of another type throws InvalidCastException at this line.
                    apiSelect.Items = (List<InovaObject>)formCell.View.DataSet;
                    apiSelect.Value = formCell.View.Data;
                    // Recreate runs after Multiple, Items and Value are set, so it sees the new
                    // row's data.
                    apiSelect.Recreate();
                    // Non-empty BufferedText becomes the starting text. For example, BufferedText
                    // "ab" opens the editor with "ab", while null or "" gives an empty text.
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

        protected override void OnSelected(CellEventArgs e)
        {
        }

        void ApiSelect_ItemAdded(object sender, EventArgs e)
        {
        }
    }
}
