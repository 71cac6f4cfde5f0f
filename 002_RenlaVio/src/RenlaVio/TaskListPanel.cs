/*
 * Shows Prilatix.Task records in the main list and fits the shared MainListPanel machinery to
 * tasks: the column set, the stored column selection, the cell style, the filter tabs, row-click
 * and right-click handling, and bulk editing. The generic base helpers do the work, and each
 * override only supplies the Task type argument. Manager casts the base manager that
 * Init<MainTaskManager> sets up, and row lookups search its SearchItems. Bulk edits collect in
 * Table.EditedCells, which NewItem reads to pick temporary ids and ShowBulkSaveDialog reads to
 * choose the records sent to the task API endpoints.
 */
using Prilatix;
using Eto.Forms;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio
{
    /// <summary>
    /// Task listing: three fixed filter tabs, bulk editing of Prilatix.Task records, and a context
    /// menu on right-click. No scope list or radio group is offered, so ObjectFilterScope is -1.
    /// </summary>
    public class TaskListPanel : MainListPanel
    {
        public override MenuManager.Section Section => MenuManager.Section.Task;
        public override string SyncKey => "task";
        protected override string AddButtonLabel => "+ " + Language.Translate("req_task_add_lbl");
        protected override bool CategoryPanelSupported => true;
        protected override ColumnsConfig DefaultSectionColumns => TaskColumns.Columns;
        protected override List<ListItem> FilterScopes => null;
        protected override int ObjectFilterScope => -1;
        protected override RadioButtonList RadioGroup => null;
        protected override DbSetting.Id SelectedColsId => DbSetting.Id.TaskSelectedCols;
        protected override CellStyle SmallCell => CellStyle.Task;
        protected override bool SupportsBulkEdit => true;
        /// <summary>
        /// This is null when BaseManager is not a MainTaskManager, so RowClicked depends on
        /// InitAsyncInternal having run first. Any exception that follows from a null manager is
        /// swallowed there.
        /// </summary>
        MainTaskManager Manager => BaseManager as MainTaskManager;

        public TaskListPanel(SizeMode mode)
           : base(mode)
        {
        }

        public override void GenerateTabs()
        {
            // The section is built once, and later calls leave the existing one in place, so the
            // rows are not added again when the tabs are regenerated.
            if (tabFilter == null)
            {
                tabFilter = new ListCategoryPanel.Section(Language.Translate("req_proposal_status_lbl"));
                var row = new ListCategoryPanel.Section.VerticalTabBar.Row();
                row.Title = Language.Translate("prilatix_task_my_open_lbl");
                row.Icon = "RenlaVio.Resources.filter.user-alt.png";
                row.Action = (() =>
                {
                    this.FilterRefresh(false);
                });
                tabFilter.AddTabItem(row);

                row = new ListCategoryPanel.Section.VerticalTabBar.Row();
                row.Title = Language.Translate("prilatix_task_open_lbl");
                row.Icon = "RenlaVio.Resources.filter.users.png";
                row.Action = (() =>
                {
                    this.FilterRefresh(false);
                });
                tabFilter.AddTabItem(row);

                row = new ListCategoryPanel.Section.VerticalTabBar.Row();
                row.Title = Language.Translate("prilatix_task_all_lbl");
                row.Icon = "RenlaVio.Resources.filter.tasks.png";
                row.Action = (() =>
                {
                    this.FilterRefresh(false);
                });
                tabFilter.AddTabItem(row);

                // The section is refreshed after all three rows are added and only then attached
                // to the categories panel.
                tabFilter.Refresh();
                CategoriesPanel.AddSection(tabFilter);
            }
        }

        public override async Task InitAsyncInternal()
        {
            await Init<MainTaskManager>();
        }

        public override void RowClicked(string position, bool doubleClick)
        {
            try
            {
                // position holds the row id as text. A non-numeric value throws, and the empty
                // catch below ignores the click.
                int id = Convert.ToInt32(position);
                // For id 42, the first SearchItems entry with id 42 is taken. If none matches, the
                // [0] index throws and no event is raised.
                var item = Manager.SearchItems.Where(arg => id == arg.id).ToList()[0];
                // The bool tells subscribers whether the click was a double click, and the found
                // task is wrapped as the event payload.
                this.ValueChanged?.Invoke(doubleClick, new Prilatix.EventArgs.Object(item));
            }
            catch { }
        }

        public override void UpdateTableData()
        {
            UpdateTableData<Prilatix.Task>();
        }

        protected override async void AddNewBulkRecord()
        {
            await AddNewBulkRecord<Prilatix.Task>();
        }

        protected override async void AddNewBulkRecordFromFilter()
        {
            await AddNewBulkRecordFromFilter<Prilatix.Task>();
        }

        protected override void ContinueBulkEditing()
        {
            ContinueBulkEditing<Prilatix.Task>();
        }

        /// <summary>
        /// Returns null for any type other than Prilatix.Task. A new task gets a temporary id, is
        /// marked New, gets status 10, and is assigned to the current user only when that user is a
        /// solver (otherwise solver_id is 0).
        /// </summary>
        protected override OBJECT NewItem<OBJECT>()
        {
            OBJECT item = new OBJECT();
            if (item is Prilatix.Task)
            {
                // Only edited items that are tasks with mobile_sync New count here. For any other
                // item the ?. access yields null, which never equals New, so it is skipped.
                var filteredTasks = Table.EditedCells.Where(arg => (arg.Value.Item as Prilatix.Task)?.mobile_sync == Enums.ObjectStatus.New).Select(arg => arg.Value.Item as Prilatix.Task);
                var orderedTasks = filteredTasks.OrderByDescending(arg => arg.id);
                // Each further temporary id is the highest pending id plus 2. With no pending
                // tasks it is the highest stored task id plus 123456, so with 10 as that id the
                // ids are 123466, 123468, and so on.
                var lastTask = orderedTasks.FirstOrDefault();
                (item as Prilatix.Task).id = lastTask != null ? lastTask.id + 2 : PrilatixRepository.MaxId<Prilatix.Task>() + 123456;
                (item as Prilatix.Task).mobile_sync = Enums.ObjectStatus.New;
                (item as Prilatix.Task).solver_id = PrilatixApp.Config.User.Is_solver ? PrilatixApp.Config.User.id : 0;
                (item as Prilatix.Task).status = 10;
                return item;
            }
            else
                return default;
        }

        protected override void OnRightClick(object sender, object obj)
        {
            try
            {
                // Right-clicks on anything that is not a task are ignored.
                if (obj is Prilatix.Task item)
                {
                    // The menu gets a callback that reloads the list and is anchored to the parent
                    // control when there is one. Any exception is discarded.
                    TaskContextMenu.Show(item, () => Refresh(), this.Parent ?? this, sender);
                }
            }
            catch { }
        }

        protected override void ShowBulkSaveDialog()
        {
            // Only records with at least one changed cell, meaning a non-empty CellUuids, are
            // offered for saving. Items of other types are dropped by the type filter.
            var tasksToShow = Table.EditedCells.Where(arg => arg.Value.CellUuids!=null && arg.Value.CellUuids.Count>0).Select(arg => arg.Value.Item).ToList().Where(arg => arg is Prilatix.Task).Select(arg => arg as Prilatix.Task).ToList();
            // The dialog gets the task endpoints and int as its second type argument, with
            // ContinueBulkEditing and FinishBulkEditing as its continue and finish actions.
            var dlg = new BulkSaveDialog<Prilatix.Task, int>(ListingTitle.Text, "api/task", "api/task/mdevice/", tasksToShow) { ContinueAction = ContinueBulkEditing, FinishAction = FinishBulkEditing };
            // The modal dialog is shown with Table as its owner and is not awaited, so this method
            // returns before the user answers.
            dlg.ShowModalAsync(Table);
        }
    }
}
