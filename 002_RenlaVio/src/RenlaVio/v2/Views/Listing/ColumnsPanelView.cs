/*
 * Lets the user show, hide and reorder the columns of a listing. The ColumnsConfig setter builds a
 * working list that is also the grid's data, and the tick cells write Enabled straight into those
 * column objects. The arrow buttons reorder the working list, and SaveConfig writes the list
 * positions back into Order, saves them through the ListingViewModel in DataContext and asks for
 * the columns to be rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.v2.Models;
using RenlaVio.v2.ViewModels.Listing;

namespace RenlaVio.v2.Views.Listing
{
    /// <summary>
    /// Panel for editing the columns of a listing: a tick shows or hides a column, the arrows move
    /// the selected column up or down. SaveConfig applies the result to the listing.
    /// </summary>
    public class ColumnsPanelView : GroupBox
    {
        private readonly GridView grid;
        private readonly ImageView downBtn;
        private readonly ImageView upBtn;
        private ColumnsConfig _columnsConfig;
        /// <summary>
        /// Starts empty, so Move and SaveConfig work before any config is set.
        /// </summary>
        private List<PrilatixColumn> columns = new List<PrilatixColumn>();

        public ColumnsPanelView()
        {
            Style = "ColumnsPanelView";

            grid = new GridView
            {
                ShowHeader = false,
                AllowMultipleSelection = false,
                Columns =
                {
                    new GridColumn
                    {
                        // A cleared tick state arrives as null and is stored as false.
                        DataCell = new CheckBoxCell { Binding = Binding.Delegate<PrilatixColumn, bool?>(c => c.Enabled, (c, value) => c.Enabled = value ?? false) },
                        Editable = true,
                        Width = 30
                    },
                    new GridColumn
                    {
                        DataCell = new TextBoxCell { Binding = Binding.Delegate<PrilatixColumn, string>(c => c.Text) },
                        Expand = true
                    }
                }
            };
            upBtn = new ImageView { Image = ResourcesManager.GetImage("ico-arrow-u"), Cursor = Cursors.Pointer };
            downBtn = new ImageView { Image = ResourcesManager.GetImage("ico-arrow-d"), Cursor = Cursors.Pointer };

            var layout = new DynamicLayout { Padding = new Padding(5), Spacing = new Size(5, 5) };
            layout.BeginVertical();
            layout.BeginHorizontal();
            layout.AddSpace(true, false);
            layout.Add(upBtn, false, false);
            layout.Add(downBtn, false, false);
            layout.EndHorizontal();
            layout.EndVertical();
            layout.BeginVertical(yscale: true);
            layout.Add(grid, true, true);
            layout.EndVertical();
            Content = layout;
        }

        /// <summary>
        /// Columns of the listing; those that the user may not see are not offered.
        /// </summary>
        public ColumnsConfig ColumnsConfig
        {
            get => _columnsConfig;
            set
            {
                _columnsConfig = value;
                // A null config or column list gives an empty list. Example: shown columns with
                // Order 3, 1, 2 are listed in the order 1, 2, 3.
                columns = value?.Columns?.Where(arg => !arg.DisabledByAcl).OrderBy(arg => arg.Order).ToList() ?? new List<PrilatixColumn>();
                grid.DataStore = columns;
            }
        }

        /// <summary>
        /// Writes the shown order into the columns, saves them and has the grid rebuilt.
        /// </summary>
        public async void SaveConfig()
        {
            if (ColumnsConfig == null)
            {
                return;
            }

            // Positions become the new Order values, 0 to Count minus 1; columns left out by the
            // ACL filter keep their earlier Order.
            for (int i = 0; i < columns.Count; i++)
            {
                columns[i].Order = i;
            }
            ColumnsConfig.SetOrder();

            // The save is awaited before ViewCmd is set, so the rebuild follows the save; without
            // a ListingViewModel only the column objects change.
            if (DataContext is ListingViewModel viewModel)
            {
                await viewModel.SaveColumnsInfo();
                viewModel.ViewCmd = IListingModel.ListtingCommands.RebuilColumns;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            upBtn.MouseUp += UpBtn_MouseUp;
            downBtn.MouseUp += DownBtn_MouseUp;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            upBtn.MouseUp -= UpBtn_MouseUp;
            downBtn.MouseUp -= DownBtn_MouseUp;
            base.OnUnLoad(e);
        }

        private void DownBtn_MouseUp(object sender, MouseEventArgs e)
        {
            Move(1);
        }

        /// <summary>
        /// Moves the selected column by the given number of places, staying inside the list.
        /// </summary>
        private void Move(int step)
        {
            // SelectedRow is -1 with no selection. Example: with 4 columns, moving row 3 down
            // gives target 4, which is out of range, so nothing happens.
            var index = grid.SelectedRow;
            var target = index + step;
            if (index < 0 || target < 0 || target >= columns.Count)
            {
                return;
            }

            var column = columns[index];
            columns.RemoveAt(index);
            columns.Insert(target, column);
            // A copy is handed to the grid so it reloads the new order, and the moved column stays
            // selected.
            grid.DataStore = columns.ToList();
            grid.SelectedRow = target;
        }

        private void UpBtn_MouseUp(object sender, MouseEventArgs e)
        {
            Move(-1);
        }
    }
}
