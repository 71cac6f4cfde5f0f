/*
 * Signs a user in against the server's auth API and renews and checks the tokens. Each call builds
 * its own RestSharp client, which does not follow redirects and starts with an empty cookie store.
 * Authenticate posts the credentials. A 3xx answer turns into TFAException, which carries that
 * answer, and the caller passes it with the entered code to PostTwoFactorCode to get the tokens.
 * Token renewal and checking take the server from PrilatixApp.Config instead of a parameter. Error
 * texts come from the server's message envelope when it can be read, and from the transport error
 * or status line otherwise.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using RestSharp;
using ValroRo;

namespace Prilatix
{
    /// <summary>
    /// Sign-in against the configured server's auth API (api/auth/...). The server answers a
    /// sign-in with the tokens, or, when the account uses a second factor, with a redirect to
    /// the page that takes the code.
    /// </summary>
    public class AuthenticationService : IAuthenticationService
    {
        /// <summary>
        /// The server wants a second factor; Response is its answer, which PostTwoFactorCode
        /// continues from.
        /// </summary>
        public class TFAException : Exception
        {
            /// <summary>
            /// The redirect answer that was not followed; PostTwoFactorCode reuses its Location
            /// header and cookies.
            /// </summary>
            public IRestResponse Response { get; private set; }

            public TFAException(IRestResponse response) : base("A second factor is required.")
            {
                Response = response;
            }
        }

        /// <summary>
        /// RestSharp reads Timeout in milliseconds, so each request may take up to 20 seconds.
        /// </summary>
        private const int TimeOut = 20000;

        private static RestClient CreateClient(string server)
        {
            // With FollowRedirects off, a 3xx sign-in answer reaches Authenticate instead of being
            // followed. The new CookieContainer means no cookies carry over between calls.
            return new RestClient(new Uri(Connection.GetServerProtocol(server)))
            {
                Timeout = TimeOut,
                FollowRedirects = false,
                CookieContainer = new CookieContainer()
            };
        }

        private static RestRequest JsonRequest(string resource, Method method, object body)
        {
            var request = new RestRequest(resource, method);
            // Every request carries the user language and the desktop client marker.
            request.AddHeader("language", Language.Get());
            request.AddHeader("Mdevice-client", "desktop");
            // A null body, as in the token check GET, sends no request body.
            if (body != null)
            {
                request.AddParameter("application/json", JsonConvert.SerializeObject(body), ParameterType.RequestBody);
            }
            return request;
        }

        /// <summary>
        /// The tokens of a successful answer; the server may wrap them in its usual envelope.
        /// </summary>
        private static Login.LoginJsonOut ReadTokens(IRestResponse response)
        {
            var content = Connection.GetContent(response);
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }
            // Tries the envelope first. If Data stays null, for example because the server sent
            // the bare token object, the content is parsed again without the envelope.
            var wrapped = JsonConvert.DeserializeObject<ApiPortal.ApiResponse<Login.LoginJsonOut>>(content);
            if (wrapped?.Data != null)
            {
                return wrapped.Data;
            }
            return JsonConvert.DeserializeObject<Login.LoginJsonOut>(content);
        }

        private static string ErrorText(IRestResponse response)
        {
            // A JsonException, such as from an HTML error page, is swallowed so the status line
            // can serve as the message.
            try
            {
                var msg = JsonConvert.DeserializeObject<ApiPortal.ApiResponse<object>>(Connection.GetContent(response) ?? "")?.Msg;
                var err = msg?.GetErr();
                if (!string.IsNullOrEmpty(err))
                {
                    return err;
                }
            }
            catch (JsonException)
            {
            }
            // Example: a failed connection gives RestSharp's ErrorMessage; an answer with no
            // readable message gives a text such as "502 Bad Gateway".
            return response.ErrorMessage ?? ((int)response.StatusCode + " " + response.StatusDescription);
        }

        private static bool IsRedirect(IRestResponse response)
        {
            var code = (int)response.StatusCode;
            // Any 3xx counts, such as 302 Found.
            return code >= 300 && code < 400;
        }

        public Login.LoginJsonOut Authenticate(string server, string username, string password, int? connectorId)
        {
            var request = JsonRequest("api/auth/login", Method.POST, new Login.LoginJsonIn
            {
                login = username,
                password = password,
                connector = connectorId
            });
            var response = CreateClient(server).Execute(request);

            // This check must come before the status checks. Otherwise a 302 would fall into the
            // generic non-200 failure.
            if (IsRedirect(response))
            {
                throw new TFAException(response);
            }
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new UnauthorizedAccessException(ErrorText(response));
            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(ErrorText(response), response.ErrorException);
            }

            var result = ReadTokens(response);
            // An answer of 200 without an API token still counts as a failed sign-in.
            if (result == null || string.IsNullOrEmpty(result.token))
            {
                throw new Exception(ErrorText(response));
            }
            return result;
        }

        public System.Threading.Tasks.Task<Login.LoginJsonOut> AuthenticateAsync(string server, string username, string password, int? connectorId)
        {
            // The sign-in runs on the thread pool; its exceptions, TFAException included, surface
            // when the task is awaited.
            return System.Threading.Tasks.Task.Run(() => Authenticate(server, username, password, connectorId));
        }

        /// <summary>
        /// Sends the code to the page the sign-in was redirected to, with the cookies of that
        /// answer.
        /// </summary>
        public System.Threading.Tasks.Task<(string accessToken, string refreshToken, string apiToken)> PostTwoFactorCode(IRestResponse redirectResponse, string server, string code)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                // The Location header is matched case-insensitively.
                var location = redirectResponse.Headers?.FirstOrDefault(arg => string.Equals(arg.Name, "Location", StringComparison.OrdinalIgnoreCase))?.Value?.ToString();
                if (string.IsNullOrEmpty(location))
                {
                    // Without a Location header, the code goes to the fixed second-factor path.
                    location = "api/auth/login/tfa";
                }

                var client = CreateClient(server);
                var request = JsonRequest(location, Method.POST, new { code });
                // The cookies of the redirect answer have to be copied by hand, because the new
                // client starts with an empty cookie container.
                foreach (var cookie in redirectResponse.Cookies)
                {
                    request.AddCookie(cookie.Name, cookie.Value);
                }
                var response = client.Execute(request);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    // Any answer other than 200, another redirect included, counts as a rejected
                    // code here.
                    throw new UnauthorizedAccessException(ErrorText(response));
                }

                var result = ReadTokens(response);
                if (result == null || string.IsNullOrEmpty(result.token))
                {
                    throw new UnauthorizedAccessException(ErrorText(response));
                }
                // The tuple order is access token, refresh token, then the API token, which the
                // server sends as token.
                return (result.accessToken, result.refreshToken, result.token);
            });
        }

        /// <summary>
        /// New tokens for the refresh token of the sign-in. A refresh token the server no longer
        /// accepts throws UnauthorizedAccessException.
        /// </summary>
        public (string accessToken, string refreshToken, string token) RenewTokenAsync(string refreshToken)
        {
            // The server comes from the current configuration, so renewal without a configured
            // server fails at once.
            var server = PrilatixApp.Config?.Server;
            if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(refreshToken))
            {
                throw new UnauthorizedAccessException("No sign-in to renew.");
            }

            var request = JsonRequest("api/auth/token/refresh", Method.POST, new { refreshToken });
            var response = CreateClient(server).Execute(request);
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new UnauthorizedAccessException(ErrorText(response));
            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(ErrorText(response), response.ErrorException);
            }

            var result = ReadTokens(response);
            if (result == null || string.IsNullOrEmpty(result.token))
            {
                // An answer of 200 without a token is treated like a refresh token the server has
                // rejected.
                throw new UnauthorizedAccessException(ErrorText(response));
            }
            return (result.accessToken, result.refreshToken, result.token);
        }

        /// <summary>
        /// Whether the server still accepts the API token.
        /// </summary>
        public System.Threading.Tasks.Task<bool> CheckApiToken(string apiToken)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                var server = PrilatixApp.Config?.Server;
                if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(apiToken))
                {
                    // With no server or token, the answer is false without sending a request.
                    return false;
                }
                try
                {
                    var request = JsonRequest("api/auth/token/check", Method.GET, null);
                    request.AddHeader("authorization", "apitoken " + apiToken);
                    var response = CreateClient(server).Execute(request);
                    // Only 200 counts as accepted; 401, a redirect or a status of 0 from a network
                    // failure all give false.
                    return response.StatusCode == HttpStatusCode.OK;
                }
                catch (Exception)
                {
                    // Exceptions also give false, so a caller cannot tell being offline from a
                    // rejected token.
                    return false;
                }
            });
        }
    }
}
