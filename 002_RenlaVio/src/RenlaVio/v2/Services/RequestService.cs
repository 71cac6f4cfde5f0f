using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prilatix;
using static Prilatix.ApiPortal;
using Newtonsoft.Json;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Services
{
    /// <summary>
    /// Keeps a helpdesk request in sync between the server API and the local SQLite store. Server
    /// actions (accept or decline, test result, claim, fast complete) post first, then refetch and
    /// reload the request locally, and raise ObjectSaved.
    /// </summary>
    public class RequestService : BaseService<Request>, IRequestService
    {
        /// <summary>
        /// Posts the rating and note to the accept or decline endpoint, picked by args.Accept. If
        /// the post succeeds but the refetch returns null, no event is raised and null is returned.
        /// </summary>
        public Task<ObjectSavedEventArgs> AcceptCompletion(Request request, RequestBasicManager.RequestCompletionArgs args)
        {
            return Task.Run(async () =>
            {
                ObjectSavedEventArgs res = null;
                Request.RequestCompletion comp = new Request.RequestCompletion();
                comp.note = request.completion_note;
                comp.rate = request.completion_rating;
                // The section string becomes part of the URL, for example
                // "api/request/42/decline".
                string section = args.Accept ? "accept" : "decline";

                string err;
                var response = ApiPortal.PostObject<int>("api/request/" + request.id + "/" + section, comp);
                err = response.Msg.GetErr();
                if (string.IsNullOrEmpty(err))
                {
                    // The server copy is fetched after the post so the local row holds the state
                    // the server produced, not the stale argument.
                    Request reqeust = await Get(request.id);
                    if (reqeust != null)
                    {
                        // Saves the fetched copy, then reads it back through the joined query, so
                        // user, company and relation fields get filled.
                        reqeust = await ReloadFromLocalDB(reqeust);
                        // On success the message shown is the server's informational message; err
                        // is reused to hold it.
                        err = response.Msg.GetMsg();
                        NotificationManager.ObjectSaved?.Invoke(this, res = new ObjectSavedEventArgs
                        {
                            Refresh = true, // wanted
                            Success = true,
                            Message = err,
                            OriginalId = reqeust.id,
                            Object = reqeust,
                            Silent = false
                        });
                    }
                }
                else
                {
                    // On failure the caller's unchanged object is returned, so the UI keeps what
                    // the user entered.
                    NotificationManager.ObjectSaved?.Invoke(this, res = new ObjectSavedEventArgs
                    {
                        Refresh = false, // wanted
                        Success = false,
                        OriginalId = request.id,
                        Object = request,
                        Message = err,
                        Silent = false
                    });
                }

                return res;
            });
        }

        /// <summary>
        /// Posts a test result, copying the three notify flags from the request so the server knows
        /// which notifications to suppress. Success and failure are handled as in AcceptCompletion.
        /// </summary>
        public Task<ObjectSavedEventArgs> TestResult(Request request, Request.RequestTestResult.TestResult result_id, string note)
        {
            return Task.Run(async () =>
            {
                ObjectSavedEventArgs res = null;
                Request.RequestTestResult test = new Request.RequestTestResult();
                test.testing_note = note;
                test.requestId = request.id;
                test.testing_status_id = (int)result_id;
                test.notify_block = request.notify_block;
                test.notify_customer_block = request.notify_customer_block;
                test.notify_sms_block = request.notify_sms_block;
                

                var response = ApiPortal.PostObject<Dictionary<string, object>>("api/request/testresult", test);

                string err = response.Msg.GetErr();
                if (string.IsNullOrEmpty(err))
                {
                    Request reqeust = await Get(request.id);
                    if (reqeust != null)
                    {
                        reqeust = await ReloadFromLocalDB(reqeust);
                        err = response.Msg.GetMsg();
                        NotificationManager.ObjectSaved?.Invoke(this, res = new ObjectSavedEventArgs
                        {
                            Refresh = true, // wanted
                            Success = true,
                            Message = err,
                            OriginalId = reqeust.id,
                            Object = reqeust,
                            Silent = false
                        });
                    }
                }
                else
                {
                    NotificationManager.ObjectSaved?.Invoke(this, res = new ObjectSavedEventArgs
                    {
                        Refresh = false, // wanted
                        Success = false,
                        OriginalId = request.id,
                        Object = request,
                        Message = err,
                        Silent = false
                    });
                }

                return res;
            });
        }

        /// <summary>
        /// Builds a new local request that has not been sent yet. Its temporary id is the local
        /// maximum id plus a random 10000 to 99999, so offline-created rows are unlikely to
        /// collide; for example a max of 500 gives an id from 10500 to 100499.
        /// </summary>
        public Task<Request> Create(int companyId = 0, int contractId = 0, int catalogId = 0, string type = null)
        {
            return Task.Run(() =>
            {
                int rnd = new System.Random().Next(10000, 100000);
                Request request = new Request
                {
                    id = PrilatixRepository.MaxId<Request>() + rnd,
                    mobile_sync = Enums.ObjectStatus.New,
                    id_solver = !PrilatixApp.Config.GlobalSettings.request.use_solver_group && PrilatixApp.Config.User.Is_solver ? 
                        PrilatixApp.Config.User.id : 0,
                    req_status = 10,
                    created_at_local = DateTime.Now,
                    type = string.IsNullOrEmpty(type) ? "H" : type,
                    Properties = new List<CustomProperty>(PrilatixApp.Config.CustomFieldsReq),
                    id_rc = contractId,
                    id_company = companyId,
                    catalog_id = catalogId,
                };

                // Any other implicit_visibility value leaves both visibility flags at their
                // defaults.
                switch (PrilatixApp.Config.GlobalSettings.request.implicit_visibility)
                {
                    case "":
                        request.hidden_for_customer = 0;
                        request.not_for_customer = 0;
                        break;
                    case "hidden":
                        request.hidden_for_customer = 1;
                        request.not_for_customer = 1;
                        break;
                    case "internal":
                        request.hidden_for_customer = 1;
                        request.not_for_customer = 1;
                        break;
                }

                if (PrilatixApp.Config.GlobalSettings.request.userEnteredBy != null
                    && PrilatixApp.Config.GlobalSettings.request.userEnteredBy.status > 0)
                {
                    request.user_entered_by = PrilatixApp.Config.User.id;
                }

                if (PrilatixApp.Config.GlobalSettings.request.applicant != null
                    && PrilatixApp.Config.GlobalSettings.request.applicant.status > 0)
                {
                    // usr is dereferenced for id and name before the null checks below, so those
                    // checks never change the outcome.
                    var usr = PrilatixApp.Config.User;
                    var ap = new Request.Applicant
                    {
                        id = usr.id.ToString(),
                        name = usr.name,
                        email = usr != null ? usr.email : "",
                        is_operator = usr?.Is_operator ?? false,
                        is_solver = usr?.Is_solver ?? false
                    };

                    // The applicant is stored as a JSON string, not as an object.
                    request.applicant = JsonConvert.SerializeObject(ap);
                }

                request.FillDataFromCatalog();

                // The custom fields were copied into this request, and clearing them stops the
                // next Create from reusing them.
                PrilatixApp.Config.CustomFieldsReq = null; // reset
                return request;
            });
        }

        /// <summary>
        /// Completes a request on the server in one step and needs network access. Any failure,
        /// including a denied permission or a server error, is turned into success = false with the
        /// exception message, and still raises ObjectSaved.
        /// </summary>
        public Task<SaveReponse<Request>> FastComplete(Request obj, bool blockNotification, bool silent = false)
        {
            return Task.Run(async () =>
            {
                string msg = "";
                bool success = true;
                Request item = obj;

                try
                {
                    if (InternetAccess.HasInternetAccess)
                    {
                        // Completion rights are checked against the server copy, not the local
                        // one.
                        item = await Get(item.id);
                        if (!item.CanComplete)
                            throw new Exception(Language.Translate("permission_denied_for_request_completion"));

                        var mgr = new RequestBasicManager(item);
                        await mgr.InitRequestSolvers();
                        // If the current user is one of the request's solvers, they are set as the
                        // solver so the completion is recorded under them.
                        if (mgr.RequestSolvers != null
                            && mgr.RequestSolvers.Any(arg => arg?.id is int ? (int)arg.id == PrilatixApp.Config.User.id : false))
                        {
                            item.id_solver = PrilatixApp.Config.User.id;
                        }

                        JsonSerializerSettings jsonSettings = new JsonSerializerSettings()
                        {
                            Converters = new List<JsonConverter> { new PostDateTimeConvertor() },
                            NullValueHandling = NullValueHandling.Include
                        };

                        item.SetBlockedNotification = true;
                        // Non-short-circuit OR. Notifications are blocked if either the request
                        // already blocks them or the caller asks for it.
                        item.blockedNotification = item.notify_block > 0 | blockNotification;

                        var resp = ApiPortal.PostObject<Request>(
                            "api/request/" + item.id + "/postfastsolve",
                            item,
                            jsonSettings);

                        msg = resp.Msg.GetErr();
                        if (!string.IsNullOrEmpty(msg))
                            throw new Exception(msg);

                        msg = resp.Msg.GetMsg();
                        item = await Get(item.id);
                        item = await ReloadFromLocalDB(item);
                    }
                    else
                        throw new Exception(Language.Translate("cdesk_no_network_connection_lbl"));

                }
                catch(Exception ex)
                {
                    success = false;
                    msg = ex.Message;
                }

                NotificationManager.ObjectSaved?.Invoke(this, new ObjectSavedEventArgs
                {
                    Refresh = success,
                    Success = success,
                    Message = msg,
                    OriginalId = obj.id,
                    Object = item,
                    Silent = silent
                });

                return new SaveReponse<Request>(success, msg, item, success);
            });
        }

        public override Task<Request> Get(int id, CancellationTokenSource tokenSource = null)
        {
            return Task.Run(() =>
            {
                // Fetches a single request from the mdevice endpoint without locking it.
                // GetWithLock sends lock=true instead.
                return GetItem<Request>("api/request/mdevice/", id, "",
                    tokenSource);
            });
        }

        public override Task<List<Request>> GetNotSynced()
        {
            return Task.Run(() =>
            {
                // DISTINCT on the id removes duplicate rows that the user and company join could
                // produce.
                return PrilatixRepository.Query<Request>(
                    "SELECT  DISTINCT(Request.id), " + MainRequestManager.selectFields +
                    " FROM Request " +
                    MainRequestManager.joinUserAndCompany +
                    " WHERE Request.mobile_sync = ? OR Request.mobile_sync = ?",
                    Enums.ObjectStatus.New,
                    Enums.ObjectStatus.Edited);
            });
        }

        public Task<Request> GetWithLock(int id, CancellationTokenSource tokenSource = null)
        {
            return Task.Run(() =>
            {
                return GetItem<Request>("api/request/mdevice/", id, "lock=true",
                    tokenSource);
            });
        }

        public override Task<Request> ReloadFromLocalDB(Request item)
        {
            return Task.Run(() =>
            {
                PrilatixRepository.SaveItem(item);
                item = PrilatixRepository.Query<Request>(
                    "SELECT " + MainRequestManager.selectFields +
                    " FROM Request " +
                    MainRequestManager.joinUserAndCompany +
                    " WHERE Request.id = ?", item.id
                    ).FirstOrDefault();

                Request.MassLoadRelations(new List<Request> { item });
                Request.MassLoadReqToReqRelations(new List<Request> { item });

                return item;
            });
        }

        /// <summary>
        /// Keeps the udatetime of the stored row, so a local save does not overwrite the timestamp
        /// the last sync recorded.
        /// </summary>
        public override Task SaveLocal(Request obj, bool notify = true, bool resetTimestamps = false)
        {
            Request item = PrilatixRepository.GetItem<Request>(obj.id);
            if (item != null)
            {
                obj.udatetime = item.udatetime;
            }
            return base.SaveLocal(obj, notify, resetTimestamps);
        }

        protected override ApiResponse<int> SendToServer(Request item, bool multiSave)
        {
            // Sends the stored udatetime rather than the in-memory one, for the same reason as in
            // SaveLocal.
            Request itm = PrilatixRepository.GetItem<Request>(item.id);
            if (itm != null)
            {
                item.udatetime = itm.udatetime;
            }
            JsonSerializerSettings jsonSettings = new JsonSerializerSettings()
            {
                Converters = new List<JsonConverter> { new PostDateTimeConvertor() },
                DateFormatString = "yyyy-MM-ddTHH:mm:sszzz",
                NullValueHandling = NullValueHandling.Include
            };

            ApiResponse<int> resp = SaveItem<int, Request>("api/request", item, jsonSettings);

            string err = resp.Msg.GetErr();
            // A link to another ticket can only be created once the new request has a real server
            // id (resp.Data). It is created only on first upload.
            if (item.mobile_sync == Enums.ObjectStatus.New
                && item.RelatedRequestId > 0
                && string.IsNullOrEmpty(err)
                && resp.Data > 0)
            {
                // The returned task is not awaited, so the relation post runs in the background
                // while the save returns.
                CreateRelation(item.RelatedRequestId, item.RelatedRequestType, resp.Data);
            }

            return resp;
        }

        /// <summary>
        /// Posts a single relation, then pulls relations changed in the last 90 seconds so the
        /// local table also gets the server's rows, including the opposite side. OPOSITE_RELATION
        /// throws if relation_type is not one of its keys.
        /// </summary>
        public Task CreateRelation(int request_id, string relation_type, int related_request_id)
        {
            return Task.Run(() =>
            {
                var reltr = new RequestToRequestRelations
                {
                    id = 0,
                    request_id = request_id,
                    related_request_id = related_request_id,
                    relation_type = relation_type,
                    opposite_relation_type = RequestToRequestRelations.OPOSITE_RELATION[relation_type]
                };

                var resp = ApiPortal.PostObject<string>("api/request/relation", new List<RequestToRequestRelations> { reltr });
                if (String.IsNullOrEmpty(resp.Msg?.GetErr()))
                {
                    long from = DateTimeHelper.ConvertToTimestamp(DateTime.UtcNow.AddSeconds(-90));
                    var m = ApiPortal.Get<ApiPortal.MdeviceSync>("api/mdevice/pg:1/pp:all", from.ToString(), "objects=req_to_req_rel");
                    if (m != null && m.req_to_req_rel?.Count > 0)
                    {
                        PrilatixRepository.SaveItems(m.req_to_req_rel);
                        if (m.req_to_req_rel?.Count > 0) NotificationManager.SyncCompleted?.Invoke(this, nameof(m.req_to_req_rel));
                    }
                }
            });
        }

        public Task<ObjectSavedEventArgs> ClaimResult(Request request, Request.RequestClaimStatus.Result result_id,
            string note)
        {
            return Task.Run(async () =>
            {
                ObjectSavedEventArgs res = null;
                Request.RequestClaimStatus req = new Request.RequestClaimStatus();
                req.note = note;
                // Any result other than Accept is sent as a decline.
                string sec = result_id == Request.RequestClaimStatus.Result.Accept
                    ? $"api/request/{request.id}/claim/accept"
                    : $"api/request/{request.id}/claim/decline";

                string err;
                var response = ApiPortal.PostObject<Dictionary<string, object>>(sec, req);
                err = response.Msg.GetErr();
                if (string.IsNullOrEmpty(err))
                {
                    Request reqeust = await Get(request.id);
                    if (reqeust != null)
                    {
                        reqeust = await ReloadFromLocalDB(reqeust);
                        err = response.Msg.GetMsg();
                        NotificationManager.ObjectSaved?.Invoke(this, res = new ObjectSavedEventArgs
                        {
                            Refresh = true, // wanted
                            Success = true,
                            Message = err,
                            OriginalId = reqeust.id,
                            Object = reqeust,
                            Silent = false
                        });
                    }
                }
                else
                {
                    NotificationManager.ObjectSaved?.Invoke(this, res = new ObjectSavedEventArgs
                    {
                        Refresh = false, // wanted
                        Success = false,
                        OriginalId = request.id,
                        Object = request,
                        Message = err,
                        Silent = false
                    });
                }

                return res;
            });
        }
    }
}
