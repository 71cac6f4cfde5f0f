using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ServiceDeskServer;

namespace RenlaVio.Tests
{
    public class HttpReq
    {
        public string Method;
        public string Path;
        public string Query;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body;
    }

    public class HttpResp
    {
        public int Status = 200;
        public string Body = "";
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        public static HttpResp Json(string body, int status = 200) => new HttpResp { Body = body, Status = status };
        /// <summary>The server's envelope: {"data": data, "msg": {...}}.</summary>
        public static HttpResp Data(string dataJson, string errors = null) =>
            Json("{\"data\":" + dataJson + ",\"msg\":{\"success\":[],\"warning\":[],\"error\":[" +
                 (errors == null ? "" : "{\"code\":1,\"message\":\"" + errors + "\"}") + "]}}");
    }

    /// <summary>
    /// The service-desk server (stubs/ServiceDeskServer) for the tests, started in this process
    /// on a free port of 127.0.0.1 over its data file. A test's Handler answers first; where it
    /// gives null, the server's store answers. Every request is kept in Requests.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        readonly DeskServer desk = new DeskServer(Path.Combine(AppContext.BaseDirectory, "data.json"));

        public ConcurrentQueue<HttpReq> Requests { get; } = new ConcurrentQueue<HttpReq>();
        public Func<HttpReq, HttpResp> Handler { get; set; }
        public string Host => "127.0.0.1:" + desk.Port;
        public DeskStore Store => desk.Store;

        public TestServer()
        {
            desk.Front = Front;
            desk.Start(0);
        }

        /// <summary>
        /// The requests other than the availability checks (HEAD) and the settings that the
        /// program sends on its own a moment after a setting changes.
        /// </summary>
        public List<HttpReq> Calls => Requests.Where(r => r.Method != "HEAD" && r.Path != "api/user/mdevice/settings").ToList();

        /// <summary>When the last request came in.</summary>
        public DateTime LastRequest { get; private set; } = DateTime.Now;

        /// <summary>
        /// The store as its data file has it, with the session of the signed-in user (7) that
        /// the tests' configuration carries: token "t1", refresh token "refresh-1".
        /// </summary>
        public void Reset(Func<HttpReq, HttpResp> handler = null)
        {
            Handler = handler;
            Requests.Clear();
            Store.Load();
            Store.OpenSession(Env.UserId, "t1", "refresh-1");
        }

        DeskAnswer Front(DeskCall call)
        {
            LastRequest = DateTime.Now;
            var req = new HttpReq { Method = call.Method, Path = call.Path, Query = call.Query, Headers = call.Headers, Body = call.Body };
            Requests.Enqueue(req);
            var resp = req.Method == "HEAD" ? null : Handler?.Invoke(req);
            return resp == null ? null : new DeskAnswer { Status = resp.Status, Body = resp.Body, Headers = resp.Headers };
        }

        public void Dispose()
        {
            desk.Dispose();
        }
    }
}
