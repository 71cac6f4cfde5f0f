/*
 * Login contract: Authenticate and AuthenticateAsync take a server, credentials and a nullable
 * connector id. An API token can be checked on its own. The two-factor step takes a RestSharp
 * redirect response with the code and yields access, refresh and API tokens as one tuple.
 */
namespace Prilatix
{
    public interface IAuthenticationService
    {
        Login.LoginJsonOut Authenticate(string server, string username, string password, int? connectorId);

        System.Threading.Tasks.Task<Login.LoginJsonOut> AuthenticateAsync(string server, string username, string password,
            int? connectorId);

        System.Threading.Tasks.Task<bool> CheckApiToken(string apiToken);
        System.Threading.Tasks.Task<(string accessToken, string refreshToken, string apiToken)> PostTwoFactorCode(RestSharp.IRestResponse redirectResponse, string server, string code);
        (string accessToken, string refreshToken, string token) RenewTokenAsync(string refreshToken);
    }
}
