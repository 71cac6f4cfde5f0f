/*
 * Configures the shared listing for Contract records. The constructor keeps the main manager,
 * installs a ContractService and sets CanCreateRecord from the create right on the deal record ACL
 * module. Columns come from ContractColumns.Create on a worker task, and new records are created
 * and then saved locally through the service. Filter setup, filter refresh and counts are empty
 * here.
 */
using System;
using System.Threading.Tasks;
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using Prilatix;
using Eto.Forms;
using Newtonsoft.Json;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Listing
{
    public class ContractListingViewModel : ListingViewModel<Contract>
    {
        private MainContractManager contractManager;
        public ContractListingViewModel(MainContractManager manager): base(manager)
        {
            contractManager = manager;
            service = new ContractService();
            CanCreateRecord = Acl.Access(Acl.Modules.deal_record, Acl.Action.Create, false);
        }

        protected override async Task<ColumnsConfig> CreateColumnsConfig()
        {
            return await Task.Run(() =>
            {
                return ContractColumns.Create();
            });
        }

        public ContractListing Model => _model as ContractListing;
        /// <summary>
        /// Retypes the base service; the getter yields null if a non-contract service was assigned.
        /// </summary>
        protected new IContractService service { get => base.service as IContractService; set => base.service = value; }

        protected override async Task<Contract> CreateReturnItem(bool notify = true)
        {
            var obj = await service.Create();
            await service.SaveLocal(obj, notify);
            return obj;
        }

        protected override void InitFilter(){}

        protected override void RefreshFilter(){}

        protected override void SetCounts(){}
    }
}
