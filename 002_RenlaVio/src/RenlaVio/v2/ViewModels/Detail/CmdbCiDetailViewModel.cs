/*
 * Drives the detail view for one CmdbCi record. Init sets the header, edit info and primary tab
 * manager, then fills ReqToCiRelations with the record's request relations that carry no deletion
 * date. After that it swaps in the server copy when its UPDATED_AT differs. SetTabVisibility
 * decides whether the request and discussion tabs show, based on the record's sync state, ACL read
 * rights and the global request setting. SyncCompleted and LocalDbItemSaved recount the undeleted
 * relations on the current Object and rebuild the list only when that count has changed. Every
 * bindable setter raises OnPropertyChanged only when the value actually differs, so repeated
 * assignments during reloads cause no extra notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prilatix;
using Eto.Forms;
using RenlaVio.v2.Services;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Detail
{
    public class CmdbCiDetailViewModel : DetailViewModel<CmdbCi>
    {
        /// <summary>
        /// Number of entries shown in the request tab. The event handlers also use it as the cached
        /// value that a fresh count is compared against.
        /// </summary>
        private int _reqCount;
        private bool _reqVisible;
        private bool _isDiscssionVisible;
        /// <summary>
        /// Bound list for the request tab. Init creates it once and afterwards clears and refills
        /// it, so the view keeps the same collection instance; the event handlers pass this same
        /// instance to RefreshList.
        /// </summary>
        private FilterCollection<IListItem> _reqToCiRelations;

        public FilterCollection<IListItem> ReqToCiRelations
        {
            get => _reqToCiRelations;
            set
            {
                if (_reqToCiRelations != value)
                {
                    _reqToCiRelations = value;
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

        public bool IsReqVisible
        {
            get => _reqVisible;
            set
            {
                if (_reqVisible != value)
                {
                    _reqVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsDiscssionVisible
        {
            get => _isDiscssionVisible;
            set
            {
                if (_isDiscssionVisible != value)
                {
                    _isDiscssionVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Hides the base Object behind a typed property; the as cast yields null if the base holds
        /// anything other than a CmdbCi.
        /// </summary>
        new public CmdbCi Object
        {
            get => base.Object as CmdbCi;
            set => base.Object = value;
        }

        /// <summary>
        /// Typed wrapper over the base manager. The setter compares against the base value, so
        /// assigning the same manager again raises no notification.
        /// </summary>
        new public CmdbCiManager PrimaryTabManager
        {
            get => base.PrimaryTabManager as CmdbCiManager;
            set
            {
                if (base.PrimaryTabManager != value)
                {
                    base.PrimaryTabManager = value;
                    OnPropertyChanged();
                }
            }
        }

        public override int? TableId { get => 6; }

        protected override Acl.Modules AclModule => Acl.Modules.cmdb_ci_record;

        protected override bool IsReadOnly => false;

        /// <summary>
        /// Typed access to the base service field; Init calls Get and ReloadFromLocalDB through it.
        /// </summary>
        new protected ICmdbService service
        {
            get => base.service as ICmdbService;
            set => base.service = value;
        }

        /// <summary>
        /// The service is installed here, so every Init on this instance goes through a
        /// CmdbService.
        /// </summary>
        public CmdbCiDetailViewModel(bool _isListingPanel) : base(_isListingPanel)
        {
            service = new CmdbService();
        }

        protected override void SetTabVisibility()
        {
            // Both tabs need a non-null Object whose mobile_sync is not New, ACL read access to
            // their own module, and the global request setting enabled; if any of these is
            // missing, the tab is hidden.
            IsReqVisible = Object != null && Object.mobile_sync != Enums.ObjectStatus.New && Acl.Access(Acl.Modules.cmdb_ci_record_tab_connection, Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.request.enabled;
            IsDiscssionVisible = Object != null && Object.mobile_sync != Enums.ObjectStatus.New && Acl.Access(Acl.Modules.request_discussion, Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.request.enabled;
        }

        protected override ObjectBaseManager CreateManager(string prefix = "")
        {
            // With no Object this returns null. The prefix is ignored, so every request builds the
            // same CmdbCiManager type.
            if (Object == null) return null;

            return new CmdbCiManager(Object);
        }

        protected override async Task Init(CancellationToken cancelToken)
        {
            try
            {
                // With no record, the header is blanked and the manager dropped, so nothing from a
                // previous record stays visible.
                if (Object == null)
                {
                    Title = "";
                    SubTitle = "";
                    EditInfo = "";
                    PrimaryTabManager = null;

                    return;
                }

                // For id 0 only the manager is built; the header, edit info, relation list and
                // server fetch are all skipped.
                if (Object.id == 0)
                {
                    PrimaryTabManager = await GetManager("") as CmdbCiManager;

                    return;
                }

                // Deletion is offered only for New records. For those, Title is the translated
                // cmdb_ci_new text; otherwise it is the bare id, e.g. "42".
                DeleteEnabled = Object.mobile_sync == Enums.ObjectStatus.New;
                Title = Object.mobile_sync == Enums.ObjectStatus.New ? Language.Translate("cmdb_ci_new") : Object.id.ToString();
                SubTitle = Object.name;
                EditInfo = "";
                IsLoading = true;

                // The 200 ms pause followed by a token check lets a cancellation that arrives
                // during that window stop the load before any manager or edit-info work starts.
                CancellationTokenSource linkedTokenSource = HandleCancelationToken(cancelToken);
                await Task.Delay(200);
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                Task<ObjectBaseManager> primaryTab = GetManager("");
                Task<string> editInfo = Task.Run(() => UpdateEditInfo(
                    Object.created_by,
                    Object.updated_by,
                    Object.created_at,
                    Object.UPDATED_AT
                ));
                // Defaults to a completed null result so the later await is harmless. Only
                // Unmodified records ask the service for a fresher copy; that request runs
                // alongside tab loading and is not part of WhenAll, so its outcome does not decide
                // success.
                Task<CmdbCi> getCmdbCi = Task.FromResult<CmdbCi>(null);

                if (Object.mobile_sync == Enums.ObjectStatus.Unmodified)
                {
                    getCmdbCi = service.Get(Object.id, tokenSource: linkedTokenSource);
                }
                // WhenAll is wrapped so that a failure or a cancellation in any task ends the load
                // quietly instead of throwing. IsLoading then stays true only on cancellation.
                Boolean success = await Task.Run(async () =>
                {
                    try
                    {
                        await Task.WhenAll(
                            primaryTab, 
                            editInfo
                        );

                        linkedTokenSource.Token.ThrowIfCancellationRequested();
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }, linkedTokenSource.Token);

                if (!success)
                {
                    linkedTokenSource.Token.ThrowIfCancellationRequested();
                    IsLoading = false;
                    return;
                }

                // These results are read only after WhenAll succeeded, so .Result returns at once
                // here.
                EditInfo = editInfo.Result;
                PrimaryTabManager = primaryTab.Result as CmdbCiManager;
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                
                if (ReqToCiRelations == null)
                {
                    ReqToCiRelations = new FilterCollection<IListItem>();
                }
                
                ReqToCiRelations.Clear();

                if (Object.RequestRelations != null && Object.RequestRelations.Count > 0)
                {
                    // Keeps only relations whose deleted_at and req_deleted_at are still the
                    // default DateTime (year 1), the same filter the event handlers use. A null or
                    // empty relation list leaves the collection empty and ReqCount at 0.
                    ReqToCiRelations.AddRange(Object.RequestRelations.Where(arg => arg.deleted_at.Year == 1 && arg.req_deleted_at.Year == 1));
                }
                ReqCount = ReqToCiRelations.Count;

                linkedTokenSource.Token.ThrowIfCancellationRequested();

                // Loading ends before the server copy is awaited, so the tabs are usable while
                // that fetch may still be running.
                IsLoading = false;

                // The server copy replaces the local one only when its UPDATED_AT differs.
                CmdbCi serverCi = await getCmdbCi;
                linkedTokenSource.Token.ThrowIfCancellationRequested();
                if (serverCi != null && Object.UPDATED_AT != serverCi.UPDATED_AT)
                {
                    // The fetched object first goes through ReloadFromLocalDB. The manager then
                    // receives it before Object is replaced.
                    serverCi = await service.ReloadFromLocalDB(serverCi);
                    PrimaryTabManager?.SetObject(serverCi, false);
                    Object = serverCi;
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// This is an async void event override, so its caller does not observe the awaits. An
        /// empty or null arg is treated as a full sync, and any arg containing "req" (which
        /// includes "req_to_ci_rel") triggers a recount.
        /// </summary>
        protected override async void SyncCompleted(object sender, string arg)
        {
            if (Object == null) return;

            if (String.IsNullOrEmpty(arg) || arg.Contains("req_to_ci_rel") || arg.Contains("req"))
            {
                // If RequestRelations is null, the count is null, which never equals the int
                // ReqCount, so the refresh runs. Otherwise the list is rebuilt only when the count
                // differs, e.g. 3 cached against 4 now.
                int? reqCount = Object.RequestRelations?.Count(req => req.deleted_at.Year == 1 && req.req_deleted_at.Year == 1);
                if (ReqCount != reqCount)
                {
                    ReqCount = await RefreshList<DeviceObject>(
                        ReqToCiRelations,
                        Task.Run(() => { return Object.RequestRelations?.Where(req => req.deleted_at.Year == 1 && req.req_deleted_at.Year == 1)?.ToList().OfType<IListItem>().ToList(); })
                    );
                }
            }
        }

        protected override async void LocalDbItemSaved(object sender, IDatabaseObject arg)
        {
            if (Object == null) return;

            // Only saves of a CmdbCi with this Object's id matter. The count is taken from the
            // in-memory Object's relations, not from the saved arg instance.
            if (arg is CmdbCi CmdbCi && CmdbCi.id == Object.id)
            {
                int? reqCount = Object.RequestRelations?.Count(req => req.deleted_at.Year == 1 && req.req_deleted_at.Year == 1);
                if (ReqCount != reqCount)
                {
                    ReqCount = await RefreshList<DeviceObject>(
                        ReqToCiRelations,
                        Task.Run(() => { return Object.RequestRelations?.Where(req => req.deleted_at.Year == 1 && req.req_deleted_at.Year == 1)?.ToList().OfType<IListItem>().ToList(); })
                    );
                }
            }
        }
    }
}
