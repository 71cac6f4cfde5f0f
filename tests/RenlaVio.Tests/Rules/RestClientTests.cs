/*
 * Checks ApiPortal against the test server. The cases cover the query and headers of a GET, the
 * data and errors envelope, and retries on failing status codes. Others cover offline posting,
 * renewal of an expired token with the refresh token, and signing out when renewal fails. The last
 * covers the settings and visibility hash headers that trigger a configuration reload.
 */
using System.Collections.Generic;
using System.Linq;
using Prilatix;
using Xunit;

namespace RenlaVio.Tests
{
    /// <summary>ApiPortal over Connection's client: envelope, headers, errors, session renewal.</summary>
    public class RestClientTests
    {
        [Fact]
        public void GetSendsTheClientHeadersAndQueryAndReadsTheEnvelope()
        {
            Env.Start(r => r.Path == "api/thing" ? HttpResp.Data("[1,2]", errors: "Partly hidden") : null);
            Connection.Client.AccessToken = "t1";
            string error = null;

            // The ts, objects and full parameters and the skip count are expected in this order.
            // The errors text reaches the callback while the data is still returned.
            var list = ApiPortal.GetList<int>("api/thing", "1700000000", "objects=req,cus&full", (s, e) => error = e, skip: 20);

            Assert.Equal(new List<int> { 1, 2 }, list);
            Assert.Equal("Partly hidden", error);
            var call = Env.Server.Calls.Single();
            Assert.Equal(new[] { "ts=1700000000", "objects=req,cus", "full=", "skip=20" }, call.Query.Split('&'));
            Assert.Equal("apitoken t1", call.Headers["authorization"]);
            Assert.Equal("desktop", call.Headers["Mdevice-client"]);
            Assert.Equal("3.1.360", call.Headers["Mdevice-api-version"]);
            Assert.Equal("en", call.Headers["language"]);
        }

        [Fact]
        public void FailingServerIsRetriedAndTheCallerGetsAnError()
        {
            // Every call fails with 502; the counts expect the single GET to be tried four times
            // and the single POST twice before the caller gets the failure.
            Env.Start(r => new HttpResp { Status = 502 });

            Assert.Null(ApiPortal.Get<string>("api/thing"));
            var post = ApiPortal.PostObject<int>("api/thing", new { a = 1 });

            Assert.Equal(4, Env.Server.Calls.Count(r => r.Method == "GET" && r.Path == "api/thing"));
            Assert.Equal(2, Env.Server.Calls.Count(r => r.Method == "POST" && r.Path == "api/thing"));
            Assert.False(string.IsNullOrEmpty(post.Msg.GetErr()));
        }

        [Fact]
        public void OfflinePostIsNotSentAndComesBackAsAnError()
        {
            Env.Start(r => HttpResp.Data("5"));
            // In offline client mode, PostObject returns the default value and an error without
            // contacting the server. The mode is static, so the test sets it back at the end.
            InternetAccess.SetClientMode(false);

            var post = ApiPortal.PostObject<int>("api/request", new { a = 1 });

            Assert.Equal(0, post.Data);
            Assert.False(string.IsNullOrEmpty(post.Msg.GetErr()));
            Assert.DoesNotContain(Env.Server.Calls, r => r.Method == "POST");
            InternetAccess.SetClientMode(true);
        }

        [Fact]
        public void ExpiredSessionIsRenewedOnceWithTheRefreshTokenAndTheCallRepeated()
        {
            // The responder refuses t1 with 401, answers the refresh only when the body holds
            // refresh-1, and accepts the call again once it carries t2.
            Env.Start(r =>
                r.Path == "api/auth/token/refresh" && r.Body.Contains("refresh-1") ? HttpResp.Data("{\"token\":\"t2\",\"refreshToken\":\"refresh-2\"}") :
                r.Path == "api/thing" && r.Headers["authorization"] == "apitoken t2" ? HttpResp.Data("\"fresh\"") :
                r.Path == "api/thing" ? new HttpResp { Status = 401 } : null);
            Connection.Client.AccessToken = "t1";

            Assert.Equal("fresh", ApiPortal.Get<string>("api/thing"));
            // Exactly these three calls, in this order, show one renewal followed by one repeat of
            // the original call.
            Assert.Equal(new[] { "api/thing", "api/auth/token/refresh", "api/thing" }, Env.Server.Calls.Select(r => r.Path));
        }

        [Fact]
        public void RejectedRenewalSignsTheUserOut()
        {
            // Both the call and the renewal are refused. The user is then expected to be marked
            // signed out and a logout to be posted, with the original call not repeated.
            Env.Start(r => r.Path == "api/auth/token/refresh" || r.Path == "api/thing" ? new HttpResp { Status = 401 } : HttpResp.Data("true"));
            Preferences.SetBoolean("prilatix", "logged", true);
            Connection.Client.AccessToken = "t1";

            Assert.Null(ApiPortal.Get<string>("api/thing"));

            Assert.False(Preferences.GetBoolean("prilatix", "logged"));
            Assert.Contains(Env.Server.Calls, r => r.Method == "POST" && r.Path == "api/auth/logout");
            Assert.Single(Env.Server.Calls, r => r.Path == "api/thing");
        }

        [Fact]
        public void RefusedLogoutOfARejectedSessionIsSentOnce()
        {
            // The logout is refused as well, yet it is expected to be sent only once.
            Env.Start(r => r.Path == "api/auth/token/refresh" || r.Path == "api/thing" || r.Path == "api/auth/logout" ? new HttpResp { Status = 401 } : HttpResp.Data("true"));
            Preferences.SetBoolean("prilatix", "logged", true);

            Assert.Null(ApiPortal.Get<string>("api/thing"));

            Assert.False(Preferences.GetBoolean("prilatix", "logged"));
            Assert.Single(Env.Server.Calls, r => r.Path == "api/auth/logout");
        }

        [Fact]
        public void ChangedSettingsOrVisibilityHashIsStoredAndReloadsTheConfiguration()
        {
            // The captured hash variable lets the test change the X-GSH and X-RVH headers between
            // calls.
            var hash = "h1";
            Env.Start(r => r.Path == "api/user/setting/mdevice" ? HttpResp.Data("{\"adminId\":9}")
                : new HttpResp { Body = "{\"data\":1}", Headers = { ["X-GSH"] = hash, ["X-RVH"] = hash } });

            // The first hash is stored without fetching the settings and without requesting a full
            // sync.
            ApiPortal.Get<int>("api/thing");
            Assert.Equal("h1", PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalSettingsHash).value);
            Assert.DoesNotContain(Env.Server.Calls, r => r.Path == "api/user/setting/mdevice");
            Assert.Null(PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalShouldFullSync));

            // A changed hash is stored and sets GlobalShouldFullSync to true. It also starts a
            // settings reload that finishes later, hence the waits for the admin id and for the
            // acl tree call.
            hash = "h2";
            ApiPortal.Get<int>("api/thing");
            Assert.Equal("h2", PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalSettingsHash).value);
            Assert.Equal("true", PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalShouldFullSync).value);
            Assert.True(Env.WaitFor(() => PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalAdminId)?.value == "9"));
            Env.WaitFor(() => Env.Server.Calls.Any(r => r.Path == "api/acl/tree"));
        }
    }
}
