/*
 * Manages contact records for offline editing and server sync. Create builds a local draft tied to
 * a company id. GetNotSynced and ReloadFromLocalDB read contacts joined with their company, and
 * SendToServer posts one contact and returns its server id.
 */
using Prilatix;
using static Prilatix.ApiPortal;
using static Prilatix.Enums;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Services
{
    public class ContactService : BaseService<Contact>, IContactService
    {
        public Task<Contact> Create(int companyId = 0)
        {
            return Task.Run(() =>
            {
                // The temporary id is MaxId plus 100000 to 999999, and a companyId of 0 leaves the
                // draft without a company.
                int rand = new System.Random().Next(100000, 1000000);
                var model = new Contact();
                model.id = PrilatixRepository.MaxId<Contact>() + rand;
                model.mobile_sync = ObjectStatus.New;
                model.created_at_local = System.DateTime.Now;
                model.id_company = companyId;
                model.type = "G";
                // CustomFieldsCnt is copied and then cleared, so it must be set before each Create
                // and serves one draft.
                model.Properties = new System.Collections.Generic.List<CustomProperty>(PrilatixApp.Config.CustomFieldsCnt);
                PrilatixApp.Config.CustomFieldsCnt = null;
                return model;
            });
        }

        public override Task<Contact> Get(int id, System.Threading.CancellationTokenSource tokenSource = null)
        {
            return Task.Run(() =>
            {
                return GetItem<Contact>("api/contact/mdevice/", id, "", tokenSource);
            });
        }

        public override Task<List<Contact>> GetNotSynced()
        {
            return Task.Run(() =>
            {
                // Only New or Edited contacts are returned, and the company join brings the
                // company columns back with each one.
                var items = PrilatixRepository.Query<Contact>("SELECT " + MainContactManager.selectFields + " FROM Contact "
                + MainContactManager.joinCompany
                + " WHERE Contact.mobile_sync = ? OR Contact.mobile_sync = ?", ObjectStatus.New, ObjectStatus.Edited);

                return items;
            });
        }

        public override Task<Contact> ReloadFromLocalDB(Contact item)
        {
            return Task.Run(() =>
            {
                PrilatixRepository.SaveItem(item, false, true);

                item = PrilatixRepository.Query<Contact>("SELECT " + MainContactManager.selectFields + " FROM Contact "
                + MainContactManager.joinCompany
                + " WHERE Contact.id = ?", item.id).FirstOrDefault();

                return item;
            });
        }


        protected override ApiResponse<int> SendToServer(Contact item, bool multiSave)
        {
            ApiResponse<Contact> result = SaveItem<Contact, Contact>("api/contact", item);
            // A failed save, with null Data, skips the value sync and returns id 0 below.
            if (!multiSave && result.Data != null)
            {
                // only done when saving one object alone.
                // need to udpate the contact values properly.
                // no sync for multi to avoid problems withotu the companyid correctly set.
                AfterSaveSync();
            }
            return new ApiResponse<int> { Data = result.Data != null ? result.Data.id : 0, Msg = result.Msg };
        }

        /// <summary>
        /// Refreshes contact values through Contact.SyncContactValues; SendToServer calls it after
        /// a lone successful save.
        /// </summary>
        protected override void AfterSaveSync()
        {
            Contact.SyncContactValues();
        }
    }
}
