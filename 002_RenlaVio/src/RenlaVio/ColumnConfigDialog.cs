/*
 * Lets the user choose which grid columns are shown and in what order, using two lists: selected
 * columns on the left and available ones on the right. The constructor records each column's
 * Enabled flag, builds the layout and fills both lists from the grid's ColumnsConfig. OnLoad then
 * wires the drag-and-drop, double-click and search handlers, and OnUnLoad removes them. Moving a
 * column changes its Enabled flag on the config object at once. The Save button then writes
 * Enabled and Order from the final list contents and asks the grid to save, while Cancel writes
 * back the recorded flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;

namespace RenlaVio
{
    public class ColumnConfigDialog : Dialog
    {
        /// <summary>
        /// Right-hand list of columns whose Enabled flag is false; its rows are the column objects
        /// taken from ColumnsConfig.Columns.
        /// </summary>
        private GridView disabledList = new GridView();
        /// <summary>
        /// Filters disabledList; its TextChanged handler rebuilds that list from ColumnsConfig
        /// instead of filtering the rows already shown.
        /// </summary>
        private SearchBar2 disabledSearch = new SearchBar2();

        /// <summary>
        /// Left-hand list of columns whose Enabled flag is true; the row order here is the display
        /// order that Save writes into each column's Order.
        /// </summary>
        private GridView enabledList = new GridView();
        private SearchBar2 enabledSearch = new SearchBar2();

        private CheckBox saveToFilter = new CheckBox();

        private StackLayout layout = new StackLayout { Orientation = Orientation.Horizontal };

        /// <summary>
        /// Set to true only by the Save button, just before it closes the dialog; Cancel or any
        /// other way of closing leaves it false.
        /// </summary>
        public bool Saved { get; private set; }

        /// <summary>
        /// Header text of the right-hand list. When Translate returns the key itself, the lookup is
        /// treated as having no translation and a built-in literal is used instead.
        /// </summary>
        private string AvailableCols
        {
            get
            {
                string value = Language.Translate("available_cols");
                if (value == "available_cols")
                {
                    return "Dostupné stĺpce";
                }
                return value;
            }
        }
        /// <summary>
        /// The grid's own column configuration, assigned in the constructor; the handlers change
        /// its column objects directly rather than working on a copy.
        /// </summary>
        private ColumnsConfig ColumnsConfig { get; set; }
        /// <summary>
        /// Pairs each column with its Enabled value as it was when the dialog opened. Cancel writes
        /// these values back; Order is not recorded because moves do not change it, only Save does.
        /// </summary>
        private List<KeyValuePair<PrilatixColumn, bool>> initialEnabled;
        /// <summary>
        /// Header text of the left-hand list, with the same fallback rule as AvailableCols when the
        /// key comes back untranslated.
        /// </summary>
        private string SelectedCols
        {
            get
            {
                string value = Language.Translate("selected_cols");
                if(value == "selected_cols")
                {
                    return "Zvolené stĺpce";
                }
                return value;
            }
        }
        /// <summary>
        /// Caption for the saveToFilter check box, with the same untranslated-key fallback.
        /// </summary>
        private string SaveToFilter
        {
            get
            {
                string value = Language.Translate("save_to_filter");
                if (value == "save_to_filter")
                {
                    return "Aktualizovať vo filtri";
                }
                return value;
            }
        }


        /// <summary>
        /// Takes the column configuration from the grid, records the current Enabled flags, builds
        /// the two-panel layout, fills both lists and adds a number column and a title column to
        /// each list. The handlers are attached later, in OnLoad.
        /// </summary>
        public ColumnConfigDialog(PrilatixGridBase prilatixGrid)
        {
            ColumnsConfig = prilatixGrid.ColumnsConfig;
            // The snapshot is taken before any handler can run, so it holds the flags exactly as
            // the grid had them.
            initialEnabled = ColumnsConfig.Columns.Select(arg => new KeyValuePair<PrilatixColumn, bool>(arg, arg.Enabled)).ToList();

            BackgroundColor = ColorHelper.WelvaVik_BackgorundColor;
            ClientSize = new Size(800, 600);

            // Both lists accept drops. A row can go into the other list, which toggles its Enabled
            // flag, or back into its own list at a new position.
            enabledList.AllowDrop = true;
            enabledList.Style = "unified2";
            enabledList.ShowHeader = false;

            // Both search bars use the same translated placeholder text.
            enabledSearch.SearchBox.PlaceholderText = Language.Translate("prilatix_type_to_search_lbl");
            
            
            disabledList.AllowDrop = true;
            disabledList.Style = "unified2";
            disabledList.ShowHeader = false;
            

            disabledSearch.SearchBox.PlaceholderText = Language.Translate("prilatix_type_to_search_lbl");

            saveToFilter.Text = SaveToFilter;

            // Two vertical panels sit side by side, and each one has Expand set so they share the
            // width. Each panel has a 4-pixel orange strip above a white area holding a header
            // label, a search bar and its list. The right panel also holds the Save and Cancel
            // buttons.
            Content = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                BackgroundColor = ColorHelper.WelvaVik_BackgorundColor,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Padding = 10,
                Spacing = 10,
                Items =
                {
                    new StackLayoutItem
                    {
                        Control = new StackLayout
                        {
                            Orientation = Orientation.Vertical,
                            HorizontalContentAlignment = HorizontalAlignment.Stretch,
                            VerticalContentAlignment = VerticalAlignment.Stretch,
                            BackgroundColor = Colors.White,
                            Items =
                            {
                                new StackLayoutItem(new Panel
                                {
                                    BackgroundColor = ColorHelper.CdeskOrange,
                                    Height = 4
                                }),
                                new StackLayoutItem
                                {
                                    Control = new StackLayout
                                    {
                                        Padding = 10,
                                        Spacing = 20,
                                        BackgroundColor = Colors.White,
                                        Items =
                                        {
                                            new Label
                                            {
                                                BackgroundColor = Colors.White,
                                                Text = SelectedCols,
                                                Font = FormHelper.CellHeaderFont,
                                                TextColor = ColorHelper.CdeskDark
                                            },
                                            new StackLayoutItem
                                            {
                                                Control = enabledSearch,
                                                HorizontalAlignment = HorizontalAlignment.Stretch
                                            },
                                            new StackLayoutItem
                                            {
                                                Control = enabledList,
                                                Expand = true
                                            },
                                            new Panel()
                                        }
                                    },
                                    Expand = true
                                }
                            }
                        },
                        Expand = true
                    },
                    new StackLayoutItem
                    {
                        Control = new StackLayout
                        {
                            Orientation = Orientation.Vertical,
                            HorizontalContentAlignment = HorizontalAlignment.Stretch,
                            VerticalContentAlignment = VerticalAlignment.Stretch,
                            BackgroundColor = Colors.White,
                            Items =
                            {
                                new StackLayoutItem(new Panel
                                {
                                    BackgroundColor = ColorHelper.CdeskOrange,
                                    Height = 4
                                }),
                                new StackLayoutItem
                                {
                                    Control = new StackLayout
                                    {
                                        Padding = 10,
                                        Spacing = 20,
                                        BackgroundColor = Colors.White,
                                        Items =
                                        {
                                            new Label
                                            {
                                                BackgroundColor = Colors.White,
                                                Text = AvailableCols,
                                                Font = FormHelper.CellHeaderFont,
                                                TextColor = ColorHelper.CdeskDark
                                            },
                                            new StackLayoutItem
                                            {
                                                Control = disabledSearch,
                                                HorizontalAlignment = HorizontalAlignment.Stretch
                                            },
                                            new StackLayoutItem
                                            {
                                                Control = disabledList,
                                                Expand = true
                                            },
                                            new StackLayout
                                            {
                                                Orientation = Orientation.Horizontal,
                                                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                                Items = {
                                                    new Button((s, e) =>
                                                    {
                                                        // Every column first gets int.MaxValue, so a column
                                                        // that ends up in neither list keeps that value and
                                                        // sorts after all numbered columns. This happens
                                                        // when a search filter hides it from the visible
                                                        // data stores, so both search texts are cleared first.
                                                        enabledSearch.Text = "";
                                                        disabledSearch.Text = "";
                                                        foreach (var prilatixColumn in ColumnsConfig.Columns)
                                                        {
                                                            prilatixColumn.Order = int.MaxValue;
                                                        }
                                                        // One counter runs across both lists. With three
                                                        // enabled and two disabled columns, the enabled ones
                                                        // get Order 0, 1 and 2 and the disabled ones
                                                        // continue with 3 and 4, so every visible row has a
                                                        // distinct Order.
                                                        int order = 0;
                                                        // Rows are read in their current display order, so
                                                        // the order built by dragging becomes the saved
                                                        // Order.
                                                        foreach (var prilatixColumn in enabledList.DataStore)
                                                        {
                                                            if(prilatixColumn is PrilatixColumn)
                                                            {
                                                                var column = (prilatixColumn as PrilatixColumn);
                                                                // The config entry is found by key rather than by
                                                                // using the row object, and the first column with a
                                                                // matching key receives the values.
                                                                PrilatixColumn selectedColumn = ColumnsConfig.Columns.FirstOrDefault(arg => arg.key == column.key);
                                                                selectedColumn.Enabled = true;
                                                                selectedColumn.Order = order;
                                                                order++;
                                                            }
                                                        }
                                                        foreach(var prilatixColumn in disabledList.DataStore)
                                                        {
                                                            if (prilatixColumn is PrilatixColumn)
                                                            {
                                                                var column = (prilatixColumn as PrilatixColumn);
                                                                // Disabled columns are also numbered, so their order
                                                                // in the right-hand list is kept as well.
                                                                PrilatixColumn selectedColumn = ColumnsConfig.Columns.FirstOrDefault(arg => arg.key == column.key);
                                                                selectedColumn.Enabled = false;
                                                                selectedColumn.Order = order;
                                                                order++;
                                                            }
                                                        }
                                                        // Saved is set before the grid saves and the dialog
                                                        // closes, so a caller reading it after the dialog
                                                        // has closed sees true.
                                                        Saved = true;
                                                        // Asks the grid to save its column info, which now
                                                        // holds the Enabled and Order values written above.
                                                        prilatixGrid.SaveColumnsInfo();
                                                        Close();
                                                    })
                                                    {
                                                        // Save button. Its click handler above is passed to
                                                        // the Button constructor, and the styling is applied
                                                        // through the object initializer.
                                                        Text = Language.Translate("save"),
                                                        BackgroundColor = ColorHelper.CdeskOrange,
                                                        TextColor = Colors.White,
                                                        Style = "rounded",
                                                        MinimumSize = new Size(100, 30)
                                                    },
                                                    new Button((s, e) =>
                                                    {
                                                        // Each recorded column gets its original Enabled
                                                        // flag back. This undoes every double-click and
                                                        // every drag between the lists, because those change
                                                        // only Enabled.
                                                        foreach (var pair in initialEnabled)
                                                        {
                                                            pair.Key.Enabled = pair.Value;
                                                        }
                                                        Close();
                                                    })
                                                    {Text = Language.Translate("prilatix_default_cancel_lbl"),
                                                        BackgroundColor = Colors.Gray,
                                                        Style = "rounded",
                                                        TextColor = Colors.White,
                                                        MinimumSize = new Size(100, 30)
                                                    }
                                                },
                                            }
                                        }
                                    },
                                    Expand = true
                                }
                            }
                        },
                        Expand = true
                    }
                }
            };
            // Rows are sorted by Order, and PropertyId breaks ties, for example among columns that
            // all hold int.MaxValue. With Orders (0, Max, Max) and PropertyIds (5, 2, 1), the
            // order is the Order 0 column, then PropertyId 1, then PropertyId 2; only enabled
            // columns are then kept.
            enabledList.DataStore = ColumnsConfig.Columns.OrderBy(arg => arg.Order).ThenBy(arg => arg.PropertyId).Where(arg => arg.Enabled).ToList();

            // The number column shows the row's 1-based position, found by searching the current
            // DataStore for the row's key. The third row shows "3", and the number follows the
            // list each time DataStore is reassigned.
            enabledList.Columns.Add(new GridColumn
            {
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Property<PrilatixColumn, string>(r => (enabledList.DataStore.ToList().FindIndex(arg => arg is PrilatixColumn && (arg as PrilatixColumn).key == r.key) + 1).ToString())
                },
                Width = 30
            });
            // Title column, filling most of the 800-pixel-wide dialog.
            enabledList.Columns.Add(new GridColumn
            {
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Property<PrilatixColumn, string>(r => r.Title)
                },
                Width = 450
            });

            // Built the same way as the enabled list, but keeping only the columns whose Enabled
            // flag is false.
            disabledList.DataStore = ColumnsConfig.Columns.OrderBy(arg => arg.Order).ThenBy(arg => arg.PropertyId).Where(arg => !arg.Enabled).ToList();

            // Position numbering for the right-hand list, using the same key search as the left
            // one.
            disabledList.Columns.Add(new GridColumn
            {
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Property<PrilatixColumn, string>(r => (disabledList.DataStore.ToList().FindIndex(arg => arg is PrilatixColumn && (arg as PrilatixColumn).key == r.key) + 1).ToString())
                },
                Width = 30
            });
            disabledList.Columns.Add(new GridColumn
            {
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Property<PrilatixColumn, string>(r => r.Title)
                },
                Width = 450
            });
        }

        /// <summary>
        /// Both lists share the drag and formatting handlers, which use sender or the drag source
        /// to tell the lists apart. Each list has its own double-click handler because the move
        /// goes in opposite directions.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            enabledList.MouseMove += EnabledList_MouseMove;
            enabledList.DragEnter += EnabledList_DragEnter;
            enabledList.DragDrop += EnabledList_DragDrop;
            enabledList.DragOver += EnabledList_DragOver;
            enabledList.CellFormatting += EnabledList_CellFormatting;
            enabledList.MouseDoubleClick += EnabledList_MouseDoubleClick;
            
            disabledList.MouseMove += EnabledList_MouseMove;
            disabledList.DragEnter += EnabledList_DragEnter;
            disabledList.DragDrop += EnabledList_DragDrop;
            disabledList.DragOver += EnabledList_DragOver;
            disabledList.CellFormatting += EnabledList_CellFormatting;
            disabledList.MouseDoubleClick += DisabledList_MouseDoubleClick;


            disabledSearch.TextChanged += disabledSearch_TextChanged;
            enabledSearch.TextChanged += enabledSearch_TextChanged;
            disabledSearch.ClearIconClicked += disabledSearch_Clear;
            enabledSearch.ClearIconClicked += enabledSearch_Clear;
        }
        /// <summary>
        /// Detaches every handler that OnLoad attached, before the base class unload runs.
        /// </summary>
        protected override void OnUnLoad(EventArgs e)
        {
            enabledList.MouseMove -= EnabledList_MouseMove;
            enabledList.DragEnter -= EnabledList_DragEnter;
            enabledList.DragDrop -= EnabledList_DragDrop;
            enabledList.DragOver -= EnabledList_DragOver;
            enabledList.CellFormatting -= EnabledList_CellFormatting;
            enabledList.MouseDoubleClick -= EnabledList_MouseDoubleClick;

            disabledList.MouseMove -= EnabledList_MouseMove;
            disabledList.DragEnter -= EnabledList_DragEnter;
            disabledList.DragDrop -= EnabledList_DragDrop;
            disabledList.DragOver -= EnabledList_DragOver;
            disabledList.CellFormatting -= EnabledList_CellFormatting;
            disabledList.MouseDoubleClick -= DisabledList_MouseDoubleClick;


            disabledSearch.TextChanged -= disabledSearch_TextChanged;
            enabledSearch.TextChanged -= enabledSearch_TextChanged;
            disabledSearch.ClearIconClicked -= disabledSearch_Clear;
            enabledSearch.ClearIconClicked -= enabledSearch_Clear;
            base.OnUnLoad(e);
        }

        /// <summary>
        /// A double-click on the right-hand list moves the selected column to the end of the
        /// left-hand list and sets its Enabled flag to true. Nothing happens when no row is
        /// selected (SelectedRow below 0).
        /// </summary>
        private void DisabledList_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (disabledList.SelectedRow >= 0)
            {
                var item = disabledList.SelectedItem;
                if(item is PrilatixColumn)
                {
                    (item as PrilatixColumn).Enabled = true;
                }
                // SelectedRow indexes the rows currently shown, possibly filtered by a search, and
                // this list is built from those same rows. The list is edited as a copy and
                // assigned back so the grid picks up the change.
                var dataStore = disabledList.DataStore.ToList();
                dataStore.RemoveAt(disabledList.SelectedRow);
                disabledList.DataStore = dataStore;

                var dataStore2 = enabledList.DataStore.ToList();
                dataStore2.Add(item);
                enabledList.DataStore = dataStore2;
                // Both search texts are cleared after a move.
                enabledSearch.Text = "";
                disabledSearch.Text = "";
            }
        }

        /// <summary>
        /// The clear icon empties the inner text box; the list is refreshed through the TextChanged
        /// handler.
        /// </summary>
        private void disabledSearch_Clear(object sender, EventArgs e)
        {
            disabledSearch.SearchBox.Text = "";
        }

        /// <summary>
        /// Rebuilds the right-hand list from the whole config: disabled columns only, in Order and
        /// then PropertyId order, whose Text contains the search text. Both sides go through
        /// StringUtils.RemoveDiacritics and ToLower, so matching ignores case, and an empty search
        /// text matches every column because Contains("") is true.
        /// </summary>
        private void disabledSearch_TextChanged(object sender, EventArgs e)
        {
            List<PrilatixColumn> leftDataStore = ColumnsConfig.Columns.OrderBy(arg => arg.Order).ThenBy(arg => arg.PropertyId).Where(arg => !arg.Enabled && StringUtils.RemoveDiacritics(arg.Text).ToLower().Contains(StringUtils.RemoveDiacritics(disabledSearch.Text).ToLower())).ToList();
            disabledList.DataStore = leftDataStore;
        }

        /// <summary>
        /// Every cell in both lists gets the same regular font and a transparent background, so the
        /// grid style's own cell colours don't show.
        /// </summary>
        private void EnabledList_CellFormatting(object sender, GridCellFormatEventArgs e)
        {
            e.Font = FormHelper.SansProRegular;
            e.BackgroundColor = Colors.Transparent;
        }

        /// <summary>
        /// Handles a drop on either list. A drop within the same list reorders it, and a drop on
        /// the other list also toggles the column's Enabled flag. Drops that do not carry
        /// GridViewDragInfo, or that do not come from a GridView, are ignored.
        /// </summary>
        private void EnabledList_DragDrop(object sender, DragEventArgs e)
        {
            if (e.ControlObject is GridViewDragInfo)
            {
                // e.Source is the grid where the drag began, and sender is the grid being dropped
                // on.
                GridView sourceGridView = e.Source as GridView;
                if (sourceGridView == null)
                {
                    return;
                }
                GridView targetGridView = sender as GridView;
                if (targetGridView == null)
                {
                    return;
                }

                // The drop position comes from the source grid's drag info, and info.Index is used
                // below as the insertion index in the target list.
                GridViewDragInfo info = sourceGridView.GetDragInfo(e);
                if (info == null)
                {
                    return;
                }

                string id = e.Data.GetString("PrilatixColumnKey");
                // The dragged column is looked up by the key placed in the data object under
                // "PrilatixColumnKey" in EnabledList_MouseMove. Both sides must use the same
                // format name.
                var prilatixColumn = ColumnsConfig.Columns.FirstOrDefault(arg => arg.key == id);
                // The Enabled flag is toggled only when the row crosses to the other list, since a
                // reorder within one list keeps the column's state.
                if (sourceGridView != targetGridView)
                {
                    prilatixColumn.Enabled = !prilatixColumn.Enabled;
                }

                var sourceDataStore = sourceGridView.DataStore.ToList();
                // For a drop within one list, the source and target are the same list object, so
                // the removal and insertion below act on one sequence. For example, in A,B,C,D,
                // dragging A to index 2 first gives B,C,D and then B,C,A,D.
                var targetDataStore = (sourceGridView == targetGridView) ? sourceDataStore : targetGridView.DataStore.ToList();


                // The dragged row is found by key among the source rows, skipping any item that is
                // not a PrilatixColumn.
                var selectedIndex = sourceDataStore.FindIndex(new Predicate<object>(arg =>
                {
                    var elem = arg as PrilatixColumn;
                    if (elem != null)
                    {
                        return elem.key == id;
                    }
                    return false;
                }));
                sourceDataStore.RemoveAt(selectedIndex);
                // A negative drop index appends the column at the end of the target list.
                if (info.Index < 0)
                {
                    targetDataStore.Add(prilatixColumn);
                }
                else
                {
                    targetDataStore.Insert(info.Index, prilatixColumn);
                }
                // The source is assigned first and the target second. For a reorder both
                // assignments set the same list, and the last one is what the grid keeps.
                sourceGridView.DataStore = sourceDataStore;
                targetGridView.DataStore = targetDataStore;
                // Both search texts are cleared after the drop.
                enabledSearch.Text = "";
                disabledSearch.Text = "";
            }
        }

        /// <summary>
        /// Every drag entering either list is offered as a move, and the drop hint shows the
        /// dragged data's Text, which MouseMove sets to the column title.
        /// </summary>
        private void EnabledList_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = DragEffects.Move;
            e.SetDropDescription(e.Data.Text, null);
        }

        /// <summary>
        /// On each drag movement the drop position is limited with RestrictToOver. When the sender
        /// is not a grid or no drag info is available, the drag passes unchanged.
        /// </summary>
        private void EnabledList_DragOver(object sender, DragEventArgs e)
        {
            GridView dropGridView = sender as GridView;
            if (dropGridView == null)
            {
                return;
            }
            GridViewDragInfo info = dropGridView.GetDragInfo(e);
            if (info != null)
            {
                info.RestrictToOver();
            }
        }

        /// <summary>
        /// Mirror of DisabledList_MouseDoubleClick: a double-click on the left-hand list clears the
        /// selected column's Enabled flag and appends it to the right-hand list.
        /// </summary>
        private void EnabledList_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (enabledList.SelectedRow >= 0)
            {
                var item = enabledList.SelectedItem;
                if (item is PrilatixColumn)
                {
                    (item as PrilatixColumn).Enabled = false;
                }
                var dataStore = enabledList.DataStore.ToList();
                dataStore.RemoveAt(enabledList.SelectedRow);
                enabledList.DataStore = dataStore;

                var dataStore2 = disabledList.DataStore.ToList();
                dataStore2.Add(item);
                disabledList.DataStore = dataStore2;
                enabledSearch.Text = "";
                disabledSearch.Text = "";
            }
        }

        /// <summary>
        /// Starts a drag from either list when the mouse moves with a button held, so this handler
        /// runs many times during a single press.
        /// </summary>
        private void EnabledList_MouseMove(object sender, MouseEventArgs e)
        {
            GridView gridView = sender as GridView;
            if (gridView != null)
            {
                // A drag starts only with the primary button held, a PrilatixColumn selected, and
                // no cell being edited. This keeps the dragging from interfering with editing
                // inside the cell text boxes.
                PrilatixColumn prilatixColumn = gridView.SelectedItem as PrilatixColumn;
                if (prilatixColumn != null && e.Buttons == MouseButtons.Primary && !gridView.IsEditing)
                {
                    // A row or column index of -1 means the pointer is not over a real cell, for
                    // example below the last row, and then no drag starts.
                    GridCell cell = gridView.GetCellAt(e.Location);
                    if (cell.RowIndex == -1 || cell.ColumnIndex == -1)
                    {
                        return;
                    }
                    // The data object carries the column key under the "PrilatixColumnKey" format,
                    // for EnabledList_DragDrop, and the title as plain text for the drop hint.
                    var data = new DataObject();
                    string prilatixColumnKey = prilatixColumn.key;
                    data.SetString(
                        prilatixColumnKey,
                        "PrilatixColumnKey");
                    data.Text = prilatixColumn.Title;
                    // The drag is started as a move, and the mouse event is then marked handled.
                    gridView.DoDragDrop(data, DragEffects.Move);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Clears the left search text, and the TextChanged handler then refreshes the list.
        /// </summary>
        private void enabledSearch_Clear(object sender, EventArgs e)
        {
            enabledSearch.SearchBox.Text = "";
        }

        /// <summary>
        /// Same rebuild as disabledSearch_TextChanged, but keeping the enabled columns whose Text
        /// matches the left search bar.
        /// </summary>
        private void enabledSearch_TextChanged(object sender, EventArgs e)
        {
            List<PrilatixColumn> leftDataStore = ColumnsConfig.Columns.OrderBy(arg => arg.Order).ThenBy(arg => arg.PropertyId).Where(arg => arg.Enabled && StringUtils.RemoveDiacritics(arg.Text).ToLower().Contains(StringUtils.RemoveDiacritics(enabledSearch.Text).ToLower())).ToList();
            enabledList.DataStore = leftDataStore;
        }
    }
}
