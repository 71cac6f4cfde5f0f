// Part of the stand-in for the service-desk server (see Program.cs).
// The service-desk server's listener: HTTPS on 127.0.0.1 only, with a self-signed certificate
// made at start and trusted in the current user's store, the REST API (DeskApi over DeskStore)
// and the push socket (wss on the same port), which tells the other signed-in clients that a
// kind of record changed ("mdeviceSync/<key>").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace ServiceDeskServer
{
    public sealed class DeskServer : IDisposable
    {
        static readonly Lazy<X509Certificate2> Cert = new Lazy<X509Certificate2>(CreateTrustedCert);
        readonly List<(WebSocket socket, string token)> sockets = new List<(WebSocket, string)>();
        WebApplication app;

        public DeskStore Store { get; }
        public DeskApi Api { get; }
        public int Port { get; private set; }

        /// <summary>
        /// Asked first for every call; an answer it gives is sent instead of the API's, null lets
        /// the API answer.
        /// </summary>
        public Func<DeskCall, DeskAnswer> Front { get; set; }

        public DeskServer(string dataFile)
        {
            Store = new DeskStore(dataFile);
            Api = new DeskApi(Store, () => "wss://127.0.0.1:" + Port + "/ws");
            Store.Changed += Push;
        }

        /// <summary>Starts listening on the port (0: a free one, then read Port).</summary>
        public void Start(int port)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l =>
            {
                l.Protocols = HttpProtocols.Http1;
                l.UseHttps(Cert.Value);
            }));
            app = builder.Build();
            app.UseWebSockets();
            app.Run(Serve);
            app.StartAsync().GetAwaiter().GetResult();
            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            Port = new Uri(address).Port;
        }

        async Task Serve(HttpContext context)
        {
            if (context.WebSockets.IsWebSocketRequest)
            {
                await ServeSocket(await context.WebSockets.AcceptWebSocketAsync());
                return;
            }
            var call = await ReadCall(context);
            var answer = Front?.Invoke(call) ?? Api.Answer(call);
            context.Response.StatusCode = answer.Status;
            foreach (var h in answer.Headers)
            {
                context.Response.Headers[h.Key] = h.Value;
            }
            var body = answer.Bytes ?? Encoding.UTF8.GetBytes(answer.Body ?? "");
            context.Response.ContentType = answer.Bytes != null ? "application/octet-stream" : "application/json; charset=utf-8";
            context.Response.ContentLength = body.Length;
            if (call.Method != "HEAD")
            {
                await context.Response.Body.WriteAsync(body);
            }
        }

        static async Task<DeskCall> ReadCall(HttpContext context)
        {
            var target = Uri.UnescapeDataString(context.Features.Get<IHttpRequestFeature>().RawTarget.TrimStart('/'));
            var q = target.IndexOf('?');
            var call = new DeskCall
            {
                Method = context.Request.Method,
                Path = q < 0 ? target : target.Substring(0, q),
                Query = q < 0 ? "" : target.Substring(q + 1)
            };
            foreach (var h in context.Request.Headers)
            {
                call.Headers[h.Key] = h.Value.ToString();
            }
            context.Request.EnableBuffering();
            using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8, false, 4096, true))
            {
                call.Body = await reader.ReadToEndAsync();
            }
            context.Request.Body.Position = 0;
            if (context.Request.HasFormContentType)
            {
                var form = await context.Request.ReadFormAsync();
                foreach (var file in form.Files)
                {
                    using var ms = new MemoryStream();
                    await file.CopyToAsync(ms);
                    call.Files[file.FileName] = ms.ToArray();
                }
            }
            return call;
        }

        /// <summary>
        /// A client's push socket: it signs in with {"type":"authentication","data":{"token":…}}
        /// and then hears of the changes that the other clients make.
        /// </summary>
        async Task ServeSocket(WebSocket socket)
        {
            var buffer = new byte[65536];
            (WebSocket, string) entry = (socket, null);
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var text = new StringBuilder();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                        text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    }
                    while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    JObject message;
                    try
                    {
                        message = JObject.Parse(text.ToString());
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if ((string)message["type"] == "authentication")
                    {
                        var token = (string)message["data"]?["token"];
                        var authorized = Store.UserOf(token) != null;
                        lock (sockets)
                        {
                            sockets.Remove(entry);
                            entry = (socket, token);
                            if (authorized)
                            {
                                sockets.Add(entry);
                            }
                        }
                        Send(socket, new JObject { ["type"] = "authentication", ["authorized"] = authorized }.ToString());
                    }
                }
            }
            catch (Exception)
            {
                // A client that goes away ends only its own socket.
            }
            finally
            {
                lock (sockets)
                {
                    sockets.Remove(entry);
                }
            }
        }

        void Push(string key, string byToken)
        {
            List<WebSocket> others;
            lock (sockets)
            {
                others = sockets.Where(s => s.token != byToken && s.socket.State == WebSocketState.Open).Select(s => s.socket).ToList();
            }
            var message = new JObject { ["type"] = "mdeviceSync/" + key, ["all"] = false }.ToString();
            foreach (var socket in others)
            {
                Send(socket, message);
            }
        }

        static void Send(WebSocket socket, string text)
        {
            try
            {
                // One message at a time on a socket.
                lock (socket)
                {
                    socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A certificate for 127.0.0.1, trusted in the current user's root store so that the
        /// client, run by the same user, accepts it with its usual checks.
        /// </summary>
        static X509Certificate2 CreateTrustedCert()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(san.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(X509CertificateLoader.LoadCertificate(cert.Export(X509ContentType.Cert)));
            }
            return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
        }

        /// <summary>Returns when the process is asked to end (Ctrl+C, SIGTERM).</summary>
        public void WaitForShutdown()
        {
            app.WaitForShutdownAsync().GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            app?.StopAsync().GetAwaiter().GetResult();
        }
    }
}
