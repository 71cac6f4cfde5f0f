/*
 * A work order list built on MainListPanel, which it configures through overrides: section, sync
 * key, column defaults, bulk-edit support and a category panel. That category panel gets four
 * filter rows whose titles show counts from the work order manager, and selecting any row reruns
 * the filter. Row clicks look up the work order by id and raise ValueChanged. Bulk editing creates
 * new work orders with temporary ids above the stored ones, then collects the edited work orders
 * into a save dialog.
 */
using Prilatix;
using static Prilatix.MenuManager;
using Eto.Drawing;
using Eto.Forms;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenlaVio
{
    public partial class WorkOrderListPanel : MainListPanel
    {
        public override Section Section { get { return Section.WorkOrder; } }

        public override String SyncKey => "wo";

        protected override String AddButtonLabel => "+ " + Language.Translate("prilatix_add_wo");

        protected override bool CategoryPanelSupported
        {
            get
            {
                return true;
            }
        }

        protected override ColumnsConfig DefaultSectionColumns => WorkOrderColumns.Columns;

        /// <summary>
        /// Returns null, so this panel supplies no filter-scope items; ObjectFilterScope below
        /// likewise returns -1.
        /// </summary>
        protected override List<ListItem> FilterScopes
        {
            get
            {
                return null;
            }
        }

        protected override int ObjectFilterScope
        {
            get
            {
                return -1;
            }
        }

        protected override RadioButtonList RadioGroup
        {
            get
            {
                // The radio list is built on first access and cached in _radioGroup, so the
                // SelectedKeyChanged handler is attached once rather than on every get.
                if (_radioGroup == null)
                {
                    _radioGroup = new RadioButtonList
                    {
                        Spacing = new Size(20, 5),
                        TextColor = ColorHelper.DetailTitleColor,
                    };

                    this._radioGroup.SelectedKeyChanged += new EventHandler<EventArgs>(this.RadioGroupSelectedKeyChanged);
                }
                return _radioGroup;
            }
        }

        protected override DbSetting.Id SelectedColsId
        {
            get
            {
                return DbSetting.Id.WorkOrderSelectedCols;
            }
        }

        protected override CellStyle SmallCell => CellStyle.WorkOrder;

        protected override bool SupportsBulkEdit
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Uses an as cast, so this is null if BaseManager is not a MainWorkOrderManager;
        /// InitAsyncInternal passes that type to the base Init.
        /// </summary>
        private MainWorkOrderManager Manager
        {
            get
            {
                return BaseManager as MainWorkOrderManager;
            }
        }

        public WorkOrderListPanel(MainListPanel.SizeMode mode) : base(mode)
        {
        }

        public override void GenerateTabs()
        {
            int counter = 0;
            // The four filter rows are built and added to the categories panel only once; later
            // calls only rewrite their titles and icons, so the counts stay current without adding
            // a second section.
            if (this.tabFilter == null)
            {
                this.tabFilter = new ListCategoryPanel.Section("", "");
                counter = 0;
                while (counter < 4)
                {
                    var row = new ListCategoryPanel.Section.VerticalTabBar.Row();
                    // Ids 0 to 3 pick each row's title and icon in the switch below, while every
                    // row's action calls FilterRefresh with the same arguments.
                    row.Id = counter;
                    row.Action = () =>
                    {
                        this.FilterRefresh(false, true);
                    };
                    this.tabFilter.VerticalBar.controls.Add(row);
                    counter++;
                }
                this.tabFilter.Refresh();
                this.CategoriesPanel.AddSection(this.tabFilter);
            }
            foreach (ListCategoryPanel.Section.VerticalTabBar.Row control in this.tabFilter.VerticalBar.controls)
            {
                Object id = control.Id;
                // Rows whose Id is not a boxed int are skipped, and ids outside 0 to 3 match no
                // case and keep their old title.
                if (!(id is int))
                {
                    continue;
                }
                counter = (int)id;
                switch (counter)
                {
                    case 0:
                        {
                            // Each title is a translated label followed by a count in parentheses;
                            // for example, a label "All" with AllCount 12 gives "All (12)".
                            control.Title = String.Format("{0} ({1})", Language.Translate("prilatix_request_all_lbl"), this.Manager.AllCount);
                            control.Icon = "RenlaVio.Resources.filter.align-justify.png";
                            break;
                        }
                    case 1:
                        {
                            control.Title = String.Format("{0} ({1})", Language.Translate("preferential_not_assigned"), this.Manager.NotAssignedCount);
                            control.Icon = "RenlaVio.Resources.filter.user-minus.png";
                            break;
                        }
                    case 2:
                        {
                            control.Title = String.Format("{0} ({1})", Language.Translate("prilatix_default_my"), this.Manager.MyCount);
                            control.Icon = "RenlaVio.Resources.filter.user-check.png";
                            break;
                        }
                    case 3:
                        {
                            control.Title = String.Format("{0} ({1})", Language.Translate("preferential_listing_other_api"), this.Manager.OtherCount);
                            control.Icon = "RenlaVio.Resources.filter.user-friends.png";
                            break;
                        }
                }
            }
            this.tabFilter.Refresh();
        }

        public override async System.Threading.Tasks.Task InitAsyncInternal()
        {
            await base.Init<MainWorkOrderManager>(false);
        }

        public override void RowClicked(String position, Boolean doubleClick)
        {
            try
            {
                // The position is the work order id as text. A non-numeric position, or an id
                // missing from SearchItems (which makes [0] throw), lands in the empty catch and
                // the click does nothing.
                Int32 order_id = Convert.ToInt32(position);
                var selectedOrder = this.Manager.SearchItems.Where(arg => order_id == arg.id).ToList()[0];
                ValueChanged?.Invoke(doubleClick, new Prilatix.EventArgs.Object(selectedOrder));
            }
            catch { }
        }

        /// <summary>
        /// This override and the three below forward to the generic base versions with WorkOrder as
        /// the item type.
        /// </summary>
        public override void UpdateTableData()
        {
            base.UpdateTableData<WorkOrder>();
        }

        protected override async void AddNewBulkRecord()
        {
            await base.AddNewBulkRecord<WorkOrder>();
        }

        protected override async void AddNewBulkRecordFromFilter()
        {
            await base.AddNewBulkRecordFromFilter<WorkOrder>();
        }

        protected override void ContinueBulkEditing()
        {
            base.ContinueBulkEditing<WorkOrder>();
        }

        protected override OBJECT NewItem<OBJECT>()
        {
            // Any OBJECT is created through its parameterless constructor, but only a WorkOrder is
            // set up and returned; any other type gives default.
            OBJECT newItem = (OBJECT)Activator.CreateInstance(typeof(OBJECT));
            if (newItem is WorkOrder)
            {
                // Picks, among the edited cells, the new unsaved work order with the highest id,
                // if there is one.
                var lastWo = Table.EditedCells.Where(arg => arg.Value.Item as WorkOrder != null && (arg.Value.Item as WorkOrder).mobile_sync == Prilatix.Enums.ObjectStatus.New).Select(arg => arg.Value.Item as WorkOrder).OrderByDescending(arg => arg.id).FirstOrDefault();
                var newWorkOrder = (newItem as WorkOrder);
                // With no unsaved new work order yet, the id starts at the highest stored id plus
                // 123456. For example, 10 as that id gives 123466, and the next new row then
                // gets 123468.
                newWorkOrder.id = lastWo != null ? lastWo.id + 2 : PrilatixRepository.MaxId<WorkOrder>() + 123456;
                newWorkOrder.mobile_sync = Prilatix.Enums.ObjectStatus.New;
                // New work orders get status_id 1, the current user as solver only when that user
                // is a solver (otherwise 0), and an empty attachment list.
                newWorkOrder.status_id = 1;
                newWorkOrder.solver_id = PrilatixApp.Config.User.Is_solver ? PrilatixApp.Config.User.id : 0;
                newWorkOrder.files = new List<Prilatix.Attachment>();
                return newItem;
            }
            return default(OBJECT);
        }

        protected override void OnRightClick(Object sender, Object obj)
        {
            try
            {
                // Only WorkOrder objects get a context menu. Its callback refreshes this panel,
                // and it is placed on the parent, or on this panel when there is no parent. Any
                // exception is swallowed.
                WorkOrder wo = obj as WorkOrder;
                if (wo != null)
                {
                    WorkOrderContextMenu.Show(wo, () =>
                    {
                        this.Refresh(false);
                    }, Parent ?? this, sender);
                }
            }
            catch { }
        }

        protected override void ShowBulkSaveDialog()
        {
            // Keeps only the edited cells with at least one cell uuid, then drops any item that is
            // not a WorkOrder.
            var editedWorkOrders = Table.EditedCells.Where(arg => arg.Value.CellUuids != null && arg.Value.CellUuids.Count > 0).ToList().Select(arg => arg.Value.Item).Where(arg => arg is WorkOrder).Select(arg => arg as WorkOrder).ToList();
            var bulkSaveDialog = new BulkSaveDialog<WorkOrder, Int32>(this.ListingTitle.Text, "api/workorder", "api/workorder/mdevice/", editedWorkOrders);
            // Continue and Finish in the dialog route back to this panel's bulk-editing handlers.
            bulkSaveDialog.ContinueAction = this.ContinueBulkEditing;
            bulkSaveDialog.FinishAction = this.FinishBulkEditing;
            // The modal dialog is started over the table without being awaited, so this method
            // returns at once.
            bulkSaveDialog.ShowModalAsync(this.Table);
        }
    }
}
