/*
 * Hosts a WebView2 browser that opens a portal page and adds the user's API token and language to
 * requests sent to the configured server. Initialize creates a browser environment in a per-user
 * application data folder and starts core initialization. OnLoad waits for that environment, then
 * registers the request filter and event handlers. OnUnLoad removes them and disposes the handler.
 * When initialization succeeds, the token is checked and renewed if needed, token and language
 * cookies are set, and Url is opened. ScrollViewerExtensions, also here, fades a ScrollViewer's
 * edges through an opacity mask, with its state kept per viewer in a static dictionary.
 */
using Eto.Drawing;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Prilatix;
using Color = Eto.Drawing.Color;
using Control = System.Windows.Controls.Control;

namespace RenlaVio.Win.Controls
{
    /// <summary>
    /// Eto handler for the portal browser widget. The WPF control is a WebView2 created in
    /// CreateControl.
    /// </summary>
    public class PortalBrowserHandler : Eto.Wpf.Forms.WpfFrameworkElement<WebView2, RenlaVio.v2.Controls.PortalBrowser, Eto.Forms.Control.ICallback>,RenlaVio.v2.Controls.PortalBrowser.IHandler
    {

        /// <summary>
        /// Set in Initialize and used both when initialization completes and on each intercepted
        /// request, to check and renew the access token.
        /// </summary>
        private Prilatix.IAuthenticationService authenticationService;
        /// <summary>
        /// Setting Url does not navigate. The value is read once, when core initialization
        /// completes, and passed to Navigate.
        /// </summary>
        public string Url { 
            get
            {
                return this.url;
            }
            set {
                this.url = value;
                
            }
        }

        /// <summary>
        /// The environment and the task that creates it are both kept so OnLoad can await the same
        /// task Initialize started.
        /// </summary>
        private CoreWebView2Environment _enviroment;
        private System.Threading.Tasks.Task<CoreWebView2Environment> _enviromentTask;
        private string url;

        public override Color BackgroundColor { get; set; }

        /// <summary>
        /// Reports true to the Eto base class, which uses it to dispose the WebView2 along with the
        /// handler.
        /// </summary>
        protected override bool DisposeControl => true;

        protected override WebView2 CreateControl()
        {
            return new WebView2();
        }

        /// <summary>
        /// async void: base initialization runs synchronously, and the rest continues after the
        /// caller has returned. OnLoad depends on _enviromentTask having been assigned by this
        /// point.
        /// </summary>
        protected override async void Initialize()
        {
            base.Initialize();
            authenticationService = new Prilatix.AuthenticationService();

            PrilatixApplication.SetDpiScale(Control);
            // The user data folder lives under the roaming application data folder, so cookies and
            // cache persist across runs for this user.
            string t = Path.Combine(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "CDESK Desktop client"),
                "WpfWebView2");

            var environmentOptions = new CoreWebView2EnvironmentOptions("–incognito ");
            _enviromentTask = CoreWebView2Environment.CreateAsync(null, t, environmentOptions);
            _enviroment = await _enviromentTask;

            try
            {
                // A COMException from core initialization is swallowed here. Failures reported
                // through the completion event are logged in
                // Control_CoreWebView2InitializationCompleted.
                await Control.EnsureCoreWebView2Async(_enviroment);
            }
            catch (COMException)
            {

            }

        }

        /// <summary>
        /// The completion handler is attached before EnsureCoreWebView2Async is awaited, so a
        /// completion raised by this call reaches it.
        /// </summary>
        public override async void OnLoad(EventArgs e)
        {

            base.OnLoad(e);
            Control.CoreWebView2InitializationCompleted += Control_CoreWebView2InitializationCompleted;
            try
            {
                // Awaiting the shared environment task keeps both initialization calls on the same
                // environment, and CoreWebView2 is set once the call finishes.
                await Control.EnsureCoreWebView2Async(await _enviromentTask);
                if (Control.CoreWebView2 != null)
                {
                    // The filter admits every request whose URI starts with the server protocol
                    // prefix. IsServerRequest then narrows this to the configured server.
                    Control.CoreWebView2.AddWebResourceRequestedFilter(Connection.GetServerProtocol(PrilatixApp.Config.Server) + "*", CoreWebView2WebResourceContext.All);
                    Control.CoreWebView2.WebResourceRequested += this.CoreWebView2_WebResourceRequested;
                    Control.CoreWebView2.NavigationStarting += Control_NavigationStarting;
                    Control.CoreWebView2.NavigationCompleted += Control_NavigationCompleted;
                    Control.CoreWebView2.SourceChanged += CoreWebView2_SourceChanged;
                }

            }
            catch (COMException ex)
            {

            }

        }

