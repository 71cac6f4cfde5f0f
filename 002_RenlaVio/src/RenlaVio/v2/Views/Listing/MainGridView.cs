/*
 * Builds a listing screen: a data grid with its header grid stacked above a bottom toolbar (export
 * button, fill summary, loading label and spinner, pagination text, pager), plus a columns panel
 * and a notification box placed by pixel position on top. Nearly every control property is bound
 * to a ListingViewModel in the DataContext, and the view sends user actions such as paging,
 * export, opening a row, saving or resetting the column config, and refresh back to that view
 * model. Notification texts and ViewCmd flow the other way: the view model sets them, the view
 * acts on them, and then it writes "" or None back so the same value can fire again. Handlers are
 * attached in OnLoad and detached in OnUnLoad, so every control must already exist, which the
 * constructor ensures. Several setters cast DataContext straight to ListingViewModel.
 */
using Prilatix;
using static Prilatix.Enums;
using RenlaVio.Controls;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using RenlaVio.v2.ViewModels.Listing;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;


namespace RenlaVio.v2.Views.Listing
{
    public class MainGridView : PixelLayout
    {
        /// <summary>
        /// Upper bound for the columns panel width. OnSizeChanged uses the smaller of this and the
        /// view width minus 20, so a 500 px view gives 480 and a 900 px view gives 600.
        /// </summary>
        private const int ColumnsPanelMaxWidth = 600;
        private const int ColumnsPanelXOffset = 10;
        /// <summary>
        /// Distance of the columns panel from the top. It is also subtracted from the height as a
        /// fallback when the view is no more than 90 px high.
        /// </summary>
        private const int ColumnsPanelYOffset = 45;
        private const int NotificationBoxOffset = 30;
        private const int NotificationBoxWidth = 300;
        /// <summary>
        /// Milliseconds the grid-triggered page handlers wait after a page change before they
        /// restore the cell or row selection.
        /// </summary>
        private const int PageKeyNavigationDelay = 500;

        /// <summary>
        /// Stays null or "", because the setter writes "" instead of the message. Any non-empty
        /// incoming value therefore passes the change check, even when the same text arrives twice
        /// in a row.
        /// </summary>
        private string _errorNotification;

        private bool _objectValuesChanged;
        private string _successNotification;
        private string _warningNotification;

        /// <summary>
        /// Kommando an das ViewModel
        /// </summary>
        private IListingModel.ListtingCommands _viewCmd;

        /// <summary>
        /// Created hidden and bound to ColumnsConfigEditing. It is only added to the layout in
        /// OnSizeChanged, so it appears after the first size change.
        /// </summary>
        private ColumnsPanelView columnsPanel;

        private RoundedImageButton exportButton;

        /// <summary>
        /// Shows the paging position from the bound TotalRecords and FromRecords values.
        /// </summary>
        private GridPager gridPager;

        /// <summary>
        /// Created in the constructor and used to open a row's object on a double click or on
        /// fullscreen.
        /// </summary>
        private Services.INavigationService navigationService;

        /// <summary>
        /// Its Disabled property is bound to IsLoading, so clicks are ignored while a page is
        /// loading. See NavButton.OnMouseUp.
        /// </summary>
        private NavButton nextBtn;

        /// <summary>
        /// Dasselbe wie SnackBar in der Material-Design-Welt.
        /// </summary>
        private NotificationBox notificationBox;

        private Label paginationLbl;

        private NavButton prevBtn;

        private ProgressBar spinner;

        private Label spinnerLbl;

        private Panel spinnerPanel;

        /// <summary>
        /// Main grid. Its HeaderGrid is a separate control that InitTablePanelLayout places above
        /// it.
        /// </summary>
        private PrilatixGrid table;

        /// <summary>
        /// Fills the whole view. OnSizeChanged resizes it to the view's size.
        /// </summary>
        private DynamicLayout tablePanel;

        private FillSummaryView fillSummary;

        private StackLayout summaryPanel;

