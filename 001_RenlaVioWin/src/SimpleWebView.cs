/*
 * Hosts an HTML browser in two forms: the WinForms WebBrowser inside a WindowsFormsHost, and the
 * native WPF WebBrowser. Each can post a JSON login to the configured server, show HTML strings
 * and navigate to addresses. Login must run before NavigateTo, because NavigateTo blocks a worker
 * thread on the event Login creates. The Navigated handler sets that event, then the worker
 * marshals the actual navigation back to the UI thread. Both handlers encode non-ASCII characters
 * as HTML entities before loading markup. The WPF handler also exposes a COM-visible object so
 * page script can raise the widget's notify event.
 */
using Prilatix;
using static Prilatix.Login;
using RenlaVio;
using RenlaVio.Win.Controls;
using Eto.Drawing;
using Eto.Forms;
using Eto.Wpf.CustomControls;
using Eto.Wpf.Forms;
using Newtonsoft.Json;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WpfControl = System.Windows.Controls.TabItem;
using HtmlException = System.Runtime.InteropServices.COMException;
using WpfDataFormats = System.Windows.DataFormats;
using WpfDataObject = System.Windows.DataObject;
using WpfNative = System.Windows.Forms.WebBrowser;
using Size = System.Drawing.Size;
using SizeF = System.Drawing.SizeF;

namespace RenlaVio.Win
{
    public class SimpleWebViewHandler : WpfFrameworkElement<System.Windows.Forms.Integration.WindowsFormsHost, SimpleWebView, Eto.Forms.Control.ICallback>, SimpleWebView.ISimpleWebViewHandler
    {
        /// <summary>
        /// Starts unsignaled in Login. Once the first navigation completes it stays signaled, so
        /// later NavigateTo calls proceed at once.
        /// </summary>
        private ManualResetEvent resetEvent;
        System.Windows.Forms.WebBrowser webBrowser;

        [DllImport("kernel32.dll")]
        public static extern uint GetLastError();

        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool InternetSetCookie(string lpszUrlName, string lpszCookieName, string lpszCookieData);
        [DllImport("wininet.dll")]
        static extern InternetCookieState InternetSetCookieEx(string lpszURL, string lpszCookieName, string lpszCookieData, int dwFlags, int dwReserved);
        [DllImport("wininet.dll", SetLastError = true)]
        static extern bool InternetGetCookieEx(string pchURL, string pchCookieName, StringBuilder pchCookieData, ref uint pcchCookieData, int dwFlags, IntPtr lpReserved);
        int INTERNET_COOKIE_HTTPONLY = 0x00002000;


        /// <summary>
        /// Mirrors the wininet cookie state values that InternetSetCookieEx returns.
        /// </summary>
        enum InternetCookieState
        {
            COOKIE_STATE_UNKNOWN = 0x0,
            COOKIE_STATE_ACCEPT = 0x1,
            COOKIE_STATE_PROMPT = 0x2,
            COOKIE_STATE_LEASH = 0x3,
            COOKIE_STATE_DOWNGRADE = 0x4,
            COOKIE_STATE_REJECT = 0x5,
            COOKIE_STATE_MAX = 0x5
        }

        public SimpleWebViewHandler()
        {

            Control = new System.Windows.Forms.Integration.WindowsFormsHost();
            webBrowser = new System.Windows.Forms.WebBrowser();
            // Suppresses the browser's own script error dialogs. HideScriptErrors repeats this on
            // the underlying COM browser after each navigation.
            webBrowser.ScriptErrorsSuppressed = true;
            Control.Child = webBrowser;
            webBrowser.Navigated += WebBrowser_Navigated;

        }

