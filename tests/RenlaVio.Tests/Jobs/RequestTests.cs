using System.Linq;
using Prilatix;
using RenlaVio.v2.Services;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Tests
{
    public class RequestTests
    {
        [Fact]
        public async Task NewRequestIsSavedOnTheServerAndListedUnderMyRequests()
        {
            Env.Start();
            Env.SignIn();
            var service = new RequestService();
            var request = await service.Create();
            request.NormalizedReqTitle = "Tiskárna hoří";

            var result = await service.Save(request);

            Assert.True(result.Success, result.Message);
            Assert.Null(PrilatixRepository.GetItem<Request>(request.id));
            var manager = new MainRequestManager();
            manager.PerformSearch("tiskarna", 0);
            manager.SetSearchResult("tiskarna");
            var listed = Assert.Single(manager.SearchItems);
            Assert.Equal(501, listed.id);
            Assert.Equal("Tiskárna hoří", listed.req_title);
        }
    }
}
