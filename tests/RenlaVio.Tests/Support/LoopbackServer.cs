using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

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
    /// The service-desk server for the tests: HTTPS (the client always speaks https) on
    /// 127.0.0.1 with a certificate trusted in this run's own user store. One answer a
    /// connection; it stops when disposed or after ten minutes.
    /// </summary>
    public sealed class LoopbackServer : IDisposable
    {
        static readonly X509Certificate2 Cert = CreateTrustedCert();
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly CancellationTokenSource stop = new CancellationTokenSource(TimeSpan.FromMinutes(10));

        public ConcurrentQueue<HttpReq> Requests { get; } = new ConcurrentQueue<HttpReq>();
        public Func<HttpReq, HttpResp> Handler { get; set; }
        public string Host => "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

        public LoopbackServer()
        {
            listener.Start();
            stop.Token.Register(() => listener.Stop());
            System.Threading.Tasks.Task.Run(AcceptLoop);
        }

        /// <summary>
        /// The requests other than the availability checks (HEAD) and the settings that the
        /// program sends on its own a moment after a setting changes.
        /// </summary>
        public List<HttpReq> Calls => Requests.Where(r => r.Method != "HEAD" && r.Path != "api/user/mdevice/settings").ToList();

        /// <summary>When the last request came in.</summary>
        public DateTime LastRequest { get; private set; } = DateTime.Now;

        public void Reset(Func<HttpReq, HttpResp> handler = null)
        {
            Handler = handler;
            Requests.Clear();
        }

        async System.Threading.Tasks.Task AcceptLoop()
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(stop.Token);
                }
                catch
                {
                    return;
                }
                _ = System.Threading.Tasks.Task.Run(() => Serve(client));
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = 10000;
                    client.SendTimeout = 10000;
                    using var ssl = new SslStream(client.GetStream());
                    ssl.AuthenticateAsServer(Cert);
                    LastRequest = DateTime.Now;
                    var req = ReadRequest(ssl);
                    if (req == null)
                    {
                        return;
                    }
                    Requests.Enqueue(req);
                    var resp = req.Method == "HEAD" ? new HttpResp() : (Handler?.Invoke(req) ?? new HttpResp { Status = 404 });
                    var body = Encoding.UTF8.GetBytes(resp.Body ?? "");
                    var head = new StringBuilder();
                    head.Append("HTTP/1.1 " + resp.Status + " " + (HttpStatusCode)resp.Status + "\r\n");
                    head.Append("Content-Type: application/json; charset=utf-8\r\n");
                    head.Append("Content-Length: " + body.Length + "\r\n");
                    foreach (var h in resp.Headers)
                    {
                        head.Append(h.Key + ": " + h.Value + "\r\n");
                    }
                    head.Append("Connection: close\r\n\r\n");
                    ssl.Write(Encoding.ASCII.GetBytes(head.ToString()));
                    if (req.Method != "HEAD")
                    {
                        ssl.Write(body);
                    }
                    ssl.Flush();
                }
                catch (Exception)
                {
                    // A client that gives up (timeouts, aborted calls) ends only its own connection.
                }
            }
        }

        static HttpReq ReadRequest(Stream s)
        {
            var headBytes = new List<byte>();
            while (headBytes.Count < 65536)
            {
                int b = s.ReadByte();
                if (b < 0)
                {
                    return null;
                }
                headBytes.Add((byte)b);
                int n = headBytes.Count;
                if (n >= 4 && headBytes[n - 4] == '\r' && headBytes[n - 3] == '\n' && headBytes[n - 2] == '\r' && headBytes[n - 1] == '\n')
                {
                    break;
                }
            }
            var lines = Encoding.ASCII.GetString(headBytes.ToArray()).Split("\r\n");
            var first = lines[0].Split(' ');
            var target = Uri.UnescapeDataString(first[1].TrimStart('/'));
            var q = target.IndexOf('?');
            var req = new HttpReq
            {
                Method = first[0],
                Path = q < 0 ? target : target.Substring(0, q),
                Query = q < 0 ? "" : target.Substring(q + 1)
            };
            foreach (var line in lines.Skip(1).Where(l => l.Contains(':')))
            {
                var i = line.IndexOf(':');
                req.Headers[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            if (req.Headers.TryGetValue("Expect", out var expect) && expect.Contains("100-continue"))
            {
                s.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
            }
            var length = req.Headers.TryGetValue("Content-Length", out var len) ? int.Parse(len) : 0;
            var body = new byte[length];
            int read = 0;
            while (read < length)
            {
                int r = s.Read(body, read, length - read);
                if (r <= 0)
                {
                    break;
                }
                read += r;
            }
            req.Body = Encoding.UTF8.GetString(body, 0, read);
            return req;
        }

        static X509Certificate2 CreateTrustedCert()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(san.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            // HOME is this run's folder (TestHome), so the trust goes into a store of the run.
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(X509CertificateLoader.LoadCertificate(cert.Export(X509ContentType.Cert)));
            }
            return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
        }

        public void Dispose()
        {
            stop.Cancel();
        }
    }
}
