/*
 * Manages contract records for offline editing and server sync. Create builds a local draft,
 * GetNotSynced and ReloadFromLocalDB read contracts joined with their company, and SendToServer
 * posts one contract and passes the server response through unchanged.
 */
using Prilatix;
using static Prilatix.ApiPortal;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Services
{
    public class ContractService : BaseService<Contract>, IContractService
    {
        public Task<Contract> Create()
        {
            return Task.Run(() =>
            {
                // The temporary id is MaxId plus a random value from 100000 to 999999.
                int rand = new System.Random().Next(100000, 1000000);
                var model = new Contract
                {
                    id = PrilatixRepository.MaxId<Contract>() + rand,
                    mobile_sync = Prilatix.Enums.ObjectStatus.New
                };
                // The current user becomes leader only when flagged as a solver; otherwise the
                // leader id is 0.
                model.id_leader = PrilatixApp.Config.User.Is_solver ? PrilatixApp.Config.User.id : 0;
                model.files = new System.Collections.Generic.List<Attachment>();
                model.created_at_local = System.DateTime.Now;
                // CustomFieldsCtr is copied into the draft and then cleared, so it must be set
                // before each Create.
                model.Properties = new System.Collections.Generic.List<CustomProperty>(PrilatixApp.Config.CustomFieldsCtr);
                PrilatixApp.Config.CustomFieldsCtr = null;

                return model;
            });
        }
        public override Task<Contract> Get(int id, System.Threading.CancellationTokenSource tokenSource = null)
        {
            return Task.Run(() =>
            {
                return GetItem<Contract>("api/contract/mdevice/", id, "", tokenSource);
            });
        }

        public override Task<List<Contract>> GetNotSynced()
        {
            return Task.Run(() =>
            {
                var items = PrilatixRepository.Query<Contract>("SELECT " + MainContractManager.selectFields + " FROM Contract "
                 + MainContractManager.joinCompany
               + " WHERE Contract.mobile_sync = ? OR Contract.mobile_sync = ?", Prilatix.Enums.ObjectStatus.New, Prilatix.Enums.ObjectStatus.Edited);

                return items;
            });
        }

        public override Task<Contract> ReloadFromLocalDB(Contract item)
        {
            return Task.Run(() =>
           {
               PrilatixRepository.SaveItem(item, false, true);

               // Reading back after the save gives the item with the joined company columns, or
               // null if no row matches.
               item = PrilatixRepository.Query<Contract>("SELECT " + MainContractManager.selectFields + " FROM Contract "
                 + MainContractManager.joinCompany + " WHERE Contract.id = ?", item.id).FirstOrDefault();
               return item;
           });
        }

        protected override ApiResponse<int> SendToServer(Contract item, bool multiSave)
        {
            // The response is already typed as int, so no mapping from the saved object to its id
            // is needed here, unlike the company and contact services.
            return SaveItem<int, Contract>("api/contract", item);
        }
    }
}
