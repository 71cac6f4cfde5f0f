// Stands in for the web server of EmbedIO (Unosquare.Labs.EmbedIO): serves the files of one
// folder over HTTP/1.1 GET and HEAD, on a loopback address only, from a TcpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Unosquare.Labs.EmbedIO.Constants;

namespace Unosquare.Labs.EmbedIO
{
    public class WebServer : IDisposable
    {
        readonly TcpListener listener;
        readonly string rootPath;
        readonly CancellationTokenSource cancel = new CancellationTokenSource();

        /// <summary>
        /// urlPrefix is like http://127.0.0.1:PORT/; its host must be a loopback address or
        /// localhost. rootPath is the folder whose files are served.
        /// </summary>
        public WebServer(string urlPrefix, string rootPath)
        {
            var uri = new Uri(urlPrefix);
            // This stub refuses any host that is not loopback, whereas EmbedIO listens on whatever
            // prefix it is given.
            if (!uri.IsLoopback)
                throw new ArgumentException("Only loopback addresses are served.", nameof(urlPrefix));

            IPAddress address = IPAddress.TryParse(uri.Host.Trim('[', ']'), out var parsed) ? parsed : IPAddress.Loopback;
            listener = new TcpListener(address, uri.Port);
            this.rootPath = Path.GetFullPath(rootPath);
            UrlPrefix = urlPrefix;
        }

        public string UrlPrefix { get; }

        /// <summary>
        /// Starts listening and accepts connections until Dispose.
        /// </summary>
        public Task RunAsync()
        {
            listener.Start();
            return Task.Run(async () =>
            {
                while (!cancel.IsCancellationRequested)
                {
                    TcpClient client;
                    try
                    {
                        client = await listener.AcceptTcpClientAsync(cancel.Token);
                    }
                    catch (OperationCanceledException) { break; }
                    catch (ObjectDisposedException) { break; }
                    catch (SocketException) { break; }

                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    string head = await ReadHead(stream);
                    if (head == null)
                        return;

                    string[] requestLine = head.Split("\r\n")[0].Split(' ');
                    if (requestLine.Length < 3)
                    {
                        await Respond(stream, 400, "Bad Request", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Bad Request"), true);
                        return;
                    }

                    string method = requestLine[0];
                    // Only GET and HEAD are served here; EmbedIO hands any method on to its
                    // registered modules.
                    if (method != "GET" && method != "HEAD")
                    {
                        await Respond(stream, 405, "Method Not Allowed", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Method Not Allowed"), true);
                        return;
                    }

                    string file = MapPath(requestLine[1]);
                    if (file == null || !File.Exists(file))
                    {
                        await Respond(stream, 404, "Not Found", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not Found"), method == "GET");
                        return;
                    }

                    await Respond(stream, 200, "OK", MimeTypes.FromFileName(file), await File.ReadAllBytesAsync(file), method == "GET");
                }
                catch (IOException) { }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Reads the request line and headers, up to the blank line; null when the client closes
        /// first or sends more than 64 KiB of headers.
        /// </summary>
        static async Task<string> ReadHead(NetworkStream stream)
        {
            var bytes = new List<byte>();
            var buffer = new byte[1];
            while (bytes.Count < 65536)
            {
                int read = await stream.ReadAsync(buffer, 0, 1);
                if (read == 0)
                    return null;
                bytes.Add(buffer[0]);
                int n = bytes.Count;
                if (n >= 4 && bytes[n - 4] == '\r' && bytes[n - 3] == '\n' && bytes[n - 2] == '\r' && bytes[n - 1] == '\n')
                    return Encoding.ASCII.GetString(bytes.ToArray());
            }
            return null;
        }

        /// <summary>
        /// The file under the root for a request target, or null when it would leave the root.
        /// A folder maps to its index.html.
        /// </summary>
        string MapPath(string target)
        {
            int query = target.IndexOfAny(new[] { '?', '#' });
            if (query >= 0)
                target = target.Substring(0, query);

            string relative = Uri.UnescapeDataString(target).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(Path.Combine(rootPath, relative));
            string root = rootPath.EndsWith(Path.DirectorySeparatorChar) ? rootPath : rootPath + Path.DirectorySeparatorChar;
            if (full != rootPath && !full.StartsWith(root, StringComparison.Ordinal))
                return null;
            if (Directory.Exists(full))
                full = Path.Combine(full, "index.html");
            return full;
        }

        static async Task Respond(NetworkStream stream, int status, string reason, string contentType, byte[] body, bool sendBody)
        {
            // Every response closes the connection, so each connection carries one request,
            // without the keep-alive that EmbedIO's server supports.
            string head = $"HTTP/1.1 {status} {reason}\r\n" +
                          $"Content-Type: {contentType}\r\n" +
                          $"Content-Length: {body.Length}\r\n" +
                          "Cache-Control: no-cache\r\n" +
                          "Connection: close\r\n\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            await stream.WriteAsync(headBytes, 0, headBytes.Length);
            if (sendBody)
                await stream.WriteAsync(body, 0, body.Length);
            await stream.FlushAsync();
        }

        public void Dispose()
        {
            cancel.Cancel();
            listener.Stop();
            listener.Dispose();
        }
    }
}
