/*
 * Builds a listing screen as a horizontal stack: a fixed-width tool panel on the left and, on the
 * right, a column that stacks a toolbar, a wrapping row of active filters, and a splitter with the
 * grid on one side and the selected item's detail on the other. Almost all state lives in a
 * ListingViewModel reached through DataContext, and InitLayout wires two-way bindings so toggle
 * states, visibility, selection and splitter position follow it. Mouse handlers are attached in
 * OnLoad and detached in OnUnLoad, and most of them cast DataContext and do nothing when it is not
 * a ListingViewModel. Two bound properties react to the view model: NewRecordType swaps the add
 * icon and tooltip, and IsMultiSaving shows or hides the main window's busy indicator.
 */
using System;
using RenlaVio.v2.Controls.Listing;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Models;
using RenlaVio.v2.ViewModels.Listing;
using RenlaVio.v2.Views.Detail;
using Eto.Drawing;
using Eto.Forms;
using Splitter = RenlaVio.v2.Controls.Listing.Splitter;
using NewRecordViewType = Prilatix.KeyValueDb.NewRecordViewType;

namespace RenlaVio.v2.Views.Listing
{
    /// <summary>
    ///  View for ListingViewModel
    /// </summary>
    public class ListingView : StackLayout
    {
        #region variables

        /// <summary>
        /// Shared by the search box, both add panels and the bulk-add panel so the toolbar items
        /// line up at one height.
        /// </summary>
        private const int ToolbarHeight = 35;
      
        //main
        private StackLayout addRecordCatalogPanel;
        private ImageView addRecordCatalogIcon;
        private Label addRecordCatalogLbl;
        private StackLayout addRecordPanel;
        private ImageView addRecordBtn;
        private ImageView addRecordMenu;
        /// <summary>
        /// Visible only while BulkEdit is on, through its binding. It sits inside bulkAddBorder,
        /// which follows CanCreateRecord, so the icon shows only when both are true.
        /// </summary>
        private Panel addRecordForBulkEdit;
        private ListingDetailContainer detailPanel;
        private ActionToggleButton editColsBtn;
        private ActionToggleButton editTableBtn;
        private ActionToggleButton filterMenuBtn;
        private ActionToggleButton filterMoreBtn;
        /// <summary>
        /// Created on the first filter-menu click and reused for later clicks.
        /// </summary>
        private EditFilterDropDownButton filterPopup;
        private FilterWrapLayout filterWrapLayout;
        private StackLayoutItem leftPanelStackItem;
        private MainGridView mainPanel;
        private StackLayoutItem mainPanelStackItem;
        private DynamicLayout rootLayout;
        private SearchBoxView searchBox;
        /// <summary>
        /// The project's own Splitter from the alias above, not Eto's control of the same name.
        /// </summary>
        private Splitter splitter;
        private Panel splitterPanel;
        private ToolPanelView toolPanel;
        private NewRecordViewType _newRecordType;
        private bool _isMultiSaving;

        #endregion

        #region events

        /// <summary>
        /// Bound two-way to the view model's NewRecordType. ChangeIcon runs only on a real change.
        /// If the bound value equals the field's starting value, the icon stays as InitLayout set
        /// it and no tooltip is applied.
        /// </summary>
        public NewRecordViewType NewRecordType
        {
            get { return _newRecordType; }
            set
            {
                if (_newRecordType != value)
                {
                    _newRecordType = value;
                    ChangeIcon();
                }
            }
        }

