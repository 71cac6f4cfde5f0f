using Eto.Forms;
using Prilatix;
using System;

namespace RenlaVio
{
    /// <summary>
    /// Web view of the server's desk. It hands the user's session to the pages of the server as a
    /// cookie, and tells when a page asks for a login or when the desk has loaded.
    /// </summary>
    public class CdeskWebView : WebView
    {
        private bool cookiePending;
        private bool cookieWritten;

        public event EventHandler OnLoginRequired;

        public event EventHandler OnPreloadCompleted;

        public CdeskWebView()
        {
            DocumentLoaded += CdeskWebView_DocumentLoaded;
        }

        /// <summary>
        /// The session cookie is written into the next page of the server that loads, so the pages
        /// after it are opened as the logged-in user.
        /// </summary>
        public void SetCookie()
        {
            cookiePending = true;
        }

        /// <summary>
        /// Reads where the loaded page ended up: the desk raises OnPreloadCompleted, a login page
        /// raises OnLoginRequired while no session cookie was written.
        /// </summary>
        public void CheckPreload()
        {
            string location = ExecuteScript("return window.location.href;");
            if (!IsLoginPage(location))
                OnPreloadCompleted?.Invoke(this, EventArgs.Empty);
            else if (!cookieWritten)
                OnLoginRequired?.Invoke(this, EventArgs.Empty);
        }

        private void CdeskWebView_DocumentLoaded(object sender, WebViewLoadedEventArgs e)
        {
            if (e.Uri == null || e.Uri.Host != PrilatixApp.Config.Server)
                return;
            bool written = false;
            if (cookiePending)
            {
                cookiePending = false;
                ExecuteScript("document.cookie = 'cdeskportal=" + Connection.Client.AccessToken + "; path=/';");
                ExecuteScript("document.cookie = 'language=" + Language.Get() + "; path=/';");
                cookieWritten = written = true;
            }
            // A login page asks for the session once: when no cookie was written yet, or right
            // after writing it, so the page is reloaded with it.
            if (IsLoginPage(e.Uri.ToString()) && (written || !cookieWritten))
                OnLoginRequired?.Invoke(this, EventArgs.Empty);
        }

        private static bool IsLoginPage(string location)
        {
            return !string.IsNullOrEmpty(location) && location.IndexOf("login", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        protected override void Dispose(bool disposing)
        {
            DocumentLoaded -= CdeskWebView_DocumentLoaded;
            base.Dispose(disposing);
        }
    }
}
