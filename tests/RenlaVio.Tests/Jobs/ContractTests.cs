using Prilatix;
using RenlaVio.v2.Services;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Tests
{
    public class ContractTests
    {
        [Fact]
        public async Task NewContractIsSavedOnTheServerWithTheSolverAsLeaderAndListed()
        {
            Env.Start();
            Env.SignIn();
            var service = new ContractService();
            var contract = await service.Create();
            contract.NormalizedRcTitle = "Servisní smlouva";

            var result = await service.Save(contract);

            Assert.True(result.Success, result.Message);
            var manager = new MainContractManager();
            // "servisni" has no accents, so the search must match the accented title.
            manager.PerformSearch("servisni", 0);
            manager.SetSearchResult("servisni");
            var listed = Assert.Single(manager.SearchItems);
            Assert.Equal(1001, listed.id);
            // The signed-in user must become the leader of a new contract.
            Assert.Equal(Env.UserId, listed.id_leader);
        }
    }
}
