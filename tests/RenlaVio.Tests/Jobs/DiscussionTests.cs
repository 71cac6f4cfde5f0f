/*
 * Checks discussion posts. A reply saved through DiscussionService is found in the main list under
 * its request. Posts of a request are listed only when the ACL grants reading their type. Building
 * recipients in SendDiscussionViewModel sends a receiver that was dropped from the selection as
 * deleted.
 */
using System;
using System.Collections.Generic;
using Prilatix;
using RenlaVio.v2.Services;
using RenlaVio.v2.ViewModels.Detail;
using ValroRo;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Tests
{
    public class DiscussionTests
    {
        [Fact]
        public async Task ReplyToARequestIsPostedToItsDiscussionAndListedAsSent()
        {
            Env.Start();
            Env.SignIn();
            var request = new Request { id = 501, NormalizedReqTitle = "Broken pump" };
            PrilatixRepository.SaveItem(request);
            // The reply is linked to request 501 both by id_req and by the Request object. It is
            // type "T" and marked New so that Save sends it.
            var reply = new Discussion
            {
                type = "T",
                status = "1",
                insertedby = Env.UserId,
                insert_date = DateTime.Now,
                id_req = request.id,
                Request = request,
                mobile_sync = Enums.ObjectStatus.New,
                NormalizedPostText = "<p>Technik dorazí zítra</p>"
            };

            var result = await new DiscussionService().Save(reply);

            Assert.True(result.Success, result.Message);
            var manager = new MainDiscussionManager();
            // The accent-free "dorazi" must match "dorazí" in the post text, on tab 2.
            manager.PerformSearch("dorazi", 2);
            manager.SetSearchResult("dorazi");
            var listed = Assert.Single(manager.SearchItems);
            Assert.Equal(1401, listed.id);
            Assert.Equal(501, listed.id_req);
        }

        [Fact]
        public void DiscussionsOfARequestAreListedOnlyWithReadRightOnTheirKind()
        {
            Env.Start();
            Env.SignIn();
            // Request 501 gets one post of type "I" and one of type "T".
            PrilatixRepository.SaveItem(new Discussion { id = 1, id_req = 501, type = "I", insert_date = DateTime.Now, NormalizedPostText = "internal note" });
            PrilatixRepository.SaveItem(new Discussion { id = 2, id_req = 501, type = "T", insert_date = DateTime.Now, NormalizedPostText = "reply" });

            // With no ACL setting written, neither post is listed.
            Assert.Empty(DiscussionManager.Get(501));
            // Grants "request/discussion/customer". After that only the "T" post, id 2, is
            // expected, and the held Acl is set to null before Get runs again.
            Env.Setting(DbSetting.Id.GlobalAcl, "[{\"key\":\"request/discussion/customer\",\"value\":1}]");
            PrilatixApp.Config.Acl = null;
            Assert.Equal(new[] { 2 }, DiscussionManager.Get(501).ConvertAll(d => d.id));
        }

        [Fact]
        public void RecipientRemovedFromTheSelectionIsSentAsDeletedEvenWithoutFields()
        {
            Env.Start();
            // Receiver 7 is in BaseReceivers but SelectedReceivers is empty. SetRecipients is
            // expected to put its address into send_to.deleted as notify and leave manual empty.
            // No sign-in is needed for this.
            var viewModel = new SendDiscussionViewModel
            {
                Discussion = new Discussion(),
                BaseReceivers = new List<InovaObject> { new InovaObject { id = 7, value = "jana@firma.sk" } },
                SelectedReceivers = new List<Eto.Forms.IListItem>()
            };

            viewModel.SetRecipients();

            Assert.Equal("jana@firma.sk", Assert.Single(viewModel.Discussion.send_to.deleted).notify);
            Assert.Empty(viewModel.Discussion.send_to.manual);
        }
    }
}
