/*
 * Checks tasks. A task created for a request is saved with that request_id and listed by an
 * accent-free search. The day calendar lists the user's own tasks, whether as solver or as one of
 * the other solvers. After a save, the uploaded file's hash can be read back from the store.
 */
using System.Collections.Generic;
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
            // No request 501 is stored, yet the saved item is expected to carry request_id 501
            // from the link passed to Create.
            var task = await service.Create(TaskLink.Request, 501);
            task.NormalizedName = "Vyměnit toner";

            var result = await service.Save(task);

            Assert.True(result.Success, result.Message);
            Assert.Equal(501, result.Item.request_id);
            var manager = new MainTaskManager();
            // "Vyměnit toner" is searched as "vymenit", without accents and in lower case.
            manager.PerformSearch("vymenit", 0);
            manager.SetSearchResult("vymenit");
            Assert.Equal(601, Assert.Single(manager.SearchItems).id);
        }

        [Fact]
        public void DayCalendarListsOnlyTheUsersOwnTasksThatStartThatDay()
        {
            Env.Start();
            // Sign-in carries settings with the task section enabled, which the calendar needs in
            // order to list tasks.
            Env.SignIn("{\"task\":{\"enabled\":true}}");
            var start = new System.DateTime(2026, 3, 12, 9, 0, 0);
            // All four tasks share the same two-hour window. Task 1 has the user as solver. Task 2
            // belongs to someone else. Task 3 names the user in other_solvers_id. Task 4 names
            // only others there. Only 1 and 3 are expected, in that order, because ConvertAll
            // keeps the order that GetTasks returns.
            PrilatixRepository.SaveItem(new Prilatix.Task { id = 1, solver_id = Env.UserId, valid_from = start, valid_to = start.AddHours(2), NormalizedName = "mine" });
            PrilatixRepository.SaveItem(new Prilatix.Task { id = 2, solver_id = 99, valid_from = start, valid_to = start.AddHours(2), NormalizedName = "theirs" });
            PrilatixRepository.SaveItem(new Prilatix.Task { id = 3, solver_id = 99, other_solvers_id = new List<int> { Env.UserId }, valid_from = start, valid_to = start.AddHours(2) });
            PrilatixRepository.SaveItem(new Prilatix.Task { id = 4, solver_id = 99, other_solvers_id = new List<int> { 17, 70 }, valid_from = start, valid_to = start.AddHours(2) });

            Assert.Equal(new[] { 1, 3 }, CalendarManager.GetTasks(2026, 3, 12).ConvertAll(e => e.id));
        }

        [Fact]
        public void SavedTaskKeepsTheHashOfItsUploadedFileAfterAReload()
        {
            Env.Start();
            Env.SignIn();
            var path = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(path, "report");
            // The task is stored before Save. The hash is then read from a fresh GetItem rather
            // than from this object, so it must be written back to the store.
            var task = new Prilatix.Task { id = 77, files = new List<Attachment> { new Attachment { filename = path } } };
            PrilatixRepository.SaveItem(task);

            task.Save();

            Assert.False(string.IsNullOrEmpty(PrilatixRepository.GetItem<Prilatix.Task>(77).files[0].filehash));
        }
    }
}
