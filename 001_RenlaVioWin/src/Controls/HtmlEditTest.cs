/*
 * Hosts an HTML editor page in the Eto WPF browser control for an HtmlEditor widget and links the
 * widget with the page's script. Init posts the configured credentials to the server's login
 * endpoint. When that page finishes loading, Control_LoadCompleted navigates to froala.html. The
 * first load of that page installs the scripting bridge, loads the widget's original content and
 * sets Inited. Content, selection, insertion and image paste then go through named script
 * functions, while the page reports events back through ObjectForScriptingHelper.notify.
 */
using Prilatix;
using RenlaVio.Win.Controls;
using Eto.Forms;
using Eto.Wpf.Forms.Controls;
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using HtmlApplication = System.Windows.Application;
using HtmlButtons = System.Windows.Controls.Button;
using HtmlInt = System.Windows.Interop;

namespace RenlaVio.Win.Controls
{
    public class HtmlEditTest : WpfWebViewHandler, HtmlEditor.IHtmlEditorHandler
    {
        public bool Inited { get; private set; }


        private ScrollViewerWindowsFormsHost container = new ScrollViewerWindowsFormsHost();
        public override System.Windows.FrameworkElement ContainerControl
        {
            get
            {
                return container;
            }
        }

        /// <summary>
        /// The browser is nested in an ElementHost inside the container. The container, not the
        /// browser, is what layout receives as ContainerControl.
        /// </summary>
        public HtmlEditTest()
        {
            ElementHost wfHost = new ElementHost();
            wfHost.Child = Control;
            container.Child = wfHost; 
        }

        public string Content
        {
            get
            {
                // Returns the page's getHtml result as text; a null script result makes ToString
                // throw.
                return Control.InvokeScript("getHtml").ToString();
            }
            set
            {
                Control.InvokeScript("setHtml", value);
            }
        }

        public HtmlEditor Widget
        {
            get
            {
                // Null when the base widget is not an HtmlEditor.
                return base.Widget as HtmlEditor;
            }
        }

        public override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Load completions are handled only between OnLoad and OnUnLoad. So the login redirect
            // and editor setup happen only for navigations that finish while the control is
            // loaded.
            Control.LoadCompleted += Control_LoadCompleted;
        }

        public override void OnUnLoad(EventArgs e)
        {
            Control.LoadCompleted -= Control_LoadCompleted;
            base.OnUnLoad(e);
        }

        private void ClearFocus()
        {
            // The parent is disabled while the page's clearFocus runs and the window takes focus,
            // then enabled again.
            Widget.Parent.Enabled = false;

            Control.InvokeScript("clearFocus");

            Widget.ParentWindow.Focus();
            Widget.Parent.Enabled = true;
        }

        private void Control_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {

            // This check comes before the Inited check, so every completed login page leads on to
            // the editor page. The branch returns without raising DocumentLoaded.
            if (e.Uri.AbsoluteUri.Contains("api/auth/login?cookie=true&nojson=true"))
            {
                Control.Navigate(PrilatixApp.Config.FroalaServer.Url + "froala.html");
                return;
            }

            if (!Inited)
            {
                if (e.Uri.AbsoluteUri.Contains("froala.html"))
                {
                    // The bridge is installed before any script can call notify. Then setHtml,
                    // setAtStart and ClearFocus run on the new page, and Inited keeps this from
                    // repeating on later loads.
                    Control.ObjectForScripting = new ObjectForScriptingHelper(this);
                    Control.InvokeScript("toggleFullscreen");

                    if (!string.IsNullOrEmpty(Widget.OriginalContent))
                    {
                        Content = Widget.OriginalContent;
                    }
                    Control.InvokeScript("setAtStart");

                    ClearFocus();

                    Inited = true;
                }
            }
            // Raised for every completed load except the login page, including editor reloads
            // after Inited.
            Widget.DocumentLoaded?.Invoke(this, new EventArgs());
        }

        public void Init()
        {
            if (!Inited)
            {
                // Skipped once the editor page has loaded. The credentials are serialized to JSON
                // and sent as UTF-8 POST data with a JSON content type.
                Login.LoginJsonIn login = new Login.LoginJsonIn
                {
                    login = PrilatixApp.Config.Username,
                    password = PrilatixApp.Config.Password,
                    emptyresponse = true
                };

                Uri u = new Uri(Connection.GetServerProtocol(PrilatixApp.Config.Server) + "api/auth/login?cookie=true&nojson=true");
                string postData = JsonConvert.SerializeObject(login);
                byte[] executeData = Encoding.UTF8.GetBytes(postData);
                Control.Navigate(u, "_self", executeData, "Content-Type: application/json");
            }
        }

        public void ExecuteScriptWithResult(string script, Action<string> action)
        {
            // Runs synchronously in the browser; the callback may be null and receives the result
            // as text.
            string result = Control.InvokeScript(script).ToString();
            action?.Invoke(result);
        }

        public void InsertNode(string node)
        {
        }

        public void InsertText(string text)
        {
            Control.InvokeScript("insertHtml", text);
        }

        public void PasteImageBlob(string base64)
        {
            Control.InvokeScript("loadImageFromBlob", base64);
        }

        public string GetRange()
        {
            return Control.InvokeScript("getSelectedHtml").ToString();
        }

        /// <summary>
        /// ComVisible so the browser can expose an instance to page script as its external object.
        /// </summary>
        [ComVisible(true)]
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public class ObjectForScriptingHelper
        {
            private HtmlEditTest context;
            private bool firstContentLoad;
            public ObjectForScriptingHelper(HtmlEditTest context)
            {
                this.context = context;
                if (!string.IsNullOrEmpty(context.Widget.OriginalContent))
                {
                    firstContentLoad = true;
                }
            }

            /// <summary>
            /// Dispatches on exact event names. A content change passes the current HTML. A context
            /// menu gets the selected HTML, or an empty string when reading it throws. htmlSet is
            /// ignored, and any other message is shown in an information box.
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
    }
}
