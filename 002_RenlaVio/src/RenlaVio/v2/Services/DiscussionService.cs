/*
 * Handles request discussions, their local drafts and outgoing emails. Drafts live in a
 * DiscussionDraft table: GetDrafts reads them with their requests, and DeleteLocal removes them.
 * When SendToServer succeeds it deletes the draft and then refreshes the parent request's update
 * time in the background. GetRelatedDiscussions builds the thread shown for a request. The two
 * email methods post mail and, on success, resync the affected data and raise ObjectSaved.
 */
using Prilatix;
using static Prilatix.ApiPortal;
using static Prilatix.Enums;
using ValroRo;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Services
{
    public class DiscussionService : BaseService<Discussion>, IDiscussionService
    {
        public override Task DeleteLocal(Discussion obj)
        {
            return Task.Run(() =>
            {
                DiscussionDraft.Delete(obj);
            });
        }

        public Task<List<Discussion>> GetDrafts()
        {
            return Task.Run(() =>
            {
                // Draft rows are read as Discussion objects, and the select sets mobile_sync to a
                // fixed 2 instead of reading it from a column.
                var sql = "SELECT DiscussionDraft.*, 2 as mobile_sync " +
                " FROM DiscussionDraft";

                var discussions = PrilatixRepository.Query<Discussion>(sql);

                // Each draft loads its request by id_req, with one lookup per draft.
                foreach (var item in discussions)
                {
                    // request
                    item.Request = PrilatixRepository.GetItem<Request>(item.id_req);
                }


                return discussions;
            });
        }

        public override Task<Discussion> Get(int id, System.Threading.CancellationTokenSource tokenSource = null)
        {
            return Task.Run(() =>
            {
                return GetItem<Discussion>("api/request/discussion/mdevice/", id, "", tokenSource);
            });
        }

        public override Task<List<Discussion>> GetNotSynced()
        {
            return Task.Run(() =>
            {
                // Only discussions marked New or Edited are returned for upload.
                var items = PrilatixRepository.Query<Discussion>("SELECT Discussion.*" +
                " FROM Discussion WHERE Discussion.mobile_sync = ? OR Discussion.mobile_sync = ?", ObjectStatus.New, ObjectStatus.Edited);

                return items;
            });
        }

        public Task<List<Discussion>> GetRelatedDiscussions(Discussion item, CancellationTokenSource tokenSource)
        {
            return Task.Run(() =>
           {
               // add the request itself as a discussion info
               if (item.Request != null)
               {
                   // The request's stored discussions are followed by an info entry built from the
                   // request text, creator and receivers, and its id of -1 keeps it apart from the
                   // stored ids.
                   var discsList = DiscussionManager.Get(item.Request.id);
                   discsList.Add(new Discussion
                   {
                       type = "info",
                       id = -1,
                       post_text = item.Request.req_text,
                       insertedby = item.Request.insertedby,
                       insert_date = item.Request.idatetime,
                       notify_email_to = string.Join(", ", item.Request.createReceivers)
                   });
                   return discsList;
               }
               else
               {
                   // Without a request, the thread holds only the given item.
                   return new List<Discussion> { item };
               }
           });
        }

        public override Task<Discussion> ReloadFromLocalDB(Discussion item)
        {
            return Task.Run(() =>
           {
               PrilatixRepository.SaveItem(item, false, true);

               // assign the request.. 
               item.Request = PrilatixRepository.GetItem<Request>(item.id_req);

               // After the save and the request lookup, listeners are told that discussion sync
               // has finished, with the tag 'disc'.
               NotificationManager.SyncCompleted?.Invoke(this, "disc");

               return item;
           });
        }

        public override Task Resync(Discussion obj, CancellationTokenSource tokenSource)
        {
            return base.Resync(obj, tokenSource);
        }


        public Task<InovaMsg> SendEmail(Email email)
        {
            return Task.Run(() =>
            {
                // The email and its files go to the send endpoint, and the send counts as a
                // success when the message has an empty error text.
                var result = ApiPortal.PostObject<bool>("api/email/send", email, null, email.files);

                if (result != null && result.Msg != null && string.IsNullOrEmpty(result.Msg.GetErr()))
                {
                    // fetch syncfully
                    Email.SyncEmails();

                    NotificationManager.ObjectSaved?.Invoke(this, new ObjectSavedEventArgs()
                    {
                        Success = true,
                        Refresh = true,
                        Object = email,
                        Message = result.Msg.GetMsg(),
                        Silent = false
                    });
                }
                // The server message is returned whether or not the send succeeded.
                return result.Msg;
            });

        }


        public Task<InovaMsg> SendEmailReq(Email email)
        {
            return Task.Run(() =>
            {
                // Follows the same flow as SendEmail but uses the request endpoint, and a success
                // resyncs requests instead of emails.
                var result = ApiPortal.PostObject<bool>("api/email/request", email, null, email.files);

                if (result != null && result.Msg != null && string.IsNullOrEmpty(result.Msg.GetErr()))
                {
                    // fetch syncfully
                    Request.SyncRequests();
                    NotificationManager.ObjectSaved?.Invoke(this, new ObjectSavedEventArgs()
                    {
                        Success = true,
                        Refresh = true,
                        Object = email,
                        Message = result.Msg.GetMsg(),
                        Silent = false
                    });
                }
                return result.Msg;
            });
        }







        protected override ApiResponse<int> SendToServer(Discussion item, bool multiSave)
        {


            // Posts to the discussion endpoint of the parent request, which is picked by id_req.
            ApiResponse<Discussion> response =
                ApiPortal.PostObject<Discussion>("api/request/" + item.id_req + "/discussion?client=desktop", item);

            if (response.Data != null)
            {
                DiscussionDraft.Delete(item);
            }

            if (response.Data != null)
            {
                // The request refresh runs as a background task that is not awaited, so this
                // method returns before the local request's udatetime is updated from the server.
                Task.Run(async () =>
                {
                    // we need to update the req
                    var request = await new RequestService().Get(response.Data.id_req);
                    if (request != null)
                    {
                        var requestDb = PrilatixRepository.GetItem<Request>(request.id);
                        requestDb.udatetime = request.udatetime;
                        PrilatixRepository.SaveItem<Request>(requestDb, false, true);
                    }
                });
            }

            // Returns the server id of the posted discussion, or 0 when no data came back.
            return new ApiResponse<int> { Data = response.Data != null ? response.Data.id : 0, Msg = response.Msg };
        }


    }
}