        public string ErrorNotification
        {
            get { return _errorNotification; }
            set
            {
                // A non-empty message is shown in the error style. The view model's value is then
                // reset to "", so raising the same error again triggers a new notification.
                if (_errorNotification != value && !String.IsNullOrEmpty(value))
                {
                    _errorNotification = "";
                    // ShowNotification is async void and cannot be awaited. The reset below runs
                    // while the box is still showing.
                    ShowNotification(false, value);
                    ((ListingViewModel)DataContext).ErrorNotification = "";
                }
            }
        }

        /// <summary>
        /// Gibt an, ob sich die Werte der Controller verändert haben.
        /// (Rauf/Runter)
        /// </summary>
        public bool ObjectValuesChanged
        {
            get { return _objectValuesChanged; }
            set
            {
                // Stored on every set, even when the value is unchanged, and then
                // OnObjectValuesChanged is called.
                _objectValuesChanged = value;
                OnObjectValuesChanged();
            }
        }

        public string SuccessNotification
        {
            get { return _successNotification; }
            set
            {
                // Same pattern as ErrorNotification, but in the success style.
                if (_successNotification != value && !String.IsNullOrEmpty(value))
                {
                    _successNotification = "";
                    ShowNotification(true, value);
                    ((ListingViewModel)DataContext).SuccessNotification = "";
                }
            }
        }

        public string WarningNotification
        {
            get { return _warningNotification; }
            set
            {
                // Same pattern as ErrorNotification. Passing null to ShowNotification selects the
                // warning style.
                if (_warningNotification != value && !String.IsNullOrEmpty(value))
                {
                    _warningNotification = "";
                    ShowNotification(null, value);
                    ((ListingViewModel)DataContext).WarningNotification = "";
                }
            }
        }

        public PrilatixGrid Table
        {
            get
            {
                return table;
            }
        }

        /// <summary>
        /// Dirty hack, um Commands an die ViewModels weitergeben zu können...
        /// </summary>
        public IListingModel.ListtingCommands ViewCmd
        {
            get { return _viewCmd; }
            set
            {
                _viewCmd = value;

                // The view model requests an action by setting ViewCmd. Each handled case runs its
                // work on the UI thread and then sets the view model's ViewCmd back to None, so
                // the same command can be issued again. Any other value is only stored.
                switch (value)
                {
                    case IListingModel.ListtingCommands.ReloadTable:
                        // For ReloadTable the view only cancels any open cell edit. The reload
                        // itself is left to the view model.
                        Application.Instance.Invoke(() =>
                        {
                            table.CancelEdit();
                        });

                        ((ListingViewModel)DataContext).ViewCmd = IListingModel.ListtingCommands.None;
                        break;
                    case IListingModel.ListtingCommands.RebuilColumns:
                        // The async lambda returns from Invoke at its first await. Because of
                        // that, the reset to None below happens before the columns are rebuilt.
                        // The 50 ms await yields to the UI loop after ShowBusy, and the 1000 ms
                        // await keeps the busy state visible for a second after BuildColumns
                        // completes.
                        Application.Instance.Invoke(async () =>
                        {
                            //code to execute on ui thread
                            PrilatixApplication.PrilatixInstance?.Main?.ShowBusy();
                            await Task.Delay(50);
                            await table.BuildColumns(true);
                            await Task.Delay(1000);
                            PrilatixApplication.PrilatixInstance?.Main?.HideBusy();
                        });
                        ((ListingViewModel)DataContext).ViewCmd = IListingModel.ListtingCommands.None;
                        break;
                    // Cancels editing first so no open editor remains, then repaints the header
                    // grid.
                    case IListingModel.ListtingCommands.RefreshHeaderGrid:
                        Application.Instance.Invoke(() =>
                        {
                            table.CancelEdit();
                            table.HeaderGrid.Refresh();
                        });
                        ((ListingViewModel)DataContext).ViewCmd = IListingModel.ListtingCommands.None;
                        break;
                }
            }
        }