        /// <summary>
        /// Maps each add mode to an icon and a translated tooltip. The tooltip goes on
        /// addRecordPanel rather than the button, so hovering the icon, label or caret shows it.
        /// Modal and Tab share the plus icon and differ only in tooltip. A value with no case
        /// leaves both untouched.
        /// </summary>
        private void ChangeIcon()
        {
            switch (NewRecordType)
            {
                case NewRecordViewType.Modal:
                    addRecordBtn.Image = ResourcesManager.GetImage("ico-plus2");
                    addRecordPanel.ToolTip = Prilatix.Language.Translate("add_modal");
                    break;
               
                case NewRecordViewType.RightPanel:
                    addRecordBtn.Image = ResourcesManager.GetImage("ico-add-record-panel2");
                    addRecordPanel.ToolTip = Prilatix.Language.Translate("add_via_panel");
                    break;
                
                case NewRecordViewType.Row:
                    addRecordBtn.Image = ResourcesManager.GetImage("ico-add-record-row2");
                    addRecordPanel.ToolTip = Prilatix.Language.Translate("add_via_row");
                    break;
                
                case NewRecordViewType.FilterRow:
                    addRecordBtn.Image = ResourcesManager.GetImage("ico-add-record-filter2");
                    addRecordPanel.ToolTip = Prilatix.Language.Translate("add_via_row_filter");
                    break;
                
                case NewRecordViewType.Catalog:
                    addRecordBtn.Image = ResourcesManager.GetImage("ico-add-record-catalog2");
                    addRecordPanel.ToolTip = Prilatix.Language.Translate("add_from_catalog");
                    break;
                case NewRecordViewType.Tab:
                    addRecordBtn.Image = ResourcesManager.GetImage("ico-plus2");
                    addRecordPanel.ToolTip = Prilatix.Language.Translate("add_via_tab");
                    break;

            }
        }

        /// <summary>
        /// Bound to the view model's IsMultiSaving. The change check keeps ShowBusy or HideBusy
        /// from being called twice for the same state. The null-conditional calls make this a no-op
        /// when there is no application instance or main window.
        /// </summary>
        public bool IsMultiSaving
        {
            get { return _isMultiSaving; }
            set
            {
                if (_isMultiSaving != value)
                {
                    _isMultiSaving = value;
                    if (value)
                        PrilatixApplication.PrilatixInstance?.Main?.ShowBusy();
                    else
                        PrilatixApplication.PrilatixInstance?.Main?.HideBusy();

                }
            }
        }
        #endregion

        #region policy

        /// <summary>
        /// Eto Padding order is left, top, right, bottom, so the splitter gets a 10 px gap on the
        /// left and top only.
        /// </summary>
        private Padding SplitterPadding = new Padding(10, 10, 0, 0);
        private Padding ToolbarPadding = new Padding(0, 5, 5, 5);
        private Size ToolbarSpacing = new Size(5, 0);

        #endregion

        /// <summary>
        /// Builds every control and binding up front. The bindings resolve once a DataContext is
        /// assigned.
        /// </summary>
        public ListingView()
        {
            InitLayout();
        }

        #region overrides

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
                
            var vm = DataContext as ListingViewModel;
            // RegisterHandlers is also called in OnLoad, so a view model set before load is
            // reached from both paths.
            if (vm != null)
                vm.RegisterHandlers();

            // request catalog
            if (DataContext is RequestListingViewModel r)
            {
                // Shown only for request listings whose global config has a catalog section that
                // is enabled and whose user has create access to the request catalog. The null
                // check comes first and short-circuits before `enabled` is read. Visible is also
                // bound to CanCreateRecord in InitLayout, so a later change of that property
                // overwrites the value set here.
                addRecordCatalogPanel.Visible =
                    Prilatix.PrilatixApp.Config.GlobalSettings.request.catalog != null &&
                    Prilatix.PrilatixApp.Config.GlobalSettings.request.catalog.enabled &&
                    Prilatix.Acl.Access(Prilatix.Acl.Modules.request_reqCatalog, Prilatix.Acl.Action.Create);
            }
            else
                addRecordCatalogPanel.Visible = false;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The subscriptions here must match the removals in OnUnLoad one for one, or handlers
            // pile up across load and unload cycles.
            filterMenuBtn.MouseUp += FilterMenuBtn_MouseUp;
            filterMoreBtn.MouseUp += FilterMoreuBtn_MouseUp;
            editTableBtn.MouseUp += EditTableBtn_MouseUp;
            editColsBtn.MouseUp += EditColsBtn_MouseUp;
            addRecordBtn.MouseUp += AddRecord_MouseUp;
            // The label shares the button's handler, so clicking either the text or the plus icon
            // creates a record.
            addLabel.MouseUp += AddRecord_MouseUp;
            addRecordMenu.MouseUp += AddRecordMenu_MouseUp;
            addRecordForBulkEdit.MouseUp += AddRecordForBulkEdit;
            addRecordCatalogPanel.MouseUp += AddRecordCatalogPanel_MouseUp;
            (DataContext as ListingViewModel)?.RegisterHandlers();
        }

