/*
 * Hosts a rich-text HTML editor page in a WebView2 and bridges it to the Eto HtmlEditor widget.
 * Initialize creates a browser environment in a per-user data folder and starts core
 * initialization. OnLoad awaits that same environment task, exposes the scripting helper to the
 * page and hooks request and navigation events, and InitializationCompleted navigates to the
 * editor page on the configured server. Once that page loads, script initializes it and the stored
 * HTML, height and toolbar colour are pushed in. Content goes in as Base64 through setBase64 and
 * is read back through getBase64 whenever the page reports a change, with _html caching the last
 * known text.
 */
using Prilatix;
using static Prilatix.ApiPortal;
using RenlaVio.v2.Controls;
using Eto.Drawing;
using Eto.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Xaml.Behaviors;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows;

namespace RenlaVio.Win.Controls
{
    public class HtmlEditor2Handler : Eto.Wpf.Forms.WpfFrameworkElement<HtmlEditorWebView, v2.Controls.HtmlEditor, Eto.Forms.Control.ICallback>, v2.Controls.HtmlEditor.IHandler
    {
        private CoreWebView2Environment _enviroment;
        /// <summary>
        /// Set in Initialize and awaited again in OnLoad so both calls use the same environment;
        /// while it is still null, OnLoad passes whatever _enviroment holds.
        /// </summary>
        private Task<CoreWebView2Environment> _enviromentTask;
        /// <summary>
        /// Page script calls Notify on this object, and OnLoad maps its events to widget callbacks;
        /// Dispose sets it to null, which is why OnLoad and OnUnLoad check it first.
        /// </summary>
        private ObjectForScriptingHelper objectForScripting;
        private ScrollTrigger scrollTrigger;
        private IAuthenticationService authenticationService;

        protected override bool DisposeControl
        {
            get { return true; }
        }

        /// <summary>
        /// Last HTML known on both sides; the Html setter and the content-changed handler compare
        /// against it, so an equal value neither reloads the page nor notifies the widget.
        /// </summary>
        private string _html;

        /// <summary>
        /// Kept so NavigationCompleted can apply the colour again after each successful page load.
        /// </summary>
        private Color? toolbarColor;

        public override Color BackgroundColor { get; set; }
        public override int Height
        {
            get
            {
                return base.Height;
            }
            set
            {
                base.Height = value;
                if (Control?.CoreWebView2 != null)
                {
                    // The page gets the height minus 65, e.g. Height 300 runs setHeight(235);.
                    // Before CoreWebView2 exists nothing is sent, and NavigationCompleted
                    // reassigns Height to send it then.
                    var pixel = 65;
                    Control?.ExecuteScriptAsync("setHeight(" + (value - pixel).ToString() + ");");
                }
            }
        }

        public string Html
        {
            get { return _html; }
            set
            {
                // Assigning the current string does nothing; only a different value reaches
                // LoadHtml.
                if (value != _html)
                {
                    _html = value;
                    LoadHtml(value);
                }
            }
        }

        public HtmlEditor2Handler()
        {
            this.objectForScripting = new ObjectForScriptingHelper();
        }

        public override bool Enabled
        {
            get
            {
                return this.Control.IsEnabled;
            }
            set
            {
                this.Control.IsEnabled = value;
            }
        }

        /// <summary>
        /// Write-only: stores the colour for later page loads and pushes it to the page now.
        /// </summary>
        public Color SetToolbarColor
        {
            set
            {
                toolbarColor = value;
                SetToolBarColor(value);
            }
        }

        private async void SetToolBarColor(Color value)
        {
            // Waits for the core so the script is not run before CoreWebView2 exists.
            await Control.EnsureCoreWebView2Async();
            await this.Control.ExecuteScriptAsync("setToolbarColor('" + value.ToHex(false) + "');");
        }

        public bool ShowFullscreenBtn { get; set; }

        protected override HtmlEditorWebView CreateControl()
        {
            var view = new HtmlEditorWebView();
            return view;
        }