        /// <summary>
        /// Eto Padding order is left, top, right, bottom, so the bottom toolbar gets 15 px on the
        /// right and 5 px elsewhere. The spacing below is 10 px horizontal and 0 vertical.
        /// </summary>
        private Padding BottomToolbarPadding = new Padding(5, 5, 15, 5);
        private Size BottomToolbarSpacing = new Size(10, 0);
        private Size ProgressBarSize = new Size(20, 20);

        /// <summary>
        /// InitLayout must run before the two bindings below, because the ViewCmd setter uses table
        /// and would fail if it did not exist yet.
        /// </summary>
        public MainGridView()
        {
            navigationService = new Services.NavigationService();

            InitLayout();

            //Control-Data bindings
            this.BindDataContext(c => c.ViewCmd, (ListingViewModel m) => m.ViewCmd, DualBindingMode.TwoWay);
            this.BindDataContext(c => c.ObjectValuesChanged, (ListingViewModel m) => m.ObjectValuesChanged, DualBindingMode.TwoWay);
        }

        public void SaveColumnsConfig()
        {
            // Writes the columns panel's current configuration through its own SaveConfig.
            columnsPanel?.SaveConfig();
        }

        /// <summary>
        /// The grid's NextPage and PrevPage events reuse the pager button handlers. Those handlers
        /// check whether the sender is the grid to apply the keyboard-only behaviour.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            nextBtn.MouseUp += NextBtn_MouseUp;
            prevBtn.MouseUp += PrevBtn_MouseUp;
            table.NextPage += NextBtn_MouseUp;
            table.PrevPage += PrevBtn_MouseUp;
            exportButton.Clicked += ExportButton_Clicked;
            table.ResetColumnConfig += Table_ResetColumnConfig;
            table.ColumnsInfoSaved += Table_ColumnsInfoSaved;
            table.OnRefreshDataSet += Table_OnRefreshDataSet;
            table.CellDoubleClick += Table_CellDoubleClick;
            table.EnterFullscreen += Table_EnterFullscreen;
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            // Keeps the table panel the same size as the view.
            tablePanel.Size = Size;
            // Any exception from sizing or repositioning the columns panel is swallowed by the
            // empty catch below.
            try
            {
                columnsPanel.Width = Math.Min(Width - 20, ColumnsPanelMaxWidth);
                // Example: a 600 px high view gives 510. An 80 px high view falls back to 80 - 45
                // = 35.
                columnsPanel.Height = Height - 90 > 0 ? Height - 90 : Height - ColumnsPanelYOffset;
                // Removing and re-adding the panel moves it so its right edge is 10 px from the
                // view's right edge, 45 px from the top. A 900 px wide view with a 600 px panel
                // puts it at x = 290.
                Remove(columnsPanel);
                Add(columnsPanel, new Point(Width - ColumnsPanelXOffset - columnsPanel.Width, ColumnsPanelYOffset));
            }
            catch
            {
                //keep exception-logging clean
            }
        }

        /// <summary>
        /// Detaches exactly the handlers attached in OnLoad, before calling the base class.
        /// </summary>
        protected override void OnUnLoad(EventArgs e)
        {
            nextBtn.MouseUp -= NextBtn_MouseUp;
            prevBtn.MouseUp -= PrevBtn_MouseUp;
            exportButton.Clicked -= ExportButton_Clicked;
            table.NextPage -= NextBtn_MouseUp;
            table.PrevPage -= PrevBtn_MouseUp;
            table.ResetColumnConfig -= Table_ResetColumnConfig;
            table.ColumnsInfoSaved -= Table_ColumnsInfoSaved;
            table.OnRefreshDataSet -= Table_OnRefreshDataSet;
            table.CellDoubleClick -= Table_CellDoubleClick;
            table.EnterFullscreen -= Table_EnterFullscreen;
            base.OnUnLoad(e);
        }

