/*
 * Runs the sync path against the test server in three ways. A first full sync fills the local
 * cache. An incremental sync on a second cache picks up a request saved through RequestService.
 * PostManager refreshes an unchanged open record from the server. Each test starts with Env.Start
 * and a sign-in, then checks CdeskSync.SyncError, stored DbSetting values, and what the list
 * managers or the repository return.
 */
using System;
using System.IO;
using System.Linq;
using Prilatix;
using RenlaVio.v2.Services;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Tests
{
    public class SyncTests
    {
        /// <summary>
        /// One page of the sync reply: a request linked to company 40, that company, one locale
        /// row, and a server version that the first test expects to be stored as the full-sync
        /// version.
        /// </summary>
        const string FirstPage = "{\"req\":[{\"id\":501,\"req_title\":\"Čerpadlo teče\",\"id_solver\":7,\"req_status\":10,\"id_company\":40}]," +
            "\"cus\":[{\"id\":40,\"name\":\"Acme Ltd\"}],\"lang\":[{\"id\":1,\"string_ref\":\"phase\",\"en_text\":\"Phase\"}],\"version\":\"3.2.0\"}";

        [Fact]
        public void FirstSyncPullsTheRecordsIntoTheCacheWhereTheListsFindThem()
        {
            Env.Start();
            Env.SignIn();

            Env.Sync(r => HttpResp.Data(FirstPage));

            Assert.Equal("", CdeskSync.SyncError);
            // The first sync has no stored sync time, so the page request is expected to carry no
            // ts= query parameter.
            var page = Env.Server.Calls.First(r => r.Path == "api/mdevice/pg:1/pp:2000");
            Assert.DoesNotContain(page.Query.Split('&'), p => p.StartsWith("ts="));
            Assert.False(string.IsNullOrEmpty(PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalSyncTime)?.value));
            Assert.Equal("3.2.0", PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalFullSyncVersion).value);
            // Searching by the customer name checks that the request and its company were both
            // cached and joined for the list; the single hit is the request from FirstPage.
            var manager = new MainRequestManager();
            manager.PerformSearch("acme", 0);
            manager.SetSearchResult("acme");
            Assert.Equal("Čerpadlo teče", Assert.Single(manager.SearchItems).req_title);
        }

        [Fact]
        public async Task RequestSavedThroughTheServiceComesWithTheNextSyncOfAnotherCacheAndOlderOnesDoNot()
        {
            Env.Start();
            Env.SignIn();
            // since is counted in whole seconds, and the pause of more than a second puts it in a
            // later second than the start and sign-in.
            System.Threading.Thread.Sleep(1100);
            var since = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var service = new RequestService();
            var request = await service.Create();
            request.NormalizedReqTitle = "Klimatizace kape";
            var saved = await service.Save(request);
            Assert.True(saved.Success, saved.Message);

            // The same user on another machine, which last synced before the save.
            PrilatixApp.AppDataPath = Path.Combine(TestHome.Root, "other-" + Guid.NewGuid().ToString("N"));
            Env.Reopen();
            Env.SignIn();
            // Storing since as the last sync time makes the next sync incremental, so the request
            // saved afterwards is expected to arrive while record 499 stays absent.
            Env.Setting(DbSetting.Id.GlobalSyncTime, since);
            Env.Sync(r => null);

            Assert.Equal("", CdeskSync.SyncError);
            Assert.Equal("Klimatizace kape", PrilatixRepository.GetItem<Request>(saved.Item.id)?.req_title);
            Assert.Null(PrilatixRepository.GetItem<Request>(499));
        }

        [Fact]
        public void RecordOpenedUnchangedTakesTheServerCopyAndStaysUnmodified()
        {
            Env.Start(r => r.Method == "GET" && r.Path == "api/customer/mdevice/40"
                ? HttpResp.Data("{\"id\":40,\"name\":\"Acme Ltd\",\"updated_at\":\"2026-03-04T10:00:00\"}") : null);
            Env.SignIn();
            var local = new Company { id = 40, NormalizedName = "Acme", mobile_sync = Enums.ObjectStatus.Unmodified };
            PrilatixRepository.SaveItem(local);

            // SyncObject gets an Unmodified local copy and is expected to take the server's name
            // while leaving the status Unmodified.
            var synced = new PostManager(new Opened { Id_obj = 40 }).SyncObject(local, "api/customer/mdevice/", "");

            Assert.Equal("Acme Ltd", synced.NormalizedName);
            Assert.Equal(Enums.ObjectStatus.Unmodified, synced.mobile_sync);
        }

        /// <summary>A screen that has record 40 open.</summary>
        class Opened : ValroRo.IObjectController
        {
            public int Id_obj { get; set; }
            public void SyncObject() { }
            public void SaveObject() { }
            public void ShowProgressBar(string title) { }
            public void HideProgressBar() { }
            public ValroRo.InovaMsg Post() => null;
            public void PostSuccess() { }
            public void PostError() { }
            public void SaveOffline() { }
        }
    }
}
