/*
 * Supplies the task-specific parts of the generic BaseService: building a new local task, fetching
 * one task from the server, listing local tasks still waiting to be sent, reloading a task from
 * the local database with its company join, and posting a task to the server. Each public method
 * runs its work through Task.Run, so callers await a result instead of blocking on database or
 * network calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prilatix;
using static Prilatix.ApiPortal;
using Task = Prilatix.Task;

namespace RenlaVio.v2.Services
{
    public class TaskService : BaseService<Task>, ITaskService
    {
        public Task<Task> Create(TaskLink link = TaskLink.Undefined, int linkValue = 0)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                // The id is the highest local task id plus a random 100000..999999 (the upper
                // bound is exclusive). For example, MaxId 250 gives an id from 100250 to 1000249,
                // which keeps new local ids above the existing rows.
                int rnd = new Random().Next(100000, 1000000);
                Task task = new Task
                {
                    id = PrilatixRepository.MaxId<Task>() + rnd,
                    mobile_sync = Enums.ObjectStatus.New,
                    solver_id = PrilatixApp.Config.User.Is_solver ? PrilatixApp.Config.User.id : 0,
                    created_at_local = DateTime.Now,
                    status = 10
                };

                // Only one link field is set here; Undefined or any other value leaves all three
                // as they are.
                switch (link)
                {
                    case TaskLink.Request:
                        task.request_id = linkValue;
                        break;
                    case TaskLink.Contract:
                        task.contract_id = linkValue;
                        break;
                    case TaskLink.Company:
                        task.company_id = linkValue;
                        break;
                }

                // A request or contract link makes the link read-only and turns off company
                // filtering, while a company link or a linkValue of 0 does not. For example,
                // Contract with 5 gives LinkReadonly true and FilterByCompany false.
                task.LinkReadonly = task.request_id > 0 || task.contract_id > 0;
                task.FilterByCompany = !task.LinkReadonly;

                return task;
            });
        }

        public override Task<Task> Get(int id, System.Threading.CancellationTokenSource tokenSource = null)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                return GetItem<Task>("api/task/mdevice/", id, "",
                    tokenSource);
            });
        }

        public override Task<List<Task>> GetNotSynced()
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                return PrilatixRepository.Query<Task>(
                    "SELECT " + MainTaskManager.selectFields +
                    " FROM Task " +
                    MainTaskManager.joinCompany +
                    " WHERE Task.mobile_sync = ? OR Task.mobile_sync = ?",
                    Enums.ObjectStatus.New,
                    Enums.ObjectStatus.Edited);
            });
        }

        public override Task<Task> ReloadFromLocalDB(Task item)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                // Saving first lets the query return the row together with its joined company
                // columns. The result is null if no row with that id is found.
                PrilatixRepository.SaveItem(item);
                item = PrilatixRepository.Query<Task>(
                    "SELECT " + MainTaskManager.selectFields +
                    " FROM Task " +
                    MainTaskManager.joinCompany +
                    " WHERE Task.id = ?", item.id
                    ).FirstOrDefault();

                return item;
            });
        }

        protected override ApiResponse<int> SendToServer(Task item, bool multiSave)
        {
            ApiResponse<int> resp = SaveItem<int, Task>("api/task", item, null);
            return resp;
        }
    }
}
