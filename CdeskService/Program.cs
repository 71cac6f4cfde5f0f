// CDESK Service (CdeskService.exe), the background program that the tray starts from its own
// folder: a console host for RenlaVio.gRPC.GrpcDaemonServer, which syncs the signed-in user's data
// and holds the push-notification socket. It writes the loopback ports of the three processes
// (grpc.ini), serves the Daemon service on its own port and ends when the tray it reports to goes
// away.
using System.IO;
using System.Threading;
using Grpc.Core;
using Prilatix;
using RenlaVio;
using RenlaVio.gRPC;

namespace CdeskService
{
    static class Program
    {
        static void Main(string[] args)
        {
            // The tray starts the service each time it starts and each time it finds it down, so
            // a second start leaves the running one, and the ports it wrote, alone.
            using var single = new Mutex(true, "CdeskService", out bool first);
            if (!first)
                return;

            // This process syncs and uploads, and holds the socket that the tray leaves to it.
            CdeskSync.IsService = true;
            PrilatixTray.DebugMode = false;

            // A grpc.ini that an unclean end left behind is what the tray reads as soon as it has
            // started this service, so its ports are kept; fresh ones are drawn only without one.
            if (!GrpcUtils.ReadPorts())
                GrpcUtils.WritePorts();
            GrpcUtils.ReadPorts();

            var daemon = new GrpcDaemonServer();
            var server = new Server
            {
                Services = { Cdesk.GRPC.Daemon.BindService(daemon) },
                Ports = { new ServerPort("localhost", GrpcUtils.DaemonPort, GrpcCredentials.CreateSslServerCredentials()) }
            };
            server.Start();
            daemon.TrayClient.RunWorkerAsync();

            // Runs until the tray has come and gone again.
            bool traySeen = false;
            while (!traySeen || daemon.TrayClient.IsConnected)
            {
                traySeen |= daemon.TrayClient.IsConnected;
                Thread.Sleep(1000);
            }

            // The next tray then waits for the ports of the next service instead of reading these.
            File.Delete(Path.Combine(GrpcUtils.PortsPath, "grpc.ini"));
            server.KillAsync().Wait();
        }
    }
}
