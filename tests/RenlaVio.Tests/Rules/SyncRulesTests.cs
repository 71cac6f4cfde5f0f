/*
 * Checks how CdeskSync runs one sync against the in-process test server: it uploads offline edits
 * before pulling changes, it pages and retries the change pulls, it applies the server's
 * deleted-records check, and it does nothing when signed out. Each test starts with Env.Start and
 * Env.SignIn so that the cache and server are fresh. It then either lets Env.Sync route page and
 * deleted-check requests to stubs, or installs its own handler. Assertions read back both the
 * cache through PrilatixRepository and the requests the server logged in Env.Server.Calls.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Prilatix;
using Xunit;

namespace RenlaVio.Tests
{
    /// <summary>CdeskSync: uploads before the pull, local edits kept, paging, deletions.</summary>
    public class SyncRulesTests
    {
        [Fact]
        public void OfflineChangesAreUploadedFirstAndAFailedOneKeepsItsLocalEdit()
        {
            // Upload stubs: the new request gets id 600, company 40 echoes its id, and request 502
            // answers with an error envelope ("Locked"). Any other request falls through to the
            // server's store.
            Env.Start(r =>
                r.Method == "POST" && r.Path == "api/request" ? HttpResp.Data("600") :
                r.Method == "POST" && r.Path == "api/customer/40" ? HttpResp.Data("40") :
                r.Method == "POST" && r.Path == "api/request/502" ? HttpResp.Data("0", errors: "Locked") : null);
            Env.SignIn();
            Env.Setting(DbSetting.Id.GlobalSyncTime, "1700000000");
            PrilatixRepository.SaveItem(new Request { id = 90001, NormalizedReqTitle = "Made offline", mobile_sync = Enums.ObjectStatus.New });
            PrilatixRepository.SaveItem(new Request { id = 502, NormalizedReqTitle = "Edited offline", mobile_sync = Enums.ObjectStatus.Edited });
            PrilatixRepository.SaveItem(new Company { id = 40, NormalizedName = "Acme Ltd", mobile_sync = Enums.ObjectStatus.Edited });

            // The pulled page carries a server title for 502, so the last asserts show that a
            // failed upload keeps the local title rather than taking the server's.
            Env.Sync(r => HttpResp.Data("{\"req\":[{\"id\":502,\"req_title\":\"Server title\"}]}"));

            Assert.Equal("Made offline", (string)JObject.Parse(Env.Server.Calls.First(r => r.Path == "api/request").Body)["req_title"]);
            Assert.Null(PrilatixRepository.GetItem<Request>(90001));
            Assert.Equal(Enums.ObjectStatus.Unmodified, PrilatixRepository.GetItem<Company>(40).mobile_sync);
            var failed = PrilatixRepository.GetItem<Request>(502);
            Assert.True(failed.auto_sync_failed);
            Assert.Equal("Edited offline", failed.req_title);
            // FindIndex gives -1 when no page was asked for, and then the ordering assert below
            // fails.
            var first = Env.Server.Calls.FindIndex(r => r.Path.StartsWith("api/mdevice/pg:1"));
            // The last upload POST must come before the first page request.
            Assert.True(Env.Server.Calls.FindLastIndex(r => r.Method == "POST" && (r.Path.StartsWith("api/request") || r.Path.StartsWith("api/customer"))) < first);
        }

        [Fact]
        public void ContactValueChangedOfflineIsUploadedAsAContactValue()
        {
            // The upload path carries the record's own id, 805.
            Env.Start(r => r.Method == "POST" && r.Path == "api/contactvalue/805" ? HttpResp.Data("805") : null);
            Env.SignIn();
            Env.Setting(DbSetting.Id.GlobalSyncTime, "1700000000");
            PrilatixRepository.SaveItem(new ContactValue { id = 805, id_company_contact = 801, type = "phone", value = "+420 600 100 200", mobile_sync = Enums.ObjectStatus.Edited });

            Env.Sync(r => HttpResp.Data("{}"));

            Assert.Equal("+420 600 100 200", (string)JObject.Parse(Env.Server.Calls.Single(r => r.Method == "POST" && r.Path.StartsWith("api/contactvalue")).Body)["value"]);
            Assert.Equal(Enums.ObjectStatus.Unmodified, PrilatixRepository.GetItem<ContactValue>(805).mobile_sync);
        }

        [Fact]
        public void FullPageAsksForTheNextPageOfThatKindOnly()
        {
            Env.Start();
            Env.SignIn();
            // PerPage is static, and other tests match paths with pp:2000, so the finally block
            // puts it back.
            CdeskSync.PerPage = 2;
            try
            {
                // With two records per page, page 1 is full for req but not for cus, so page 2
                // must list only req.
                Env.Sync(r => r.Path == "api/mdevice/pg:1/pp:2"
                    ? HttpResp.Data("{\"req\":[{\"id\":1},{\"id\":2}],\"cus\":[{\"id\":40}]}")
                    : HttpResp.Data("{\"req\":[{\"id\":3}]}"));
            }
            finally
            {
                CdeskSync.PerPage = 2000;
            }

            var second = Env.Server.Calls.Single(r => r.Path == "api/mdevice/pg:2/pp:2");
            Assert.Contains("objects=req", second.Query.Split('&'));
            // Three requests come in: 1 and 2 from page 1, and 3 from page 2.
            Assert.Equal(3, PrilatixRepository.Count<Request>());
            Assert.Equal(1, PrilatixRepository.Count<Company>());
        }

        [Fact]
        public void PageThatTimesOutIsAskedForAgainInHalvesFromTheSameTime()
        {
            Env.Start();
            Env.SignIn();
            Env.Setting(DbSetting.Id.GlobalSyncTime, "1700000000");
            try
            {
                // The first page at pp:2000 answers 504. Only other page sizes get record 501.
                Env.Sync(r => r.Path == "api/mdevice/pg:1/pp:2000" ? new HttpResp { Status = 504 } : HttpResp.Data("{\"req\":[{\"id\":501}]}"));
                // Env.Sync returns once the deleted check has been asked for, so the test still
                // waits here for 501 to reach the cache.
                Assert.True(Env.WaitFor(() => PrilatixRepository.GetItem<Request>(501) != null
                    && Env.Server.Calls.Exists(r => r.Query.Contains("fieldset=deleted"))));
            }
            finally
            {
                // Puts PerPage back to 2000, whatever value the sync left it at.
                CdeskSync.PerPage = 2000;
            }

            var retry = Env.Server.Calls.Single(r => r.Path == "api/mdevice/pg:1/pp:1000");
            // The half-size retry (pp:1000) keeps the stored sync time and does not move it
            // forward.
            Assert.Contains("ts=1700000000", retry.Query.Split('&'));
        }

        [Fact]
        public void RecordsTheServerReportsDeletedLeaveTheCacheAndFirstSyncNoticesAreRead()
        {
            Env.Start();
            Env.SignIn();

            // No GlobalSyncTime is stored, so this is a first sync. The notice names user 7
            // (Env.UserId), and the deleted check reports 502 with rights 0.
            Env.Sync(r => HttpResp.Data("{\"req\":[{\"id\":501},{\"id\":502}],\"push\":[{\"id\":1,\"notify_to_desktop\":\";7;\"}]}"),
                deleted: "{\"req\":[{\"id\":502,\"rights\":0}]}");

            Assert.True(Env.WaitFor(() => PrilatixRepository.GetItem<Request>(502) == null));
            Assert.NotNull(PrilatixRepository.GetItem<Request>(501));
            // Notices that come in on a first sync count as read.
            Assert.Equal(0, PushNotification.UnreadCount);
        }

        [Fact]
        public void FirstSyncThatFailsLeavesNoneOfItsPagesInTheCache()
        {
            Env.Start();
            Env.SignIn();
            CdeskSync.PerPage = 2;
            try
            {
                // Page 1 is full at two records, so page 2 is asked for, and it fails with 500.
                Env.Sync(r => r.Path == "api/mdevice/pg:1/pp:2"
                    ? HttpResp.Data("{\"req\":[{\"id\":1},{\"id\":2}]}")
                    : new HttpResp { Status = 500 });
            }
            finally
            {
                CdeskSync.PerPage = 2000;
            }

            Assert.NotEqual("", CdeskSync.SyncError);
            // The records from page 1 are not in the cache after the failure.
            Assert.Equal(0, PrilatixRepository.Count<Request>());
        }

        [Fact]
        public void LaterPagesOfTheDeletedCheckAskForDeletedRecordsToo()
        {
            Env.Start();
            Env.SignIn();
            Env.Setting(DbSetting.Id.GlobalSyncTime, "1700000000");
            PrilatixRepository.SaveItem(new Request { id = 501 });
            PrilatixRepository.SaveItem(new Request { id = 100001 });
            // A full check page of 10000 records, ids 100001 to 110000.
            var fullPage = "{\"req\":[" + string.Join(",", Enumerable.Range(100001, 10000).Select(i => "{\"id\":" + i + "}")) + "]}";
            // Change pulls (no fieldset) come back empty. On page 2 and later, the deleted query
            // gets nothing, while other check queries list only 501.
            Env.Server.Handler = r => !r.Path.StartsWith("api/mdevice/pg:") ? null
                : !r.Query.Contains("fieldset=") ? HttpResp.Data("{}")
                : r.Path.StartsWith("api/mdevice/pg:1/") ? HttpResp.Data(fullPage)
                : HttpResp.Data(r.Query.Contains("fieldset=deleted") ? "{}" : "{\"req\":[{\"id\":501}]}");
            // The test sets the logged flag and starts the sync itself, because Env.Sync would
            // swap this handler for its own routing.
            Preferences.SetBoolean("prilatix", "logged", true);
            CdeskSync.Start();
            CdeskSync.Join();

            Assert.True(Env.WaitFor(() => PrilatixRepository.GetItem<Request>(100001) == null));
            Assert.NotNull(PrilatixRepository.GetItem<Request>(501));
            // Exactly one page-2 request, and it carries the stored sync time.
            Assert.Contains("ts=1700000000", Env.Server.Calls.Single(r => r.Path.StartsWith("api/mdevice/pg:2/")).Query.Split('&'));
        }

        [Fact]
        public void NoSyncRunsWhenSignedOut()
        {
            Env.Start();
            Env.SignIn();
            // Signed in as far as the cache is concerned, but the logged flag is cleared.
            Preferences.SetBoolean("prilatix", "logged", false);

            CdeskSync.Start();
            CdeskSync.Join();

            Assert.DoesNotContain(Env.Server.Calls, r => r.Path.StartsWith("api/mdevice"));
        }
    }
}
