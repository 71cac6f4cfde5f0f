/*
 * Configures the shared listing for Company records. The constructor keeps the main manager,
 * installs a CompanyService and sets CanCreateRecord from the create right on the customer record
 * ACL module. Columns come from CompanyColumns.Create on a worker task, and new records are
 * created and then saved locally through the service. Filter setup, filter refresh and counts are
 * empty here.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using Prilatix;
using Eto.Forms;
using Newtonsoft.Json;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Listing
{
    public class CompanyListingViewModel : ListingViewModel<Company>
    {
        private MainCompanyManager companyManager;
        public CompanyListingViewModel(MainCompanyManager manager): base(manager)
        {
            companyManager = manager;
            service = new CompanyService();
            CanCreateRecord = Acl.Access(Acl.Modules.directory_customer_record, Acl.Action.Create, false);
        }

        protected override async Task<ColumnsConfig> CreateColumnsConfig()
        {
            return await Task.Run(() =>
            {
                return CompanyColumns.Create();
            });
        }

        /// <summary>
        /// Typed view of the base model; it is null if _model holds another listing type.
        /// </summary>
        public CompanyListing Model => _model as CompanyListing;
        protected new ICompanyService service { get => base.service as ICompanyService; set => base.service = value; }

        protected override async Task<Company> CreateReturnItem(bool notify = true)
        {
            var obj =await service.Create();
            await service.SaveLocal(obj, notify);
            return obj;
        }

        protected override void InitFilter(){}

        protected override void RefreshFilter(){}

        protected override void SetCounts(){}
    }
}
