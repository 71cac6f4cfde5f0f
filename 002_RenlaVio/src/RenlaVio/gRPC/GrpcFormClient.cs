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
    public class GrpcFormClient : System.ComponentModel.BackgroundWorker
    {
        Cdesk.GRPC.Form.FormClient client;
        Channel channel;

        public bool IsConnected { get; private set; }

        /// <summary>
        /// The last sync state sent to the window, kept for the tray icon.
        /// </summary>
        public SyncInfo SyncInfoData { get; private set; }

        /// <summary>
        /// The last socket state sent to the window, kept for the tray icon.
        /// </summary>
        public WebSocketStatusData WebSocketStatusData { get; private set; }

        public GrpcFormClient()
        {
            // The window is started on demand and the tray waits only a second for it, so the
            // channel retries at most every half second instead of backing off further.
            var options = new List<ChannelOption>()
            {
                new ChannelOption("grpc.ssl_target_name_override", GrpcCredentials.HostName),
                new ChannelOption("grpc.initial_reconnect_backoff_ms", 250),
                new ChannelOption("grpc.max_reconnect_backoff_ms", 500),
            };
            channel = new Channel($"127.0.0.1:{GrpcUtils.FormPort}", GrpcCredentials.CreateSslCredentials(), options);
            client = new Cdesk.GRPC.Form.FormClient(channel);
            WorkerSupportsCancellation = true;
        }

        bool Ready => IsConnected && channel.State == ChannelState.Ready;

        /// <summary>
        /// Runs a call when the window is connected; a window that goes away during the call
        /// counts as not connected.
        /// </summary>
        async Task<T> Call<T>(Func<Task<T>> call, T fallback)
        {
            if (!Ready)
                return fallback;

            try
            {
                return await call();
            }
            catch (RpcException)
            {
                return fallback;
            }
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

        /// <summary>
        /// async void, as in GrpcTrayClient: the loop outlives the BackgroundWorker's own run.
        /// </summary>
        protected async override void OnDoWork(System.ComponentModel.DoWorkEventArgs e)
        {
            while (!CancellationPending)
            {
                IsConnected = false;
                try
                {
                    await channel.ConnectAsync();
                    while (channel.State != ChannelState.Ready)
                        await channel.WaitForStateChangedAsync(channel.State);
                }
                catch (TaskCanceledException)
                {
                    continue;
                }

                // Connected from the window's first message on until its stream ends, which
                // happens when the window closes or its process goes away.
                try
                {
                    using (var call = client.Subscribe(new Empty()))
                    {
                        while (await call.ResponseStream.MoveNext())
                        {
                            IsConnected = true;
                        }
                    }
                }
                catch (RpcException)
                {
                }
                IsConnected = false;

                // A window that failed at once is not retried in a tight loop.
                await Task.Delay(250);
            }
        }
    }
}
