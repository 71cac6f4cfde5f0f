/*
 * Client for the tray process's gRPC service, reached over SSL on the loopback address at
 * GrpcUtils.TrayPort. That port is read in the constructor, so it must already be loaded when the
 * object is created. A BackgroundWorker loop keeps the channel connected and holds a subscription
 * open, and IsConnected follows whether the channel reached Ready. Each forwarding method sends
 * one call only when the channel is Ready, and some also require a loaded PrilatixApp.Config.
 * Otherwise the call is skipped without error. A failed subscription quits the application and
 * kills the process.
 */
using Prilatix;
using Cdesk.GRPC;
using Eto.Forms;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.gRPC
{
    public class GrpcTrayClient : System.ComponentModel.BackgroundWorker
    {
        Cdesk.GRPC.Tray.TrayClient client;
        Channel channel;

        public bool IsConnected { get; private set; }

        public GrpcTrayClient()
        {
            var options = new List<ChannelOption>() { new ChannelOption("grpc.ssl_target_name_override", "client.desk.example") };
            channel = new Channel($"127.0.0.1:{GrpcUtils.TrayPort}", GrpcCredentials.CreateSslCredentials(), options);
            client = new Cdesk.GRPC.Tray.TrayClient(channel);
            WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// Returns false without calling when the channel is not Ready; otherwise returns the
        /// tray's reported result.
        /// </summary>
        public async Task<bool> FullSync()
        {
            if (channel.State == ChannelState.Ready)
                return (await client.FullSyncAsync(new Empty())).Result;

            return false;
        }

        public async Task Logout()
        {
            if (channel.State == ChannelState.Ready)
                await client.LogoutAsync(new Empty());
        }

        public async Task OpenLogs()
        {
            if (channel.State == ChannelState.Ready)
                await client.OpenLogsAsync(new Empty());
        }

        public async Task OpenMessages()
        {
            if (channel.State == ChannelState.Ready)
                await client.OpenMessagesAsync(new Empty());
        }

        public async Task OpenSettings()
        {
            if (channel.State == ChannelState.Ready)
                await client.OpenSettingsAsync(new Empty());
        }

        public async Task Reopen()
        {
            if (channel.State == ChannelState.Ready && PrilatixApp.Config != null)
                await client.ReopenAsync(new Empty());
        }

        public async Task StartSync()
        {
            if (channel.State == ChannelState.Ready)
                await client.StartSyncAsync(new Empty());
        }

        /// <summary>
        /// Reads the tray's stream until the tray ends it and logs each event to the console. A
        /// broken stream surfaces as an RpcException to OnDoWork.
        /// </summary>
        public async Task Subscribe()
        {
            using (var call = client.Subscribe(new Empty()))
            {
                await Task.Run(async () =>
                {

                    while (await call.ResponseStream.MoveNext())
                    {
                        Console.WriteLine("Event received: " + call.ResponseStream.Current);
                    }
                });
            }
        }

        public async Task WebSocketLockConfirm(RawData data)
        {
            if (channel.State == ChannelState.Ready && PrilatixApp.Config != null)
                await client.WebSocketLockConfirmAsync(data);
        }

        public async Task WebSocketTakeLock(RawData data)
        {
            if (channel.State == ChannelState.Ready && PrilatixApp.Config != null)
                await client.WebSocketTakeLockAsync(data);
        }

        public async Task WebSocketTakeWithPerm(RawData data)
        {
            if (channel.State == ChannelState.Ready && PrilatixApp.Config != null)
                await client.WebSocketTakeWithPermAsync(data);
        }
        /// <summary>
        /// Being async void, this returns to BackgroundWorker at its first await, and the loop then
        /// continues on its own until cancellation is requested.
        /// </summary>
        protected async override void OnDoWork(System.ComponentModel.DoWorkEventArgs e)
        {
            while (!CancellationPending)
            {
                if (channel.State != ChannelState.Ready)
                {
                    IsConnected = false;
                    try
                    {
                        // Starts connecting, then waits through state changes until Ready. A
                        // TaskCanceledException restarts the loop, which begins again with
                        // IsConnected false.
                        await channel.ConnectAsync();
                        while (channel.State != ChannelState.Ready)
                            await channel.WaitForStateChangedAsync(channel.State);
                    }
                    catch (TaskCanceledException)
                    {
                        continue;
                    }
                }
                // If Subscribe ends normally, the loop checks the channel again and opens a new
                // subscription.
                IsConnected = true;
                try
                {
                    await Subscribe();
                }
                catch (RpcException)
                {
                    // The window ends with the tray; the background service has no application
                    // to quit and watches IsConnected instead.
                    Application.Instance?.Invoke(() =>
                    {
                        Application.Instance.Quit();
                        Process.GetCurrentProcess().Kill();
                    });
                }
            }
        }

        public async Task SetSyncInfo(SyncInfo data)
        {
            if (channel.State == ChannelState.Ready)
                await client.SetSyncInfoAsync(data);
        }

        public async Task SyncStateChanged(StateReply data)
        {
            if (channel.State == ChannelState.Ready)
                await client.SyncStateChangedAsync(data);
        }

        public async Task WebSocketMessage(RawData data)
        {
            if (channel.State == ChannelState.Ready)
                await client.WebSocketMessageAsync(data);
        }

        public async Task WebSocketState(WebSocketStatusData data)
        {
            if (channel.State == ChannelState.Ready)
                await client.WebSocketStateAsync(data);
        }

        /// <summary>
        /// Unlike the other forwarders, this skips the channel-state check and swallows any
        /// failure.
        /// </summary>
        public async Task GlobalSettingsChanged(Empty msg)
        {
            try
            {
                await client.GlobalSettingsChangedAsync(msg);
            }
            catch { }
            
        }

        public async Task GlobalVisibilityChanged(Empty msg)
        {
            try
            {
                await client.GlobalVisibilityChangedAsync(msg);
            }
            catch { }
        }
    }
}