        private void WebBrowser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            // Releases any NavigateTo calls waiting on the login navigation. resetEvent is created
            // only in Login, so a navigation before Login finds it null and releases nothing.
            resetEvent?.Set();
            HideScriptErrors(webBrowser, true);
        }
        /// <summary>
        /// Unhooks the handler and navigates to a blank page before disposing the browser, then
        /// disposes the host that owns it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            webBrowser.Navigated -= WebBrowser_Navigated;
            webBrowser.Navigate("about:blank");
            webBrowser.Dispose();
            (Control as System.Windows.Forms.Integration.WindowsFormsHost).Dispose();
            RenlaVio.PrilatixApplication.PrilatixInstance.FreeUnmanagedMemory(false);
            base.Dispose(disposing);
        }

        public override Color BackgroundColor { get; set; }

        /// <summary>
        /// Posts the configured credentials as a UTF-8 JSON body to the server's login endpoint in
        /// this browser. Any session cookie it receives therefore belongs to the browser itself.
        /// The method returns true without looking at the response.
        /// </summary>
        public bool Login()
        {
            LoginJsonIn loginData = new LoginJsonIn()
            {
                login = Prilatix.PrilatixApp.Config.Username,
                password = Prilatix.PrilatixApp.Config.Password,
                emptyresponse = true
            };
            Uri url = new Uri(Connection.GetServerProtocol(Prilatix.PrilatixApp.Config.Server) + "api/auth/login?cookie=true&nojson=true");
            byte[] postData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(loginData));
            webBrowser.Navigate(url, "_self", postData, "Content-Type: application/json");

            // Created after the navigation has started; the Navigated handler signals it.
            resetEvent = new ManualResetEvent(false);
            return true;
        }

        public void Print()
        {
        }
        public void Export2PDF()
        {
        }

        /// <summary>
        /// Each call queues a task that waits on resetEvent on a pool thread, so the UI thread is
        /// not blocked. The browser is only touched inside Invoke, on the UI thread.
        /// </summary>
        public void NavigateTo(string address)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                resetEvent.WaitOne();

                Eto.Forms.Application.Instance.Invoke(() =>
                {
                    webBrowser.Navigate(address);
                });

            });

        }

        /// <summary>
        /// Reads the WinForms browser's private COM field through reflection and sets its Silent
        /// property. If the field is absent or not yet created, the method returns and changes
        /// nothing.
        /// </summary>
        public void HideScriptErrors(WpfNative wb, bool hide)
        {
            FieldInfo fiComWebBrowser = typeof(System.Windows.Forms.WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fiComWebBrowser == null) return;
            Object objComWebBrowser = fiComWebBrowser.GetValue(wb);
            if (objComWebBrowser == null) return;
            objComWebBrowser.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, objComWebBrowser, new object[] { hide });
        }

        public void LoadHtml(string html)
        {
           
            webBrowser.DocumentText = FixHtml(html);
            
        }
        /// <summary>
        /// Replaces every UTF-16 code unit above 127 with a decimal character reference. For
        /// example, 'é' (233) becomes "&amp;#233;", while ASCII text is copied unchanged.
        /// </summary>
        public string FixHtml(string HTML)
        {
            StringBuilder tempand = new StringBuilder();
            foreach (char c in HTML.ToCharArray())
            {
                if (Convert.ToInt32(c) > 127)
                {
                    tempand.Append("&#" + Convert.ToInt32(c) + ";");
                }
                else
                {
                    tempand.Append(c);
                }
            }
            return tempand.ToString();
        }
    }

    /// <summary>
    /// WPF variant of the same handler. Page script can call window.external.notify, which raises
    /// the widget's notify event.
    /// </summary>
    public class SimpleWpfWebViewHandler : WpfFrameworkElement<System.Windows.Controls.WebBrowser, SimpleWebView2, Eto.Forms.Control.ICallback>, SimpleWebView2.ISimpleWebViewHandler2
    {
        private ManualResetEvent resetEvent;
        public SimpleWpfWebViewHandler()
        {
            Control = new System.Windows.Controls.WebBrowser();
            Control.Navigated += WebBrowser_Navigated;
        }
        /// <summary>
        /// A new TestScript is assigned after every navigation, so each loaded page gets a
        /// scripting object bound to this handler.
        /// </summary>
        public void InitScripting()
        {
            Control.ObjectForScripting = new TestScript(this);
        }

        /// <summary>
        /// ObjectForScripting requires a public COM-visible class. Its notify method forwards the
        /// message and sender to Widget.OnNotify.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        public class TestScript
        {
            SimpleWpfWebViewHandler handler;
            public TestScript(SimpleWpfWebViewHandler handler)
            {
                this.handler = handler;
            }

            public void notify(string message)
            {
                handler.Widget.OnNotify(this, message);
            }
        }

        [System.Runtime.InteropServices.ComVisible(true)]
        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        public class ObjectForScriptingHelper
        {
            SimpleWpfWebViewHandler context;
            bool firstContentLoad;

            public ObjectForScriptingHelper(SimpleWpfWebViewHandler context)
            {
                this.context = context;
            }
            /// <summary>
            /// Only the exact message "onclick" raises the widget's OnClick; other messages are
            /// ignored.
            /// </summary>
            public void notify(string message)
            {
                if (message == "onclick")
                {
                    context.Widget.OnClick?.Invoke(this, new EventArgs());
                }
            }
        }

        [System.Runtime.InteropServices.ComVisible(true)]
        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        public void notify(string message)
        {
            Widget.OnNotify(this, message);
        }

        /// <summary>
        /// Signals waiting NavigateTo calls, silences script errors through HtmlEditorWebBrowser,
        /// then re-attaches the scripting object for the new page.
        /// </summary>
        private void WebBrowser_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            resetEvent?.Set();
            HtmlEditorWebBrowser.HideScriptErrors(Control, true);
            InitScripting();
        }

        public void LoadHtml(string html)
        {
            // NavigateToString receives the entity-encoded HTML, so it arrives as pure ASCII.
            Control.NavigateToString(FixHtml(html));
        }
        protected override void Dispose(bool disposing)
        {
            Control.Navigated -= WebBrowser_Navigated;
            Control.Navigate("about:blank");
            Control.Dispose();
            RenlaVio.PrilatixApplication.PrilatixInstance.FreeUnmanagedMemory(false);
            base.Dispose(disposing);
        }

        public override Color BackgroundColor { get; set; }

        public bool Login()
        {
            LoginJsonIn loginData = new LoginJsonIn()
            {
                login = Prilatix.PrilatixApp.Config.Username,
                password = Prilatix.PrilatixApp.Config.Password,
                emptyresponse = true
            };
            Uri url = new Uri(Connection.GetServerProtocol(Prilatix.PrilatixApp.Config.Server) + "api/auth/login?cookie=true&nojson=true");
            byte[] postData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(loginData));
            Control.Navigate(url, "_self", postData, "Content-Type: application/json");

            resetEvent = new ManualResetEvent(false);
            return true;
        }

        /// <summary>
        /// Same wait-then-invoke pattern as the WinForms handler, so Login must have created
        /// resetEvent first.
        /// </summary>
        public void NavigateTo(string address)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                resetEvent.WaitOne();

                Eto.Forms.Application.Instance.Invoke(() =>
                {
                    Control.Navigate(address);
                });
            });

        }
        public string FixHtml(string HTML)
        {
            StringBuilder tempand = new StringBuilder();
            foreach (char c in HTML.ToCharArray())
            {
                if (Convert.ToInt32(c) > 127)
                {
                    tempand.Append("&#" + Convert.ToInt32(c) + ";");
                }
                else
                {
                    tempand.Append(c);
                }
            }
            return tempand.ToString();
        }

        /// <summary>
        /// Calls the page's script function named s with the given arguments.
        /// </summary>
        public void ExecuteScript(string s, params object[] args)
        {
            Control.InvokeScript(s, args);
        }
    }
}
