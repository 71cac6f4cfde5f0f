using System;
using System.Net;
using System.Net.Sockets;
using RenlaVio;
using Unosquare.Labs.EmbedIO;

namespace Prilatix
{
    /// <summary>
    /// Serves the files of the application's html folder (the editor pages, templates and their
    /// styles) to the embedded browsers on a loopback port.
    /// </summary>
    public class FroalaWebServer : IDisposable
    {
        private readonly WebServer server;

        public int Port { get; }

        /// <summary>
        /// The base address, ending with a slash, that page names are appended to.
        /// </summary>
        public string Url { get; }

        public FroalaWebServer(string url, int port)
        {
            Url = url;
            Port = port;
            server = new WebServer(url, GetPath());
            server.RunAsync();
        }

        /// <summary>
        /// The folder whose files are served.
        /// </summary>
        public static string GetPath()
        {
            return PrilatixApplication.PrilatixInstance.FroalaPath;
        }

        public static string InitUrl(int port)
        {
            return $"http://127.0.0.1:{port}/";
        }

        /// <summary>
        /// A loopback port that is free at the moment of the call, chosen by the system.
        /// </summary>
        public static int FreeTcpPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }
}
