/*
 * Drives the task listing. It builds three filter segments with ids 0, 1 and 2, marks the one
 * matching Model.FilterTagId as selected, and labels each with a count from the shared
 * MainTaskManager. Picking a segment stores its id, resets the manager's paging offset and
 * refreshes the list. CreateItemFromFilter creates and locally saves a new task on a pool thread,
 * wraps it in a TaskManager registered in ManagerCache, and hands it to AddFromFilter, toggling
 * IsLoading on the UI thread.
 */
using Prilatix;
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using Eto.Forms;
using Grpc.Core.Logging;
using ValroRo;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Listing
{
    public class TaskListingViewModel : ListingViewModel<Prilatix.Task>
    {
        /// <summary>
        /// The same instance passed to the base constructor; kept here for its per-filter counts
        /// and its LimitOffset.
        /// </summary>
        private MainTaskManager taskManager;
        protected new ITaskService service
        {
            get { return base.service as ITaskService; }
            set { base.service = value; }
        }
        public TaskListingViewModel(MainTaskManager mnager) : base(mnager)
        {
            taskManager = mnager;
            service = new TaskService();
            CanCreateRecord = Acl.Access(Acl.Modules.task_record, Acl.Action.Create);
        }

        /// <summary>
        /// The three count properties write through to the TaskListing model and notify only when
        /// the value actually changes.
        /// </summary>
        public int AllCount
        {
            get { return Model.AllCount; }
            set { if (Model.AllCount != value) { Model.AllCount = value; OnPropertyChanged("AllCount"); } }
        }
        public int MyCount
        {
            get { return Model.MyCount; }
            set { if (Model.MyCount != value) { Model.MyCount = value; OnPropertyChanged("MyCount"); } }
        }
        public int MyOpenCount
        {
            get { return Model.MyOpenCount; }
            set { if (Model.MyOpenCount != value) { Model.MyOpenCount = value; OnPropertyChanged("MyOpenCount"); } }
        }

        /// <summary>
        /// Null when _model is not a TaskListing, so the filter and count code depends on the base
        /// creating that type.
        /// </summary>
        public new TaskListing Model { get { return _model as TaskListing; } }

        protected override bool SupportAddFromFilter { get { return true; } }

        protected override async Task<ColumnsConfig> CreateColumnsConfig()
        {
            return await Task.Run(() =>
            {
                return TaskColumns.Create();
            });
        }

        protected override async Task<Prilatix.Task> CreateReturnItem(bool notify = true)
        {
            // Created with TaskLink.Undefined and 0, then saved locally before being returned. The
            // notify flag passes straight through, and CreateItemFromFilter passes false.
            var newTask = await service.Create(TaskLink.Undefined, 0);
            await service.SaveLocal(newTask, notify, false);
            return newTask;
        }

        protected override void InitFilter()
        {
            Model.FilterItems = new List<BaseToolGroup>();
            Model.Filter = new SegmentToolGroup()
            {
                Title = Language.Translate("req_proposal_status_lbl"),
                TableAction = BaseToolGroup.TableClickAction.Refresh,
                Items = new List<BaseToolItem>()
            };
            // Segment ids must match the ids given to taskManager.GetCount in SetCounts and the
            // FilterTagId compared in RefreshFilter: 0 is my open, 1 is open, 2 is all.
            Model.Filter.Items.Add(Model.FilterMyOpen = CreateFilterItem(0, "prilatix_task_my_open_lbl", "ico-filter-task-my-open"));
            Model.Filter.Items.Add(Model.FilterMy = CreateFilterItem(1, "prilatix_task_open_lbl", "ico-filter-task-all-open"));
            Model.Filter.Items.Add(Model.FilterAll = CreateFilterItem(2, "prilatix_task_all_lbl", "ico-filter-task-all"));
            Model.FilterItems.Add(Model.Filter);
        }

        protected override void RefreshFilter()
        {
            foreach (var item in Model.Filter.Items)
            {
                SegmentToolItem ci = item as SegmentToolItem;
                if (ci != null)
                    ci.Selected = (ci.Id is int && (int)ci.Id == Model.FilterTagId);
            }
        }

        protected override void SetCounts()
        {
            MyOpenCount = taskManager.GetCount(0);
            MyCount = taskManager.GetCount(1);
            AllCount = taskManager.GetCount(2);
            // DefaultTitle keeps the bare label, so repeated calls do not stack counts; a label
            // "X" with MyOpenCount 5 becomes "X (5)".
            Model.FilterMyOpen.Title = Model.FilterMyOpen.DefaultTitle + " (" + MyOpenCount.ToString() + ")";
            Model.FilterMy.Title = Model.FilterMy.DefaultTitle + " (" + MyCount.ToString() + ")";
            Model.FilterAll.Title = Model.FilterAll.DefaultTitle + " (" + AllCount.ToString() + ")";
        }

        private SegmentToolItem CreateFilterItem(int id, string stringRef, string imageRef = null)
        {
            return new SegmentToolItem()
            {
                Id = id,
                DefaultTitle = Language.Translate(stringRef),
                Title = Language.Translate(stringRef),
                IconResource = imageRef,
                Command = new Command()
                {
                    ExecuteCmd = async (obj) =>
                    {
                        Model.FilterTagId = id;
                        // Resetting the offset makes the refresh start at the first page of the
                        // newly chosen filter.
                        taskManager.LimitOffset = 0;
                        await Refresh(false);
                    }
                }
            };
        }

        public override Task CreateItemFromFilter()
        {
            // The body runs on the thread pool, so each change to IsLoading is marshalled through
            // Application.Instance.Invoke.
            return Task.Run(async () =>
            {
                try
                {
                    Application.Instance.Invoke(() => { IsLoading = true; });
                    Prilatix.Task item = await CreateReturnItem(false);
                    if (item != null)
                    {
                        // The manager is built only after link is set, so it wraps the item with
                        // that value.
                        item.link = 2;
                        var manager = new Prilatix.TaskManager(item);
                        await manager.SetObject(item, true);
                        // Registered under item.Key before AddFromFilter, so the listing can find
                        // this manager by the item's key.
                        ManagerCache.Add(item.Key, manager);
                        await AddFromFilter(manager, item);
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception e)
                {
                    // Other exceptions surface as ErrorNotification text while cancellation stays
                    // silent; finally clears IsLoading in every case.
                    ErrorNotification = e.Message;
                }
                finally
                {
                    Application.Instance.Invoke(() => { IsLoading = false; });
                }
            });
        }
    }
}
