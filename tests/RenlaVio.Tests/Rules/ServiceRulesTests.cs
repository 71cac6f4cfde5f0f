/*
 * Tests how the v2 services save through the API. An offline draft is kept as New until
 * SaveAllNotSynced sends it, and a refused edit is kept with the server's reason and its original
 * JSON. Some checks stop a call from being sent at all. The remaining cases are approval steps
 * parsed from a delimited command string, a declined completion, wall deletion, and how a person
 * customer is named and sent.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prilatix;
using RenlaVio.v2.Services;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Tests
{
    /// <summary>The v2 services' saving: offline, refused, pending uploads and the special calls.</summary>
    public class ServiceRulesTests
    {
        [Fact]
        public async Task OfflineSaveKeepsTheDraftLocallyUntilThePendingOnesAreSent()
        {
            Env.Start();
            Env.SignIn();
            var service = new RequestService();
            var draft = await service.Create();
            draft.NormalizedReqTitle = "Written on the train";
            InternetAccess.SetClientMode(false);

            // Offline, Save is expected to report success but not SavedToServer, to make no call,
            // and to keep the draft under its local id marked New.
            var offline = await service.Save(draft);

            Assert.True(offline.Success);
            Assert.False(offline.SavedToServer);
            Assert.Empty(Env.Server.Calls);
            Assert.Equal(Enums.ObjectStatus.New, PrilatixRepository.GetItem<Request>(draft.id).mobile_sync);

            InternetAccess.SetClientMode(true);
            // Back online, SaveAllNotSynced sends the one pending draft, and the local row is
            // expected to be replaced by the server's record 501.
            var sent = Assert.Single(await service.SaveAllNotSynced());

            Assert.True(sent.SavedToServer);
            Assert.Null(PrilatixRepository.GetItem<Request>(draft.id));
            Assert.Equal("Written on the train", PrilatixRepository.GetItem<Request>(501).req_title);
        }

        [Fact]
        public async Task RefusedSaveKeepsTheEditLocallyWithTheServersReason()
        {
            // Every POST is answered with data 0 and an error text, which Save is expected to
            // treat as a refusal.
            Env.Start(r => r.Method == "POST" ? HttpResp.Data("0", errors: "Title missing") : null);
            Env.SignIn();
            PrilatixRepository.SaveItem(new Request { id = 77, NormalizedReqTitle = "Before" });
            var request = PrilatixRepository.GetItem<Request>(77);
            request.NormalizedReqTitle = "";

            var result = await new RequestService().Save(request);

            Assert.False(result.Success);
            Assert.Equal("Title missing", result.Message);
            // The edit goes to the record's own path. The refused copy is kept as Edited, holding
            // the error text and the values from before the edit in original_json.
            Assert.Equal("api/request/77", Env.Server.Calls.Single().Path);
            var kept = PrilatixRepository.GetItem<Request>(77);
            Assert.Equal(Enums.ObjectStatus.Edited, kept.mobile_sync);
            Assert.Equal("Title missing", kept.post_error);
            Assert.Equal("Before", (string)JObject.Parse(kept.original_json)["req_title"]);
        }

        [Fact]
        public async Task ConfigurationItemWithoutACategoryIsNotSent()
        {
            Env.Start();
            Env.SignIn();
            var service = new CmdbService();
            // Save is expected to reject the item made by Create(999) without making any call.
            var ci = await service.Create(999);

            var result = await service.Save(ci);

            Assert.False(result.Success);
            Assert.Empty(Env.Server.Calls);
        }

        [Fact]
        public async Task ResyncOfADraftOrOfNothingCompletes()
        {
            Env.Start();
            Env.SignIn();
            var draft = await new RequestService().Create();

            // Resync of an unsaved draft and of null are both expected to finish without calling
            // the server.
            await new RequestService().Resync(draft, null);
            await new FillService().Resync(null, null);

            Assert.Empty(Env.Server.Calls);
        }

        [Fact]
        public async Task ApprovalStepNeedsANoteUnlessRevoked()
        {
            Env.Start();
            Env.SignIn();
            var approval = new Approval { id = 31 };
            var service = new ApprovalService();

            // Fields are separated by %^&. A decline with an empty last field and one with only
            // three fields are both refused without a call. A revoke with the same empty field is
            // accepted and posted to a path built from its action, kind and id.
            Assert.False((await service.ProcessStep(approval, "decline%^&step%^&12%^&Boss%^&false%^&")).Success);
            Assert.False((await service.ProcessStep(approval, "decline%^&step%^&12")).Success);
            Assert.Empty(Env.Server.Calls);
            Assert.True((await service.ProcessStep(approval, "revoke%^&part%^&4%^&Boss%^&true%^&")).Success);
            Assert.Equal("api/approval/part/revoke/4", Env.Server.Calls.First().Path);
        }

        [Fact]
        public async Task DeclinedCompletionIsPostedWithRatingAndNoteAndTheRequestReloaded()
        {
            Env.Start(r =>
                r.Path == "api/request/501/decline" ? HttpResp.Data("1") :
                r.Path == "api/request/mdevice/501" ? HttpResp.Data(JsonConvert.SerializeObject(new Request { id = 501, req_status = 30 })) : null);
            Env.SignIn();
            var request = new Request { id = 501, req_status = Request.STATUS_COMPLETED, completion_note = "Still leaking", completion_rating = 2 };
            ObjectSavedEventArgs saved = null;
            // The handler is detached in finally so the static ObjectSaved event keeps no
            // reference to this test, even if the call throws.
            EventHandler<ObjectSavedEventArgs> listing = (s, e) => saved = e;
            NotificationManager.ObjectSaved += listing;
            try
            {
                await new RequestService().AcceptCompletion(request, new RequestBasicManager.RequestCompletionArgs { Request = request, Accept = false });
            }
            finally
            {
                NotificationManager.ObjectSaved -= listing;
            }

            Assert.True(saved.Success);
            // The decline body carries the completion note and the rating, and the request
            // reloaded from the mdevice path brings status 30.
            var body = JObject.Parse(Env.Server.Calls.First().Body);
            Assert.Equal("Still leaking", (string)body["note"]);
            Assert.Equal(2, (int)body["rate"]);
            Assert.Equal(30, PrilatixRepository.GetItem<Request>(501).req_status);
        }

        [Fact]
        public async Task WallPostStaysWhenTheServerRefusesToDeleteIt()
        {
            var refuse = true;
            // While refuse is true, the DELETE reply carries an error and the post has to stay.
            // Once refuse is cleared, the post's removal is awaited with WaitFor.
            Env.Start(r => r.Method == "DELETE" ? HttpResp.Data("false", errors: refuse ? "Not yours" : null) : null);
            Env.SignIn();
            var post = new Wall { id = 13, title = "Lunch" };
            PrilatixRepository.SaveItem(post);
            var service = new WallService();

            await service.Delete(post);
            Assert.NotNull(PrilatixRepository.GetItem<Wall>(13));
            refuse = false;
            await service.Delete(post);
            Assert.True(Env.WaitFor(() => PrilatixRepository.GetItem<Wall>(13) == null));
        }

        [Fact]
        public async Task NewPersonCustomerIsNamedLastFirstAndSentWithItsPersonDetails()
        {
            Env.Start();
            Env.SignIn();
            var service = new CompanyService();
            var company = await service.Create();
            // For a legal person, the service is expected to build the name as last name, comma,
            // first name, and to send the email inside a person object.
            company.legal = "person";
            company.person_first_name = "Jana";
            company.person_last_name = "Nováková";
            company.email_general = "jana@example.test";

            var result = await service.Save(company);

            Assert.True(result.Success, result.Message);
            Assert.Equal("Nováková, Jana", result.Item.name);
            var sent = JObject.Parse(Env.Server.Calls.First().Body);
            Assert.Equal("jana@example.test", (string)sent["person"]["email"]);
        }
    }
}
