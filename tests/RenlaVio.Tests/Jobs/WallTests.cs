/*
 * Saves a wall post through WallService against a test server that assigns id 1301 and marks the
 * signed-in user as the author. MainWallManager is then expected to list the post under the sent
 * filter.
 */
using Prilatix;
using RenlaVio.v2.Services;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Tests
{
    public class WallTests
    {
        [Fact]
        public async Task PostOnTheWallIsSavedOnTheServerAndListedAsSent()
        {
            var saving = Env.SavingServer("api/wall", "api/wall/mdevice/", 1301, answersRecord: true,
                serverSets: w => w["insertedby"] = Env.UserId);
            // The sync of the wall and wall_u objects answers with one wall_u row linking post
            // 1301 to user 7; every other call goes to the saving server.
            Env.Start(r => r.Path == "api/mdevice/pg:1/pp:all" && r.Query.Contains("objects=wall,wall_u")
                ? HttpResp.Data("{\"wall_u\":[{\"id\":5,\"id_wall\":1301,\"id_user\":7}]}")
                : saving(r));
            Env.SignIn();
            var service = new WallService();
            var post = await service.Create();
            post.title = "Office closed on Friday";
            post.text = "Maintenance of the building";

            var result = await service.Save(post);

            Assert.True(result.Success, result.Message);
            Env.Setting(DbSetting.Id.WallFilterScope, "sent");
            var manager = new MainWallManager();
            manager.Refresh();
            var listed = Assert.Single(manager.Items);
            Assert.Equal(1301, listed.id);
            Assert.Equal("Office closed on Friday", listed.title);
        }
    }
}
