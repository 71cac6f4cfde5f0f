/*
 * Checks that personal settings leave the machine and come back. A sort setting is sent to the
 * server and kept by SettingsService, while the per-page setting is not. A second environment,
 * whose server replays that body, gets the sort setting on its first sync. A profile name keeps
 * its accents in the POST body.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Prilatix;
using RenlaVio.v2.Services;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void PersonalSettingsAreStoredAndSentAndComeBackOnAnotherMachinesFirstSync()
        {
            Env.Start();
            Env.SignIn();
            PrilatixRepository.SaveItem(new DbSetting { id = (int)DbSetting.Id.GlobalPerPage, value = "50" });
            PrilatixRepository.SaveItem(new DbSetting { id = (int)DbSetting.Id.RequestSortBy, value = "Request.req_num" });

            bool Sent(HttpReq r) => r.Path == "api/user/mdevice/settings" && r.Body.Contains("Request.req_num");
            // The upload is awaited by polling, so the test waits for a request whose body holds
            // the sort value.
            Assert.True(Env.WaitFor(() => Env.Server.Requests.Any(Sent)));
            var sent = Env.Server.Requests.First(Sent).Body;
            var stored = new SettingsService().LoadSettings().Result;
            Assert.Equal("Request.req_num", stored.DbSettings.Single(s => s.id == (int)DbSetting.Id.RequestSortBy).value);
            Assert.DoesNotContain(stored.DbSettings, s => s.id == (int)DbSetting.Id.GlobalPerPage);

            // Starting over stands for another machine; its server answers the settings GET with
            // exactly the body the first one sent.
            Env.Start(r => r.Method == "GET" && r.Path == "api/user/mdevice/settings" ? HttpResp.Data(sent) : null);
            Env.SignIn();
            Env.Sync(r => HttpResp.Data("{}"));

            Assert.True(Env.WaitFor(() => PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.RequestSortBy) != null));
            Assert.Equal("Request.req_num", PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.RequestSortBy).value);
        }

        [Fact]
        public async Task ProfileNameGoesToTheServerWithItsAccents()
        {
            Env.Start(r => r.Method == "POST" && r.Path == "api/user/profile" ? HttpResp.Data("true") : null);
            Env.SignIn();

            await new UserService().SaveProfile(new User { id = Env.UserId, NormalizedName = "Tereza Nováková", status = "A" });

            var sent = Env.Server.Calls.Single(r => r.Path == "api/user/profile");
            Assert.Equal("Tereza Nováková", (string)JObject.Parse(sent.Body)["name"]);
        }
    }
}
