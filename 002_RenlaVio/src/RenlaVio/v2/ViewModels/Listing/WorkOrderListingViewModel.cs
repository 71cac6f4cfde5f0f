/*
 * Connects the work-order listing to its service and column set; the filter and count hooks are
 * empty, so the listing shows no segments or counts. When a work order is saved with Refresh set,
 * any WorkOrderBasicManager cached under the record's original id has its lastState updated to the
 * saved status before base handling runs.
 */
using Prilatix;
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using Eto.Forms;
using ValroRo;
using System;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Listing
{
    public class WorkOrderListingViewModel : ListingViewModel<Prilatix.WorkOrder>
    {
        private MainWorkOrderManager woManager;

        public new WorkOrderListing Model { get { return _model as WorkOrderListing; } }
        protected new IWorkOrderService service
        {
            get { return base.service as IWorkOrderService; }
            set { base.service = value; }
        }

        public WorkOrderListingViewModel(MainWorkOrderManager _woManager) : base(_woManager)
        {
            woManager = _woManager;
            service = new WorkOrderService();
            CanCreateRecord = Acl.Access(Acl.Modules.request_workorder_record, Prilatix.Acl.Action.Create);
        }

        protected override async Task<ColumnsConfig> CreateColumnsConfig()
        {
            return await Task.Run(() =>
            {
                return WorkOrderColumns.Create();
            });
        }
        protected override async Task<Prilatix.WorkOrder> CreateReturnItem(bool notify = true)
        {
            // Created with 0 and saved locally before it is returned to the caller.
            var wo = await service.Create(0);
            await service.SaveLocal(wo, notify, false);
            return wo;
        }

        protected override void InitFilter()
        {
        }

        protected override void ObjectSaved(object sender, ObjectSavedEventArgs e)
        {
            // Saves of other object types are dropped here, so base.ObjectSaved never sees them.
            if (e.Object is Prilatix.WorkOrder wo)
            {
                // The cache is looked up by OriginalId rather than by the saved object's own id,
                // and only when the event asks for a refresh.
                if (e.Refresh && ManagerCache.TryGetValue(e.OriginalId.ToString(), out Prilatix.ObjectBaseManager manager))
                {
                    if (manager is WorkOrderBasicManager woMgr)
                    {
                        woMgr.lastState = wo.status_id;
                    }
                }
                base.ObjectSaved(sender, e);
            }
        }

        protected override void RefreshFilter()
        {
        }

        protected override void SetCounts()
        {
        }
    }
}
