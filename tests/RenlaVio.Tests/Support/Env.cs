using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prilatix;

namespace RenlaVio.Tests
{
    /// <summary>
    /// Sets the program up as after a sign-in: a fresh cache folder, the configuration pointing
    /// at the service-desk server with the session the server's store holds for it, English,
    /// online.
    /// </summary>
    static class Env
    {
        public static readonly TestServer Server = new TestServer();
        public const int UserId = 7;
        public const int GroupId = 70;
        static int run;

        public static void Start(Func<HttpReq, HttpResp> handler = null)
        {
            CdeskSync.Stop();
            CdeskSync.Join();
            // Work that the last test's calls left running in the background ends before the
            // cache and the server are switched under it.
            WaitFor(() => DateTime.Now - Server.LastRequest > TimeSpan.FromMilliseconds(300));
            PrilatixApp.AppDataPath = Path.Combine(TestHome.Root, "app" + (++run));
            Server.Reset(handler);
            Connection.Client = null;
            Reopen();
            Connection.Client.AccessToken = "t1";
            Language.Set("en");
            InternetAccess.SetClientMode(true);
            for (int i = 0; i < 3 && !InternetAccess.CheckConnection().Result; i++)
            {
            }
        }

        /// <summary>
        /// A configuration of the same sign-in over the same cache, as a newly started process
        /// (the main form) makes it.
        /// </summary>
        public static void Reopen()
        {
            PrilatixApp.Config = new DbConfig(Server.Host, "tester", "secret", null, "refresh-1");
        }

        /// <summary>
        /// The signed-in user (7), a solver through group 70, and the server settings, stored
        /// where the configuration download puts them.
        /// </summary>
        public static void SignIn(string globalSettings = "{\"request\":{},\"task\":{},\"workorder\":{}}")
        {
            Setting(DbSetting.Id.GlobalAppUser, "{\"id\":7,\"name\":\"Tess Tester\",\"type\":\"T\",\"status\":\"A\",\"email\":\"tess@example.test\"}");
            Setting(DbSetting.Id.GlobalSettings, globalSettings);
            PrilatixRepository.SaveItem(new User { id = GroupId, NormalizedName = "Solvers", type = "G", status = "A", is_solver = true, is_operator = true });
            PrilatixRepository.SaveItem(new UserGroup { id = GroupId, user_id = UserId });
            PrilatixApp.Config.User = null;
            PrilatixApp.Config.GlobalSettings = null;
        }

        /// <summary>
        /// One sync as the tray starts it, signed in; waits for it and for the check of deleted
        /// records that it starts afterwards. page answers the pages of changes, deleted the
        /// check.
        /// </summary>
        public static void Sync(Func<HttpReq, HttpResp> page, string deleted = "null")
        {
            var handler = Server.Handler;
            Server.Handler = r => r.Path.StartsWith("api/mdevice/pg:") && r.Query.Contains("fieldset=") ? HttpResp.Data(deleted)
                : r.Path.StartsWith("api/mdevice/pg:") ? page(r) : handler?.Invoke(r);
            Preferences.SetBoolean("prilatix", "logged", true);
            CdeskSync.Start();
            CdeskSync.Join();
            WaitFor(() => CdeskSync.SyncError != "" || Server.Calls.Exists(r => r.Query.Contains("fieldset=deleted")));
            System.Threading.Thread.Sleep(100);
        }

        /// <summary>Waits (at most ten seconds) until the condition holds.</summary>
        public static bool WaitFor(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < until)
            {
                System.Threading.Thread.Sleep(20);
            }
            return condition();
        }

        public static void Setting(DbSetting.Id id, string value)
        {
            PrilatixRepository.SaveItem(new DbSetting { id = (int)id, value = value }, false, false);
        }

        /// <summary>
        /// A server that takes a save at POST path (or path/id) under the new id, answering with
        /// that id (or the saved record), and then hands the saved record back at getPath + id.
        /// </summary>
        public static Func<HttpReq, HttpResp> SavingServer(string path, string getPath, int newId, bool answersRecord = false, Action<JObject> serverSets = null)
        {
            string saved = null;
            return r =>
            {
                if (r.Method == "POST" && (r.Path == path || r.Path.StartsWith(path + "/")))
                {
                    var obj = JObject.Parse(r.Body);
                    obj["id"] = newId;
                    serverSets?.Invoke(obj);
                    saved = obj.ToString(Formatting.None);
                    return HttpResp.Data(answersRecord ? saved : newId.ToString());
                }
                if (r.Method == "GET" && r.Path == getPath + newId && saved != null)
                {
                    return HttpResp.Data(saved);
                }
                return null;
            };
        }
    }
}
