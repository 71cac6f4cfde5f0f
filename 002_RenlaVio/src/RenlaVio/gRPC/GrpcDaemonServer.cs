using Prilatix;
using Cdesk.GRPC;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using static Cdesk.GRPC.Daemon;

namespace RenlaVio.gRPC
{
    /// <summary>
    /// The background service's server. It holds the login that the tray hands over, runs the
    /// sync and the push-notification socket for it, and reports both to the tray, which shows
    /// them and hands them on to the window.
    /// </summary>
    public class GrpcDaemonServer : DaemonBase
    {
        const string LoginRequired = "Login required";

        /// <summary>
        /// The link to the tray; its worker is started by the service once this server is bound.
        /// </summary>
        public GrpcTrayClient TrayClient { get; } = new GrpcTrayClient();

        public GrpcDaemonServer()
        {
            CdeskSync.syncHandler += CdeskSync_SyncHandler;
            CdeskSync.serviceHandler += CdeskSync_ServiceHandler;
            WebSocket.OnMessageReceived += WebSocket_OnMessageReceived;
            WebSocket.StateChanged += WebSocket_StateChanged;
            // Settings that this service downloads again (on a changed hash in a response, or
            // when the socket asks for it) reach the tray, which hands them on to the window.
            NotificationManager.GlobalSettingsChanged += (sender, e) => Report(() => TrayClient.GlobalSettingsChanged(new Empty()));
            NotificationManager.GlobalVisibilityChanged += (sender, e) => Report(() => TrayClient.GlobalVisibilityChanged(new Empty()));

            // A login stored before this service started (the tray only hands one over when the
            // user signs in) is taken up again, so the service syncs after a restart too.
            if (SignIn())
                StartWork();
        }

        public override Task Subscribe(Empty request, IServerStreamWriter<Empty> responseStream, ServerCallContext context)
        {
            return GrpcUtils.HoldSubscription(responseStream, context);
        }

        /// <summary>
        /// Takes the login as the window's server does, with the access token the tray holds,
        /// and starts the sync and the socket for it.
        /// </summary>
        public override Task<Empty> Login(CredData request, ServerCallContext context)
        {
            try
            {
                // The client is built again for the server of the new login.
                Connection.Client = null;
                PrilatixApp.Config = new DbConfig(request.Server, request.User, request.Pass, request.ConnId, request.RefreshToken);
                Connection.Client.AccessToken = request.Token;
                Preferences.SetBoolean("prilatix", "logged", true);

                StartWork();
                return Task.FromResult(new Empty());
            }
            catch (Exception e)
            {
                throw new RpcException(new Status(StatusCode.Internal, e.ToString()));
            }
        }

        /// <summary>
        /// Closes the socket and ends the session; true once the service is logged out.
        /// </summary>
        public override Task<Cdesk.GRPC.Boolean> Logout(Empty request, ServerCallContext context)
        {
            WebSocket.Stop();
            Prilatix.Login.Logout();
            return Task.FromResult(new Cdesk.GRPC.Boolean { Result = true });
        }