        private void ExportButton_Clicked(object sender, EventArgs e)
        {
            if (DataContext is ListingViewModel viewModel)
            {
                if (sender is RoundedImageButton senderBtn)
                {
                    // The callback reads SearchText, FilterTagId and IgnoreFilter from the view
                    // model at the moment the dialog calls it. It exports the rows starting at
                    // from, count rows long.
                    var dlg = new RenlaVio.v2.Dialogs.ExportDialog(table.ColumnsConfig, viewModel.TotalRecords, (from, count) => viewModel.ContentManager.ExportData(viewModel.SearchText, viewModel.FilterTagId, viewModel.IgnoreFilter, from, count));
                    // The y offset of -(dialog height - button height - 2) lifts the dialog so it
                    // extends upward over the button. A 300 px dialog over a 40 px button gets y =
                    // -258.
                    dlg.ShowRelativeTo(senderBtn, new Point(-2, -(dlg.ClientSize.Height - senderBtn.Height - 2)));
                }
            }
        }

        private void InitLayout()
        {
            // Not added to the layout here. OnSizeChanged adds it once the view has a size.
            columnsPanel = new ColumnsPanelView
            {
                Visible = false
            };
            columnsPanel.BindDataContext(c => c.Visible, (ListingViewModel m) => m.ColumnsConfigEditing);
            columnsPanel.BindDataContext(c => c.ColumnsConfig, (ListingViewModel m) => m.ColumnsConfig);

            notificationBox = new NotificationBox
            {
                Visible = false,
                Width = NotificationBoxWidth,
            };

            BackgroundColor = Colors.Transparent;

            InitTablePanelLayout();

            // The table panel sits at the origin, and the notification box sits 30 px from the
            // left along the top edge, added after it.
            Add(tablePanel, 0, 0);
            Add(notificationBox, NotificationBoxOffset, 0);

            //Bindings
            this.BindDataContext(c => c.SuccessNotification, (ListingViewModel m) => m.SuccessNotification);
            this.BindDataContext(c => c.ErrorNotification, (ListingViewModel m) => m.ErrorNotification);
            this.BindDataContext(c => c.WarningNotification, (ListingViewModel m) => m.WarningNotification);
        }

