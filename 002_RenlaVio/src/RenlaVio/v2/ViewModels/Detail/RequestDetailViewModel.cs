/*
 * Drives the detail pane for one Request: it exposes bindable flags, counters and related-item
 * lists, loads them in Init and keeps them current from save and sync events. Init has three
 * paths. With no request it clears the pane. With id 0 it builds only the two tab managers.
 * Otherwise it starts the local queries and both managers in parallel, fills the collections in a
 * fixed order, and finally compares a locked copy from the service to reload the request if the
 * cache changed. The notification properties write straight into the Request, so Object must be
 * set before they are assigned. SetReadOnly and SetTabVisibility derive field editability and tab
 * visibility from ACL checks, global settings and the primary manager's lastState.
 */
using Prilatix;
using RenlaVio.v2.Services;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Detail
{
    /// <summary>
    /// Typed over Request, it hides the base Object, PrimaryTabManager, SecondaryTabManger and
    /// service with new properties that cast the base values with as, so each typed getter returns
    /// null when the stored value has another type.
    /// </summary>
    public class RequestDetailViewModel : DetailViewModel<Request>
    {
        /// <summary>
        /// Backing values for the three notification properties; assigning these fields directly
        /// bypasses the setters, so the Request's notify fields and IsNotifEnabled stay unchanged.
        /// </summary>
        public int _allNotif;

        public int _customerNotif;

        public int _smsNotif;

        private bool _isAdvancedTabVisible;

        /// <summary>
        /// CanAccept and CanComplete are copied from the Request in Init and reset to false when
        /// nothing is selected.
        /// </summary>
        private bool _canAccept;

        private bool _canComplete;

        private bool _canCompleteRequest;

        private bool _canSendDiscussion;

        private bool _canSendNote;

        /// <summary>
        /// Each counter mirrors the Count of its collection after a load or refresh; it is set
        /// separately, so bound labels change only when the counter is reassigned.
        /// </summary>
        private int _fillCount;

        /// <summary>
        /// Each list is created on first load and then reused: later loads clear and refill the
        /// same instance, so views bound to it keep working.
        /// </summary>
        private FilterCollection<IListItem> _fills;

        private bool _isDiscssionVisible;

        private bool _isRelatedDiscssionEnabled;

        private bool _isFillListVisible;

        private bool _isCiListVisible;

        private bool _isInternal;

        /// <summary>
        /// Starts true so the customer and SMS notification inputs stay enabled until AllNotif
        /// receives a positive value.
        /// </summary>
        private bool _isNotifEnabled = true;

        private bool _isReqRelationListVisible;

        private bool _isTaskListVisible;

        private bool _isWorkOrderListVisible;

        private int _reqRelCount;

        /// <summary>
        /// Hidden when nothing is selected and while the primary manager reports a New object.
        /// </summary>
        private bool _toolbarFieldsVisible;

        private FilterCollection<IListItem> _reqToReqRelations;

        private FilterCollection<IListItem> _reqToCiRelations;

        private int _taskCount;

        private FilterCollection<IListItem> _tasks;

        private int _woCount;

        private int _ciCount;

        private FilterCollection<IListItem> _workOrders;

        /// <summary>
        /// Takes the request id as its single parameter, joins company and solver names for display
        /// and lists the newest task ids first; Init, LocalDbItemSaved and SyncCompleted all reuse
        /// it.
        /// </summary>
        private string taskQuery = "SELECT Task.*, Company.name as company_name, User.name as user_name FROM Task LEFT JOIN Company ON Task.company_id = Company.id  LEFT JOIN User ON Task.solver_id = User.id WHERE Task.request_id = ? ORDER BY Task.id DESC";

        /// <summary>
        /// Built per instance from the join fragment shared with MainWorkOrderManager, with the
        /// same single request id parameter and newest-first order as taskQuery.
        /// </summary>
        private string woQuery = "SELECT WorkOrder.*, Company.name as company_name, User.name as solver_name FROM WorkOrder " + MainWorkOrderManager.joinUserAndCompany + " WHERE WorkOrder.request_id = ? ORDER BY WorkOrder.id DESC";

        public int AllNotif
        {
            get
            {
                return _allNotif;
            }
            set
            {
                // A positive value forces the customer and SMS blocks to the same value and
                // disables their inputs; zero or less only re-enables them and keeps their current
                // values. Example: setting 1 writes 1 to notify_block and, through the other
                // setters, to notify_customer_block and notify_sms_block; setting 0 afterwards
                // leaves those two at 1. Object must be non-null here.
                if (_allNotif != value)
                {
                    _allNotif = value;
                    Object.notify_block = value;
                    if (Object.notify_block > 0)
                    {
                        CustomerNotif = value;
                        SmsNotif = value;
                        IsNotifEnabled = false;
                    }
                    else
                    {
                        IsNotifEnabled = true;
                    }
                    OnPropertyChanged("AllNotif");
                }
            }
        }

        public bool IsAdvancedTabVisible
        {
            get
            {
                return _isAdvancedTabVisible;
            }
            set
            {
                if (_isAdvancedTabVisible != value)
                {
                    _isAdvancedTabVisible = value;
                    OnPropertyChanged("IsAdvancedTabVisible");
                }
            }
        }

        public bool ToolbarFieldsVisible
        {
            get
            {
                return _toolbarFieldsVisible;
            }
            set
            {
                if (_toolbarFieldsVisible != value)
                {
                    _toolbarFieldsVisible = value;
                    OnPropertyChanged("ToolbarFieldsVisible");
                }
            }
        }

        public bool CanAccept
        {
            get
            {
                return _canAccept;
            }
            set
            {
                if (_canAccept != value)
                {
                    _canAccept = value;
                    OnPropertyChanged("CanAccept");
                }
            }
        }

        public bool CanComplete
        {
            get
            {
                return _canComplete;
            }
            set
            {
                if (_canComplete != value)
                {
                    _canComplete = value;
                    OnPropertyChanged("CanComplete");
                }
            }
        }

        public bool CanCompleteRequest
        {
            get
            {
                return _canCompleteRequest;
            }
            set
            {
                if (_canCompleteRequest != value)
                {
                    _canCompleteRequest = value;
                    OnPropertyChanged("CanCompleteRequest");
                }
            }
        }

        public bool CanSendDiscussion
        {
            get
            {
                return _canSendDiscussion;
            }
            set
            {
                if (_canSendDiscussion != value)
                {
                    _canSendDiscussion = value;
                    OnPropertyChanged("CanSendDiscussion");
                }
            }
        }

        public bool CanSendNote
        {
            get
            {
                return _canSendNote;
            }
            set
            {
                if (_canSendNote != value)
                {
                    _canSendNote = value;
                    OnPropertyChanged("CanSendNote");
                }
            }
        }

        public int CustomerNotif
        {
            get
            {
                return _customerNotif;
            }
            set
            {
                if (_customerNotif != value)
                {
                    _customerNotif = value;
                    // Writes straight through to the Request, so the bound control edits the
                    // model; like AllNotif it requires a non-null Object.
                    Object.notify_customer_block = value;
                    OnPropertyChanged("CustomerNotif");
                }
            }
        }

        public int FillCount
        {
            get
            {
                return _fillCount;
            }
            set
            {
                if (_fillCount != value)
                {
                    _fillCount = value;
                    OnPropertyChanged("FillCount");
                }
            }
        }

        public FilterCollection<IListItem> Fills
        {
            get
            {
                return _fills;
            }
            set
            {
                if (_fills != value)
                {
                    _fills = value;
                    OnPropertyChanged("Fills");
                }
            }
        }

        public bool IsDiscssionVisible
        {
            get
            {
                return _isDiscssionVisible;
            }
            set
            {
                if (_isDiscssionVisible != value)
                {
                    _isDiscssionVisible = value;
                    OnPropertyChanged("IsDiscssionVisible");
                }
            }
        }

        public bool IsRelatedDiscssionEnabled
        {
            get
            {
                return _isRelatedDiscssionEnabled;
            }
            set
            {
                if (_isRelatedDiscssionEnabled != value)
                {
                    _isRelatedDiscssionEnabled = value;
                    OnPropertyChanged("IsRelatedDiscssionEnabled");
                }
            }
        }

        public bool IsFillListVisible
        {
            get
            {
                return _isFillListVisible;
            }
            set
            {
                if (_isFillListVisible != value)
                {
                    _isFillListVisible = value;
                    OnPropertyChanged("IsFillListVisible");
                }
            }
        }

        public bool IsCiListVisible
        {
            get
            {
                return _isCiListVisible;
            }
            set
            {
                if (_isCiListVisible != value)
                {
                    _isCiListVisible = value;
                    OnPropertyChanged("IsCiListVisible");
                }
            }
        }

        public bool IsInternal
        {
            get
            {
                return _isInternal;
            }
            set
            {
                if (_isInternal != value)
                {
                    _isInternal = value;
                    OnPropertyChanged("IsInternal");
                }
            }
        }

        public bool IsNotifEnabled
        {
            get
            {
                return _isNotifEnabled;
            }
            set
            {
                if (this._isNotifEnabled != value)
                {
                    this._isNotifEnabled = value;
                    OnPropertyChanged("IsNotifEnabled");
                }
            }
        }

        public bool IsReqRelationListVisible
        {
            get
            {
                return _isReqRelationListVisible;
            }
            set
            {
                if (_isReqRelationListVisible != value)
                {
                    _isReqRelationListVisible = value;
                    OnPropertyChanged("IsReqRelationListVisible");
                }
            }
        }

        public bool IsTaskListVisible
        {
            get
            {
                return _isTaskListVisible;
            }
            set
            {
                if (_isTaskListVisible != value)
                {
                    _isTaskListVisible = value;
                    OnPropertyChanged("IsTaskListVisible");
                }
            }
        }

        public bool IsWorkOrderListVisible
        {
            get
            {
                return _isWorkOrderListVisible;
            }
            set
            {
                if (IsWorkOrderListVisible != value)
                {
                    _isWorkOrderListVisible = value;
                    OnPropertyChanged("IsWorkOrderListVisible");
                }
            }
        }

        /// <summary>
        /// The getter casts the base object; the setter hands the value to the base unchanged.
        /// </summary>
        public new Request Object
        {
            get
            {
                return base.Object as Request;
            }
            set
            {
                base.Object = value;
            }
        }

        /// <summary>
        /// The setter raises the change under its own name, which the OnPropertyChanged override
        /// uses to clear ObjectStatusOverride on the newly assigned manager.
        /// </summary>
        public new RequestBasicManager PrimaryTabManager
        {
            get
            {
                return base.PrimaryTabManager as RequestBasicManager;
            }
            set
            {
                if (base.PrimaryTabManager != value)
                {
                    base.PrimaryTabManager = value;
                    OnPropertyChanged();
                }
            }
        }

        public int ReqRelCount
        {
            get
            {
                return _reqRelCount;
            }
            set
            {
                if (_reqRelCount != value)
                {
                    _reqRelCount = value;
                    OnPropertyChanged("ReqRelCount");
                }
            }
        }

        public FilterCollection<IListItem> ReqToReqRelations
        {
            get
            {
                return _reqToReqRelations;
            }
            set
            {
                if (_reqToReqRelations != value)
                {
                    _reqToReqRelations = value;
                    OnPropertyChanged("ReqToReqRelations");
                }
            }
        }

        public FilterCollection<IListItem> ReqToCiRelations
        {
            get
            {
                return _reqToCiRelations;
            }
            set
            {
                if (_reqToCiRelations != value)
                {
                    _reqToCiRelations = value;
                    OnPropertyChanged("ReqToCiRelations");
                }
            }
        }

        /// <summary>
        /// Raises the change under its own name; unlike the primary manager, no override state is
        /// reset on assignment.
        /// </summary>
        public new RequestAdvancedManager SecondaryTabManger
        {
            get
            {
                return base.SecondaryTabManger as RequestAdvancedManager;
            }
            set
            {
                if (base.SecondaryTabManger != value)
                {
                    base.SecondaryTabManger = value;
                    OnPropertyChanged();
                }
            }
        }

        public int SmsNotif
        {
            get
            {
                return _smsNotif;
            }
            set
            {
                if (_smsNotif != value)
                {
                    _smsNotif = value;
                    // Writes through to the Request like CustomerNotif and needs a non-null
                    // Object.
                    Object.notify_sms_block = value;
                    OnPropertyChanged("SmsNotif");
                }
            }
        }

        /// <summary>
        /// Fixed table identifier for this detail type, returned whether or not a request is
        /// loaded.
        /// </summary>
        public override int? TableId
        {
            get
            {
                return 7;
            }
        }

        public int TaskCount
        {
            get
            {
                return _taskCount;
            }
            set
            {
                if (_taskCount != value)
                {
                    _taskCount = value;
                    OnPropertyChanged("TaskCount");
                }
            }
        }

        public int CiCount
        {
            get
            {
                return _ciCount;
            }
            set
            {
                if (_ciCount != value)
                {
                    _ciCount = value;
                    OnPropertyChanged("CiCount");
                }
            }
        }

        public FilterCollection<IListItem> Tasks
        {
            get
            {
                return _tasks;
            }
            set
            {
                if (_tasks != value)
                {
                    _tasks = value;
                    OnPropertyChanged("Tasks");
                }
            }
        }

        public int WoCount
        {
            get
            {
                return _woCount;
            }
            set
            {
                if (_woCount != value)
                {
                    _woCount = value;
                    OnPropertyChanged("WoCount");
                }
            }
        }

        public FilterCollection<IListItem> WorkOrders
        {
            get
            {
                return _workOrders;
            }
            set
            {
                if (_workOrders != value)
                {
                    _workOrders = value;
                    OnPropertyChanged("WorkOrders");
                }
            }
        }

        /// <summary>
        /// The module that CheckRights passes to Acl.ObjectOpenDenied.
        /// </summary>
        protected override Acl.Modules AclModule
        {
            get
            {
                return Acl.Modules.request_record;
            }
        }

        /// <summary>
        /// Checks run in order and the first match wins. No object, or a New unsynced object, is
        /// editable. A lock reported by IsLockedByWS makes it read-only, then a primary lastState
        /// at or above 80 or equal to 12, then the solver settings. Example: with use_solver_group
        /// on and edit_before_assignment off, a request with id_solver 0 is read-only; with both
        /// settings off, it is read-only only when id_solver names a group user.
        /// </summary>
        protected override bool IsReadOnly
        {
            get
            {
                if (Object == null)
                {
                    return false;
                }
                if (Object.mobile_sync == Enums.ObjectStatus.New)
                {
                    return false;
                }
                if (IsLockedByWS)
                {
                    return true;
                }
                // While PrimaryTabManager is null both lifted comparisons are false, so this check
                // is skipped until the manager exists.
                if (PrimaryTabManager?.lastState >= 80 || PrimaryTabManager?.lastState == 12)
                {
                    return true;
                }
                if (PrilatixApp.Config.GlobalSettings.request.use_solver_group && !PrilatixApp.Config.GlobalSettings.request.edit_before_assignment && Object.id_solver <= 0)
                {
                    return true;
                }
                if (!PrilatixApp.Config.GlobalSettings.request.use_solver_group && !PrilatixApp.Config.GlobalSettings.request.edit_before_assignment)
                {
                    // The solver is read from the local repository; when no such user is found,
                    // this check does not make the form read-only.
                    var solver = PrilatixRepository.GetItem<User>(Object.id_solver);

                    if (solver != null && solver.is_group)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        protected new IRequestService service
        {
            get
            {
                return base.service as IRequestService;
            }
            set
            {
                base.service = value;
            }
        }

        /// <summary>
        /// The request id is inlined as text, so this must be read after Object is set. It matches
        /// relations with this request on either side and returns the current id as source_req_id.
        /// Rows are kept only when all three deletion timestamps still equal the minimum date, the
        /// default value of an unset DateTime.
        /// </summary>
        private string reqToReqQuery
        {
            get
            {
                return string.Concat(new string[] { "SELECT RequestToRequestRelations.*, ", Object?.id.ToString(), " as source_req_id FROM RequestToRequestRelations WHERE (RequestToRequestRelations.request_id = ", Object?.id.ToString(), " OR RequestToRequestRelations.related_request_id = ", Object?.id.ToString(), ") AND datetime(deleted_at) = datetime('0001-01-01 00:00:00') AND datetime(req_deleted_at) = datetime('0001-01-01 00:00:00')  AND datetime(relation_from_request_deleted_at) = datetime('0001-01-01 00:00:00')" });
            }
        }

        /// <summary>
        /// Creates its own RequestService. The listing-panel flag goes to the base; later it makes
        /// Init pause before querying and makes ObjectSaved ignore saves.
        /// </summary>
        public RequestDetailViewModel(bool _isListingPanel) : base(_isListingPanel)
        {
            service = new RequestService();
        }

        /// <summary>
        /// The busy flags are set on the UI thread around the service call. The reset also runs if
        /// the call throws. The same pattern is used by the three actions
        /// below.
        /// </summary>
        public Task<ObjectSavedEventArgs> AcceptDenyCompletion(RequestBasicManager.RequestCompletionArgs args)
        {
            // The body runs on a thread-pool thread, which is why the flag changes go through
            // Application.Instance.Invoke. The request is taken from args.Request, and args itself
            // is passed as the completion data.
            return Task.Run<ObjectSavedEventArgs>(async () =>
            {
                Application.Instance.Invoke(delegate
                {
                    IsBusy = true;
                    IsLoading = true;
                });
                try
                {
                    return await service.AcceptCompletion(args.Request, args);
                }
                finally
                {
                    Application.Instance.Invoke(delegate
                    {
                        IsBusy = false;
                        IsLoading = false;
                    });
                }
            });
        }

        /// <summary>
        /// Same busy-flag wrapper; item, result and note go straight to the service, and a service
        /// exception faults the returned task after the flags are reset.
        /// </summary>
        public Task<ObjectSavedEventArgs> TestResult(Request item, Request.RequestTestResult.TestResult testResult, string note)
        {
            return Task.Run<ObjectSavedEventArgs>(async () =>
            {
                Application.Instance.Invoke(delegate
                {
                    IsBusy = true;
                    IsLoading = true;
                });
                try
                {
                    return await service.TestResult(item, testResult, note);
                }
                finally
                {
                    Application.Instance.Invoke(delegate
                    {
                        IsBusy = false;
                        IsLoading = false;
                    });
                }
            });
        }

        public Task<ObjectSavedEventArgs> ClaimResult(Request item, Request.RequestClaimStatus.Result claimResult, string note)
        {
            return Task.Run<ObjectSavedEventArgs>(async () =>
            {
                Application.Instance.Invoke(delegate
                {
                    IsBusy = true;
                    IsLoading = true;
                });
                try
                {
                    return await service.ClaimResult(item, claimResult, note);
                }
                finally
                {
                    Application.Instance.Invoke(delegate
                    {
                        IsBusy = false;
                        IsLoading = false;
                    });
                }
            });
        }

        /// <summary>
        /// Uses the same wrapper but returns the service's save response instead of
        /// ObjectSavedEventArgs; blockNotify is passed through, followed by a fixed false argument.
        /// </summary>
        public Task<SaveReponse<Request>> FastComplete(Request item, bool blockNotify)
        {
            return Task.Run<SaveReponse<Request>>(async () =>
            {
                Application.Instance.Invoke(delegate
                {
                    IsBusy = true;
                    IsLoading = true;
                });
                try
                {
                    return await service.FastComplete(item, blockNotify, false);
                }
                finally
                {
                    Application.Instance.Invoke(delegate
                    {
                        IsBusy = false;
                        IsLoading = false;
                    });
                }
            });
        }

        /// <summary>
        /// Any prefix other than "advanced", including the empty default, builds the basic manager;
        /// with no Object loaded it returns null.
        /// </summary>
        protected override ObjectBaseManager CreateManager(string prefix = "")
        {
            if (Object == null)
            {
                return null;
            }

            if (prefix == "advanced")
            {
                return new RequestAdvancedManager(Object);
            }
            else
            {
                return new RequestBasicManager(Object);
            }
        }

        /// <summary>
        /// Returns true when nothing is loaded or when opening is not denied. When denied, an
        /// existing request is refused, while a New one passes only if Request.CanCreate accepts
        /// its kind. Example: a New request with catalog_id 5 is checked as "catalog", and one with
        /// catalog_id 0 is checked by its type.
        /// </summary>
        protected override bool CheckRights()
        {
            if (Object == null)
            {
                return true;
            }

            if (Acl.ObjectOpenDenied(AclModule, Object.rights, Object.mobile_sync))
            {
                if (Object.mobile_sync != Enums.ObjectStatus.New)
                {
                    return false;
                }
                else if (Object.mobile_sync == Enums.ObjectStatus.New)
                {
                    // Check permissions only if creating a new request.
                    if (!Request.CanCreate(Object.catalog_id > 0 ? "catalog" : Object.type, () => { }))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        protected override async Task Init(CancellationToken cancelToken)
        {
            try
            {
                if (Object == null)
                {
                    // Object will be null when no item is selected, so we want to clear all of our fields.
                    Title = "";
                    SubTitle = "";
                    EditInfo = "";
                    PrimaryTabManager = null;
                    SecondaryTabManger = null;
                    // Clearing keeps the same collection instances, so views bound to them stay
                    // attached for the next load.
                    Tasks?.Clear();
                    Fills?.Clear();
                    WorkOrders?.Clear();
                    ReqToReqRelations?.Clear();
                    IsInternal = false;
                    CanComplete = false;
                    CanAccept = false;
                    ToolbarFieldsVisible = false;
                    return;
                }
                // A request with id 0 gets only its two tab managers; titles, notification values
                // and lists are not loaded for it.
                if (Object.id == 0)
                {
                    var item = await GetManager();
                    PrimaryTabManager = (RequestBasicManager)item;

                    item = await GetManager("advanced");
                    SecondaryTabManger = (RequestAdvancedManager)item;

                    return;
                }
                // From here on, the linked token is checked after each step so a cancelled load
                // stops between steps; the resulting OperationCanceledException ends in the catch
                // at the bottom.
                var linkedTokenSource = HandleCancelationToken(cancelToken);
                IsLoading = true;
                DeleteEnabled = Object.mobile_sync == Enums.ObjectStatus.New;
                // New unsynced requests show a translated label followed by a bullet marker;
                // others show Object.Header.
                Title = Object.mobile_sync == Enums.ObjectStatus.New ? Language.Translate("req_request_newTitle_lbl") + "•" : Object.Header;
                SubTitle = Object.req_title;
                // Order matters here. A positive notify_block makes the AllNotif setter push the
                // same value into CustomerNotif and SmsNotif. Those setters write to the object
                // when their current value differs, before the next two lines read the object
                // back.
                AllNotif = Object.notify_block;
                CustomerNotif = Object.notify_customer_block;
                SmsNotif = Object.notify_sms_block;
                // Internal when either customer-visibility flag is positive.
                IsInternal = Object.not_for_customer > 0 || Object.hidden_for_customer > 0;
                CanComplete = Object.CanComplete;
                CanAccept = Object.CanAccept;
                EditInfo = "";
                // Listing panels pause 200 ms before querying, so a cancellation during that pause
                // stops the load before any query starts.
                if (IsListingPanel)
                {
                    await Task.Delay(200);
                    linkedTokenSource.Token.ThrowIfCancellationRequested();
                }
                // The four list loads and the edit-info text all start on the thread pool at once
                // and run while the managers are being built.
                var tasks = Task.Run(() => PrilatixRepository.Query<Prilatix.Task>(taskQuery, Object?.id));
                var fills = Task.Run(() => BaseFill.GetRequestFillsWithChilds(Object != null ? Object.id : -1, 0));
                var workOrders = Task.Run(() => PrilatixRepository.Query<WorkOrder>(woQuery, Object?.id));
                var reqRels = Task.Run(() => PrilatixRepository.Query<RequestToRequestRelations>(reqToReqQuery, Object?.id, Object?.id));
                var editInfo = Task.Run(() => UpdateEditInfo(Object.insertedby, Object.updatedby, Object.idatetime, Object.udatetime, Object.creator));

                // Starts as a completed null result. Only an Unmodified request fetches a locked
                // copy from the service; that call runs alongside the list loads and is awaited
                // only at the end.
                Task<Request> getReqService = Task.FromResult<Request>(null);
                if ((int)Object.mobile_sync == (int)Enums.ObjectStatus.Unmodified)
                {
                    getReqService = service.GetWithLock(Object.id, linkedTokenSource);
                }
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                // Both managers are started without awaiting, so they build alongside the queries.
                var primaryTab = GetManager();
                var secondaryTab = GetManager("advanced");
                // Any failure in the managers or queries makes the inner task return false. Then a
                // cancelled token throws to the outer catch; otherwise IsLoading is cleared and
                // the previous lists stay as they were.
                if (!await Task.Run(async () => // Pre-load lists to eliminate UI from locking.
                 {
                     try
                     {
                         await Task.WhenAll(primaryTab, secondaryTab, tasks, fills, workOrders, reqRels, editInfo);
                         linkedTokenSource.Token.ThrowIfCancellationRequested();
                         return true;
                     }
                     catch (Exception)
                     {
                         return false;
                     }
                 }, linkedTokenSource.Token))
                {
                    linkedTokenSource.Token.ThrowIfCancellationRequested();
                    IsLoading = false;
                    return;
                }
                // Every awaited task finished successfully at this point, so reading Result does
                // not block.
                EditInfo = editInfo.Result;
                PrimaryTabManager = (RequestBasicManager)primaryTab.Result;
                Application.Instance.Invoke(() =>
                {
                    // Runs on the UI thread; toolbar fields stay hidden while the primary manager
                    // reports a New object.
                    ToolbarFieldsVisible = !(PrimaryTabManager.ObjectStatus == Enums.ObjectStatus.New);
                });
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                SecondaryTabManger = (RequestAdvancedManager)secondaryTab.Result;
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                // Each list follows the same steps: create the collection on first use, clear it,
                // add the new rows, then copy its Count into the matching counter. Example: 3
                // loaded tasks give Tasks.Count 3 and then TaskCount 3.
                if (ReqToCiRelations == null)
                {
                    ReqToCiRelations = new FilterCollection<IListItem>();
                }
                ReqToCiRelations.Clear();
                // CI relations come from Object.devices in memory rather than from a query, and
                // devices flagged deleted are left out.
                if (Object.devices != null && Object.devices.Count > 0)
                {
                    ReqToCiRelations.AddRange(Object.devices.Where(x => !x.deleted));
                }
                CiCount = ReqToCiRelations.Count;
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                if (Tasks == null)
                {
                    Tasks = new FilterCollection<IListItem>();
                }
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

                if (WorkOrders == null)
                {
                    WorkOrders = new FilterCollection<IListItem>();
                }
                WorkOrders.Clear();
                WorkOrders.AddRange(workOrders.Result);
                WoCount = WorkOrders.Count;
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                if (ReqToReqRelations == null)
                {
                    ReqToReqRelations = new FilterCollection<IListItem>();
                }
                ReqToReqRelations.Clear();
                ReqToReqRelations.AddRange(reqRels.Result);
                ReqRelCount = ReqToReqRelations.Count;

                linkedTokenSource.Token.ThrowIfCancellationRequested();
                IsLoading = false;
                // The locked copy is compared only for requests that are not New. It is awaited
                // after IsLoading is cleared and a further 200 ms pause, so the lists show before
                // the comparison.
                if (Object.mobile_sync != Enums.ObjectStatus.New)
                {
                    await Task.Delay(200);
                    linkedTokenSource.Token.ThrowIfCancellationRequested();

                    var req = await getReqService;
                    linkedTokenSource.Token.ThrowIfCancellationRequested();

                    var item = req?.recordLock;// Save the record lock so we can reinsert it back into the object.

                    if (req != null && Object != null && Object.UPDATED_AT != req.UPDATED_AT)
                    {
                        // Cache has been updated so we need to reload from DB.
                        req = await service.ReloadFromLocalDB(req);
                        linkedTokenSource.Token.ThrowIfCancellationRequested();

                        // lastState is set before both managers receive the reloaded copy, and
                        // Object is replaced last.
                        PrimaryTabManager.lastState = req.req_status;

                        PrimaryTabManager.SetObject(req, false);
                        SecondaryTabManger.SetObject(req, false);
                        Object = req;
                    }

                    if (Object != null)
                    {
                        linkedTokenSource.Token.ThrowIfCancellationRequested();

                        Object.recordLock = item; // Update the record lock with the latest from the latest API data.
                        // When no locked copy was fetched, item is null and the lock on Object is
                        // set to null before this call.
                        this.OnHandleRecordLock();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Ignore
            }
        }

        /// <summary>
        /// Declared async void, so the event raiser does not wait for the refreshes below. The type
        /// of the saved object decides which single branch can match.
        /// </summary>
        protected override async void LocalDbItemSaved(object sender, IDatabaseObject arg)
        {
            if (Object == null)
            {
                return;
            }

            // Tasks and work orders refresh only when their request_id points at the shown
            // request.
            if (arg is Prilatix.Task taskArg && taskArg.request_id == Object.id)
            {
                TaskCount = await this.RefreshList<Prilatix.Task>(Tasks, taskQuery);
            }

            if (arg is WorkOrder workOrderArg && workOrderArg.request_id == Object.id)
            {
                WoCount = await this.RefreshList<WorkOrder>(WorkOrders, woQuery);
            }

            if (arg is RequestToRequestRelations relationArg)
            {
                // Matches on request_id or on source_req_id, the column reqToReqQuery fills with
                // the current id.
                if (relationArg.request_id == Object.id || relationArg.source_req_id == Object.id)
                {
                    ReqRelCount = await this.RefreshList<RequestToRequestRelations>(ReqToReqRelations, reqToReqQuery);
                }
            }

            if (arg is Request reqArg)
            {
                if (reqArg.id == Object?.id)
                {
                    // Refreshes only when the saved request carries devices and the count of
                    // non-deleted devices on Object differs from CiCount. The list is rebuilt from
                    // Object.devices, not from reqArg. Example: CiCount 2 with three non-deleted
                    // devices triggers a rebuild, and CiCount takes the refreshed count.
                    if (reqArg.devices != null)
                    {
                        if (CiCount != Object.devices?.Where(h => !h.deleted).Count())
                        {
                            CiCount = await this.RefreshList<DeviceObject>(ReqToCiRelations, Task.Run(() => Object.devices?.Where(h => !h.deleted)?.OfType<IListItem>()?.ToList()));
                        }
                    }
                }
            }

            if (arg is BaseFill fillArg)
            {
                if (fillArg.request_id == Object.id)
                {
                    // Fills are reloaded together with their children through BaseFill rather than
                    // through a query string.
                    FillCount = await this.RefreshList<BaseFill>(Fills, Task.Run(() => BaseFill.GetRequestFillsWithChilds(Object != null ? Object.id : -1, 0)?.OfType<IListItem>()?.ToList()));
                }
            }
        }

        /// <summary>
        /// Acts only on a saved Request whose original id is the one shown, and never in a listing
        /// panel. When the save changed the id, ReplaceManagerCache receives the old and new ids.
        /// If a refresh is requested, the primary manager is also marked New through
        /// ObjectStatusOverride.
        /// </summary>
        protected override void ObjectSaved(object sender, ObjectSavedEventArgs arg)
        {
            if (arg.Object is Request req)
            {
                if (arg.OriginalId == Object?.id && !IsListingPanel)
                {
                    if (arg.OriginalId != arg.Object.id)
                    {
                        ReplaceManagerCache(arg.OriginalId, arg.Object.id);
                    }

                    // Object is replaced on the UI thread before the managers are updated.
                    Application.Instance.Invoke(() => Object = req);

                    if (arg.Refresh)
                    {
                        // Both lastState and the status override are set before SetObject.
                        // Assigning PrimaryTabManager again later would clear that override
                        // through OnPropertyChanged.
                        PrimaryTabManager.lastState = req.req_status;
                        if (arg.OriginalId != arg.Object.id)
                        {
                            PrimaryTabManager.ObjectStatusOverride = Enums.ObjectStatus.New;
                        }

                        PrimaryTabManager?.SetObject(req, true);
                        SecondaryTabManger?.SetObject(req, true);
                    }

                    if (req.devices != null)
                    {
                        if (CiCount != Object.devices?.Where(h => !h.deleted).Count())
                        {
                            // The CI refresh runs on the thread pool and assigns CiCount when it
                            // finishes; the handler does not wait for it.
                            _ = Task.Run(async () => CiCount = await this.RefreshList<DeviceObject>(ReqToCiRelations, Task.Run(() => Object.devices?.Where(h => !h.deleted)?.OfType<IListItem>()?.ToList())));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Computes IsReadOnly once and applies it to both managers, then sets ViewEnabled per
        /// field. On the primary tab, req_status stays enabled when lastState is 90 or 91.
        /// id_solver stays enabled when solver groups are on, lastState is not 12, and the request
        /// has a solver group or a group user as solver. Both exceptions apply only when
        /// IsLockedByWS is false. Every other field is enabled only if its catalog rule allows it
        /// and the form is not read-only.
        /// </summary>
        protected override void SetReadOnly()
        {
            var isReadOnly = IsReadOnly;
            if (PrimaryTabManager != null)
            {
                PrimaryTabManager.ReadOnly = isReadOnly;
            }

            if (SecondaryTabManger != null)
            {
                SecondaryTabManger.ReadOnly = isReadOnly;
            }

            if (PrimaryTabManager?.AllFields != null)
            {
                foreach (var key in PrimaryTabManager.AllFields)
                {
                    foreach (var cell in key.Value)
                    {
                        if (cell.key == "req_status" && !IsLockedByWS)
                        {
                            if (PrimaryTabManager.lastState == 90 || PrimaryTabManager.lastState == 91)
                            {
                                cell.ViewEnabled = true;
                                continue;
                            }
                        }
                        if (cell.key == "id_solver" && PrilatixApp.Config.GlobalSettings.request.use_solver_group && !IsLockedByWS && PrimaryTabManager.lastState != 12)
                        {
                            var tech = PrilatixRepository.GetItem<User>(Object.id_solver);
                            if (Object.solver_group_id > 0 || (tech != null && tech.is_group))
                            {
                                cell.ViewEnabled = true;
                                continue;
                            }
                        }
                        cell.ViewEnabled = !IsDisabledByCatalog(cell) && !isReadOnly;
                    }
                }
            }
            if (SecondaryTabManger?.AllFields != null)
            {
                // Copies the secondary fields into a new dictionary first, so the loop does not
                // iterate AllFields itself.
                foreach (var key in SecondaryTabManger.AllFields.Select(x => new KeyValuePair<FormCell.Section, List<FormCell>>(x.Key, x.Value))
                    .ToDictionary(t => t.Key, t => t.Value))
                {
                    foreach (var cell in key.Value)
                    {
                        cell.ViewEnabled = !IsDisabledByCatalog(cell) && !isReadOnly;
                    }
                }
            }
        }

        /// <summary>
        /// Catalog rules are ignored while IsLockedByWS is true, so the read-only result alone
        /// decides those fields.
        /// </summary>
        private bool IsDisabledByCatalog(FormCell item)
        {
            if (IsLockedByWS)
            {
                return false;
            }

            return RequestBasicManager.IsDisabledByCatalog(Object, item);
        }

        /// <summary>
        /// Every related-item tab needs a loaded request that is not New, plus read access. Fills,
        /// tasks and work orders also need their global feature switch, and request relations need
        /// the relation setting. The CI tab needs both CMDB and request CMDB tab access. Sending to
        /// the customer also requires both visibility flags to be zero, so internal requests allow
        /// notes but not customer messages. The advanced tab depends only on the request having
        /// properties.
        /// </summary>
        protected override void SetTabVisibility()
        {
            IsDiscssionVisible = Object != null && Object.mobile_sync != Enums.ObjectStatus.New && Acl.Access(Acl.Modules.request_discussion, Acl.Action.Read, false);
            IsFillListVisible = Object != null && Object.mobile_sync != Enums.ObjectStatus.New && Acl.Access(Acl.Modules.fulfillment, Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.fill.enabled;
            IsCiListVisible = Object != null && Object.mobile_sync != Enums.ObjectStatus.New && Acl.Access(Acl.Modules.cmdb_ci, Acl.Action.Read, false) && Acl.Access(Acl.Modules.request_tab_cmdb, Acl.Action.Read, false);
            IsTaskListVisible = Object != null && Object.mobile_sync != Enums.ObjectStatus.New && Acl.Access(Acl.Modules.task, Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.task.enabled;
            IsWorkOrderListVisible = Object != null && Object.mobile_sync != Enums.ObjectStatus.New && Acl.Access(Acl.Modules.request_workorder, Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.workorder.enabled;
            IsReqRelationListVisible = Object != null && Object.mobile_sync != Enums.ObjectStatus.New && Acl.Access(Acl.Modules.request_tab_relations, Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.request.requestRealationToRequests;
            CanSendDiscussion = Object != null && Object.hidden_for_customer == 0 && Object.not_for_customer == 0 && Acl.Access(Acl.Modules.request_discussion_customer, Acl.Action.Create, false) && !(Object.mobile_sync == Enums.ObjectStatus.New);
            CanSendNote = Object != null && Acl.Access(Acl.Modules.request_discussion_internal, Acl.Action.Create, false) && !(Object.mobile_sync == Enums.ObjectStatus.New);
            CanCompleteRequest = Object != null && Acl.Access(Acl.Modules.request_record, Acl.Action.Edit, false) && !(Object.mobile_sync == Enums.ObjectStatus.New);
            IsAdvancedTabVisible = Object != null && Object.Properties != null && Object.Properties.Count > 0;
        }

        /// <summary>
        /// A null or empty argument refreshes every list; otherwise each list refreshes when the
        /// argument contains its marker as a substring. Because matching uses Contains,
        /// "req_to_req_rel" also contains "req" and triggers the CI check too. Example: "task,wo"
        /// refreshes tasks and work orders only.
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
                FillCount = await this.RefreshList<BaseFill>(Fills, Task.Run(() => BaseFill.GetRequestFillsWithChilds(Object != null ? Object.id : -1, 0)?.OfType<IListItem>()?.ToList()));
            }
            if (string.IsNullOrEmpty(arg) || arg.Contains("wo"))
            {
                WoCount = await this.RefreshList<WorkOrder>(WorkOrders, woQuery);
            }

            if (string.IsNullOrEmpty(arg) || arg.Contains("req_to_req_rel"))
            {
                ReqRelCount = await this.RefreshList<RequestToRequestRelations>(ReqToReqRelations, reqToReqQuery);
            }

            if (string.IsNullOrEmpty(arg) || arg.Contains("req_to_ci_rel") || arg.Contains("req"))
            {
                // The CI list is rebuilt only when the non-deleted device count differs from
                // CiCount.
                if (CiCount != Object.devices?.Where(h => !h.deleted)?.Count())
                {
                    CiCount = await this.RefreshList<DeviceObject>(ReqToCiRelations, Task.Run(() => Object.devices?.Where(h => !h.deleted)?.OfType<IListItem>()?.ToList()));
                }
            }
        }

        /// <summary>
        /// Every change notification passes through here. When the name is PrimaryTabManager and a
        /// manager is set, its ObjectStatusOverride is cleared before listeners are told. Assigning
        /// a primary manager therefore drops any override set on it earlier.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (propertyName == "PrimaryTabManager" && PrimaryTabManager != null)
            {
                PrimaryTabManager.ObjectStatusOverride = null;
            }
            base.OnPropertyChanged(propertyName);
        }
    }
}