        /// <summary>
        /// Starts a sync, unless one is running; its progress and result reach the tray through
        /// the sync events.
        /// </summary>
        public override Task<Empty> StartSync(Empty request, ServerCallContext context)
        {
            if (SignIn())
                CdeskSync.Start();
            else
                ReportLoginRequired();

            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// Stops the running sync and syncs everything again from the start; until that is done,
        /// the tray shows its first-sync screen. request.Result: the user's own settings (those
        /// that SettingsService keeps for the user) are deleted too.
        /// </summary>
        public override Task<Empty> FullSync(Cdesk.GRPC.Boolean request, ServerCallContext context)
        {
            if (!SignIn())
            {
                ReportLoginRequired();
                return Task.FromResult(new Empty());
            }

            try
            {
                CdeskSync.Stop();
                CdeskSync.Join();

                // Without a sync time the next sync downloads everything.
                PrilatixRepository.DeleteItem<DbSetting>((int)DbSetting.Id.GlobalSyncTime);

                if (request.Result)
                {
                    var settingsService = new SettingsService();
                    foreach (var setting in PrilatixRepository.GetItems<DbSetting>().Where(arg => !settingsService.IsIgnoredSettings(arg.id)))
                        PrilatixRepository.DeleteItem<DbSetting>(setting.id);
                    foreach (var keyValue in PrilatixRepository.GetItems<KeyValueDb>().Where(arg => !settingsService.IsIgnoredSettings(arg.key)))
                        PrilatixRepository.Execute("DELETE FROM KeyValueDb WHERE key = ?", keyValue.key);
                    PrilatixRepository.Execute("DELETE FROM TableFilter");
                }

                CdeskSync.Start();
                return Task.FromResult(new Empty());
            }
            catch (Exception e)
            {
                throw new RpcException(new Status(StatusCode.Internal, e.ToString()));
            }
        }

        public override Task<Empty> WebSocketLockConfirm(RawData request, ServerCallContext context)
        {
            Send("recordLockConfirmation", JsonConvert.DeserializeObject<WebSocket.WebSocketJson.LockConfirmation>(request.Data));
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> WebSocketTakeLock(RawData request, ServerCallContext context)
        {
            Send("takeRecordLock", JsonConvert.DeserializeObject<WebSocket.WebSocketJson.TakeRecordLock>(request.Data));
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> WebSocketTakeWithPerm(RawData request, ServerCallContext context)
        {
            Send("requestLockPermission", JsonConvert.DeserializeObject<WebSocket.WebSocketJson.TakeRecordLock>(request.Data));
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// Each message goes out under the type that the server answers with. WebSocket.Send
        /// shows a message box when the socket is down; this process has no window, so the
        /// caller gets the error instead.
        /// </summary>
        static void Send(string type, WebSocket.WebSocketJson.Base data)
        {
            if (!WebSocket.isConnected || !WebSocket.Send(WebSocket.APP_TYPE.APP, type, data))
                throw new RpcException(new Status(StatusCode.Unavailable, "Websocket is not connected."));
        }

        /// <summary>
        /// Restores the login that the tray stored, as the tray itself does; the sync and the
        /// socket run only while the user counts as logged in.
        /// </summary>
        static bool SignIn()
        {
            if (!Prilatix.Login.LogIn())
                return false;

            Preferences.SetBoolean("prilatix", "logged", true);
            return true;
        }

        static void StartWork()
        {
            CdeskSync.Start();
            WebSocket.Init();
        }

        void ReportLoginRequired()
        {
            Report(() => TrayClient.SetSyncInfo(new SyncInfo { Info = "", Error = LoginRequired }));
            Report(() => TrayClient.SyncStateChanged(new StateReply { State = StateReply.Types.State.SyncFailed }));
        }

        /// <summary>
        /// Reports are best effort: a tray that is down or goes away meanwhile misses them.
        /// </summary>
        static async void Report(Func<Task> report)
        {
            try
            {
                await report();
            }
            catch (RpcException)
            {
            }
        }

        static StateReply.Types.State State(CdeskSync.Events e)
        {
            switch (e)
            {
                case CdeskSync.Events.Started:
                    return StateReply.Types.State.Syncing;
                case CdeskSync.Events.Completed:
                    return StateReply.Types.State.Synchronized;
                case CdeskSync.Events.Failed:
                    return StateReply.Types.State.SyncFailed;
                case CdeskSync.Events.Canceled:
                    return StateReply.Types.State.SyncTerminated;
                case CdeskSync.Events.CheckCompleted:
                    return StateReply.Types.State.SyncCheckDone;
            }
            return StateReply.Types.State.Idle;
        }

        /// <summary>
        /// The sender names the synced tables of a partial sync. Once a sync has ended, its
        /// information and error texts follow; they are set only when the sync finishes, so
        /// Join waits for that.
        /// </summary>
        void CdeskSync_SyncHandler(object sender, CdeskSync.Events e)
        {
            Report(() => TrayClient.SyncStateChanged(new StateReply { State = State(e), Objects = sender as string ?? "" }));

            if (e == CdeskSync.Events.Completed || e == CdeskSync.Events.Failed)
            {
                Task.Run(() =>
                {
                    CdeskSync.Join();
                    Report(() => TrayClient.SetSyncInfo(new SyncInfo { Info = CdeskSync.SyncInfo ?? "", Error = CdeskSync.SyncError ?? "" }));
                });
            }
        }

        /// <summary>
        /// The progress of a running sync: its phase and the number of objects so far.
        /// </summary>
        void CdeskSync_ServiceHandler(object sender, string e)
        {
            Report(() => TrayClient.SetSyncInfo(new SyncInfo { Info = e ?? "", Error = "" }));
        }

        void WebSocket_OnMessageReceived(object sender, string e)
        {
            Report(() => TrayClient.WebSocketMessage(new RawData { Data = e ?? "" }));
        }

        void WebSocket_StateChanged(object sender, bool connected)
        {
            var data = new WebSocketStatusData
            {
                Connected = connected,
                LastError = WebSocket.LastError ?? "",
                ExchangeConnected = WebSocket.ExchangeState?.content?.state ?? false,
                DoasConnected = WebSocket.DoasState?.content?.state ?? false,
            };
            if (WebSocket.ExchangeState?.content != null)
                data.ExchangeLastSync = Timestamp.FromDateTime(WebSocket.ExchangeState.content.checkDate.ToUniversalTime());
            if (WebSocket.DoasState?.content != null)
                data.DoasLastSync = Timestamp.FromDateTime(WebSocket.DoasState.content.checkDate.ToUniversalTime());

            Report(() => TrayClient.WebSocketState(data));
        }
    }
}
