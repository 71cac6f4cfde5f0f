/*
 * Work order data access. Create builds a new, unsaved work order, prefilled from a request in the
 * local repository when one is found. Get fetches a work order from the server API, GetNotSynced
 * and ReloadFromLocalDB query the local database with the user and company joins, and SendToServer
 * posts an item to the API. Each public method does its work on a thread-pool task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prilatix;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Services
{
    public class WorkOrderService : BaseService<WorkOrder>, IWorkOrderService
    {
        public Task<WorkOrder> Create(int requestId = 0)
        {
            return Task.Run(()=>
            {
                // The new id is the local maximum plus a random offset from 100000 to 999999, so
                // with a maximum of 420 and an offset of 123456 the id is 123876, above every
                // existing local id.
                Int32 extraId = new Random().Next(100000, 1000000);
                // If no request is found, each request-derived field below falls back to 0, an
                // empty string or a default date.
                Request request = PrilatixRepository.GetItem<Request>(requestId);
                // The current user is set as solver only when flagged as a solver, otherwise 0;
                // new work orders start with status 1 and the New sync state.
                return new WorkOrder() {
                    id = PrilatixRepository.MaxId<WorkOrder>() + extraId,
                    mobile_sync = Prilatix.Enums.ObjectStatus.New,
                    status_id = 1,
                    solver_id = PrilatixApp.Config.User.Is_solver ? PrilatixApp.Config.User.id : 0,
                    files = new List<Attachment>(),
                    entered_by = request?.user_entered_by ?? 0,
                    applicant = request != null ? request.applicant : "",
                    request_id = request != null ? request.id : 0,
                    description = request != null ? request.req_text : "",
                    due_date = request != null ? request.req_due_date : new DateTime(1,1,1),
                    created_at_local = DateTime.Now,
                    assign_due_date = request != null ? request.assign_due_date : new DateTime(),
                };
            });
        }

        public async override Task<WorkOrder> Get(int id, System.Threading.CancellationTokenSource tokenSource = null)
        {
            return await Task.Run(() =>
            {
                return GetItem<WorkOrder>("api/workorder/mdevice/", id, "", tokenSource);
            });
        }
        public async override Task<List<WorkOrder>> GetNotSynced()
        {
            return await Task.Run(() =>
            {
                // Records in the New or Edited state are the ones not yet synced, and both states
                // are passed as query parameters.
                return PrilatixRepository.Query<WorkOrder>("SELECT " + MainWorkOrderManager.selectFields + " FROM WorkOrder " + MainWorkOrderManager.joinUserAndCompany +
                                                    " WHERE WorkOrder.mobile_sync = ? OR WorkOrder.mobile_sync = ?", Prilatix.Enums.ObjectStatus.New, Prilatix.Enums.ObjectStatus.Edited);
            });
        }

        /// <summary>
        /// The item is saved first so that the query below reads it back with the user and company
        /// joins filled in. The save keeps its mobile_sync state as it is.
        /// </summary>
        public async override Task<WorkOrder> ReloadFromLocalDB(WorkOrder item)
        {
            return await Task.Run(() =>
            {
                PrilatixRepository.SaveItem(item);
                // FirstOrDefault yields null when no row matches, and that null is then returned
                // in place of the item.
                item = PrilatixRepository.Query<WorkOrder>("SELECT " + MainWorkOrderManager.selectFields + " FROM WorkOrder " + MainWorkOrderManager.joinUserAndCompany +
                                                    " WHERE WorkOrder.id = ?", item.id).FirstOrDefault();
                return item;
            });
        }

        protected override ApiPortal.ApiResponse<int> SendToServer(WorkOrder item, bool multiSave)
        {
            // Posts the item to the api/workorder endpoint and returns the API response typed as
            // int.
            return SaveItem<int, WorkOrder>("api/workorder", item, null);
        }
    }
}
