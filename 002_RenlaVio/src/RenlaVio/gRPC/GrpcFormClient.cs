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
    /// The tray's link to the main window process. The window may come and go, so the worker
    /// keeps reconnecting; IsConnected is true while the window's subscription stream is open.
    /// </summary>
    public class GrpcFormClient : GrpcReconnectingClient
    {
        Cdesk.GRPC.Form.FormClient client;

        /// <summary>
        /// The last sync state sent to the window, kept for the tray icon.
        /// </summary>
        public SyncInfo SyncInfoData { get; private set; }

        /// <summary>
        /// The last socket state sent to the window, kept for the tray icon.
        /// </summary>
        public WebSocketStatusData WebSocketStatusData { get; private set; }

        // The window is started on demand and the tray waits only a second for it, so the
        // channel retries at most every half second instead of backing off further.
        public GrpcFormClient()
            : base(GrpcUtils.FormPort, 250,
                new ChannelOption("grpc.initial_reconnect_backoff_ms", 250),
                new ChannelOption("grpc.max_reconnect_backoff_ms", 500))
        {
            client = new Cdesk.GRPC.Form.FormClient(channel);
        }

        protected override AsyncServerStreamingCall<Empty> Subscribe() => client.Subscribe(new Empty());

        /// <summary>
        /// A window that connects while the tray is signed in is handed that sign-in, which it
        /// needs to open anything; a fresh sign-in reaches a running window through LoginForm.
        /// </summary>
        protected override void OnConnectedChanged()
        {
            if (IsConnected && Prilatix.Login.LogIn())
                Login();
        }

        public Task Login()
        {
            var data = GrpcDaemonClient.LoginData();
            return Call(async () => await client.LoginAsync(data), new Empty());
        }

        /// <summary>
        /// True when the window closed all its windows, or when no window is running.
        /// </summary>
        public Task<bool> Logout()
        {
            return Call(async () => (await client.LogoutAsync(new Empty())).Result, true);
        }

        public Task Recreate()
        {
            return Call(async () => await client.RecreateAsync(new Empty()), new Empty());
        }

        public Task Open(MenuManager.Section section, int id, Dictionary<string, object> keyValues)
        {
            var data = new SectionData { Section = (int)section, Id = id };
            return Call(async () => await client.OpenAsync(data), new Empty());
        }

        public Task SetSyncInfo(SyncInfo data)
        {
            SyncInfoData = data;
            return Call(async () => await client.SetSyncInfoAsync(data), new Empty());
        }

        public Task WebSocketStateChanged(WebSocketStatusData data)
        {
            WebSocketStatusData = data;
            return Call(async () => await client.WebSocketStateAsync(data), new Empty());
        }

        public Task WebSocketMessage(RawData data)
        {
            return Call(async () => await client.WebSocketMessageAsync(data), new Empty());
        }

        public Task SyncStateChanged(StateReply data)
        {
            return Call(async () => await client.SyncStateChangedAsync(data), new Empty());
        }

        public Task GlobalSettingsChanged()
        {
            return Call(async () => await client.GlobalSettingsChangedAsync(new Empty()), new Empty());
        }

        public Task GlobalVisibilityChanged()
        {
            return Call(async () => await client.GlobalVisibilityChangedAsync(new Empty()), new Empty());
        }
    }
}
