/*
 * Hosts a WPF WebView2 as the Eto handler for an HtmlEditor widget and talks to a script-driven
 * editor page through named JavaScript functions. CreateControl places the WebView inside an
 * ElementHost inside a Windows Forms host and navigates to the server's login endpoint. Once that
 * page finishes, NavigationCompleted redirects to the configured editor page. On the editor page's
 * first load it toggles fullscreen, pushes the widget's original content and marks the editor as
 * initialized. The page reports events through the "mdevice" host object, whose Notify forwards
 * them to the widget on the UI thread. Synchronous reads pump a nested dispatcher frame until the
 * script result arrives.
 */
using RenlaVio.Win.Controls;
using Eto.Forms;
using Eto.Wpf.Forms;
using Eto.Wpf.Forms.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms.Integration;

namespace RenlaVio.Win.Controls
{
    public class HtmlEditorWebView2 : WpfFrameworkElement<Microsoft.Web.WebView2.Wpf.WebView2, HtmlEditor, Eto.Forms.WebView.ICallback>
    {

        /// <summary>
        /// This is the element Eto lays out; CreateControl nests an ElementHost in it and puts the
        /// WebView inside that.
        /// </summary>
        private ScrollViewerWindowsFormsHost container = new ScrollViewerWindowsFormsHost();
        public override FrameworkElement ContainerControl
        {
            get
            {
                return container;
            }
        }


        /// <summary>
        /// Set at the end of the initialization handler; NavigationCompleted blocks on it until the
        /// core handlers and host object are in place.
        /// </summary>
        ManualResetEvent resetEvent;
        private ManualResetEvent resetEvent2;
        protected override Microsoft.Web.WebView2.Wpf.WebView2 CreateControl()
        {
            Control = new Microsoft.Web.WebView2.Wpf.WebView2();
            resetEvent = new ManualResetEvent(false);
            resetEvent2 = new ManualResetEvent(false);
            Control.CoreWebView2InitializationCompleted += Control_CoreWebView2InitializationCompleted;

            // Assigning Source starts WebView2 initialization; NavigationCompleted recognizes this
            // login URL and then moves on to the editor page.
            Control.Source = new Uri(Prilatix.Connection.GetServerProtocol(Prilatix.PrilatixApp.Config.Server) + "api/auth/login?cookie=true&nojson=true");

            PresentationSource src = PresentationSource.FromVisual(container);

            // The resulting chain is container, then ElementHost, then WebView2.
            ElementHost el = new ElementHost();
            container.Child = el;
            el.Child = Control;
            return Control;
        }

        private void Control_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // CoreWebView2 only exists once initialization has completed, so its events are hooked
            // here rather than in CreateControl.
            Control.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;

            Control.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
            // Page script reaches ObjectForScriptingHelper under the name "mdevice" and calls
            // Notify on it.
            Control.CoreWebView2.AddHostObjectToScript("mdevice", new ObjectForScriptingHelper(this));

            resetEvent.Set();
        }

