/*
 * Serves the form side of a local gRPC link: calls arriving from another process are turned into
 * work on the Eto UI thread of this process. Login stores the connection settings and token and
 * then rebuilds both forms, Recreate only rebuilds them, Open shows the main window and opens a
 * module, and Logout quits and reports whether any window is left. The status calls write into the
 * MainViewModel bound to Cdesk2 and into static WebSocket and CdeskSync state, and raise
 * NotificationManager events. Subscribe keeps a stream open until Close wakes it through the
 * shared close flag and evwStatus handle. Several handlers turn failures into RpcException with
 * StatusCode.Internal and the exception text.
 */
using Prilatix;
using Cdesk.GRPC;
using static Prilatix.MenuManager;
using RenlaVio.v2.Services;
using RenlaVio.v2.ViewModels;
using RenlaVio.v2.Views;
using Eto.Forms;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using static Cdesk.GRPC.Form;
using Boolean = Cdesk.GRPC.Boolean;

namespace RenlaVio.gRPC
{
    public class GrpcFormServer : FormBase
    {
        /// <summary>
        /// Cdesk and Cdesk2 are looked up through PrilatixInstance on every read, so they are null
        /// until that instance exists, which is why callers reach them with ?.
        /// </summary>
        public PrilatixForm Cdesk => PrilatixApplication.PrilatixInstance?.Form;
        public PrilatixForm2 Cdesk2 => PrilatixApplication.PrilatixInstance?.Main;
        /// <summary>
        /// Close sets this flag and Subscribe checks it after every wake. Nothing sets it back to
        /// false.
        /// </summary>
        private bool close;

        /// <summary>
        /// Logs in, then on the UI thread checks the internet connection and shows a new
        /// PrilatixForm2, without going through any of the gRPC handlers below.
        /// </summary>
        public void Debug()
        {
            Prilatix.Login.LogIn();
            Application.Instance.Invoke(async () =>
            {
                await InternetAccess.CheckConnection();
                var form = new PrilatixForm2();
                form.Show();
            });
        }

        /// <summary>
        /// Manual-reset handle that Close pulses. Subscribe waits on it with a blocking WaitOne, so
        /// a thread stays occupied for as long as the stream is open.
        /// </summary>
        EventWaitHandle evwStatus = new EventWaitHandle(false, EventResetMode.ManualReset);

        public GrpcFormServer()
        {

        }

        /// <summary>
        /// close is set before the pulse, so a Subscribe loop woken by Set already sees it and
        /// returns. The Reset straight after leaves the handle unsignalled for any later waiter.
        /// </summary>
        public void Close()
        {
            close = true;
            evwStatus.Set();
            evwStatus.Reset();
        }

        /// <summary>
        /// Open compares the configured MdeviceVersion against this threshold to decide whether a
        /// full synchronization prompt comes first.
        /// </summary>
        System.Version deviceVersionFrom = new System.Version(3, 1, 360);

        /// <summary>
        /// Writes one Empty at once so the caller learns this server is up, then one more after
        /// each pulse of evwStatus, until a pulse finds close set.
        /// </summary>
        public override async Task Subscribe(Empty request, IServerStreamWriter<Empty> serverStreamWriter, ServerCallContext context)
        {
            await serverStreamWriter.WriteAsync(new Empty());
            // WaitOne without a timeout only returns true, so the loop ends only through the close
            // check.
            while (evwStatus.WaitOne())
            {
                if (close) return;
                await serverStreamWriter.WriteAsync(new Empty());
            }
        }

        /// <summary>
        /// Builds a new DbConfig from the sent credentials and stores the access token before
        /// touching the UI. On the UI thread it then applies the saved language preference, runs
        /// Init on the first form and Recreate on the second.
        /// </summary>
        public override async Task<Empty> Login(CredData request, ServerCallContext context)
        {
            try
            {
                PrilatixApp.Config = new DbConfig(request.Server, request.User, request.Pass, request.ConnId, request.RefreshToken);
                Connection.Client.AccessToken = request.Token;

                Application.Instance?.Invoke(() =>
                {
                    Language.Set(Preferences.GetString("cdesk", "language"));
                    Cdesk?.Init();
                    Cdesk2?.Recreate();
                });

                // Wrapping the reply in Task.FromResult and awaiting it only hands back the value
                // from an async method.
                return await Task.FromResult(new Empty());
            }
            catch (Exception e)
            {
                throw new RpcException(new Status(StatusCode.Internal, e.ToString()));
            }
        }