        /// <summary>
        /// Opens a new non-modal catalog form on each click. It does not consult DataContext, and
        /// it relies on the panel's visibility to limit who can reach it.
        /// </summary>
        private void AddRecordCatalogPanel_MouseUp(object sender, MouseEventArgs e)
        {
            var dlg = new RequestCatalogForm();
            dlg.Show();
        }

        /// <summary>
        /// Detaches every handler added in OnLoad and removes the view model's handlers before the
        /// base unload runs.
        /// </summary>
        protected override void OnUnLoad(EventArgs e)
        {
            filterMenuBtn.MouseUp -= FilterMenuBtn_MouseUp;
            filterMoreBtn.MouseUp -= FilterMoreuBtn_MouseUp;
            editTableBtn.MouseUp -= EditTableBtn_MouseUp;
            editColsBtn.MouseUp -= EditColsBtn_MouseUp;
            addRecordBtn.MouseUp -= AddRecord_MouseUp;
            addLabel.MouseUp -= AddRecord_MouseUp;
            addRecordMenu.MouseUp -= AddRecordMenu_MouseUp;
            addRecordForBulkEdit.MouseUp -= AddRecordForBulkEdit;
            addRecordCatalogPanel.MouseUp -= AddRecordCatalogPanel_MouseUp;
            (DataContext as ListingViewModel)?.RemoveHandlers();
            base.OnUnLoad(e);
        }

        #endregion

        #region action

        Label addLabel;
        /// <summary>
        /// Async void is required by the event signature. The click returns to the UI loop while
        /// CreateItem completes.
        /// </summary>
        private async void AddRecord_MouseUp(object sender, MouseEventArgs e)
        {
            var vm = DataContext as ListingViewModel;
            if (vm != null)
            {
                await vm.CreateItem();
            }
        }

        /// <summary>
        /// The caret asks the view model for an options menu and opens it just under the caret, at
        /// y equal to the image height. When the view model returns no menu or an empty one, it
        /// falls back to the same plain create as the plus button.
        /// </summary>
        private async void AddRecordMenu_MouseUp(object sender, MouseEventArgs e)
        {
            var vm = DataContext as ListingViewModel;
            if (vm != null)
            {
                var ctx = vm.CreateItemOptions();
                if (ctx != null && ctx.Items.Count > 0)
                {
                    ctx.Show(addRecordMenu, new PointF(0f, addRecordMenu.Height));
                }
                else
                    await vm.CreateItem();

            }
        }

        /// <summary>
        /// Runs the view model's bulk-edit creation. It is reachable only while BulkEdit makes the
        /// panel visible.
        /// </summary>
        private async void AddRecordForBulkEdit(object sender, MouseEventArgs e)
        {
            var vm = DataContext as ListingViewModel;
            if (vm != null)
            {
               await vm.CreateItemForBulkEdit();
            }
        }


        // simple image btn

        Panel bulkAddBorder;
        /// <summary>
        /// Thin factory so all toolbar toggles are built the same way from an icon name.
        /// </summary>
        private ActionToggleButton CreateImageBtn(string icon)
        {
            return new ActionToggleButton(icon);
        }

