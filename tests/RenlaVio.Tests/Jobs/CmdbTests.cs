using Prilatix;
using RenlaVio.v2.Services;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Tests
{
    public class CmdbTests
    {
        [Fact]
        public async Task NewDeviceIsSavedThroughItsCategoryAndListedInItsMainGroup()
        {
            Env.Start();
            Env.SignIn();
            PrilatixRepository.SaveItem(new CmdbCategory { id = 3, code = "device", name = "Devices" });
            PrilatixRepository.SaveItem(new CmdbMaingroup { id = 30, category_id = 3 });
            PrilatixRepository.SaveItem(new CmdbType { id = 300, maingroup_id = 30 });
            Env.Setting(DbSetting.Id.CmdbCiFilterMaingroup, "30");
            var service = new CmdbService();
            var ci = await service.Create(300);
            ci.name = "Router R-17";

            var result = await service.Save(ci);

            Assert.True(result.Success, result.Message);
            var manager = new MainCmdbCiManager();
            manager.PerformSearch("r-17", 0);
            manager.SetSearchResult("r-17");
            var listed = Assert.Single(manager.SearchItems);
            Assert.Equal(1101, listed.id);
            Assert.Equal(300, listed.type_id);
        }
    }
}
