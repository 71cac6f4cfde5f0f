/*
 * Fetches, lists and saves approvals, and runs approval steps against the server. ProcessStep
 * parses a packed message into a PUT request and, on success, returns a fresh copy from Get. When
 * the request fails it stores the given object locally. Local reads use the field list and join
 * from MainApprovalManager, and unsynced rows are the ones in the New or Edited state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System;
using static Prilatix.Enums;
using Prilatix;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Services
{
    public class ApprovalService : BaseService<Approval>, IApprovalService
    {

        public override Task<Approval> Get(int id, CancellationTokenSource tokenSource = null)
        {
            return Task.Run(() =>
            {
                // Unlike the announcement fetch, this asks the server for the detail field set.
                return GetItem<Approval>("api/approval/mdevice/", id, "fieldset=detail", tokenSource);
            });
        }
        /// <summary>
        /// Get Not synced object from database
        /// </summary>
        public override Task<List<Approval>> GetNotSynced()
        {
            return Task.Run(() =>
            {
                return PrilatixRepository.Query<Approval>(
                    $"SELECT {MainApprovalManager.fields} FROM Approval " +
                    $"{MainApprovalManager.join} " +
                    $"WHERE Approval.mobile_sync = ? OR Approval.mobile_sync = ?"
                    , ObjectStatus.New, ObjectStatus.Edited);
            });
        }
        /// <summary>
        /// The message must split on "%^&amp;" into exactly six parts. Parts 0, 1 and 2 form the
        /// URL path, and parts 3 to 5 fill stepName, showInDescription and note. The note in part 5
        /// may be empty only for a "revoke" action. For example,
        /// "revoke%^&amp;12%^&amp;3%^&amp;s%^&amp;d%^&amp;" gives six parts and sends PUT
        /// api/approval/12/revoke/3 with an empty note.
        /// </summary>
        public Task<SaveReponse<Approval>> ProcessStep(Approval obj, string message)
        {
            return Task.Run(async () =>
            {
                var arr = message.Split("%^&");
                if(arr.Length != 6 || (string.IsNullOrEmpty(arr[5]) && arr[0] != "revoke"))
                {
                    return new SaveReponse<Approval>(false, Language.Translate("prilatix_fill_required_fields_lbl"));
                }
                var apiResult = ApiPortal.PutObject<bool>($"api/approval/{arr[1]}/{arr[0]}/{arr[2]}", 
                    new ApprovalStepManager.ApprovalStepPut()
                    {
                        stepName = arr[3],
                        showInDescription = arr[4], 
                        note = arr[5]
                    });
                // An empty error text means the PUT succeeded, and then the approval is fetched
                // again so the caller gets the server's updated state.
                var err = apiResult.Msg.GetErr();
                if (string.IsNullOrEmpty(err))
                {
                    var item = await Get(obj.id);
                    if (item != null)
                    {
                        return new SaveReponse<Approval>(true, apiResult.Msg.GetMsg(), item);
                    }
                    // A success whose refetch returns nothing is still reported as a failure, with
                    // a generic error.
                    err = Language.Translate("default_unknown_error");
                }
                // On any failure the caller's object is saved locally before the error is
                // returned.
                PrilatixRepository.SaveItem(obj);
                return new SaveReponse<Approval>(false, err);
            });
        }
        public override Task<Approval> ReloadFromLocalDB(Approval obj)
        {
            return Task.Run(() =>
            {
                PrilatixRepository.SaveItem(obj);
                var query =
                    $"SELECT {MainApprovalManager.fields} FROM Approval " +
                    $"{MainApprovalManager.join} " +
                    $"WHERE Approval.id = ?";
                obj = PrilatixRepository.Query<Approval>(query, obj.id)?.FirstOrDefault();

                return obj;
            });
        }

        protected override ApiPortal.ApiResponse<int> SendToServer(Approval item, bool multiSave)
        {
            var response = SaveItem<Approval, Approval>("api/approval", item);

            return new ApiPortal.ApiResponse<int>
            {
                Msg = response.Msg,
                Data = response.Data != null ? response.Data.id : 0
            };
        }
    }
}