        private void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            
        }

        public string GetRange()
        {
            // Blocks until the page's getSelectedHtml returns; the value is the JSON-encoded
            // result that ExecuteScriptAsync produces.
            return WaitForScript(Control.ExecuteScriptAsync("getSelectedHtml();"));
        }

        /// <summary>
        /// The nested frame keeps the UI thread pumping messages, so WebView2 can deliver the
        /// result. The thread-pool continuation ends the frame, so Result no longer blocks; a
        /// faulted script task makes Result throw.
        /// </summary>
        private static string WaitForScript(Task<string> task)
        {
            var frame = new System.Windows.Threading.DispatcherFrame();
            task.ContinueWith(t => frame.Continue = false, TaskScheduler.Default);
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            return task.Result;
        }

        private async void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            resetEvent.WaitOne();
            // After the login page loads, the handler redirects and returns without raising
            // DocumentLoaded.
            if (Control.Source.AbsoluteUri.Contains("api/auth/login?cookie=true"))
            {
                Control.Source = new Uri(Prilatix.PrilatixApp.Config.FroalaServer.Url + "froala.html");
                return;
            }
            else
            if (!Inited && Control.Source.AbsoluteUri.Contains("froala.html"))
            {
                // A short 50 ms pause before the first script call on the editor page.
                await Task.Delay(50);
                await Control.ExecuteScriptAsync("toggleFullscreen();");
                // Null or empty original content leaves the editor as the page loaded it.
                if (!string.IsNullOrEmpty(Widget.OriginalContent))
                {
                    Content = Widget.OriginalContent;
                }
                // Later loads of the editor page skip this setup but still raise DocumentLoaded
                // below.
                Inited = true;
            }


            (Widget as HtmlEditor).DocumentLoaded?.Invoke(this, new EventArgs());
        }

        private void Control_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            Inited = true;
            (Widget as HtmlEditor).DocumentLoaded?.Invoke(this, new EventArgs());
        }

        
        /// <summary>
        /// WebView2 host objects must be COM-visible; AutoDual exposes the public methods to
        /// script.
        /// </summary>
        [ClassInterface(ClassInterfaceType.AutoDual), System.Runtime.InteropServices.ComVisible(true)]
        public class ObjectForScriptingHelper
        {
            private HtmlEditorWebView2 context;

            /// <summary>
            /// True only when the widget already had original content when the helper was created.
            /// </summary>
            private bool firstContentLoad;

            public ObjectForScriptingHelper(HtmlEditorWebView2 context)
            {
                this.context = context;
                if (!string.IsNullOrEmpty((context.Widget as HtmlEditor).OriginalContent))
                {
                    firstContentLoad = true;
                }
            }

            /// <summary>
            /// Script calls arrive here; InvokeAsync moves the work to the UI thread before
            /// dispatching on the message name.
            /// </summary>
            public void Notify(string message)
            {
                Eto.Forms.Application.Instance.InvokeAsync(async () =>
                {
                    switch (message)
                    {
                        case "contentChanged":
                            // OnChange receives the raw ExecuteScriptAsync result, so the HTML is
                            // still JSON-encoded, with its quotes.
                            string content = await context.Control.ExecuteScriptAsync("getHtml();");
                            (context.Widget as HtmlEditor).OnChange?.Invoke(this, content);
                            break;
                        case "onPaste":
                            (context.Widget as HtmlEditor).Paste();
                            (context.Widget as HtmlEditor).OnPaste?.Invoke(this, new EventArgs());
                            break;
                        case "onContextMenu":
                            // If reading the selection throws, the menu still opens, with an empty
                            // selection.
                            try
                            {
                                string s = context.GetRange();
                                (context.Widget as HtmlEditor).ContextMenu(s);
                            }
                            catch
                            {
                                (context.Widget as HtmlEditor).ContextMenu("");
                            }

                            break;
                        case "onclick":
                            (context.Widget as HtmlEditor).OnClick?.Invoke(this, new EventArgs());
                            break;
                        // Accepted with no action, so it does not reach the default message box.
                        case "htmlSet":

                            break;
                        // Any unrecognized message is shown to the user as-is.
                        default:
                            Eto.Forms.MessageBox.Show(message);
                            break;
                    }
                });
            }
        }

        public HtmlEditorWebView2()
        {

        }

        public string Content
        {
            get
            {
                string res = "";
                // Invoke waits on the UI thread, pumping messages, until the script result is in res.
                Eto.Forms.Application.Instance.Invoke(() =>
                {
                    res = WaitForScript(Control.ExecuteScriptAsync("getHtml();"));
                });
                return res;
            }
            set
            {
                // JSON serialization makes quotes and newlines a valid script string literal, and
                // null becomes an empty one. The call is not awaited, so the setter returns before
                // the page applies it.
                Control.ExecuteScriptAsync("setHtml(" + Newtonsoft.Json.JsonConvert.SerializeObject(value ?? "") + ");");
            }

        }

        public bool Inited { get; private set; }

        public override Eto.Drawing.Color BackgroundColor { get; set; }

        public void ExecuteScriptWithResult(string script, Action<string> action)
        {
            string res = "";
            // Runs getHtml regardless of the script argument, and waits for its result as the
            // Content getter does.
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                res = WaitForScript(Control.ExecuteScriptAsync("getHtml();"));
            });
            action?.Invoke(res);
        }

        public void Init()
        {
            // Omits nojson, but NavigationCompleted still matches because it only checks for
            // "api/auth/login?cookie=true".
            Control.Source = new Uri(Prilatix.Connection.GetServerProtocol(Prilatix.PrilatixApp.Config.Server) + "api/auth/login?cookie=true");
        }

        public void InsertNode(string node)
        {

        }

        public void InsertText(string text)
        {
            // Escaped the same way as the Content setter; fire-and-forget.
            Control.ExecuteScriptAsync("insertHtml(" + Newtonsoft.Json.JsonConvert.SerializeObject(text ?? "") + ");");
        }

        public void PasteImageBlob(string base64)
        {
            // The base64 text is spliced in verbatim, so the caller must pass something that is
            // already a valid script argument.
            Control.ExecuteScriptAsync("loadImageFromBlob(" + base64 + ")");
        }
    }

}