        private void InitTablePanelLayout()
        {
            tablePanel = new DynamicLayout();
            table = new PrilatixGrid
            {
                Style = "unified",
                BackgroundColor = Colors.Transparent,
                UsingBindings = true,
                QuickFilterSupported = true,
                RebulidColsOnInvalidate = true,
            };

            // All grid state is driven by view model bindings: columns, items, loading suspension,
            // quick filter, bulk edit, selection, row and header height, and frozen columns.
            table.BindDataContext(c => c.ColumnsConfig, (ListingViewModel m) => m.ColumnsConfig);
            table.BindDataContext(c => c.DataStore, (ListingViewModel m) => m.Items);
            table.BindDataContext(c => c.IsSuspended, (ListingViewModel m) => m.IsLoading);
            table.BindDataContext(c => c.QuickFilterEnabled, (ListingViewModel m) => m.QuickFilterEnabled);
            table.BindDataContext(c => c.HeaderGrid.QuickFilter, (ListingViewModel m) => m.QuickFilter);
            table.BindDataContext(c => c.BulkEdit, (ListingViewModel m) => m.BulkEdit);
            table.SelectedItemBinding.BindDataContext((ListingViewModel m) => m.SelectedItem);
            table.BindDataContext(c => c.SelectedKey, (ListingViewModel m) => m.SelectedKey);
            table.BindDataContext(c => c.Controllers, (ListingViewModel m) => m.ManagerCache);
            // This one binding reads from CmdbListingViewModel rather than ListingViewModel.
            table.BindDataContext(c => c.VeltanorCheckColVisible, (CmdbListingViewModel m) => m.VeltanorCheckColVisible);
            table.BindDataContext(c => c.RowHeight, (ListingViewModel m) => m.RowHeight);
            table.BindDataContext(c => c.HeaderGrid.HeaderHeight, (ListingViewModel m) => m.HeaderHeight);
            table.BindDataContext(c => c.FrozenColumnCount, (ListingViewModel m) => m.FrozenColumnCount);

            table.HeaderGrid.BackgroundColor = Colors.Transparent;


            table.HeaderGrid.BindDataContext(c => c.FilterOnlyNotSynced, (ListingViewModel m) => m.FilterOnlyNotSynced);
            table.BindDataContext(c => c.IsDataSetReloading, (ListingViewModel m) => m.IsDataSetReloading);
            // The bound value is overridden to true right after the binding is created.
            table.IsDataSetReloading = true;

            nextBtn = new NavButton
            {
                Image = ResourcesManager.GetImage("ico-arrow-right3"),
            };
            prevBtn = new NavButton
            {
                Image = ResourcesManager.GetImage("ico-arrow-left3"),
            };

            nextBtn.BindDataContext(c => c.Disabled, (ListingViewModel m) => m.IsLoading);
            prevBtn.BindDataContext(c => c.Disabled, (ListingViewModel m) => m.IsLoading);

            spinner = new ProgressBar
            {
                Indeterminate = true,
                Style = "MaterialCircularProgressBar",
                Size = ProgressBarSize,
                MaxValue = 100,
            };
            // The spinner and its label are both visible only while IsLoading is true.
            spinner.BindDataContext(c => c.Enabled, (ListingViewModel m) => m.IsLoading);
            spinner.BindDataContext(c => c.Visible, (ListingViewModel m) => m.IsLoading);
            spinner.BindDataContext(c => c.Value, (ListingViewModel m) => m.ProgressBarValue);

            spinnerPanel = new Panel
            {
                Content = spinner,
                BackgroundColor = Colors.Transparent,
                Size = ProgressBarSize,
            };
            spinnerLbl = new Label
            {
                Text = Prilatix.Language.Translate("prilatix_loading_lbl"),
                Font = FormHelper.PoppinsItalic,
                TextColor = PrilatixColors.PlaceholderForeground,
                VerticalAlignment = VerticalAlignment.Center,
            };
            spinnerLbl.BindDataContext(c => c.Visible, (ListingViewModel m) => m.IsLoading);

            tablePanel.BeginVertical();
            // The header grid takes a full-width row that does not grow vertically. The table
            // below it stretches both ways.
            tablePanel.Add(table.HeaderGrid, true, false);
            tablePanel.Add(table, true, true);
            tablePanel.EndVertical();

            paginationLbl = new Label()
            {
                TextColor = PrilatixColors.Text1,
                Font = FormHelper.PoppinsRegular11,
                VerticalAlignment = VerticalAlignment.Center,
            };
            paginationLbl.BindDataContext(c => c.Text, (ListingViewModel m) => m.PaginationString);

            gridPager = new GridPager();
            gridPager.BindDataContext(c => c.TotalRecords, (ListingViewModel m) => m.TotalRecords);
            gridPager.BindDataContext(c => c.FromRecords, (ListingViewModel m) => m.FromRecords);

            exportButton = new RoundedImageButton(3)
            {
                Text = Prilatix.Language.Translate("prilatix_export_xls"),
                BackgroundColor = PrilatixColors.AccentColor,
                TextColor = Colors.White,
            };

            fillSummary = new FillSummaryView();

            summaryPanel = new StackLayout
            {
                Items =
                {
                    fillSummary,
                },
                Orientation = Orientation.Horizontal,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };

            // A second vertical section holds the bottom toolbar as a single horizontal row.
            tablePanel.BeginVertical(BottomToolbarPadding, BottomToolbarSpacing);

            tablePanel.BeginHorizontal();

            // Row order from left to right: export, summary, which takes the spare width, loading
            // label, pagination text, spinner, then pager.
            tablePanel.Add(exportButton, false);
            tablePanel.Add(summaryPanel, true);
            tablePanel.Add(spinnerLbl);
            tablePanel.Add(paginationLbl, false);
            tablePanel.Add(spinnerPanel, false, true);
            tablePanel.Add(gridPager);
            tablePanel.EndHorizontal();
            tablePanel.EndVertical();

            // Builds the DynamicLayout's controls from the Begin, Add and End calls above.
            tablePanel.Create();
        }

