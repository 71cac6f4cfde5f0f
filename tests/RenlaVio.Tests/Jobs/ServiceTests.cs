using System.Linq;
using Grpc.Core;
using Prilatix;
using RenlaVio.gRPC;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Tests
{
    public class ServiceTests
    {
        [Fact]
        public async Task TrayHandsItsLoginToTheServiceWhichSyncsForIt()
        {
            Env.Start();
            Env.SignIn();
            Preferences.SetBoolean("prilatix", "logged", false);
            GrpcUtils.WritePorts();
            GrpcUtils.ReadPorts();

            // As CdeskService.exe serves it.
            var server = new Server
            {
                Services = { Cdesk.GRPC.Daemon.BindService(new GrpcDaemonServer()) },
                Ports = { new ServerPort("localhost", GrpcUtils.DaemonPort, GrpcCredentials.CreateSslServerCredentials()) }
            };
            server.Start();
            var tray = new GrpcDaemonClient();
            tray.RunWorkerAsync();
            try
            {
                Assert.True(Env.WaitFor(() => tray.IsConnected));
                Connection.Client.AccessToken = "t1";

                await tray.Login();

                // The records of the server's data file.
                Assert.True(Env.WaitFor(() => PrilatixRepository.GetItem<Request>(500) != null && PrilatixRepository.GetItem<Company>(40) != null));
                Assert.Equal("Pump 3 leaks", PrilatixRepository.GetItem<Request>(500).req_title);
                Assert.Equal("Acme Ltd", PrilatixRepository.GetItem<Company>(40).name);
                Assert.Equal("apitoken t1", Env.Server.Calls.First(r => r.Path.StartsWith("api/mdevice/pg:1")).Headers["authorization"]);
                Assert.True(await tray.Logout());
                Assert.False(Preferences.GetBoolean("prilatix", "logged"));
            }
            finally
            {
                tray.CancelAsync();
                await server.KillAsync();
            }
        }
    }
}
