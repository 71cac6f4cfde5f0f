/*
 * Runs an approval decision end to end against a fake server. A waiting approval stored locally is
 * found by the approval search under the waiting filter, and its step is approved through
 * ApprovalService. The returned item and the PUT body are then checked.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Prilatix;
using RenlaVio.v2.Services;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Tests
{
    public class ApprovalTests
    {
        [Fact]
        public async Task WaitingApprovalIsListedAndItsStepApprovedOnTheServer()
        {
            Env.Start(r =>
                r.Method == "PUT" && r.Path == "api/approval/step/approve/12" ? HttpResp.Data("true") :
                r.Method == "GET" && r.Path == "api/approval/mdevice/31" ? HttpResp.Data("{\"id\":31,\"name\":\"Purchase\",\"state\":2}") : null);
            Env.SignIn();
            PrilatixRepository.SaveItem(new Approval { id = 31, name = "Purchase", state = Approval.STATE_WAITING });
            Env.Setting(DbSetting.Id.ApprovalFilterScope, Approval.STATE_WAITING.ToString());
            var manager = new MainApprovalManager();
            manager.PerformSearch("purchase", 0);
            manager.SetSearchResult("purchase");
            var waiting = Assert.Single(manager.SearchItems);

            // The parts of the action text are joined by %^&; its 12 shows up in the PUT path, and
            // Manager and Looks fine appear in the body's stepName and note.
            var result = await new ApprovalService().ProcessStep(waiting, "approve%^&step%^&12%^&Manager%^&false%^&Looks fine");

            Assert.True(result.Success, result.Message);
            Assert.Equal(Approval.STATE_APPROVED, result.Item.state);
            var put = JObject.Parse(Env.Server.Calls.Single(r => r.Method == "PUT").Body);
            Assert.Equal("Manager", (string)put["stepName"]);
            Assert.Equal("Looks fine", (string)put["note"]);
        }
    }
}