        /// <summary>
        /// Handles both the Next button and the grid's NextPage event. Only the grid path is
        /// guarded and restores focus afterwards.
        /// </summary>
        private async void NextBtn_MouseUp(object sender, EventArgs e)
        {
            if (DataContext is ListingViewModel viewModel)
            {
                // Read before the page changes, so the same column can be focused on the new page.
                int focusedColumn = table.SelectedColumn;
                if (sender is PrilatixGrid)
                {
                    // IgnoreKeyDown serves as a guard: while a grid-triggered page change is
                    // running, later grid-triggered calls return at once. Button clicks are not
                    // affected by it.
                    if (table.IgnoreKeyDown)
                    {
                        return;
                    }
                    
                    table.IgnoreKeyDown = true;
                }

                
                // Focus is restored only when NextPage reports that the page changed.
                if (await viewModel.NextPage())
                {
                    if (sender is PrilatixGrid dataGrid)
                    {
                        await Task.Delay(PageKeyNavigationDelay);
                        
                        // With focused column 3, the first row's cell in column 3 is opened for
                        // editing. With -1 (no column), row 0 is selected instead.
                        if (focusedColumn >= 0)
                        {
                            dataGrid.EditMode = false;
                            dataGrid.BeginEdit(0, focusedColumn);
                        }
                        else
                        {
                            dataGrid.SelectedRow = 0;
                        }
                    }
                }

                // Cleared whether or not the page changed, so the next keyboard page request is
                // accepted again.
                if (sender is PrilatixGrid)
                {
                    table.IgnoreKeyDown = false;
                }
            }
        }

        private void OnObjectValuesChanged()
        {
        }

        private async void PrevBtn_MouseUp(object sender, EventArgs e)
        {
            if (DataContext is ListingViewModel viewModel)
            {
                int focusedColumn = -1;
                // When the header grid had focus last and has a selected column, that column is
                // used. Otherwise the grid's own selected column is used.
                if (table.LastFocus == PrilatixGridBase.FocusedGrid.Header && table.HeaderGrid.SelectedColumn >= 0)
                {
                    focusedColumn = table.HeaderGrid.SelectedColumn;
                }
                else
                {
                    focusedColumn = table.SelectedColumn;
                }

                if (sender is PrilatixGrid)
                {
                    if (table.IgnoreKeyDown)
                    {
                        return;
                    }
                    
                    table.IgnoreKeyDown = true;
                }
                if (await viewModel.PrevPage())
                {
                    if (sender is PrilatixGrid dataGrid)
                    {
                        // Targets the last row of the new page. With 50 items this is row 49. An
                        // empty page skips the restore.
                        if (viewModel.Items.Count > 0)
                        {
                            await Task.Delay(PageKeyNavigationDelay);

                            if (focusedColumn >= 0)
                            {
                                dataGrid.EditMode = false;
                                dataGrid.BeginEdit(viewModel.Items.Count - 1, focusedColumn);
                            }
                            else
                            {
                                dataGrid.SelectedRow = viewModel.Items.Count - 1;
                                dataGrid.Focus();
                            }
                        }
                    }
                }

                if (sender is PrilatixGrid)
                {
                    table.IgnoreKeyDown = false;
                }
            }
        }
        /// <summary>
        /// true selects the success colour, false the error colour, and null the warning colour.
        /// Every case uses white text and the same 2000 and true arguments.
        /// </summary>
        private async void ShowNotification(bool? success, string message)
        {
            if (success.HasValue)
            {
                if (success.Value)
                {
                    await notificationBox.ShowMessage(message, PrilatixColors.NotificationBoxSuccess, Colors.White, 2000, true);
                }
                else
                {
                    await notificationBox.ShowMessage(message, PrilatixColors.NotificationBoxError, Colors.White, 2000, true);
                }
            }
            else
            {
                await notificationBox.ShowMessage(message, PrilatixColors.NotificationBoxWarning, Colors.White, 2000, true);
            }
        }

