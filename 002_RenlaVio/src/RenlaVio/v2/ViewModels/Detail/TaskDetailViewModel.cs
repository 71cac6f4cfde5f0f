/*
 * Drives the task detail page: it loads a task's primary tab manager, edit info, fills and server
 * copy in parallel, then publishes them to bindable properties. Init branches on the object. A
 * null task clears the view, an id of 0 only builds a manager, and any other task starts the
 * concurrent loads under a linked cancellation token. After those loads it swaps in a locally
 * reloaded copy when the server's UPDATED_AT differs. Local saves of a fill for this task, and
 * sync runs that touch fills, refresh the fill list and its count through RefreshList.
 */
using Prilatix;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenlaVio.v2.Services;
using Eto.Forms;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Detail
{

    /// <summary>
    /// ViewModel for Task detail page
    /// </summary>
    public class TaskDetailViewModel : DetailViewModel<Prilatix.Task>
    {
        /// <summary>
        /// Set from Fills.Count in Init and from the RefreshList result on later refreshes.
        /// </summary>
        private int _fillCount;
        private FilterCollection<IListItem> _fills;
        private bool _isFillListVisible;

        /// <summary>
        /// Total number of fills related to current task
        /// </summary>
        public int FillCount
        {
            get => _fillCount; set
            {
                if (_fillCount != value)
                {
                    _fillCount = value;
                    OnPropertyChanged("FillCount");
                }
            }
        }

        /// <summary>
        /// Fills
        /// </summary>
        public FilterCollection<IListItem> Fills { get { return _fills; } set { if (_fills != value) { _fills = value; OnPropertyChanged(); } } }

        /// <summary>
        /// Fill list visibility - shown when object is not new and user has acl
        /// </summary>
        public bool IsFillListVisible
        {
            get => _isFillListVisible; set
            {
                if (_isFillListVisible != value)
                {
                    _isFillListVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Get/Sets the Task object used for details page
        /// </summary>
        public new Prilatix.Task Object
        {
            // Hides the base property with a typed view; the cast yields null if the base holds
            // some other type.
            get => base.Object as Prilatix.Task; set => base.Object = value;
        }

        /// <summary>
        /// Manager for first primary tab for task
        /// </summary>
        public TaskManager PrimaryTabManager
        {
            // The getter casts, so a manager of another type reads as null.
            get => base.PrimaryTabManager as TaskManager; set
            {
                if (base.PrimaryTabManager != value)
                {
                    base.PrimaryTabManager = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// TableId used to get notes and attachment for task
        /// </summary>
        public override int? TableId => 23;

        protected override Acl.Modules AclModule => Acl.Modules.task_record;

        protected override bool IsReadOnly => false;

        protected new ITaskService service
        {
            // Typed view over the base service; the constructor sets it to a TaskService.
            get => base.service as ITaskService;
            set => base.service = value;
        }

        public TaskDetailViewModel(bool _isListingPanel) : base(_isListingPanel)
        {
            service = new TaskService();
        }

        protected override ObjectBaseManager CreateManager(string prefix = "")
        {
            // No task means no manager; otherwise the manager wraps the current task.
            if (Object == null)
                return null;
            return new TaskManager(Object);
        }

        /// <summary>
        /// Initializes the context that detail use to inilize its values
        /// </summary>
        /// <param name="cancelToken">Cancel token</param>
        /// <returns></returns>
        protected override async Task Init(CancellationToken cancelToken)
        {
            try
            {
                // A null task clears the title fields, manager and fills, then returns before
                // anything is loaded.
                if (Object == null)
                {
                    Title = "";
                    SubTitle = "";
                    EditInfo = "";
                    PrimaryTabManager = null;
                    Fills?.Clear();
                    //no need to call base init since we are not updating its values
                    return;
                }

                // Id 0 marks an unsaved task: only the manager is built, and titles, edit info and
                // fills keep their previous values.
                if (Object.id == 0)
                {
                    ObjectBaseManager taskManager = await GetManager();
                    PrimaryTabManager = (TaskManager)taskManager;
                    //no need to call base init since we are not updating its values
                    return;
                }

                // Only a task still New locally can be deleted. The title is the translated
                // new-task text, or "CDT-" plus the number, so num 42 gives "CDT-42".
                DeleteEnabled = Object.mobile_sync == Enums.ObjectStatus.New;
                Title = Object.mobile_sync == Enums.ObjectStatus.New ? Language.Translate("task_new_task") : "CDT-" + Object.num.ToString();
                SubTitle = Object.name;
                EditInfo = "";

                IsLoading = true;

                // All later cancellation checks in Init use this linked token.
                var linkedTokenSource = HandleCancelationToken(cancelToken);

                await Task.Delay(200);
                // A cancellation requested during the 200 ms wait stops Init before any load
                // starts.
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                var primaryTab = GetManager();
                var editInfo = Task.Run(() => UpdateEditInfo(Object.created_by, Object.updated_by, Object.created_at, Object.UPDATED_AT));
                // Object is checked again because this runs later on another thread; -1 is passed
                // if it has become null.
                var fills = Task.Run(() => BaseFill.GetTaskFills(Object != null ? Object.id : -1, 0));
                // Only an Unmodified task is fetched from the service. In other states a completed
                // null task stands in, so WhenAll and the later await still work.
                var getTask = Task.FromResult<Prilatix.Task>(null);
                if (Object.mobile_sync == Enums.ObjectStatus.Unmodified)
                {
                    getTask = service.Get(Object.id, linkedTokenSource);
                }

                // Any failure or cancellation in the parallel loads turns into false, and the view
                // is then left unchanged; IsLoading stays set only on cancellation.
                bool allTasksFinished = await Task.Run(async () =>
                {
                    //try await for all
                    try
                    {
                        await Task.WhenAll(primaryTab, editInfo, getTask, fills);
                        linkedTokenSource.Token.ThrowIfCancellationRequested();
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }, linkedTokenSource.Token);

                if (!allTasksFinished)
                {
                    // Cancellation is rethrown here, which leaves IsLoading set; any other failure
                    // clears the loading state and keeps the previous data.
                    linkedTokenSource.Token.ThrowIfCancellationRequested();
                    IsLoading = false;
                    return;
                }

                // These results are read only after WhenAll has succeeded, so Result does not
                // block.
                EditInfo = editInfo.Result;
                PrimaryTabManager = (TaskManager)primaryTab.Result;
                linkedTokenSource.Token.ThrowIfCancellationRequested();
                // Fills is created once and then cleared and refilled rather than replaced, so
                // bindings keep the same collection instance.
                if (Fills == null)
                {
                    Fills = new FilterCollection<IListItem>();
                }
                Fills.Clear();
                Fills.AddRange(fills.Result);
                FillCount = Fills.Count;
                linkedTokenSource.Token.ThrowIfCancellationRequested();
                IsLoading = false;

                //make sure we are in the task
                if (Object.mobile_sync != Enums.ObjectStatus.New)
                {

                    // getTask already finished inside WhenAll, so this await only reads it. A
                    // server copy with a different UPDATED_AT is reloaded from the local database
                    // and pushed to both the manager and Object.
                    Prilatix.Task task = await getTask;
                    linkedTokenSource.Token.ThrowIfCancellationRequested();
                    if (task != null && Object.UPDATED_AT != task.UPDATED_AT)
                    {
                        //refresh local data
                        task = await service.ReloadFromLocalDB(task);
                        PrimaryTabManager.SetObject(task);
                        Object = task;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
        /// <summary>
        /// Reacts only to a saved fill whose task_id matches the task shown; other saved objects
        /// are ignored.
        /// </summary>
        protected override async void LocalDbItemSaved(object sender, IDatabaseObject arg)
        {
            if (Object == null)
                return;

            if (arg is BaseFill fill && fill.task_id == Object.id)
            {
                FillCount = await RefreshList<BaseFill>(Fills,
                    Task.Run(() =>
                    {
                        var f = BaseFill.GetTaskFills(Object != null ? Object.id : -1, 0);

                        // A null fill query is passed on to RefreshList as null, not as an empty
                        // list.
                        if (f == null)
                            return null;

                        return f.OfType<IListItem>().ToList();
                    })
                    );
            }
        }

        protected override void SetTabVisibility()
        {
            // The fill tab needs a saved (non-New) task, fulfillment read access and the global
            // fill setting enabled.
            IsFillListVisible = Object != null && Object.mobile_sync != Enums.ObjectStatus.New && Acl.Access(Acl.Modules.fulfillment, Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.fill.enabled;
        }

        protected override async void SyncCompleted(object sender, string arg)
        {
            if (Object == null)
                return;

            // A null or empty sync name always triggers a refresh; otherwise only names containing
            // "fill", such as "i_fill", do.
            if (string.IsNullOrEmpty(arg) || (arg.Contains("fill") || arg.Contains("i_fill")))
                FillCount = await RefreshList<BaseFill>(Fills, Task.Run(() =>
                {
                    var f = BaseFill.GetTaskFills(Object != null ? Object.id : -1, 0);

                    if (f == null)
                        return null;

                    return f.OfType<IListItem>().ToList();
                }));
        }
    }
}
