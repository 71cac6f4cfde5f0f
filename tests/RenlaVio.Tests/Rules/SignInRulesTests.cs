using System;
using System.Collections.Generic;
using System.Linq;
using Prilatix;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Tests
{
    /// <summary>AuthenticationService and Login: refusals, second factor, stored sign-in.</summary>
    public class SignInRulesTests
    {
        [Fact]
        public void RefusedSignInCarriesTheServersMessageAndAnAnswerWithoutTokenFails()
        {
            Env.Start(r => r.Body.Contains("wrong")
                ? HttpResp.Json("{\"msg\":{\"error\":[{\"code\":4,\"message\":\"Bad password\"}]}}", 401)
                : HttpResp.Data("{\"refreshToken\":\"r1\"}"));
            var auth = new AuthenticationService();

            var refused = Assert.Throws<UnauthorizedAccessException>(() => auth.Authenticate(Env.Server.Host, "tess", "wrong", null));
            Assert.Equal("Bad password", refused.Message);
            Assert.ThrowsAny<Exception>(() => auth.Authenticate(Env.Server.Host, "tess", "right", 3));
            Assert.Contains("\"connector\":3", Env.Server.Calls.Last().Body);
        }

        [Fact]
        public async Task SecondFactorCodeGoesToTheRedirectTargetWithItsCookie()
        {
            Env.Start(r =>
                r.Path == "api/auth/login" ? new HttpResp { Status = 302, Headers = { ["Location"] = "/api/auth/tfa/77", ["Set-Cookie"] = "tfa=abc; Path=/" } } :
                r.Path == "api/auth/tfa/77" && r.Body.Contains("\"code\":\"123456\"") && r.Headers.GetValueOrDefault("Cookie", "").Contains("tfa=abc")
                    ? HttpResp.Data("{\"accessToken\":\"a2\",\"refreshToken\":\"r2\",\"token\":\"t2\"}") : new HttpResp { Status = 403 });
            var auth = new AuthenticationService();

            var tfa = Assert.Throws<AuthenticationService.TFAException>(() => auth.Authenticate(Env.Server.Host, "tess", "pw", null));
            var tokens = await auth.PostTwoFactorCode(tfa.Response, Env.Server.Host, "123456");

            Assert.Equal(("a2", "r2", "t2"), tokens);
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => auth.PostTwoFactorCode(tfa.Response, Env.Server.Host, "000000"));
        }

        [Fact]
        public void ConnectorsAreReadWithOrWithoutTheEnvelope()
        {
            var wrapped = true;
            Env.Start(r => r.Path != "api/auth/connectors" ? null
                : wrapped ? HttpResp.Data("[{\"id\":2,\"name\":\"LDAP\",\"code\":\"ldap\"}]")
                : HttpResp.Json("[{\"id\":null,\"name\":\"Local\",\"code\":\"\"}]"));

            Assert.Equal("ldap", Login.GetConnectors(Env.Server.Host).Single().code);
            wrapped = false;
            Assert.Null(Login.GetConnectors(Env.Server.Host).Single().id);
            Env.Server.Handler = r => new HttpResp { Status = 500 };
            Assert.Null(Login.GetConnectors(Env.Server.Host));
        }

        [Fact]
        public void StoredSignInIsRestoredOnlyWhileComplete()
        {
            Env.Start(r => HttpResp.Data("true"));
            Preferences.SetString("", "server", Env.Server.Host);
            Preferences.SetString("", "username", "tess");
            Preferences.SetString("", "password", Login.Encrypt("pw"));
            Preferences.SetString("", "connector", "4");

            Preferences.SetString("", "refreshToken", "not a stored token");
            Assert.False(Login.LogIn());

            Preferences.SetString("", "refreshToken", Login.Encrypt2("r1"));
            Assert.True(Login.LogIn());
            Assert.Equal(4, PrilatixApp.Config.ConnectorId);
            Assert.Equal("pw", PrilatixApp.Config.Password);

            Login.Logout();
            Assert.False(Login.LogIn());
            Assert.Contains(Env.Server.Calls, r => r.Path == "api/auth/logout");
        }

        [Fact]
        public void ServerIsValidOnlyWhenItAnswersTheVersionCheck()
        {
            Env.Start(r => r.Path == "mdevice.php" && r.Query == "command=getdeviceversion" ? HttpResp.Json("3.2.0") : null);

            Assert.True(Connection.ValidateServer(Env.Server.Host));
            Env.Server.Handler = r => HttpResp.Json("");
            Assert.False(Connection.ValidateServer(Env.Server.Host));
            Assert.False(Connection.ValidateServer("bad host:name"));
        }
    }
}
