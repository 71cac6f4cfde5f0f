/*
 * Manages the local ports of the gRPC link. One process picks three consecutive free loopback
 * ports for tray, form and daemon and writes them to grpc.ini under the application data folder.
 * Other processes call ReadPorts to load those values into the static properties before opening
 * channels. HoldSubscription supplies a keep-alive stream for servers that only need to signal
 * that they are running.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RenlaVio.gRPC
{
    public static class GrpcUtils
    {
        const string filename = "grpc.ini"; 
        public static int TrayPort { get; private set; }
        public static int FormPort { get; private set; }
        public static int DaemonPort { get; private set; }

        /// <summary>
        /// A port counts as free when connecting to it fails for any reason; a listener accepting
        /// the connection means it is taken.
        /// </summary>
        static private bool PortIsFree(int port)
        {
            using (var tcpClient = new TcpClient())
            {
                try
                {
                    tcpClient.Connect("127.0.0.1", port);
                    return false;
                }
                catch (Exception)
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// A subscription that only tells the caller this process is up: the first message goes
        /// out at once, and the stream then stays open until the caller goes away or this process
        /// ends.
        /// </summary>
        public static async Task HoldSubscription(IServerStreamWriter<Empty> responseStream, ServerCallContext context)
        {
            await responseStream.WriteAsync(new Empty());
            try
            {
                // The infinite delay ends only when the call's token is cancelled. That
                // cancellation is swallowed, so the method returns normally.
                await Task.Delay(Timeout.Infinite, context.CancellationToken);
            }
            catch (TaskCanceledException)
            {
            }
        }

        static Random _random = new Random();
        static public void WritePorts()
        {
            // Next excludes its upper bound, so start is at most 30949. Example: start 30100 tries
            // 30101, 30102 and 30103. If any is busy, the method recurses with a new random start
            // and drops the ports already chosen, with no limit on retries.
            int start = _random.Next(30050, 30950);
            int tray = 0;
            int form = 0;
            int daemon = 0;
            if (PortIsFree(++start))
                tray = start;
            else
            {
                WritePorts();
                return;
            }
            if (PortIsFree(++start))
                form = start;
            else
            {
                WritePorts();
                return;
            }
            if (PortIsFree(++start))
                daemon = start;
            else
            {
                WritePorts();
                return;
            }

            // Values are separated by CRLF with a trailing CRLF, so ReadPorts' split yields a
            // fourth, empty element that it ignores.
            File.WriteAllText(Path.Combine(PortsPath,filename), $"{tray}\r\n{form}\r\n{daemon}\r\n");
        }

        static public bool ReadPorts()
        {
            try
            {
                // A missing file, fewer than three entries or a non-numeric entry returns false.
                // Properties assigned before the failing entry keep their new values.
                var ports = File.ReadAllText(Path.Combine(PortsPath,filename)).Split("\r\n");
                TrayPort = Convert.ToInt32(ports[0]);
                FormPort = Convert.ToInt32(ports[1]);
                DaemonPort = Convert.ToInt32(ports[2]);

                return true;
            }
            catch
            {
                return false;
            }
        }
        static public string PortsPath
        {
            get
            {
                // Creates the folder on every read, so callers can write to the returned path
                // directly.
                string dir = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CDESK Desktop client"), "grpc");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}
