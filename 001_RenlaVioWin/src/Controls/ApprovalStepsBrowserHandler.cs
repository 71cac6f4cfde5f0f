/*
 * Shows an approval's steps as HTML inside a WebView2 control and passes messages from page script
 * back to the widget. Setting Approval hands the object to an ApprovalStepManager and reloads the
 * page from the manager's template, and a null approval shows an empty page. Initialize starts
 * creating the WebView2 environment and stores the task, which OnLoad and LoadContent await before
 * touching CoreWebView2. Requests to the configured server are intercepted so each one gets an
 * Authorization header with the current API token, renewed first when the token check fails.
 * Script calls Notify on the host object registered as "mdevice", and that message is forwarded to
 * the widget.
 */
using RenlaVio.v2.Controls;
using Microsoft.Web.WebView2.Core;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Control = System.Windows.Controls.Control;
using Prilatix;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Wpf;
using IAuthenticationService = Prilatix.IAuthenticationService;
using AuthenticationService = Prilatix.AuthenticationService;

namespace RenlaVio.Win.Controls
{
    public class ApprovalStepsBrowserHandler : Eto.Wpf.Forms.WpfFrameworkElement<WebView2, ApprovalStepsBrowser, Eto.Forms.Control.ICallback>, ApprovalStepsBrowser.IHandler
    {
        private CoreWebView2Environment _enviroment;
        private Task<CoreWebView2Environment> _enviromentTask;
        private ObjectForScriptingHelper objectForScripting;
        private IAuthenticationService authenticationService;

        public override Eto.Drawing.Color BackgroundColor { get; set; }

        public Approval Approval
        {
            // Yields null when the manager's RefItem is missing or is not an Approval, which
            // LoadContent treats as nothing to show.
            get { return ApprovalStepManager.RefItem as Approval; }
            set
            {
                // SetObject must run before LoadContent, because LoadContent reads Approval back
                // from the manager.
                ApprovalStepManager.SetObject(value);
                LoadContent();
            }
        }

        public ApprovalStepManager ApprovalStepManager { get; private set; }

        protected override bool DisposeControl => true;

        public ApprovalStepsBrowserHandler()
        {
        }

        protected override WebView2 CreateControl()
        {
            return new WebView2();
        }        
        
        protected override async void Initialize()
        {
            base.Initialize();

            authenticationService = new AuthenticationService();
            ApprovalStepManager = new ApprovalStepManager();
            objectForScripting = new ObjectForScriptingHelper();
            Control.DefaultBackgroundColor = System.Drawing.Color.Transparent;
            PrilatixApplication.SetDpiScale(Control);

            // Shares its WebView2 user data folder with VeltanorWarehouseHandler, so both must
            // create environments with matching options.
            var userDataFolder = System.IO.Path.Combine(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "PRILATIX Desktop client"), "WpfWebView2");
            var webViewOptions = new CoreWebView2EnvironmentOptions("–incognito ");
            // The task is stored before the first await, so OnLoad and LoadContent can await the
            // same environment even before this method resumes.
            _enviromentTask = CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder, options: webViewOptions);
            _enviroment = await _enviromentTask;
            await Control.EnsureCoreWebView2Async(_enviroment);
        }

        public override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Control.CoreWebView2InitializationCompleted += Control_CoreWebView2InitializationCompleted;
            // Awaiting the stored environment task waits out the creation started in Initialize,
            // because the CoreWebView2 members used below are null until it completes.
            await Control.EnsureCoreWebView2Async(await _enviromentTask);
            Control.CoreWebView2.AddHostObjectToScript("mdevice", objectForScripting);
            // The filter is the value from Connection.GetServerProtocol followed by a wildcard, so
            // only requests matching that prefix raise WebResourceRequested.
            Control.CoreWebView2.AddWebResourceRequestedFilter(Connection.GetServerProtocol(PrilatixApp.Config.Server, false) + "*", CoreWebView2WebResourceContext.All);
            Control.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;
            objectForScripting.MessageReceived += ObjectForScripting_MessageReceived;

        }
        public override void OnUnLoad(EventArgs e)
        {
            Control.CoreWebView2InitializationCompleted -= Control_CoreWebView2InitializationCompleted;
            // CoreWebView2 can still be null if unload comes before initialization finishes, so
            // the core handlers are removed only when it exists.
            if (Control.CoreWebView2 != null)
            {
                Control.CoreWebView2.WebResourceRequested -= CoreWebView2_WebResourceRequested;
                Control.CoreWebView2.RemoveHostObjectFromScript("mdevice");
            }
            objectForScripting.MessageReceived -= ObjectForScripting_MessageReceived;
            base.OnUnLoad(e);
        }

        private async void LoadContent()
        {

            await Control.EnsureCoreWebView2Async(await _enviromentTask);

            if (Approval == null)
            {
                Control.CoreWebView2.NavigateToString("");
                return;
            }
            string html = "";

            // The template is built on a thread-pool thread so the UI thread stays free, and any
            // exception leaves html empty, so a failure shows a blank page instead of propagating.
            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    html = ApprovalStepManager.GetTemplate();
                }
                catch { }
            });
            
            Control.CoreWebView2.NavigateToString(html);
        }
        private void Control_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            Control.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            Control.CoreWebView2.Settings.AreDevToolsEnabled = false;            
            // Loads the current approval once the core is ready, so the page appears even when
            // Approval was assigned earlier.
            LoadContent();
        }

        private async void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // The handler is async void, so a deferral holds the request until the header is set.
            var deferral = e.GetDeferral();
            try
            {
            // When the token check fails, the refresh token gets a new access token. An
            // UnauthorizedAccessException logs the user out, and any other error is only logged,
            // which leaves the old token in place.
            if (!await authenticationService.CheckApiToken(Prilatix.Connection.Client.AccessToken))
            {
                try
                {
                    var result = authenticationService.RenewTokenAsync(Prilatix.PrilatixApp.Config.RefreshToken);
                    Prilatix.Connection.Client.AccessToken = result.token;
                }
                catch (UnauthorizedAccessException)
                {
                    Login.Logout();
                }
                catch (Exception ex)
                {
                    PrilatixLogger.Log(nameof(ApprovalStepsBrowserHandler), "Login failed (" + ex.Message + ")");
                }
            }
            // The header is set even when renewal failed, so the request carries whatever token
            // the client holds at that point.
            e.Request.Headers.SetHeader("Authorization", "apitoken " + Prilatix.Connection.Client.AccessToken);
            }
            finally
            {
                deferral.Complete();
            }
        }

        private void ObjectForScripting_MessageReceived(object sender, string e)
        {
            // When Widget is null, the message is dropped.
            Widget?.OnJSReceived(e);
        }

        /// <summary>
        /// ComVisible lets WebView2 expose this instance to page script as the "mdevice" host
        /// object.
        /// </summary>
        [ComVisible(true)]
        public class ObjectForScriptingHelper
        {			
			public event EventHandler<string> MessageReceived;

            public void Notify(string message)
            {
                MessageReceived?.Invoke(this, message);
            }
        }
    }
}