        /// <summary>
        /// async void, so the base setup and scroll trigger complete synchronously and the caller
        /// resumes at the first await on environment creation.
        /// </summary>
        protected override async void Initialize()
        {
            base.Initialize();

            this.authenticationService = new AuthenticationService();

            PrilatixApplication.SetDpiScale(Control);

            scrollTrigger = new ScrollTrigger();
            // Every scroll reported by the trigger reaches the widget as OnParentScrolled through
            // a command.
            scrollTrigger.Actions.Add(new InvokeCommandAction() { Command = new v2.Command() { ExecuteCmd = (obj) => { this.Widget.OnParentScrolled(); } } });

            Microsoft.Xaml.Behaviors.Interaction.GetTriggers(Control).Add(scrollTrigger);

            // Browser data goes in a fixed folder under the user's roaming application data,
            // shared by every editor instance.
            string path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PRILATIX Desktop client"), "WpfWebView2");
            var option = new CoreWebView2EnvironmentOptions("–incognito ");
            _enviromentTask = CoreWebView2Environment.CreateAsync(null, path, option);
            _enviroment = await _enviromentTask;
            // COM and invalid-operation failures are swallowed; the view then has no CoreWebView2
            // and the handlers that test for it skip their work.
            try
            {
                await Control.EnsureCoreWebView2Async(_enviroment);
            }
            catch (COMException)
            {
            }
            catch(InvalidOperationException)
            {

            }
        }

        public void ClearFocus()
        {
            Control.ClearInnerFocus();
        }

        private void Control_FroalaFocusCleared(object sender, EventArgs e)
        {
            Widget.OnFroalaFocusClerad();
        }

        public override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Event subscriptions here are mirrored one for one by OnUnLoad.
            if (this.objectForScripting != null)
            {
                this.objectForScripting.ContentChanged += ObjectForScripting_ContentChanged;
                this.objectForScripting.Clicked += ObjectForScripting_Clicked;
                this.objectForScripting.ExpandClicked += ObjectForScripting_ExpandClicked;
                this.objectForScripting.FullscreenClicked += ObjectForScripting_FullscreenClicked;
                this.objectForScripting.FontSizeMouseDown += ObjectForScripting_FontSizeMouseDown;
                this.objectForScripting.ImageUploaded += ObjectForScripting_ImageUploaded;
                this.objectForScripting.ImageRemoved += ObjectForScripting_ImageRemoved;
            }

            Control.FroalaFocusCleared += Control_FroalaFocusCleared;
            Control.SaveShortcutPressed += Control_SaveShortcutPressed;
            this.Control.CoreWebView2InitializationCompleted += Control_CoreWebView2InitializationCompleted;
            Control.IsVisibleChanged += Control_IsVisibleChanged;

            try
            {
                if (_enviromentTask != null)
                    _enviroment = await _enviromentTask;
                // Awaits the same task as Initialize, so registration below waits until the core
                // exists or initialization has failed.
                await Control.EnsureCoreWebView2Async(_enviroment);
                if (Control.CoreWebView2 != null)
                {
                    // The page reaches objectForScripting under the name mdevice; OnUnLoad removes
                    // it.
                    Control.CoreWebView2.AddHostObjectToScript("mdevice", objectForScripting);

                    // The wildcard filter for all contexts sends every request the page makes
                    // through WebResourceRequested.
                    Control.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                    Control.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;
                    Control.CoreWebView2.WebResourceResponseReceived += CoreWebView2_WebResourceResponseReceived;
                    Control.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
                    Control.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
                }
            }
            catch (COMException)
            {
            }
            catch (InvalidOperationException)
            {

            }
                
        }

        private void ObjectForScripting_ImageRemoved(object sender, string e)
        {
            try
            {
                // Takes the id segment after filemanager/file/ up to the next slash, e.g. a
                // message containing filemanager/file/42/thumb gives 42. Any exception from the
                // string handling is swallowed and no event is raised.
                int index = e.IndexOf("filemanager/file/") + "filemanager/file/".Length;
                var attachmentId = e.Substring(index);
                int index2 = attachmentId.IndexOf("/");
                attachmentId = attachmentId.Substring(0, index2);

                Widget.OnImageRemoved(attachmentId);
            }
            catch { }
        }


