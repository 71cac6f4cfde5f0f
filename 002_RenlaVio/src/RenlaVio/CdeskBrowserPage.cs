/*
 * Shows a CdeskWebView as a tab page. The constructor turns a path into the page's Url. Assigning
 * Content creates the web view, which sets the cookie, loads that Url and attaches event handlers.
 * On navigation the handlers copy the current address into TabSettings, save the tab layout's
 * settings, and mark notifications read from ids found in the URL. On a login request they reload
 * the stored Url, and on a title change they update the tab's text and tooltips.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Text.RegularExpressions;

namespace RenlaVio
{
    public class CdeskBrowserPage : CdeskPage
    {
        private Uri _url;
        private CdeskWebView _webView;

        public CdeskBrowserPage(CdeskTabLayout _cdeskTabLayout, string path = "") : base(_cdeskTabLayout)
        {
            if (!string.IsNullOrEmpty(path))
            {
                if (path.Contains("http://") || path.Contains("https://"))
                {
                    Url = new Uri(path);
                }
                else if (path.Contains("#!/"))
                {
                    Url = new Uri("https://" + PrilatixApp.Config.Server + "/?env_hsm=1" + path);
                }
                else
                {
                    Url = new Uri("https://" + PrilatixApp.Config.Server + "/?env_hsm=1#!/" + path);
                }
            }

            Text = "CDESK";
            Style = "unified";
            // Accessing WebView here creates it and starts loading Url, so the path handling above
            // must run first.
            Content = WebView;
            // _index is taken from the layout's page count at the time this page is constructed.
            _index = (_cdeskTabLayout.Pages.Count - 1);
        }

        /// <summary>
        /// Set to true once the web view reports preload completion; nothing in this class sets it
        /// back.
        /// </summary>
        public bool ProgressBarHidden
        {
            get;
            private set;
        }

        public CdeskWebView WebView
        {
            get
            {
                if (_webView == null)
                {
                    _webView = new CdeskWebView();
                    // The cookie is applied before Url is assigned, so the first request already
                    // carries it.
                    _webView.SetCookie();
                    _webView.Url = Url;
                    _webView.BrowserContextMenuEnabled = true;

                    // On a login request the view is stopped, the cookie is reapplied and the
                    // page's stored Url is loaded again, not the address it had moved to. All of
                    // this happens on the UI thread.
                    _webView.OnLoginRequired += (sender, e) =>
                    {
                        Application.Instance.Invoke(() =>
                        {
                            _webView.Stop();
                            _webView.SetCookie();
                            _webView.Url = Url;
                        });
                    };

                    _webView.OnPreloadCompleted += (sender, e) =>
                    {
                        ProgressBarHidden = true;
                    };

                    _webView.Navigated += (sender, e) =>
                    {
                        if (e.Uri == null)
                        {
                            return;
                        }

                        Application.Instance.Invoke(() =>
                        {
                            CheckUrlForObjectIds(e.Uri);

                            TabSettings.url = e.Uri.ToString();
                            cdeskTabLayout.SaveSettings();
                        });
                    };

                    _webView.DocumentLoading += (sender, e) =>
                    {
                        if (e.Uri == null)
                        {
                            return;
                        }

                        Application.Instance.Invoke(() =>
                        {
                            CheckUrlForObjectIds(e.Uri);

                            TabSettings.url = e.Uri.ToString();
                            cdeskTabLayout.SaveSettings();
                        });
                    };

                    // Runs only when the loaded address equals the stored Url, that is the start
                    // address or the last NavigateTo target. Loads of other addresses do not
                    // trigger CheckPreload.
                    _webView.DocumentLoaded += (sender, e) =>
                    {
                        if (e.Uri == null)
                        {
                            return;
                        }

                        Application.Instance.Invoke(() =>
                        {
                            if (e.Uri == Url)
                            {
                                _webView.CheckPreload();
                                CheckUrlForObjectIds(e.Uri);

                                TabSettings.url = e.Uri.ToString();
                                cdeskTabLayout.SaveSettings();
                            }
                        });
                    };

                    _webView.DocumentTitleChanged += (sender, e) =>
                    {
                        ToolTip = e.Title;
                        TabView.ToolTip = e.Title;

                        if (string.IsNullOrEmpty(e.Title))
                        {
                            Text = "CDESK";
                            TxtButton.Text = "CDESK";
                        }
                        else
                        {
                            Text = e.Title;
                            // Titles longer than 15 characters are cut to 14 on the tab button; a
                            // 20-character title shows 14, while a 15-character one shows whole.
                            // Text and both tooltips keep the full title.
                            if (e.Title.Length > 15)
                            {
                                TxtButton.Text = e.Title.Substring(0, 14);
                            }
                            else
                            {
                                TxtButton.Text = e.Title;
                            }
                        }
                    };
                }

                return _webView;
            }

            // A web view assigned here gets none of the handlers or the cookie set by the getter.
            set => _webView = value;
        }

        private Uri Url
        {
            get => _url ?? (_url = new Uri("https://" + PrilatixApp.Config.Server + "/?env_hsm=1"));
            set => _url = value;
        }

        /// <summary>
        /// Unlike the constructor, this always inserts "#!/", so the path must not contain it
        /// already.
        /// </summary>
        public void NavigateTo(string path)
        {
            Url = new Uri("https://" + PrilatixApp.Config.Server + "/?env_hsm=1#!/" + path);
            WebView.Url = Url;
        }

        /// <summary>
        /// Patterns are checked independently, so one URL can match several. For
        /// ".../cdesk/request/17/discussion", both the request and the discussion patterns match,
        /// and req_api, chat_api and note_api are each marked read for 17. "\d+" takes the first
        /// digit run of the matched segment. Parse errors, such as a number too large for int, are
        /// swallowed.
        /// </summary>
        private void CheckUrlForObjectIds(Uri uri)
        {
            if (Regex.IsMatch(uri.ToString(), "cdesk\\/request\\/[0-9]+"))
            {
                try
                {
                    string id = Regex.Match(Regex.Match(uri.ToString(), "cdesk\\/request\\/[0-9]+").Value, "\\d+").Value;
                    PushNotification.SetRead("req_api", int.Parse(id), true);
                }
                catch
                { }
            }

            if (Regex.IsMatch(uri.ToString(), "cdesk\\/task\\/[0-9]+"))
            {
                try
                {
                    string id = Regex.Match(Regex.Match(uri.ToString(), "cdesk\\/task\\/[0-9]+").Value, "\\d+").Value;
                    PushNotification.SetRead("task_api", int.Parse(id), true);
                }
                catch
                { }
            }

            if (Regex.IsMatch(uri.ToString(), "cdesk\\/request\\/[0-9]+\\/discussion"))
            {
                try
                {
                    string id = Regex.Match(Regex.Match(uri.ToString(), "cdesk\\/request\\/[0-9]+\\/discussion").Value, "\\d+").Value;
                    PushNotification.SetRead("chat_api", int.Parse(id), true);
                    PushNotification.SetRead("note_api", int.Parse(id), true);
                }
                catch
                { }
            }
        }
    }
}
