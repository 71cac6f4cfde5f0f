// Part of the stand-in for the service-desk server (see Program.cs).
// The service-desk server's REST API over DeskStore: sign-in and tokens, the configuration
// handed at sign-in, the sync, saves, history, files and the calls that act on a record. Every
// call but the sign-in ones needs a known token ("authorization: apitoken …"), else 401.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ServiceDeskServer
{
    public class DeskApi
    {
        /// <summary>
        /// A kind of record: its key in the sync, where it is saved (POST path, path/id, DELETE
        /// path/id, path/id/history) and fetched (GET getPath/id or getPath/id,id), and whether
        /// a save answers with the record or with its id.
        /// </summary>
        class Kind
        {
            public string Key;
            public string SavePath;
            public string GetPath;
            public bool AnswersRecord;

            public Kind(string key, string savePath, string getPath, bool answersRecord)
            {
                Key = key;
                SavePath = savePath;
                GetPath = getPath;
                AnswersRecord = answersRecord;
            }
        }

        static readonly Kind[] Kinds =
        {
            new Kind("req", "api/request", "api/request/mdevice", false),
            new Kind("disc", null, "api/request/discussion/mdevice", true),
            new Kind("usr", "api/user", "api/user/mdevice", false),
            new Kind("cus", "api/customer", "api/customer/mdevice", true),
            new Kind("task", "api/task", "api/task/mdevice", false),
            new Kind("ctr", "api/contract", "api/contract/mdevice", false),
            new Kind("cnt", "api/contact", "api/contact/mdevice", true),
            new Kind("ci", "api/cmdb/ci", "api/cmdb/mdevice/ci", true),
            new Kind("i_fill", "api/fill/internal", "api/fill/internal/mdevice", true),
            new Kind("fill", "api/fill", "api/fill/mdevice", true),
            new Kind("wo", "api/workorder", "api/workorder/mdevice", false),
            new Kind("wall_u", null, "api/wall/user/mdevice", false),
            new Kind("wall", "api/wall", "api/wall/mdevice", true),
            new Kind("anno", "api/announcement", "api/announcement/mdevice", true),
            new Kind("approvals", "api/approval", "api/approval/mdevice", true),
            new Kind("offer", "api/offer", "api/offer/mdevice", true),
            new Kind("cmdb_type", null, "api/cmdb/mdevice/type", false),
            new Kind("cmdb_maingroup", null, "api/cmdb/mdevice/maingroup", false)
        };

        readonly DeskStore store;
        readonly Func<string> socketAddress;

        public DeskApi(DeskStore store, Func<string> socketAddress)
        {
            this.store = store;
            this.socketAddress = socketAddress;
        }

        static DeskAnswer Data(JToken data) => DeskAnswer.Data(data.ToString(Newtonsoft.Json.Formatting.None));

        static DeskAnswer Error(string message, int status) => DeskAnswer.Data("null", message, status);

        public DeskAnswer Answer(DeskCall call)
        {
            try
            {
                var path = call.Path.TrimEnd('/');
                if (call.Method == "HEAD")
                {
                    return new DeskAnswer();
                }
                if (path == "mdevice.php" && call.QueryValue("command") == "getdeviceversion")
                {
                    return DeskAnswer.Json((string)store.Value("version"));
                }
                switch (path)
                {
                    case "api/auth/connectors":
                        return Data(store.Value("connectors"));
                    case "api/auth/login":
                        return Login(call);
                    case "api/auth/login/tfa":
                        return SecondFactor(call);
                    case "api/auth/token/refresh":
                        var renewed = store.Renew((string)JObject.Parse(call.Body)["refreshToken"]);
                        return renewed == null ? Error("The sign-in has ended.", 401) : Data(Tokens(renewed));
                }
                var token = Token(call);
                var user = store.UserOf(token);
                if (user == null)
                {
                    return Error("Unauthorized", 401);
                }
                return Signed(call, path, user.Value, token) ?? Error("No such call: " + call.Method + " " + path, 404);
            }
            catch (Exception e)
            {
                return Error(e.Message, 400);
            }
        }

        static string Token(DeskCall call)
        {
            var header = call.Headers.TryGetValue("authorization", out var h) ? h : "";
            var apitoken = header.Split(',').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("apitoken "));
            return apitoken?.Substring("apitoken ".Length) ?? Cookie(call, "cdeskportal");
        }

        static string Cookie(DeskCall call, string name)
        {
            var cookies = call.Headers.TryGetValue("Cookie", out var c) ? c : "";
            return cookies.Split(';').Select(p => p.Trim()).Where(p => p.StartsWith(name + "=")).Select(p => p.Substring(name.Length + 1)).FirstOrDefault();
        }

        static JObject Tokens(DeskStore.Session session) => new JObject
        {
            ["accessToken"] = session.Token,
            ["refreshToken"] = session.RefreshToken,
            ["token"] = session.Token,
            ["user_id"] = session.UserId
        };

        DeskAnswer Login(DeskCall call)
        {
            var body = JObject.Parse(call.Body);
            var account = store.Account((string)body["login"], (string)body["password"]);
            if (account == null)
            {
                return Error("Wrong user name or password.", 401);
            }
            if (!string.IsNullOrEmpty((string)account["tfaCode"]))
            {
                // The code is asked for on a page of its own, which the cookie leads back to this sign-in.
                var key = store.AwaitSecondFactor((int)account["id"]);
                return new DeskAnswer { Status = 302, Headers = { ["Location"] = "/api/auth/login/tfa", ["Set-Cookie"] = "tfa=" + key + "; Path=/" } };
            }
            return Data(Tokens(store.OpenSession((int)account["id"])));
        }

        DeskAnswer SecondFactor(DeskCall call)
        {
            var session = store.CompleteSecondFactor(Cookie(call, "tfa"), (string)JObject.Parse(call.Body)["code"]);
            return session == null ? Error("Wrong code.", 403) : Data(Tokens(session));
        }

        DeskAnswer Signed(DeskCall call, string path, int user, string token)
        {
            var body = string.IsNullOrWhiteSpace(call.Body) || call.Files.Count > 0 ? null : JToken.Parse(call.Body);
            switch (call.Method + " " + path)
            {
                case "GET api/auth/token/check":
                    return Data(true);
                case "POST api/auth/logout":
                    store.CloseSession(token);
                    return Data(true);
                case "GET api/user/setting/mdevice":
                    var settings = (JObject)store.Value("settings");
                    settings["user"] = store.Get("usr", user);
                    settings["version"] = store.Value("version");
                    settings["websocketServer"] = socketAddress();
                    return Data(settings);
                case "GET api/user/enum":
                    return Data(store.Value("enums"));
                case "GET api/acl/tree":
                    return Data(store.Value("acl"));
                case "GET api/user/mdevice/settings":
                    return Data(store.UserSettings(user));
                case "POST api/user/mdevice/settings":
                    store.SetUserSettings(user, body);
                    return Data(true);
                case "POST api/user/profile":
                    return Data(store.Update("usr", user, (JObject)body, user, token, "profile") != null);
                case "POST api/user/pin":
                case "POST api/user/mdevice/trimheaders":
                case "POST api/email/send":
                case "POST api/email/request":
                    return Data(true);
                case "POST api/request/notificationpreview":
                    return Data("");
                case "GET api/user/avatar":
                    return Data(new JArray());
                case "POST api/user/avatar":
                    var hash = store.PutFile(Convert.FromBase64String((string)body["base64String"]));
                    return Data(new JArray(new JObject { ["file_hash"] = hash, ["file_path"] = "api/filemanager/file/" + hash, ["custom"] = true }));
                case "POST api/user/avatar/selectavatar":
                    store.Update("usr", user, new JObject { ["avatar"] = body["file_hash"] }, user, token, "avatar");
                    return Data(body);
                case "POST api/filemanager/file":
                    var file = call.Files.First();
                    return Data(new JObject { ["filehash"] = store.PutFile(file.Value), ["filename"] = file.Key, ["filesize"] = file.Value.Length });
                case "POST api/wall/assignfolder":
                    return Data(store.Update("wall_u", (int)body["wuid"], new JObject { ["user_folder"] = body["folderId"] }, user, token, "folder") != null);
                case "POST api/request/testresult":
                    store.Note("req", (int?)body["request_id"] ?? (int?)body["id"] ?? 0, user, "test result");
                    return Data(new JObject());
                case "POST api/request/relation":
                    foreach (JObject relation in (JArray)body)
                    {
                        store.Create("req_to_req_rel", relation, user, token);
                    }
                    return Data("");
            }

            var m = Regex.Match(path, @"^api/mdevice/pg:(\d+)/pp:(\w+)$");
            if (m.Success && call.Method == "GET")
            {
                return Sync(call, int.Parse(m.Groups[1].Value), m.Groups[2].Value == "all" ? int.MaxValue : int.Parse(m.Groups[2].Value));
            }
            if (path.StartsWith("api/filemanager/file/") && call.Method == "GET")
            {
                var bytes = store.GetFile(path.Substring("api/filemanager/file/".Length));
                return bytes == null ? Error("No such file.", 404) : new DeskAnswer { Bytes = bytes };
            }
            m = Regex.Match(path, @"^api/approval/(step|part)/(\w+)/(\d+)$");
            if (m.Success && call.Method == "PUT")
            {
                return Data(true);
            }
            m = Regex.Match(path, @"^api/request/(\d+)/discussion$");
            if (m.Success && call.Method == "POST")
            {
                var post = (JObject)body;
                post["id_req"] = int.Parse(m.Groups[1].Value);
                store.Note("req", int.Parse(m.Groups[1].Value), user, "discussion");
                return Data(store.Create("disc", post, user, token));
            }

            foreach (var kind in Kinds.Where(k => k.GetPath != null && path.StartsWith(k.GetPath + "/") && call.Method == "GET"))
            {
                var ids = path.Substring(kind.GetPath.Length + 1).Split(',').Select(int.Parse).ToList();
                // The discussion of a request and the contacts of a company are fetched by their owner's id.
                var owner = call.QueryValue("fieldset") == "request" && kind.Key == "disc" ? "id_req"
                    : call.QueryValue("fieldset") == "company" && kind.Key == "cnt" ? "id_company" : null;
                if (owner != null)
                {
                    return Data(new JArray(store.Where(kind.Key, owner, ids[0])));
                }
                if (ids.Count > 1)
                {
                    return Data(new JArray(ids.Select(id => store.Get(kind.Key, id)).Where(r => r != null)));
                }
                var record = store.Get(kind.Key, ids[0]);
                return record == null ? Error("No such record.", 404) : Data(record);
            }
            foreach (var kind in Kinds.Where(k => k.SavePath != null))
            {
                var saveMatch = Regex.Match(path, "^" + Regex.Escape(kind.SavePath) + (kind.Key == "ci" ? "[a-z]*" : "") + "(/(.*))?$");
                if (saveMatch.Success)
                {
                    return Save(call, kind, saveMatch.Groups[2].Value, body, user, token);
                }
            }
            return null;
        }

        DeskAnswer Save(DeskCall call, Kind kind, string rest, JToken body, int user, string token)
        {
            var parts = rest.Split('/', 2);
            if (rest == "" && call.Method == "POST")
            {
                var created = store.Create(kind.Key, (JObject)body, user, token);
                return Data(kind.AnswersRecord ? created : created["id"]);
            }
            if (call.Method == "DELETE" && Regex.IsMatch(rest, @"^\d+(,\d+)*$"))
            {
                var deleted = rest.Split(',').Select(id => store.Delete(kind.Key, int.Parse(id), user, token)).ToList();
                return deleted.All(d => d) ? Data(true) : DeskAnswer.Data("false", "No such record.");
            }
            if (!int.TryParse(parts[0], out var recordId))
            {
                return null;
            }
            if (parts.Length == 1 && call.Method == "POST")
            {
                var updated = store.Update(kind.Key, recordId, (JObject)body, user, token);
                return updated == null ? Error("No such record.", 404) : Data(kind.AnswersRecord ? updated : recordId);
            }
            if (parts.Length == 2 && parts[1] == "history" && call.Method == "GET")
            {
                var history = store.History(kind.Key, recordId);
                return history == null ? Error("No such record.", 404) : Data(new JObject { ["history"] = history });
            }
            if (parts.Length == 2 && (call.Method == "POST" || call.Method == "PUT"))
            {
                // A call on the record: the values it carries are taken into the record, else it
                // is only kept in the record's history.
                var action = parts[1];
                if (body is JObject values && (int?)values["id"] == recordId)
                {
                    var applied = store.Update(kind.Key, recordId, values, user, token, action);
                    return applied == null ? Error("No such record.", 404) : Data(applied);
                }
                if (!store.Note(kind.Key, recordId, user, action))
                {
                    return Error("No such record.", 404);
                }
                return action == "accept" || action == "decline" ? Data(recordId) : Data(new JObject());
            }
            return null;
        }

        DeskAnswer Sync(DeskCall call, int page, int perPage)
        {
            var ts = call.QueryValue("ts");
            long? since = string.IsNullOrEmpty(ts) ? null : long.Parse(ts);
            if ((long)(page - 1) * perPage > int.MaxValue)
            {
                return Data(new JObject());
            }
            switch (call.QueryValue("fieldset"))
            {
                case "visible":
                    return Data(store.Ids(page, perPage, null, false));
                case "deleted":
                    return Data(store.Ids(page, perPage, since, true));
            }
            var kinds = (call.QueryValue("objects") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            var result = store.SyncPage(page, perPage, since, kinds);
            if (page == 1 && kinds.Length == 0)
            {
                result["version"] = store.Value("version");
                result["websocketServer"] = socketAddress();
            }
            return Data(result);
        }
    }
}