        /// <summary>
        /// Flips column-layout editing. Saving happens only on the way out: true to false calls
        /// SaveColumnsConfig on the grid, while false to true only enters edit mode. The button's
        /// Selected state follows through its two-way binding.
        /// </summary>
        private void EditColsBtn_MouseUp(object sender, MouseEventArgs e)
        {
            var vm = DataContext as ListingViewModel;
            if (vm != null)
            {
                vm.ColumnsConfigEditing = !vm.ColumnsConfigEditing;
                if (!vm.ColumnsConfigEditing)
                {
                    mainPanel.SaveColumnsConfig();
                }
            }
        }

        /// <summary>
        /// Flips bulk edit. The bindings then update the button's selected state and the bulk-add
        /// panel's visibility.
        /// </summary>
        private void EditTableBtn_MouseUp(object sender, MouseEventArgs e)
        {
            var vm = DataContext as ListingViewModel;
            if (vm != null)
                vm.BulkEdit = !vm.BulkEdit;
        }

        /// <summary>
        /// Flips the quick-filter flag, which filterMoreBtn mirrors through its Selected binding.
        /// </summary>
        private void FilterMoreuBtn_MouseUp(object sender, MouseEventArgs e)
        {
            var vm = DataContext as ListingViewModel;
            if (vm != null)
            {
                vm.QuickFilterEnabled = !vm.QuickFilterEnabled;
            }
        }

        /// <summary>
        /// Builds a fresh TableFilter on every click from the view model's current column config,
        /// so the popup always starts from the live layout. ColumnsConfigId is cast explicitly to
        /// int for module_id. The popup's DataContext is reassigned each time so it follows
        /// whichever view model is current.
        /// </summary>
        private void FilterMenuBtn_MouseUp(object sender, MouseEventArgs e)
        {
            var vm = DataContext as ListingViewModel;
            if (vm != null)
            {
                if (filterPopup == null)
                {
                    filterPopup = new EditFilterDropDownButton();
                }

                filterPopup.DataContext = DataContext;

                var tmp = new Prilatix.TableFilter();
                tmp.module_id = (int)vm.ColumnsConfigId;
                tmp.SetConfig(vm.ColumnsConfig);
                tmp.color = PrilatixColors.AccentColor.ToString();
                tmp.custom_cols = true;

                filterPopup.Show(filterMenuBtn, tmp);
            }
        }

        #endregion

        #region private

