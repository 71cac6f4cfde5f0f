/*
 * Runs the application's gRPC links inside one process. Each test binds a Grpc.Core server with
 * SSL credentials on a port from GrpcUtils, starts the matching client worker, and waits until it
 * acts. A finally block then cancels the worker and kills the server. The first test has the tray
 * log in to the service, which syncs; the second has the tray pass its stored sign-in to the
 * window; the third has a settings message make the service download settings and tell the tray.
 */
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
            // The ports are written and read back before any server binds to the port numbers
            // GrpcUtils reports.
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
                // The client runs on a worker, so the test polls until it reports a connection
                // before calling it.
                Assert.True(Env.WaitFor(() => tray.IsConnected));
                // As just after the service's start: the server has not answered an availability
                // check yet.
                PrilatixApp.Config = new DbConfig("127.0.0.1:1", "tester", "secret", null, "refresh-1");
                // Port 1 on the loopback address is expected to refuse, so the availability check
                // gives false.
                Assert.False(InternetAccess.CheckConnection().Result);
                Env.Reopen();
                Connection.Client.AccessToken = "t1";

                await tray.Login();

                // The records of the server's data file.
                Assert.True(Env.WaitFor(() => PrilatixRepository.GetItem<Request>(500) != null && PrilatixRepository.GetItem<Company>(40) != null));
                Assert.Equal("Pump 3 leaks", PrilatixRepository.GetItem<Request>(500).req_title);
                Assert.Equal("Acme Ltd", PrilatixRepository.GetItem<Company>(40).name);
                // The sync's page request must carry the access token set above, in the apitoken
                // form.
                Assert.Equal("apitoken t1", Env.Server.Calls.First(r => r.Path.StartsWith("api/mdevice/pg:1")).Headers["authorization"]);
                Assert.True(await tray.Logout());
                // Logout is expected to leave the logged flag false.
                Assert.False(Preferences.GetBoolean("prilatix", "logged"));
            }
            finally
            {
                // Runs even when an assertion fails, so the worker and the server are stopped in
                // every case.
                tray.CancelAsync();
                await server.KillAsync();
            }
        }

        [Fact]
        public async Task TrayHandsItsSignInToAWindowThatConnects()
        {
            Env.Start();
            // Signed in as the login form leaves it.
            Preferences.SetString("", "server", Env.Server.Host);
            Preferences.SetString("", "username", "tester");
            Preferences.SetString("", "password", Login.Encrypt("secret"));
            Preferences.SetString("", "refreshToken", Login.Encrypt2("refresh-1"));
            // Kept so that the wait below can tell, by reference, when the window's Login has
            // replaced the configuration.
            var trayConfig = PrilatixApp.Config;
            GrpcUtils.WritePorts();
            GrpcUtils.ReadPorts();

            // As the window (Cdesk3.exe open) serves it.
            var window = new GrpcFormServer();
            var server = new Server
            {
                Services = { Cdesk.GRPC.Form.BindService(window) },
                Ports = { new ServerPort("localhost", GrpcUtils.FormPort, GrpcCredentials.CreateSslServerCredentials()) }
            };
            server.Start();
            var tray = new GrpcFormClient();
            tray.RunWorkerAsync();
            try
            {
                // Both sides share this process's configuration: the window's Login replaces it.
                Assert.True(Env.WaitFor(() => PrilatixApp.Config != trayConfig));
                Assert.Equal(trayConfig.Server, PrilatixApp.Config.Server);
                Assert.Equal("tester", PrilatixApp.Config.Username);
                Assert.Equal("secret", PrilatixApp.Config.Password);
                // The password and refresh token are expected in plain form, though Preferences
                // holds them passed through Encrypt and Encrypt2.
                Assert.Equal("refresh-1", PrilatixApp.Config.RefreshToken);
            }
            finally
            {
                tray.CancelAsync();
                window.Close();
                await server.KillAsync();
            }
        }

        /// <summary>The tray's server, counting the settings changes it is told of.</summary>
        class CountingTray : GrpcTrayServer
        {
            public int SettingsChanged;

            /// <summary>
            /// Counts the call and then runs the base handler, so the tray's normal handling still
            /// happens.
            /// </summary>
            public override System.Threading.Tasks.Task<Google.Protobuf.WellKnownTypes.Empty> GlobalSettingsChanged(Google.Protobuf.WellKnownTypes.Empty request, ServerCallContext context)
            {
                SettingsChanged++;
                return base.GlobalSettingsChanged(request, context);
            }
        }

        [Fact]
        public async Task SettingsThatTheServiceDownloadsAgainReachTheTray()
        {
            // The user settings endpoint answers with adminId 9; every other path gets the body
            // null.
            Env.Start(r => r.Path == "api/user/setting/mdevice" ? HttpResp.Data("{\"adminId\":9}") : HttpResp.Data("null"));
            Env.SignIn();
            Preferences.SetBoolean("prilatix", "logged", true);
            GrpcUtils.WritePorts();
            GrpcUtils.ReadPorts();

            // As the tray serves it.
            var tray = new CountingTray();
            var server = new Server
            {
                Services = { Cdesk.GRPC.Tray.BindService(tray) },
                Ports = { new ServerPort("localhost", GrpcUtils.TrayPort, GrpcCredentials.CreateSslServerCredentials()) }
            };
            server.Start();
            var service = new GrpcDaemonServer();
            service.TrayClient.RunWorkerAsync();
            try
            {
                Assert.True(Env.WaitFor(() => service.TrayClient.IsConnected));

                // Feeds a settings sync message as if it came over the web socket, which is
                // expected to make the service download settings again and notify the tray.
                WebSocket.MessageReceived("{\"type\":\"mdeviceSync/settings\"}");

                Assert.True(Env.WaitFor(() => tray.SettingsChanged > 0));
                // The downloaded adminId lands in the GlobalAdminId setting as text.
                Assert.Equal("9", PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalAdminId).value);
            }
            finally
            {
                service.TrayClient.CancelAsync();
                await server.KillAsync();
            }
        }
    }
}