        /// <summary>
        /// Handlers are removed before the handler is disposed, so the disposed instance receives
        /// no further browser events.
        /// </summary>
        public override void OnUnLoad(EventArgs e)
        {
            Control.CoreWebView2InitializationCompleted -= Control_CoreWebView2InitializationCompleted;
            if (Control.CoreWebView2 != null)
            {
                Control.CoreWebView2.NavigationStarting -= Control_NavigationStarting;
                Control.CoreWebView2.NavigationCompleted -= Control_NavigationCompleted;
                Control.CoreWebView2.WebResourceRequested -= this.CoreWebView2_WebResourceRequested;
                Control.CoreWebView2.SourceChanged -= CoreWebView2_SourceChanged;
            }

            base.OnUnLoad(e);

            // Disposes the handler at unload time. Because DisposeControl is true, the WebView2
            // goes with it.
            base.Dispose();

        }

        /// <summary>
        /// Runs when core initialization finishes. On success it prepares the session and then
        /// navigates. On failure it logs the exception message and stack trace to a file.
        /// </summary>
        private async void Control_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (e.IsSuccess && Control.CoreWebView2 != null)
            {

                Control.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                // The default context menus stay available, but developer tools cannot be opened.
                Control.CoreWebView2.Settings.AreDevToolsEnabled = false;

                // If the API check rejects the current access token, it is replaced by renewing
                // with the stored refresh token. The third element of the returned tuple is the
                // new access token.
                if (await this.authenticationService.CheckApiToken(Connection.Client.AccessToken) == false)
                {
                    try 
                    {
                        var (_, _, accessToken) = this.authenticationService.RenewTokenAsync(PrilatixApp.Config.RefreshToken);
                        Connection.Client.AccessToken = accessToken;
                    } 
                    catch(UnauthorizedAccessException)
                    {
                        // An UnauthorizedAccessException during renewal logs the user out. Any
                        // other exception is only logged, and the old token is still used for the
                        // cookie below.
                        Login.Logout();
                    }
                    catch (Exception ex)
                    {
                        PrilatixLogger.Log("PortalBrowserHandler", "Login failed (" + ex.Message + ")");
                    }
                }

                // Both cookies are scoped to the configured server as domain, with an empty path.
                // The first carries the access token, the second the UI language.
                Control.CoreWebView2.CookieManager.AddOrUpdateCookie(
                    Control.CoreWebView2.CookieManager.CreateCookie("cdeskportal", Connection.Client.AccessToken, PrilatixApp.Config.Server, ""));

                Control.CoreWebView2.CookieManager.AddOrUpdateCookie(
                    Control.CoreWebView2.CookieManager.CreateCookie("language", Language.Get(), PrilatixApp.Config.Server, ""));

                // Navigation happens only on successful initialization. Url must therefore be set
                // before this event fires.
                Control.CoreWebView2.Navigate(Url);

            }
            else if (e.InitializationException != null)
            {
                PrilatixLogger.LogErrorToFile(e.InitializationException.Message + "\n" + e.InitializationException.StackTrace);
            }

        }

        /// <summary>
        /// Adds the language and authorization headers to each request for the configured server.
        /// Requests to other hosts that pass the protocol filter are returned untouched.
        /// </summary>
        private async void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            if (!IsServerRequest(e.Request.Uri))
            {
                return;
            }

            // The deferral holds the request until the headers are set. Disposing it at the end of
            // the method releases the request, even after the awaited token check.
            using var deferral = e.GetDeferral();
            if (await this.authenticationService.CheckApiToken(Connection.Client.AccessToken) == false)
            {
                // Renews the token on a failed check, as on initialization, but without a catch
                // here. The renewed token is stored on Connection.Client, so later requests and
                // checks use it.
                var (_, _, accessToken) = this.authenticationService.RenewTokenAsync(PrilatixApp.Config.RefreshToken);
                Connection.Client.AccessToken = accessToken;
            }

            e.Request.Headers.SetHeader("language", Language.Get());

            // The header value is the word apitoken, a space, then the current access token.
            e.Request.Headers.SetHeader("authorization", "apitoken " + Connection.Client.AccessToken);

        }

        /// <summary>
        /// Returns false for an empty configured server or a URI that is not absolute. Otherwise it
        /// matches case-insensitively on host alone or on host plus port. For example, a server
        /// value of host:8443 matches a request to that host on port 8443 through Authority, while
        /// a server value of host matches that host on any port.
        /// </summary>
        private static bool IsServerRequest(string uri)
        {
            var server = PrilatixApp.Config.Server;
            if (string.IsNullOrEmpty(server) || !Uri.TryCreate(uri, UriKind.Absolute, out var requestUri))
            {
                return false;
            }

            return string.Equals(requestUri.Host, server, StringComparison.OrdinalIgnoreCase)
                || string.Equals(requestUri.Authority, server, StringComparison.OrdinalIgnoreCase);
        }

        private void Control_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
        }

        private void Control_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
        }

        private void CoreWebView2_SourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
        {
        }

    }

    /// <summary>
    /// Attached properties that fade a ScrollViewer's content near any edge it can still scroll
    /// toward, using a blurred opacity mask. Each viewer's state lives in the static Settings
    /// dictionary.
    /// </summary>
    public class ScrollViewerExtensions : DependencyObject
    {
        /// <summary>
        /// Defaults are thickness 20, falloff speed 4 and opacity 0, matching FadeSettings'
        /// constructor.
        /// </summary>
        public static readonly DependencyProperty FadedEdgeThicknessProperty =
            DependencyProperty.RegisterAttached("FadedEdgeThickness", typeof(double), typeof(ScrollViewerExtensions), new PropertyMetadata(20.0, OnFadedEdgeThicknessChanged));
        public static readonly DependencyProperty FadedEdgeFalloffSpeedProperty =
            DependencyProperty.RegisterAttached("FadedEdgeFalloffSpeed", typeof(double), typeof(ScrollViewerExtensions), new PropertyMetadata(4.0, OnFadedEdgeFalloffSpeedChanged));
        public static readonly DependencyProperty FadedEdgeOpacityProperty =
            DependencyProperty.RegisterAttached("FadedEdgeOpacity", typeof(double), typeof(ScrollViewerExtensions), new PropertyMetadata(0.0, OnFadedEdgeOpacityChanged));

        /// <summary>
        /// Per-viewer state: the three effective values plus the mask visuals. The visuals are
        /// built once, on the viewer's first size change.
        /// </summary>
        protected class FadeSettings
        {
            public BlurEffect InnerFadedBorderEffect { get; set; }
            public Border InnerFadedBorder { get; set; }
            public Border OuterFadedBorder { get; set; }
            public double FadedEdgeThickness { get; set; }
            public double FadedEdgeFalloffSpeed { get; set; }
            public double FadedEdgeOpacity { get; set; }
            public bool Initialized { get; set; }

            public FadeSettings()
            {
                this.FadedEdgeThickness = 20;
                this.FadedEdgeFalloffSpeed = 4;
                this.FadedEdgeOpacity = 0.0;
            }
        }

        /// <summary>
        /// Keyed by viewer. Each property callback adds an entry if one is missing, and the scroll
        /// and size handlers index it directly.
        /// </summary>
        private static readonly Dictionary<ScrollViewer, FadeSettings> Settings = new Dictionary<ScrollViewer, FadeSettings>();

        public static void SetFadedEdgeThickness(ScrollViewer s, double value)
        {
            s.SetValue(FadedEdgeThicknessProperty, value);
        }

        public static double GetFadedEdgeThickness(ScrollViewer s, double value)
        {
            return (double)s.GetValue(FadedEdgeThicknessProperty);
        }


        public static void SetFadedEdgeFalloffSpeed(ScrollViewer s, double value)
        {
            s.SetValue(FadedEdgeFalloffSpeedProperty, value);
        }

        public static double GetFadedEdgeFalloffSpeed(ScrollViewer s, double value)
        {
            return (double)s.GetValue(FadedEdgeFalloffSpeedProperty);
        }


        public static void SetFadedEdgeOpacity(ScrollViewer s, double value)
        {
            s.SetValue(FadedEdgeOpacityProperty, value);
        }

        public static double GetFadedEdgeOpacity(ScrollViewer s, double value)
        {
            return (double)s.GetValue(FadedEdgeOpacityProperty);
        }

        /// <summary>
        /// Only this callback subscribes the viewer to scroll and size events. Property callbacks
        /// run only when a value changes, so the fade starts only once FadedEdgeThickness is set to
        /// something other than 20.
        /// </summary>
        public static void OnFadedEdgeThicknessChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ScrollViewer scrollViewer))
                return;

            double thickess = (double)e.NewValue;

            scrollViewer.ScrollChanged += FadingScrollViewer_ScrollChanged;
            scrollViewer.SizeChanged += FadingScrollViewer_SizeChanged;

            if (!Settings.ContainsKey(scrollViewer))
                Settings.Add(scrollViewer, new FadeSettings());

            Settings[scrollViewer].FadedEdgeThickness = thickess;
        }

        public static void OnFadedEdgeFalloffSpeedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ScrollViewer scrollViewer))
                return;

            double falloffSpeed = (double)e.NewValue;

            if (!Settings.ContainsKey(scrollViewer))
                Settings.Add(scrollViewer, new FadeSettings());

            Settings[scrollViewer].FadedEdgeFalloffSpeed = falloffSpeed;
        }

        public static void OnFadedEdgeOpacityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ScrollViewer scrollViewer))
                return;

            double opacity = (double)e.NewValue;

            if (!Settings.ContainsKey(scrollViewer))
                Settings.Add(scrollViewer, new FadeSettings());

            Settings[scrollViewer].FadedEdgeOpacity = opacity;
        }

        /// <summary>
        /// Recomputes each side of the inner border's margin from how far the content can still
        /// scroll toward that side. For example, the bottom uses ScrollableHeight minus
        /// VerticalOffset. The handler returns early until the first size change has built the
        /// visuals.
        /// </summary>
        private static void FadingScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scrollViewer = sender as ScrollViewer;
            var scrollViewerSettings = Settings[scrollViewer];

            if (scrollViewerSettings.InnerFadedBorder == null)
                return;

            double newTopMargin = CalculateNewMarginBasedOnOffsetFromEdge(scrollViewer, scrollViewer.VerticalOffset);
            double newBottomMargin = CalculateNewMarginBasedOnOffsetFromEdge(scrollViewer, scrollViewer.ScrollableHeight - scrollViewer.VerticalOffset);
            double newLeftMargin = CalculateNewMarginBasedOnOffsetFromEdge(scrollViewer, scrollViewer.HorizontalOffset);
            double newRightMargin = CalculateNewMarginBasedOnOffsetFromEdge(scrollViewer, scrollViewer.ScrollableWidth - scrollViewer.HorizontalOffset);

            scrollViewerSettings.InnerFadedBorder.Margin = new Thickness(newLeftMargin, newTopMargin, newRightMargin, newBottomMargin);
        }


        /// <summary>
        /// On the first size change the mask visuals are built and attached. On every size change
        /// the outer border takes the viewer's size, the inner margins reset to half the thickness,
        /// and the blur radius is set to the full thickness.
        /// </summary>
        static void FadingScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var scrollViewer = sender as ScrollViewer;
            var scrollViewerSettings = Settings[scrollViewer];

            if (!scrollViewerSettings.Initialized)
            {
                OnApplyTemplate(scrollViewer);
                scrollViewerSettings.Initialized = true;
            }

            // Returns early when the mask visuals are still missing.
            if (scrollViewerSettings.OuterFadedBorder == null || scrollViewerSettings.InnerFadedBorder == null || scrollViewerSettings.InnerFadedBorderEffect == null)
                return;

            scrollViewerSettings.OuterFadedBorder.Width = e.NewSize.Width;
            scrollViewerSettings.OuterFadedBorder.Height = e.NewSize.Height;

            var halfFadedEdgeWidth = scrollViewerSettings.FadedEdgeThickness / 2;
            scrollViewerSettings.InnerFadedBorder.Margin = new Thickness(halfFadedEdgeWidth);

            scrollViewerSettings.InnerFadedBorderEffect.Radius = scrollViewerSettings.FadedEdgeThickness;
        }


        /// <summary>
        /// Example with thickness 20 and falloff 4 (half is 10): an offset of 0 gives -10, so the
        /// black inner border reaches past the edge and content stays fully visible. An offset of 2
        /// gives 8 - 10 = -2. An offset of 5 gives 10, and anything larger is capped at 10, the
        /// full fade.
        /// </summary>
        private static double CalculateNewMarginBasedOnOffsetFromEdge(ScrollViewer scrollViewer, double edgeOffset)
        {
            var scrollViewerSettings = Settings[scrollViewer];

            double halfFadedEdgeThickness = scrollViewerSettings.FadedEdgeThickness / 2;
            double newMargin;

            if (edgeOffset == 0)
                newMargin = -halfFadedEdgeThickness;
            else
                newMargin = edgeOffset * scrollViewerSettings.FadedEdgeFalloffSpeed - halfFadedEdgeThickness;

            return Math.Min(halfFadedEdgeThickness, newMargin);
        }

        /// <summary>
        /// The order matters: the blur effect is needed by the inner border, the inner border
        /// becomes the outer border's child, and the outer border becomes the mask's visual.
        /// </summary>
        public static void OnApplyTemplate(ScrollViewer scrollViewer)
        {
            BuildInnerFadedBorderEffectForOpacityMask(scrollViewer);
            BuildInnerFadedBorderForOpacityMask(scrollViewer);
            BuildOuterFadedBorderForOpacityMask(scrollViewer);
            SetOpacityMaskOfScrollContainer(scrollViewer);
        }

        private static void BuildInnerFadedBorderEffectForOpacityMask(ScrollViewer scrollViewer)
        {
            Settings[scrollViewer].InnerFadedBorderEffect = new BlurEffect { RenderingBias = RenderingBias.Performance };
        }

        private static void BuildInnerFadedBorderForOpacityMask(ScrollViewer scrollViewer)
        {
            var scrollViewerSettings = Settings[scrollViewer];
            scrollViewerSettings.InnerFadedBorder = new Border
            {
                Background = System.Windows.Media.Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Effect = scrollViewerSettings.InnerFadedBorderEffect
            };
        }

        private static void BuildOuterFadedBorderForOpacityMask(ScrollViewer scrollViewer)
        {
            var scrollViewerSettings = Settings[scrollViewer];

            // Alpha for the edge area the inner border does not cover. The cast truncates, so 0.5
            // gives 127. The value is read once, when this border is built on the first size
            // change.
            byte opacityByte = (byte)(scrollViewerSettings.FadedEdgeOpacity * 255);

            scrollViewerSettings.OuterFadedBorder = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(opacityByte, 0, 0, 0)),
                ClipToBounds = true,
                Child = scrollViewerSettings.InnerFadedBorder
            };
        }

        private const string PART_SCROLL_PRESENTER_CONTAINER_NAME = "PART_ScrollContentPresenterContainer";

        private static void SetOpacityMaskOfScrollContainer(ScrollViewer scrollViewer)
        {
            var scrollViewerSettings = Settings[scrollViewer];
            var visualBrush = new VisualBrush(scrollViewerSettings.OuterFadedBorder);

            // If the viewer's template has no part with this name, no mask is applied and the fade
            // has no visible effect.
            if (!(scrollViewer.Template.FindName(PART_SCROLL_PRESENTER_CONTAINER_NAME, scrollViewer) is UIElement scrollPresenterContainer))
                return;

            scrollPresenterContainer.OpacityMask = visualBrush;
        }

    }

}