        /// <summary>
        /// Rebuilds both forms on the UI thread. The reply is sent only after that, because Invoke
        /// waits for the action to finish.
        /// </summary>
        public override async Task<Empty> Recreate(Empty request, ServerCallContext context)
        {
            try
            {
                Application.Instance?.Invoke(() =>
                {
                    Cdesk?.Recreate();
                    Cdesk2?.Recreate();
                });

                return await Task.FromResult(new Empty());
            }
            catch (Exception e)
            {
                throw new RpcException(new Status(StatusCode.Internal, e.ToString()));
            }
        }

        /// <summary>
        /// The flag is captured by the UI action. Because Invoke blocks until that action is done,
        /// the flag is read only after AppQuit has run. The reply is true only when no window
        /// remains open.
        /// </summary>
        public override async Task<Boolean> Logout(Empty request, ServerCallContext context)
        {
            try
            {
                bool windowsTerminated = false;
                Application.Instance.Invoke(() =>
                {
                    PrilatixApplication.AppQuit(false, false);
                    windowsTerminated = !Application.Instance.Windows.Any();
                });

                if (windowsTerminated)
                    return await Task.FromResult(new Boolean { Result = true });
                else
                    return await Task.FromResult(new Boolean { Result = false });
            }
            catch (Exception e)
            {
                throw new RpcException(new Status(StatusCode.Internal, e.ToString()));
            }
        }

        /// <summary>
        /// The inner catch swallows anything thrown while showing the window or opening a module,
        /// so in those cases the caller still receives Empty.
        /// </summary>
        public override async Task<Empty> Open(SectionData request, ServerCallContext context)
        {
            try
            {
                try
                {
                    // Awaiting the returned task waits for the whole async lambda. If
                    // Application.Instance is null, the await throws a NullReferenceException,
                    // which the inner catch absorbs.
                    await Application.Instance?.Invoke(async () =>
                    {
                        // Example: with MdeviceVersion 3.1.400 and FullSyncVersion 3.1.380, both
                        // tests hold and the prompt appears. With FullSyncVersion also at 3.1.400,
                        // the second test fails and the window opens directly.
                        if (PrilatixApp.Config.MdeviceVersion >= deviceVersionFrom && PrilatixApp.Config.MdeviceVersion > PrilatixApp.Config.FullSyncVersion)
                        {
                            var affirmative = MessageBox.Show(
                                "Synchronization required after server upgrade. You can start it by clicking OK.",
                                Language.Translate("cdesk_sync"),
                                MessageBoxButtons.OKCancel,
                                MessageBoxType.Warning,
                                MessageBoxDefaultButton.OK);

                            // OK runs the tray's FullSync and ends this process when it reports
                            // success. Either way the window is not shown. Cancel also returns
                            // without showing it. Any other dialog result falls through to the
                            // normal opening below.
                            if (affirmative == DialogResult.Ok)
                            {
                                if (await PrilatixApplication.PrilatixInstance.TrayClient.FullSync())
                                {
                                    Process.GetCurrentProcess().Kill();
                                }
                                return;
                            }
                            else if (affirmative == DialogResult.Cancel)
                            {
                                return;
                            }
                        }                        
                        Cdesk2?.Show();
                        Cdesk2?.BringToFront();

                        // A positive Id opens that record inside the section. Otherwise the
                        // section's default module opens only when no tab is open, so tabs already
                        // open are left as they are.
                        if (request.Id > 0)
                        {
                            // The section number from the wire is cast straight to the Section
                            // enum.
                            var section = (Section)request.Section;

                            await new v2.Services.NavigationService().OpenModule(section, request.Id);
                        }
                        else
                        {                                                      
                            if (Cdesk2.TabCount == 0)
                            {
                                var section = (Section)request.Section;

                                await new v2.Services.NavigationService().OpenModule(section);
                            }
                        }
                        // Set only on paths that reach this point; the synchronization exits above
                        // leave it unchanged.
                        Cdesk2.IsOpened = true;
                    });
                }
                catch (Exception)
                {
                }


                return await Task.FromResult(new Empty());
            }
            catch (Exception e)
            {
                throw new RpcException(new Status(StatusCode.Internal, e.ToString()));
            }
        }

        /// <summary>
        /// Passes the raw payload to WebSocket.HandleFormMessage on the gRPC thread, not on the UI
        /// thread.
        /// </summary>
        public override async Task<Empty> WebSocketMessage(RawData request, ServerCallContext context)
        {
            try
            {
                WebSocket.HandleFormMessage(request.Data);
                return await Task.FromResult(new Empty());
            }
            catch (Exception e)
            {
                throw new RpcException(new Status(StatusCode.Internal, e.ToString()));
            }
        }

