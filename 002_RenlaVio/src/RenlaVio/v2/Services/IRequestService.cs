/*
 * Adds request workflow calls to the Request object service: creation with an optional company,
 * contract, catalog and type, fast completion, locked fetching, test and claim results, and
 * relations between requests.
 */
using Prilatix;
using System.Threading.Tasks;
using System.Threading;
using ValroRo;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Services
{
        public interface IRequestService : IObjectService<Request>
        {
                Task<ObjectSavedEventArgs> AcceptCompletion(Request request, RequestBasicManager.RequestCompletionArgs args);

                Task<Request> Create(int companyId = 0, int contractId = 0, int catalogId = 0, string type = null);

                /// <summary>
                /// The blockNotification and silent flags are separate, and silent defaults to
                /// false as in the base Save.
                /// </summary>
                Task<SaveReponse<Request>> FastComplete(Request item, bool blockNotification, bool silent = false);

                Task<Request> GetWithLock(int id, CancellationTokenSource tokenSource);

                Task<ObjectSavedEventArgs> TestResult(Request request, Request.RequestTestResult.TestResult result_id, string note);
                Task<ObjectSavedEventArgs> ClaimResult(Request request, Request.RequestClaimStatus.Result result_id, string note);
                Task CreateRelation(int request_id, string relation, int related_request_id);
        }
}