        /// <summary>
        /// Controls are created before they are bound or placed. The layout is filled in row order:
        /// toolbar, filter row, then splitter.
        /// </summary>
        private void InitLayout()
        {
            
            BackgroundColor = PrilatixColors.DefaultBackground;
            Orientation = Eto.Forms.Orientation.Horizontal;
            rootLayout = new DynamicLayout();
            toolPanel = new ToolPanelView();
            mainPanel = new MainGridView();
            detailPanel = new ListingDetailContainer();

            // The tool panel keeps its natural width, and the root layout item expands to take the
            // rest of the horizontal space.
            leftPanelStackItem = new StackLayoutItem
            {
                Control = toolPanel,
                Expand = false,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            mainPanelStackItem = new StackLayoutItem
            {
                Control = rootLayout,
                Expand = true,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            // Fixing Panel2 keeps the detail side at its size when the window is resized, so the
            // grid absorbs the change.
            splitter = new Splitter
            {
                Panel1 = mainPanel,
                Panel2 = detailPanel,
                FixedPanel = SplitterFixedPanel.Panel2
            };

            splitterPanel = new Panel { 
                Style = "splitterPanelBorder",
                Content = splitter, Padding = SplitterPadding, BackgroundColor = PrilatixColors.ListingBackground };

            searchBox = new SearchBoxView { Height = ToolbarHeight };
            filterWrapLayout = new FilterWrapLayout();

            filterMenuBtn = CreateImageBtn("btn-filter-menu");
            filterMoreBtn = CreateImageBtn("btn-filter-more");
            editTableBtn = CreateImageBtn("btn-edit-table");
            editColsBtn = CreateImageBtn("btn-edit-layout");

            filterWrapLayout.BindDataContext(c => c.Filters, (ListingViewModel m) => m.TableFilters,
                DualBindingMode.TwoWay);

            filterMoreBtn.BindDataContext(c => c.Selected, (ListingViewModel m) => m.QuickFilterEnabled,
                DualBindingMode.TwoWay);
            editTableBtn.BindDataContext(c => c.Selected, (ListingViewModel m) => m.BulkEdit,
                DualBindingMode.TwoWay);
            editColsBtn.BindDataContext(c => c.Selected, (ListingViewModel m) => m.ColumnsConfigEditing,
                DualBindingMode.TwoWay);

            // The detail panel and the splitter are both bound to SelectedItem, so selecting a row
            // feeds the detail view and the splitter's own item state from one source.
            detailPanel.BindDataContext(c => c.Item, (ListingViewModel m) => m.SelectedItem, DualBindingMode.TwoWay);

            splitter.BindDataContext(c => c.Item, (ListingViewModel m) => m.SelectedItem, DualBindingMode.TwoWay);
            // The two-way binding lets a user-dragged divider position be written back to the view
            // model.
            splitter.BindDataContext(c => c.Position, (ListingViewModel m) => m.SplitterPosition, DualBindingMode.TwoWay);
            splitter.BindDataContext(c => c.ViewMode, (ListingViewModel m) => m.ViewMode,
                DualBindingMode.TwoWay);
            splitter.BindDataContext(c => c.PreviewSupported, (ListingViewModel m) => m.PreviewSupported,
                DualBindingMode.TwoWay);
            splitter.BindDataContext(c => c.DetailSupported, (ListingViewModel m) => m.DetailSupported,
                DualBindingMode.TwoWay);

            addRecordBtn = new ImageView
            {
                Image = ResourcesManager.GetImage("ico-plus2"),
                Cursor = Cursors.Pointer,
                Size = new Size(24,24)
            };
            
            addRecordMenu = new ImageView
            {
                Image = ResourcesManager.GetImage("ico-caret-down"),
                Cursor = Cursors.Pointer
            };

            addLabel = new Label { Font = FormHelper.PoppinsSemiBold11, Text = Prilatix.Language.Translate("prilatix_default_add"), TextColor = Colors.White, Cursor = Cursors.Pointer };

            // Icon, label and caret in one accent-coloured rounded strip. Its visibility follows
            // CanCreateRecord.
            addRecordPanel = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                BackgroundColor = PrilatixColors.AccentColor,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Padding(6,0,4,0),
                Spacing = 5,
                Height = ToolbarHeight,
                Items = { addRecordBtn, addLabel, addRecordMenu }
            };

            addRecordPanel.BindDataContext(c => c.Visible, (ListingViewModel m) => m.CanCreateRecord, DualBindingMode.TwoWay);
            addRecordPanel.Rounded(4);
            addRecordCatalogIcon = new ImageView
            {
                Image = ResourcesManager.GetImage("ico-plus2"),
                Cursor = Cursors.Pointer,
                Size = new Size(24,24)
            };
            addRecordCatalogLbl = new Label
            {
                Font = FormHelper.PoppinsSemiBold11,
                Text = Prilatix.Language.Translate("add_from_catalog"),
                TextColor = Colors.White,
                Cursor = Cursors.Pointer
            };
            addRecordCatalogPanel = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                BackgroundColor = PrilatixColors.AccentColor,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Padding(6, 0, 4, 0),
                Spacing = 5,
                Height = ToolbarHeight,
                Items =
                {
                    addRecordCatalogIcon,
                    addRecordCatalogLbl
                }
            };
            addRecordCatalogPanel.BindDataContext(c=> c.Visible, (ListingViewModel m) => m.CanCreateRecord, DualBindingMode.TwoWay);
            addRecordCatalogPanel.Rounded(4);
            // The 24 px left padding separates the catalog button from the search box. The 200 px
            // minimum width keeps the translated label from being squeezed.
            var add2 = new Panel
            {
                MinimumSize = new Size(200, 0),
                Content = addRecordCatalogPanel,
                Padding = new Padding(24, 4, 4, 4),
            };
            
            // Mirror of add2 with 24 px on the right, separating it from the toggle buttons, and a
            // 150 px minimum width.
            var add = new Panel
            {
                MinimumSize = new Size(150, 0),
                Content = addRecordPanel,
                Padding = new Padding(4, 4, 24, 4),
            };

            // Starts hidden. The binding below shows it once BulkEdit is true.
            addRecordForBulkEdit = new Panel
            {
                Content = new ImageView
                {
                    Image = ResourcesManager.GetImage("menu_add"),
                    ToolTip = Prilatix.Language.Translate("add_via_row"),
                    Cursor = Cursors.Pointer
                },
                Padding = new Padding(0,0),
                Height = ToolbarHeight,
                Visible = false,
                
            };

            addRecordForBulkEdit.BindDataContext(c => c.Visible, (ListingViewModel m) => m.BulkEdit, DualBindingMode.TwoWay);

            bulkAddBorder = new Panel()
            {
                Content = addRecordForBulkEdit
            };

            // The outer wrapper adds the CanCreateRecord condition on top of the inner BulkEdit
            // one.
            bulkAddBorder.BindDataContext(c => c.Visible, (ListingViewModel m) => m.CanCreateRecord, DualBindingMode.TwoWay);

            Items.Add(leftPanelStackItem);
            Items.Add(mainPanelStackItem);

            //main grid
            rootLayout.BeginVertical(ToolbarPadding, ToolbarSpacing, true, false);
            rootLayout.BeginHorizontal();
            rootLayout.AddCentered(bulkAddBorder, xscale: false, yscale: false, horizontalCenter: false, verticalCenter: true); // bulkEdit add
            rootLayout.Add(searchBox, true, false);
            rootLayout.AddCentered(add2, xscale: false, yscale: false, horizontalCenter: false, verticalCenter: true); // add2
            rootLayout.AddCentered(add, xscale: false, yscale: false, horizontalCenter: false, verticalCenter: true); // add
            rootLayout.Add(filterMenuBtn, false, false);
            rootLayout.Add(editTableBtn, false, false);
            rootLayout.Add(editColsBtn, false, false);
            rootLayout.EndHorizontal();
            rootLayout.EndVertical();
            
            // The filter row stretches horizontally but not vertically, so it takes only the
            // height its filter chips need.
            rootLayout.BeginVertical(new Padding(5,1,5,5), xscale: true, yscale: false);
            rootLayout.Add(filterWrapLayout, true, true);
            rootLayout.EndVertical();

            // The only section with vertical scaling, so the splitter with grid and detail fills
            // the remaining height.
            rootLayout.BeginVertical(xscale: true, yscale: true);
            rootLayout.Add(splitterPanel,true,true);
            rootLayout.EndVertical();
            
            // These bindings drive the property setters above, which apply the icon change and the
            // busy indicator.
            this.BindDataContext(c => c.NewRecordType, (ListingViewModel m) => m.NewRecordType,
                DualBindingMode.TwoWay);
            this.BindDataContext(c => c.IsMultiSaving, (ListingViewModel m) => m.IsMultiSaving,
                DualBindingMode.TwoWay);

        }

        #endregion

        /// <summary>
        /// Moves the grid table's selection forward, using the table's own next-item logic.
        /// </summary>
        public void NextItem()
        {
            mainPanel.Table.NextItem();
        }

        /// <summary>
        /// Moves the grid table's selection back, using the table's own previous-item logic.
        /// </summary>
        public void PrevItem()
        {
            mainPanel.Table.PrevItem();
        }
    }
}
