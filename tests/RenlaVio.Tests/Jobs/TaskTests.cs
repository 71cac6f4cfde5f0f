using Prilatix;
using RenlaVio.v2.Services;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Tests
{
    public class TaskTests
    {
        [Fact]
        public async Task NewTaskOfARequestIsSavedOnTheServerAndListedUnderMyTasks()
        {
            Env.Start();
            Env.SignIn();
            var service = new TaskService();
            var task = await service.Create(TaskLink.Request, 501);
            task.NormalizedName = "Vyměnit toner";

            var result = await service.Save(task);

            Assert.True(result.Success, result.Message);
            Assert.Equal(501, result.Item.request_id);
            var manager = new MainTaskManager();
            manager.PerformSearch("vymenit", 0);
            manager.SetSearchResult("vymenit");
            Assert.Equal(601, Assert.Single(manager.SearchItems).id);
        }
    }
}
