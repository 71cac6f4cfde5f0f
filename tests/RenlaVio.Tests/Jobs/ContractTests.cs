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
            manager.PerformSearch("servisni", 0);
            manager.SetSearchResult("servisni");
            var listed = Assert.Single(manager.SearchItems);
            Assert.Equal(1001, listed.id);
            Assert.Equal(Env.UserId, listed.id_leader);
        }

        [Fact]
        public void InternalFillsOfAContractKeepTheirOwnIdAndDuration()
        {
            Env.Start();
            Env.SignIn();
            PrilatixRepository.SaveItem(new Fill { id = 1, contract_id = 5, duration = 3600 });
            PrilatixRepository.SaveItem(new InteralFill { id = 2, fill_id = 1, duration = 600 });

            var fill = Assert.Single(new Contract { id = 5 }.InteralFills);

            Assert.Equal(2, fill.id);
            Assert.Equal(600, fill.duration);
        }
    }
}
