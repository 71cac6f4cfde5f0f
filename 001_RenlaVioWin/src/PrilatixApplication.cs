/*
 * Implements the platform services the shared UI calls on Windows, using Win32 P/Invoke, the
 * registry, WPF and Eto's WPF backend. DPI helpers turn a window handle into a monitor DPI and a
 * scale ratio, which the SetDpiScale overloads and UserInterfaceCustomScale apply to menus, popups
 * and WebView2. The Autostartup preference and the Run registry value are kept in step by
 * AutostartupON and AutostartupOFF, and the constructor rewrites an existing Run value. Dispatcher
 * helpers queue actions on the WPF application behind Eto, and do nothing when Eto is not running
 * on WPF.
 */
using RenlaVio.gRPC;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Xps.Packaging;
using Prilatix;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Eto.Wpf;
using Eto.Wpf.Drawing;
using MahApps.Metro.Controls;
using Microsoft.Win32;

namespace RenlaVio.Win
{
    /// <summary>
    /// Windows implementation of IPrilatixApplication. It covers DPI lookups, the Run registry
    /// entry for autostart, shell and Explorer launches, starting the updater and the service, and
    /// queuing work on the WPF dispatcher.
    /// </summary>
    public class PrilatixApplication : IPrilatixApplication
    {
        /// <summary>
        /// MonitorFromPoint and GetDpiForMonitor are used only by GetDpi(IntPtr, DpiType).
        /// </summary>
        [DllImport("User32.dll")]
        private static extern IntPtr MonitorFromPoint([In] System.Drawing.Point pt, [In] uint dwFlags);

        [DllImport("Shcore.dll")]
        private static extern IntPtr GetDpiForMonitor([In] IntPtr hmonitor, [In] DpiType dpiType, out uint dpiX, out uint dpiY);

        /// <summary>
        /// The values are passed straight to GetDpiForMonitor as its MONITOR_DPI_TYPE argument, so
        /// they must keep these numbers.
        /// </summary>
        public enum DpiType
        {
            Effective = 0,
            Angular = 1,
            Raw = 2,
        }

        /// <summary>
        /// Any failure is swallowed, so constructing the object never throws. For example, a
        /// missing Run key gives a null registryKey, and the NullReferenceException it causes is
        /// caught.
        /// </summary>
        public PrilatixApplication()
        {
            // fixing earlier bug
            try
            {
                RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);

                var assembly = Assembly.GetExecutingAssembly();

                // The value is named after the assembly, the same name AutostartupON writes. It is
                // rewritten only when it already exists and points at a ".dll". In that case it
                // gets the ".exe" path beside the assembly.
                string result = registryKey.GetValue(assembly.GetName().Name) as string;
                if (result != null && result.EndsWith(".dll"))
                    registryKey.SetValue(assembly.GetName().Name, assembly.Location.Replace(".dll", ".exe"));
            }
            catch { }
        }

        public string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        [DllImport("KERNEL32.DLL", EntryPoint = "SetProcessWorkingSetSize", SetLastError = true,
            CallingConvention = CallingConvention.StdCall)]
        internal static extern bool SetProcessWorkingSetSize(IntPtr pProcess,
            int dwMinimumWorkingSetSize, int dwMaximumWorkingSetSize);

