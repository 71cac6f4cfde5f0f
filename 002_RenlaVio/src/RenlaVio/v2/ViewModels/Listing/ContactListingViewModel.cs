/*
 * Configures the shared listing for Contact records. The constructor keeps the main manager,
 * installs a ContactService and sets CanCreateRecord from the create right on the contact record
 * ACL module. Columns come from ContactColumns.Create on a worker task. New records are created
 * with Create(0) and saved locally, with notify passed through. Filter setup, filter refresh and
 * counts are empty here.
 */
using System;
using System.Threading.Tasks;
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using Prilatix;
using Eto.Forms;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Listing
{
    public class ContactListingViewModel : ListingViewModel<Contact>
    {
        private MainContactManager contactManager;
        public ContactListingViewModel(MainContactManager manager): base(manager)
        {
            contactManager = manager;
            service = new ContactService();
            CanCreateRecord = Acl.Access(Acl.Modules.directory_contact_record, Acl.Action.Create, false);
        }

        protected override async Task<ColumnsConfig> CreateColumnsConfig()
        {
            return await Task.Run(() =>
            {
                return ContactColumns.Create();
            });
        }
        public ContactListing Model => _model as ContactListing;

        /// <summary>
        /// Retypes the base service; the getter yields null if a non-contact service was assigned.
        /// </summary>
        protected new IContactService service{ get => base.service as IContactService; set => base.service = value; }

        protected override async Task<Contact> CreateReturnItem(bool notify = true)
        {
            var obj =await service.Create(0);
            await service.SaveLocal(obj, notify);
            return obj;
        }

        protected override void InitFilter()
        {
        }

        protected override void RefreshFilter()
        {
        }

        protected override void SetCounts()
        {
        }
    }
}
