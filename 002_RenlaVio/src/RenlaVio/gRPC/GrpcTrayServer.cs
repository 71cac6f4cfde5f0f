using Prilatix;
using Cdesk.GRPC;
using Eto.Forms;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using System;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using static Cdesk.GRPC.Tray;

namespace RenlaVio.gRPC
{
    /// <summary>
    /// The tray's server. The main window asks it for tray actions and for what the background
    /// service does; the background service reports sync and socket events to it, which the tray
    /// shows and hands on to the window.
    /// </summary>
    public class GrpcTrayServer : TrayBase
    {
        static PrilatixTray CurrentTray => PrilatixTray.Static;

        /// <summary>
        /// Runs on the UI thread; a call that comes before the tray exists does nothing.
        /// </summary>
        static void OnTray(Action<PrilatixTray> action)
        {
            var tray = CurrentTray;
            if (tray != null)
                Application.Instance?.Invoke(() => action(tray));
        }

        public override Task Subscribe(Empty request, IServerStreamWriter<Empty> responseStream, ServerCallContext context)
        {
            return GrpcUtils.HoldSubscription(responseStream, context);
        }

        public override async Task<Cdesk.GRPC.Boolean> FullSync(Empty request, ServerCallContext context)
        {
            var tray = CurrentTray;
            if (tray == null || !tray.DaemonClient.IsConnected)
                return new Cdesk.GRPC.Boolean { Result = false };

            // The window is logged out first, as the tray's own full sync does; only then may it
            // end while the service syncs.
            if (!await tray.FormClient.Logout())
                return new Cdesk.GRPC.Boolean { Result = false };

            await tray.DaemonClient.FullSync(false);
            OnTray(t => t.SetMenu(false));

            return new Cdesk.GRPC.Boolean { Result = true };
        }

        public override Task<Empty> Logout(Empty request, ServerCallContext context)
        {
            OnTray(t => t.LogOff.Execute());
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> OpenLogs(Empty request, ServerCallContext context)
        {
            OnTray(t => t.OpenLogs());
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> OpenMessages(Empty request, ServerCallContext context)
        {
            OnTray(t => t.OpenMessages());
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> OpenSettings(Empty request, ServerCallContext context)
        {
            OnTray(t => t.OpenSettings());
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// The window ends itself after this call so that a changed language or font takes
        /// effect; the tray rebuilds its menu and opens the window again once the old one is gone.
        /// </summary>
        public override Task<Empty> Reopen(Empty request, ServerCallContext context)
        {
            var tray = CurrentTray;
            if (tray != null)
            {
                OnTray(t =>
                {
                    t.DisposeMenuItems();
                    t.SetMenu();
                });

                Task.Run(async () =>
                {
                    // Waits up to ten seconds for the old window to go away.
                    for (int i = 0; i < 40 && tray.FormClient.IsConnected; i++)
                        await Task.Delay(250);

                    Application.Instance?.Invoke(() => tray.OpenCdesk());
                });
            }
            return Task.FromResult(new Empty());
        }

        public override async Task<Empty> StartSync(Empty request, ServerCallContext context)
        {
            var tray = CurrentTray;
            if (tray?.DaemonClient != null)
                await tray.DaemonClient.StartSync();
            return new Empty();
        }

        public override async Task<Empty> WebSocketLockConfirm(RawData request, ServerCallContext context)
        {
            var tray = CurrentTray;
            if (tray?.DaemonClient != null)
                await tray.DaemonClient.WebSocketLockConfirm(request);
            return new Empty();
        }

        public override async Task<Empty> WebSocketTakeLock(RawData request, ServerCallContext context)
        {
            var tray = CurrentTray;
            if (tray?.DaemonClient != null)
                await tray.DaemonClient.WebSocketTakeLock(request);
            return new Empty();
        }

        public override async Task<Empty> WebSocketTakeWithPerm(RawData request, ServerCallContext context)
        {
            var tray = CurrentTray;
            if (tray?.DaemonClient != null)
                await tray.DaemonClient.WebSocketTakeWithPerm(request);
            return new Empty();
        }

        /// <summary>
        /// The tray drops its cached settings, as the window does, rebuilds its menu from the
        /// new ones and tells the window.
        /// </summary>
        public override async Task<Empty> GlobalSettingsChanged(Empty request, ServerCallContext context)
        {
            if (PrilatixApp.Config != null)
            {
                PrilatixApp.Config.Acl = null;
                PrilatixApp.Config.Connectors = null;
                PrilatixApp.Config.Enums = null;
                PrilatixApp.Config.GlobalSettings = null;
                PrilatixApp.Config.Logos = null;
                PrilatixApp.Config.UserFolders = null;
                PrilatixApp.Config.User = null;
            }

            var tray = CurrentTray;
            if (tray != null)
            {
                OnTray(t =>
                {
                    t.DisposeMenuItems();
                    t.SetMenu();
                });
                await tray.FormClient.GlobalSettingsChanged();
            }
            return new Empty();
        }

        public override async Task<Empty> GlobalVisibilityChanged(Empty request, ServerCallContext context)
        {
            NotificationManager.GlobalVisibilityChanged?.Invoke(this, new EventArgs());

            var tray = CurrentTray;
            if (tray != null)
                await tray.FormClient.GlobalVisibilityChanged();
            return new Empty();
        }

        public override async Task<Empty> WebSocketMessage(RawData request, ServerCallContext context)
        {
            var tray = CurrentTray;
            if (tray != null)
                await tray.FormClient.WebSocketMessage(request);
            return new Empty();
        }

        public override async Task<Empty> WebSocketState(WebSocketStatusData request, ServerCallContext context)
        {
            var tray = CurrentTray;
            if (tray != null)
            {
                await tray.FormClient.WebSocketStateChanged(request);
                OnTray(t => t.SetIcon());
            }
            return new Empty();
        }

        public override async Task<Empty> SetSyncInfo(SyncInfo request, ServerCallContext context)
        {
            var tray = CurrentTray;
            if (tray != null)
            {
                await tray.FormClient.SetSyncInfo(request);
                OnTray(t =>
                {
                    t.CdeskSyncDialog?.CdeskSync_ServiceHandler(request.Info, request.Error);
                    t.SetIcon();
                });
            }
            return new Empty();
        }

        /// <summary>
        /// Hands the state to the window. A finished sync announces new messages and ends the
        /// first-sync screen; a failed or stopped one ends a first sync that did not complete.
        /// </summary>
        public override async Task<Empty> SyncStateChanged(StateReply request, ServerCallContext context)
        {
            var tray = CurrentTray;
            if (tray == null)
                return new Empty();

            await tray.FormClient.SyncStateChanged(request);

            switch (request.State)
            {
                case StateReply.Types.State.Synchronized:
                    tray.FireNotifications();
                    tray.SetMenuAfterFirstSync();
                    break;
                case StateReply.Types.State.SyncFailed:
                case StateReply.Types.State.SyncTerminated:
                    tray.FirstSyncFailed();
                    break;
            }
            return new Empty();
        }
    }
}
