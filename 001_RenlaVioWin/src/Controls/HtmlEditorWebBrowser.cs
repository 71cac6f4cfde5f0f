/*
 * Hosts an HTML editor page in a WPF WebBrowser that this handler builds itself, hides its script
 * error dialogs, and drives the page through named script functions. Init posts credentials to the
 * login endpoint. Control_Navigated then moves to froala.html and, on the first load of that page,
 * installs the scripting bridge and sets the widget's original content before setting Inited.
 * Dispose detaches the load handler, blanks and disposes the browser on the UI thread, and asks
 * the application to free unmanaged memory. Win32 declarations for cookies and process memory sit
 * alongside.
 */
using Prilatix;
using RenlaVio.Win.Controls;
using Eto.Forms;
using Eto.Wpf.Forms;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace RenlaVio.Win.Controls
{
    public class HtmlEditorWebBrowser : WpfFrameworkElement<ScrollViewerWindowsFormsHost, HtmlEditor, Eto.Forms.WebView.ICallback>
    {
        private System.Windows.Controls.WebBrowser webBrowser;


        /// <summary>
        /// States reported by the wininet cookie functions; InternetSetCookieEx's return value is
        /// declared with this type.
        /// </summary>
        private enum InternetCookieState : int
        {
            COOKIE_STATE_UNKNOWN = 0x0,
            COOKIE_STATE_ACCEPT = 0x1,
            COOKIE_STATE_PROMPT = 0x2,
            COOKIE_STATE_LEASH = 0x3,
            COOKIE_STATE_DOWNGRADE = 0x4,
            COOKIE_STATE_REJECT = 0x5,
            COOKIE_STATE_MAX = 0x5
        }
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool InternetSetCookie(string lpszUrlName, string lpszCookieName, string lpszCookieData);

        [DllImport("wininet.dll")]
        private static extern InternetCookieState InternetSetCookieEx(string lpszURL, string lpszCookieName,
            string lpszCookieData, int dwFlags, int dwReserved);
        /// <summary>
        /// pcchCookieData is passed by reference: on input it gives the buffer size in characters,
        /// and on output it holds the length written.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetGetCookieEx(
            string pchURL,
            string pchCookieName,
            StringBuilder pchCookieData,
            ref uint pcchCookieData,
            int dwFlags,
            IntPtr lpReserved);

        /// <summary>
        /// Flag for the cookie functions' dwFlags that selects HTTP-only cookies.
        /// </summary>
        private int INTERNET_COOKIE_HTTPONLY = 0x00002000;


        public HtmlEditorWebBrowser()
        {
            // The WinForms host holds an ElementHost, which in turn holds the WPF browser. The
            // load handler is attached here and stays until Dispose removes it.
            Control = new ScrollViewerWindowsFormsHost();
            ElementHost wfHost = new ElementHost();
            webBrowser = new System.Windows.Controls.WebBrowser();
            Control.Child = wfHost;
            wfHost.Child = webBrowser;
            HideScriptErrors(webBrowser, true);
            webBrowser.LoadCompleted += Control_Navigated;
        }

        public void Init()
        {
            if (!Inited)
            {
                Login.LoginJsonIn login = new Login.LoginJsonIn
                {
                    login = PrilatixApp.Config.Username,
                    password = PrilatixApp.Config.Password,
                    emptyresponse = true
                };

                Uri u = new Uri(Connection.GetServerProtocol(PrilatixApp.Config.Server) + "api/auth/login?cookie=true&nojson=true");
                string postData = Newtonsoft.Json.JsonConvert.SerializeObject(login);
                byte[] executeData = Encoding.UTF8.GetBytes(postData);
                // Skipped once the editor page has loaded. The login object goes out as UTF-8 JSON
                // POST data.
                webBrowser.Navigate(u, "_self", executeData, "Content-Type: application/json");
            }
        }
        public bool Inited { get; private set; }


        public static void HideScriptErrors(System.Windows.Controls.WebBrowser wb, bool hide)
        {
            // Reads the private field holding the browser's ActiveX IWebBrowser2 object; if the
            // field is not found, the method returns without effect.
            var fiComWebBrowser = typeof(System.Windows.Controls.WebBrowser).GetField(
                "_axIWebBrowser2", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            if (fiComWebBrowser == null) return;

            var objComWebBrowser = fiComWebBrowser.GetValue(wb);
            // The ActiveX object can still be null before the browser has loaded. In that case,
            // the call is repeated when Loaded fires.
            if (objComWebBrowser == null)
            {
                wb.Loaded += (o, s) => HideScriptErrors(wb, hide); //In case we are to early
                return;
            }

            // Setting the COM Silent property by late binding turns the browser's script error
            // dialogs off when hide is true.
            objComWebBrowser.GetType().InvokeMember(
                "Silent", System.Reflection.BindingFlags.SetProperty, null, objComWebBrowser, new object[] { hide });
        }


        private void SetCookie()
        {
        }
        public string GetRange()
        {
            return webBrowser.InvokeScript("getSelectedHtml").ToString();
        }

        public void InsertText(string text)
        {
            webBrowser.InvokeScript("insertHtml", text);
        }

        public void InsertNode(string node)
        {
        }

        private void Control_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // Checked before Inited, so each completed login page leads on to the editor page. The
            // branch returns without raising DocumentLoaded.
            if(e.Uri.AbsoluteUri.Contains("api/auth/login?cookie=true&nojson=true"))
            {
                webBrowser.Navigate(PrilatixApp.Config.FroalaServer.Url + "froala.html");
                return;
            }

            if (!Inited)
            {
                if (e.Uri.AbsoluteUri.Contains("froala.html"))
                {
                    // Runs on the first editor-page load only. The bridge is installed before any
                    // script can call notify, then the original content, when there is any,
                    // replaces the page's HTML.
                    webBrowser.ObjectForScripting = new ObjectForScriptingHelper(this);
                    webBrowser.InvokeScript("toggleFullscreen");
                    if (!string.IsNullOrEmpty(Widget.OriginalContent))
                    {
                        Content = Widget.OriginalContent;
                    }
                    Inited = true;
                }
            }
            Widget.DocumentLoaded?.Invoke(this, new EventArgs());
        }

        public string Content
        {
            get
            {
                // Returns the page's getHtml result as text; a null script result makes ToString
                // throw.
                return webBrowser.InvokeScript("getHtml").ToString();
            }
            set
            {
                webBrowser.InvokeScript("setHtml", value);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Removed first so the about:blank navigation below does not reach Control_Navigated.
            webBrowser.LoadCompleted -= Control_Navigated;

            // Application.Instance.Invoke runs the teardown on the UI thread, where the WPF and
            // WinForms controls belong.
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                webBrowser.Navigate("about:blank");
                Control.Dispose();
                webBrowser.Dispose();
            });

            RenlaVio.PrilatixApplication.PrilatixInstance.FreeUnmanagedMemory(false);

            base.Dispose(disposing);
        }

        public void PasteImageBlob(string base64)
        {
            webBrowser.InvokeScript("loadImageFromBlob", base64);
        }

        public void ExecuteScriptWithResult(string script,Action<string> action)
        {
            string result = webBrowser.InvokeScript(script).ToString();

            action?.Invoke(result);
        }


        /// <summary>
        /// Always reports Transparent; any value assigned is discarded.
        /// </summary>
        public override Eto.Drawing.Color BackgroundColor
        {
            get
            {
                return Eto.Drawing.Colors.Transparent;
            }
            set
            {
               
            }
        }

        private void gd()
        {
            webBrowser.Navigate("about:blank");
            Control.Dispose();
            webBrowser.Dispose();
        }



        #region Imports 
        /// <summary>
        /// Sets the Working Set Size for the specified process by writing out virtual memory pages to disk.
        /// </summary>
        [DllImport("KERNEL32.DLL", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool SetProcessWorkingSetSize(IntPtr pProcess, int dwMinimumWorkingSetSize, int dwMaximumWorkingSetSize);
        /// <summary>
        /// Retrieves a pseudo handle for the current process.
        /// </summary> 
        [DllImport("KERNEL32.DLL", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        public static extern uint GetLastError();

        [ComVisible(true)]
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public class ObjectForScriptingHelper
        {
            private HtmlEditorWebBrowser context;
            private bool firstContentLoad;

            public ObjectForScriptingHelper(HtmlEditorWebBrowser context)
            {
                this.context = context;
                if (!string.IsNullOrEmpty(context.Widget.OriginalContent))
                {
                    firstContentLoad = true;
                }
            }

            /// <summary>
            /// Same dispatch as the bridge in HtmlEditTest. A context menu falls back to an empty
            /// string when reading the selection throws, and unknown messages appear in an
            /// information box.
            /// </summary>
            public void notify(string message)
            {
                switch (message)
                {
                    case "contentChanged":
                        context.Widget.OnChange?.Invoke(this, context.Content);
                        break;
                    case "onPaste":
                        {
                            context.Widget.Paste();
                            context.Widget.OnPaste?.Invoke(this, new EventArgs());
                        }

                        break;
                    case "onContextMenu":
                        {
                            try
                            {
                                string result = context.GetRange();
                                context.Widget.ContextMenu(result);
                            }
                            catch
                            {
                                context.Widget.ContextMenu("");
                            }
                        }

                        break;
                    case "onclick":
                        {
                            context.Widget.OnClick?.Invoke(this, new EventArgs());
                        }

                        break;
                    case "htmlSet":
                        break;
                    default:
                        Eto.Forms.MessageBox.Show(message, MessageBoxType.Information);
                        break;
                }
            }
        }
        #endregion
    }
}
