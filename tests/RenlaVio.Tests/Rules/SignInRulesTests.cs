/*
 * Tests sign-in against the in-process test server, each test starting with Env.Start so that the
 * cache, the configuration and the server's store are fresh. A handler passed to Env.Start answers
 * chosen paths, and anything it returns null for falls through to the store. Assertions then read
 * the server's recorded Calls to check what the client sent.
 */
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
            // A body containing "wrong" gets a 401 with an error message; any other body gets an
            // envelope that holds a refresh token but no API token.
            Env.Start(r => r.Body.Contains("wrong")
                ? HttpResp.Json("{\"msg\":{\"error\":[{\"code\":4,\"message\":\"Bad password\"}]}}", 401)
                : HttpResp.Data("{\"refreshToken\":\"r1\"}"));
            var auth = new AuthenticationService();

            // The exception message is the text of the server's first error entry, not a generic
            // refusal.
            var refused = Assert.Throws<UnauthorizedAccessException>(() => auth.Authenticate(Env.Server.Host, "tess", "wrong", null));
            Assert.Equal("Bad password", refused.Message);
            // Authenticate still fails here because the answer has no API token, yet the request
            // is sent, so its body can be checked for connector 3.
            Assert.ThrowsAny<Exception>(() => auth.Authenticate(Env.Server.Host, "tess", "right", 3));
            Assert.Contains("\"connector\":3", Env.Server.Calls.Last().Body);
        }

        [Fact]
        public async Task SecondFactorCodeGoesToTheRedirectTargetWithItsCookie()
        {
            Env.Start();
            var auth = new AuthenticationService();

            // With no handler, the store answers, and its account "mark" asks for a second factor;
            // the exception carries the response that the code is posted against.
            var tfa = Assert.Throws<AuthenticationService.TFAException>(() => auth.Authenticate(Env.Server.Host, "mark", "m4rk", null));
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => auth.PostTwoFactorCode(tfa.Response, Env.Server.Host, "000000"));
            var tokens = await auth.PostTwoFactorCode(tfa.Response, Env.Server.Host, "123456");

            // The tokens from the correct code belong to user 8 in the store.
            Assert.Equal(8, Env.Server.Store.UserOf(tokens.apiToken));
            Assert.Contains(Env.Server.Calls, r => r.Path == "api/auth/login/tfa" && r.Headers["Cookie"].Contains("tfa="));
        }

        [Fact]
        public void ConnectorsAreReadWithOrWithoutTheEnvelope()
        {
            // The handler reads this captured local on every request, so changing it switches the
            // next answer between the envelope and a bare array.
            var wrapped = true;
            Env.Start(r => r.Path != "api/auth/connectors" ? null
                : wrapped ? HttpResp.Data("[{\"id\":2,\"name\":\"LDAP\",\"code\":\"ldap\"}]")
                : HttpResp.Json("[{\"id\":null,\"name\":\"Local\",\"code\":\"\"}]"));

            Assert.Equal("ldap", Login.GetConnectors(Env.Server.Host).Single().code);
            wrapped = false;
            Assert.Null(Login.GetConnectors(Env.Server.Host).Single().id);
            // A 500 makes GetConnectors return null instead of throwing.
            Env.Server.Handler = r => new HttpResp { Status = 500 };
            Assert.Null(Login.GetConnectors(Env.Server.Host));
        }

        [Fact]
        public void StoredSignInIsRestoredOnlyWhileComplete()
        {
            // Every path answers true in the envelope, so only the stored values decide the
            // outcome.
            Env.Start(r => HttpResp.Data("true"));
            Preferences.SetString("", "server", Env.Server.Host);
            Preferences.SetString("", "username", "tess");
            Preferences.SetString("", "password", Login.Encrypt("pw"));
            Preferences.SetString("", "connector", "4");

            // A refresh token that Encrypt2 did not produce makes LogIn fail even though the other
            // values are complete.
            Preferences.SetString("", "refreshToken", "not a stored token");
            Assert.False(Login.LogIn());

            Preferences.SetString("", "refreshToken", Login.Encrypt2("r1"));
            Assert.True(Login.LogIn());
            Assert.Equal(4, PrilatixApp.Config.ConnectorId);
            Assert.Equal("pw", PrilatixApp.Config.Password);

            // Logout contacts the server and leaves the stored sign-in incomplete, so the next
            // LogIn fails.
            Login.Logout();
            Assert.False(Login.LogIn());
            Assert.Contains(Env.Server.Calls, r => r.Path == "api/auth/logout");
        }

        [Fact]
        public void ServerIsValidOnlyWhenItAnswersTheVersionCheck()
        {
            Env.Start();

            Assert.True(Connection.ValidateServer(Env.Server.Host));
            // A 200 with an empty body does not count as a valid version answer.
            Env.Server.Handler = r => HttpResp.Json("");
            Assert.False(Connection.ValidateServer(Env.Server.Host));
            // A host that cannot form a URL gives false instead of an exception.
            Assert.False(Connection.ValidateServer("bad host:name"));
        }
    }
}
