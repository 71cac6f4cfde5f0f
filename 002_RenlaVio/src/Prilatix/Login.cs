using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Prilatix
{
    /// <summary>
    /// The signed-in session: the sign-in methods a server offers, the configuration that
    /// follows a sign-in, and signing out.
    /// </summary>
    public static class Login
    {
        /// <summary>
        /// The sign-in request.
        /// </summary>
        public class LoginJsonIn
        {
            public string login { get; set; }
            public string password { get; set; }
            /// <summary>
            /// The sign-in method (connector) chosen; null for the server's own accounts.
            /// </summary>
            public int? connector { get; set; }
            /// <summary>
            /// Asks for an answer without a body, for sign-ins made by an embedded browser.
            /// </summary>
            public bool emptyresponse { get; set; }
        }

        /// <summary>
        /// The tokens of a sign-in: token is sent as "apitoken" with every call, refreshToken
        /// gets new tokens later.
        /// </summary>
        public class LoginJsonOut
        {
            public string accessToken { get; set; }
            public string refreshToken { get; set; }
            public string token { get; set; }
            public int user_id { get; set; }
        }

        /// <summary>
        /// A sign-in method of a server; code names its kind ("ldap", ...), empty for the
        /// server's own accounts.
        /// </summary>
        public class ConnectorItem
        {
            public int? id { get; set; }
            public string name { get; set; }
            public string code { get; set; }
        }

        /// <summary>
        /// The sign-in methods the server offers; null when it cannot be asked.
        /// </summary>
        public static List<ConnectorItem> GetConnectors(string server)
        {
            try
            {
                var client = new RestClient(new Uri(Connection.GetServerProtocol(server))) { Timeout = 20000 };
                var request = new RestRequest("api/auth/connectors", Method.GET);
                request.AddHeader("language", Language.Get());
                var response = client.Execute(request);
                var content = Connection.GetContent(response);
                if (response.StatusCode != System.Net.HttpStatusCode.OK || string.IsNullOrWhiteSpace(content))
                {
                    return null;
                }

                var token = JToken.Parse(content);
                if (token is JObject envelope && envelope.TryGetValue("data", StringComparison.OrdinalIgnoreCase, out var data))
                {
                    token = data;
                }
                return token.ToObject<List<ConnectorItem>>();
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, e, server, false);
                return null;
            }
        }

        /// <summary>
        /// Downloads the user's configuration (settings, user, code lists, rights) into the
        /// local database and drops what the current configuration had read before. With
        /// throwException a failure reaches the caller, otherwise it is only logged; with
        /// updateBackendSync a sync starts afterwards.
        /// </summary>
        public static void DownloadConfig(bool throwException, bool updateBackendSync = true)
        {
            try
            {
                var config = ApiPortal.Get<DbConfig.ServerConfig>("api/user/setting/mdevice", "", "", null, true);
                if (config == null)
                {
                    throw new Exception("The server sent no configuration.");
                }

                Save(DbSetting.Id.GlobalAdminCompanyId, config.adminCompanyId.ToString());
                Save(DbSetting.Id.GlobalAdminId, config.adminId.ToString());
                if (config.assignedCompanies != null)
                {
                    Save(DbSetting.Id.GlobalAssignedCompanies, JsonConvert.SerializeObject(config.assignedCompanies));
                }
                if (config.cmdbTablePreset != null)
                {
                    Save(DbSetting.Id.GlobalCmdbTablePreset, config.cmdbTablePreset);
                }
                if (config.trimTabHeaders.HasValue)
                {
                    Save(DbSetting.Id.GlobalShowTabHeaders, (!config.trimTabHeaders.Value).ToString().ToLower());
                }
                if (config.connectors != null)
                {
                    Save(DbSetting.Id.GlobalConnectors, JsonConvert.SerializeObject(config.connectors));
                }
                if (config.globalSettings != null)
                {
                    Save(DbSetting.Id.GlobalSettings, JsonConvert.SerializeObject(config.globalSettings));
                }
                if (!string.IsNullOrEmpty(config.globalSettingsHash))
                {
                    Save(DbSetting.Id.GlobalSettingsHash, config.globalSettingsHash);
                }
                if (config.logo != null)
                {
                    Save(DbSetting.Id.GlobalLogo, JsonConvert.SerializeObject(config.logo));
                }
                if (config.servicereport != null)
                {
                    Save(DbSetting.Id.GlobalServiceReportTemplates, JsonConvert.SerializeObject(config.servicereport));
                }
                if (config.syncOffset.HasValue)
                {
                    Save(DbSetting.Id.GlobalSyncOffset, config.syncOffset.Value.ToString());
                }
                if (config.user != null)
                {
                    Save(DbSetting.Id.GlobalAppUser, JsonConvert.SerializeObject(config.user));
                }
                if (config.user_folders != null)
                {
                    Save(DbSetting.Id.GlobalUserFolders, JsonConvert.SerializeObject(config.user_folders));
                }
                if (!string.IsNullOrEmpty(config.websocketServer))
                {
                    Save(DbSetting.Id.GlobalWebsocketServer, config.websocketServer);
                }
                if (!string.IsNullOrEmpty(config.version))
                {
                    Save(DbSetting.Id.GlobalMdeviceVersion, config.version);
                }

                var enums = ApiPortal.Get<JToken>("api/user/enum", "", "", null, true);
                if (enums != null && enums.Type != JTokenType.Null)
                {
                    Save(DbSetting.Id.GlobalEnums, enums.ToString(Formatting.None));
                }

                var acl = ApiPortal.Get<List<Acl>>("api/acl/tree", "", "", null, true);
                if (acl != null)
                {
                    Save(DbSetting.Id.GlobalAcl, JsonConvert.SerializeObject(acl));
                }

                ResetConfig();
                NotificationManager.GlobalSettingsChanged?.Invoke(null, System.EventArgs.Empty);

                if (updateBackendSync)
                {
                    CdeskSync.Start();
                }
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, e, "", false);
                if (throwException)
                {
                    throw;
                }
            }
        }

        public static System.Threading.Tasks.Task DownloadConfigAsync(bool throwException)
        {
            return System.Threading.Tasks.Task.Run(() => DownloadConfig(throwException, false));
        }

        private static void Save(DbSetting.Id id, string value)
        {
            PrilatixRepository.SaveItem(new DbSetting { id = (int)id, value = value }, false, true);
        }

        /// <summary>
        /// Makes the current configuration read the stored values again.
        /// </summary>
        private static void ResetConfig()
        {
            var config = PrilatixApp.Config;
            if (config == null)
            {
                return;
            }
            config.Acl = null;
            config.AdminCompanyId = -1;
            config.AdminId = -1;
            config.AssignedCompanies = null;
            config.MdeviceVersion = null;
            config.CmdbTablePreset = null;
            config.Connectors = null;
            config.Enums = null;
            config.GlobalSettings = null;
            config.Logos = null;
            config.ServiceReportTemplates = null;
            config.User = null;
            config.UserFolders = null;
            config.WebsocketServer = null;
        }

        private static bool loggingOut;

        /// <summary>
        /// Ends the session: the sync stops, the server is told, and the stored sign-in is
        /// forgotten, so the next start asks for it again.
        /// </summary>
        public static void Logout()
        {
            try
            {
                CdeskSync.Stop();
            }
            catch (Exception)
            {
            }

            try
            {
                // A 401 to this call logs out again; that inner logout sends nothing.
                if (!loggingOut && PrilatixApp.Config != null && Connection.Client != null && InternetAccess.HasInternetAccess)
                {
                    loggingOut = true;
                    try
                    {
                        Connection.Client.Execute(new RestRequest("api/auth/logout", Method.POST), false);
                    }
                    finally
                    {
                        loggingOut = false;
                    }
                }
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, e, "", false);
            }

            Preferences.SetBoolean("prilatix", "logged", false);
            Preferences.SetString("", "refreshToken", "");
            if (Connection.Client != null)
            {
                Connection.Client.AccessToken = "";
            }
        }

        /// <summary>
        /// Restores the sign-in that the login form stored (server, user name, password,
        /// connector and refresh token) into PrilatixApp.Config, unless the current configuration
        /// already holds it. True when a user is signed in; false after Logout or before the
        /// first sign-in. No request is sent: the client renews its access token from the
        /// refresh token on its first call.
        /// </summary>
        public static bool LogIn()
        {
            try
            {
                var refreshToken = Decrypt2(Preferences.GetString("", "refreshToken"));
                var server = Preferences.GetString("", "server");
                var username = Preferences.GetString("", "username");
                if (string.IsNullOrEmpty(refreshToken) || string.IsNullOrEmpty(server) || string.IsNullOrEmpty(username))
                {
                    return false;
                }

                var config = PrilatixApp.Config;
                if (config != null && config.RefreshToken == refreshToken
                    && string.Equals(Strip(config.Server), server, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(config.Username, username, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                int? connector = int.TryParse(Preferences.GetString("", "connector"), out var id) ? id : (int?)null;
                PrilatixApp.Config = new DbConfig(server, username, Decrypt(Preferences.GetString("", "password")), connector, refreshToken);
                return true;
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, e, "", false);
                return false;
            }
        }

        private static string Strip(string server)
        {
            return (server ?? "").ToLower().Replace(" ", "").Replace("https://", "").Replace("http://", "");
        }

        /// <summary>
        /// Encrypts the password for the preferences file (AES, a key bound to this user and
        /// machine); LogIn reads it back.
        /// </summary>
        public static string Encrypt(string text)
        {
            return Protect(text, "password");
        }

        /// <summary>
        /// Encrypts the refresh token for the preferences file, under a key of its own.
        /// </summary>
        public static string Encrypt2(string text)
        {
            return Protect(text, "refreshToken");
        }

        private static string Decrypt(string text)
        {
            return Unprotect(text, "password");
        }

        private static string Decrypt2(string text)
        {
            return Unprotect(text, "refreshToken");
        }

        private static byte[] Key(string purpose)
        {
            var salt = Encoding.UTF8.GetBytes("Prilatix." + purpose + "." + Environment.MachineName);
            return Rfc2898DeriveBytes.Pbkdf2(Environment.UserName ?? "", salt, 10000, HashAlgorithmName.SHA256, 32);
        }

        /// <summary>
        /// Base64 of a random IV followed by the AES-CBC cipher text; "" for an empty text.
        /// </summary>
        private static string Protect(string text, string purpose)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            using (var aes = Aes.Create())
            {
                aes.Key = Key(purpose);
                aes.GenerateIV();
                var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
                var result = new byte[aes.IV.Length + cipher.Length];
                Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                Buffer.BlockCopy(cipher, 0, result, aes.IV.Length, cipher.Length);
                return Convert.ToBase64String(result);
            }
        }

        /// <summary>
        /// The text Protect encrypted; "" when the value is empty or was written elsewhere (other
        /// user, other machine) and cannot be read, so a new sign-in is asked for.
        /// </summary>
        private static string Unprotect(string value, string purpose)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            try
            {
                var data = Convert.FromBase64String(value);
                using (var aes = Aes.Create())
                {
                    aes.Key = Key(purpose);
                    var iv = new byte[aes.BlockSize / 8];
                    if (data.Length <= iv.Length)
                    {
                        return "";
                    }
                    Buffer.BlockCopy(data, 0, iv, 0, iv.Length);
                    var cipher = new byte[data.Length - iv.Length];
                    Buffer.BlockCopy(data, iv.Length, cipher, 0, cipher.Length);
                    return Encoding.UTF8.GetString(aes.DecryptCbc(cipher, iv));
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
