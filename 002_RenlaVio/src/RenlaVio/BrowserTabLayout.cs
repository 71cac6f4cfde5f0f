/*
 * Builds a browser tab strip from saved settings, plus an optional path to open, and then cycles
 * through every page on a background task. Each tab is inserted in front of the last page. When a
 * path is given, it becomes the selected tab and the saved selection flags are ignored. The
 * background task selects each page in turn on the UI thread, pausing 200 ms between pages. It
 * then sets Inited, colours the current page, hooks highlighting to selection changes and
 * reselects the flagged tab. OpenNewTab waits on Inited, so new tabs are added only after this
 * cycling has finished.
 */
using Eto.Drawing;
using Eto.Forms;
using System.Threading.Tasks;

namespace RenlaVio
{
    public class BrowserTabLayout : CdeskTabLayout
    {
        protected override int SettingsId { get { return 14; } }

        public BrowserTabLayout(Form cdeskForm, DesktoStackTab _customTabsLayout, string path) : base(_customTabsLayout)
        {
            var list = LoadSettings();
            foreach (var item in list)
            {
                var pg = new CdeskBrowserPage(this, item.url);
                InsertTab(Pages.Count - 1, pg);

                // A saved selection counts only when no path was passed; otherwise the path tab
                // created below is the one marked as selected.
                if (string.IsNullOrEmpty(path) && item.selected)
                {
                    pg.TabSettings.selected = true;
                }

            }
            if (!string.IsNullOrEmpty(path))
            {
                var page = new CdeskBrowserPage(this, path);
                InsertTab(Pages.Count - 1, page);
                page.TabSettings.selected = true;
            }
            path = "";
            Task.Factory.StartNew(() =>
            {
                foreach (var page in this.Pages)
                {
                    Application.Instance.Invoke(() =>
                    {
                        if (page != addPage)
                        {
                            SelectedPage = page;
                        }
                    });
                    System.Threading.Thread.Sleep(200);
                }
                Inited = true;
                Application.Instance.Invoke(() =>
                {
                    var page = SelectedPage as ICdeskPage;
                    if (page != null)
                    {
                        page.Color = ColorHelper.CdeskOrange;
                    }
                    // The handler is attached only after the cycling loop has run, so the
                    // selections made in that loop never call HighlightPage.
                    this.SelectedIndexChanged += (sender, e) =>
                    {
                        if (!Inited)
                        {
                            return;
                        }
                        HighlightPage();
                    };
                    foreach (var item in this.Pages)
                    {
                        var cdeskbrowserpage = item as CdeskBrowserPage;
                        if (cdeskbrowserpage != null && cdeskbrowserpage.TabSettings.selected)
                        {
                            SelectedPage = item;
                        }
                    }
                });
            });
        }

        public void OpenNewTab(string path)
        {
            Task.Factory.StartNew(() =>
            {
                // Polls every 200 ms on a pool thread until the constructor's background task sets
                // Inited; only then is the tab created on the UI thread and selected.
                while (!Inited)
                {
                    System.Threading.Thread.Sleep(200);
                }
                Application.Instance.Invoke(() =>
                {
                    var page = new CdeskBrowserPage(this, path);
                    InsertTab(Pages.Count - 1, page);
                    SelectedPage = page;
                });
            });
        }
    }
}
