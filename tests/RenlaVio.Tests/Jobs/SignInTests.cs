/*
 * Follows a sign-in from authentication to the stored preferences. It checks the downloaded user,
 * admin id and currency, and the token on every user and acl call. It then drops the configuration
 * and expects Login.LogIn to rebuild it from Preferences, with the password and refresh token
 * decrypted.
 */
using System.Linq;
using Prilatix;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Tests
{
    public class SignInTests
    {
        [Fact]
        public async Task SignInDownloadsTheConfigurationUnderTheTokenAndIsRestoredOnTheNextStart()
        {
            Env.Start();
            var server = Env.Server.Host;
            PrilatixApp.Config = null;

            // What the login form does: sign in, configure, download, store the sign-in.
            var tokens = await new AuthenticationService().AuthenticateAsync(server, "tess", "s3cret", null);
            PrilatixApp.Config = new DbConfig(server, "tess", "s3cret", null, tokens.refreshToken);
            Connection.Client.AccessToken = tokens.token;
            await Login.DownloadConfigAsync(true);
            Preferences.SetString("", "server", server);
            Preferences.SetString("", "username", "tess");
            Preferences.SetString("", "password", Login.Encrypt("s3cret"));
            Preferences.SetString("", "refreshToken", Login.Encrypt2(tokens.refreshToken));

            Assert.Equal("Tess Tester", PrilatixApp.Config.User.name);
            Assert.Equal(3, PrilatixApp.Config.AdminId);
            Assert.Equal("€", PrilatixApp.Config.CurrencyById(1));
            // Every user and acl call made so far must carry the new access token in the apitoken
            // form.
            Assert.All(Env.Server.Calls.Where(r => r.Path.StartsWith("api/user") || r.Path.StartsWith("api/acl")),
                r => Assert.Equal("apitoken " + tokens.token, r.Headers["authorization"]));

            // Dropping the configuration stands for the next start of the application.
            PrilatixApp.Config = null;
            Assert.True(Login.LogIn());
            Assert.Equal(tokens.refreshToken, PrilatixApp.Config.RefreshToken);
            Assert.Equal("s3cret", PrilatixApp.Config.Password);
            Assert.Equal("Tess Tester", PrilatixApp.Config.User.name);
        }
    }
}
