using Prilatix;
using Cdesk.GRPC;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.gRPC
{
    /// <summary>
    /// The tray's link to the background service that syncs and holds the push-notification
    /// socket. IsConnected is true while the service's subscription stream is open; each change
    /// rebuilds the tray menu, which offers to start the service while it is down.
    /// </summary>
    public class GrpcDaemonClient : GrpcReconnectingClient
    {
        Cdesk.GRPC.Daemon.DaemonClient client;

        public GrpcDaemonClient()
            : base(GrpcUtils.DaemonPort, 1000, new ChannelOption("grpc.max_reconnect_backoff_ms", 5000))
        {
            client = new Cdesk.GRPC.Daemon.DaemonClient(channel);
        }

        protected override AsyncServerStreamingCall<Empty> Subscribe() => client.Subscribe(new Empty());

        protected override void OnConnectedChanged()
        {
            PrilatixTray.Static?.SetMenu();
        }

        /// <summary>
        /// Hands the current login to the service, which syncs for that user.
        /// </summary>
        public Task Login()
        {
            var data = LoginData();
            return Call(async () => await client.LoginAsync(data), new Empty());
        }

        /// <summary>
        /// The current login as the service and the window take it.
        /// </summary>
        internal static CredData LoginData()
        {
            var config = PrilatixApp.Config;
            return new CredData
            {
                Server = config?.Server ?? "",
                User = config?.Username ?? "",
                Pass = config?.Password ?? "",
                ConnId = config?.ConnectorId,
                RefreshToken = config?.RefreshToken ?? "",
                Token = Connection.Client?.AccessToken ?? "",
            };
        }

        public Task<bool> Logout()
        {
            return Call(async () => (await client.LogoutAsync(new Empty())).Result, false);
        }

        public Task StartSync()
        {
            return Call(async () => await client.StartSyncAsync(new Empty()), new Empty());
        }

        public Task FullSync(bool delUserSettings)
        {
            return Call(async () => await client.FullSyncAsync(new Cdesk.GRPC.Boolean { Result = delUserSettings }), new Empty());
        }

        public Task WebSocketLockConfirm(RawData data)
        {
            return Call(async () => await client.WebSocketLockConfirmAsync(data), new Empty());
        }

        public Task WebSocketTakeLock(RawData data)
        {
            return Call(async () => await client.WebSocketTakeLockAsync(data), new Empty());
        }

        public Task WebSocketTakeWithPerm(RawData data)
        {
            return Call(async () => await client.WebSocketTakeWithPermAsync(data), new Empty());
        }
    }
}