        private async void Table_CellDoubleClick(object sender, GridCellMouseEventArgs e)
        {
            // Double clicks are ignored in bulk edit. A row opens only if it is new or its rights
            // grant read access.
            if (!table.BulkEdit)
            {
                if (DataContext is ListingViewModel viewModel)
                {
                    if (e.Item is ObjectReference reference)
                    {
                        if (reference.Value is IOfflineObject currentRow)
                        {
                            if (currentRow.mobile_sync == ObjectStatus.New || Acl.Access(currentRow.rights, Acl.Action.Read, false))
                            {
                                var obj = viewModel.CopyObject(currentRow);
                                // Marked handled before the waits below, so the grid does not also
                                // process the double click.
                                e.Handled = true;
                                // Polls every 50 ms until no mouse button is pressed, and only
                                // then opens the object.
                                while (Mouse.IsAnyButtonPressed(Mouse.Buttons))
                                {
                                    await Task.Delay(50);
                                }
                                // Opens the copy made by CopyObject, not the row object itself,
                                // passing a value KeyValueDb derives from the listing's
                                // ColumnsConfigId.
                                await navigationService.OpenObject(obj, KeyValueDb.TableNewRecordsModal((int)viewModel.ColumnsConfigId));
                            }
                        }
                    }
                }
            }
        }
        private async void Table_ColumnsInfoSaved(object sender, string json)
        {
            if (DataContext is ListingViewModel vm)
            {
                // Passes the grid's serialized column info to the view model.
                await vm.OnColumnsConfigSaved(json);
            }
        }
        /// <summary>
        /// Same checks as a double click, but uses the view model's SelectedItem. OpenObject is not
        /// awaited here, and there is no wait for mouse release.
        /// </summary>
        private void Table_EnterFullscreen(object sender, EventArgs e)
        {
            if (!table.BulkEdit)
            {
                if (DataContext is ListingViewModel viewModel)
                {
                    ObjectReference reference = viewModel.SelectedItem;

                    if (reference != null)
                    {
                        if (reference.Value is IOfflineObject currentRow)
                        {
                            if (currentRow.mobile_sync == ObjectStatus.New || Acl.Access(currentRow.rights, Acl.Action.Read, false))
                            {
                                var obj = viewModel.CopyObject(currentRow);
                                navigationService.OpenObject(obj, KeyValueDb.TableNewRecordsModal((int)viewModel.ColumnsConfigId));
                            }
                        }
                    }
                }
            }
        }

        private async void Table_OnRefreshDataSet(object sender, EventArgs e)
        {
            if (DataContext is ListingViewModel viewModel)
            {
                // Reloads the view model's data with false as the argument.
                await viewModel.Refresh(false);
            }
        }

        private async void Table_ResetColumnConfig(object sender, EventArgs e)
        {
            if (DataContext is ListingViewModel vm)
            {
                await vm.OnColumnsConfigReset();
            }
        }
        /// <summary>
        /// Eigentlich ein Button, der allerdings auf das <see cref="PixelLayout"/>
        /// gesetzt werden muss ... yeah.
        /// </summary>
        public class NavButton : ImageView
        {
            /// <summary>
            /// Inverts Enabled. Binding it to IsLoading disables the button while a page is
            /// loading.
            /// </summary>
            public bool Disabled
            {
                get
                {
                    return !Enabled;
                }

                set
                {
                    Enabled = !value;
                }
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                // MouseUp subscribers, such as the page handlers, are raised only through the base
                // call, so clicks on a disabled button go nowhere.
                if (!Disabled)
                {
                    base.OnMouseUp(e);
                }
            }
        }
    }
}
