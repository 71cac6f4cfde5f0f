/*
 * Manages company records for offline editing and server sync. Create builds a local draft with a
 * temporary id and status New, GetNotSynced selects rows still New or Edited, and SendToServer
 * posts one record to the customer API and returns its server id. ReloadFromLocalDB saves an item
 * locally and reads it back with the shared column list. AfterSaveSync pulls recent related
 * changes from the device sync endpoint into the local store.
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
    public class CompanyService : BaseService<Company>, ICompanyService
    {
        public Task<Company> Create()
        {
            return Task.Run(() =>
            {
                // The temporary id is MaxId plus a random value from 100000 to 999999; with MaxId
                // 500 it falls between 100500 and 1000499.
                int rand = new System.Random().Next(100000, 1000000);
                var model = new Company
                {
                    id = PrilatixRepository.MaxId<Company>() + rand,
                    status = "A",
                    mobile_sync = ObjectStatus.New,
                    Properties = new System.Collections.Generic.List<CustomProperty>(PrilatixApp.Config.CustomFieldsCus),
                    created_at_local = System.DateTime.Now,
                    email_error_language = Prilatix.Language.GetServerDefaultLang
                };
                // The custom fields were copied into the draft, so this config value must be set
                // before each Create; clearing it means each set of fields goes into only one
                // draft.
                PrilatixApp.Config.CustomFieldsCus = null;
                if (PrilatixApp.Config.Tags != null && PrilatixApp.Config.Tags.Count > 0)
                {
                    // Without a main "customer-type" tag the draft starts untagged.
                    var customerTag = PrilatixApp.Config.Tags.Where(arg => arg.slug == "customer-type" && arg.main_tag == 1).FirstOrDefault();
                    // When both nodes exist, the supplier and customer ids are both taken, so the
                    // draft can start with two tags.
                    if (customerTag?.nodes != null)
                        model.tag_id = customerTag.nodes.Where(arg => arg.slug == "supplier" || arg.slug == "customer").Select(arg => arg.id).ToList();
                }

                return model;
            });
        }


        public override Task<Company> Get(int id, System.Threading.CancellationTokenSource tokenSource = null)
        {
            return Task.Run(() =>
            {
                return GetItem<Company>("api/customer/mdevice/", id, "", tokenSource);
            });
        }

        public override Task<List<Company>> GetNotSynced()
        {
            return Task.Run(() =>
            {
                var items = PrilatixRepository.Query<Company>("SELECT " + MainCompanyManager.fields + " FROM Company" +
                 " WHERE Company.mobile_sync = ? OR Company.mobile_sync = ?", ObjectStatus.New, ObjectStatus.Edited);

                return items;
            });
        }

        public override Task<Company> ReloadFromLocalDB(Company item)
        {
            return Task.Run(() =>
           {
               PrilatixRepository.SaveItem(item, false, true);

               // Reading the row back after the save yields the columns of
               // MainCompanyManager.fields; FirstOrDefault gives null if no row has the id.
               item = PrilatixRepository.Query<Company>("SELECT " + MainCompanyManager.fields + " FROM Company" +
               " WHERE Company.id = ?", item.id).FirstOrDefault();

               return item;
           });
        }


        protected override void AfterSaveSync()
        {
            var sincronizeSettings = new Newtonsoft.Json.JsonSerializerSettings();
            sincronizeSettings.Converters.Add(new PostDateTimeConvertor());
            sincronizeSettings.NullValueHandling = Newtonsoft.Json.NullValueHandling.Include;

            // Asks for page 1 with all items, changed since a timestamp 90 seconds before now,
            // limited to the ci, cnt and cntv groups.
            var x = ApiPortal.Get<MdeviceSync>("api/mdevice/pg:" + 1 + "/pp:all", $"{DateTimeHelper.ConvertToTimestamp(System.DateTime.UtcNow.AddSeconds(-90)).ToString()}",
                                               $"objects={string.Join(",", new string[] { "ci", "cnt", "cntv" })}");
            // A null response or list makes the comparison false, so only non-empty lists are
            // saved.
            if (x?.ci?.Count > 0)
                PrilatixRepository.SaveItems(x.ci, true);

            if (x?.ci_base_prop?.Count > 0)
                PrilatixRepository.SaveItems(x.ci_base_prop, true);

            if (x?.ci_prop?.Count > 0)
                PrilatixRepository.SaveItems(x.ci_prop, true);

            if (x?.cmdb_prop_rel?.Count > 0)
                PrilatixRepository.SaveItems(x.cmdb_prop_rel, true);

            if (x?.cnt?.Count > 0)
                PrilatixRepository.SaveItems(x.cnt, true);

            if (x?.cntv?.Count > 0)
                PrilatixRepository.SaveItems(x.cntv, true);
        }



        protected override ApiResponse<int> SendToServer(Company item, bool multiSave)
        {
            // Only a new record with legal set to person gets a person block built from the
            // general contact fields, plus a rebuilt name.
            if (item.mobile_sync == ObjectStatus.New && item.legal == "person")
            {
                item.person = new Company.Person()
                {
                    email = item.email_general,
                    phone = item.phone_general,
                    mobile = item.mobile_general,
                    first_name = item.person_first_name,
                    last_name = item.person_last_name,
                    title_prefix = item.person_title_prefix,
                    gender = item.person_gender
                };
                // The name becomes 'Last, First', or just the last name when the first name is
                // empty.
                if (!string.IsNullOrEmpty(item.person_first_name))
                    item.name = item.person_last_name + ", " + item.person_first_name;
                else
                    item.name = item.person_last_name;

            }

            ApiResponse<Company> result = SaveItem<Company, Company>("api/customer", item);

            // Returns the server id, or 0 when the response has no data, and passes the message
            // on.
            return new ApiResponse<int> { Data = result.Data != null ? result.Data.id : 0, Msg = result.Msg };
        }


    }
}
