/*
 * Runs a browser window. The window stacks three parts: a scrollable strip of custom tabs, a
 * loading panel, and a tab layout that holds the pages. Controls are built lazily by properties on
 * first access, so the constructor's Content initializer is what creates most of them. The toolbar
 * has back, forward and refresh buttons that act on the selected CdeskBrowserPage's WebView,
 * followed by menu buttons fetched from the server on a background task and added on the UI
 * thread. The loading panel is visible from construction until HideProgressBar is called, and
 * closing the form disposes its controls and forces a garbage collection.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Web;

namespace RenlaVio
{
    public class CdeskBrowserForm : Form
    {
        private ButtonToolItem _backItem;
        private BrowserTabLayout _cdeskTabLayout;
        private DesktoStackTab _customTabsLayout;
        private ButtonToolItem _forwardItem;
        private StackLayout _progressBar;
        private StackLayoutItem _progressBarLayout;
        private ButtonToolItem _refresh;
        private Scrollable _scrollable;
        private Spinner _spinner;
        /// <summary>
        /// Last width of the tab strip seen by its SizeChanged handler. It lets the handler change
        /// the scroll area's height only when the width really changed; it starts at 0, so the
        /// first real width always counts as a change.
        /// </summary>
        private int lastWidth;
        /// <summary>
        /// Initial page path. It is handed once to BrowserTabLayout and then cleared.
        /// </summary>
        private string path = "";

        public CdeskBrowserForm(string path = "")
        {
            // The path must be stored before Content is built, because the CdeskTabLayout getter
            // reads it inside the initializer below.
            this.path = path;
            // Only the tab layout item expands, so the tab strip and loading panel keep their own
            // heights and the pages take the rest of the window.
            Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Items =
                {
                   new StackLayoutItem(Scrollable),
                   new StackLayoutItem(ProgressBar),
                   new StackLayoutItem
                    {
                        VerticalAlignment = VerticalAlignment.Stretch,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        Expand = true,
                        Control = CdeskTabLayout
                     }
                }
            };
            Style = "unified";
            MinimumSize = new Size(1024, 768);
            Size = new Size(1024, 768);
            ToolBar = RefreshToolbar();
            ToolBar.Style = "unified";
            Title = "CDESK 3";
            // Switches the scroll area between 45 and 30 pixels. For example, a tab strip 1200
            // wide in a scroll area 1000 wide gives 45; once tabs close and the strip is 1000 or
            // less, it goes back to 30. The two checks below are complementary, so exactly one
            // applies.
            CustomTabsLayout.SizeChanged += new EventHandler<EventArgs>((sender, e) =>
            {
                if (lastWidth != CustomTabsLayout.Width)
                {
                    lastWidth = CustomTabsLayout.Width;
                    if (CustomTabsLayout.Width > Scrollable.Width)
                    {
                        Scrollable.Height = 45;
                    }
                    if (CustomTabsLayout.Width <= Scrollable.Width)
                    {
                        Scrollable.Height = 30;
                    }
                }
            });
            // Spinner.Enabled doubles as the "loading panel shown" flag, so the panel follows the
            // form's size only while it is visible.
            SizeChanged += new EventHandler<EventArgs>((sender, e) =>
            {
                if (Spinner.Enabled)
                {
                    ProgressBar.Height = Height;
                    ProgressBar.Width = Width;
                }
            });
            ShowProgressBar();
        }

        /// <summary>
        /// One shared instance serves as the scroll area's content and is also passed to
        /// BrowserTabLayout, which presumably fills it with tab buttons.
        /// </summary>
        public DesktoStackTab CustomTabsLayout => _customTabsLayout ?? (_customTabsLayout =
                                                            new DesktoStackTab
                                                            {
                                                                Orientation = Orientation.Horizontal,
                                                                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                                                VerticalContentAlignment = VerticalAlignment.Stretch,
                                                                BackgroundColor = ColorHelper.CdeskDark,
                                                                Height = 30,
                                                                Spacing = 2
                                                            });

        /// <summary>
        /// Does nothing unless the selected page is a CdeskBrowserPage with history to go back to;
        /// other page types are ignored.
        /// </summary>
        private ButtonToolItem BackItem => _backItem ?? (_backItem =
                                           new ButtonToolItem
                                           {
                                               Text = Language.Translate("cdesk_browser_back"),
                                               Image = Bitmap.FromResource("RenlaVio.Resources.fa.medium.arrow-left.png"),
                                               Command = new Command((sender, e) =>
                                               {
                                                   CdeskBrowserPage cdeskPage = CdeskTabLayout.SelectedPage as CdeskBrowserPage;
                                                   if ((cdeskPage != null) && (cdeskPage.WebView.CanGoBack))
                                                   {
                                                       cdeskPage.WebView.GoBack();
                                                   }
                                               }),
                                               Style = "unified"
                                           });

        /// <summary>
        /// Created on first access, which happens during the constructor's Content initializer,
        /// with this form, the shared tab strip and the constructor path. Clearing path afterwards
        /// means the path is used only for that first construction.
        /// </summary>
        private BrowserTabLayout CdeskTabLayout
        {
            get
            {
                if (_cdeskTabLayout == null)
                {
                    _cdeskTabLayout = new BrowserTabLayout(this, CustomTabsLayout, path);
                    path = "";
                }
                return _cdeskTabLayout;
            }
        }

        private ButtonToolItem ForwarItem => _forwardItem ?? (_forwardItem =
                                             new ButtonToolItem
                                             {
                                                 Text = Language.Translate("cdesk_browser_forward"),
                                                 Image = Bitmap.FromResource("RenlaVio.Resources.fa.medium.arrow-right.png"),
                                                 Command = new Command((sender, e) =>
                                                 {
                                                     CdeskBrowserPage cdeskPage = CdeskTabLayout.SelectedPage as CdeskBrowserPage;
                                                     if ((cdeskPage != null) && (cdeskPage.WebView.CanGoForward))
                                                     {
                                                         cdeskPage.WebView.GoForward();
                                                     }
                                                 }),
                                                 Style = "unified"
                                             });

        private StackLayout ProgressBar => _progressBar ?? (_progressBar =
                                                                   new StackLayout
                                                                   {
                                                                       HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                                                       VerticalContentAlignment = VerticalAlignment.Stretch,
                                                                       Items = { ProgressBarLayout },
                                                                       BackgroundColor = ColorHelper.CdeskDark
                                                                   });

        /// <summary>
        /// The slogan, spinner and label are centered, with 100 pixels of bottom padding that lifts
        /// them above the middle; Expand lets the item fill the panel.
        /// </summary>
        private StackLayoutItem ProgressBarLayout => _progressBarLayout ?? (_progressBarLayout = new StackLayoutItem
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Control = new StackLayout
            {
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items = {
                            new ImageView
                            {
                                Image = Bitmap.FromResource("RenlaVio.Resources.cdesk_slogan.png"),
                                BackgroundColor = ColorHelper.White
                            },
                            Spinner,
                            new Label
                            {
                                Text = Language.Translate("cdesk_loading_lbl"),
                                TextColor = ColorHelper.CdeskDark,
                                Font = new Font(SystemFont.Default, 15)
                            }
                       },
                Padding = new Padding(0, 0, 0, 100),
                BackgroundColor = ColorHelper.White
            },
            Expand = true
        });

        /// <summary>
        /// Unlike back and forward, reload has no precondition beyond the selected page being a
        /// CdeskBrowserPage.
        /// </summary>
        private ButtonToolItem Refresh => _refresh ?? (_refresh =
                                   new ButtonToolItem
                                   {
                                       Text = Language.Translate("cdesk_browser_refresh"),
                                       Image = Bitmap.FromResource("RenlaVio.Resources.fa.medium.refresh.png"),
                                       Command = new Command((sender, e) =>
                                       {
                                           CdeskBrowserPage cdeskPage = CdeskTabLayout.SelectedPage as CdeskBrowserPage;
                                           if (cdeskPage != null)
                                           {
                                               cdeskPage.WebView.Reload();
                                           }
                                       }),
                                       Style = "unified"
                                   });

        private Scrollable Scrollable
        {
            get
            {
                if (_scrollable == null)
                {
                    _scrollable = new Scrollable
                    {
                        Content = CustomTabsLayout,
                        ExpandContentWidth = true,
                        ExpandContentHeight = false
                    };
                }
                // Border is reapplied on every access, not only when the control is created.
                _scrollable.Border = BorderType.None;
                return _scrollable;
            }
        }

        private Spinner Spinner => _spinner ?? (_spinner =
                                               new Spinner
                                               {
                                                   Height = 100,
                                                   Width = 100
                                               });

        /// <summary>
        /// Disabling the spinner also stops the form's SizeChanged handler from resizing the hidden
        /// panel.
        /// </summary>
        public void HideProgressBar()
        {
            Spinner.Enabled = false;
            ProgressBar.Visible = false;
        }

        public void OpenTab(string path)
        {
            CdeskTabLayout.OpenNewTab(path);
        }

        public void ShowProgressBar()
        {
            Spinner.Enabled = true;
            ProgressBar.Visible = true;
        }

        /// <summary>
        /// Base handling runs first, then the form's controls are detached and disposed through
        /// FormHelper. A forced collection that waits for finalizers follows, so released resources
        /// are finalized before the method returns.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            FormHelper.DetachAndDispose(this);
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// The task is not awaited, so RefreshToolbar returns the toolbar before any menu buttons
        /// exist. Each server item is marshalled through Application.Instance.Invoke because
        /// toolbar items must be changed on the UI thread; the buttons appear after the divider in
        /// the order the API returns them.
        /// </summary>
        private void GenerateMenu(ToolBar toolbar)
        {
            var task = Task.Factory.StartNew(() =>
            {
                foreach (var item in ApiPortal.GetList<CdeskMenuItem>("api/core/menu", "", "lang=" + Language.Get()))
                {
                    Application.Instance.Invoke(() =>
                    {
                        toolbar.Items.Add(GenerateMenuItem(item));
                    });
                }
            });
        }

        /// <summary>
        /// Clicking the button loads the item's URI into the selected browser page. An item without
        /// a uri does nothing on click but can still carry a submenu.
        /// </summary>
        private ButtonToolItem GenerateMenuItem(CdeskMenuItem item)
        {
            // A server icon class such as "fa fa-home" becomes "home", which picks the resource
            // "RenlaVio.Resources.fa.medium.home.png".
            string iconName = item.ico.Replace("fa fa-", "");
            var menu = new ButtonToolItem
            {
                Text = item.title,
                Command = new Command((sender, e) =>
                {
                    if (!string.IsNullOrEmpty(item.uri))
                    {
                        CdeskBrowserPage cdeskPage = CdeskTabLayout.SelectedPage as CdeskBrowserPage;
                        if (cdeskPage != null)
                        {
                            // item.uri is appended right after "env_hsm=1", so it must bring its
                            // own separator such as "#!/" or "&".
                            var url = new Uri("https://" + PrilatixApp.Config.Server + "/?env_hsm=1" + item.uri);
                            // The URL is assigned only when it differs from the current address,
                            // so clicking the entry for the page already shown does not reload it.
                            if (cdeskPage.WebView.Url.AbsoluteUri != url.AbsoluteUri)
                            {
                                cdeskPage.WebView.Url = url;
                            }
                        }
                    }
                }),
                Style = "unified"
            };

            // If no resource matches the icon name, FromResource throws; the error is swallowed
            // and the button simply has no image.
            try
            {
                menu.Image = Bitmap.FromResource("RenlaVio.Resources.fa.medium." + iconName + ".png");
            }
            catch
            {
            }

            menu.Items = GenerateSubItems(item);

            return menu;
        }

        /// <summary>
        /// Builds a dropdown recursively. A "new" entry comes first when new_item is set, then one
        /// entry per subitem, each with its own children from a recursive call. An item with
        /// neither yields an empty list.
        /// </summary>
        private List<ButtonMenuItem> GenerateSubItems(CdeskMenuItem item)
        {
            var items = new List<ButtonMenuItem>();

            if (!string.IsNullOrEmpty(item.new_item))
            {
                var newItem = new ButtonMenuItem((sender, e) =>
                {
                    CdeskBrowserPage cdeskPage = CdeskTabLayout.SelectedPage as CdeskBrowserPage;
                    if (cdeskPage != null)
                    {
                        var url = new Uri("https://" + PrilatixApp.Config.Server + "/?env_hsm=1" + item.new_item);
                        if (cdeskPage.WebView.Url.AbsoluteUri != url.AbsoluteUri)
                        {
                            cdeskPage.WebView.Url = url;
                        }
                    }
                })
                {
                    Text = Language.Translate("cdesk_new_lbl")
                };
                items.Add(newItem);

            }

            if (item.subitems != null)
            {
                foreach (var subItem in item.subitems)
                {
                    // Each foreach iteration captures its own subItem, so every handler navigates
                    // to its own entry's uri.
                    var menu = new ButtonMenuItem((sender, e) =>
                    {
                        if (!string.IsNullOrEmpty(subItem.uri))
                        {
                            CdeskBrowserPage cdeskPage = CdeskTabLayout.SelectedPage as CdeskBrowserPage;
                            if (cdeskPage != null)
                            {
                                var url = new Uri("https://" + PrilatixApp.Config.Server + "/?env_hsm=1" + subItem.uri);
                                if (cdeskPage.WebView.Url.AbsoluteUri != url.AbsoluteUri)
                                {
                                    cdeskPage.WebView.Url = url;
                                }
                            }
                        }
                    })
                    {
                        Text = subItem.title
                    };
                    menu.Items.AddRange(GenerateSubItems(subItem));

                    items.Add(menu);
                }
            }

            return items;
        }

        /// <summary>
        /// Fixed buttons and the divider are placed first; the server menu is appended later by
        /// GenerateMenu.
        /// </summary>
        private ToolBar RefreshToolbar()
        {
            var toolbar = new ToolBar
            {
                TextAlign = ToolBarTextAlign.Underneath,
                Items = { BackItem, ForwarItem, Refresh, new SeparatorToolItem { Type = SeparatorToolItemType.Divider } }
            };
            GenerateMenu(toolbar);
            return toolbar;
        }
    }
}
