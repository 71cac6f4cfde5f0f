// Part of the stand-in for the service-desk server (see Program.cs).
// The service-desk server's data, held in memory: loaded from the data file (users and their
// passwords, server settings, enums, ACL tree, connectors, the records of each kind that the
// sync brings) and changed by the calls. Every record keeps the time of its last change, which
// the sync compares with the client's time token, and its history.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace ServiceDeskServer
{
    public class DeskStore
    {
        public class Record
        {
            public JObject Data;
            public long Time;
            public bool Deleted;
            public JArray History = new JArray();
        }

        public class Session
        {
            public string Token;
            public string RefreshToken;
            public int UserId;
            public DateTime Expires;
        }

        readonly string file;
        readonly object gate = new object();
        JObject data;
        Dictionary<string, SortedDictionary<int, Record>> records;
        List<Session> sessions;
        Dictionary<string, int> secondFactor;
        Dictionary<int, JToken> userSettings;
        Dictionary<string, byte[]> files;

        /// <summary>A record of the kind (sync key) changed through the session of the token.</summary>
        public event Action<string, string> Changed;

        public DeskStore(string file)
        {
            this.file = file;
            Load();
        }

        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>Reads the data file again, dropping every change and session.</summary>
        public void Load()
        {
            lock (gate)
            {
                data = JObject.Parse(File.ReadAllText(file));
                records = new Dictionary<string, SortedDictionary<int, Record>>();
                var now = Now;
                foreach (var kind in (JObject)data["records"])
                {
                    var list = Kind(kind.Key);
                    foreach (JObject item in (JArray)kind.Value)
                    {
                        list[(int)item["id"]] = new Record { Data = item, Time = now };
                    }
                }
                sessions = new List<Session>();
                secondFactor = new Dictionary<string, int>();
                userSettings = new Dictionary<int, JToken>();
                files = new Dictionary<string, byte[]>();
            }
        }

        SortedDictionary<int, Record> Kind(string key)
        {
            if (!records.TryGetValue(key, out var list))
            {
                records[key] = list = new SortedDictionary<int, Record>();
            }
            return list;
        }

        /// <summary>A top-level value of the data file (settings, enums, acl, connectors, version).</summary>
        public JToken Value(string name)
        {
            lock (gate)
            {
                return data[name]?.DeepClone();
            }
        }

        // Sign-in

        /// <summary>The account with this login and password, or null.</summary>
        public JObject Account(string login, string password)
        {
            lock (gate)
            {
                return (JObject)data["users"].FirstOrDefault(u => (string)u["login"] == login && (string)u["password"] == password)?.DeepClone();
            }
        }

        public Session OpenSession(int userId, string token = null, string refreshToken = null)
        {
            var session = new Session
            {
                Token = token ?? NewToken(),
                RefreshToken = refreshToken ?? NewToken(),
                UserId = userId,
                Expires = DateTime.UtcNow.AddMinutes((int?)Value("tokenMinutes") ?? 60)
            };
            lock (gate)
            {
                sessions.Add(session);
            }
            return session;
        }

        static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        /// <summary>The user of a token that is known and not expired, or null.</summary>
        public int? UserOf(string token)
        {
            lock (gate)
            {
                return sessions.FirstOrDefault(s => s.Token == token && s.Expires > DateTime.UtcNow)?.UserId;
            }
        }

        /// <summary>
        /// A new token for a known refresh token, or null. The refresh token lasts as long as the
        /// sign-in, since each process of the client renews with the one the sign-in stored, and
        /// the tokens renewed before last until they expire.
        /// </summary>
        public Session Renew(string refreshToken)
        {
            Session old;
            lock (gate)
            {
                old = sessions.FirstOrDefault(s => s.RefreshToken == refreshToken);
                if (old == null)
                {
                    return null;
                }
            }
            return OpenSession(old.UserId, null, refreshToken);
        }

        /// <summary>Ends the sign-in of the token: every token renewed with its refresh token.</summary>
        public void CloseSession(string token)
        {
            lock (gate)
            {
                var refreshToken = sessions.FirstOrDefault(s => s.Token == token)?.RefreshToken;
                sessions.RemoveAll(s => s.Token == token || s.RefreshToken == refreshToken);
            }
        }

        /// <summary>A sign-in waiting for its second factor; the key goes to the client as a cookie.</summary>
        public string AwaitSecondFactor(int userId)
        {
            var key = NewToken();
            lock (gate)
            {
                secondFactor[key] = userId;
            }
            return key;
        }

        /// <summary>The session of a waiting sign-in whose code is right, or null.</summary>
        public Session CompleteSecondFactor(string key, string code)
        {
            int userId;
            lock (gate)
            {
                if (key == null || !secondFactor.TryGetValue(key, out userId)
                    || (string)data["users"].FirstOrDefault(u => (int)u["id"] == userId)?["tfaCode"] != code)
                {
                    return null;
                }
                secondFactor.Remove(key);
            }
            return OpenSession(userId);
        }

        // Records

        /// <summary>The record, or null when there is none or it was deleted.</summary>
        public JObject Get(string key, int id)
        {
            lock (gate)
            {
                return records.TryGetValue(key, out var list) && list.TryGetValue(id, out var r) && !r.Deleted ? (JObject)r.Data.DeepClone() : null;
            }
        }

        /// <summary>The records whose field holds the value.</summary>
        public List<JObject> Where(string key, string field, int value)
        {
            lock (gate)
            {
                return records.TryGetValue(key, out var list)
                    ? list.Values.Where(r => !r.Deleted && (int?)r.Data[field] == value).Select(r => (JObject)r.Data.DeepClone()).ToList()
                    : new List<JObject>();
            }
        }

        public JObject Create(string key, JObject body, int userId, string token)
        {
            JObject saved;
            lock (gate)
            {
                var list = Kind(key);
                var id = list.Count == 0 ? 1 : list.Keys.Max() + 1;
                body["id"] = id;
                body["updated_at"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                var record = new Record { Data = body, Time = Now };
                list[id] = record;
                Note(record, userId, 1, "created");
                saved = (JObject)body.DeepClone();
            }
            Changed?.Invoke(key, token);
            return saved;
        }

        /// <summary>Takes the values the body carries into the record; null when there is none.</summary>
        public JObject Update(string key, int id, JObject body, int userId, string token, string operation = "updated")
        {
            JObject saved;
            lock (gate)
            {
                if (!records.TryGetValue(key, out var list) || !list.TryGetValue(id, out var record) || record.Deleted)
                {
                    return null;
                }
                body["id"] = id;
                body["updated_at"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                record.Data.Merge(body, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Merge });
                record.Time = Now;
                Note(record, userId, 2, operation);
                saved = (JObject)record.Data.DeepClone();
            }
            Changed?.Invoke(key, token);
            return saved;
        }

        public bool Delete(string key, int id, int userId, string token)
        {
            lock (gate)
            {
                if (!records.TryGetValue(key, out var list) || !list.TryGetValue(id, out var record) || record.Deleted)
                {
                    return false;
                }
                record.Deleted = true;
                record.Time = Now;
                Note(record, userId, 3, "deleted");
            }
            Changed?.Invoke(key, token);
            return true;
        }

        /// <summary>Keeps a call made on the record in its history; false when there is no record.</summary>
        public bool Note(string key, int id, int userId, string operation)
        {
            lock (gate)
            {
                if (!records.TryGetValue(key, out var list) || !list.TryGetValue(id, out var record))
                {
                    return false;
                }
                Note(record, userId, 4, operation);
                return true;
            }
        }

        static void Note(Record record, int userId, int code, string operation)
        {
            record.History.Add(new JObject
            {
                ["created"] = new JObject { ["at"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"), ["by"] = userId },
                ["operation"] = new JObject { ["code"] = code, ["name"] = operation },
                ["detail"] = operation
            });
        }

        public JArray History(string key, int id)
        {
            lock (gate)
            {
                return records.TryGetValue(key, out var list) && list.TryGetValue(id, out var r) ? (JArray)r.History.DeepClone() : null;
            }
        }

        /// <summary>
        /// One page of the sync: under each kind asked for (every kind when none is), the records
        /// changed since the time (all without one), by id.
        /// </summary>
        public JObject SyncPage(int page, int perPage, long? since, string[] kinds)
        {
            var result = new JObject();
            lock (gate)
            {
                foreach (var kind in records.Where(k => kinds.Length == 0 || kinds.Contains(k.Key)))
                {
                    var changed = kind.Value.Values.Where(r => !r.Deleted && (since == null || r.Time >= since))
                        .Skip((page - 1) * perPage).Take(perPage).Select(r => r.Data.DeepClone()).ToList();
                    if (changed.Count > 0)
                    {
                        result[kind.Key] = new JArray(changed);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The ids of the records that can be seen, or of those deleted since the time, under
        /// each kind, with the rights on them.
        /// </summary>
        public JObject Ids(int page, int perPage, long? since, bool deleted)
        {
            var result = new JObject();
            lock (gate)
            {
                foreach (var kind in records)
                {
                    var ids = kind.Value.Values.Where(r => deleted ? r.Deleted && (since == null || r.Time >= since) : !r.Deleted)
                        .Skip((page - 1) * perPage).Take(perPage)
                        .Select(r => new JObject { ["id"] = r.Data["id"], ["rights"] = deleted ? 0 : (int?)r.Data["rights"] ?? 85 }).ToList();
                    if (ids.Count > 0)
                    {
                        result[kind.Key] = new JArray(ids);
                    }
                }
            }
            return result;
        }

        // The user's own settings and the stored files.

        public JToken UserSettings(int userId)
        {
            lock (gate)
            {
                return userSettings.TryGetValue(userId, out var s) ? s.DeepClone() : JValue.CreateNull();
            }
        }

        public void SetUserSettings(int userId, JToken settings)
        {
            lock (gate)
            {
                userSettings[userId] = settings;
            }
        }

        public string PutFile(byte[] bytes)
        {
            var hash = Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant();
            lock (gate)
            {
                files[hash] = bytes;
            }
            return hash;
        }

        public byte[] GetFile(string hash)
        {
            lock (gate)
            {
                return files.TryGetValue(hash, out var bytes) ? bytes : null;
            }
        }
    }
}
