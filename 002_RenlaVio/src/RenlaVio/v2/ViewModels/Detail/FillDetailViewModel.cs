/*
 * Backs a fulfillment (BaseFill) detail pane; the _internal flag picks internal versus regular
 * behaviour for managers, rights and titles. Assigning Object moves the RequestChanged
 * subscription to the new fill, so CanComplete follows its linked request. For an existing fill,
 * Init loads the internal-fill list, both tab managers, edit info and, for Unmodified fills, a
 * fresh copy from the service, all in parallel. If that copy's UPDATED_AT differs, it is reloaded
 * from the local DB and replaces Object. Local-save and sync events refresh the internal-fill list
 * with the same query.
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
    public class FillDetailViewModel : DetailViewModel<Prilatix.BaseFill>
    {
        /// <summary>
        /// Parameter is the parent fill's id. Rows come back newest id first, each tagged with a
        /// constant _internal of 1.
        /// </summary>
        private string internalFillQuery = "SELECT *, 1 as _internal FROM InteralFill WHERE fill_id=? ORDER BY InteralFill.id DESC";
        public bool IsAdvancedTabVisible
        {
            get => _isAdvancedTabVisible; 
            set { if (_isAdvancedTabVisible != value) { _isAdvancedTabVisible = value; OnPropertyChanged(); } }
        }
        public bool CanComplete
        {
            get => _canComplete;
            set { if (_canComplete != value) { _canComplete = value; OnPropertyChanged(); } }
        }
        public int InternalFillCount
        {
            get => _internalFillCount;
            set { if (_internalFillCount != value) { _internalFillCount = value; OnPropertyChanged(); } }
        }
        public FilterCollection<IListItem> InternalFills
        {
            get => _internalFills;
            set { if (_internalFills != value) { _internalFills = value; OnPropertyChanged(); } }
        }
        public bool IsInternalFillListVisible
        {
            get => _isInternalFillListVisible;
            set { if (_isInternalFillListVisible != value) { _isInternalFillListVisible = value; OnPropertyChanged(); } }
        }
        public new Prilatix.BaseFill Object
        {
            get => base.Object as Prilatix.BaseFill; 
            // The old fill is unsubscribed before replacement, so only the current fill's
            // RequestChanged updates CanComplete. Reassigning the same instance unsubscribes and
            // resubscribes, leaving one handler.
            set 
            { 
                if (base.Object is BaseFill old)
                { 
                    old.RequestChanged -= F_RequestChanged;
                }
                base.Object = value; 
                if (base.Object is BaseFill newFill)
                {
                    newFill.RequestChanged += F_RequestChanged;
                }
            }
        }

        /// <summary>
        /// Written only as a side effect of CanCompleteRequest.
        /// </summary>
        public Request Request { get; private set; }
        #region New Manager
        public new Prilatix.BaseFillManager PrimaryTabManager
        {
            get => base.PrimaryTabManager as Prilatix.BaseFillManager;
            set { if (base.PrimaryTabManager != value) { base.PrimaryTabManager = value; OnPropertyChanged(); } }
        }
        public new Prilatix.BaseFillAdvancedManager SecondaryTabManger
        {
            get => base.SecondaryTabManger as Prilatix.BaseFillAdvancedManager;
            set { if (base.SecondaryTabManger != value) { base.SecondaryTabManger = value; OnPropertyChanged(); } }
        }
        #endregion
        public override int? TableId
        {
            get => 12;
        }
        protected override Prilatix.Acl.Modules AclModule => Prilatix.Acl.Modules.fulfillment_record_general;
        protected override bool IsReadOnly => false;
        protected new IFillService service
        {
            get => base.service as IFillService; set => base.service = value;
        }

        bool _canComplete;
        int _internalFillCount = default;
        private bool _isAdvancedTabVisible;
        private Eto.Forms.FilterCollection<IListItem> _internalFills;

        private bool _isInternalFillListVisible;
        public FillDetailViewModel(bool _isListingPanel) : base(_isListingPanel)
        {
            service = new RenlaVio.v2.Services.FillService();
        }
        /// <summary>
        /// A null Object gives no manager. An empty prefix builds the primary manager and any other
        /// prefix the advanced one; _internal picks the internal variant. Example: prefix
        /// "advanced" on a non-internal fill gives a FillAdvancedManager.
        /// </summary>
        protected override ObjectBaseManager CreateManager(string prefix = "")
        {

            if (Object == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(prefix))
            {
                return Object._internal ? new Prilatix.InternalFillManager(Object) : new Prilatix.FillManager(Object) as Prilatix.FillManager;
            }
            return Object._internal ? new Prilatix.InternalFillAdvancedManager(Object) : new Prilatix.FillAdvancedManager(Object) as Prilatix.FillAdvancedManager;
        }
        /// <summary>
        /// No object means nothing to deny. Internal fills are checked against
        /// fulfillment_record_internal, all others against AclModule, both using the object's
        /// rights and sync status.
        /// </summary>
        protected override bool CheckRights()
        {
            if (Object == null)
            {
                return true;
            }
            if (Object._internal)
            {
                if (Prilatix.Acl.ObjectOpenDenied(Prilatix.Acl.Modules.fulfillment_record_internal, Object.rights, Object.mobile_sync))
                {
                    return false;
                }
                return true;

            }
            if (Prilatix.Acl.ObjectOpenDenied(this.AclModule, Object.rights, Object.mobile_sync))
            {
                return false;
            }
            return true;

        }

        private void F_RequestChanged(object sender, int e)
        {
            CanComplete = CanCompleteRequest();
        }
        /// <summary>
        /// Request is cleared first, so a missing request_id or a request absent from the
        /// repository leaves it null. Example: request_id 5 with no stored row returns false and
        /// Request stays null.
        /// </summary>
        private bool CanCompleteRequest()
        {
            Request = null;
            if (Object?.request_id == null)
            {
                return false;
            }
            var request = PrilatixRepository.GetItem<Request>(Object.request_id);
            if (request == null)
            {
                return false;
            }
            Request = request;
            return request.CanComplete;
        }
        /// <summary>
        /// A new RequestService is created for each call. The finally clears both flags even when
        /// completion throws, and that exception reaches the caller through the task.
        /// </summary>
        public Task<SaveReponse<Request>> FastComplete(Request item, bool blockNotify)
        {
            return Task.Run(async () =>
            {
                Application.Instance.Invoke(() => 
                {
                    IsBusy = true;
                    IsLoading = true; 
                });
                try
                {
                    return await new RenlaVio.v2.Services.RequestService().FastComplete(item, blockNotify, false);
                }
                finally
                {
                    Application.Instance.Invoke(() => 
                    {
                        IsBusy = false; 
                        IsLoading = false; 
                    });
                }
            });
        }
        /// <summary>
        /// Fills already known to the server go through the fill service; New fills and other item
        /// types use the base deletion.
        /// </summary>
        public override Task DeleteItem(IListItem item)
        {
            if (item is BaseFill bItem && bItem.mobile_sync != Prilatix.Enums.ObjectStatus.New)
            {
                return Delete(bItem);
            }
            return base.DeleteItem(item);
        }
        /// <summary>
        /// Any exception from the service is caught and dropped, and the busy flags are cleared in
        /// every case.
        /// </summary>
        private async Task Delete(BaseFill item)
        {
            try
            {
                IsBusy = true;
                IsLoading = true;
                await service.Delete(item);

            }
            catch
            {

            }
            finally
            {
                IsBusy = IsLoading = false;
            }
        }
        protected override async Task Init(CancellationToken cancelToken)
        {
            try
            {
                if (Object == null)
                {
                    Title = "";
                    SubTitle = "";
                    EditInfo = "";
                    PrimaryTabManager = null;
                    // The null-conditional is there because the collection is created only on the
                    // first full load.
                    InternalFills?.Clear();
                    IsAdvancedTabVisible = false;
                    return;
                }

                #region New Item
                // A new fill (id 0) only gets its two managers. Title, delete rights, IsLoading
                // and internal fills are all skipped.
                if (Object.id == 0)
                {
                    var manager = await GetManager();
                    PrimaryTabManager = manager as Prilatix.BaseFillManager;
                    manager = await GetManager("advanced");
                    SecondaryTabManger = manager as Prilatix.BaseFillAdvancedManager;
                    return;
                }
                #endregion
                if (Object.mobile_sync == Enums.ObjectStatus.New)
                {
                    Title = Object._internal ? Language.Translate("req_fulfillments_newInternalFulfillment") : Language.Translate("req_fulfillments_newFulfillment");
                }
                else
                {
                    Title = (Object._internal ? Language.Translate("prilatix_ff_internals") : Language.Translate("req_fulfillments_Fullfilment_lbl")) + ": " + Object.num.ToString();
                }
                // New fills can always be deleted; saved ones need Delete permission on
                // fulfillment_record.
                DeleteEnabled = Object.mobile_sync == Enums.ObjectStatus.New || Acl.Access(Acl.Modules.fulfillment_record, Acl.Action.Delete, false);
                CanComplete = CanCompleteRequest();
                SubTitle = Object.description;
                EditInfo = "";

                IsLoading = true;
                var linkedTokenSource = HandleCancelationToken(cancelToken);

                await Task.Delay(200);
                linkedTokenSource.Token.ThrowIfCancellationRequested();
                var fills = Task.Run(() =>
                {
                    return PrilatixRepository.Query<InteralFill>(internalFillQuery, Object.id);
                });
                // These tasks start immediately, so the manager builds run alongside the
                // internal-fill query and edit-info task.
                var primaryTab = GetManager("");
                var secondaryTab = GetManager("advanced");
                var editInfo = Task.Run(() =>
                {
                    return UpdateEditInfo(Object.created_by, Object.updated_by, Object.created_at, Object.UPDATED_AT, null);
                });
                // Starts as an already-completed null result; only Unmodified fills fetch a fresh
                // copy, so other states never reach the reload step below.
                var getFill = Task.FromResult<BaseFill>(null);
                if (Object.mobile_sync == Prilatix.Enums.ObjectStatus.Unmodified)
                {
                    getFill = (Object._internal ? service.GetInternal(Object.id, linkedTokenSource) : service.GetInvoice(Object.id, linkedTokenSource));
                }

                var tasks = await Task.Run(async () =>
                {
                    try
                    {

                        await Task.WhenAll(primaryTab, secondaryTab, editInfo, getFill, fills);
                        linkedTokenSource.Token.ThrowIfCancellationRequested();
                        return true;
                    }
                    catch { return false; }
                }, linkedTokenSource.Token);
                // If any of the parallel loads fails or is cancelled, return without touching the
                // tabs; IsLoading stays true only on cancellation.
                if (!tasks)
                {
                    linkedTokenSource.Token.ThrowIfCancellationRequested();
                    IsLoading = false;
                    return;
                }
                EditInfo = editInfo.Result;
                PrimaryTabManager = primaryTab.Result as BaseFillManager;
                // Cancellation is checked between assignments, so a superseded load can stop after
                // updating some tabs and not others.
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                SecondaryTabManger = secondaryTab.Result as BaseFillAdvancedManager;
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                // Created once and then cleared and refilled, so later loads keep the same
                // collection instance.
                if (InternalFills == null)
                {
                    InternalFills = new FilterCollection<IListItem>();
                }
                InternalFills.Clear();
                InternalFills.AddRange(fills.Result);
                InternalFillCount = InternalFills.Count;
                linkedTokenSource.Token.ThrowIfCancellationRequested();
    
                // Loading is switched off before the freshness check below, so the reload step
                // runs with the pane already shown.
                IsLoading = false;

                if (Object.mobile_sync != Enums.ObjectStatus.New)
                {
                    // getFill finished in the wait above; pairing it with Task.Delay(300) adds at
                    // least a 300 ms pause before the comparison.
                    await Task.WhenAll(getFill, Task.Delay(300));
                    var afterSyncFill = getFill.Result;
                    linkedTokenSource.Token.ThrowIfCancellationRequested();
                    // A differing UPDATED_AT means the service copy is newer than the one shown;
                    // after a local-DB reload it goes to the primary manager and becomes Object,
                    // which also moves the RequestChanged handler.
                    if (afterSyncFill != null && Object.UPDATED_AT != afterSyncFill.UPDATED_AT)
                    {
                        afterSyncFill = await service.ReloadFromLocalDB(afterSyncFill);
                        PrimaryTabManager.SetObject(afterSyncFill);
                        Object = afterSyncFill;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
        /// <summary>
        /// Only saves of internal fills whose fill_id matches the shown fill trigger a refresh; all
        /// other saved objects are ignored.
        /// </summary>
        protected override async void LocalDbItemSaved(object sender, Prilatix.IDatabaseObject arg)
        {
            if (Object is null)
            {
                return;
            }
            if (arg is InteralFill iItem && iItem.fill_id == Object.id)
            {
                InternalFillCount = await RefreshList<BaseFill>(InternalFills, internalFillQuery);
            }
        }
        protected override void SetTabVisibility()
        {
            // The internal-fill list appears only on saved, non-internal fills, when internal
            // fills are enabled globally and the user has read access to them.
            IsInternalFillListVisible =
                Object != null &&
                Object.mobile_sync != Prilatix.Enums.ObjectStatus.New &&
                !Object._internal && PrilatixApp.Config.GlobalSettings.fill._internal.enabled 
                    && Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Read, false);
            // The advanced tab needs at least one property.
            IsAdvancedTabVisible = Object != null && Object.Properties != null && Object.Properties.Count() > 0;
        }
        protected override async void SyncCompleted(object sender, string arg)
        {
            if (Object is null)
            {
                return;
            }
            // A null or empty arg is treated as a general sync and refreshes too; otherwise the
            // arg must contain "i_fill".
            if (string.IsNullOrEmpty(arg) || arg.Contains("i_fill"))
            {
                InternalFillCount = await RefreshList<BaseFill>(InternalFills, internalFillQuery);
            }
        }
    }
}
