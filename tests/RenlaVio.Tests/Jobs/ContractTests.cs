/*
 * Checks that a contract saved through ContractService is listed with the signed-in user as leader
 * and keeps its coordinator. Internal fills are read through the fill that belongs to the
 * contract. The day calendar returns no contracts when sign-in carries no contract section.
 */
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
            // The title "Servisní smlouva" is later searched as "servisni", so the search must
            // ignore accents and case.
            contract.NormalizedRcTitle = "Servisní smlouva";
            contract.coordinator_contact_id = 12;

            var result = await service.Save(contract);

            Assert.True(result.Success, result.Message);
            var manager = new MainContractManager();
            manager.PerformSearch("servisni", 0);
            manager.SetSearchResult("servisni");
            var listed = Assert.Single(manager.SearchItems);
            Assert.Equal(1001, listed.id);
            // The test never sets id_leader, so the value compared with Env.UserId comes from
            // Create or Save.
            Assert.Equal(Env.UserId, listed.id_leader);
            Assert.Equal(12, listed.coordinator_contact_id);
        }

        [Fact]
        public void InternalFillsOfAContractKeepTheirOwnIdAndDuration()
        {
            Env.Start();
            Env.SignIn();
            // Fill 1 belongs to contract 5 with duration 3600, and internal fill 2 points at it
            // with 600. The contract must yield the internal fill's own id and duration, not those
            // of the fill.
            PrilatixRepository.SaveItem(new Fill { id = 1, contract_id = 5, duration = 3600 });
            PrilatixRepository.SaveItem(new InteralFill { id = 2, fill_id = 1, duration = 600 });

            var fill = Assert.Single(new Contract { id = 5 }.InteralFills);

            Assert.Equal(2, fill.id);
            Assert.Equal(600, fill.duration);
        }

        [Fact]
        public void DayCalendarHasNoContractsWhenTheSettingsHaveNoContractSection()
        {
            Env.Start();
            Env.SignIn();
            // The contract is led by the signed-in user and due on the queried day. The list is
            // still expected to be empty, because SignIn gets no settings JSON here.
            PrilatixRepository.SaveItem(new Contract { id = 5, id_leader = Env.UserId, due_date = new System.DateTime(2026, 3, 12, 9, 0, 0) });

            Assert.Empty(CalendarManager.GetContracts(2026, 3, 12));
        }
    }
}
