/*
 * Grid cell for HTML content that is edited in an HTML editor reached through the application's
 * Main object rather than inside the cell. OnEdit opens that editor for the row's id, and OnCommit
 * saves the editor's current content through SaveValue. In a header grid the cell becomes a filter
 * input backed by a text area whose data type follows the column's filter settings.
 */
using Prilatix;

using Eto.Drawing;
using Eto.Forms;

using System;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

using RenlaVio.Cells.Grid;

namespace RenlaVio.Cells.Grid
{
    public class PrilatixHtmlCell : PrilatixGridCell
    {
        protected override async Task<bool> OnCommit(CellEventArgs e)
        {
            var grid = e.Grid as PrilatixGridBase;

            if (grid != null && grid.EditMode)
            {
                var c = GetControl(e) as CellRootView;
                if (c != null && e.GridColumn is PrilatixGridColumn && c.Enabled)
                {
                    // EditMode is cleared before the await. A second commit arriving while the
                    // save runs therefore fails the EditMode check and returns false instead of
                    // saving again.
                    grid.EditMode = false;
                    // The null-conditional chain hands null to SaveValue when there is no
                    // application instance or no Main object.
                    return await SaveValue(e, PrilatixApplication.PrilatixInstance?.Main?.GetHtmlEditorContent());
                }
            }
            
            // Returns false when nothing was saved: the grid is not in edit mode, the cell is
            // disabled or the column is not a PrilatixGridColumn.
            return false;
        }

        protected override Control OnCreateCell(CellEventArgs args)
        {
            // the headerGrid is the Grid showing the header of the table. Here we are extracting the GridCell from the cloumn string and use the techniques of this control.
            // we are basically rebuilding the header
            var c = (CellRootView) base.OnCreateCell(args);
            if (args.Grid is HeaderGrid)
            {
                var gridColumn2 = args.GridColumn as PrilatixGridColumn;
                // Columns marked DisabledInFilter keep the plain cell from the base, with no
                // filter editor and no disabling.
                if (gridColumn2 != null && !gridColumn2.ColumnConfig.DisabledInFilter)
                {
                    // Two factories are nested here. CreateEditView builds the PrilatixFilterView,
                    // and the filter view is given a second factory that produces the inner text
                    // area.
                    c.CreateEditView = (() => new PrilatixFilterView(gridColumn2, () =>
                    {
                        var detailView = new PrilatixTextCell.GridTextArea();

                        var gridColumn = args.GridColumn as PrilatixGridColumn;

                        if (gridColumn != null)
                        {
                            // A Number filter on a column whose base data type is None is typed as
                            // Int, so such a column still gets integer input. Every other case
                            // copies the column's base data type, including None for non-number
                            // filters.
                            if (gridColumn.ColumnConfig.FilterType == FilterType.Number && gridColumn.ColumnConfig.BasePropertyDataType == CustomProperty.PropertyDataType.None)
                            {
                                detailView.PropertyDataType = CustomProperty.PropertyDataType.Int;
                            }
                            else
                            {
                                detailView.PropertyDataType = gridColumn.ColumnConfig.BasePropertyDataType;
                            }
                        }
                        
                        detailView.EnabledTextColor = new Color?(Colors.Black);
                        detailView.DisabledTextColor = new Color?(Colors.White);
                        detailView.TextColor = Colors.Black;
                        detailView.Font = PrilatixApplication.IsV2 ? FormHelper.PoppinsRegular : FormHelper.SansProRegular;
                        detailView.Style = "gridFilter";
                        return detailView;
                    }));
                    // Header filter cells start disabled.
                    c.Enabled = false;
                }
            }

            return c;
        }

        protected override async void OnEdit(CellEventArgs e)
        {
            var c = GetControl(e);
            var rootView = c as CellRootView;

            if (rootView != null && e.GridColumn is PrilatixGridColumn gridColumn && e.Grid is PrilatixGridBase cdeskGrid)
            {
                // no viewitem in gridbindable => do not create edit View
                var formCell = await GetFormCellForEditing(e);
                // When no form cell is found for the row there is nothing to edit. BufferedText is
                // reset to empty and no editor is shown.
                if (formCell == null)
                {
                    cdeskGrid.BufferedText = "";
                    return;
                }

                // The column config resolves the id of the row object. It is passed as a string,
                // or as null when GetId returns null, together with the root view and the event
                // args.
                PrilatixApplication.PrilatixInstance?.Main?.ShowHtmlEditor(rootView, gridColumn.ColumnConfig.GetId(e.Object())?.ToString(), e);
            }
        }

        protected override void OnSelected(CellEventArgs e)
        {
        }
    }
}
