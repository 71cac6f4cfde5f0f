/*
 * Wraps the REST calls to the server. The public methods build a RestRequest through
 * CreateRequest, send it with Execute over Connection.Client, and turn the text answer into the
 * ApiResponse envelope with Parse and the shared ReadSettings. The reads (Get, GetList, DBGetList,
 * GetFullResponse) differ in how a failure shows: a default value, a thrown exception or null. The
 * writes go through Send, which builds an envelope with ErrorResponse when the answer cannot be
 * read, or through Wrap, which keeps the whole HTTP answer. Dates follow one rule both ways:
 * ReadDate turns anything unreadable into an unset date, and PostDateTimeConvertor sends an unset
 * date as null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using ValroRo;

namespace Prilatix
{
    /// <summary>
    /// Calls of the server's REST API through Connection.Client. The server answers with an
    /// envelope that holds the payload in "data" and its messages in "msg".
    /// </summary>
    public static class ApiPortal
    {
        /// <summary>
        /// The envelope of every answer.
        /// </summary>
        public class ApiResponse<T>
        {
            /// <summary>
            /// Filled from the "data" key because Newtonsoft matches JSON names to properties
            /// without regard to case when reading. An answer without "data" leaves it at the
            /// default of T.
            /// </summary>
            public T Data { get; set; }
            /// <summary>
            /// Get reads its error text by calling GetErr. ErrorResponse builds one itself, with a
            /// single error entry, when the answer could not be read.
            /// </summary>
            public InovaMsg Msg { get; set; }
            /// <summary>
            /// Sent with the solver groups of a request: the group the server picks for it.
            /// </summary>
            public int preselected_solver_group_id { get; set; }
            /// <summary>
            /// Sent with the solvers of a request: the solver the server picks for it.
            /// </summary>
            public int preselected_solver_id { get; set; }
        }

        /// <summary>
        /// The whole HTTP answer, with the envelope parsed into Data.
        /// </summary>
        public class ApiWrapper<T> : RestResponse<ApiResponse<T>>
        {
        }

        /// <summary>
        /// One page of the mobile sync: the records changed since the given time, by kind, and
        /// the configuration that goes with them.
        /// </summary>
        public class MdeviceSync
        {
            /// <summary>
            /// Each list is filled only for keys present in the page. A missing key or a JSON null
            /// leaves the list null, so readers must test for null and not only for empty.
            /// </summary>
            public List<Request> req { get; set; }
            public List<Discussion> disc { get; set; }
            public List<User> usr { get; set; }
            /// <summary>
            /// grp is read as User records, the same type as usr.
            /// </summary>
            public List<User> grp { get; set; }
            public List<Company> cus { get; set; }
            public List<Task> task { get; set; }
            public List<Contract> ctr { get; set; }
            public List<Contact> cnt { get; set; }
            public List<ContactValue> cntv { get; set; }
            public List<CmdbCi> ci { get; set; }
            public List<CmdbCiTravels> ci_travel { get; set; }
            public List<Locales> lang { get; set; }
            public List<SLA> sla { get; set; }
            public List<SLAUses> slau { get; set; }
            public List<SLAValues> slav { get; set; }
            public List<Fill> fill { get; set; }
            public List<InteralFill> i_fill { get; set; }
            public List<BillingItem> bill_item { get; set; }
            public List<BillingTravel> bill_travel { get; set; }
            public List<CustomEnumVal> cus_enum_v { get; set; }
            public List<Tag> tag_db { get; set; }
            public List<PushNotification> push { get; set; }
            public List<WorkOrder> wo { get; set; }
            public List<RequestCatalog> req_catalog { get; set; }
            public List<RequestToRequestRelations> req_to_req_rel { get; set; }
            public List<ApprovalRule> a_rule { get; set; }
            public List<UserRelation> u_relation { get; set; }
            public List<UserCompany> u_cmp { get; set; }
            public List<UserVisibleCompany> u_vis_cmp { get; set; }
            public List<Wall> wall { get; set; }
            public List<WallUser> wall_u { get; set; }
            public List<Announcement> anno { get; set; }
            public List<AnnouncementUser> anno_u { get; set; }
            public List<Draft> draft { get; set; }
            public List<CmdbProperty> cmdb_prop { get; set; }
            public List<CmdbBaseProperty> cmdb_base_prop { get; set; }
            public List<CmdbPropertyRelation> cmdb_prop_rel { get; set; }
            public List<CmdbCiProperty> ci_prop { get; set; }
            public List<CmdbCiBaseProperty> ci_base_prop { get; set; }
            public List<CmdbType> cmdb_type { get; set; }
            public List<CmdbTab> cmdb_tab { get; set; }
            public List<CmdbMaingroup> cmdb_maingroup { get; set; }
            public List<CmdbCategory> cmdb_category { get; set; }
            public List<CmdbTypeProperties> cmdb_type_props { get; set; }
            public List<WarehouseCard> war_card { get; set; }
            public List<UsedMaterialDocument> mat_doc { get; set; }
            public List<UsedMaterialDocumentEntry> mat_doc_entry { get; set; }
            public List<Approval> approvals { get; set; }
            public List<RequestToCIRelations> req_to_ci_rel { get; set; }
            public List<Email> email { get; set; }
            public List<Offer> offer { get; set; }
            public List<Enums> enumsDb { get; set; }
            public List<KeyValueDb> mdeviceColumnsConfig { get; set; }
            /// <summary>
            /// Properties typed object take whatever JSON the server sends. Newtonsoft stores an
            /// object or array there as a JObject or JArray and a plain value as its primitive, so
            /// readers have to convert them themselves.
            /// </summary>
            public object shared_gs { get; set; }
            public object globalSettings { get; set; }
            public object user { get; set; }
            public object connectors { get; set; }
            public object servicereport { get; set; }
            public object enums { get; set; }
            public object acl { get; set; }
            public object user_folders { get; set; }
            public object logo { get; set; }
            public CustomFields customFields { get; set; }
            public string tag { get; set; }
            /// <summary>
            /// Nullable, so an absent syncOffset stays null and can be told apart from 0. adminId
            /// and adminCompanyId below are plain ints and become 0 when absent.
            /// </summary>
            public int? syncOffset { get; set; }
            public int adminId { get; set; }
            public int adminCompanyId { get; set; }
            public string websocketServer { get; set; }
            public string version { get; set; }

            public class CustomFields
            {
                public List<CustomProperty> req { get; set; }
                public List<CustomProperty> cus { get; set; }
                public List<CustomProperty> cnt { get; set; }
                public List<CustomProperty> ctr { get; set; }
                public List<CustomProperty> fill { get; set; }
            }
        }

        /// <summary>
        /// The ids of the records the user may see (or that were deleted), by kind.
        /// </summary>
        public class MdeviceSyncRighs
        {
            /// <summary>
            /// Each kind is a list of Rigths under a key that also appears in MdeviceSync. Not
            /// every MdeviceSync kind has one here: lang, push, email and offer, for example, have
            /// no list.
            /// </summary>
            public List<Rigths> usr { get; set; }
            public List<Rigths> cus { get; set; }
            public List<Rigths> req { get; set; }
            public List<Rigths> task { get; set; }
            public List<Rigths> ctr { get; set; }
            public List<Rigths> cnt { get; set; }
            public List<Rigths> cntv { get; set; }
            public List<Rigths> ci { get; set; }
            public List<Rigths> ci_travel { get; set; }
            public List<Rigths> disc { get; set; }
            public List<Rigths> sla { get; set; }
            public List<Rigths> slau { get; set; }
            public List<Rigths> fill { get; set; }
            public List<Rigths> i_fill { get; set; }
            public List<Rigths> bill_item { get; set; }
            public List<Rigths> bill_travel { get; set; }
            public List<Rigths> cus_enum_v { get; set; }
            public List<Rigths> tag_db { get; set; }
            public List<Rigths> cmdb_tab { get; set; }
            public List<Rigths> wo { get; set; }
            public List<Rigths> req_catalog { get; set; }
            public List<Rigths> a_rule { get; set; }
            public List<Rigths> u_relation { get; set; }
            public List<Rigths> u_cmp { get; set; }
            public List<Rigths> u_vis_cmp { get; set; }
            public List<Rigths> wall { get; set; }
            public List<Rigths> wall_u { get; set; }
            public List<Rigths> anno { get; set; }
            public List<Rigths> draft { get; set; }
            public List<Rigths> cmdb_prop { get; set; }
            public List<Rigths> cmdb_base_prop { get; set; }
            public List<Rigths> cmdb_prop_rel { get; set; }
            public List<Rigths> ci_prop { get; set; }
            public List<Rigths> ci_base_prop { get; set; }
            public List<Rigths> cmdb_type { get; set; }
            public List<Rigths> cmdb_maingroup { get; set; }
            public List<Rigths> cmdb_category { get; set; }
            public List<Rigths> war_card { get; set; }
            public List<Rigths> mat_doc { get; set; }
            public List<Rigths> mat_doc_entry { get; set; }
            public List<Rigths> approvals { get; set; }
            public List<Rigths> cmdb_type_props { get; set; }
        }

        /// <summary>
        /// Writes dates in the API's format, with the time zone offset. An unset date (year 1) is
        /// sent as null.
        /// </summary>
        public class PostDateTimeConvertor : JsonConverter
        {
            /// <summary>
            /// Claims both DateTime and DateTime?, so nullable date properties get the same
            /// handling.
            /// </summary>
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // Year > 1 filters out DateTime.MinValue, which ReadDate returns for a date it
                // could not read. A record read in with an unreadable date therefore goes back out
                // with null there instead of year 1.
                if (value is DateTime date && date.Year > 1)
                {
                    // With zzz the offset written is that of the machine's local time zone, which
                    // .NET uses for DateTime values whatever their Kind. A value at 14:30:00 on a
                    // machine at UTC+2 ends in T14:30:00+02:00.
                    writer.WriteValue(date.ToString(DateFormat, CultureInfo.InvariantCulture));
                }
                else
                {
                    writer.WriteNull();
                }
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // Reading uses the same lenient rules as SafeDateTimeConvertor, so an unset date
                // goes out as null and a null comes back as an unset date.
                return ReadDate(reader, objectType);
            }
        }

        /// <summary>
        /// Reads dates without failing: a missing, empty or unreadable value gives an unset date.
        /// </summary>
        public class SafeDateTimeConvertor : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
            }

            /// <summary>
            /// CanWrite false makes Newtonsoft write dates its own way, so WriteJson is not called
            /// while this converter sits in ReadSettings.
            /// </summary>
            public override bool CanWrite
            {
                get { return false; }
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                return ReadDate(reader, objectType);
            }
        }

        /// <summary>
        /// In this custom format the T between date and time is not a format letter and is written
        /// as is. zzz adds the signed hours-and-minutes offset, such as +02:00.
        /// </summary>
        private const string DateFormat = "yyyy-MM-ddTHH:mm:sszzz";

        /// <summary>
        /// Shared by both converters. It accepts a token Newtonsoft already read as a date, a
        /// string that DateTime.TryParse reads under the invariant culture, or an integer taken as
        /// a Unix timestamp. Any other token, such as null, a float or a string like "abc", leaves
        /// result null.
        /// </summary>
        private static object ReadDate(JsonReader reader, Type objectType)
        {
            var nullable = objectType == typeof(DateTime?);
            DateTime? result = null;
            if (reader.TokenType == JsonToken.Date && reader.Value is DateTime d)
            {
                result = d;
            }
            else if (reader.TokenType == JsonToken.String && DateTime.TryParse((string)reader.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            {
                result = parsed;
            }
            else if (reader.TokenType == JsonToken.Integer)
            {
                // Convert.ToInt64 widens whatever integer type the reader produced before
                // UnixTimeStampToDateTime converts it.
                result = Convert.ToInt64(reader.Value).UnixTimeStampToDateTime();
            }

            // A non-nullable DateTime cannot hold null, so it gets DateTime.MinValue, the unset
            // date that PostDateTimeConvertor later writes as null. A DateTime? keeps the null.
            if (result == null && !nullable)
            {
                return DateTime.MinValue;
            }
            return result;
        }

        /// <summary>
        /// Used by Parse for every answer. Ignoring missing members skips unknown keys instead of
        /// failing, and ignoring nulls leaves a property at its default when the JSON says null.
        /// The date converter stops one bad date from failing the whole parse.
        /// </summary>
        private static readonly JsonSerializerSettings ReadSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            Converters = { new SafeDateTimeConvertor() }
        };

        /// <summary>
        /// The default for outgoing JSON when a caller passes no settings. Nulls are written, and
        /// dates go through PostDateTimeConvertor.
        /// </summary>
        private static readonly JsonSerializerSettings WriteSettings = new JsonSerializerSettings
        {
            Converters = { new PostDateTimeConvertor() }
        };

        /// <summary>
        /// Builds a request; query is "a=b&c=d", ts the time of the last sync.
        /// </summary>
        private static RestRequest CreateRequest(string url, Method method, string ts = "", string query = "")
        {
            var request = new RestRequest(url, method);
            // An empty or null ts adds no ts parameter at all rather than an empty one.
            if (!string.IsNullOrEmpty(ts))
            {
                request.AddQueryParameter("ts", ts);
            }
            if (!string.IsNullOrEmpty(query))
            {
                // Example: "?a=1&&b&c=x=y" loses its leading ? and splits into "a=1", "", "b" and
                // "c=x=y". The empty part is skipped, b gets an empty value, and c gets "x=y"
                // because only the first = splits name from value.
                foreach (var part in query.TrimStart('?', '&').Split('&'))
                {
                    if (string.IsNullOrEmpty(part))
                    {
                        continue;
                    }
                    var i = part.IndexOf('=');
                    if (i < 0)
                    {
                        request.AddQueryParameter(part, "");
                    }
                    else
                    {
                        request.AddQueryParameter(part.Substring(0, i), part.Substring(i + 1));
                    }
                }
            }
            return request;
        }

        /// <summary>
        /// Sends the request. With a cancellation source the call can be abandoned, and then null
        /// comes back.
        /// </summary>
        private static IRestResponse Execute(IRestRequest request, CancellationTokenSource cancelationToken = null)
        {
            var client = Connection.Client;
            // Without a configured client the call throws. Each public caller catches this and
            // reports it like any other failure.
            if (client == null)
            {
                throw new InvalidOperationException("No server is configured.");
            }

            // Only Get passes a cancellation source, directly or through GetList, and it checks
            // for the null that an abandoned call returns.
            return cancelationToken != null ? client.ExecuteAsync(request, cancelationToken) : client.Execute(request);
        }

        private static ApiResponse<T> Parse<T>(IRestResponse response)
        {
            var content = Connection.GetContent(response);
            // Empty or whitespace content gives null rather than an empty envelope. Get turns that
            // into default(T), Send and UploadFile into an ErrorResponse, and Wrap leaves Data
            // null. Malformed JSON makes DeserializeObject throw instead, which every caller
            // catches.
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<ApiResponse<T>>(content, ReadSettings);
        }

        private static void AddBody(IRestRequest request, object obj, JsonSerializerSettings settings)
        {
            var json = JsonConvert.SerializeObject(obj, settings ?? WriteSettings);
            // The JSON string goes as the raw body with application/json as its content type.
            request.AddParameter("application/json", json, ParameterType.RequestBody);
        }

        private static void LogFailure(string method, Exception e, IRestResponse response, string url)
        {
            // The log name is "ApiPortal/" plus the method, such as "ApiPortal/Get", or
            // "ApiPortal/POST" from Send and Wrap, which pass the HTTP method's name.
            PrilatixLogger.LogHttp(nameof(ApiPortal) + "/" + method, e, response, url);
        }

        /// <summary>
        /// GETs the payload of url. On failure the default value comes back, or the exception
        /// when throwException is set; handler gets the error text. With throwHttpError a failed
        /// call throws as well: an HTTP error as "HttpError: " and its status name
        /// ("HttpError: Unauthorized", "HttpError: GatewayTimeout"), a call that did not reach
        /// the server as "HttpError: 0".
        /// </summary>
        public static T Get<T>(string url, string ts = "", string query = "", EventHandler<string> handler = null, bool throwException = false, CancellationTokenSource cancelationToken = null, bool throwHttpError = false)
        {
            IRestResponse response = null;
            try
            {
                response = Execute(CreateRequest(url, Method.GET, ts, query), cancelationToken);
                // A null response means the call was abandoned through the cancellation source.
                // That path returns default(T) without logging or calling handler.
                if (response == null)
                {
                    return default(T);
                }
                // Checked before parsing, so with throwHttpError a 401 throws "HttpError:
                // Unauthorized" even when the body holds a readable envelope. The catch below logs
                // it, passes the text to handler and rethrows it.
                if (throwHttpError && !response.IsSuccessful)
                {
                    throw new Exception("HttpError: " + response.StatusCode);
                }
                var result = Parse<T>(response);
                if (result == null)
                {
                    return default(T);
                }
                // Error text in the envelope does not stop the payload: unless the -100 case below
                // throws, Data is returned even when err is set.
                var err = result.Msg?.GetErr();
                if (!string.IsNullOrEmpty(err))
                {
                    // handler is raised with url as the sender and the error text as the argument.
                    handler?.Invoke(url, err);
                    // Connection answers a call that never got through with code -100.
                    if (throwHttpError && result.Msg.error != null && result.Msg.error.Exists(e => e.code == -100))
                    {
                        throw new Exception("HttpError: 0");
                    }
                }
                return result.Data;
            }
            catch (Exception e)
            {
                LogFailure(nameof(Get), e, response, url);
                handler?.Invoke(url, e.Message);
                // throwHttpError rethrows too, so a caller asking for HTTP errors also gets parse
                // failures and a missing client as exceptions. Otherwise every failure ends in
                // default(T).
                if (throwException || throwHttpError)
                {
                    throw;
                }
                return default(T);
            }
        }

        /// <summary>
        /// GETs a list. skip, when given, asks the server to leave out that many records.
        /// </summary>
        public static List<T> GetList<T>(string url, string ts = "", string query = "", EventHandler<string> handler = null, CancellationTokenSource cancelationToken = null, bool throwException = false, int? skip = null)
        {
            if (skip.HasValue)
            {
                // Example: query "" with skip 20 gives "skip=20"; query "a=1" gives "a=1&skip=20".
                query = string.IsNullOrEmpty(query) ? "skip=" + skip.Value : query + "&skip=" + skip.Value;
            }
            // throwHttpError is not passed on, so GetList throws only when throwException is set.
            return Get<List<T>>(url, ts, query, handler, throwException, cancelationToken);
        }

        /// <summary>
        /// GETs a list and stores it in the local database as well.
        /// </summary>
        public static List<T> DBGetList<T>(string url, string ts = "", string query = "") where T : IDatabaseObject
        {
            // GetList swallows failures here, so a failed call gives null and nothing is stored.
            var list = GetList<T>(url, ts, query);
            // An empty list is not saved, so records already in the local database stay as they
            // are when the server sends none.
            if (list != null && list.Count > 0)
            {
                PrilatixRepository.SaveItems(list, false);
            }
            return list;
        }

        /// <summary>
        /// GETs url and returns the whole envelope, messages included; null on failure.
        /// </summary>
        public static ApiResponse<T> GetFullResponse<T>(string url)
        {
            IRestResponse response = null;
            try
            {
                // Parse may give null for an empty answer, and that null is returned as well. No
                // handler hears of either kind of failure.
                response = Execute(CreateRequest(url, Method.GET));
                return Parse<T>(response);
            }
            catch (Exception e)
            {
                LogFailure(nameof(GetFullResponse), e, response, url);
                return null;
            }
        }

        private static ApiResponse<T> Send<T>(string url, Method method, object obj, JsonSerializerSettings settings, List<Attachment> files = null)
        {
            IRestResponse response = null;
            try
            {
                var request = CreateRequest(url, method);
                // Files force a multipart form, so the JSON travels as the form field "data"
                // instead of as the body. Without files, an object goes as a JSON body and a null
                // obj sends no body at all.
                if (files != null && files.Count > 0)
                {
                    request.AlwaysMultipartFormData = true;
                    request.AddParameter("data", JsonConvert.SerializeObject(obj, settings ?? WriteSettings));
                    foreach (var file in files)
                    {
                        // A file is skipped when it already has a filehash, has no filename, or no
                        // longer exists at that path. If every file is skipped, the form still
                        // goes out with just "data".
                        if (!string.IsNullOrEmpty(file.filehash) || string.IsNullOrEmpty(file.filename) || !File.Exists(file.filename))
                        {
                            continue;
                        }
                        // Each file is read whole into memory and sent under "files[]" with only
                        // its name, not its local folder.
                        request.AddFile("files[]", File.ReadAllBytes(file.filename), Path.GetFileName(file.filename));
                    }
                }
                else if (obj != null)
                {
                    AddBody(request, obj, settings);
                }
                response = Execute(request);
                // Unlike Get, Send never returns null: an empty or unreadable answer becomes an
                // ErrorResponse carrying the HTTP status.
                return Parse<T>(response) ?? ErrorResponse<T>(response);
            }
            catch (Exception e)
            {
                LogFailure(method.ToString(), e, response, url);
                // Exceptions before any answer, such as no client or a file that cannot be read,
                // leave response null. The error code then becomes -100 and the message is the
                // exception's.
                return ErrorResponse<T>(response, e.Message);
            }
        }

        /// <summary>
        /// The answer given when the server sent nothing that could be read.
        /// </summary>
        private static ApiResponse<T> ErrorResponse<T>(IRestResponse response, string message = null)
        {
            // Example: an empty answer with status 502 and description "Bad Gateway" gives code
            // 502 and message "Bad Gateway". No response with a message gives -100 and that
            // message; with neither, -100 and the fixed text. -100 is the code Get treats as a
            // call that never got through.
            return new ApiResponse<T>
            {
                Data = default(T),
                Msg = new InovaMsg
                {
                    error = new List<InovaMsg.Data>
                    {
                        new InovaMsg.Data { code = response != null ? (int)response.StatusCode : -100, message = message ?? response?.StatusDescription ?? "Error communicating with the server" }
                    }
                }
            };
        }

        /// <summary>
        /// POSTs the values as a JSON object and gives back the whole HTTP answer.
        /// </summary>
        public static ApiWrapper<T> Post<T>(string url, Dictionary<string, object> parameters)
        {
            // The dictionary is sent as one JSON object whose keys are the dictionary's keys,
            // written with WriteSettings.
            return Wrap<T>(url, Method.POST, parameters);
        }

        /// <summary>
        /// POSTs obj as JSON and reads the answer's payload as the same type.
        /// </summary>
        public static ApiResponse<T> PostObject<T>(string url, T obj, JsonSerializerSettings settings = null, List<Attachment> files = null)
        {
            // This overload is chosen when obj is statically of type T, so the payload comes back
            // typed the same. Both overloads run the same Send.
            return Send<T>(url, Method.POST, obj, settings, files);
        }

        /// <summary>
        /// POSTs obj as JSON; files not yet on the server go with it as a multipart form.
        /// </summary>
        public static ApiResponse<T> PostObject<T>(string url, object obj, JsonSerializerSettings settings = null, List<Attachment> files = null)
        {
            return Send<T>(url, Method.POST, obj, settings, files);
        }

        /// <summary>
        /// PutObject takes no files, so its body is always plain JSON.
        /// </summary>
        public static ApiResponse<T> PutObject<T>(string url, T obj, JsonSerializerSettings settings = null)
        {
            return Send<T>(url, Method.PUT, obj, settings);
        }

        public static ApiResponse<T> PutObject<T>(string url, object obj, JsonSerializerSettings settings = null)
        {
            return Send<T>(url, Method.PUT, obj, settings);
        }

        /// <summary>
        /// DELETEs url with obj as the JSON body.
        /// </summary>
        public static ApiResponse<T> DeleteObject<T>(string url, object obj, JsonSerializerSettings settings = null)
        {
            // A null obj sends a DELETE with no body.
            return Send<T>(url, Method.DELETE, obj, settings);
        }

        /// <summary>
        /// DELETEs url with the values as parameters and gives back the whole HTTP answer.
        /// </summary>
        public static ApiWrapper<T> Delete<T>(string url, Dictionary<string, object> parameters)
        {
            // Goes through Wrap like Post, so an empty or null dictionary sends no body.
            return Wrap<T>(url, Method.DELETE, parameters);
        }

        /// <summary>
        /// Sends the values as a JSON object; the answer keeps its status and content, with the
        /// envelope parsed into Data.
        /// </summary>
        private static ApiWrapper<T> Wrap<T>(string url, Method method, Dictionary<string, object> parameters)
        {
            var wrapper = new ApiWrapper<T>();
            IRestResponse response = null;
            try
            {
                var request = CreateRequest(url, method);
                if (parameters != null && parameters.Count > 0)
                {
                    AddBody(request, parameters, null);
                }
                response = Execute(request);
                // The fields are copied one by one so callers see the status, raw content and
                // errors of the real answer next to the parsed envelope.
                wrapper.StatusCode = response.StatusCode;
                wrapper.StatusDescription = response.StatusDescription;
                wrapper.ResponseStatus = response.ResponseStatus;
                wrapper.Content = response.Content;
                wrapper.ContentType = response.ContentType;
                wrapper.RawBytes = response.RawBytes;
                wrapper.ResponseUri = response.ResponseUri;
                wrapper.ErrorMessage = response.ErrorMessage;
                wrapper.ErrorException = response.ErrorException;
                wrapper.Request = request;
                // Parse runs last. If it throws on malformed JSON, the status and content already
                // copied stay and the catch adds the error on top, so a wrapper can show a 200
                // status with ResponseStatus.Error.
                wrapper.Data = Parse<T>(response);
            }
            catch (Exception e)
            {
                LogFailure(method.ToString(), e, response, url);
                wrapper.ErrorException = e;
                wrapper.ErrorMessage = e.Message;
                // Wrap always returns a wrapper. A call that failed before any answer has only
                // these error fields and a Data of null.
                wrapper.ResponseStatus = ResponseStatus.Error;
            }
            return wrapper;
        }

        /// <summary>
        /// Uploads one file to the file manager; Data describes the stored file (its hash).
        /// </summary>
        public static ApiResponse<Attachment> UploadFile(string filename, byte[] bytes)
        {
            IRestResponse response = null;
            // The file goes alone, in the multipart field "file" with the given name and bytes,
            // without any JSON data.
            const string url = "api/filemanager/file";
            try
            {
                var request = CreateRequest(url, Method.POST);
                request.AlwaysMultipartFormData = true;
                request.AddFile("file", bytes, filename);
                response = Execute(request);
                // Like Send, UploadFile never returns null.
                return Parse<Attachment>(response) ?? ErrorResponse<Attachment>(response);
            }
            catch (Exception e)
            {
                LogFailure(nameof(UploadFile), e, response, url);
                return ErrorResponse<Attachment>(response, e.Message);
            }
        }

        /// <summary>
        /// Downloads the stored file; null on failure.
        /// </summary>
        public static byte[] DownloadFileAsByteArray(string hash, string filename)
        {
            IRestResponse response = null;
            // The hash is appended to the path as is, without encoding.
            var url = "api/filemanager/file/" + hash;
            try
            {
                response = Execute(CreateRequest(url, Method.GET));
                // Only 200 counts as success; any other status, other 2xx codes included, throws
                // here and ends in the catch, which logs and returns null. filename is used only
                // in this message.
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    throw new IOException("Download of " + filename + " failed: " + (int)response.StatusCode);
                }
                return response.RawBytes;
            }
            catch (Exception e)
            {
                LogFailure(nameof(DownloadFileAsByteArray), e, response, url);
                return null;
            }
        }

        /// <summary>
        /// Downloads the stored file into the documents folder and returns its path; null on
        /// failure.
        /// </summary>
        public static string DownloadFile(string hash, string filename)
        {
            // Download and write are separate steps, each logging its own failure, and either
            // failing gives null.
            var bytes = DownloadFileAsByteArray(hash, filename);
            if (bytes == null)
            {
                return null;
            }
            // Attachment.GetDownloadFileName decides the folder, and File.WriteAllBytes replaces
            // any file already at that path.
            var path = Attachment.GetDownloadFileName(filename);
            try
            {
                File.WriteAllBytes(path, bytes);
                return path;
            }
            catch (Exception e)
            {
                // Logged under this class and method name, found by reflection.
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, e, path, false);
                return null;
            }
        }
    }
}
