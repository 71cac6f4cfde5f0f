/*
 * Shows one work order in detail. Init loads the field manager, edit info, the order's fills and
 * the other work orders of the same request in parallel. It then replaces the object with the
 * server copy when the update stamps differ. Handlers for local saves, object saves and sync
 * completion keep both lists and the object current. SetReadOnly and SetTabVisibility decide which
 * fields are editable and which lists show, using the sync state, the manager's lastState and ACL
 * checks. They do nothing useful until Init has set PrimaryTabManager.
 */
using Eto.Drawing;
using Prilatix;
using static Prilatix.Enums;
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using RenlaVio.v2.Views;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Detail
{
    public class WorkOrderDetailViewModel : DetailViewModel<WorkOrder>
    {
        /// <summary>
        /// Lists the other work orders that belong to the same request, leaving out the current one
        /// by its id.
        /// </summary>
        private string woQuery = "SELECT WorkOrder.*, Company.name as company_name FROM WorkOrder " +
            MainWorkOrderManager.joinUserAndCompany +
            " WHERE WorkOrder.request_id = ? AND WorkOrder.id != ?";

        private int _fillCount;
        private int _woCount;
        private FilterCollection<IListItem> _fills;
        private bool _isFillListVisible;
        private bool _isWorkOrderListVisible;
        private FilterCollection<IListItem> _workOrders;

        /// <summary>
        /// Like the other properties here, the setter raises the change notification only when the
        /// value actually changes.
        /// </summary>
        public int FillCount
        {
            get => _fillCount;
            set
            {
                if (_fillCount != value)
                {
                    _fillCount = value;
                    OnPropertyChanged(nameof(FillCount));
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
                    OnPropertyChanged(nameof(Fills));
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
                    OnPropertyChanged(nameof(IsFillListVisible));
                }
            }
        }
        public bool IsWorkOrderListVisible
        {
            get => _isWorkOrderListVisible;
            set
            {
                if (_isWorkOrderListVisible != value)
                {
                    _isWorkOrderListVisible = value;
                    OnPropertyChanged(nameof(IsWorkOrderListVisible));
                }
            }
        }
        /// <summary>
        /// Yields null when the base object is not a WorkOrder.
        /// </summary>
        public new WorkOrder Object { get => base.Object as WorkOrder; set => base.Object = value; }
        public new WorkOrderBasicManager PrimaryTabManager
        {
            get => base.PrimaryTabManager as WorkOrderBasicManager;
            set
            {
                if (base.PrimaryTabManager != value)
                {
                    base.PrimaryTabManager = value;
                    OnPropertyChanged(nameof(PrimaryTabManager));
                }
            }
        }
        public override int? TableId => 47;
        public int WoCount
        {
            get => _woCount;
            set
            {
                if (_woCount != value)
                {
                    _woCount = value;
                    OnPropertyChanged(nameof(WoCount));
                }
            }
        }
        public FilterCollection<IListItem> WorkOrders
        {
            get => _workOrders;
            set
            {
                if (_workOrders != value)
                {
                    _workOrders = value;
                    OnPropertyChanged(nameof(WorkOrders));
                }
            }
        }
        protected override Acl.Modules AclModule => Acl.Modules.request_workorder_record;
        protected override bool IsReadOnly => false;
        protected new IWorkOrderService service { get => base.service as IWorkOrderService; set => base.service = value; }

        public WorkOrderDetailViewModel(bool _isListingPanel) : base(_isListingPanel)
        {
            service = new WorkOrderService();
        }

        protected override ObjectBaseManager CreateManager(string prefix = "")
        {
            if (Object == null)
            {
                return null;
            }
            return new WorkOrderBasicManager(Object);
        }
        /// <summary>
        /// Handles three cases: no object clears the view, an id of 0 builds only the editing
        /// manager for a new order, and any other id loads everything.
        /// </summary>
        protected override async Task Init(CancellationToken cancelToken)
        {
            try
            {
                if (Object == null)
                {
                    Title = "";
                    SubTitle = "";
                    EditInfo = "";
                    Fills?.Clear();
                    WorkOrders?.Clear();
                    PrimaryTabManager = null;
                    return;
                }
                if (Object.id == 0)
                {
                    PrimaryTabManager = (WorkOrderBasicManager)await GetManager("");
                    return;
                }
                DeleteEnabled = Object.mobile_sync == ObjectStatus.New;
                Title = Object.GetObjectTitle();
                SubTitle = Object.name;
                EditInfo = "";

                IsLoading = true;
                CancellationTokenSource linkedTokenSource = HandleCancelationToken(cancelToken);

                // Waits briefly and stops if the token was cancelled in the meantime, before any
                // loading starts.
                await Task.Delay(200);
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                var primaryTab = GetManager("");
                var editInfo = Task.Run(() => UpdateEditInfo(Object.created_by, Object.updated_by, Object.created_at, Object.UPDATED_AT));
                var fills = Task.Run(() => BaseFill.GetWorkOrderFills(Object?.id ?? -1));
                var wos = Task.Run(() => PrilatixRepository.Query<WorkOrder>(woQuery, Object.request_id, Object.id));
                // The server copy is fetched only for Unmodified orders; otherwise the task
                // completes with null, so the comparison at the end is skipped.
                var getWO = Task.FromResult((WorkOrder)null);
                if (Object.mobile_sync == ObjectStatus.Unmodified)
                {
                    getWO = service.Get(Object.id, linkedTokenSource);
                }

                // Any failure in the parallel loads makes this return false instead of throwing.
                // IsLoading is then turned off, unless the cause was cancellation.
                if (!await Task.Run(async () =>
                {
                    try
                    {
                        await Task.WhenAll(primaryTab, editInfo, getWO, fills, wos);
                        linkedTokenSource.Token.ThrowIfCancellationRequested();
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }, linkedTokenSource.Token))
                {
                    if (!linkedTokenSource.Token.IsCancellationRequested)
                    {
                        IsLoading = false;
                    }
                    return;
                }

                EditInfo = editInfo.Result;
                PrimaryTabManager = (WorkOrderBasicManager)primaryTab.Result;
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                // Each list is created on first use and refilled in place, and a cancellation
                // check follows each step so a cancelled load stops before the next property
                // changes.
                Fills ??= new FilterCollection<IListItem>();
                Fills.Clear();
                Fills.AddRange(fills.Result);
                FillCount = Fills.Count;
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                WorkOrders ??= new FilterCollection<IListItem>();
                WorkOrders.Clear();
                WorkOrders.AddRange(wos.Result);
                WoCount = WorkOrders.Count;
                linkedTokenSource.Token.ThrowIfCancellationRequested();

                IsLoading = false;
                if (Object.mobile_sync != ObjectStatus.New)
                {
                    var wo = await getWO;
                    linkedTokenSource.Token.ThrowIfCancellationRequested();
                    // A differing update stamp means the server holds a newer version.
                    // ReloadFromLocalDB saves it locally and re-reads it with joins, and then the
                    // manager, its lastState and Object are all switched to it.
                    if (wo != null && Object.UPDATED_AT != wo.UPDATED_AT)
                    {
                        wo = await service.ReloadFromLocalDB(wo);
                        PrimaryTabManager.SetObject(wo, false);
                        PrimaryTabManager.lastState = wo.status_id;
                        Object = wo;
                    }
                }

            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
        /// <summary>
        /// Runs as an event handler. A saved work order of the same request refreshes the related
        /// list, and a saved fill of this order refreshes the fill list; both counts come from the
        /// refresh result.
        /// </summary>
        protected override async void LocalDbItemSaved(object sender, IDatabaseObject arg)
        {
            if (Object == null)
            {
                return;
            }
            if (arg is WorkOrder wo && wo.request_id == Object.request_id)
            {
                WoCount = await RefreshList<WorkOrder>(WorkOrders, Task.Run(() =>
                     PrilatixRepository.Query<WorkOrder>(woQuery, Object.request_id, Object.id)?.OfType<IListItem>()?.ToList()
                ));
            }
            if (arg is BaseFill fill && fill.work_order_id == Object.id)
            {
                FillCount = await RefreshList<BaseFill>(Fills, Task.Run(() =>
                     BaseFill.GetWorkOrderFills(Object?.id ?? -1)?.OfType<IListItem>()?.ToList()
                ));
            }
        }
        protected override void ObjectSaved(object sender, ObjectSavedEventArgs arg)
        {
            IDatabaseObject item = arg.Object;
            // Reacts only when the saved object was this order, matched by its id before saving,
            // and only outside the listing panel.
            if (item is WorkOrder wo && arg.OriginalId == Object?.id && !IsListingPanel)
            {
                // If saving gave the object a new id, cached managers keyed by the old id are
                // moved to the new one.
                if(arg.OriginalId != arg.Object.id)
                {
                    ReplaceManagerCache(arg.OriginalId, arg.Object.id);
                }
                // Object is replaced on the UI thread, because this handler may run on another
                // thread.
                Application.Instance.Invoke(() =>
                {
                    Object = wo;
                });
                if (arg.Refresh)
                {
                    PrimaryTabManager?.SetObject(wo, true);
                    if (PrimaryTabManager != null) PrimaryTabManager.lastState = wo.status_id;
                    SecondaryTabManger?.SetObject(wo, true);
                }
            }
        }
        /// <summary>
        /// The order of checks matters. lastState 3, or lastState 1 on an order that is not New,
        /// locks every field, even on New orders for state 3. Then lastState 8 allows only the two
        /// fields that pass the ACL check. Any other New order is fully editable. Everything else
        /// falls back to per-field ACL.
        /// </summary>
        protected override void SetReadOnly()
        {
            if (Object == null || PrimaryTabManager == null)
            {
                return;
            }
            if ((Object.mobile_sync != ObjectStatus.New && PrimaryTabManager.lastState == 1) || PrimaryTabManager.lastState == 3)
            {
                ReadOnlyMode1();
                return;
            }
            if (PrimaryTabManager.lastState == 8)
            {
                ReadOnlyMode2();
                return;
            }
            if (Object.mobile_sync == ObjectStatus.New)
            {
                ReadOnlyMode3();
                return;
            }
            ReadOnlyMode4();
        }
        protected override void SetTabVisibility()
        {
            // Both lists are hidden for New orders; the fill list also needs fills enabled in global
            // settings.
            IsFillListVisible = Object != null && Object.mobile_sync != ObjectStatus.New &&
                PrilatixApp.Config.GlobalSettings.fill != null && PrilatixApp.Config.GlobalSettings.fill.enabled &&
                Acl.Access(Acl.Modules.request_workorder_record_tab_fill, Acl.Action.Read, false);
            IsWorkOrderListVisible = Object != null && Object.mobile_sync != ObjectStatus.New &&
                Acl.Access(Acl.Modules.request_workorder_record_tab_relatedworkorders, Acl.Action.Read, false);
        }
        /// <summary>
        /// An empty tag refreshes both lists. Otherwise a tag containing "wo" refreshes the related
        /// work orders, and one containing "fill" refreshes the fills.
        /// </summary>
        protected override async void SyncCompleted(object sender, string arg)
        {
            if (Object == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(arg) || arg.Contains("wo"))
            {
                WoCount = await RefreshList<WorkOrder>(WorkOrders, Task.Run(() =>
                     PrilatixRepository.Query<WorkOrder>(woQuery, Object.request_id, Object.id)?.OfType<IListItem>()?.ToList()
                ));
            }
            if (string.IsNullOrEmpty(arg) || arg.Contains("fill") || arg.Contains("i_fill"))
            {
                FillCount = await RefreshList<BaseFill>(Fills, Task.Run(() =>
                     BaseFill.GetWorkOrderFills(Object?.id ?? -1)?.OfType<IListItem>()?.ToList()
                ));
            }
        }
        private void ReadOnlyMode1()
        {
            if (PrimaryTabManager?.Cells == null)
            {
                return;
            }
            foreach (var tab in PrimaryTabManager?.Cells)
            {
                foreach (var item in tab.Value)
                {
                    item.ViewEnabled = false;
                }

            }
        }
        /// <summary>
        /// Only the status and solver comment fields can stay editable, each subject to its edit
        /// permission; every other field is locked.
        /// </summary>
        private void ReadOnlyMode2()
        {
            if (PrimaryTabManager?.Cells == null)
            {
                return;
            }
            foreach (var tab in PrimaryTabManager?.Cells)
            {
                foreach (var item in tab.Value)
                {
                    switch (item.AclField)
                    {
                        case Acl.Modules.request_workorder_fields_statusId:
                            item.ViewEnabled = Acl.Access(item.AclField, Acl.Action.Edit, false);
                            break;
                        case Acl.Modules.request_workorder_fields_solverComment:
                            item.ViewEnabled = Acl.Access(item.AclField, Acl.Action.Edit, false);
                            break;
                        default:
                            item.ViewEnabled = false;
                            break;
                    }
                }

            }
        }
        private void ReadOnlyMode3()
        {
            if (PrimaryTabManager?.Cells == null)
            {
                return;
            }
            foreach (var tab in PrimaryTabManager?.Cells)
            {
                foreach (var item in tab.Value)
                {
                    item.ViewEnabled = true;
                }

            }
        }
        /// <summary>
        /// Each field follows its edit permission, except approval_id, which is locked when the
        /// order's status_id is 3.
        /// </summary>
        private void ReadOnlyMode4()
        {
            if (PrimaryTabManager?.Cells == null)
            {
                return;
            }
            foreach (var tab in PrimaryTabManager?.Cells)
            {
                foreach (var item in tab.Value)
                {
                    if(item.key == "approval_id" && Object.status_id == 3)
                    {
                        item.ViewEnabled = false;
                        continue;
                    }
                    item.ViewEnabled = Acl.Access(item.AclField, Acl.Action.Edit, false);
                }

            }
        }
    }
}
