/*
 * Opens the warehouse web app in a WebView2 control and signs the user in by posting credentials
 * as JSON. Initialize creates the environment in the same user data folder and with the same
 * options as the approval browser, and keeps the task for OnLoad to await. When core
 * initialization succeeds, a renewed token set is serialized with the configured user's id, name
 * and company, the lowercased Target and target-specific parameters. That JSON is POSTed as a
 * navigation to the warehouse URL's api/credentials endpoint. The request body stays in a field
 * until navigation completes, and unloading detaches the handlers and disposes the handler.
 */
using RenlaVio.v2.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Prilatix;
using Control = System.Windows.Controls.Control;

namespace RenlaVio.Win.Controls
{
    public class VeltanorWarehouseHandler : Eto.Wpf.Forms.WpfFrameworkElement<WebView2, VeltanorWarehouse, Eto.Forms.Control.ICallback>, VeltanorWarehouse.IHandler
    {
        public override Eto.Drawing.Color BackgroundColor { get; set; }
        protected override bool DisposeControl => true;
        private CoreWebView2Environment _enviroment;
        private Task<CoreWebView2Environment> _enviromentTask;
        /// <summary>
        /// Holds the POST body for the credentials navigation; it must outlive
        /// NavigateWithWebResourceRequest and is disposed in Control_NavigationCompleted.
        /// </summary>
        private MemoryStream postDataStream;

        /// <summary>
        /// Record ids sent to the web app for the delivery and sale targets; they are ignored for
        /// other targets.
        /// </summary>
        public List<int> Ids { get; set; }

        public VeltanorWarehouse.RedirectTarget Target { get; set; }

