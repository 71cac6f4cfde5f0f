/*
 * Drives the detail view of one contract. When the base class sees a new Object, Init sets the
 * header text, gets the primary and "advanced" tab managers, and loads the contract's tasks, fills
 * and requests in parallel into three FilterCollections whose counts feed the tabs. After showing
 * the local data, Init awaits a service fetch, which is started only for Unmodified contracts, and
 * swaps in a reloaded copy when its UPDATED_AT differs. LocalDbItemSaved and SyncCompleted, hooked
 * by the base RegisterHandlers, later re-run only the affected list through RefreshList.
 * SetTabVisibility decides which lists are shown from sync state, read rights and global settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prilatix;
using static Prilatix.Enums;
using Eto.Drawing;
using Eto.Forms;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Detail
{
    public class ContractDetailViewModel : DetailViewModel<Contract>
    {
        private int _fillCount;
        private FilterCollection<IListItem> _fills;
        private bool _isAdvancedTabVisible;
        private bool _isFillListVisible;
        private bool _isRequestListVisible;
        private bool _isTaskListVisible;
        private int _reqCount;
        private FilterCollection<IListItem> _requests;
        private int _taskCount;
        private FilterCollection<IListItem> _tasks;

        /// <summary>
        /// Like the other bindable properties here, the setter raises a change notification only
        /// when the value really differs, so bound views are not refreshed for repeated
        /// assignments.
        /// </summary>
        public int FillCount
        {
            get => _fillCount;
            set
            {
                if (_fillCount != value)
                {
                    _fillCount = value;
                    OnPropertyChanged();
                }
            }
        }

        public FilterCollection<IListItem> Fills
        {
            get => _fills;
            set
            {
                if (_fills != value)
                {
                    _fills = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsAdvancedTabVisible
        {
            get => _isAdvancedTabVisible;
            set
            {
                if (_isAdvancedTabVisible != value)
                {
                    _isAdvancedTabVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsFillListVisible
        {
            get => _isFillListVisible;
            set
            {
                if (_isFillListVisible != value)
                {
                    _isFillListVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsRequestListVisible
        {
            get => _isRequestListVisible;
            set
            {
                if (_isRequestListVisible != value)
                {
                    _isRequestListVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsTaskListVisible
        {
            get => _isTaskListVisible;
            set
            {
                if (_isTaskListVisible != value)
                {
                    _isTaskListVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Hides the base Object with a typed view. The getter uses an `as` cast, so it yields null
        /// when the base holds no Contract. The setter goes through the base setter, which unlocks
        /// the outgoing record and raises the "Object" notification that starts loading.
        /// </summary>
        public new Contract Object
        {
            get => base.Object as Contract;
            set => base.Object = value;
        }

        /// <summary>
        /// Typed view of the base primary manager. The cast yields null if the stored manager is
        /// not a ContractManager. The base setter raises its own notification as well.
        /// </summary>
        public new ContractManager PrimaryTabManager
        {
            get => base.PrimaryTabManager as ContractManager;
            set
            {
                if (base.PrimaryTabManager != value)
                {
                    base.PrimaryTabManager = value;
                    OnPropertyChanged();
                }
            }
        }

        public int ReqCount
        {
            get => _reqCount;
            set
            {
                if (_reqCount != value)
                {
                    _reqCount = value;
                    OnPropertyChanged();
                }
            }
        }

        public FilterCollection<IListItem> Requests
        {
            get => _requests;
            set
            {
                if (_requests != value)
                {
                    _requests = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Typed view of the base secondary manager. It holds the manager built for the "advanced"
        /// prefix.
        /// </summary>
        public new ContractAdvancedManager SecondaryTabManger
        {
            get => base.SecondaryTabManger as ContractAdvancedManager;
            set
            {
                if (base.SecondaryTabManger != value)
                {
                    base.SecondaryTabManger = value;
                    OnPropertyChanged();
                }
            }
        }

        public override int? TableId => 15;

        public int TaskCount
        {
            get => _taskCount;
            set
            {
                if (_taskCount != value)
                {
                    _taskCount = value;
                    OnPropertyChanged();
                }
            }
        }

        public FilterCollection<IListItem> Tasks
        {
            get => _tasks;
            set
            {
                if (_tasks != value)
                {
                    _tasks = value;
                    OnPropertyChanged();
                }
            }
        }


        /// <summary>
        /// Takes one parameter, the contract's identifier. Returns requests newest first, with the
        /// linked company's name as company_name. The LEFT JOIN keeps requests that have no
        /// company.
        /// </summary>
        private readonly string reqQuery =
            "SELECT Request.*, Company.name as company_name FROM Request LEFT JOIN Company ON Request.id_company = Company.id WHERE Request.id_rc = ? ORDER BY Request.id DESC";

        /// <summary>
        /// Same shape as reqQuery for tasks, joined on company_id and filtered by contract_id,
        /// newest first.
        /// </summary>
        private readonly string taskQuery =
            "SELECT Task.*, Company.name as company_name FROM Task LEFT JOIN Company ON Task.company_id = Company.id WHERE Task.contract_id = ? ORDER BY Task.id DESC";

        /// <summary>
        /// Checked by the base CheckRights through Acl.ObjectOpenDenied before the record is
        /// loaded.
        /// </summary>
        protected override Acl.Modules AclModule => Acl.Modules.deal_record;
        /// <summary>
        /// False, so SetReadOnly in the base enables every form cell of both tab managers.
        /// </summary>
        protected override bool IsReadOnly => false;

        /// <summary>
        /// Casts the base service to the contract service, so Get and ReloadFromLocalDB are
        /// reachable. Because the setter stores into the base, Save, SaveLocal and DeleteItem in
        /// DetailViewModel&lt;T&gt; use this same instance.
        /// </summary>
        protected new RenlaVio.v2.Services.IContractService service
        {
            get => base.service as RenlaVio.v2.Services.IContractService;
            set => base.service = value;
        }

        public ContractDetailViewModel(bool _isListingPanel) : base(_isListingPanel)
        {
            service = new RenlaVio.v2.Services.ContractService();
        }

        /// <summary>
        /// Called by the base GetManager only on a cache miss. The prefix "advanced" yields the
        /// secondary manager and any other prefix the primary one. With no Object it returns null,
        /// which GetManager passes on uncached.
        /// </summary>
        protected override ObjectBaseManager CreateManager(string prefix = "")
        {
            if (Object == null)
            {
                return null;
            }

            if (prefix == "advanced")
            {
                return new ContractAdvancedManager(Object);
            }

            return new ContractManager(Object);
        }

        protected override async Task Init(CancellationToken cancelToken)
        {
            try
            {
                // With no record, the header text, managers and all three lists are cleared so
                // nothing from the previous contract stays visible. The lists are emptied in
                // place, so a list that was never created stays null.
                if (Object == null)
                {
                    Title = "";
                    SubTitle = "";
                    EditInfo = "";
                    PrimaryTabManager = null;
                    SecondaryTabManger = null;
                    Tasks?.Clear();
                    Fills?.Clear();
                    Requests?.Clear();
                    return;
                }

                // An id of 0 is a record never stored, so only the two tab managers are built. No
                // related lists, edit info or server copy are loaded.
                if (Object.id == 0)
                {
                    PrimaryTabManager = (ContractManager)await GetManager();
                    SecondaryTabManger = (ContractAdvancedManager)await GetManager("advanced");
                    return;
                }

                // Only records still in the New sync state may be deleted from this view.
                DeleteEnabled = Object.mobile_sync == ObjectStatus.New;

                // A record with rc_num 1042 gets the title "RC-1042". New records get the
                // translated "deal_new" label instead.
                Title = Object.mobile_sync == ObjectStatus.New
                    ? Language.Translate("deal_new")
                    : $"RC-{Object.rc_num}";

                SubTitle = Object.rc_title;
                EditInfo = "";
                IsLoading = true;

                // Cancels the source of any earlier Init, so clicking through contracts makes the
                // older run throw OperationCanceledException at its next check, which the outer
                // catch swallows.
                var linkedTokenSource = HandleCancelationToken(cancelToken);

                // The short pause lets a rapid follow-up selection cancel this run before any
                // database work starts.
                await Task.Delay(200);
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                // Create tasks for all parallel operations
                var tasks = Task.Run(() => PrilatixRepository.Query<Prilatix.Task>(taskQuery, Object?.id));
                // Each lookup starts on the thread pool right away, and they are awaited together
                // below, so the reads overlap. The fills loader gets -1 if Object is null by the
                // time it runs.
                var fills = Task.Run(() => BaseFill.GetContractFillsWithChilds(Object?.id ?? -1, 0));
                var requests = Task.Run(() => PrilatixRepository.Query<Request>(reqQuery, Object?.id));
                // The edit info needs two user lookups, so it is built off the UI thread alongside
                // the lists.
                var editInfo = Task.Run(() => UpdateEditInfo(Object.insertedby, Object.updatedby, Object.insert_date,
                    Object.update_date));

                // Defaults to an already completed null task. For records that are not Unmodified,
                // the later await then gives null and nothing is replaced. The service fetch runs
                // alongside the lists, not inside the WhenAll below.
                var contractTask = Task.FromResult<Contract>(null);
                if (Object.mobile_sync == ObjectStatus.Unmodified)
                {
                    contractTask = service.Get(Object.id, linkedTokenSource);
                }

                // Returns cached managers when the cache holds them for this key, otherwise
                // creates and populates them. Both run concurrently with the queries.
                var primaryTab = GetManager();
                var secondaryTab = GetManager("advanced");

                // A failure or cancellation in any of the six tasks becomes false instead of an
                // exception, so partial results are never applied to the view.
                var results = await Task.Run(async () =>
                {
                    try
                    {
                        await Task.WhenAll(primaryTab, secondaryTab, tasks, fills, requests, editInfo);
                        linkedTokenSource.Token.ThrowIfCancellationRequested();
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }, linkedTokenSource.Token);


                // If the failure came from cancellation, this throws and the run ends silently.
                // Otherwise the spinner stops and the lists keep their earlier contents.
                if (!results)
                {
                    linkedTokenSource.Token.ThrowIfCancellationRequested();
                    IsLoading = false;
                    return;
                }

                // Result does not block here, because every task in the WhenAll has completed
                // successfully.
                EditInfo = editInfo.Result;

                // Setup the UI components
                PrimaryTabManager = (ContractManager)primaryTab.Result;
                // These checks between steps stop a superseded run before it overwrites managers
                // or lists that a newer run has already set.
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                SecondaryTabManger = (ContractAdvancedManager)secondaryTab.Result;
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                // Initialize collections
                if (Tasks == null)
                {
                    // Created only on the first load. Later loads reuse and refill the same
                    // instance, so bindings to Tasks stay attached.
                    Tasks = new FilterCollection<IListItem>();
                }

                // Contents are replaced rather than appended, and the count is read back
                // afterwards. For example, 3 rows give TaskCount 3, and an empty result gives 0.
                Tasks.Clear();
                Tasks.AddRange(tasks.Result);
                TaskCount = Tasks.Count;

                linkedTokenSource.Token.ThrowIfCancellationRequested();
                if (Fills == null)
                {
                    Fills = new FilterCollection<IListItem>();
                }

                Fills.Clear();
                Fills.AddRange(fills.Result);
                FillCount = Fills.Count;

                linkedTokenSource.Token.ThrowIfCancellationRequested();

                if (Requests == null)
                {
                    Requests = new FilterCollection<IListItem>();
                }

                Requests.Clear();
                Requests.AddRange(requests.Result);
                ReqCount = Requests.Count;
                linkedTokenSource.Token.ThrowIfCancellationRequested();
                // Loading ends before the server copy is awaited, so the user works with the local
                // data while the refreshed copy arrives.
                IsLoading = false;

                // New records never reach the service. Other records that were not Unmodified get
                // the null default here.
                if (Object.mobile_sync != ObjectStatus.New)
                {
                    await Task.Delay(200);
                    var result = await contractTask;
                    linkedTokenSource.Token.ThrowIfCancellationRequested();
                    // The fetched copy replaces the shown one only when its UPDATED_AT differs. It
                    // is first reloaded from the local database and bound to both managers.
                    // Assigning Object then runs the base "Object" handling, so Init runs again
                    // for the replacement.
                    if (result != null && Object.UPDATED_AT != result.UPDATED_AT)
                    {
                        result = await service.ReloadFromLocalDB(result);
                        PrimaryTabManager.SetObject(result, false);
                        SecondaryTabManger.SetObject(result, false);
                        Object = result;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }


        /// <summary>
        /// Reacts to single records written to the local database. Each type test matches the
        /// record to this contract through its own key (contract_id for tasks and fills, id_rc for
        /// requests) and refreshes only that list. RefreshList leaves a list untouched unless its
        /// keys or UPDATED_AT values changed.
        /// </summary>
        protected override async void LocalDbItemSaved(object sender, IDatabaseObject arg)
        {
            if (Object == null)
            {
                return;
            }

            if (arg is Prilatix.Task task && task.contract_id == Object.id)
            {
                TaskCount = await this.RefreshList<Prilatix.Task>(Tasks, taskQuery);
            }

            if (arg is Request request && request.id_rc == Object.id)
            {
                ReqCount = await this.RefreshList<Request>(Requests, reqQuery);
            }

            // Fills come from GetContractFillsWithChilds rather than a SQL string, so the overload
            // taking a running task is used. A null result from the loader is treated as an empty
            // list.
            if (arg is BaseFill fill && fill.contract_id == Object.id)
            {
                FillCount = await this.RefreshList<BaseFill>(Fills, Task.Run(() =>
                {
                    var fills = BaseFill.GetContractFillsWithChilds(Object?.id ?? -1, 0);
                    return fills?.OfType<IListItem>().ToList();
                }));
            }
        }

        /// <summary>
        /// Called by the base before Init whenever Object changes. Each related list needs a stored
        /// (non-New) record, read access to its module, and the feature enabled in the global
        /// settings. The advanced tab appears only when the contract has at least one property.
        /// </summary>
        protected override void SetTabVisibility()
        {
            IsRequestListVisible = Object != null && Object.mobile_sync != ObjectStatus.New &&
                                   Acl.Access(Acl.Modules.request, Acl.Action.Read, false) &&
                                   PrilatixApp.Config.GlobalSettings.request.enabled;

            IsFillListVisible = Object != null && Object.mobile_sync != ObjectStatus.New &&
                                Acl.Access(Acl.Modules.fulfillment, Acl.Action.Read, false) &&
                                PrilatixApp.Config.GlobalSettings.fill.enabled;

            IsTaskListVisible = Object != null && Object.mobile_sync != ObjectStatus.New &&
                                Acl.Access(Acl.Modules.task, Acl.Action.Read, false) &&
                                PrilatixApp.Config.GlobalSettings.task.enabled;

            IsAdvancedTabVisible = Object != null && Object.Properties != null && Object.Properties.Count() > 0;
        }

        /// <summary>
        /// The argument names the synced area. Null or empty refreshes all three lists; otherwise a
        /// substring match picks them. For example, "task" refreshes only tasks, and "i_fill"
        /// refreshes fills.
        /// </summary>
        protected override async void SyncCompleted(object sender, string arg)
        {
            if (Object == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(arg) || arg.Contains("task"))
            {
                TaskCount = await this.RefreshList<Prilatix.Task>(Tasks, taskQuery);
            }

            if (string.IsNullOrEmpty(arg) || arg.Contains("fill") || arg.Contains("i_fill"))
            {
                FillCount = await this.RefreshList<BaseFill>(Fills, Task.Run(() =>
                {
                    var fills = BaseFill.GetContractFillsWithChilds(Object?.id ?? -1, 0);
                    return fills?.OfType<IListItem>().ToList();
                }));
            }

            if (string.IsNullOrEmpty(arg) || arg.Contains("req"))
            {
                ReqCount = await this.RefreshList<Request>(Requests, reqQuery);
            }
        }
    }
}
