// Part of the stand-in for the service-desk server (see Program.cs).
// A call to the service-desk server and its answer, as the server's REST API takes and gives
// them: the path without the leading slash, the query without the '?', the body as text.
using System;
using System.Collections.Generic;

namespace ServiceDeskServer
{
    public class DeskCall
    {
        public string Method;
        public string Path;
        public string Query;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body;
        /// <summary>The files of a multipart form, by file name.</summary>
        public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

        public string QueryValue(string name)
        {
            foreach (var part in (Query ?? "").Split('&'))
            {
                var i = part.IndexOf('=');
                if ((i < 0 ? part : part.Substring(0, i)) == name)
                {
                    return i < 0 ? "" : part.Substring(i + 1);
                }
            }
            return null;
        }
    }

    public class DeskAnswer
    {
        public int Status = 200;
        public string Body = "";
        /// <summary>A file's content; Body is left out when set.</summary>
        public byte[] Bytes;
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        public static DeskAnswer Json(string body, int status = 200) => new DeskAnswer { Body = body, Status = status };

        /// <summary>The server's envelope: {"data": data, "msg": {...}}.</summary>
        public static DeskAnswer Data(string dataJson, string error = null, int status = 200) =>
            Json("{\"data\":" + dataJson + ",\"msg\":{\"success\":[],\"warning\":[],\"error\":[" +
                 (error == null ? "" : "{\"code\":1,\"message\":" + Newtonsoft.Json.JsonConvert.ToString(error) + "}") + "]}}", status);
    }
}