        /// <summary>
        /// The whole body sits in a catch-all, so every outcome, including a failed connectivity
        /// check, replies Empty.
        /// </summary>
        public override async Task<Empty> WebSocketState(WebSocketStatusData request, ServerCallContext context)
        {
            try
            {
                Application.Instance?.Invoke(() =>
                {
                    try
                    {
                        // If building the Exchange state throws, the state is set to null, and the
                        // status text below then shows the unknown-state message.
                        WebSocket.ExchangeState = new WebSocket.ExtSysResponse
                        {
                            content = new WebSocket.ExtSysResponse.Content
                            {
                                state = request.ExchangeConnected,
                                checkDate = request.ExchangeLastSync.ToDateTime(),
                            }
                        };
                    }
                    catch
                    {
                        WebSocket.ExchangeState = null;
                    }

                    try
                    {
                        WebSocket.DoasState = new WebSocket.ExtSysResponse
                        {
                            content = new WebSocket.ExtSysResponse.Content
                            {
                                state = request.DoasConnected,
                                checkDate = request.DoasLastSync.ToDateTime(),
                            }
                        };
                    }
                    catch
                    {
                        WebSocket.DoasState = null;
                    }

                    if (Cdesk2?.DataContext is MainViewModel mainViewModel)
                    {
                        mainViewModel.WebSocketState = request.Connected;
                        // The label shows "connected" or, when disconnected, the last error text
                        // sent by the caller.
                        mainViewModel.WebSocketStatus = $"Websocket: {(request.Connected ? "connected" : request.LastError)}";

                        string connectorStatus = "";

                        // For an enabled Exchange connector, a state line and a last-sync line are
                        // appended. For a disabled one, ExchangeConnected is forced to true so it
                        // cannot pull the combined state down.
                        if (PrilatixApp.Config != null &&
                            PrilatixApp.Config.GlobalSettings.extsys != null &&
                            PrilatixApp.Config.GlobalSettings.extsys.connectors != null &&
                            PrilatixApp.Config.GlobalSettings.extsys.connectors.exchange != null &&
                            PrilatixApp.Config.GlobalSettings.extsys.connectors.exchange.enabled)
                        {
                            if (WebSocket.ExchangeState != null && WebSocket.ExchangeState.content != null)
                            {
                                connectorStatus += $"\nExchange: {(WebSocket.ExchangeState.content.state ? "connected" : "disconnected")}\n";
                                connectorStatus += $"{Language.Translate("cdesk_setting_lastsync_lbl")}: {WebSocket.ExchangeState.content.checkDate.ToLocalTime().ToString()}";
                            }
                            else
                                connectorStatus += $"\nExchange: {Language.Translate("filter_error_unknown")}";
                        }
                        else
                            request.ExchangeConnected = true;

                        if (PrilatixApp.Config != null &&
                            PrilatixApp.Config.GlobalSettings.extsys != null &&
                            PrilatixApp.Config.GlobalSettings.extsys.connectors != null &&
                            PrilatixApp.Config.GlobalSettings.extsys.connectors.doas != null &&
                            PrilatixApp.Config.GlobalSettings.extsys.connectors.doas.enabled)
                        {
                            if (WebSocket.DoasState != null && WebSocket.DoasState.content != null)
                            {
                                connectorStatus += $"\nDOAS: {(WebSocket.DoasState.content.state ? "connected" : "disconnected")}\n";
                                connectorStatus += $"{Language.Translate("cdesk_setting_lastsync_lbl")}: {WebSocket.DoasState.content.checkDate.ToLocalTime().ToString()}";
                            }
                            else
                                connectorStatus += $"\nDOAS: {Language.Translate("filter_error_unknown")}";
                        }
                        else
                            request.DoasConnected = true;

                        // Example: both connectors enabled, Exchange connected and DOAS not, gives
                        // null (mixed). Both disabled gives true and true, so true. Both enabled
                        // and both disconnected gives false.
                        if (request.ExchangeConnected != request.DoasConnected)
                            mainViewModel.ConnectorsState = null;
                        else
                            mainViewModel.ConnectorsState = request.ExchangeConnected && request.DoasConnected;
                        // Trim removes the newline that starts the first entry and the one that
                        // ends the last.
                        mainViewModel.ConnectorsStatus = $"{connectorStatus.Trim('\n')}";
                    }

                    WebSocket.LastError = request.LastError;
                });
                // Runs after the UI block has returned. When the view model's connection flag
                // disagrees with the socket state, connectivity is checked again and pushed to the
                // main form.
                if (Cdesk2?.DataContext is MainViewModel mainViewModel1)
                {
                    if (mainViewModel1.IsConnected != mainViewModel1.WebSocketState)
                        Cdesk2?.SetConnected(await InternetAccess.CheckConnection());
                }
            }
            catch
            {

            }

            return await Task.FromResult(new Empty());
        }

