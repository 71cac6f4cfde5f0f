/*
 * Wraps RestSharp for the app's server API. Connection lazily builds one shared RenlaVio client
 * from the configured server name. RenlaVio's Execute methods stamp token, language, client,
 * API-version and encoding headers on every request, then send it through a Polly retry policy.
 * Network failures and exhausted retries come back as a synthetic 200 response whose JSON body
 * carries error code -100, so callers parse a single shape. A 401 triggers one token renewal and
 * resend, or a logout when renewal reports the token invalid. After each response, two hash
 * headers are compared with stored settings to decide whether to download configuration again.
 */
using static Prilatix.ApiPortal;
using ValroRo;
using Newtonsoft.Json;
using Polly;
using RestSharp;
using System;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Prilatix
{
    public static class Connection
    {
        /// <summary>
        /// Backing field for the shared client; it stays null until a server name is configured and
        /// the client has been built successfully.
        /// </summary>
        private static RenlaVio _client;
        public static RenlaVio Client
        {
            get
            {
                // The client is built only on first use. When no config or server name exists,
                // null is returned without caching, so a later access tries again once the config
                // is filled in.
                if (_client == null)
                {
                    string server = "";
                    if (PrilatixApp.Config != null)
                    {
                        server = PrilatixApp.Config.Server;
                    }
                    if (string.IsNullOrEmpty(server))
                    {
                        return null;
                    }
                    try
                    {
                        _client = new RenlaVio(new Uri(Connection.GetServerProtocol(server)))
                        {
                            // A cookie container is required because the AccessToken setter adds
                            // session cookies to it.
                            CookieContainer = new CookieContainer()
                        };
                    }
                    catch (Exception ex)
                    {
                        PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ex, "", false);
                        return null;
                    }
                }
                return _client;
            }
            // Allows replacing the shared client. Setting it to null makes the next get rebuild it
            // from the current config.
            set
            {
                _client = value;
            }
        }

        /// <summary>
        /// Decodes the raw body bytes as UTF-8 instead of relying on RestSharp's Content. Returns
        /// null for a null response or missing bytes, and an empty string for an empty body.
        /// </summary>
        public static string GetContent(IRestResponse response)
        {
            if (response != null && response.RawBytes != null)
            {
                return System.Text.Encoding.UTF8.GetString(response.RawBytes, 0, response.RawBytes.Length);
            }
            return null;
        }
        public static string GetServerProtocol(string server, bool ignoreApiPortal = false)
        {
            return "https://" + server + "/";
        }
        /// <summary>
        /// Probes a candidate server with a GET to its device-version command and a 6-second
        /// timeout. Any non-empty body counts as valid, whatever the status code. Malformed
        /// addresses return false without logging; other failures are logged and also return false.
        /// </summary>
        public static bool ValidateServer(string server)
        {
            try
            {
                // Adds a process-wide certificate check on ServicePointManager that accepts a
                // certificate only when it has no SSL policy errors.
                ServicePointManager.ServerCertificateValidationCallback += (o, certificate, chain, errors) =>
                {
                    return errors == SslPolicyErrors.None;
                }; var c = new RestClient(new Uri("https://" + server + "/mdevice.php?command=getdeviceversion"));

                c.Timeout = 6000;
                var request = new RestRequest()
                {
                    Method = Method.GET,
                };
                IRestResponse queryResult = c.Execute(request);
                if (queryResult == null)
                {
                    return false;
                }
                // An empty or missing body, for example after a timeout or a failed connection,
                // means the server is not accepted.
                if (string.IsNullOrEmpty(queryResult.Content))
                {
                    return false;
                }

                return true;
            }
            catch (UriFormatException)
            {
                return false;
            }
            catch (Exception ex)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ex, "", false);
                return false;
            }
        }
        /// <summary>
        /// RestClient subclass that adds authentication, standard headers, retries and synthetic
        /// error responses. Its Execute overloads are reached only through a RenlaVio-typed
        /// reference; a plain RestClient reference calls the base methods.
        /// </summary>
        public class RenlaVio : RestClient
        {
            private IAuthenticationService authenticationService;
            /// <summary>
            /// Current API token, sent in the authorization header. It may be "invalid" or "error"
            /// after a failed renewal.
            /// </summary>
            private string _access_token;
            public string AccessToken
            {
                get
                {
                    return _access_token;
                }
                // Besides storing the token, a non-blank value adds the portal, app, device and
                // language cookies scoped to the shared Connection.Client base URL. A null or
                // blank value only clears the field, and existing cookies stay as they are.
                set
                {
                    _access_token = value;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        CookieContainer.Add(Connection.Client.BaseUrl, new Cookie("cdeskportal", value));
                        CookieContainer.Add(Connection.Client.BaseUrl, new Cookie("inova_mobapp", "1"));
                        CookieContainer.Add(Connection.Client.BaseUrl, new Cookie("mdevice", "1"));
                        CookieContainer.Add(Connection.Client.BaseUrl, new Cookie("language", Language.Get()));
                    }
                }
            }
            /// <summary>
            /// When true, both response hash checks are skipped.
            /// </summary>
            public bool IgnoreGSH { get; set; }
            /// <summary>
            /// Per-request timeout in milliseconds (20 seconds), applied to most resources in the
            /// ExecuteBase methods.
            /// </summary>
            private const int TimeOut = 20000;

            public RenlaVio(Uri uri) : base(uri)
            {

                // Registers the same process-wide rule as ValidateServer: only certificates
                // without policy errors are accepted.
                ServicePointManager.ServerCertificateValidationCallback +=
                        (sender, certificate, chain, sslPolicyErrors) =>
                        {
                            return sslPolicyErrors == SslPolicyErrors.None;
                        };


                authenticationService = new AuthenticationService();
                // Client-level timeout of 1,800,000 ms (30 minutes). It applies to the resources
                // that are exempted from the 20-second request timeout.
                Timeout = 1800000;
            }
            /// <summary>
            /// Renews the token with the stored refresh token and takes the third item of the
            /// result as the new token. An UnauthorizedAccessException maps to "invalid", which
            /// callers treat as a signal to log out. Any other failure maps to "error".
            /// </summary>
            private string GetToken()
            {
                try
                {
                    var authentication = authenticationService.RenewTokenAsync(PrilatixApp.Config.RefreshToken);
                    var token = authentication.Item3;

                    return token;
                }
                catch (UnauthorizedAccessException)
                {
                    return "invalid";
                }
                catch (Exception)
                {
                    return "error";
                }
            }
            /// <summary>
            /// Main synchronous entry point. The first parameter limits 401 handling to one renewal
            /// and one resend.
            /// </summary>
            public IRestResponse Execute(IRestRequest request, bool first = true)
            {
                CheckGzipHeader(request);
                CheckAuthorizationHeader(request);
                CheckLangHeader(request);
                CheckAppHeader(request);
                CheckApiVersionHeader(request);
                // ExecuteBase never throws for transport errors. It returns the synthetic error
                // response instead, which has status OK and so never enters the 401 branch.
                var response = ExecuteBase(request);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // The non-short-circuit & evaluates both sides; renewal happens only on the
                    // first attempt and only when a config exists.
                    if (PrilatixApp.Config != null & first)
                    {
                        string token = GetToken();
                        AccessToken = token;
                    }

                    // Any token other than "invalid", including "error", causes one resend with
                    // first = false. If that resend also returns 401, the response is returned as
                    // is. An "invalid" token logs the user out instead.
                    if (AccessToken != "invalid")
                    {
                        if (first)
                        {
                            return Execute(request, false);
                        }
                    }
                    else
                    {
                        Login.Logout();
                    }
                }
                // Hash checks run on every response that reaches this point, including a 401 that
                // was not retried.
                CheckGlobalSettingsHash(response);
                CheckGlobalVisibiltyHash(response);


                return response;
            }


            /// <summary>
            /// Same 401 and hash handling as Execute, but the request runs through ExecuteBaseAsync
            /// so the token source can cancel it. The call still blocks until completion or
            /// cancellation, and it returns null when cancelled.
            /// </summary>
            public IRestResponse ExecuteAsync(IRestRequest request, CancellationTokenSource tokenSource, bool first = true)
            {
                CheckGzipHeader(request);
                CheckAuthorizationHeader(request);
                CheckLangHeader(request);
                CheckAppHeader(request);
                CheckApiVersionHeader(request);
                var response = ExecuteBaseAsync(request, tokenSource);

                // The null check is needed because ExecuteBaseAsync returns null after
                // cancellation. The hash checks below tolerate null, since header reading is
                // wrapped in a catch.
                if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    if (PrilatixApp.Config != null & first)
                    {
                        string token = GetToken();
                        AccessToken = token;
                    }

                    if (AccessToken != "invalid")
                    {
                        if (first)
                        {
                            return ExecuteAsync(request, tokenSource, false);
                        }
                    }
                    else
                    {
                        Login.Logout();
                    }

                }
                CheckGlobalSettingsHash(response);
                CheckGlobalVisibiltyHash(response);


                return response;
            }

            /// <summary>
            /// Typed variant that hides RestClient.Execute&lt;T&gt;; its flow matches the untyped
            /// Execute.
            /// </summary>
            public new IRestResponse<T> Execute<T>(IRestRequest request, bool first = true) where T : new()
            {
                CheckGzipHeader(request);
                CheckAuthorizationHeader(request);
                CheckLangHeader(request);
                CheckAppHeader(request);
                CheckApiVersionHeader(request);
                IRestResponse<T> response = ExecuteBase<T>(request);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    if (PrilatixApp.Config != null & first)
                    {
                        string token = GetToken();
                        AccessToken = token;
                    }

                    if (AccessToken != "invalid")
                    {
                        if (first)
                        {
                            return Execute<T>(request, false);
                        }
                    }
                    else
                    {
                        Login.Logout();
                    }
                }


                CheckGlobalSettingsHash(response);
                CheckGlobalVisibiltyHash(response);

                return response;
            }
            private RestResponse TranformErrorRespone(bool skipCheck = false)
            {
                if (skipCheck)
                {
                    InternetAccess.CheckConnection();
                }
                var errorResponse = new ApiResponse<string>()
                {
                    Data = null,
                    Msg = new InovaMsg()
                    {
                        error = new System.Collections.Generic.List<InovaMsg.Data>(){
                                    new InovaMsg.Data(){code = -100, message = "Error communicating with the server"}
                                }
                    }
                };
                var aux = new RestResponse()
                {
                    Content = JsonConvert.SerializeObject(errorResponse),
                    StatusCode = HttpStatusCode.OK,
                    ResponseStatus = ResponseStatus.Completed
                };
                return aux;
            }
            /// <summary>
            /// Generic twin of the error builder. Data is default(T), and the same -100 error body
            /// is placed in Content.
            /// </summary>
            private RestResponse<T> TranformErrorRespone<T>(bool skipCheck = false)
            {
                if (skipCheck)
                {
                    InternetAccess.CheckConnection();
                }
                var errorResponse = new ApiResponse<T>()
                {
                    Data = default(T),
                    Msg = new InovaMsg()
                    {
                        error = new System.Collections.Generic.List<InovaMsg.Data>(){
                                    new InovaMsg.Data(){code = -100, message = "Error communicating with the server"}
                                }
                    }
                };
                var aux = new RestResponse<T>()
                {
                    Content = JsonConvert.SerializeObject(errorResponse),
                    StatusCode = HttpStatusCode.OK,
                    ResponseStatus = ResponseStatus.Completed
                };
                return aux;
            }
            /// <summary>
            /// Sends one request with retries. Offline POSTs fail immediately with the error
            /// response. GETs and other methods get 3 retries (4 attempts), while POSTs get 1 retry
            /// (2 attempts), which limits repeated submissions.
            /// </summary>
            private IRestResponse ExecuteBase(IRestRequest request)
            {
                if (request.Method == Method.POST && !InternetAccess.HasInternetAccess)
                {
                    return TranformErrorRespone(true);
                }
                CheckGzipHeader(request);
                CheckAuthorizationHeader(request);
                CheckLangHeader(request);
                CheckAppHeader(request);
                CheckApiVersionHeader(request);
                int retryCount = 3;
                if (request.Method == Method.POST)
                {
                    retryCount = 1;
                }
                // Resources whose path contains any of these four fragments skip the 20-second
                // request timeout, so the 30-minute client timeout governs them.
                if (
                    !request.Resource.Contains("api/user/setting") &&
                    !request.Resource.Contains("api/user/enum") &&
                    !request.Resource.Contains("api/acl/tree") &&
                    !request.Resource.Contains("api/mdevice")
                )
                {
                    request.Timeout = TimeOut;
                }
                try
                {
                    // Every exception is retried. Math.Pow(1, n) equals 1 for every attempt n, so
                    // each wait is one second. When retries run out, the last exception reaches
                    // the catch below and becomes the error response.
                    var policyResult = Policy
                    .Handle<Exception>(ex => true)
                    .WaitAndRetry(retryCount, retryAttempt1 => TimeSpan.FromSeconds(Math.Pow(1, retryAttempt1)))
                    .Execute<IRestResponse>(() =>
                    {
                        // base.Execute calls RestClient directly. This avoids recursing into this
                        // class's Execute and its 401 handling.
                        var resp = base.Execute(request);
                        // RestSharp reports transport failures in ErrorException instead of
                        // throwing; rethrowing lets the policy retry them.
                        if (resp.ErrorException != null)
                        {
                            throw resp.ErrorException;
                        }
                        // A 502 is turned into an exception so that it is retried like a network
                        // failure. Other error statuses, including 401, are returned for the
                        // caller to handle.
                        if (resp.StatusCode == HttpStatusCode.BadGateway)
                        {
                            throw new WebException("BadGateway");
                        }
                        return resp;
                    });
                    return policyResult;
                }
                catch (Exception)
                {
                    return TranformErrorRespone(false);
                }
            }
            /// <summary>
            /// Typed version of ExecuteBase with identical offline, timeout and retry rules; it
            /// deserializes through base.Execute&lt;T&gt;.
            /// </summary>
            private IRestResponse<T> ExecuteBase<T>(IRestRequest request) where T : new()
            {
                if (request.Method == Method.POST && !InternetAccess.HasInternetAccess)
                {
                    return TranformErrorRespone<T>(true);
                }
                CheckGzipHeader(request);
                CheckAuthorizationHeader(request);
                CheckLangHeader(request);
                CheckAppHeader(request);
                CheckApiVersionHeader(request);
                int retryCount = 3;
                if (request.Method == Method.POST)
                {
                    retryCount = 1;
                }
                if (
                    !request.Resource.Contains("api/user/setting") &&
                    !request.Resource.Contains("api/user/enum") &&
                    !request.Resource.Contains("api/acl/tree") &&
                    !request.Resource.Contains("api/mdevice")
                )
                {
                    request.Timeout = TimeOut;
                }
                try
                {
                    var policyResult = Policy
                    .Handle<Exception>(ex => true)
                    .WaitAndRetry(retryCount, retryAttempt1 => TimeSpan.FromSeconds(Math.Pow(1, retryAttempt1)))
                    .Execute<IRestResponse<T>>(() =>
                    {
                        var resp = base.Execute<T>(request);
                        if (resp.ErrorException != null)
                        {
                            throw resp.ErrorException;
                        }
                        if (resp.StatusCode == HttpStatusCode.BadGateway)
                        {
                            throw new WebException("BadGateway");
                        }
                        return resp;
                    });
                    return policyResult;
                }
                catch (Exception)
                {
                    return TranformErrorRespone<T>(false);
                }
            }

            /// <summary>
            /// Cancellable version of ExecuteBase. It starts RestSharp's callback-based
            /// ExecuteAsync and blocks until the callback fires or cancellation is requested, then
            /// applies the same retry rules.
            /// </summary>
            private IRestResponse ExecuteBaseAsync(IRestRequest request, CancellationTokenSource tokenSource)
            {
                if (request.Method == Method.POST && !InternetAccess.HasInternetAccess)
                {
                    return TranformErrorRespone(true);
                }
                CheckGzipHeader(request);
                CheckAuthorizationHeader(request);
                CheckLangHeader(request);
                CheckAppHeader(request);
                CheckApiVersionHeader(request);
                int retryCount = 3;
                if (request.Method == Method.POST)
                {
                    retryCount = 1;
                }
                if (
                    !request.Resource.Contains("api/user/setting") &&
                    !request.Resource.Contains("api/user/enum") &&
                    !request.Resource.Contains("api/acl/tree") &&
                    !request.Resource.Contains("api/mdevice")
                )
                {
                    request.Timeout = TimeOut;
                }
                try
                {
                    var policyResult = Policy
                    .Handle<Exception>(ex => true)
                    .WaitAndRetry(retryCount, retryAttempt1 => TimeSpan.FromSeconds(Math.Pow(1, retryAttempt1)))
                    .Execute<IRestResponse>(() =>
                    {

                        IRestResponse response = null;

                        // The callback stores the response and signals this event, which lets the
                        // waiting thread continue.
                        var handle = new AutoResetEvent(false);
                        var asyncHandle = base.ExecuteAsync(request, (r, r2) =>
                        {
                            response = r;
                            handle.Set();
                        });

                        var completed = false;
                        // Waits in 250 ms slices so that cancellation is noticed within about a
                        // quarter second. At least one slice is always waited, even when the token
                        // is already cancelled.
                        do
                        {
                            if (handle.WaitOne(250))
                            {
                                completed = true;
                                break;
                            }
                        } while (!tokenSource.Token.IsCancellationRequested);

                        // On cancellation the underlying web request is aborted and null is
                        // returned without throwing, so the retry policy does not run again and
                        // the caller receives null.
                        if (!completed)
                        {
                            asyncHandle.WebRequest.Abort();
                            return null;
                        }

                        if (response.ErrorException != null)
                        {
                            throw response.ErrorException;
                        }
                        if (response.StatusCode == HttpStatusCode.BadGateway)
                        {
                            throw new WebException("BadGateway");
                        }
                        return response;
                    });
                    return policyResult;
                }
                catch (Exception)
                {
                    return TranformErrorRespone(false);
                }
            }
            /// <summary>
            /// Tracks the server's global settings hash from the X-GSH header in stored setting 5.
            /// It also resets the logger's unauthorized counter on every call, even when IgnoreGSH
            /// is set.
            /// </summary>
            private void CheckGlobalSettingsHash(IRestResponse response)
            {
                PrilatixLogger.UnathorizedCount = 0;
                if (IgnoreGSH)
                {
                    return;
                }
                var header = "";
                var hash = "";
                try
                {
                    // Header lookup is wrapped in a catch so that a null response or null header
                    // value simply leaves the header empty.
                    foreach (Parameter item in response.Headers)
                    {
                        if (item.Name == "X-GSH")
                        {
                            header = item.Value.ToString();
                            break;
                        }
                    }
                }
                catch { }
                // Responses without the header leave the stored hash untouched.
                if (string.IsNullOrEmpty(header))
                {
                    return;
                }
                try
                {
                    // If the stored setting cannot be read, the hash stays empty, and the change
                    // below is treated as a first sighting.
                    var ss = PrilatixRepository.GetItem<DbSetting>(5);
                    hash = (ss == null) ? "" : ss.value;
                }
                catch { }

                // Example: stored "" and header "a" saves "a" without a download. A later header
                // "b" saves "b" and starts a background configuration download. An unchanged
                // header does nothing.
                if (header != hash)
                {
                    PrilatixRepository.SaveItem(new DbSetting()
                    {
                        id = 5,
                        value = header
                    }, false, true);
                    if (!string.IsNullOrEmpty(hash))
                    {
                        System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                            Login.DownloadConfig(false, false);

                        });
                    }
                }

            }
            /// <summary>
            /// Same scheme as the settings hash, but uses header X-RVH and setting 12. On a real
            /// change it also stores "true" in setting 31 and raises GlobalVisibilityChanged before
            /// the background configuration download.
            /// </summary>
            private void CheckGlobalVisibiltyHash(IRestResponse response)
            {
                PrilatixLogger.UnathorizedCount = 0;
                if (IgnoreGSH)
                {
                    return;
                }
                var header = "";
                var hash = "";
                try
                {
                    foreach (Parameter item in response.Headers)
                    {
                        if (item.Name == "X-RVH")
                        {
                            header = item.Value.ToString();
                            break;
                        }
                    }
                }
                catch { }
                if (string.IsNullOrEmpty(header))
                {
                    return;
                }
                try
                {
                    var ss = PrilatixRepository.GetItem<DbSetting>(12);
                    hash = (ss == null) ? "" : ss.value;
                }
                catch { }
                if (header != hash)
                {
                    PrilatixRepository.SaveItem(new DbSetting()
                    {
                        id = 12,
                        value = header
                    }, false, true);
                    // Only a change from a non-empty stored hash counts as a real change; the
                    // first value seen is just recorded.
                    if (!string.IsNullOrEmpty(hash))
                    {
                        PrilatixRepository.SaveItem(new DbSetting()
                        {
                            id = 31,
                            value = "true"
                        }, false, true);
                        NotificationManager.GlobalVisibilityChanged?.Invoke(this, System.EventArgs.Empty);
                        System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                            Login.DownloadConfig(false, false);

                        });
                    }
                }

            }
            /// <summary>
            /// Sets the Mdevice-client header to "desktop". An existing parameter with that name is
            /// overwritten in place; otherwise a header is added, so repeated calls do not
            /// duplicate it.
            /// </summary>
            private void CheckAppHeader(IRestRequest request)
            {
                var value = "";
               
                value = "desktop";
                

                foreach (var param in request.Parameters)
                {
                    if (param.Name == "Mdevice-client")
                    {
                        param.Value = value;
                        return;
                    }
                }

                request.AddHeader("Mdevice-client", value);
            }

            /// <summary>
            /// Stamps the fixed API version "3.1.360" in the Mdevice-api-version header,
            /// overwriting an existing parameter or adding one.
            /// </summary>
            private void CheckApiVersionHeader(IRestRequest request)
            {
                var value = "3.1.360";
                foreach (var param in request.Parameters)
                {
                    if (param.Name == "Mdevice-api-version")
                    {
                        param.Value = value;
                        return;
                    }
                }

                request.AddHeader("Mdevice-api-version", value);
            }
            /// <summary>
            /// Declares Content-Encoding gzip on every request, overwriting any existing value.
            /// </summary>
            private void CheckGzipHeader(IRestRequest request)
            {

                foreach (var param in request.Parameters)
                {
                    if (param.Name == "Content-Encoding")
                    {
                        param.Value = "gzip";
                        return;
                    }
                }
                request.AddHeader("Content-Encoding", "gzip");
            }
            /// <summary>
            /// Only an authorization parameter whose value already starts with "apitoken " is
            /// refreshed to the current token; an authorization parameter with another prefix is
            /// kept, and a new apitoken header is added beside it. A null token produces "apitoken
            /// " with nothing after it.
            /// </summary>
            private void CheckAuthorizationHeader(IRestRequest request)
            {
                foreach (var param in request.Parameters)
                {
                    if (param.Name == "authorization" && param.Value.ToString().StartsWith("apitoken "))
                    {
                        param.Value = "apitoken " + AccessToken;
                        return;
                    }
                }
                request.AddHeader("authorization", "apitoken " + AccessToken);
            }
            /// <summary>
            /// Sends the current language from Language.Get() in the language header, overwriting
            /// or adding it, so a language switch takes effect on the next request and on resends.
            /// </summary>
            private void CheckLangHeader(IRestRequest request)
            {
                foreach (var param in request.Parameters)
                {
                    if (param.Name == "language")
                    {
                        param.Value = Language.Get();
                        return;
                    }
                }
                request.AddHeader("language", Language.Get());
            }
        }
    }
}