        [DllImport("KERNEL32.DLL", EntryPoint = "GetCurrentProcess", SetLastError = true,
            CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr GetCurrentProcess();


        public void FreeUnmanagedMemory(bool collectGC)
        {
            // Passing -1 for both sizes asks Windows to trim the working set of the current
            // process. Pages move out of RAM, but no memory is freed.
            SetProcessWorkingSetSize(GetCurrentProcess(), -1, -1);
            if (collectGC)
            {
                // WaitForPendingFinalizers blocks until the finalizers queued by the collection
                // have run.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Gives the effective DPI divided by 96, and never less than 1. For example, 144 DPI gives
        /// 1.5, while 96 DPI or lower gives 1.
        /// </summary>
        public static decimal GetDpiRatio(System.Windows.Window window)
        {
            uint dpi = GetDpi(window, DpiType.Effective);
            decimal dpiRatio = 1M;
            if (dpi > 96)
                dpiRatio = dpi / (decimal)96.0;
            return dpiRatio;
        }

        /// <summary>
        /// Same rule as the Window overload, but for a raw handle. For example, 120 DPI gives 1.25.
        /// </summary>
        public static decimal GetDpiRatio(IntPtr hwnd)
        {
            uint dpi = GetDpi(hwnd, DpiType.Effective);
            decimal dpiRatio = 1M;
            if (dpi > 96)
                dpiRatio = dpi / (decimal)96.0;
            return dpiRatio;
        }

        public static uint GetDpi(IntPtr hwnd, DpiType dpiType)
        {
            // The DPI is sampled at one pixel inside the top-left corner of the screen holding the
            // window, rather than at the window itself.
            var screen = System.Windows.Forms.Screen.FromHandle(hwnd);
            var pnt = new System.Drawing.Point(screen.Bounds.Left + 1, screen.Bounds.Top + 1);
            // Flag 2 makes MonitorFromPoint fall back to the nearest monitor instead of returning
            // null.
            var monitorHandle = MonitorFromPoint(pnt, 2);
            try
            {
                // Only the horizontal DPI is returned. The HRESULT is ignored, so a failing call
                // that does not throw returns whatever dpiX holds.
                GetDpiForMonitor(monitorHandle, dpiType, out uint dpiX, out uint dpiY);
                return dpiX;
            }
            catch
            {
                // If the Shcore call throws, the DPI comes from a GDI Graphics for the window
                // instead. The Graphics object is not disposed here.
                return Convert.ToUInt32(System.Drawing.Graphics.FromHwnd(hwnd).DpiX);
            }
        }

        public static uint GetDpi(System.Windows.Window window, DpiType dpiType)
        {
            // The handle is zero until the window has been shown or its handle has been created.
            var windowInteropHelper = new System.Windows.Interop.WindowInteropHelper(window);
            var hWnd = windowInteropHelper.Handle;
            return GetDpi(hWnd, dpiType);
        }

        public static void SetDpiScale(System.Windows.Controls.ContextMenu menu)
        {
            // A Graphics for handle zero reads the desktop DPI, not the menu's monitor.
            using (System.Drawing.Graphics gfx = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                float dpi = gfx.DpiX;
                decimal dpiRatio = 1M;
                if (dpi > 96)
                    dpiRatio = (decimal)dpi / (decimal)96.0;

                decimal scale = 1 - dpiRatio;
                scale = 1 + scale;
                scale = Math.Max(scale, (decimal)0.85);
                // Whatever the DPI, context menus end up scaled to 0.85.
                scale = 0.85M;

                UserInterfaceCustomScale(menu, (double)scale);
            }
        }

        public static void SetDpiScale(System.Windows.Controls.Primitives.Popup popup)
        {
            using (System.Drawing.Graphics gfx = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                float dpi = gfx.DpiX;
                decimal dpiRatio = 1M;
                if (dpi > 96)
                    dpiRatio = (decimal)dpi / (decimal)96.0;

                // Scale = 2 - ratio, floored at 0.85. For example, 96 DPI gives 1, 108 DPI gives
                // 0.875, and 120 DPI gives 0.75, which is raised to 0.85. The popup shrinks as DPI
                // rises.
                decimal scale = 1 - dpiRatio;
                scale = 1 + scale;
                scale = Math.Max(scale, (decimal)0.85);

                UserInterfaceCustomScale(popup, (double)scale);
            }
        }

        //This is for webview2, so that dropdown scroll under it
        public static void SetDpiScale(Microsoft.Web.WebView2.Wpf.WebView2 webView2)
        {
            // Same 2 - ratio rule, floored at 0.85, applied as the WebView2 zoom factor instead of
            // a layout transform.
            using (System.Drawing.Graphics gfx = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                float dpi = gfx.DpiX;
                decimal dpiRatio = 1M;
                if (dpi > 96)
                    dpiRatio = (decimal)dpi / (decimal)96.0;

                decimal scale = 1 - dpiRatio;
                scale = 1 + scale;
                scale = Math.Max(scale, (decimal)0.85);

                webView2.ZoomFactor = (double)scale;
            }
        }

        public static void UserInterfaceCustomScale(System.Windows.FrameworkElement control, double customScale)
        {
            // The origin is the top-left corner, and the transform takes part in layout, so
            // surrounding elements make room for the scaled size.
            control.LayoutTransform = new ScaleTransform(customScale, customScale, 0, 0);

            // Explicit sizes are multiplied as well. An auto size (NaN) stays NaN.
            control.Width = control.Width * customScale;
            control.Height = control.Height * customScale;

            var window = control as MahApps.Metro.Controls.MetroWindow;
            if (window != null)
            {
                // Metro windows are re-centred on the primary screen after resizing, whichever
                // monitor they were on.
                double screenHeight = System.Windows.SystemParameters.PrimaryScreenHeight;
                double screenWidth = System.Windows.SystemParameters.PrimaryScreenWidth;

                window.Top = (screenHeight - window.Height) / 2;
                window.Left = (screenWidth - window.Width) / 2;
            }
        }

        public Platform GetPlatform => Platform.Windows;

        public string FroalaPath
        {
            // The trailing slash keeps the value a folder path for callers that append file names
            // to it.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "html/"); }
        }

        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int description, int reservedValue);

        public bool HasInternetConnection
        {
            get
            {
                // Any exception from the wininet call is reported as no connection.
                try
                {
                    int description;
                    return InternetGetConnectedState(out description, 0);
                }
                catch
                {
                    return false;
                }
            }
        }

        public bool ShowDockIcon
        {
            set { }
        }

        public string ConvertUrlFromPasteboard(string url)
        {
            return url;
        }

        public void OpenFile(string path)
        {
            // UseShellExecute opens the path with the application associated with it, for example
            // a .pdf in the default viewer, rather than running it as a program.
            Process proc = new Process();
            proc.StartInfo = new ProcessStartInfo(path);
            proc.StartInfo.UseShellExecute = true;
            proc.Start();
        }

        public void ShowFile(string path)
        {
            // Explorer's /select switch opens the containing folder with the file highlighted. The
            // path is wrapped in quotes so spaces survive.
            Process.Start(Environment.GetEnvironmentVariable("WINDIR") + "\\explorer.exe", "/select,\"" + path + "\"");
        }

        
        public Eto.Drawing.Image GetIcon(string path)
        {
            // The icon is read from an empty temporary file with the same lower-cased extension.
            // The result therefore depends only on the extension, and the real file never has to
            // exist.
            string tempPath = System.IO.Path.GetTempPath() + Guid.NewGuid().ToString() + System.IO.Path.GetExtension(path).ToLower();
            Eto.Drawing.Image image;

            using (FileStream fs = new FileStream(tempPath, FileMode.CreateNew))
            {
                // The icon is extracted while the stream still holds the new empty file open.
                image = System.Drawing.Icon.ExtractAssociatedIcon(tempPath).ToEto();
            }
            
            try
            {
                // Deletion runs after the stream is closed. If deletion fails, the empty temp file
                // is left behind and nothing is reported.
                File.Delete(tempPath);
            }
            catch { }
            return image;
        }

        public void TakeScreenshot(Eto.Forms.Control control, string path)
        {
            var desktopSource = control.ToNative();
            // Renders at 96 DPI from the element's Width and Height, or its actual size when they
            // are auto. The PNG therefore has device-independent size, whatever the screen scaling.
            double renderWidth = double.IsNaN(desktopSource.Width) ? desktopSource.ActualWidth : desktopSource.Width;
            double renderHeight = double.IsNaN(desktopSource.Height) ? desktopSource.ActualHeight : desktopSource.Height;
            // The size is truncated to int. A zero-sized control makes RenderTargetBitmap throw.
            RenderTargetBitmap rtb = new RenderTargetBitmap((int)renderWidth, (int)renderHeight, 96d, 96d, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(desktopSource);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rtb));
            // File.Create overwrites any existing file at path.
            using (var fileStream = System.IO.File.Create(path))
            {
                encoder.Save(fileStream);
            }
        }

        public void OpenDatabasePath()
        {
            // Opens Explorer on the folder holding the database file.
            Process.Start(Environment.GetEnvironmentVariable("WINDIR") + "\\explorer.exe", Path.GetDirectoryName(PrilatixRepository.DatabaseFilePath));
        }


        public void CheckForUpdates()
        {
            try
            {
                // /checknow starts an interactive check against the channel URL. Failures, for
                // example a missing updater executable, are only logged.
                Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cdeskupdater.exe"), "/checknow -url " + UpdaterHelper.GetChannelUrl());
            }
            catch (Exception ex)
            {
                PrilatixLogger.Log("CheckForUpdates", ex);
            }
        }

        public void CheckForUpdatesSilent()
        {
            try
            {
                // Same as CheckForUpdates, but with /silent. Failures are logged under the same
                // "CheckForUpdates" tag.
                Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cdeskupdater.exe"), "/silent -url " + UpdaterHelper.GetChannelUrl());
            }
            catch (Exception ex)
            {
                PrilatixLogger.Log("CheckForUpdates", ex);
            }
        }

        public bool Autostartup
        {
            get {
                // Reads only the stored preference, not the registry. Anything other than "1",
                // including a missing value, means off.
                return Preferences.GetString("prilatix", "autostartup") == "1";
            }
            set
            {
                if (value)
                {
                    // The preference is written before the registry. AutostartupON resets it to
                    // "0" if the registry write fails, so the getter then reports off.
                    Preferences.SetString("prilatix", "autostartup", "1");
                    AutostartupON();
                }
                else
                {
                    Preferences.SetString("prilatix", "autostartup", "0");
                    AutostartupOFF();
                }
            }
		}

        public GrpcFormServer FormServer { get; set; }

        public GrpcTrayClient TrayClient { get; set; }

        private void AutostartupON()
        {
            try
            {
                // Writes the ".exe" path beside the assembly under the assembly's name, the same
                // value the constructor rewrites.
                RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                
                var assembly = Assembly.GetExecutingAssembly();
                registryKey.SetValue(assembly.GetName().Name, assembly.Location.Replace(".dll", ".exe"));
            }
            catch
            {
                Preferences.SetString("prilatix", "autostartup", "0");
            }
        }

        private void AutostartupOFF()
        {
            try
            {
                RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);

                var assembly = Assembly.GetExecutingAssembly();
                // If the value does not exist, DeleteValue throws, and the empty catch ignores it.
                registryKey.DeleteValue(assembly.GetName().Name);
            }
            catch { }
        }

        public int GetWidth(Eto.Forms.Control control)
        {
            return (int)control.ToNative().ActualWidth;
        }

        public int GetHeight(Eto.Forms.Control control)
        {
            // A negative height is clamped to 0.
            return Math.Max((int)control.ToNative().ActualHeight, 0);
        }

        public async Task<Stream> TransformCircle(string path)
        {
            // Always returns null, so callers must handle a missing stream.
            return null;
        }

        public void OpenDropdown(Eto.Forms.ComboBox comboBox)
        {
            // Only the WPF EtoComboBox is handled. Any other ControlObject makes these dropdown
            // calls do nothing, or return false.
            Eto.Wpf.Forms.Controls.EtoComboBox control = comboBox.ControlObject as Eto.Wpf.Forms.Controls.EtoComboBox;
            if (control != null)
            {
                control.IsDropDownOpen = true;
            }
        }

        public void CloseDropdown(Eto.Forms.ComboBox comboBox)
        {
            Eto.Wpf.Forms.Controls.EtoComboBox control = comboBox.ControlObject as Eto.Wpf.Forms.Controls.EtoComboBox;
            if (control != null)
            {
                control.IsDropDownOpen = false;
            }
        }

        public bool IsDropdownOpen(Eto.Forms.ComboBox comboBox)
        {
            Eto.Wpf.Forms.Controls.EtoComboBox control = comboBox.ControlObject as Eto.Wpf.Forms.Controls.EtoComboBox;
            return control != null && control.IsDropDownOpen;
        }

        public void RunOnBakcgroundUI(System.Action action)
        {
            var application = ((Eto.Forms.Application)Eto.Forms.Application.Instance).ControlObject as System.Windows.Application;
            if (application != null)
            {
                // BeginInvoke queues the action at Send priority and returns at once. Nothing runs
                // if the Eto application is not backed by WPF.
                application.Dispatcher.BeginInvoke(DispatcherPriority.Send, action);
            }
        }


        public Eto.Drawing.FontFamily GetFontFamily(string name)
        {
            // The name is looked up in the application resources, for example "PoppinsRegular",
            // which the handler remaps to the chosen font. A missing key gives a null WPF family.
            return new Eto.Drawing.FontFamily(new FontFamilyHandler(System.Windows.Application.Current.Resources[name] as System.Windows.Media.FontFamily));
        }

        /// <summary>
        /// lastStart and startCount throttle StartService.
        /// </summary>
        private DateTime? lastStart;
        private int startCount;
        public void StartService()
        {
            try
            {
                // After five starts, a new start is skipped if the last one was under 30 seconds
                // ago. For example, starts at 0, 5, 10, 15 and 20 s make the count 5, so a call at
                // 40 s is skipped, while one at 51 s runs and the count becomes 6.
                if ( lastStart != null && (DateTime.Now - lastStart.Value).TotalSeconds < 30 && startCount>=5)
                    return;
                // The count resets only when an hour or more has passed since the last successful
                // start.
                if (lastStart != null && (DateTime.Now - lastStart.Value).TotalHours >= 1)
                    startCount = 0;
                Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CdeskService.exe"));
                lastStart = DateTime.Now;
                startCount++;
            }
            catch (Exception ex)
            {
                // Failures are shown to the user, and neither lastStart nor the count changes.
                Eto.Forms.MessageBox.Show(ex.Message);
            }
        }

        public Eto.Drawing.Point GetPositionInControl(Eto.Forms.Control control1, Eto.Forms.Control control2)
        {
            FrameworkElement w1 = control1.ToNative();
            FrameworkElement w2 = control2.ToNative();

            // TransformToAncestor throws if control2 is not an ancestor of control1. The offset is
            // truncated to whole pixels.
            System.Windows.Point relativeLocation = w1.TransformToAncestor(w2).Transform(new System.Windows.Point(0, 0));

            return new Eto.Drawing.Point((int)relativeLocation.X, (int)relativeLocation.Y);
        }

        public Eto.Drawing.Point GetPositionOnScreen(Eto.Forms.Control control1)
        {
            var point = control1.PointToScreen(new Eto.Drawing.PointF(0f, 0f));

            return new Eto.Drawing.Point((int)point.X, (int)point.Y);
        }

        public void ShowNotification(string title, string content, string refType, string id, int adminId)
        {
            // refType, id and adminId are stored as toast arguments and are handed back when the
            // user activates the toast.
            new Microsoft.Toolkit.Uwp.Notifications.ToastContentBuilder()
                .AddArgument("refType", refType)
                .AddArgument("id", id)
                .AddArgument("adminId", adminId)
                .AddText(title)
                .AddText(content)
                .Show();
        }

        /// <summary>
        /// Outlook puts the attachment names under "FileGroupDescriptor" and the contents under
        /// "FileContents", matched by index. Each attachment is saved under AppData "PRILATIX
        /// 3/temp" and returned as a file URI. Anything other than a WPF data object yields an
        /// empty array.
        /// </summary>
        public Uri[] CheckOutlookDropMsg(object obj)
        {
            string createPath(string filename)
            {
                var subfolder = Path.Combine(Path.Combine(PrilatixApp.AppDataPath, "PRILATIX 3"), "temp");
                Directory.CreateDirectory(subfolder);
                return Path.Combine(subfolder, Prilatix.Attachment.MakeValidFileName(filename));
            }

            var eObj = obj as Eto.Forms.DataObject;
            if (eObj != null)
            {
                var dataObject = eObj.ControlObject as System.Windows.DataObject;
                if (dataObject != null)
                {
                    OutlookDataObject outlookDataObject = new OutlookDataObject(dataObject);

                    // names and contents are read by matching index, so the loop relies on both
                    // arrays having the same length.
                    string[] names = (string[])outlookDataObject.GetData("FileGroupDescriptor");
                    MemoryStream[] contents = (MemoryStream[])outlookDataObject.GetData("FileContents");

                    List<Uri> result = new List<Uri>();

                    for (int i = 0; i < names.Length; ++i)
                    {
                        string name = names[i];
                        MemoryStream content = contents[i];

                        string path = createPath(name);
                        // The file name is sanitised by MakeValidFileName. An existing file with
                        // the same name is overwritten.
                        FileStream fs = File.Create(path);
                        content.WriteTo(fs);
                        fs.Close();
                        // The URI is built by concatenating the local path.
                        result.Add(new Uri("file://" + path));
                    }

                    return result.ToArray();
                }
            }

            return new Uri[] { };
        }

        public void RunDispatcherPriority(System.Action action, IPrilatixApplication.DispatcherPriority priority)
        {
            var application = ((Eto.Forms.Application)Eto.Forms.Application.Instance).ControlObject as System.Windows.Application;
            // The cast keeps the numeric value, so each IPrilatixApplication.DispatcherPriority
            // member must have the same number as the WPF priority it stands for.
            if (application != null)
                application.Dispatcher.BeginInvoke((DispatcherPriority)priority, action);
        }

        public void DisableDispatcher(System.Action action)
        {
            var control = ((Eto.Forms.Application)Eto.Forms.Application.Instance).ControlObject;
            var application = control as System.Windows.Application;
            if (application != null)
            {
                System.Action coreAction = () =>
                {
                    // DisableProcessing stops the dispatcher from pumping other queued work while
                    // the action runs, even if the action would wait on the dispatcher. Disposing
                    // the returned scope turns processing back on.
                    using (application.Dispatcher.DisableProcessing())
                    {
                        action();
                    }
                };

                application.Dispatcher.BeginInvoke(DispatcherPriority.Send, coreAction);
            }
        }
    }
}