        /// <summary>
        /// The three checks select the state. Info and Error both empty means synced with no text.
        /// Info alone means synced showing Info. Any Error means not synced showing Error, whatever
        /// Info holds.
        /// </summary>
        public override async Task<Empty> SetSyncInfo(SyncInfo request, ServerCallContext context)
        {

            try
            {
                if (Cdesk2?.DataContext is MainViewModel mainViewModel)
                {
                    Application.Instance?.Invoke(() =>
                    {
                        if (string.IsNullOrEmpty(request.Info) && string.IsNullOrEmpty(request.Error))
                        {
                            mainViewModel.SyncState = true;
                            mainViewModel.SyncStatus = "";
                        }

                        if (!string.IsNullOrEmpty(request.Info) && string.IsNullOrEmpty(request.Error))
                        {
                            mainViewModel.SyncState = true;
                            mainViewModel.SyncStatus = request.Info;
                        }

                        if (!string.IsNullOrEmpty(request.Error))
                        {
                            mainViewModel.SyncState = false;
                            mainViewModel.SyncStatus = request.Error;
                        }
                    });

                    // SyncState is read after the blocking Invoke, so it already holds the value
                    // just set. A mismatch with IsConnected triggers a new connectivity check.
                    if (mainViewModel.IsConnected != mainViewModel.SyncState)
                        Cdesk2?.SetConnected(await InternetAccess.CheckConnection());
                }

                // The static copies are updated even when there is no main form or view model.
                CdeskSync.SyncInfo = request.Info;
                CdeskSync.SyncError = request.Error;

                // The first form refreshes its sync display only when it exists and a
                // configuration has been loaded.
                var cdesk = PrilatixApplication.PrilatixInstance?.Form;
                if (cdesk != null && PrilatixApp.Config != null)
                {
                    Application.Instance?.Invoke(() =>
                    {
                        cdesk.SetSyncInfo();
                    });
                }

            }
            catch (Exception e)
            {
                throw new RpcException(new Status(StatusCode.Internal, e.ToString()));
            }

            return await Task.FromResult(new Empty());
        }

        /// <summary>
        /// Connectivity is rechecked first when disconnected, so IsSyncing is computed from the
        /// updated flag. IsSyncing is true only when connected and the state is Syncing.
        /// </summary>
        public override async Task<Empty> SyncStateChanged(StateReply request, ServerCallContext context)
        {
            if (Cdesk2?.DataContext is MainViewModel mainViewModel)
            {
                if (!mainViewModel.IsConnected)
                    Cdesk2?.SetConnected(await InternetAccess.CheckConnection());

                Application.Instance.Invoke(() =>
                {
                    mainViewModel.IsSyncing = mainViewModel.IsConnected && request.State == StateReply.Types.State.Syncing;
                });
            }

            // Each listed state raises its own notification; any other state raises none. The
            // check-done and synchronized states pass request.Objects as the event argument.
            switch (request.State)
            {
                case StateReply.Types.State.Syncing:
                    NotificationManager.SyncStarted?.Invoke(this, new EventArgs());
                    break;
                case StateReply.Types.State.SyncTerminated:
                    NotificationManager.SyncAborted?.Invoke(this, new EventArgs());
                    break;
                case StateReply.Types.State.SyncFailed:
                    NotificationManager.SyncFailed?.Invoke(this, new EventArgs());
                    break;
                case StateReply.Types.State.SyncCheckDone:
                    NotificationManager.SyncCheckCompleted?.Invoke(this, request.Objects);
                    break;
                case StateReply.Types.State.Synchronized:
                    NotificationManager.SyncCompleted?.Invoke(this, request.Objects);
                    break;
            }

            return await Task.FromResult(new Empty());
        }

        /// <summary>
        /// Clears the cached parts of the configuration but keeps the Config object itself. Nothing
        /// is reloaded here, and nothing happens when no configuration exists.
        /// </summary>
        public override Task<Empty> GlobalSettingsChanged(Empty request, ServerCallContext context)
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

            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// Forwards the change as the GlobalVisibilityChanged notification with empty event
        /// arguments.
        /// </summary>
        public override Task<Empty> GlobalVisibilityChanged(Empty request, ServerCallContext context)
        {
            NotificationManager.GlobalVisibilityChanged?.Invoke(this, new EventArgs());

            return Task.FromResult(new Empty());
        }
    }
}