        protected override WebView2 CreateControl()
        {
            return new WebView2();
        }
        protected override async void Initialize()
        {
            base.Initialize();
            PrilatixApplication.SetDpiScale(Control);

            var userDataFolder = System.IO.Path.Combine(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "PRILATIX Desktop client"), "WpfWebView2");
            var webViewOptions = new CoreWebView2EnvironmentOptions("–incognito ");
            _enviromentTask = CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder, options: webViewOptions);
            _enviroment = await _enviromentTask;
            await Control.EnsureCoreWebView2Async(_enviroment);
        }

        public override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Control.CoreWebView2InitializationCompleted += Control_CoreWebView2InitializationCompleted;
            await Control.EnsureCoreWebView2Async(await _enviromentTask);
            Control.CoreWebView2.AddWebResourceRequestedFilter(Connection.GetServerProtocol(PrilatixApp.Config.Server, false) + "*", CoreWebView2WebResourceContext.All);
            Control.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;
            Control.CoreWebView2.NavigationStarting += Control_NavigationStarting;
            Control.CoreWebView2.NavigationCompleted += Control_NavigationCompleted;
            Control.CoreWebView2.SourceChanged += CoreWebView2_SourceChanged;
        }

        public override void OnUnLoad(EventArgs e)
        {
            Control.CoreWebView2InitializationCompleted -= Control_CoreWebView2InitializationCompleted;
            if (Control.CoreWebView2 != null)
            {
                Control.CoreWebView2.NavigationStarting -= Control_NavigationStarting;
                Control.CoreWebView2.NavigationCompleted -= Control_NavigationCompleted;
                Control.CoreWebView2.WebResourceRequested -= CoreWebView2_WebResourceRequested;
                Control.CoreWebView2.SourceChanged -= CoreWebView2_SourceChanged;
            }
            base.OnUnLoad(e);
            // Disposing after the base unload also releases the WebView2 control, because
            // DisposeControl is true.
            Dispose();
        }

        private async void Control_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // On failure the exception, when there is one, is written to the error log file, and
            // no navigation starts.
            if (e.IsSuccess == false || Control.CoreWebView2 == null)
            {
                if (e.InitializationException != null)
                {
                    PrilatixLogger.LogErrorToFile(e.InitializationException.Message + "\n" + e.InitializationException.StackTrace);
                }
                return;
            }
            Control.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            Control.CoreWebView2.Settings.AreDevToolsEnabled = true;
            Prilatix.IAuthenticationService authenticationService = new Prilatix.AuthenticationService();
            try
            {
                // The renewed result supplies accessToken, refreshToken and token, which fill
                // fields inherited from LoginJsonOut.
                var tokenResult = authenticationService.RenewTokenAsync(Prilatix.PrilatixApp.Config.RefreshToken);
                // The company name is null when the company item is not found; user_id and
                // prilatixId both carry the user id.
                var p = new VeltanorParams() { accessToken = tokenResult.accessToken, refreshToken = tokenResult.refreshToken, token = tokenResult.token, user_id = Prilatix.PrilatixApp.Config.User.id, prilatixId = Prilatix.PrilatixApp.Config.User.id, redirectTarget = Target.ToString().ToLower(), name = Prilatix.PrilatixApp.Config.User.name, company = Prilatix.PrilatixRepository.GetItem<Prilatix.Company>(Prilatix.PrilatixApp.Config.User.id_company)?.name };
                // The delivery and sale targets send the user id plus Ids, and every other target
                // sends only the user id. For example, user 12 with Target sale and Ids [4, 7]
                // serializes redirectTarget as "sale" and redirectParams as
                // {"userId":12,"ids":[4,7]}.
                switch (Target)
                {
                    case VeltanorWarehouse.RedirectTarget.delivery:
                        p.redirectParams = new InOutParams() { userId = p.user_id, ids = Ids };
                        break;
                    case VeltanorWarehouse.RedirectTarget.sale:
                        p.redirectParams = new InOutParams() { userId = p.user_id, ids = Ids };
                        break;
                    default:
                        p.redirectParams = new Params() { userId = p.user_id };
                        break;
                }

                string json = JsonConvert.SerializeObject(p);
                byte[] postData = Encoding.UTF8.GetBytes(json);
                // The stream is rewound to position 0 after writing so WebView2 reads the body
                // from its start.
                postDataStream = new MemoryStream(postData.Length);
                postDataStream.Write(postData, 0, postData.Length);
                postDataStream.Seek(0, SeekOrigin.Begin);
                // The URL is the configured warehouse URL with "api/credentials" appended
                // directly, with no separator added between them.
                CoreWebView2WebResourceRequest newRequest = Control.CoreWebView2.Environment.CreateWebResourceRequest(Prilatix.PrilatixApp.Config.VeltanorWarehouseURL + "api/credentials", "POST", postDataStream, "Content-Type: application/json");
                Control.CoreWebView2.NavigateWithWebResourceRequest(newRequest);
            }
            catch (UnauthorizedAccessException)
            {
                Prilatix.Login.Logout();
            }
            catch (Exception ex)
            {
                // Other errors are only logged, and no navigation starts.
                Prilatix.PrilatixLogger.Log(nameof(VeltanorWarehouseHandler), ex.Message, "", true, "");
            }
        }

        /// <summary>
        /// Serialized as the credentials JSON: LoginJsonOut's fields plus these. Newtonsoft writes
        /// the property names unchanged, so this casing is what the web app receives.
        /// </summary>
        public class VeltanorParams : Prilatix.Login.LoginJsonOut
        {
            public int prilatixId { get; set; }
            public string redirectTarget { get; set; }
            public object redirectParams { get; set; }
            public string name { get; set; }
            public string company { get; set; }

        }
        public class Params
        {
            public int userId { get; set; }
        }
        /// <summary>
        /// redirectParams is typed as object, so Newtonsoft writes the properties of the runtime
        /// type, and ids appears only when an InOutParams is assigned.
        /// </summary>
        public class InOutParams : Params
        {
            public List<int> ids { get; set; }
        }

        private void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {

        }

        private void Control_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {

        }

        private void Control_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Disposes the POST body once a navigation completes; later navigations find it
            // already disposed, which MemoryStream tolerates.
            postDataStream?.Dispose();
        }

        private void CoreWebView2_SourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
        {

        }

    }
}