        private void Control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        private void ObjectForScripting_FontSizeMouseDown(object sender, EventArgs e)
        {
            // The widget is asked to expand only while the view is 175 units tall or less.
            if (this.Control.ActualHeight <= 175)
                Widget.OnExpandClicked();
        }

        private void ObjectForScripting_FullscreenClicked(object sender, EventArgs e)
        {
            Widget.OnFullscreenClicked();
        }

        private void Control_SaveShortcutPressed(object sender, EventArgs e)
        {
            Widget.OnSaveShortcutPressed();
        }

        public override void OnUnLoad(EventArgs e)
        {
            Control.FroalaFocusCleared -= Control_FroalaFocusCleared;
            Control.CoreWebView2InitializationCompleted -= Control_CoreWebView2InitializationCompleted;
            Control.SaveShortcutPressed -= Control_SaveShortcutPressed;
            Control.IsVisibleChanged -= Control_IsVisibleChanged;

            if (objectForScripting != null)
            {
                this.objectForScripting.Clicked -= ObjectForScripting_Clicked;
                this.objectForScripting.ContentChanged -= ObjectForScripting_ContentChanged;
                this.objectForScripting.ExpandClicked -= ObjectForScripting_ExpandClicked;
                this.objectForScripting.FullscreenClicked -= ObjectForScripting_FullscreenClicked;
                this.objectForScripting.FontSizeMouseDown -= ObjectForScripting_FontSizeMouseDown;
                this.objectForScripting.ImageUploaded -= ObjectForScripting_ImageUploaded;
                this.objectForScripting.ImageRemoved -= ObjectForScripting_ImageRemoved;
            }

            // Handlers exist only if initialization succeeded, and a failure to remove the host
            // object is ignored so the rest of unloading still runs.
            if (Control.CoreWebView2 != null)
            {
                Control.CoreWebView2.WebResourceRequested -= CoreWebView2_WebResourceRequested;
                Control.CoreWebView2.WebResourceResponseReceived -= CoreWebView2_WebResourceResponseReceived;
                Control.CoreWebView2.NavigationCompleted -= CoreWebView2_NavigationCompleted;
                Control.CoreWebView2.NavigationStarting -= CoreWebView2_NavigationStarting;
                try
                {
                    Control.CoreWebView2.RemoveHostObjectFromScript("mdevice");
                }
                catch { }
            }

            base.OnUnLoad(e);
        }

