/*
 * Starts the Windows desktop client in one of several modes chosen by the first command-line
 * argument. The maintenance modes (clear settings and unregister toasts, or set the language) exit
 * at once. "open" or "debug" start the form process, and anything else starts the tray process
 * unless the singleton enforcer says to exit. Before either process starts, Main registers custom
 * WPF handlers for Eto widget types and then the named styles, so widgets created later pick them
 * up. Each process hosts a gRPC service on localhost and kills its own process in a finally block
 * when its UI loop or setup ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Eto.Forms;
using System.Threading.Tasks;
using System.Reflection;
using Prilatix;
using System.Diagnostics;
using RenlaVio.v2.Controls;
using RenlaVio.Controls;
using RenlaVio.gRPC;
using MaterialDesignThemes.Wpf;
using Microsoft.Toolkit.Uwp.Notifications;
using Eto.Wpf.Forms;
using Eto.Wpf.Forms.Controls;
using System.Net;
using RenlaVio.Win.Controls;

namespace RenlaVio.Win
{
    class MainClass
    {
        /// <summary>
        /// Static so the enforcer lives for the whole process. Main creates it with DisplayArgs as
        /// its callback and the mode name, and the tray path later asks it whether this instance
        /// should exit.
        /// </summary>
        private static SingletonApplicationEnforcer enforcer;

        /// <summary>
        /// Passed to the enforcer in Main. The first non-empty argument with the custom scheme
        /// prefix loses that prefix and one trailing slash, goes to OpenArgs.Open, and ends the
        /// method at once. If no argument matches, Tray.OpenCdesk is called instead. Example: a
        /// prefixed argument ending in "task/42/" becomes "task/42".
        /// </summary>
        public static void DisplayArgs(IEnumerable<string> args)
        {
            foreach (var arg in args)
            {
                if (!string.IsNullOrEmpty(arg))
                {
                    if (arg.StartsWith("cdesk://"))
                    {
                        var parsedArg = arg.Replace("cdesk://", "");
                        // Only one trailing slash is removed, so "a//" becomes "a/".
                        if (parsedArg.EndsWith("/"))
                        {
                            parsedArg = parsedArg.Substring(0, parsedArg.Length - 1);
                        }

                        RenlaVio.PrilatixApplication.OpenArgs.Open(parsedArg);
                        return;
                    }
                }
            }

            RenlaVio.PrilatixApplication.PrilatixInstance.Tray.OpenCdesk();
        }

        [System.STAThreadAttribute()]
        public static void Main(string[] args)
        {
            CdeskSync.DisableAutoUpload = true;
            // Tray mode is the default, and "open" only changes the name handed to the enforcer.
            var run = "CdeskTray";
            // Each args[0] check has its own try, so an empty argument array throws
            // IndexOutOfRangeException there, which is swallowed and leaves the default mode in
            // place.
            try
            {
                if (args[0] == "open") run = "CdeskForm";
            }
            catch { }

            try
            {
                // Clears all stored settings and unregisters toast notifications, then exits
                // without creating any UI.
                if (args[0] == "uninstall")
                {
                    Plugin.Settings.CrossSettings.Current.Clear();
                    ToastNotificationManagerCompat.Uninstall();
                    return;
                }
            }
            catch { }

            try
            {
                // args[1] is lowercased and mapped: "cs" and "1029" become "cz", and "1051"
                // becomes "sk". Only "en", "cz" and "sk" are applied, and any other value is
                // ignored before returning. A missing args[1] throws before the return, so the
                // catch lets startup continue in tray mode.
                if (args[0] == "lang")
                {
                    var lang = args[1];
                    lang = lang.ToLower();
                    if (lang == "cs")
                    {
                        lang = "cz";
                    }

                    if (lang == "1051")
                    {
                        lang = "sk";
                    }

                    if (lang == "1029")
                    {
                        lang = "cz";
                    }

                    if (lang == "en" || lang == "cz" || lang == "sk")
                    {
                        Language.Set(lang);
                    }

                    return;
                }
            }
            catch { }

            // Created in every UI mode, but ShouldApplicationExit is consulted only on the tray
            // path, so "open" and "debug" are not stopped by it.
            enforcer = new SingletonApplicationEnforcer(DisplayArgs, run);
            // Enables TLS 1.0, 1.1 and 1.2 for ServicePointManager-based connections in this
            // process.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // Every handler must be registered on the platform before a PrilatixApplication or any
            // widget is created. Otherwise the stock WPF handler would be used for that widget
            // type.
            var platform = Eto.Platform.Get(Eto.Platforms.Wpf);
            platform.Add<Eto.Forms.Form.IHandler>(() => new MetroFormHandler());
            platform.Add<ButtonToolItem.ICdeskHandler>(() => new ButtonToolItemHandler());
            platform.Add<Eto.Forms.Application.IHandler>(() => new PrilatixApplicationHandler());
            platform.Add<Eto.Forms.TabPage.IHandler>(() => new TabPageHandler());
            platform.Add<Eto.Forms.Notification.IHandler>(() => new CdeskNotificationHandler());
            platform.Add<CdeskListBox.ICdeskHandler>(() => new PrilatixListBoxHandler());
            platform.Add<Eto.Forms.Button.IHandler>(() => new CdeskButtonHandler());
            platform.Add<Eto.Forms.GridView.IHandler>(() => new PrilatixGridView());
            platform.Add<HtmlEditor.IHtmlEditorHandler>(() => new HtmlEditTest());
            platform.Add<ApiSelectBase.IApiSelectHandler>(() => new CdeskApiSelect());
            platform.Add<SimpleWebView2.ISimpleWebViewHandler2>(() => new SimpleWpfWebViewHandler());
            platform.Add<SimpleWebView.ISimpleWebViewHandler>(() => new SimpleWebViewHandler());
            platform.Add<HtmlPanel.IHtmlPanelHandler>(() => new HtmlPanelHandler());
            platform.Add<Eto.Forms.DateTimePicker.IHandler>(() => new PrilatixDateTimePickerHandler());
            platform.Add<Eto.Forms.RichTextArea.IHandler>(() => new PrilatixRichTextHandler());
            platform.Add<CellPopup.ICellPopupHandler>(() => new CellPopupHandler());
            platform.Add<Eto.Forms.Clipboard.IHandler>(() => new CdeskClipboardHandler());
            platform.Add<Eto.Forms.TrayIndicator.IHandler>(() => new RenlaVio.Wpf.TrayIndicator());
            platform.Add<Eto.Forms.ComboBox.IHandler>(() => new RenlaVio.Win.Controls.PrilatixComboBoxHandler());
            platform.Add<Eto.Forms.Panel.IHandler>(() => new RenlaVio.Win.Controls.PanelHandler());
            platform.Add<RenlaVio.Controls.GridLabel.IHandler>(() => new RenlaVio.Win.Controls.GridLabelHandler());
            platform.Add<RenlaVio.Controls.ClickableSubMenuItem.IHandler>(() => new RenlaVio.Win.Controls.ClickableSubMenuItemHandler());
            platform.Add<RenlaVio.v2.Controls.Popup.IHandler>(() => new RenlaVio.Win.Controls.PopupHandler());
            platform.Add<RenlaVio.v2.Controls.PortalBrowser.IHandler>(() => new RenlaVio.Win.Controls.PortalBrowserHandler());
            platform.Add<RenlaVio.v2.Controls.HtmlEditor.IHandler>(() => new RenlaVio.Win.Controls.HtmlEditor2Handler());
            platform.Add<Eto.Forms.Scrollable.IHandler>(() => new MyScrollableHandler());
            platform.Add<RenlaVio.v2.Controls.DiscussionBrowser.IHandler>(() => new RenlaVio.Win.Controls.DiscussionBrowserHandler());
            platform.Add<RenlaVio.v2.Controls.WebProgressBar.IHandler>(() => new RenlaVio.Win.Controls.WebProgressBarHandler());
            platform.Add<Eto.Forms.Label.IHandler>(() => new RenlaVio.Win.Controls.PrilatixLabelHandler());
            platform.Add<RenlaVio.v2.Controls.ApprovalStepsBrowser.IHandler>(() => new RenlaVio.Win.Controls.ApprovalStepsBrowserHandler());
            platform.Add<Eto.Forms.TabControl.IHandler>(() => new MyTabControlHandler());
            platform.Add<Eto.Forms.TextArea.IHandler>(() => new RenlaVio.Win.Controls.TextAreaHandler());
            platform.Add<Eto.Forms.TextBox.IHandler>(() => new RenlaVio.Win.Controls.TextBoxHandler());
            platform.Add<Eto.Forms.ContextMenu.IHandler>(() => new RenlaVio.Win.Controls.PrilatixContextMenuHandler());
            platform.Add<RenlaVio.v2.Controls.GridPanel.IHandler>(() => new RenlaVio.Win.Controls.GridPanelHandler());
            platform.Add<RenlaVio.v2.Controls.VeltanorWarehouse.IHandler>(() => new RenlaVio.Win.Controls.VeltanorWarehouseHandler());
            platform.Add<Eto.Forms.ListBox.IHandler>(() => new ListBoxHandler());
            platform.Add<RenlaVio.v2.Controls.TransparentDialog.IHandler>(() => new RenlaVio.Win.Controls.TransparentDialogHandler());
            // The same TabPageHandler class serves both Eto's TabPage and PrilatixTabPage, and
            // each factory call returns a new instance.
            platform.Add<RenlaVio.v2.Controls.PrilatixTabPage.IHandler>(() => new TabPageHandler());
            platform.Add<RenlaVio.v2.Controls.FlexLayout.IHandler>(() => new RenlaVio.Win.Controls.FlexLayoutHandler());
            platform.Add<Eto.Forms.CheckBox.IHandler>(() => new RenlaVio.Win.Controls.CheckBoxHandler());

            // Style registrations follow the handlers and precede any widget. Each Init adds named
            // styles that Eto applies when a widget's Style name matches, as ButtonHandlerStyle
            // shows.
            ButtonHandlerStyle.Init();
            ButtonToolItemHandlerStyle.Init();
            CdeskButtonHandlerStyle.Init();
            CheckBoxHandlerStyle.Init();
            DateTimePickerHandlerStyle.Init();
            DialogHandlerStyle.Init();
            LabelHandlerStyle.Init();
            MetroFormHandlerStyle.Init();
            PanelHandlerStyles.Init();
            RichTextAreaHandlerStyle.Init();
            SearchBoxHandlerStyle.Init();
            TabPageHandlerStyle.Init();
            TextBoxHandlerStyle.Init();
            ThemedSpinnerHandlerStyle.Init();
            GridViewHandlerStyle.Init();
            GridColumnHandlerStyle.Init();
            CalendarHandlerStyle.Init();
            TrayIndicatorHandlerStyle.Init();
            ComboBoxHandlerStyle.Init();
            SplitterHandlerStyle.Init();
            DropDownHandlerStyle.Init();
            ProgressBarHandlerStyle.Init();
            ScrollableHandlerStyle.Init();
            NotificationHandlerStyle.Init();
            TreeGridViewHandlerStyle.Init();
            RadioButtonHandlerStyle.Init();
            ToolBarHandlerStyles.Init();
            ContextMenuHandlerStyle.Init();
            ListBoxHandlerStyle.Init();
            ColorPickerHandlerStyle.Init();
            ImageViewHandlerStyle.Init();

            // Only "open" and "debug" reach the form process, and that path returns without asking
            // the enforcer.
            if (args != null && args.Length > 0)
            {
                if (args[0] == "open" || args[0] == "debug")
                {
                    StartApp(args, platform);
                    return;
                }
            }

            // The tray starts only when the enforcer does not report that this instance should
            // exit.
            if (!enforcer.ShouldApplicationExit())
            {
                StartTray(args, platform);
            }
        }

        /// <summary>
        /// Runs the tray process. It launches the service executable, waits for the gRPC ports,
        /// builds the application, hosts the tray gRPC service and runs the UI loop.
        /// </summary>
        private static void StartTray(string[] args, Eto.Platform platform)
        {
            try
            {
                // A failed launch, such as a missing file, is only logged, and startup relies on
                // the port wait below.
                Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CdeskService.exe"));                
            }
            catch(Exception ex)
            {
                PrilatixLogger.LogErrorToFile(ex.Message);
            }

            // Polls ReadPorts up to ten times at 500 ms, so the wait is at most about five
            // seconds. If the ports are still unreadable, the later ReadPorts check shows the port
            // message instead of running the UI.
            var waitForPorts = 0;
            while (!GrpcUtils.ReadPorts() && waitForPorts < 10)
            {
                System.Threading.Thread.Sleep(500);
                waitForPorts++;
            }
            var etoApp = new RenlaVio.PrilatixApplication(platform, new PrilatixApplication()) { Name = "CDESK 3", BadgeLabel = "CDESK 3" };
            // Created before the Initialized handler so that one instance is both bound to the
            // gRPC server and handed to the tray.
            var trayServer = new GrpcTrayServer();           

            etoApp.Initialized += (sender, e)
                =>
            {
                // The splash runs on a background task so Initialized returns at once. Both
                // creating and closing it go through etoApp.Invoke to reach the UI thread, and the
                // 2000 ms sleep blocks only the worker.
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    DialogSplashScreen dialog = null;
                    etoApp.Invoke(() => {
                        dialog = new DialogSplashScreen();
                        dialog.Show();
                    });                  
                    System.Threading.Thread.Sleep(2000);
                    etoApp.Invoke(() => {
                        dialog?.Close();
                    });
                });               
                etoApp.Tray = new PrilatixTray();
                etoApp.Tray.Init();
                etoApp.Tray.Show();
                etoApp.Tray.GrpcTrayServer = trayServer;
                // Unlike DisplayArgs, every matching argument is opened, not just the first, and
                // nothing is called when none match.
                foreach (var arg in args)
                {
                    if (!string.IsNullOrEmpty(arg))
                    {
                        if (arg.StartsWith("cdesk://"))
                        {
                            var parsedArg = arg.Replace("cdesk://", "");
                            if (parsedArg.EndsWith("/"))
                            {
                                parsedArg = parsedArg.Substring(0, parsedArg.Length - 1);
                            }

                            RenlaVio.PrilatixApplication.OpenArgs.Open(parsedArg);
                        }
                    }
                }
            };

            // Removed again in finally, so resume events are handled only while this method runs.
            Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            Grpc.Core.Server server = null;
            try
            {
                if (GrpcUtils.ReadPorts())
                {
                    // Listens on localhost only, at GrpcUtils.TrayPort, with SSL server
                    // credentials.
                    server = new Grpc.Core.Server
                    {
                        Services = {
                            Cdesk.GRPC.Tray.BindService(trayServer)
                        },
                        Ports = { new Grpc.Core.ServerPort("localhost", GrpcUtils.TrayPort, GrpcCredentials.CreateSslServerCredentials()) }
                    };

                    bool startServer = true;
                    try
                    {
                        // Start throws when the port cannot be bound, which is reported as already
                        // running. The UI loop is then skipped, and finally ends the process.
                        server.Start();
                    }
                    catch
                    {
                        MessageBox.Show("CDESK 3 is already running.", MessageBoxType.Information);
                        startServer = false;
                    }

                    if (startServer)
                    {
                        // Toast activation is hooked only after the server starts, and its handler
                        // waits until the tray set in Initialized exists.
                        ToastNotificationManagerCompat.OnActivated += ToastNotificationManagerCompat_OnActivated;

                        // Blocks until the application quits, and then the finally block runs.
                        etoApp.Run();
                    }
                }
                else
                {
                    MessageBox.Show("Port is already allocated. Please restart CDESK Service.", MessageBoxType.Information);
                }
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, e, "", false);
            }
            finally
            {
                // Cleanup runs on every exit path, including a failed start or unreadable ports.
                // Kill ends the process without waiting for ShutdownAsync to complete.
                PrilatixLogger.LogInfoToFile("CdeskTray finished");
                Microsoft.Win32.SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
                ToastNotificationManagerCompat.OnActivated -= ToastNotificationManagerCompat_OnActivated;
                etoApp.Tray?.Dispose();
                etoApp?.Quit();
                server?.ShutdownAsync();
                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// May run before the tray exists, so it polls every 500 ms until both the tray and
        /// PrilatixApp.Config are set. The argument string is parsed for refType, id and adminId.
        /// The activation is forwarded only when adminId equals the config's AdminId as a string,
        /// so a toast with a different or missing adminId is ignored.
        /// </summary>
        private static void ToastNotificationManagerCompat_OnActivated(ToastNotificationActivatedEventArgsCompat e)
        {
            while (RenlaVio.PrilatixApplication.PrilatixInstance?.Tray == null || PrilatixApp.Config == null)
            {
                System.Threading.Thread.Sleep(500);
            }

            ToastArguments args = ToastArguments.Parse(e.Argument);
            args.TryGetValue("refType", out string refType);
            args.TryGetValue("id", out string id);
            args.TryGetValue("adminId", out string adminId);
            if (PrilatixApp.Config != null)
            {
                if (adminId == PrilatixApp.Config.AdminId.ToString())
                {
                    RenlaVio.PrilatixApplication.PrilatixInstance.Tray.Instance_NotificationActivated(RenlaVio.PrilatixApplication.PrilatixInstance.Tray, new NotificationEventArgs(id, refType));
                }
            }
        }

        /// <summary>
        /// Runs the form process for "open" and "debug". It starts the updater silently with the
        /// channel URL, hosts the form gRPC service on GrpcUtils.FormPort, and runs the UI with
        /// either the main form or the debug hook.
        /// </summary>
        private static void StartApp(string[] args, Eto.Platform platform)
        {
            try
            {
                // Updater launch failures are swallowed so the form still opens.
                Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cdeskupdater.exe"), "/silent -url " + UpdaterHelper.GetChannelUrl());
            }
            catch { }

            RenlaVio.PrilatixApplication etoApp = null;

            try
            {
                // If the ports cannot be read, nothing runs and finally ends the process at once.
                if (GrpcUtils.ReadPorts())
                {
                    var formServer = new gRPC.GrpcFormServer();
                    Grpc.Core.Server server = new Grpc.Core.Server
                    {
                        Services = {
                            Cdesk.GRPC.Form.BindService(formServer)
                        },
                        Ports = { new Grpc.Core.ServerPort("localhost", GrpcUtils.FormPort, GrpcCredentials.CreateSslServerCredentials()) }
                    };
                    try
                    {
                        // On a start failure the method returns, and finally still quits and kills
                        // this process.
                        server.Start();
                    }
                    catch
                    {
                        return;
                    }

                    etoApp = new RenlaVio.PrilatixApplication(platform, new PrilatixApplication()) { Name = "CDESK 3", BadgeLabel = "CDESK 3" };

                    etoApp.FormServer = formServer;
                    // args[0] is "open" or "debug" here, and "debug" calls FormServer.Debug
                    // instead of building the main form.
                    if (args[0] == "debug")
                    {
                        etoApp.FormServer.Debug();
                    }
                    else
                    {
                        try
                        {
                            // If building the main form throws, the method returns without running
                            // the loop.
                            etoApp.Main = new v2.Views.PrilatixForm2();
                        }
                        catch
                        {
                            return;
                        }
                    }

                    etoApp.Run();
                }
            }
            catch (Exception e)
            {
                // The collected log history is attached to the error entry, while the tray path
                // passes an empty string.
                var logs = LogHistory.GetLogsAsString();
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, e, logs, false);
            }
            finally
            {
                etoApp?.Quit();
                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// Logs every power mode change. Only Resume starts the delayed updater launch, which is
        /// not awaited, so this handler returns at once.
        /// </summary>
        private static void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            PrilatixLogger.LogInfoToFile("Microsoft.Win32.SystemEvent - " + e.Mode.ToString());
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            {
                CheckForUpdatesSilent();
            }
        }

        private static async System.Threading.Tasks.Task CheckForUpdatesSilent()
        {
            // Waits 30 s (30 * 1000 ms) after resume, then launches the updater silently and
            // swallows any launch failure.
            await System.Threading.Tasks.Task.Delay(30 * 1000);
            try
            {
                Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cdeskupdater.exe"), "/silent -url " + UpdaterHelper.GetChannelUrl());
            }
            catch { }
        }
    }

    /// <summary>
    /// Registers named Eto styles on WPF button handlers, and a widget gets a style's settings when
    /// its Style name matches.
    /// </summary>
    public static class ButtonHandlerStyle
    {
        public static void Init()
        {
            // Both tab styles remove the WPF border by setting its thickness to 0.
            Eto.Style.Add<ButtonHandler>("tab", h => h.Control.BorderThickness = new System.Windows.Thickness(0));
            Eto.Style.Add<ButtonHandler>("tabIcon", h => h.Control.BorderThickness = new System.Windows.Thickness(0));
            Eto.Style.Add<LinkButtonHandler>("DisucssionPreviewRow", h =>
            {
                h.Control.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                h.Control.TextAlignment = System.Windows.TextAlignment.Right;
            });

            // Each segmented style copies the widget's Text into the WPF Content and loads the WPF
            // resource with the same key. The as cast leaves Style null when that resource is not
            // a Style.
            Eto.Style.Add<ToggleButtonHandler>("SegmentedButtonCenter", h =>
            {
                h.Control.Content = h.Widget.Text;
                h.Control.Style = System.Windows.Application.Current.Resources["SegmentedButtonCenter"] as System.Windows.Style;;
            });

            Eto.Style.Add<ToggleButtonHandler>("SegmentedButtonLeft", h =>
            {
                h.Control.Content = h.Widget.Text;
                h.Control.Style = System.Windows.Application.Current.Resources["SegmentedButtonLeft"] as System.Windows.Style;;
            });
            Eto.Style.Add<ToggleButtonHandler>("SegmentedButtonRight", h =>
            {
                h.Control.Content = h.Widget.Text;
                h.Control.Style = System.Windows.Application.Current.Resources["SegmentedButtonRight"] as System.Windows.Style;
            });
        }
    }
}
