/*
 * Helpers that cells use to reach a row's editing objects. GetManager keeps one manager per row
 * (and edit-field prefix) in the grid's Controllers, creating it on first use and initializing it
 * in the background. GetFormCell builds the column's form cell from that manager, TryGetFormCell
 * does the same only when the manager already exists, and GetFormCellForEditing also shows the
 * loading state and waits until the form cell is initialized.
 */
using Prilatix;
using Eto.Forms;
using System;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Cells.Grid
{
    public abstract class PrilatixGridCellBase : CdeskCacheCell
        {
           
            #region //Edit. Commit etc.. para
            /// <summary>
            /// EditCustomField wins over EditField, and the custom factory also receives the
            /// column's PropertyId and BasePropertyId; null when neither is set or the grid or
            /// column type does not match.
            /// </summary>
            protected FormCell GetFormCell(CellEventArgs e)
            {
                if (e.Grid is PrilatixGrid prilatix)
                    if (e.GridColumn is PrilatixGridColumn column)
                    {
                        if(column.ColumnConfig.EditCustomField != null)
                        {
                            return column.ColumnConfig.EditCustomField(GetManager(e), column.ColumnConfig.PropertyId, column.ColumnConfig.BasePropertyId);
                        }else
                            if(column.ColumnConfig.EditField != null)
                        {
                            return column.ColumnConfig.EditField(GetManager(e));
                        }
                    }
                return null;
            }
            protected async Task<FormCell> GetFormCellForEditing(CellEventArgs e)
            {
                if (GetControl(e) is CellRootView rootView)
                    if (e.Grid is PrilatixGridBase grid)
                        if (e.GridColumn is PrilatixGridColumn column)
                        {
                            var cell = GetFormCell(e);
                            if (cell == null)
                                return null;
                            if (!cell.Inited)
                            {
                                rootView.Loading = true;
                                // Inside this block the cell is not yet inited, so BulkInit runs
                                // on the thread pool when the column has a custom edit field or
                                // this is a text or date cell; other cells go straight to waiting.
                                if (!cell.Inited && column.ColumnConfig.EditCustomField != null || (this is PrilatixTextCell) || (this is PrilatixDateCell))
                                {
                                    await Task.Run(() => cell.View.BulkInit());
                                }
                            }
                            // Polls Inited every 10 ms on a pool thread and keeps waiting as long
                            // as it stays false; the loading state is hidden only afterwards.
                            await Task.Run(() =>
                            {
                                while (!cell.Inited)
                                {
                                    System.Threading.Thread.Sleep(10);
                                }
                            });
                            HideCellLoading(rootView);
                            return cell;
                        }
                return null;
            }
            protected ObjectBaseManager GetManager(CellEventArgs e)
            {
                var grid = e.Grid;
                if (grid is PrilatixGrid prilatixGrid)
                    if (e.GridColumn is PrilatixGridColumn column)
                    {
                        if (e.Object() is IListItem item)
                        {
                            // Managers are keyed by row key, prefixed when the column has an
                            // EditFieldPrefix: prefix "addr" and key "17" give "addr_17", so one
                            // row can hold separate managers for different prefixes.
                            var key = string.IsNullOrEmpty(column.ColumnConfig.EditFieldPrefix) ? item.Key : column.ColumnConfig.EditFieldPrefix + "_" + item.Key;

                            // On first use the manager is created from the row object and stored
                            // before BulkInit starts on the thread pool, so it is returned at once
                            // and may not yet be initialized; RefreshManager is set to the key
                            // only after BulkInit returns.
                            if (!prilatixGrid.Controllers.ContainsKey(key))
                            { 
                                prilatixGrid.Controllers.Add(key, prilatixGrid.ColumnsConfig.CreateManagerAction(e.Object(), column.ColumnConfig.EditFieldPrefix));


                                _ = Task.Run(() =>
                                {
                                    prilatixGrid.Controllers[key].BulkInit();
                                    if(e.Item is v2.Models.ObjectReference reference)
                                        reference.RefreshManager = key;
                                });
                            }
                            return prilatixGrid.Controllers[key];
                        }
                    }
                return null;
            }
            /// <summary>
            /// Writes Loading only when it is true, so an already hidden indicator is not set
            /// again.
            /// </summary>
            protected void HideCellLoading(CellRootView rootView)
            {
                if (rootView.Loading == true)
                {
                    rootView.Loading = false;
                }
            }

            /// <summary>
            /// Like GetFormCell, but it never creates a manager: it returns null until GetManager
            /// has stored one for this row and prefix.
            /// </summary>
            protected FormCell TryGetFormCell(CellEventArgs e)
            {
                if (e.Grid is PrilatixGrid prilatix)
                    if (e.GridColumn is PrilatixGridColumn column)
                        if (e.Object() is IListItem item)
                        {
                            var key = string.IsNullOrEmpty(column.ColumnConfig.EditFieldPrefix) ? item.Key : column.ColumnConfig.EditFieldPrefix + "_" + item.Key;

                            if (prilatix.Controllers.ContainsKey(key))
                            {
                                if (column.ColumnConfig.EditCustomField != null)
                                {
                                    return column.ColumnConfig.EditCustomField(prilatix.Controllers[key], column.ColumnConfig.PropertyId, column.ColumnConfig.BasePropertyId);
                                }
                                else
                                if (column.ColumnConfig.EditField != null)
                                {
                                    return column.ColumnConfig.EditField(prilatix.Controllers[key]);
                                }
                            }

                        }
                return null;
            }
        #endregion

 

    }
}
