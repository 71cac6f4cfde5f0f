/*
 * Runs a tray icon that shows the state of a background service and a separate window process, and
 * rebuilds its context menu whenever login, connectivity, sync or notification state changes. Init
 * creates the menu, starts the daemon and form gRPC clients and subscribes to connectivity,
 * notification-click and push-change events. SetMenu is the central dispatcher: on the UI thread
 * it picks one of four menus (service down, login, offline, default). Menu entries are created
 * lazily and cached in fields, and DisposeMenuItems drops those caches so the next rebuild picks
 * up fresh text. Opening the main window goes through the form client, which starts a second
 * process if needed and relaunches the tray when that fails.
 */
using System;
using System.Timers;
using System.Net.Http;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;

using Eto.Forms;
using Eto.Drawing;
using Plugin.Connectivity;

using Prilatix;
using Cdesk.GRPC;
using RenlaVio.gRPC;
using Newtonsoft.Json;
using static Prilatix.Acl;
using static Prilatix.CdeskMenuItem;
using Timer = System.Timers.Timer;
using Form = Eto.Forms.Form;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio
{
    /// <summary>
    /// Init stores the working instance in Static, so code holding only the class can reach the
    /// live tray after Init has run.
    /// </summary>
    public class PrilatixTray : TrayIndicator
    {
        public static bool CancelLogout { get; set; }
        public CdeskSyncDialog CdeskSyncDialog { get; set; }
        private System.Timers.Timer doubleClickTimer;
        /// <summary>
        /// Defaults to true; while it stays true, Current_ConnectivityTypeChanged returns at once,
        /// so network changes neither log nor rebuild the menu.
        /// </summary>
        public static bool DebugMode { get; set; } = true;

        private Command daemonNotRunning;
        private Command loginCommnad;
        public static PrilatixTray Static;
        public PrilatixForm Cdesk;

        private Command logOff;
        private bool doubleClick;

        private Command openCmd;
        private Command quitCommnad;
        /// <summary>
        /// With a 60000 ms interval and AutoReset it repeats every minute while enabled; its
        /// Elapsed handler is attached in the constructor and detached in Dispose.
        /// </summary>
        private System.Timers.Timer checkServiceTimer = new System.Timers.Timer() { Interval = 60000, AutoReset = true };
        private LoginForm loginForm;

        private ButtonMenuItem newCommnad;
        private Command offlineLabel;
        private Command messagesCommand;
        private Command settingsCommand;
        private Command syncLabel;
        private Command updates;
        /// <summary>
        /// Evaluated on every read and checked against the codes "sk", "cz" and "hu" in turn,
        /// falling back to English. Updates copies it once at creation, so a language change shows
        /// only after DisposeMenuItems clears that cached command.
        /// </summary>
        private string updatesLbl => Language.Get() == "sk" ? "Skontrolovať aktualizácie" : Language.Get() == "cz" ? "Zkontrolovat aktualizace" : Language.Get() == "hu" ? "Frissítések ellenőrzése" : "Check updates";
        private Command userName;


        /// <summary>
        /// Holds whatever DatabaseDownloaded computed on its most recent read.
        /// </summary>
        bool dbDownloadPrevState;

        /// <summary>
        /// Drawn as the left half of the 32x16 image built by Badge.
        /// </summary>
        public Bitmap Comments = Bitmap.FromResource("RenlaVio.Resources.fa_black.small.comments-o.png");
        public LogBrowser LogBrowser { get; set; }
        public RenlaVio.v2.Views.MessagesForm MessagesBrowser { get; set; }

        /// <summary>
        /// TrayNormal is also what SetOrangeIcon applies; TrayWarning is set by MessagesCommands
        /// when unread notifications exist.
        /// </summary>
        public Bitmap TrayNormal = Bitmap.FromResource("RenlaVio.Resources.Icon-76.png");
        public Bitmap TrayRed = Bitmap.FromResource("RenlaVio.Resources.Icon-Red-16.png");
        public Bitmap TrayWarning = Bitmap.FromResource("RenlaVio.Resources.tray_msg.png");

        /// <summary>
        /// Reads the DbSetting with id 0 from the repository on every access rather than caching
        /// it. It is true only when that row exists and its value is neither empty nor "0": a value
        /// of "1" gives true, while a missing row or "0" gives false. OpenCdesk, RefreshDefaultMenu
        /// and the first-sync handlers all branch on it.
        /// </summary>
        public bool DatabaseDownloaded
        {
            get
            {
                var downloaded = PrilatixRepository.GetItem<DbSetting>(0);
                return dbDownloadPrevState = (downloaded != null && !string.IsNullOrEmpty(downloaded.value) && downloaded.value != "0");
            }
        }

        /// <summary>
        /// Assigned only in Init. CheckServiceTimer_Elapsed tolerates null, but SetMenu and SetIcon
        /// read IsConnected directly, so Init must run before either is called.
        /// </summary>
        public GrpcDaemonClient DaemonClient { get; private set; }
        /// <summary>
        /// Created with the tray itself, so it exists before Init starts its worker.
        /// </summary>
        public GrpcFormClient FormClient { get; private set; } = new GrpcFormClient();
        public GrpcTrayServer GrpcTrayServer { get; set; }

        /// <summary>
        /// The click handler first calls PrilatixApplication.AppQuit(true) and then goes on only
        /// when the application has no open windows left. It then awaits the daemon and form
        /// logouts together, and clears the local login and rebuilds the menu only when the form
        /// logout task started before the wait reports true.
        /// </summary>
        public Command LogOff
        {
            get
            {
                if (logOff == null)
                {
                    logOff = new Command();
                    logOff.MenuText = Language.Translate("cdesk_main_actionbar_logout");
                    logOff.Executed += async (sender, e) =>
                    {
                        PrilatixApplication.AppQuit(true);

                        if (!Application.Instance.Windows.Any())
                        {
                            var formClientLogoutTask = FormClient.Logout();
                            await Task.WhenAll(new List<Task>
                            {
                                DaemonClient.Logout(), FormClient.Logout()
                            });

                            if (formClientLogoutTask.Result)
                            {
                                Login.Logout();
                                SetMenu();
                            }
                        }
                    };
                }
                return logOff;
            }
        }


        /// <summary>
        /// On first access it reads the unread count, switches the tray image to TrayWarning when
        /// that count is above zero, and bakes the count into the menu text, for example "label
        /// (3)". The count stays fixed until the field is replaced through the setter or cleared by
        /// DisposeMenuItems.
        /// </summary>
        public Command MessagesCommands
        {
            get
            {
                if (messagesCommand == null)
                {
                    var count = PushNotification.UnreadCount;
                    Image = count == 0 ? TrayNormal : TrayWarning;
                    messagesCommand = new Command();
                    messagesCommand.MenuText = $"{Language.Translate("notification_messages")} ({count})";
                    messagesCommand.Executed += (sender, e) =>
                    {
                        OpenMessages();
                    };
                }
                return messagesCommand;
            }
            set
            {
                messagesCommand = value;
            }
        }

        public Form Settings { get; set; }

        public bool WebSocketState
        {
            get => false;
            set
            {
            }
        }

        /// <summary>
        /// Clicking it asks the application to start the service. Its text is fixed English and it
        /// is not cleared by DisposeMenuItems.
        /// </summary>
        private Command DaemonNotRunning
        {
            get
            {
                if (daemonNotRunning == null)
                {
                    daemonNotRunning = new Command((s, e) =>
                    {
                        PrilatixApplication.PrilatixInstance.StartService();
                    });
                    daemonNotRunning.MenuText = $"CDESK Service is not running!";
                    daemonNotRunning.Enabled = true;
                }

                return daemonNotRunning;
            }
        }

        /// <summary>
        /// Its 500 ms interval is the double-click window used by CheckDoubleClick. It is created
        /// disabled and its Elapsed handler clears the pending-click flag.
        /// </summary>
        private System.Timers.Timer DoubleClickTimer
        {
            get
            {
                if (doubleClickTimer == null)
                {
                    doubleClickTimer = new System.Timers.Timer(500);
                    doubleClickTimer.Enabled = false;
                    doubleClickTimer.Elapsed += DoubleClickTimer_Elapsed;
                }

                return doubleClickTimer;
            }
        }

        /// <summary>
        /// DisposeMenuItems does not reset this field, so the same command instance survives menu
        /// rebuilds.
        /// </summary>
        private Command LoginCommnad
        {
            get
            {
                if (loginCommnad == null)
                {
                    loginCommnad = new Command();
                    loginCommnad.MenuText = "Login";
                    loginCommnad.Executed += (sender, e) => ShowLogin();
                }

                return loginCommnad;
            }
        }

        /// <summary>
        /// On first access it fills the submenu from GenerateNewItems. Its items are never shown
        /// directly here; RefreshDefaultMenu reads their IDs to choose the top three and wraps
        /// matching items in proxy commands.
        /// </summary>
        private ButtonMenuItem NewCommnad
        {
            get
            {
                if (newCommnad == null)
                {
                    newCommnad = new ButtonMenuItem();

                    newCommnad.Text = Language.Translate("cdesk_new_lbl");

                    var subItems = GenerateNewItems().ToList();
                    if (subItems != null && subItems.Count > 0)
                    {
                        newCommnad.Items.AddRange(subItems);
                    }
                }
                return newCommnad;
            }
        }

        /// <summary>
        /// Disabled so it appears as a non-clickable label in the offline menu.
        /// </summary>
        private Command OfflineLabel
        {
            get
            {
                if (offlineLabel == null)
                {
                    offlineLabel = new Command();
                    offlineLabel.MenuText = Language.Translate("cdesk_offline_mode_lbl");
                    offlineLabel.Enabled = false;
                }

                return offlineLabel;
            }
        }

        private Command OpenCmd
        {
            get
            {
                if (openCmd == null)
                {
                    openCmd = new Command();
                    openCmd.MenuText = Language.Translate("cdesk_default_open");
                    openCmd.Executed += (sender, e) => OpenCdesk();
                }
                return openCmd;
            }
        }

        /// <summary>
        /// Calls AppQuit without the flag that the log-off command passes.
        /// </summary>
        private Command QuitCommnad
        {
            get
            {
                if (quitCommnad == null)
                {
                    quitCommnad = new Command();
                    quitCommnad.MenuText = "Quit";
                    quitCommnad.Executed += (sender, e) =>
                    {
                        PrilatixApplication.AppQuit();
                    };
                }
                return quitCommnad;
            }
        }

        private Command SettingsCommand
        {
            get
            {
                if (settingsCommand == null)
                {
                    settingsCommand = new Command();
                    settingsCommand.MenuText = Language.Translate("settings");
                    settingsCommand.Executed += (sender, e) => OpenSettings();
                }
                return settingsCommand;
            }
        }

        /// <summary>
        /// Disabled label shown in place of the Open entry while the first sync has not finished.
        /// </summary>
        private Command SyncLabel
        {
            get
            {
                if (syncLabel == null)
                {
                    syncLabel = new Command();
                    syncLabel.MenuText = $"{Language.Translate("cdesk_default_sync")}";
                    syncLabel.Enabled = false;
                }

                return syncLabel;
            }
        }

        private Command Updates
        {
            get
            {
                if (updates == null)
                {
                    updates = new Command();
                    updates.MenuText = updatesLbl;
                    updates.Executed += (sender, e) =>
                    {
                        PrilatixApplication.PrilatixInstance.CheckForUpdates();
                    };
                }
                return updates;
            }
        }

        /// <summary>
        /// Reads Config.User.name when the command is created, which needs a non-null user; each
        /// caller checks Config.User before adding it.
        /// </summary>
        Command UserName
        {
            get
            {
                if (userName == null)
                {
                    userName = new Command();
                    userName.MenuText = PrilatixApp.Config.User.name;
                    userName.Enabled = false;
                }

                return userName;
            }
        }
        /// <summary>
        /// Turning off Eto's UI-thread checks lets timer and worker threads touch tray members
        /// without Eto raising errors. The service-check handler is attached here, but nothing in
        /// this constructor starts the timer.
        /// </summary>
        public PrilatixTray()
            : base()
        {
            PrilatixApplication.IsV2 = true;

            DbSetting.DisableWSSync(false);

            PrilatixLogger.LogInfoToFile("CdeskTray started");

            Application.Instance.UIThreadCheckMode = UIThreadCheckMode.None;

            checkServiceTimer.Elapsed += CheckServiceTimer_Elapsed;
        }


        /// <summary>
        /// Returns an empty list when GlobalSettings is null. Every other entry depends on its
        /// module's settings block being present and enabled, and then on CheckNewItemAcl, which
        /// returns null without create permission; null results are skipped. The two email entries
        /// inside the request block are added without an ACL check. The order of this list is the
        /// order RefreshDefaultMenu searches when matching IDs.
        /// </summary>
        public static List<MenuItem> GenerateNewItems()
        {
            List<MenuItem> items = new List<MenuItem>();

            if (PrilatixApp.Config.GlobalSettings == null)
                return items;

            ButtonMenuItem menuActionCommad;

            if (PrilatixApp.Config.GlobalSettings.request != null && PrilatixApp.Config.GlobalSettings.request.enabled)
            {
                if (PrilatixApp.Config.GlobalSettings.request.catalog != null && PrilatixApp.Config.GlobalSettings.request.catalog.enabled)
                {
                    // The catalog entry is considered only inside an enabled request block, so
                    // disabling requests also hides it.
                    menuActionCommad = CheckNewItemAcl(Modules.request_reqCatalog, MenuManager.Section.ReqCatalog, Language.Translate("cdesk_req_add_from_catalog"), "RenlaVio.Resources.fa.small22.check-circle-o.png");

                    if (menuActionCommad != null)
                    {
                        items.Add(menuActionCommad);
                    }
                }

                menuActionCommad = CheckNewItemAcl(Modules.request_helpdesk, MenuManager.Section.Request, Language.Translate("cdesk_req_add"), "RenlaVio.Resources.fa.small22.check-circle-o.png");

                if (menuActionCommad != null)
                {
                    items.Add(menuActionCommad);
                }

                // Both email entries use the Discussion section as their ID. RefreshDefaultMenu
                // stops at the first item with a matching ID, so only this first email entry can
                // be promoted to the top of the menu.
                var emailMenuActionCommad = new ButtonMenuItem((s, e) =>
                {
                    new DialogSendEmail().ShowModal();
                });
                emailMenuActionCommad.Text = Language.Translate("new_message");
                emailMenuActionCommad.ID = MenuManager.Section.Discussion.ToString();
                emailMenuActionCommad.Image = Bitmap.FromResource("RenlaVio.Resources.fa.small22.envelope.png");

                menuActionCommad = emailMenuActionCommad as ButtonMenuItem;
                items.Add(menuActionCommad);
                var emailReqMenuActionCommad = new ButtonMenuItem((s, e) =>
                {
                    new DialogSendEmailRequest().ShowModal();
                });
                emailReqMenuActionCommad.Text = Language.Translate("new_message_with_req");
                emailReqMenuActionCommad.ID = MenuManager.Section.Discussion.ToString();
                emailReqMenuActionCommad.Image = Bitmap.FromResource("RenlaVio.Resources.fa.small22.envelope.png");

                menuActionCommad = emailReqMenuActionCommad as ButtonMenuItem;
                items.Add(menuActionCommad);
            }

            if (PrilatixApp.Config.GlobalSettings.contract != null && PrilatixApp.Config.GlobalSettings.contract.enabled)
            {
                menuActionCommad = CheckNewItemAcl(Modules.deal_record, MenuManager.Section.Contract, Language.Translate("deal_new"), "RenlaVio.Resources.fa.small22.suitcase.png");

                if (menuActionCommad != null)
                {
                    items.Add(menuActionCommad);
                }
            }

            if (PrilatixApp.Config.GlobalSettings.task != null && PrilatixApp.Config.GlobalSettings.task.enabled)
            {
                menuActionCommad = CheckNewItemAcl(Modules.task_record, MenuManager.Section.Task, Language.Translate("task_new_task"), "RenlaVio.Resources.fa.small22.tasks.png");

                if (menuActionCommad != null)
                {
                    items.Add(menuActionCommad);
                }
            }

            if (PrilatixApp.Config.GlobalSettings.fill != null && PrilatixApp.Config.GlobalSettings.fill.enabled)
            {
                menuActionCommad = CheckNewItemAcl(Modules.fulfillment_record_general, MenuManager.Section.Fulfillment, Language.Translate("req_fulfillments_newFulfillment"), "RenlaVio.Resources.fa.small22.cube.png");

                if (menuActionCommad != null)
                {
                    items.Add(menuActionCommad);
                }
            }

            // Needs both the fill block and its nested _internal block to be present, and the
            // nested one enabled; the outer fill flag is not consulted here.
            if (PrilatixApp.Config.GlobalSettings.fill != null && PrilatixApp.Config.GlobalSettings.fill._internal != null && PrilatixApp.Config.GlobalSettings.fill._internal.enabled)
            {
                menuActionCommad = CheckNewItemAcl(Modules.fulfillment_record_internal, MenuManager.Section.InternalFill, Language.Translate("req_fulfillments_newInternalFulfillment"), "RenlaVio.Resources.fa.small22.cube.png");

                if (menuActionCommad != null)
                {
                    items.Add(menuActionCommad);
                }
            }

            // Customer creation depends only on the ACL check, not on any GlobalSettings flag.
            menuActionCommad = CheckNewItemAcl(Modules.directory_customer_record, MenuManager.Section.Customer, Language.Translate("company_new"), "RenlaVio.Resources.fa.small22.user-o.png");

            if (menuActionCommad != null)
            {
                items.Add(menuActionCommad);
            }

            // Added when no connector configuration exists or its doas flag is false, and hidden
            // when doas is true.
            if (PrilatixApp.Config.Connectors == null || !PrilatixApp.Config.Connectors.doas)
            {
                menuActionCommad = CheckNewItemAcl(Modules.directory_contact_record, MenuManager.Section.Contact, Language.Translate("contact_new"), "RenlaVio.Resources.fa.small22.phone.png");

                if (menuActionCommad != null)
                {
                    items.Add(menuActionCommad);
                }
            }



            if (PrilatixApp.Config.GlobalSettings.workorder != null && PrilatixApp.Config.GlobalSettings.workorder.enabled)
            {
                menuActionCommad = CheckNewItemAcl(Modules.request_workorder_record, MenuManager.Section.WorkOrder, Language.Translate("wo_new"), "RenlaVio.Resources.fa.small22.superpowers.png");

                if (menuActionCommad != null)
                {
                    items.Add(menuActionCommad);
                }
            }

            if (PrilatixApp.Config.GlobalSettings.wall != null && PrilatixApp.Config.GlobalSettings.wall.enabled)
            {
                menuActionCommad = CheckNewItemAcl(Modules.wall, MenuManager.Section.Noticeboard, Language.Translate("cdesk_wall_new"), "RenlaVio.Resources.fa.small22.paper-plane.png");

                if (menuActionCommad != null)
                {
                    items.Add(menuActionCommad);
                }
            }

            if (PrilatixApp.Config.GlobalSettings.announcement != null && PrilatixApp.Config.GlobalSettings.announcement.enabled)
            {
                menuActionCommad = CheckNewItemAcl(Modules.announcement_record, MenuManager.Section.Announcements, Language.Translate("cdesk_anno_new"), "RenlaVio.Resources.fa.small22.bullhorn.png");

                if (menuActionCommad != null)
                {
                    items.Add(menuActionCommad);
                }
            }

            return items;
        }

        /// <summary>
        /// Start processes
        /// </summary>

        public static void StartFormProcess()
        {
            // Builds the executable path by replacing the assembly's file name inside its own
            // location, so the program must sit beside this assembly. The "open" argument tells
            // the new process to open its window.
            Process.Start(System.Reflection.Assembly.GetExecutingAssembly().Location.Replace("RenlaVio.dll", "Cdesk3.exe"), "open");
        }

        /// <summary>
        /// Starts the same executable without arguments. OpenCdesk uses it to relaunch the tray
        /// just before killing the current process.
        /// </summary>
        public static void StartTrayProcess()
        {
            Process.Start(System.Reflection.Assembly.GetExecutingAssembly().Location.Replace("RenlaVio.dll", "Cdesk3.exe"));
        }

        /// <summary>
        /// Draws the icon on the left half of a 32x16 canvas and a filled 16x16 circle on the right
        /// half, with the count written over the circle. The text starts at x 22 for single digits
        /// and at x 18 for longer numbers to keep it roughly centred, so 7 starts at 22 and 12 at
        /// 18.
        /// </summary>
        public Bitmap Badge(Color color, int count)
        {
            var image = new Bitmap(32, 16, PixelFormat.Format32bppRgba);

            var g = new Graphics(image);
            g.DrawImage(Comments, 0, 0);
            g.FillEllipse(color, 16, 0, 16, 16);
            g.DrawText(SystemFonts.Default(), ColorHelper.White, count < 10 ? 22 : 18, 0, count.ToString());
            g.Flush();

            return image;
        }

        /// <summary>
        /// After the items are cleared, each nulled field is rebuilt on its next access with
        /// current translations, user name and unread count. The login, quit and service-down
        /// commands are not reset and keep their instances.
        /// </summary>
        public void DisposeMenuItems()
        {
            Menu.Items.Clear();

            userName = null;
            logOff = null;
            openCmd = null;
            syncLabel = null;
            newCommnad = null;
            offlineLabel = null;
            messagesCommand = null;
            settingsCommand = null;
            updates = null;
        }

        /// <summary>
        /// DbSetting 8010 stores a Unix timestamp watermark. On the first run it is seeded with the
        /// current time, so older unread items are never announced. Unread rows strictly newer than
        /// the watermark are fetched, the watermark moves to the newest idatetime, and each row is
        /// marked notified and saved. Up to five rows each get their own toast; six or more
        /// collapse into one summary such as "label (6)". Raising OnChange at the end triggers
        /// onPushChange, which rebuilds the menu.
        /// </summary>
        public void FireNotifications()
        {
            var lastNot = PrilatixRepository.GetItem<DbSetting>(8010);
            DateTime last;
            if (lastNot == null)
            {
                lastNot = new DbSetting() { id = 8010 };
                lastNot.value = DateTime.Now.ConvertToTimestamp().ToString();
                PrilatixRepository.SaveItem(lastNot, false, true);
            }

            last = Convert.ToInt64(lastNot.value).UnixTimeStampToDateTime();
            // The watermark is formatted as "yyyy-MM-dd HH:mm:ss" so that SQLite's datetime() can
            // compare it with the stored idatetime text.
            var notifications = PrilatixRepository.Query<PushNotification>("SELECT * FROM PushNotification WHERE (read is null OR read = 0) AND datetime(idatetime) > datetime(?) ORDER BY idatetime desc", last.ToString("yyyy-MM-dd HH:mm:ss"));
            var isTooMany = notifications.Count > 5;
            if (notifications.Count > 0)
            {
                var max = notifications.Max(arg => arg.idatetime);
                lastNot.value = max.ConvertToTimestamp().ToString();

                PrilatixRepository.SaveItem(lastNot, false, true);
            }
            
            foreach (var notification in notifications)
            {
                notification.notified = true;
                if (!isTooMany) 
                {
                    Eto.Forms.Application.Instance.Invoke(() => { });
                    PrilatixApplication.PrilatixInstance.ShowNotification(notification.Title, notification.Content, notification.ref_type, notification.ref_id.ToString(), PrilatixApp.Config.AdminId);
                }
                   
            }

            PrilatixRepository.SaveItems(notifications, false);

            if (isTooMany)
            {
                Eto.Forms.Application.Instance.Invoke(() => PrilatixApplication.PrilatixInstance.ShowNotification($"{Language.Translate("cdesk_new_message_lbl")} ({notifications.Count})", Language.Translate("cdesk_messages_dialol_open"), "all", "", PrilatixApp.Config.AdminId));
            }

            PushNotification.OnChange?.Invoke(null, new EventArgs());
        }

        /// <summary>
        /// Acts only while the database is still undownloaded. On the UI thread it logs out,
        /// rebuilds the menu (which then shows the login menu), closes the sync dialog while
        /// ignoring close errors, and shows a failure notification.
        /// </summary>
        public void FirstSyncFailed()
        {
            if (!DatabaseDownloaded)
            {
                Eto.Forms.Application.Instance.Invoke(() =>
                {
                    Login.Logout();
                    SetMenu();

                    if (CdeskSyncDialog != null)
                    {
                        try
                        {
                            CdeskSyncDialog.Close();
                        }
                        catch { }
                        CdeskSyncDialog = null;
                    }

                    new Eto.Forms.Notification() { Style = "unified", Title = Language.Translate("server_conflict_errorCode_lbl"), Message = Language.Translate("cdesk_sync_failed_lbl") }.Show(this);
                   
                });
            }    
        }

        /// <summary>
        /// Sets Menu and runs service for IPC connections
        /// </summary>
        /// 
        public void Init()
        {
            // The order matters: Menu and DaemonClient must exist before SetMenu, which clears the
            // menu and reads DaemonClient.IsConnected.
            Menu = new ContextMenu();
            Static = this;
            Image = TrayNormal;
            DaemonClient = new GrpcDaemonClient();
            SetMenu();

            // Each client's worker is started only when it is not already busy, so a second call
            // to Init does not start it again.
            if (!FormClient.IsBusy)
            {
                FormClient.RunWorkerAsync();
            }

            if (!DaemonClient.IsBusy)
            {
                DaemonClient.RunWorkerAsync();
            }

            CrossConnectivity.Current.ConnectivityTypeChanged += Current_ConnectivityTypeChanged;
            Eto.Forms.Application.Instance.NotificationActivated += Instance_NotificationActivated;
            PushNotification.OnChange += onPushChange;

            Task.Run(WebSocket.Init);
           
            // On Mac a tray click opens the context menu, so double clicks are detected from the
            // menu's opening and closing; on other platforms the tray's Activated event opens the
            // window directly.
            if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac)
            {
                Menu.Opening += Menu_Opening;
                Menu.Closing += Menu_Closing;
            }
            else
            {
                this.Activated += CdeskTray_Activated; 
            }
        }

        /// <summary>
        /// Uses the stored "logged" preference, not the live login check, to choose between opening
        /// the main window and showing the login form.
        /// </summary>
        void CdeskTray_Activated(object sender, EventArgs e)
        {
            if (Preferences.GetBoolean("cdesk", "logged"))
            {
                OpenCdesk();
            }
            else
            {
                ShowLogin();
            }
        }

        public void OpenCdesk()
        {
            OpenCdesk(MenuManager.DefaultSection);
        }

        /// <summary>
        /// Returns silently until the first sync has downloaded the database. When the form client
        /// is connected it recreates and opens the requested section. Otherwise it starts the
        /// window process, waits one second and tries once more. If it is still not connected, it
        /// shows an error, launches a fresh tray process, then quits and kills this one.
        /// </summary>
        public async void OpenCdesk(MenuManager.Section section, int id =0, Dictionary<string, object> keyValues = null)
        {
            if (!DatabaseDownloaded) 
                return;

            if (FormClient.IsConnected)
            {
                await FormClient.Recreate();
                await FormClient.Open(section, id, keyValues);
            }
            else
            {
                /// Start form and wait for connection.
                StartFormProcess();

                await Task.Delay(1000);

                if (FormClient.IsConnected)
                {
                    await FormClient.Recreate();
                    await FormClient.Open(section, id, keyValues);
                }
                else
                {
                    /// client is zombie and is not connected to by Client
                    MessageBox.Show("Cannot connect to Cdesk3 IPC. Restarting IPC client...", MessageBoxType.Error);
                    StartTrayProcess();
                    Quit();
                    Process.GetCurrentProcess().Kill();
                }
            }
        }

        /// <summary>
        /// Keeps a single log window. Its Closed handler detaches the native control, disposes it
        /// while ignoring errors and clears the field, so the next call builds a new window.
        /// </summary>
        public void OpenLogs()
        {
            if (LogBrowser != null)
            {
                LogBrowser.BringToFront();
                return;
            }

            LogBrowser = new LogBrowser(this);

            LogBrowser.Closed += (sender2, e2) =>
            {
                LogBrowser.DetachNative();
                try
                {
                    LogBrowser.Dispose();
                }
                catch { }
                LogBrowser = null;
            };

            LogBrowser.Show();
            LogBrowser.BringToFront();
        }

        /// <summary>
        /// Works like OpenLogs, except that closing only clears the field and does not dispose the
        /// form.
        /// </summary>
        public void OpenMessages()
        {
            if (MessagesBrowser != null)
            {
                MessagesBrowser.BringToFront();
                return;
            }

            MessagesBrowser = new RenlaVio.v2.Views.MessagesForm();

            MessagesBrowser.Closed += (sender2, e2) =>
            {
                MessagesBrowser = null;
            };

            MessagesBrowser.Show();
            MessagesBrowser.BringToFront();
        }

        /// <summary>
        /// Keeps a single settings window and clears the field on Closing. Style is set twice, and
        /// the second value "login" is the one that remains.
        /// </summary>
        public void OpenSettings()
        {
            if (Settings == null)
            {
                Settings = new Form
                {
                    MinimumSize = new Size(460, 600),
                    Style = "cdesk",
                    Resizable = false,
                    Title = Language.Translate("settings"),
                };
                Settings.BackgroundColor = ColorHelper.White;
                Settings.WindowState = WindowState.Normal;
                Settings.Style = "login";

                var view = new RenlaVio.v2.Views.Detail.ProfileView();

                Settings.Content = view;

                Settings.Closing += (sender2, e2) =>
                {
                    Settings = null;
                };

                // The window is placed 600 px in from the right and 800 px up from the bottom of
                // the display bounds; on 1920x1080 that is (1320, 280).
                Settings.Location = new Point((int)Screen.DisplayBounds.Width - 600, (int)Screen.DisplayBounds.Height - 800);
                Settings.Show();
                Settings.BringToFront();
            }
            else
            {
                Settings.BringToFront();
            }
        }

        public async void Recreate()
        {
            await FormClient.Recreate();
        }

        public void SetRedIcon()
        {
            Image = TrayRed;
        }

        public void SetOrangeIcon()
        {
            Image = TrayNormal;
        }

        /// <summary>
        /// Shows the red icon when the daemon is disconnected, when the form client's sync info
        /// holds an error, or when a websocket status is known and reports disconnected; a missing
        /// websocket status does not count as disconnected. The form client is read through
        /// PrilatixApplication.PrilatixInstance.Tray, not through this instance.
        /// </summary>
        public void SetIcon()
        {
            if (!DaemonClient.IsConnected
                || !string.IsNullOrEmpty(PrilatixApplication.PrilatixInstance?.Tray?.FormClient?.SyncInfoData?.Error)
                || (PrilatixApplication.PrilatixInstance?.Tray?.FormClient?.WebSocketStatusData != null && PrilatixApplication.PrilatixInstance?.Tray?.FormClient?.WebSocketStatusData?.Connected == false))
            {
                SetRedIcon();
            }
            else
            {
                SetOrangeIcon();
            }
        }

        /// <summary>
        /// Marshals all of its work onto the UI thread, so timer and event threads can call it.
        /// Login.LogIn() is evaluated first. The title falls back to "Login required" when the
        /// config or user lookup throws. Branch priority is service down, then not logged in, then
        /// offline, then the default menu; openApp only reaches the default menu.
        /// </summary>
        public void SetMenu(bool openApp = false)
        {
            Application.Instance.Invoke(() =>
            {
                var logged = Login.LogIn();

                //set top menu title 
                try
                {
                    Title = PrilatixApp.Config.Server + " - " + PrilatixApp.Config.User.name;
                }
                catch
                {
                    Title = "Login required";
                }

                if (!DaemonClient.IsConnected)
                {
                    // Pushes a synthetic error into the form client's sync and websocket state, so
                    // the window process shows the outage too, and then asks the application to
                    // start the service.
                    SetDaemonNotRunningMenu();
                    FormClient?.SetSyncInfo(new SyncInfo { Error = "CDESK Service is not running!" });
                    FormClient?.WebSocketStateChanged(new WebSocketStatusData { Connected = false, LastError = "CDESK Service is not running!", DoasConnected = false, ExchangeConnected = false });
                    PrilatixApplication.PrilatixInstance.StartService();
                }
                else if (!logged)
                {
                    SetLoginMenu();
                    SetOrangeIcon();
                }
                else if (!InternetAccess.HasInternetAccess)
                {
                    SetOfflineMenu();
                    SetIcon();
                }
                else
                {
                    SetDefaultMenu(openApp);
                    SetIcon();
                }
            });
        }

        /// <summary>
        /// Runs on a timer thread and repeats SetMenu's service-down branch on the UI thread
        /// whenever the daemon client is missing or disconnected.
        /// </summary>
        private void CheckServiceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (DaemonClient == null || !DaemonClient.IsConnected)
            {
                Application.Instance.Invoke(() =>
                {
                    SetDaemonNotRunningMenu();
                    FormClient?.SetSyncInfo(new SyncInfo { Error = "CDESK Service is not running!" });
                    FormClient?.WebSocketStateChanged(new WebSocketStatusData { Connected = false, LastError = "CDESK Service is not running!", DoasConnected = false, ExchangeConnected = false });
                    PrilatixApplication.PrilatixInstance.StartService();
                });
            }
        }

        /// <summary>
        /// Fires only on the move out of first sync, when a sync dialog is open and the database
        /// now counts as downloaded. It clears the cached items so the rebuilt menu shows the full
        /// entries, closes the dialog, announces completion and opens the main window.
        /// </summary>
        public void SetMenuAfterFirstSync()
        {
            if (CdeskSyncDialog != null && DatabaseDownloaded)
            {
                Eto.Forms.Application.Instance.Invoke(() =>
                {
                    DisposeMenuItems();
                    SetMenu();

                    if (CdeskSyncDialog != null)
                    {
                        try
                        {
                            CdeskSyncDialog.Close();
                        }
                        catch { }
                        CdeskSyncDialog = null;
                    }

                    new Eto.Forms.Notification() { Style = "unified", Title = Language.Translate("cdesk_default_sync"), Message = Language.Translate("cdesk_sync_completed") }.Show(this);
                    OpenCdesk();
                });
            }
        }

        public void SetSyncInfo()
        {
        }

        /// <summary>
        /// Removing the Mac menu handlers is harmless on other platforms, because removing a
        /// handler that was never added leaves the event unchanged.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            checkServiceTimer.Elapsed -= CheckServiceTimer_Elapsed;

            Menu.Opening -= Menu_Opening;
            Menu.Closing -= Menu_Closing;
            this.Activated -= CdeskTray_Activated;
            CrossConnectivity.Current.ConnectivityTypeChanged -= Current_ConnectivityTypeChanged;
            Eto.Forms.Application.Instance.NotificationActivated -= Instance_NotificationActivated;
            PushNotification.OnChange -= onPushChange;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns null when Access denies create permission on the module, and callers skip null.
        /// The click opens the section with id -1 and a fullscreen flag. The section name becomes
        /// the item's ID, which RefreshDefaultMenu matches against MenuItemCounter results.
        /// </summary>
        static ButtonMenuItem CheckNewItemAcl(Modules module, MenuManager.Section section, string title, string icon)
        {
            if (Access(module, Acl.Action.Create, false))
            {
                var menuActionCommad = new ButtonMenuItem(async (sender, e) =>
                {
                    PrilatixApplication.PrilatixInstance.OpenPrilatix(section, -1, new Dictionary<string, object> { { "fullscreen", true } });
                });

                menuActionCommad.Text = title;

                menuActionCommad.ID = section.ToString();

                menuActionCommad.Image = Bitmap.FromResource(icon);

                return menuActionCommad;

            }

            return null;

        }

        /// <summary>
        /// Disposes the application's tray, asks Eto to quit and then kills the process, so the
        /// process ends even if Quit returns.
        /// </summary>
        static void Quit()
        {
            PrilatixApplication.PrilatixInstance.Tray?.Dispose();
            Application.Instance.Quit();
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Any failure while checking internet access is swallowed so that the menu is still
        /// rebuilt for the new network state.
        /// </summary>
        void Current_ConnectivityTypeChanged(object sender, Plugin.Connectivity.Abstractions.ConnectivityTypeChangedEventArgs e)
        {
            if (DebugMode) return;

            try
            {
                if (InternetAccess.HasInternetAccess)
                {
                    PrilatixLogger.LogInfoToFile("Internet connection UP (online mode).");
                }
                else
                {
                    PrilatixLogger.LogInfoToFile("Internet connection DOWN (offline mode).");
                }
            }
            catch
            { }

            PrilatixLogger.LogInfoToFile("Menu will change (network mode change)");
            SetMenu();
            PrilatixLogger.LogInfoToFile("Menu changed (network mode change)");
        }

        /// <summary>
        /// Ends the double-click window, so the next menu event starts a fresh one.
        /// </summary>
        void DoubleClickTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            DoubleClickTimer.Stop();
            doubleClick = false;
        }

        /// <summary>
        /// Searches depth-first in pre-order and returns the first item whose id equals code, or
        /// null when none matches.
        /// </summary>
        CdeskMenuItem GetItem(List<CdeskMenuItem> menu, string code)
        {
            foreach (var item in menu)
            {
                if (item.id == code) return item;
                if (item.subitems != null && item.subitems.Count > 0)
                {
                    var x = GetItem(item.subitems, code);
                    if (x != null) return x;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects, recursively, the ids of items with a non-empty new_item, listing each parent
        /// before its children.
        /// </summary>
        List<string> GetVisibleItems(List<CdeskMenuItem> menu)
        {
            var result = new List<string>();
            foreach (var item in menu)
            {
                if (!string.IsNullOrEmpty(item.new_item)) result.Add(item.id);
                if (item.subitems != null && item.subitems.Count > 0)
                {
                    result.AddRange(GetVisibleItems(item.subitems));
                }
            }
            return result;
        }

        /// <summary>
        /// On Mac both menu opening and closing call this, so two events within 500 ms count as a
        /// double click. For example, opening at 0 ms sets the flag and closing at 300 ms opens the
        /// window or login. If closing comes at 600 ms, the timer has already cleared the flag at
        /// 500 ms, and a new window starts instead.
        /// </summary>
        void CheckDoubleClick()
        {
            if (doubleClick)
            {
                doubleClick = false;
                DoubleClickTimer.Stop();

                if (Preferences.GetBoolean("cdesk", "logged"))
                {
                    OpenCdesk();
                }
                else
                {
                    ShowLogin();
                }
            }
            else
            {
                DoubleClickTimer.Stop();
                doubleClick = true;
                DoubleClickTimer.Start();
            }
        }

        /// <summary>
        /// The notification ID is parsed to an int, and a parse failure leaves -1. Request, note
        /// and chat notifications open the Request section and task notifications open the Task
        /// section, but only after the object is found in the local repository; otherwise an error
        /// box is shown. Any other UserData value is ignored.
        /// </summary>
        public void Instance_NotificationActivated(object sender, Eto.Forms.NotificationEventArgs e)
        {
            PrilatixLogger.LogInfoToFile("Instance_NotificationActivated called");
            Application.Instance.Invoke(() =>
            {
                int IntID = -1;
                try
                {
                    IntID = Convert.ToInt32(e.ID.ToString());
                }
                catch
                {

                }

                if (e.UserData == "req_api" || e.UserData == "note_api" || e.UserData == "chat_api")
                {
                    var req = PrilatixRepository.GetItem<Request>(IntID);
                    if (req == null)
                    {
                        MessageBox.Show(Language.Translate("cdesk_error_loading_object"), MessageBoxType.Error);
                        return;
                    }
                    OpenCdesk(MenuManager.Section.Request, IntID);
                }
                else if (e.UserData == "task_api")
                {
                    var task = PrilatixRepository.GetItem<global::Prilatix.Task>(IntID);
                    if (task == null)
                    {
                        MessageBox.Show(Language.Translate("cdesk_error_loading_object"), MessageBoxType.Error);
                        return;
                    }
                    OpenCdesk(MenuManager.Section.Task, IntID);
                }
            });
        }

        void Menu_Closing(object sender, EventArgs e)
        {
            CheckDoubleClick();
        }

        void Menu_Opening(object sender, EventArgs e)
        {
            CheckDoubleClick();
        }

        /// <summary>
        /// Subscribed in Init and raised at the end of FireNotifications; it rebuilds the menu so
        /// it reflects the new notification state.
        /// </summary>
        void onPushChange(object sender, EventArgs e)
        {
            PrilatixLogger.LogInfoToFile("OnPushChange called");
            Application.Instance.Invoke(() =>
            {
                SetMenu();
            });
        }

        /// <summary>
        /// Each of the three most-used new-item IDs is inserted at index 0, so the list comes out
        /// reversed: results A, B, C appear as C, B, A. Each proxy command calls PerformClick on
        /// the original submenu item. A separator follows only when at least one proxy was added.
        /// With the database downloaded it shows the normal entries and can open the window;
        /// otherwise it shows the sync dialog and notification once, while no dialog exists, and a
        /// disabled sync label.
        /// </summary>
        void RefreshDefaultMenu(bool openApp = false)
        {
            Menu.Items.Clear();

            var topItems = MenuItemCounter.Get3Top(NewCommnad.Items.Select(arg => arg.ID).ToList());
            foreach(var item in topItems)
            {
                foreach(var btn in NewCommnad.Items)
                {
                    if (btn.ID == item.code)
                    {
                        Menu.Items.Add(new Command((sender, e) => btn.PerformClick()) { MenuText = btn.Text, ID = btn.ID, Shortcut = btn.Shortcut }, 0);
                        break;
                    }
                }
            }

            if (Menu.Items.Count > 0)
            {
                Menu.Items.Add(new Eto.Forms.SeparatorMenuItem());
            }

            var ns = new List<MenuItem>();
            if (DatabaseDownloaded)
            {
                if (PrilatixApp.Config.User != null)
                {
                    ns.Add(UserName);
                }
                ns.Add(OpenCmd);
                ns.Add(Updates);

                ns.Add(LogOff);
                ns.Add(QuitCommnad);

                if (openApp)
                {
                    OpenCmd.Execute(); 
                }
            }
            else
            {
                //first sync screen
                if (CdeskSyncDialog == null)
                {
                    new Eto.Forms.Notification() { Style = "unified", Title = Language.Translate("cdesk_default_sync"), Message = Language.Translate("cdesk_sync_info_text") }.Show(this);

                    CdeskSyncDialog = new CdeskSyncDialog();
                    CdeskSyncDialog.ShowInTaskbar = true;
                    CdeskSyncDialog.Show();
                }

                //sync progress

                if (PrilatixApp.Config.User != null)
                {
                    ns.Add(UserName);
                }
                ns.Add(SyncLabel);
                ns.Add(Updates);
                ns.Add(LogOff);
                ns.Add(QuitCommnad);
            }

            Menu.Items.AddRange(ns);
        }

        /// <summary>
        /// SetIcon runs while the daemon is disconnected, so it applies the red icon.
        /// </summary>
        void SetDaemonNotRunningMenu()
        {
            SetIcon();
            Menu.Items.Clear();

            Menu.Items.AddRange(new List<MenuItem>
                                {
                                    DaemonNotRunning,
                                    Updates,
                                    QuitCommnad
                                });
        }

        void SetDefaultMenu(bool openApp = false)
        {
            RefreshDefaultMenu(openApp);
        }

        /// <summary>
        /// Besides showing the menu, it opens the login form right away.
        /// </summary>
        void SetLoginMenu()
        {
            Menu.Items.Clear();

            Menu.Items.AddRange(new List<MenuItem>
                                {
                                    LoginCommnad,
                                    Updates,
                                    QuitCommnad
                                });

            ShowLogin();
        }

        /// <summary>
        /// Each Add at index 0 goes above the previous one, so the final order is Open (when the
        /// database is downloaded), the user name (when a user exists), the offline label, then log
        /// off and quit.
        /// </summary>
        void SetOfflineMenu()
        {
            Menu.Items.Clear();

            Menu.Items.Add(OfflineLabel, 0);

            if (PrilatixApp.Config.User != null)
            {
                Menu.Items.Add(UserName, 0);
            }

            if (DatabaseDownloaded)
                Menu.Items.Add(OpenCmd, 0);

            Menu.Items.AddRange(new List<MenuItem>
                                {
                                    LogOff,
                                    QuitCommnad
                                });
        }

        /// <summary>
        /// An open login form is brought to the front and reused; if that throws, the form is
        /// discarded and a new one is created. Location is set after Show so that Width and Height
        /// are known. The form sits 100 px in from the bottom-right of the primary working area: a
        /// 400x500 form on a 1920x1040 area lands at (1420, 440).
        /// </summary>
        void ShowLogin()
        {
            if (loginForm != null && !loginForm.IsClosed)
            {
                try
                {
                    loginForm.BringToFront();
                    return;
                }
                catch (Exception)
                {
                    loginForm = null;
                }
            }

            if (loginForm == null || loginForm.IsClosed)
            {
                loginForm = new LoginForm(this);
            }

            loginForm.Show();
            loginForm.Location = new Point((int)Screen.PrimaryScreen.WorkingArea.Width - (loginForm.Width + 100), (int)Screen.PrimaryScreen.WorkingArea.Height - (loginForm.Height + 100));
        }
    }
}
