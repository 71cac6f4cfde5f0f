/*
 * Wraps a host-specific IPrilatixApplication in an Eto Application, so shared code can reach
 * platform services through the static PrilatixInstance. Most members just forward to the wrapped
 * host object, so it must be supplied at construction before any of them is used. OpenArgs.Open
 * turns a base64 JSON payload from a URI-scheme link into navigation on the UI thread. AppQuit
 * closes windows in rounds, checking after each one-second wait, then either quits the process or
 * reopens the default section. CancelLogout is static state that lets other code stop a pending
 * quit round.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Process = System.Diagnostics.Process;
using RenlaVio.gRPC;
using RenlaVio.v2.Views;
using RenlaVio.Dialogs;

namespace RenlaVio
{
    /// <summary>
    /// Forwards platform work to the host-specific IPrilatixApplication passed in at construction
    /// and adds the app-wide quit and link handling.
    /// </summary>
    public class PrilatixApplication : Application, IPrilatixApplication
    {
        /// <summary>
        /// Host implementation that every forwarding member delegates to; it is set once in the
        /// constructor and never null-checked, so a null host makes those members throw.
        /// </summary>
        IPrilatixApplication application;

        #region Public Static
        /// <summary>
        /// Bitmap cache keyed by string; despite its region it is per instance and is reached
        /// through PrilatixInstance.
        /// </summary>
        public Dictionary<string, Bitmap> ImageCache = new Dictionary<string, Bitmap>();

        /// <summary>
        /// Payload of a URI-scheme link; property names match the JSON keys as written, and only
        /// ref_type and ref_id drive behavior here.
        /// </summary>
        public class OpenArgs
        {
            public int admin_company_id { get; set; }
            public int ref_id { get; set; }
            public string ref_type { get; set; }
            public string server { get; set; }

            /// <summary>
            /// Runs on a worker task so the caller returns at once; decode, parse and navigation
            /// failures are logged with the raw payload rather than thrown.
            /// </summary>
            public static void Open(string base64)
            {
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        var base64EncodedBytes = Convert.FromBase64String(
                            base64);
                        // Bytes are read as ASCII, so any non-ASCII bytes in the JSON become '?'
                        // before deserializing.
                        var result = Encoding.ASCII.GetString(base64EncodedBytes);
                        OpenArgs args = JsonConvert.DeserializeObject<OpenArgs>(result);
                        if (args != null)
                        {
                            // On Mac the tray may not exist yet when a link arrives, so this polls
                            // once a second: c reaches 11 after eleven sleeps, and the method then
                            // gives up silently after about eleven seconds.
                            if (PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac)
                            {
                                int c = 0;
                                while (PrilatixTray.Static == null)
                                {
                                    c++;
                                    Thread.Sleep(1000);
                                    if (c > 10)
                                    {
                                        return;
                                    }
                                }
                            }

                            // Navigation touches UI, so it is marshalled back to the UI thread;
                            // only a ref_type of "req" opens anything, as the Request section at
                            // ref_id.
                            Application.Instance.Invoke(() =>
                            {
                                if (args.ref_type == "req")
                                {
                                    PrilatixInstance.OpenPrilatix(MenuManager.Section.Request, args.ref_id, null);
                                }
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        PrilatixLogger.Log("prilatix uri scheme: " + base64, e, "", false);
                    }
                });
            }
        }

        /// <summary>
        /// With onlyClose the process stays alive and restart then reopens the default section;
        /// without onlyClose the process ends through _Quit.
        /// </summary>
        public static void AppQuit(bool onlyClose = false, bool restart = false)
        {
            // Walks the window list from the end so that closing one does not shift indexes still
            // to visit; any close that throws is ignored so the loop carries on.
            for (int i = Application.Instance.Windows.Count(); i >= 0; i--)
            {
                try
                {
                    Application.Instance.Windows.ElementAt(i).Close();
                }
                catch
                {

                }
            }
            // Reset at the start of each round, so only a CancelLogout set during this round's
            // one-second wait aborts it.
            CancelLogout = false;
            // Snapshot of the remaining windows, compared after the wait to see whether the close
            // took effect.
            int count = Application.Instance.Windows.Count();
            if (Application.Instance.Windows.Any())
            {
                Application.Instance.Windows.Last().Close();
                // The follow-up check runs off the UI thread, so the one-second pause does not
                // block the closing window.
                Task.Factory.StartNew(() =>
                {
                    Thread.Sleep(1000);
                    if (CancelLogout)
                    {
                        return;
                    }
                    try
                    {
                        Application.Instance.Invoke(() =>
                        {
                            // A non-zero count that has not changed means the last window stayed
                            // open, so quitting stops here. Otherwise the method recurses and
                            // reaches the no-window branch once every window is gone.
                            if (Application.Instance.Windows != null && Application.Instance.Windows.Any() && count == Application.Instance.Windows.Count())
                            {
                                return;
                            }
                            AppQuit(onlyClose, restart);
                        });
                    }
                    catch
                    {
                        // If Invoke throws, this falls back to the same quit-or-restart choice as
                        // the branch with no windows.
                        if (!onlyClose)
                        {
                            _Quit();
                        }
                        else
                        {
                            if (restart)
                            {
                                PrilatixInstance.OpenPrilatix(MenuManager.DefaultSection, 0, null);
                            }
                        }
                    }
                });
            }
            else
            {
                if (!onlyClose)
                {
                    _Quit();
                }
                else
                {
                    if (restart)
                    {
                        PrilatixInstance.OpenPrilatix(MenuManager.DefaultSection, 0, null);
                    }
                }
            }
        }

        public static PrilatixApplication PrilatixInstance
        {
            get
            {
                // Null when the running Application is not a PrilatixApplication.
                return Application.Instance as PrilatixApplication;
            }
        }

        #endregion
        #region Attributes

        /// <summary>
        /// Static flag that other code can set during AppQuit's one-second wait to abandon the
        /// pending round.
        /// </summary>
        public static bool CancelLogout { get; set; }
        public bool Autostartup
        {
            get
            {
                return application.Autostartup;
            }
            set
            {
                application.Autostartup = value;
            }
        }
        public static bool IsV2 { get; set; }

        public gRPC.GrpcFormServer FormServer
        {
            get
            {
                return application.FormServer;
            }
            set
            {
                application.FormServer = value;
            }
        }
        public string FroalaPath
        {
            get
            {
                return application.FroalaPath;
            }
        }
        public Platform GetPlatform
        {
            get
            {
                return application.GetPlatform;
            }
        }
        public bool HasInternetConnection
        {
            get
            {
                return application.HasInternetConnection;
            }
        }
        public DebugDialog DebugDialog { get; set; }
        private string DebugMsg { get; set; }
        public Form DebugForm;
        private PrilatixForm2 main { get; set; }
        public PrilatixForm2 Main
        {
            get
            {
                return main;
            }
            set
            {
                main = value;
            }
        }
        public bool ShowDockIcon
        {
            set
            {
                application.ShowDockIcon = value;
            }
        }
        public PrilatixTray Tray { get; set; }
        public gRPC.GrpcTrayClient TrayClient
        {
            get
            {
                return application.TrayClient;
            }
            set
            {
                application.TrayClient = value;
            }
        }
        public PrilatixForm Form { get; set; }

        public string Version
        {
            get
            {
                return application.Version;
            }
        }
        #endregion

        #region Constructors
        public PrilatixApplication(
            Eto.Platform platform, IPrilatixApplication _application) : base(platform)
        {
            application = _application;
            // When no autostartup preference is stored, the setter is driven false and then true
            // through the host, which leaves autostart enabled.
            if (string.IsNullOrEmpty(Preferences.GetString("prilatix", "autostartup")))
            {
                Autostartup = false;
                Autostartup = true;
            }
        }
        #endregion
        #region Methods

        /// <summary>
        /// Disposes the tray and asks Eto to quit, then kills the current process, which ends it
        /// whatever Quit leaves running.
        /// </summary>
        private static void _Quit()
        {
            PrilatixInstance.Tray?.Dispose();
            Application.Instance.Quit();
            Process.GetCurrentProcess().Kill();
        }
        public void CloseDropdown(ComboBox comboBox)
        {
            application.CloseDropdown(comboBox);
        }
        public void ShowNotification(string title, string content, string refType, string id, int adminId)
        {
            application.ShowNotification(title, content, refType, id, adminId);
        }
        public string ConvertUrlFromPasteboard(string url)
        {
            return application.ConvertUrlFromPasteboard(url);
        }
        public void FreeUnmanagedMemory(bool collectGC)
        {
            application.FreeUnmanagedMemory(collectGC);
        }
        public FontFamily GetFontFamily(string name)
        {
            return application.GetFontFamily(name);
        }
        public Image GetIcon(string path)
        {
            return application.GetIcon(path);
        }
        public int GetWidth(Control control)
        {
            return application.GetWidth(control);
        }
        public int GetHeight(Control control)
        {
            return application.GetHeight(control);
        }
        public void CheckForUpdates()
        {
            application.CheckForUpdates();
        }
        public void CheckForUpdatesSilent()
        {
            application.CheckForUpdatesSilent();
        }
        public bool IsDropdownOpen(ComboBox comboBox)
        {
            return application.IsDropdownOpen(comboBox);
        }
        /// <summary>
        /// Both targets are optional: the tray is told first, then the form navigates. Because the
        /// method is async void, callers cannot await the navigation or catch its exceptions.
        /// </summary>
        public async void OpenPrilatix(MenuManager.Section section, int id, Dictionary<string, object> keyValues)
        {
            Tray?.OpenCdesk(section, id, keyValues);
            if (Form != null)
            {
                await Form.NavigationService.NavigateToSection(section, true, id, keyValues);
            }
        }
        public void OpenDatabasePath()
        {
            application.OpenDatabasePath();
        }
        public void OpenDropdown(ComboBox comboBox)
        {
            application.OpenDropdown(comboBox);
        }
        public void OpenFile(string path)
        {
            application.OpenFile(path);
        }
        public void RunOnBakcgroundUI(Action action)
        {
            application.RunOnBakcgroundUI(action);
        }
        public void ShowFile(string path)
        {
            application.ShowFile(path);
        }
        public void TakeScreenshot(Control control, string path)
        {
            application.TakeScreenshot(control, path);
        }
        public void StartService()
        {
            application.StartService();
        }
        public Point GetPositionInControl(Control control1, Control control2)
        {
            return application.GetPositionInControl(control1, control2);
        }
        public Point GetPositionOnScreen(Control control1)
        {
            return application.GetPositionOnScreen(control1);
        }
        public Uri[] CheckOutlookDropMsg(object obj)
        {
            return application.CheckOutlookDropMsg(obj);
        }
        public void RunDispatcherPriority(Action action, IPrilatixApplication.DispatcherPriority priority)
        {
            application.RunDispatcherPriority(action, priority);
        }
        public void DisableDispatcher(Action action)
        {
            application.DisableDispatcher(action);
        }
        #endregion
    }
}