        private void CoreWebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Any URL other than the exact editor page that InitializationCompleted navigates to
            // is cancelled and handed to the application's Open instead, so the view never leaves
            // the editor.
            if (e.Uri != Prilatix.PrilatixApp.Config.FroalaServer.Url + "froala_v4.html")
            {
                e.Cancel = true;
                RenlaVio.PrilatixApplication.PrilatixInstance.Open(e.Uri);
            }
        }
        private void ObjectForScripting_ImageUploaded(object sender, string e)
        {
            // Strips the imageUploaded: prefix and parses the rest as ApiResponse<Attachment>
            // JSON; a null result or missing Data raises nothing.
            var result = Newtonsoft.Json.JsonConvert.DeserializeObject<ApiResponse<Attachment>>(e.Replace("imageUploaded:", ""));
            if (result?.Data != null)
                Widget.OnImageUplaoded(result.Data);
        }


        /// <summary>
        /// Clears the helper and detaches the scroll trigger before base disposal, ignoring errors
        /// from the removal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            this.objectForScripting = null;
            try
            {
                Microsoft.Xaml.Behaviors.Interaction.GetTriggers(Control).Remove(scrollTrigger);
            }
            catch { }
            scrollTrigger = null;

            base.Dispose(disposing);
        }

        private async void ToogleFullscreen()
        {
            await Control.ExecuteScriptAsync("toggleFullscreen();");
        }

        /// <summary>
        /// Base64 text has no quotes or line breaks, so any HTML fits inside the single-quoted
        /// script literal; null becomes empty. Neither script call is awaited.
        /// </summary>
        private void LoadHtml(string html)
        {
            if (html == null) html = "";
            var encodedHtml = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(html));
            Control.ExecuteScriptAsync("setBase64('" + encodedHtml + "');");
            Control.ExecuteScriptAsync("setAtStart();");
        }

        private async void ObjectForScripting_ContentChanged(object sender, EventArgs e)
        {
            // The script result arrives as a JSON string, so the surrounding quotes are trimmed
            // before decoding the Base64, and the UTF-8 text is then HTML-decoded.
            var content = await Control.ExecuteScriptAsync("getBase64();");
            var data = Convert.FromBase64String(content?.Trim('"'));
            content = System.Text.Encoding.UTF8.GetString(data);
            content = HttpUtility.HtmlDecode(content);

            // Updating _html directly, not through Html, keeps the page from being reloaded with
            // the text it just sent.
            if (_html != content)
            {
                _html = content;
                Widget.OnContentChanged();
            }
        }

        private void ObjectForScripting_ExpandClicked(object sender, EventArgs e)
        {
            Widget?.OnExpandClicked();
        }

        public override void Focus()
        {
            // Runs only when WPF focus is elsewhere: it moves WPF focus, gives the browser's child
            // window Win32 focus through InnerFocus, and asks the page to focus the editor.
            if (Control.IsFocused == false)
            {
                base.Focus();

                Control.InnerFocus();

                Control.ExecuteScriptAsync("requestFocus();");
            }
        }

        private void ObjectForScripting_Clicked(object sender, EventArgs e)
        {
            this.Focus();
        }

        /// <summary>
        /// Follows core creation; the navigation below passes NavigationStarting and then triggers
        /// NavigationCompleted.
        /// </summary>
        private void Control_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            this.Control.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            this.Control.CoreWebView2.Settings.AreDevToolsEnabled = false;
            this.Control.CoreWebView2.Navigate(Prilatix.PrilatixApp.Config.FroalaServer.Url + "froala_v4.html");
        }

        private async void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // A file-manager GET is answered by GetUploadedImage. The deferral makes the browser
            // wait for the async response until it is disposed, and on any exception the request
            // is left without a custom response.
            if (e.Request.Method.ToUpper() == "GET" && e.Request.Uri.Contains("api/filemanager"))
            {
                try
                {
                    using (e.GetDeferral())
                    {
                        e.Response = await GetUploadedImage(e);
                    }
                }
                catch
                {
                    return;
                }
            }
            else if (IsServerRequest(e.Request.Uri))
            {
                // Requests to the configured server check the access token first. If the check
                // fails, the refresh token is renewed and its third item becomes the access token;
                // UnauthorizedAccessException logs the user out and other errors are logged. In
                // every case the header is set from the current token.
                using (e.GetDeferral())
                {
                    var apiTokenExtendedIsOk = await authenticationService.CheckApiToken(Prilatix.Connection.Client.AccessToken);
                    if (!apiTokenExtendedIsOk)
                    {
                        try
                        {
                            var tokens = authenticationService.RenewTokenAsync(PrilatixApp.Config.RefreshToken);
                            Prilatix.Connection.Client.AccessToken = tokens.Item3;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            Prilatix.Login.Logout();
                        }
                        catch (Exception ex)
                        {
                            PrilatixLogger.Log(nameof(HtmlEditor2Handler), $"Login failed ({ex.Message})");
                        }
                    }

                    e.Request.Headers.SetHeader("Authorization", $"apitoken {Prilatix.Connection.Client.AccessToken}");
                }
            }
        }

        /// <summary>
        /// With an absolute server URI, scheme, host (any case) and port must match and the path
        /// must start with the server's path. For example, server path /api on port 8443 over https
        /// matches /api/items on the same host but not http or port 443. Otherwise the setting is
        /// compared as a bare host or host:port. An empty setting or a non-absolute request gives
        /// false.
        /// </summary>
        private static bool IsServerRequest(string requestUri)
        {
            var server = PrilatixApp.Config.Server;
            if (string.IsNullOrEmpty(server) || !Uri.TryCreate(requestUri, UriKind.Absolute, out var request))
                return false;

            if (Uri.TryCreate(server, UriKind.Absolute, out var serverUri) && !string.IsNullOrEmpty(serverUri.Host))
            {
                return string.Equals(request.Scheme, serverUri.Scheme, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(request.Host, serverUri.Host, StringComparison.OrdinalIgnoreCase)
                    && request.Port == serverUri.Port
                    && request.AbsolutePath.StartsWith(serverUri.AbsolutePath, StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(request.Host, server, StringComparison.OrdinalIgnoreCase)
                || string.Equals(request.Authority, server, StringComparison.OrdinalIgnoreCase);
        }

        private void CoreWebView2_WebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {

        }

        private async void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Failed navigations do nothing. After initialize returns it waits 250 ms, loads the
            // stored HTML and reassigns Height so its setter now sends setHeight. It then adds the
            // fullscreen button if requested, hides body overflow and reapplies any stored toolbar
            // colour.
            if (e.IsSuccess)
            {
                string key = "FROALA_LICENSE_KEY";
                await Control.ExecuteScriptAsync("initialize('"+key+"');");
                await System.Threading.Tasks.Task.Delay(250);
                LoadHtml(this.Html);
                this.Height = this.Height;

                if (this.ShowFullscreenBtn)
                    Control.ExecuteScriptAsync("setFulscreenBtn();");

                Control.ExecuteScriptAsync("document.querySelector('body').style.overflow='hidden'");

                if(toolbarColor != null)
                    this.SetToolBarColor(this.toolbarColor.Value);
            }
        }

        /// <summary>
        /// COM-visible so it can be added as a host object. Five exact messages raise their events,
        /// and any other message with the imageUploaded: prefix raises ImageUploaded with the whole
        /// message. The imageRemoved: check runs after the switch for every message.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public class ObjectForScriptingHelper
        {
            public event EventHandler ContentChanged;
            public event EventHandler Clicked;
            public event EventHandler ExpandClicked;
            public event EventHandler FullscreenClicked;
            public event EventHandler FontSizeMouseDown;
            public event EventHandler<string> ImageUploaded;
            public event EventHandler<string> ImageRemoved;

            public void Notify(string message)
            {
                switch (message)
                {
                    case "contentChanged":
                        this.ContentChanged?.Invoke(this, EventArgs.Empty);
                        break;

                    case "onclick":
                        this.Clicked?.Invoke(this, EventArgs.Empty);
                        break;

                    case "expandClicked":
                        this.ExpandClicked?.Invoke(this, EventArgs.Empty);
                        break;

                    case "fontSizeMouseDown":
                        this.FontSizeMouseDown?.Invoke(this, EventArgs.Empty);
                        break;

                    case "fullscreenClicked":
                        this.FullscreenClicked?.Invoke(this, EventArgs.Empty);
                        break;

                    default:
                        if (message.StartsWith("imageUploaded:"))
                            this.ImageUploaded?.Invoke(this, message);
                        break;
                }

                if (message.StartsWith("imageRemoved:")){
                    ImageRemoved?.Invoke(this, message);
                }
            }
        }

        private async Task<CoreWebView2WebResourceResponse> GetUploadedImage(CoreWebView2WebResourceRequestedEventArgs e)
        {
            IRestResponse res = null;
            MemoryStream responseStream = null;
            var req = new RestRequest();
            req.Method = Method.GET;
            // Keeps the URL from api/filemanager onward as the resource, so the app's REST client
            // sends it against its own base.
            req.Resource = e.Request.Uri.Substring(e.Request.Uri.IndexOf("api/filemanager"));

            // The blocking Execute runs on a thread-pool thread; a null RawBytes throws here and
            // the caller's catch drops the response.
            await System.Threading.Tasks.Task.Run(() =>
            {
                res = Prilatix.Connection.Client.Execute(req, true);
                responseStream = new MemoryStream(res.RawBytes);
            });

            var contentType = res.ContentType;
            var statusCode = (int)res.StatusCode;
            var statusDescription = res.StatusDescription;
            // The raw bytes, status and content type are wrapped into a WebView2 response built by
            // the same environment.
            return Control.CoreWebView2.Environment.CreateWebResourceResponse(responseStream, statusCode, statusDescription, "Content-Type: " + contentType);
        }
    }
}
