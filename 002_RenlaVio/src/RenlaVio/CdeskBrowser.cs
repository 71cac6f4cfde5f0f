/*
 * Opens a 1024x768 window whose whole content is a web view pointed at the configured server. The
 * web view is created lazily, and the constructor's read of WebView is what creates it. Creating
 * it in turn reads Url. When the page reports that a login is required, the view stops, sets its
 * cookie and reloads the same URL on the UI thread.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using System;

namespace RenlaVio
{
    public class CdeskBrowser : Form
    {
        private Uri _url;
        private CdeskWebView _webView;

        /// <summary>
        /// Built lazily from the configured server on first read, which requires PrilatixApp.Config to
        /// be loaded by then.
        /// </summary>
        private Uri Url
        {
            get
            {
                if (_url == null)
                {
                    _url = new Uri("https://" + PrilatixApp.Config.Server + "/?env_hsm=1");
                }
                return _url;
            }
            set
            {
                _url = value;
            }
        }

        private CdeskWebView WebView
        {
            get
            {
                if (_webView == null)
                {
                    _webView = new CdeskWebView();
                    _webView.Url = Url;
                    _webView.BrowserContextMenuEnabled = true;
                    // The login retry runs on the UI thread. It stops the current load, sets the
                    // cookie, then navigates back to the same Url.
                    _webView.OnLoginRequired += (sender, e) =>
                    {
                        Application.Instance.Invoke(() =>
                        {
                            _webView.Stop();
                            _webView.SetCookie();
                            _webView.Url = Url;
                        });
                    };
                    _webView.Navigated += (sender, e) =>
                    {
                        Application.Instance.Invoke(() =>
                        {
                        });
                    };
                    _webView.DocumentLoading += (sender, e) =>
                    {
                        Application.Instance.Invoke(() =>
                        {
                        });

                    };
                    _webView.DocumentLoaded += (sender, e) =>
                    {
                        Application.Instance.Invoke(() =>
                        {
                        });
                    };
                }


                return _webView;
            }
            set
            {
                _webView = value;
            }
        }

        public CdeskBrowser() : base()
        {
            Style = "unified";
            MinimumSize = new Size(1024, 768);
            Size = new Size(1024, 768);

            Content = WebView;
            // ToolBar is never assigned in this class, so the unified style is applied only if a
            // toolbar already exists.
            if (ToolBar != null)
                ToolBar.Style = "unified";

            Icon = new Icon(100f, Bitmap.FromResource("RenlaVio.Resources.Icon-76.png"));
            Title = "CDESK 3";


        }
    }
}
