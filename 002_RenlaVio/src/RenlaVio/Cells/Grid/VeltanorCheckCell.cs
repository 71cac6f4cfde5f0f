/*
 * Draws one check box per grid cell, showing whether the row's item is in the CmdbListingViewModel
 * selection, and writes each toggle back to that selection. In a HeaderGrid the box adds or
 * removes all items instead. Each box is cached under its row and column and wired once. Each
 * later request only refreshes its state.
 */
using Eto.Forms;
using RenlaVio.v2.ViewModels.Listing;

namespace RenlaVio.Cells.Grid
{
    /// <summary>
    /// Check box column of the CMDB listing that puts items into the warehouse document selection.
    /// In the header row it adds or removes every listed item.
    /// </summary>
    public class VeltanorCheckCell : CdeskCacheCell
    {
        protected override Control OnCreateCell(CellEventArgs args)
        {
            var checkBox = GetCachedControl(args) as CheckBox;
            if (checkBox == null)
            {
                checkBox = new CheckBox { Style = "center" };
                var grid = args.Grid;
                checkBox.CheckedChanged += (sender, e) =>
                {
                    // Tag true marks a refresh from code, so setting Checked below does not write
                    // back into the selection.
                    if (checkBox.Tag is bool updating && updating)
                        return;
                    // The model is read from the grid when the box is toggled, not when it is
                    // made; any other DataContext ignores the toggle.
                    if (!(grid.DataContext is CmdbListingViewModel model))
                        return;
                    if (grid is HeaderGrid)
                    {
                        if (checkBox.Checked == true)
                            model.VeltanorAddAll();
                        else
                            model.VeltanorRemoveAll();
                    }
                    else if (checkBox.Tag is IListItem item)
                    {
                        if (checkBox.Checked == true)
                            model.SetItemInVeltanorSelection(item);
                        else
                            model.UnsetItemInVeltanorSelection(item);
                    }
                };
                CacheControl(args, checkBox);
            }

            if (!(args.Grid is HeaderGrid))
            {
                var item = args.Object() as IListItem;
                var model = args.Grid.DataContext as CmdbListingViewModel;
                // Tag is true while Checked is set and becomes the row's item afterwards. The
                // handler therefore skips this assignment but acts on the current item for later
                // clicks.
                checkBox.Tag = true;
                checkBox.Checked = model != null && model.IsItemInVeltanorSelection(item);
                checkBox.Tag = item;
            }
            return checkBox;
        }

        protected override string OnGetIdentifier(CellEventArgs args)
        {
            // Row 2 and column 0 give "2_0", so each grid position keeps one cached box.
            return args.Row + "_" + args.Column;
        }
    }
}
