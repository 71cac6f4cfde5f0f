/*
 * Checks fills. A fill created against a request and saved through FillService copies the server's
 * updated_at onto that request's udatetime and can be found by company name plus description. A
 * device added to an edited fill before a sync must appear in the devices array of the POST that
 * Env.Sync sends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Prilatix;
using RenlaVio.v2.Services;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Tests
{
    public class FillTests
    {
        [Fact]
        public async Task FillOfARequestIsSavedOnTheServerStampsTheRequestAndIsListed()
        {
            var stamp = new DateTime(2026, 3, 4, 10, 0, 0);
            // The saving server answers the fill endpoints with id 1201 and writes updated_at into
            // the returned record. The format has no time zone, so it is expected to parse back to
            // the same local DateTime.
            Env.Start(Env.SavingServer("api/fill", "api/fill/mdevice/", 1201, answersRecord: true,
                serverSets: f => f["updated_at"] = stamp.ToString("yyyy-MM-ddTHH:mm:ss")));
            Env.SignIn();
            // The fill record ACL is written before CreateInvoice so that the fill can be created
            // and saved.
            Env.Setting(DbSetting.Id.GlobalAcl, "[{\"key\":\"fulfillment/record/general\",\"value\":85}]");
            PrilatixRepository.SaveItem(new Company { id = 40, NormalizedName = "Acme Ltd" });
            PrilatixRepository.SaveItem(new Request { id = 501, id_company = 40, NormalizedReqTitle = "Broken pump" });
            var service = new FillService();
            // The fill is linked to request 501 of company 40. The later search "acme seal" spans
            // the company name and the fill description.
            var fill = await service.CreateInvoice(FillLink.Request, 40, 501);
            fill.NormalizedDescription = "Seal replaced";
            fill.duration = 90;

            var result = await service.Save(fill);

            Assert.True(result.Success, result.Message);
            Assert.Equal(stamp, PrilatixRepository.GetItem<Request>(501).udatetime);
            var manager = new MainFillManager();
            manager.PerformSearch("acme seal", 0);
            manager.SetSearchResult("acme seal");
            var listed = Assert.Single(manager.SearchItems);
            Assert.Equal(1201, listed.id);
            Assert.Equal(90, listed.duration);
        }

        [Fact]
        public void DeviceAddedToAFillOfflineIsSentWithItsUpload()
        {
            // Only the POST of fill 1202 gets an answer here; other requests fall through with
            // null until Env.Sync supplies its own handler.
            Env.Start(r => r.Method == "POST" && r.Path == "api/fill/1202" ? HttpResp.Data("{\"id\":1202}") : null);
            Env.SignIn();
            Env.Setting(DbSetting.Id.GlobalSyncTime, "1700000000");
            Env.Setting(DbSetting.Id.GlobalMdeviceVersion, "3.2.0");
            PrilatixRepository.SaveItem(new CmdbCi { id = 31, name = "Pump" });
            PrilatixRepository.SaveItem(new CmdbCi { id = 32, name = "Valve" });
            // The fill starts with device 31 and is marked Edited. Device 32 is added before the
            // fill is stored, and the uploaded body must then list 32.
            var fill = new Fill { id = 1202, devices_id = new List<int> { 31 }, mobile_sync = Enums.ObjectStatus.Edited };
            fill.devices_id = new List<int> { 31, 32 };
            PrilatixRepository.SaveItem(fill);

            Env.Sync(r => HttpResp.Data("{}"));

            // Takes the first recorded POST to api/fill/1202 and parses its JSON body.
            var sent = JObject.Parse(Env.Server.Calls.First(r => r.Method == "POST" && r.Path == "api/fill/1202").Body);
            Assert.Contains(32, sent["devices"].Select(d => (int)d["id"]));
        }
    }
}
