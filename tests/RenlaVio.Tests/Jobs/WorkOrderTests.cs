/*
 * Creates a work order from cached request 501 through WorkOrderService and saves it.
 * MainWorkOrderManager is then expected to find the order by the request's title, with id 701 and
 * the request text as its description.
 */
using Prilatix;
using RenlaVio.v2.Services;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Tests
{
    public class WorkOrderTests
    {
        [Fact]
        public async Task WorkOrderMadeFromARequestIsSavedOnTheServerAndListed()
        {
            Env.Start();
            Env.SignIn();
            PrilatixRepository.SaveItem(new Request { id = 501, NormalizedReqTitle = "Broken pump", req_text = "Pump 3 leaks" });
            var service = new WorkOrderService();
            // Create(501) is expected to copy the request's text into the order, which the
            // description assertion checks.
            var order = await service.Create(501);
            order.NormalizedName = "Repair pump";

            var result = await service.Save(order);

            Assert.True(result.Success, result.Message);
            var manager = new MainWorkOrderManager();
            manager.PerformSearch("broken pump", 0);
            manager.SetSearchResult("broken pump");
            var listed = Assert.Single(manager.SearchItems);
            Assert.Equal(701, listed.id);
            Assert.Equal("Pump 3 leaks", listed.description);
        }
    }
}
