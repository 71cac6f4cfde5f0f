/*
 * Builds the main desktop window: a top toolbar of section buttons, a refresh slot, status LEDs
 * and a user menu, above a tab strip and a tabbed content area. Init must run once a configured
 * user exists; it creates the toolbar container and status layout, then CreateToolbarMenu fills
 * the toolbar, and every push-notification change rebuilds it on the UI thread. Toolbar buttons
 * carry their section id as control ID, which HighlightSelectedSection parses to mark the button
 * matching SelectedSection. Most public methods wrap their control updates in
 * Application.Instance.Invoke so they run on the UI thread. Closing the window tears down the tabs
 * and the gRPC server, and finally the process.
 */
using Prilatix;
using RenlaVio.gRPC;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio
{
    public class PrilatixForm : Form
    {
        /// <summary>
        /// Snapshot of MenuManager.Sections taken by the latest CreateToolbarMenu call; one toolbar
        /// button is generated per entry.
        /// </summary>
        private List<MenuManager.MenuSection> Sections;

        /// <summary>
        /// Status area holding the sync and websocket LEDs; created in Init and re-added, not
        /// recreated, each time the toolbar is rebuilt.
        /// </summary>
        private ToolbarStatusesLayout toolbarStatuses;

        /// <summary>
        /// Lazily created controls that are cached across toolbar rebuilds; the properties that
        /// expose them build each one on first access.
        /// </summary>
        private ImageView _xButton;
        private Spinner _spinner;
        private StackLayout _refreshLayout;
        private StackLayout _refreshButton;
        private StackLayout _addButton;
        /// <summary>
        /// Button for the message-processing section; it is reset to null at the start of each
        /// toolbar rebuild and set again only if that section is in the menu, and
        /// SetMessageProcessingCount checks for null before touching it.
        /// </summary>
        private StackLayout msgProcessingBtn;
        /// <summary>
        /// Backing value for WebSocketState, written only inside the UI-thread callback of its
        /// setter.
        /// </summary>
        private bool _webSocketState;
        private StackLayout _loggedUser;
        /// <summary>
        /// Used by toolbar buttons other than Notification, AddNewItem and Refresh to open their
        /// section.
        /// </summary>
        public NavigationService NavigationService { get; private set; } = new NavigationService();


        /// <summary>
        /// Shared LED images scaled to 16x16 and reused by SetSyncInfo and WebSocketState: green
        /// for connected or sync info, red for an error, gray when there is no sync data.
        /// </summary>
        public static Bitmap WsOn = new Bitmap(Bitmap.FromResource("RenlaVio.Resources.green_led.png"), 16, 16, ImageInterpolation.High);
        public static Bitmap WsOff = new Bitmap(Bitmap.FromResource("RenlaVio.Resources.red_led.png"), 16, 16, ImageInterpolation.High);
        public static Bitmap WsUnk = new Bitmap(Bitmap.FromResource("RenlaVio.Resources.gray_led.png"), 16, 16, ImageInterpolation.High);
        public static Bitmap CloseIcon = Bitmap.FromResource("RenlaVio.Resources.fa.small.close.png");
        public static Bitmap CloseIconGray = Bitmap.FromResource("RenlaVio.Resources.fa_gray.small.close.png");
        /// <summary>
        /// gRPC server that is shut down asynchronously at the end of OnClosed.
        /// </summary>
        public global::Grpc.Core.Server FormServer { get; set; }

        /// <summary>
        /// Tray client whose worker starts in the constructor; toolbar and user-menu actions call
        /// it to open messages, start a sync, open settings and log out.
        /// </summary>
        public GrpcTrayClient TrayClient = new GrpcTrayClient();
        /// <summary>
        /// Section whose toolbar button HighlightSelectedSection marks; both SetContentPage
        /// overloads overwrite it from the page's tab settings.
        /// </summary>
        public MenuManager.Section SelectedSection = MenuManager.Section.Refresh;
        /// <summary>
        /// Menu of new-item entries shown beneath AddButton, built by CreateNewItemMenu.
        /// </summary>
        private ContextMenu NewItemsMenu { get; set; }
        public Bitmap SortUpIcon = Bitmap.FromResource("RenlaVio.Resources.fa_black.small.sort-up.png");
        public Bitmap SortDownIcon = Bitmap.FromResource("RenlaVio.Resources.fa_black.small.sort-down.png");
        public Bitmap UserIcon = Bitmap.FromResource("RenlaVio.Resources.fa_black.small.user.png");
        public Bitmap GroupIcon = Bitmap.FromResource("RenlaVio.Resources.fa_black.small.group.png");
        /// <summary>
        /// Background colour applied to the selected toolbar button by HighlightSelectedSection.
        /// </summary>
        public Color HighlighColor { get; set; } = ColorHelper.CdeskOrange;

        public Bitmap FilterContains = Bitmap.FromResource("RenlaVio.Resources.fa.small16.search-plus.png");
        public Bitmap FilterNotContains = Bitmap.FromResource("RenlaVio.Resources.fa.small16.search-minus.png");
        public Bitmap FilterEqual = Bitmap.FromResource("RenlaVio.Resources.fa.small16.check-square-o.png");
        public Bitmap FilterFrom = Bitmap.FromResource("RenlaVio.Resources.fa.small16.angle-right.png");
        public Bitmap FilterTo = Bitmap.FromResource("RenlaVio.Resources.fa.small16.angle-left.png");
        public Bitmap FilterGreater = Bitmap.FromResource("RenlaVio.Resources.fa.small16.angle-right.png");
        public Bitmap FilterLess = Bitmap.FromResource("RenlaVio.Resources.fa.small16.angle-left.png");
        public Bitmap FilterNotEqual = Bitmap.FromResource("RenlaVio.Resources.fa.small16.window-close-o.png");
        public Bitmap FilterAND = Bitmap.FromResource("RenlaVio.Resources.fa.small16.AND.png");
        public Bitmap FilterOR = Bitmap.FromResource("RenlaVio.Resources.fa.small16.OR.png");

        /// <summary>
        /// Horizontal toolbar container created in Init; CreateToolbarMenu clears and refills its
        /// items.
        /// </summary>
        private StackLayout ToolBar { get; set; }

        /// <summary>
        /// Null when the running application is not a PrilatixApplication or its form server has no
        /// Cdesk form yet, so callers must check the result.
        /// </summary>
        public static PrilatixForm Main => (Application.Instance as PrilatixApplication)?.FormServer?.Cdesk;

        /// <summary>
        /// Sets the window frame, starts the tray client worker and hooks KeyDown; the toolbar and
        /// tabs are built later by Init, not here.
        /// </summary>
        public PrilatixForm()
        {
            MinimumSize = new Size(800, 600);
            WindowState = WindowState.Maximized;

            TrayClient.RunWorkerAsync();
            

            BackgroundColor = ColorHelper.CdeskDark;
            Style = "unified";

            KeyDown += CdeskForm_KeyDown;
        }

        /// <summary>
        /// Builds the form content, and does nothing when there is no configured user, because the
        /// title and LoggedUser read that user's name.
        /// </summary>
        public void Init()
        {
            if (PrilatixApp.Config?.User == null)
            {
                return;
            }
            Title = "CDESK 3 - " + PrilatixApp.Config.User.name;

            // Both the status layout and ToolBar have to exist before CreateMenu, because
            // CreateToolbarMenu clears ToolBar.Items, re-adds toolbarStatuses and then calls
            // SetSyncInfo on it.
            toolbarStatuses = new ToolbarStatusesLayout() { ID = "do_not_highlight" };
            ToolBar = new StackLayout()
            {
                Style = "unified",
                Orientation = Orientation.Horizontal,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
                Spacing = 1,
                Padding = new Padding(10, 5, 20, 0)
            };
            CreateMenu();
            // Each push-notification change rebuilds the toolbar so the unread count and envelope
            // colour stay current; OnClosed removes this handler.
            PushNotification.OnChange += PushNotification_OnChange;

            // Three rows: the scrollable toolbar, the tab strip with the close-all button, and the
            // tab content, which takes the remaining height.
            Content = new StackLayout()
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Items =
                {
                    new Scrollable { Content = ToolBar, Style = "unified", Padding = new Padding(0, 10), Border = BorderType.None},
                    new StackLayout()
                    {
                        BackgroundColor = ColorHelper.CdeskDark,
                        Orientation = Orientation.Horizontal,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Items =
                        {
                            new StackLayoutItem{ Control = CustomTabsLayout, Expand =  true },
                            XButton
                        },
                        Padding = new Padding(10, 5)
                    },
                    new StackLayoutItem()
                    {
                        Control = CdeskTabLayout,
                        Expand = true
                    }
                }
            };

            PrilatixApplication.PrilatixInstance.ShowDockIcon = true;
        }
        /// <summary>
        /// Lets other code feed key events into this form's own KeyDown processing, which reaches
        /// CdeskForm_KeyDown through the subscription made in the constructor.
        /// </summary>
        public void _OnKeyDown(KeyEventArgs e)
        {
            this.OnKeyDown(e);
        }
        /// <summary>
        /// Forwards key presses to the selected tab's content when it implements ISectionActions;
        /// an exception from the section is logged and not passed on, so it does not escape the
        /// window's key handling.
        /// </summary>
        void CdeskForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (CdeskTabLayout.SelectedPage?.Content is ISectionActions actions)
            {
                try
                {
                    actions.OnKeyDown(sender, e);
                }
                catch (Exception ex)
                {
                    PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, ex);
                }
            }
        }

        /// <summary>
        /// Close-all button created on first access; its mouse-down handler closes every CdeskPage
        /// tab and then refreshes the toolbar highlight.
        /// </summary>
        protected ImageView XButton
        {
            get
            {
                if (_xButton == null)
                {
                    _xButton = new ImageView()
                    {
                        Image = Bitmap.FromResource("RenlaVio.Resources.fa.small22.close.png"),
                        BackgroundColor = Brushes.Transparent.Color,
                        Width = 22,
                        Height = 22,
                        ToolTip = Language.Translate("cdesk_close_tabs")
                    };
                    if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac)
                    {
                        _xButton.Style = "tabIcon";
                    }

                    _xButton.MouseDown += (sender, e) =>
                    {
                        // Walks the pages from the last index down, so the indices still to visit
                        // stay valid if closing a tab removes it from Pages.
                        for (int i = CdeskTabLayout.Pages.Count - 1; i >= 0; i--)
                        {
                            if (CdeskTabLayout.Pages[i] != null)
                            {
                                (CdeskTabLayout.Pages[i] as CdeskPage)?.CloseTab();
                            }
                        }
                        HighlightSelectedSection();
                    };
                }
                return _xButton;
            }
        }


        /// <summary>
        /// Reports whether the selected tab's section matches any entry of a comma-separated
        /// keyword list, comparing in lower case. Most section keys match only themselves, but disc
        /// also accepts req and fill also accepts i_fill. For example, with key Disc and str
        /// task,REQ, task fails and REQ lowers to req, so the result is true. Keywords are not
        /// trimmed, so a space after a comma makes that keyword miss. The result stays false when
        /// no page is selected or its content is not an ISectionActions.
        /// </summary>
        public bool CheckSection(string str)
        {
            bool ret = false;
            Application.Instance.Invoke(() =>
            {
                if (CdeskTabLayout.SelectedPage != null)
                {
                    if (CdeskTabLayout.SelectedPage.Content is ISectionActions actions)
                    {
                        string sectionKey = actions.SyncKey.ToLower();
                        string[] keywordsArray = str.Split(",");
                        foreach (string keyword in keywordsArray)
                        {
                            switch (sectionKey)
                            {
                                case "disc":
                                    if (keyword.ToLower() == "req".ToLower() || keyword.ToLower() == "disc".ToLower())
                                    {
                                        ret = true;
                                    }
                                    break;
                                case "fill":
                                    if (keyword.ToLower() == "fill".ToLower() || keyword.ToLower() == "i_fill".ToLower())
                                    {
                                        ret = true;
                                    }
                                    break;
                                default:
                                    if (keyword.ToLower() == sectionKey)
                                    {
                                        ret = true;
                                    }
                                    break;
                            }
                            // Stops at the first matching keyword, since later ones cannot change
                            // the result.
                            if (ret)
                            {
                                break;
                            }
                        }
                    }
                }
            });
            return ret;
        }

        /// <summary>
        /// Rebuilds the toolbar on the UI thread; failures are logged and not rethrown to whatever
        /// raised OnChange.
        /// </summary>
        private void PushNotification_OnChange(object sender, EventArgs e)
        {
            try
            {
                Application.Instance.Invoke(() =>
                {
                    CreateToolbarMenu();
                });
            }
            catch(Exception ex)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Returns the index of the first toolbar item whose control ID equals key, or -1 when none
        /// matches; any exception during the scan also gives -1.
        /// </summary>
        private int FindRefreshPosition(string key)
        {
            try
            {
                int p = 0;
                foreach (StackLayoutItem c in ToolBar.Items)
                {
                    if (c.Control.ID == key)
                    {
                        return p;
                    }
                    p++;
                }
                return -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Busy indicator that shares RefreshLayout with RefreshButton; RefreshIconOn and
        /// RefreshIconOff keep one of the two visible at a time.
        /// </summary>
        private Spinner Spinner
        {
            get
            {
                if (_spinner == null)
                {
                    _spinner = new Spinner
                    {
                        ID = "spinner_uid",
                        Size = new Size(26, 26),
                        Style = "unified",
                        Enabled = true
                    };
                }
                return _spinner;
            }
        }

        /// <summary>
        /// Switches the refresh slot to the spinner on the UI thread; a disposed control is skipped
        /// and errors are logged.
        /// </summary>
        public void RefreshIconOn()
        {
            Application.Instance.Invoke(() =>
            {
                try
                {
                    if (!RefreshButton.IsDisposed)
                    {
                        RefreshButton.Visible = false;
                    }

                    if (!Spinner.IsDisposed)
                    {
                        Spinner.Visible = true;
                    }
                }
                catch (Exception ex)
                {
                    PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, ex);
                }
            });
        }
        /// <summary>
        /// Counterpart of RefreshIconOn: shows the refresh button again and hides the spinner.
        /// </summary>
        public void RefreshIconOff()
        {
            Application.Instance.Invoke(() =>
            {
                try
                {
                    if (!RefreshButton.IsDisposed)
                    {
                        RefreshButton.Visible = true;
                    }
                    if (!Spinner.IsDisposed)
                    {
                        Spinner.Visible = false;
                    }
                }
                catch (Exception ex)
                {
                    PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, ex);
                }
            });
        }
        /// <summary>
        /// Builds the toolbar first, then the new-item context menu; Init and Recreate both go
        /// through here.
        /// </summary>
        private void CreateMenu()
        {
            CreateToolbarMenu();
            CreateNewItemMenu();
        }

        /// <summary>
        /// Replaces NewItemsMenu with a fresh ContextMenu filled from PrilatixTray.GenerateNewItems
        /// each time the menus are recreated.
        /// </summary>
        private void CreateNewItemMenu()
        {

            NewItemsMenu = new ContextMenu();
            List<MenuItem> items = PrilatixTray.GenerateNewItems();
            NewItemsMenu.Items.AddRange(items);
        }

        /// <summary>
        /// Fixed 80-pixel-wide slot holding both the refresh button and the spinner, so swapping
        /// one for the other keeps the toolbar width. The initial visibility comes from
        /// CdeskSync.mainSyncRunning: while a sync is running only the spinner shows, otherwise
        /// only the button.
        /// </summary>
        private StackLayout RefreshLayout
        {
            get
            {
                if (_refreshLayout == null)
                {
                    _refreshLayout = new StackLayout()
                    {
                        ID = "do_not_highlight",
                        VerticalContentAlignment = VerticalAlignment.Center,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        Size = new Size(80, -1),
                        Items =
                        {
                            RefreshButton,
                            Spinner
                        }
                    };
                    if (CdeskSync.mainSyncRunning)
                    {
                        RefreshButton.Visible = false;
                    }
                    else
                    {
                        Spinner.Visible = false;
                    }
                }
                return _refreshLayout;
            }
        }

        /// <summary>
        /// Refresh toolbar button built through GenerateToolbarItem, so clicking it starts a sync
        /// via the tray client; its ID is then replaced with refresh_uid instead of the section
        /// number. The setter ignores the assigned value and only drops the cache, so the next get
        /// builds a new button.
        /// </summary>
        private StackLayout RefreshButton
        {
            get
            {
                if (_refreshButton == null)
                {
                    _refreshButton = GenerateToolbarItem(new MenuManager.MenuSection(MenuManager.Section.Refresh, Language.Translate("cdesk_browser_refresh"))
                    {
                        ImageResource = "RenlaVio.Resources.fa.small22.refresh.png"
                    });
                    _refreshButton.ID = "refresh_uid";
                }
                return _refreshButton;
            }
            set
            {
                _refreshButton = null;
            }
        }

        /// <summary>
        /// Sets the sync LED from CdeskSync on the UI thread: gray when neither info nor error is
        /// set, green with the info as tooltip when only info is set, and red with the error
        /// followed by the info when an error is set. In the gray case the tooltip is left as it
        /// was, and a disposed icon is skipped.
        /// </summary>
        public void SetSyncInfo()
        {
            Application.Instance.Invoke(() =>
            {
                if (string.IsNullOrEmpty(CdeskSync.SyncInfo) && string.IsNullOrEmpty(CdeskSync.SyncError))
                {
                    if (!toolbarStatuses.SyncIcon.IsDisposed)
                    {
                        toolbarStatuses.SyncIcon.Image = WsUnk;
                    }
                }
                else if (!string.IsNullOrEmpty(CdeskSync.SyncInfo) && string.IsNullOrEmpty(CdeskSync.SyncError))
                {
                    if (!toolbarStatuses.SyncIcon.IsDisposed)
                    {
                        toolbarStatuses.SyncIcon.Image = WsOn;
                        toolbarStatuses.SyncLayout.ToolTip = CdeskSync.SyncInfo;
                    }
                }
                else if (!string.IsNullOrEmpty(CdeskSync.SyncError))
                {
                    if (!toolbarStatuses.SyncIcon.IsDisposed)
                    {
                        toolbarStatuses.SyncIcon.Image = WsOff;
                        toolbarStatuses.SyncLayout.ToolTip = CdeskSync.SyncError + "\n\n" + CdeskSync.SyncInfo;
                    }
                }
            });
        }

        /// <summary>
        /// Add button built on first access; clicking it opens NewItemsMenu beneath it. As with
        /// RefreshButton, any assignment just clears the cache.
        /// </summary>
        private StackLayout AddButton
        {
            get
            {
                if (_addButton == null)
                {
                    _addButton = GenerateToolbarItem(new MenuManager.MenuSection(MenuManager.Section.AddNewItem, Language.Translate("cdesk_new_lbl"))
                    {
                        ImageResource = "RenlaVio.Resources.fa.small22.plus-square-o.png"
                    });
                }
                return _addButton;
            }
            set
            {
                _addButton = null;
            }
        }

        /// <summary>
        /// Saves the count as DbSetting 21000, the same id CreateToolbarMenu reads back on every
        /// rebuild, then updates the message-processing label on the UI thread. The label sits at
        /// item 1 because GenerateToolbarItem places the icon at 0 and the label at 1; with count 5
        /// the text becomes the translated title followed by (5). The label does not change while
        /// msgProcessingBtn is null.
        /// </summary>
        public void SetMessageProcessingCount(int count)
        {
            PrilatixRepository.SaveItem(new DbSetting()
            {
                id = 21000,
                value = count.ToString()
            }, true);
            Application.Instance.Invoke(() =>
            {
                if (msgProcessingBtn != null && msgProcessingBtn.Items.Count > 1)
                {
                    if (msgProcessingBtn.Items[1].Control is Label label)
                    {
                        label.Text = Language.Translate("cdesk_section_msg_processing") + " (" + count.ToString() + ")";
                    }
                }
            });
        }


        /// <summary>
        /// Rebuilds the toolbar from scratch: notifications, add, separator, one button per menu
        /// section, separator, refresh slot, an expanding spacer, the statuses and the user box,
        /// then it sets the sync state and the highlight. Separators, the refresh slot, the
        /// statuses and the user box carry non-numeric IDs, so highlighting skips them.
        /// </summary>
        private void CreateToolbarMenu()
        {
            // Cleared first so SetMessageProcessingCount cannot write into a button from the
            // previous build while this one is being assembled.
            msgProcessingBtn = null;
            // Clearing matters because cached controls such as AddButton, RefreshLayout and
            // LoggedUser are re-added below; the first button shows the unread count and uses the
            // orange envelope whenever that count is non-zero.
            ToolBar.Items.Clear();
            //Okno notifikace vsech vecí

            ToolBar.Items.Add(GenerateToolbarItem(new MenuManager.MenuSection(MenuManager.Section.Notification, Language.Translate("notification_messages") + " (" + PushNotification.UnreadCount.ToString() + ")")
            {
                ImageResource = PushNotification.UnreadCount == 0 ? "RenlaVio.Resources.fa.small22.envelope.png" : "RenlaVio.Resources.fa_orange.small22.envelope.png"
            }));
            ToolBar.Items.Add(AddButton);
            // Thin white vertical separator between the fixed buttons and the section buttons.
            ToolBar.Items.Add(new Panel()
            {
                Width = 1,
                Height = 35,
                BackgroundColor = ColorHelper.White,
                ID = "do_not_highlight"
            });
            Sections = MenuManager.Sections;
            foreach (MenuManager.MenuSection item in Sections)
            {
                // The message-processing button is kept in msgProcessingBtn and given the stored
                // count straight away; a stored value that does not convert to an int is ignored
                // and the label keeps its plain title.
                if (item.Id == (int)MenuManager.Section.MsgProccesing)
                {
                    msgProcessingBtn = GenerateToolbarItem(item);
                    DbSetting pocetZprav = PrilatixRepository.GetItem<DbSetting>(21000);
                    if (pocetZprav != null)
                    {
                        try
                        {
                            SetMessageProcessingCount(Convert.ToInt32(pocetZprav.value));
                        }
                        catch
                        {
                        }
                    }
                    ToolBar.Items.Add(msgProcessingBtn);
                }
                else
                {
                    ToolBar.Items.Add(GenerateToolbarItem(item));
                }
            }
            ToolBar.Items.Add(new Panel()
            {
                Width = 1,
                Height = 35,
                BackgroundColor = ColorHelper.White,
                ID = "do_not_highlight"
            });
            ToolBar.Items.Add(RefreshLayout);

            // Expanding empty item that takes the spare width, pushing the statuses and the user
            // box to the right edge.
            ToolBar.Items.Add(new StackLayoutItem { Expand = true });

            ToolBar.Items.Add(toolbarStatuses);
            ToolBar.Items.Add(LoggedUser);
            // The status layout is reused across rebuilds, so its LED is refreshed here rather
            // than when it is created.
            SetSyncInfo();
            HighlightSelectedSection();
        }

        /// <summary>
        /// The getter returns the last value set; the setter updates the websocket LED and tooltip
        /// on the UI thread. When connected, a block is appended for each enabled Exchange or DOAS
        /// connector, giving its state and last check time in local time, or an unknown-state text
        /// when no state has arrived. When disconnected, the tooltip shows WebSocket.LastError.
        /// </summary>
        public bool WebSocketState
        {
            get
            {
                return _webSocketState;
            }
            set
            {
                Application.Instance.Invoke(() =>
                {
                    _webSocketState = value;
                    if (value)
                    {
                        toolbarStatuses.WebsocketIcon.Image = WsOn;
                        toolbarStatuses.WebsocketLayout.ToolTip = "Websocket connected";

                        // Every step of the config chain is null-checked, so a missing connector
                        // section just leaves out the Exchange block.
                        if (PrilatixApp.Config != null && PrilatixApp.Config.GlobalSettings.extsys != null && PrilatixApp.Config.GlobalSettings.extsys.connectors != null && PrilatixApp.Config.GlobalSettings.extsys.connectors.exchange != null && PrilatixApp.Config.GlobalSettings.extsys.connectors.exchange.enabled)
                        {
                            if (WebSocket.ExchangeState != null && WebSocket.ExchangeState.content != null)
                            {
                                toolbarStatuses.WebsocketLayout.ToolTip += "\n\nExchange: " + (WebSocket.ExchangeState.content.state ? "connected" : "disconnected") + "\n" + Language.Translate("cdesk_setting_lastsync_lbl") + ": " + WebSocket.ExchangeState.content.checkDate.ToLocalTime().ToString();
                            }
                            else
                            {
                                toolbarStatuses.WebsocketLayout.ToolTip += "\n\nExchange: " + Language.Translate("filter_error_unknown");
                            }
                        }

                        if (PrilatixApp.Config != null && PrilatixApp.Config.GlobalSettings.extsys != null && PrilatixApp.Config.GlobalSettings.extsys.connectors != null && PrilatixApp.Config.GlobalSettings.extsys.connectors.doas != null && PrilatixApp.Config.GlobalSettings.extsys.connectors.doas.enabled)
                        {
                            if (WebSocket.DoasState != null && WebSocket.DoasState.content != null)
                            {
                                toolbarStatuses.WebsocketLayout.ToolTip += "\n\nDOAS: " + (WebSocket.DoasState.content.state ? "connected" : "disconnected") + "\n" + Language.Translate("cdesk_setting_lastsync_lbl") + ": " + WebSocket.DoasState.content.checkDate.ToLocalTime().ToString();
                            }
                            else
                            {
                                toolbarStatuses.WebsocketLayout.ToolTip += "\n\nDOAS: " + Language.Translate("filter_error_unknown");
                            }
                        }
                    }
                    else
                    {
                        toolbarStatuses.WebsocketIcon.Image = WsOff;
                        toolbarStatuses.WebsocketLayout.ToolTip = "Websocket disconnected\n";
                        toolbarStatuses.WebsocketLayout.ToolTip += WebSocket.LastError;
                    }
                });
            }
        }

        /// <summary>
        /// User box created once on first access; it reads PrilatixApp.Config.User.name, which Init
        /// checks before building the toolbar. Mouse-up opens a new context menu beneath the box
        /// with a disabled server entry, the profile window, settings and logout, and each menu is
        /// disposed when it closes.
        /// </summary>
        private StackLayout LoggedUser
        {
            get
            {
                if (_loggedUser == null)
                {
                    _loggedUser = new StackLayout()
                    {
                        ID = "do_not_highlight",
                        Tag = 15,
                        BackgroundColor = ColorHelper.WelvaVik_TabBackgorund,
                        Orientation = Orientation.Horizontal,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        Padding = new Padding(10, 5, 10, 5),
                        Spacing = 5,
                        MinimumSize = new Size(150, 1)
                    };
                    _loggedUser.Style = "rounded";

                    _loggedUser.Items.Add(new ImageView { Image = Bitmap.FromResource("RenlaVio.Resources.avatar.png"), Height = 22, Width = 22 });
                    _loggedUser.Items.Add(new StackLayoutItem { Expand = true, Control = new Label { Font = FormHelper.SansProRegular, Text = PrilatixApp.Config.User.name, TextColor = ColorHelper.Black } });
                    _loggedUser.Items.Add(new ImageView { Image = Bitmap.FromResource("RenlaVio.Resources.fa_black.small22.angle-down.png") });

                    _loggedUser.MouseUp += (sender, e) =>
                    {
                        var contextMenu = new ContextMenu();
                        contextMenu.Items.Add(new Command
                        {
                            MenuText = PrilatixApp.Config.Server,
                            Enabled = false
                        });
                        contextMenu.Items.Add(new Command((se2, e2) =>
                        {
                            FormObjectModal<User> t = new FormObjectModal<User>(new MyProfileDetailPanel());
                            t.Show();
                        })
                        {
                            MenuText = Language.Translate("my_profile")
                        });
                        contextMenu.Items.Add(new Command(async (se2, e2) => { await TrayClient.OpenSettings(); })
                        {
                            MenuText = Language.Translate("settings")
                        });
                        // Logout first calls AppQuit(true); only when no window remains after that
                        // does it log out through the tray client and quit fully.
                        contextMenu.Items.Add(new Command(async (se2, e2) =>
                        {
                            PrilatixApplication.AppQuit(true);
                            if (!Application.Instance.Windows.Any())
                            {
                                await TrayClient.Logout();
                                PrilatixApplication.AppQuit();
                            }
                        })
                        {
                            MenuText = Language.Translate("cdesk_main_actionbar_logout")
                        });
                        // Shown at the box's height so it drops down beneath it.
                        contextMenu.Show(_loggedUser, new PointF(0, _loggedUser.Height));
                        contextMenu.Closed += (se2, e2) =>
                        {
                            contextMenu.Dispose();
                        };
                    };
                }
                return _loggedUser;
            }
        }

        /// <summary>
        /// Asks the selected tab's section to reload on the UI thread; other content types are left
        /// alone.
        /// </summary>
        public void Refresh()
        {
            Application.Instance.Invoke(() =>
            {
                if (CdeskTabLayout.SelectedPage?.Content is ISectionActions actions)
                {
                    actions.Refresh();
                }
            });
        }
        /// <summary>
        /// Rebuilds both the toolbar and the new-item menu from the current sections.
        /// </summary>
        public void Recreate()
        {
            CreateMenu();
        }
        /// <summary>
        /// Builds one toolbar button as a rounded vertical stack of a 22x22 icon above a
        /// word-wrapped label whose spaces become line breaks, so New item shows on two lines. The
        /// button's ID is the section id as a string, which HighlightSelectedSection parses.
        /// </summary>
        private StackLayout GenerateToolbarItem(MenuManager.MenuSection item)
        {
            string text = item.Title.Replace(" ", "\n");
            Label label = new Label
            {
                Font = FormHelper.SansProRegular,
                Text = text,
                BackgroundColor = Colors.Transparent,
                TextColor = ColorHelper.White,
                Wrap = WrapMode.Word
            };
            ImageView icon = new ImageView()
            {
                Image = Bitmap.FromResource(item.ImageResource),
                BackgroundColor = Colors.Transparent,
                Size = new Size(22, 22)
            };
            StackLayout button = new StackLayout
            {
                Orientation = Orientation.Vertical,
                VerticalContentAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Style = "rounded",
                ID = item.Id.ToString(),
                Padding = new Padding(1, 1),
                Items =
                {
                    icon, new StackLayoutItem(){Control=label,Expand=true }
                }
            };
            bool cancelClick = false;

            button.MouseDoubleClick += (s, e) => { e.Handled = true; };
            // The click work runs on a thread-pool task. Notification, AddNewItem and the default
            // navigation marshal back to the UI thread, while Refresh calls the tray client
            // directly; every other section is opened through NavigationService.
            button.MouseUp += (s, e) =>
            {
                Task.Run(async () =>
                {
                    switch ((MenuManager.Section)item.Id)
                    {
                        case MenuManager.Section.Notification:
                            await Application.Instance.Invoke<Task>(async () => { await TrayClient.OpenMessages(); });
                            break;
                        case MenuManager.Section.AddNewItem:
                            if (NewItemsMenu != null)
                            {
                                Application.Instance.Invoke(() => { NewItemsMenu.Show(AddButton, new PointF(0, AddButton.Height)); });
                            }
                            break;
                        case MenuManager.Section.Refresh:
                            await TrayClient.StartSync();
                            break;
                        default:
                            await Application.Instance.InvokeAsync<Task>(async () => { await NavigationService.NavigateToSection((MenuManager.Section)item.Id, false, 0, null); });
                            break;
                    }
                });
            };
            button.MouseDoubleClick += (s, e) => { cancelClick = true; e.Handled = true; };

            // Hovering turns the label orange, and leaving restores white.
            button.MouseEnter += (s, e) => { label.TextColor = ColorHelper.CdeskOrange; };
            button.MouseLeave += (s, e) => { label.TextColor = ColorHelper.White; };

            // Outside macOS buttons get a fixed width that grows with the font size: a font size
            // of 10 gives 80 + 30 = 110.
            if (PrilatixApplication.PrilatixInstance.GetPlatform != RenlaVio.Platform.Mac)
            {
                button.Width = 80 + ((int)FormHelper.FontSize * 3);
            }
            return button;
        }

        /// <summary>
        /// Marks the toolbar button whose numeric ID equals SelectedSection with HighlighColor and
        /// padding of 4 by 2, and resets every other coloured StackLayout to transparent with
        /// padding 1. Items whose ID is not a number, and the spacer, which has no control, throw
        /// inside the try and are skipped.
        /// </summary>
        public void HighlightSelectedSection()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            foreach (StackLayoutItem sli in ToolBar.Items)
            {
                int id = 0;
                try
                {
                    id = Convert.ToInt32(sli.Control.ID);
                }
                catch
                {
                    continue;
                }
                if (id == (int)SelectedSection)
                {
                    if (sli.Control is StackLayout stack)
                    {
                        stack.Padding = new Padding(4, 2);
                        sli.Control.BackgroundColor = HighlighColor;
                    }
                }
                else
                {
                    if (sli.Control is StackLayout obj && obj.BackgroundColor != Colors.Transparent)
                    {
                        obj.Padding = new Padding(1);
                        obj.BackgroundColor = Colors.Transparent;
                    }
                }

            }
            sw.Stop();
        }

        /// <summary>
        /// Saves the tab settings, then asks each section with an open detail to close it; if any
        /// detail stays open the close is cancelled and the remaining pages are not checked.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            CdeskTabLayout.SaveSettings();
            foreach (TabPage page in CdeskTabLayout.Pages)
            {
                if (page.Content is ISectionActions actions)
                {
                    if (!actions.IsDetailClosed)
                        actions.CloseDetail();
                    if (!actions.IsDetailClosed)
                    {
                        e.Cancel = true;
                        base.OnClosing(e);
                        return;
                    }
                }
            }
            base.OnClosing(e);
        }


        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Teardown waits a second on a background task and then runs on the UI thread: tab
            // panels and the form are disposed, handlers are removed, memory is freed and the dock
            // icon is hidden.
            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(1000);

                Application.Instance.Invoke(() =>
                {
                    foreach (TabPage page in CdeskTabLayout.Pages)
                    {
                        if (page.Content is Panel panel)
                        {
                            panel.DetachAndDispose();
                        }
                    }
                    this.DetachAndDispose();
                    Prilatix.PushNotification.OnChange -= PushNotification_OnChange;
                    KeyDown -= CdeskForm_KeyDown;

                    PrilatixApplication.PrilatixInstance.FreeUnmanagedMemory(true);
                    PrilatixApplication.PrilatixInstance.ShowDockIcon = false;
                });

                // Closes the application's form server and shuts down this form's gRPC server,
                // then polls every five seconds until no window is left, quits the application and
                // ends the process.
                Task.Run(async () =>
                {
                    PrilatixApplication.PrilatixInstance?.FormServer?.Close();
                    await FormServer.ShutdownAsync();

                    while (Application.Instance.Windows != null && Application.Instance.Windows.Count() > 0)
                    {
                        await Task.Delay(5000);
                    }

                    //Quit okno core.. ukonceni bezici aplikace
                    Application.Instance.Invoke(Application.Instance.Quit);

                    //pokud by se okno nezabilo.. tak ho zkusim natvrdo ubit
                    Process.GetCurrentProcess().Kill();
                });
            });


        }

        /// <summary>
        /// Tab content area created on first access around CustomTabsLayout, so the tab strip and
        /// the pages it shows are linked.
        /// </summary>
        private DesktopTabLayout CdeskTabLayout
        {
            get
            {
                if (_cdeskTabLayout == null)
                {
                    _cdeskTabLayout=new DesktopTabLayout(CustomTabsLayout);
                }
                return _cdeskTabLayout;
            }
        }
        private DesktopTabLayout _cdeskTabLayout;
        DesktoStackTab _customTabsLayout;

        /// <summary>
        /// Rounded strip that shows the tab headers; the same instance is placed in the window and
        /// passed to CdeskTabLayout.
        /// </summary>
        public DesktoStackTab CustomTabsLayout
        {
            get
            {
                if (_customTabsLayout == null)
                {
                    _customTabsLayout = new DesktoStackTab
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Stretch,
                        BackgroundColor = ColorHelper.WelvaVik_TabBackgorund,
                        Padding = new Padding(10, 5, 10, 5),
                        Tag = 10,
                        Spacing = 5
                    };
                    _customTabsLayout.Style = "rounded";
                }
                return _customTabsLayout;
            }
        }

        /// <summary>
        /// Returns the first open page whose tab settings name the given section, or null when no
        /// page does; pages without settings are skipped.
        /// </summary>
        public PrilatixDesktopPage FindSection(MenuManager.Section section)
        {
            foreach (TabPage page in CdeskTabLayout.Pages)
            {
                if (page is PrilatixDesktopPage cpage && cpage.TabSettings!=null && cpage.TabSettings.section == (int)section)
                {
                    return cpage;
                }
            }
            return null;
        }

        /// <summary>
        /// The CreatePage overloads only construct a page bound to the tab layout; none of them
        /// inserts or selects it.
        /// </summary>
        public PrilatixDesktopPage CreatePage<T>(SectionPanel<T> sectionPanel) where T : class, IDatabaseObject, IOfflineObject, new()
        {
            return new PrilatixDesktopPage(CdeskTabLayout, sectionPanel);
        }

        public PrilatixDesktopPage CreatePage(SectionCalendar sectionCalendar)
        {
            return new PrilatixDesktopPage(CdeskTabLayout, sectionCalendar);
        }
        public PrilatixDesktopPage CreatePage(SectionWeb sectionWeb)
        {
            return new PrilatixDesktopPage(CdeskTabLayout, sectionWeb);
        }

        /// <summary>
        /// On the UI thread, wraps the panel in a new page, takes that page's section as
        /// SelectedSection, inserts it before the last existing page and selects it. With three
        /// pages it goes in at index 2, so the previous last page stays last.
        /// </summary>
        public void SetContentPage(Panel content)
        {
            Application.Instance.Invoke(() =>
             {
                 PrilatixDesktopPage page = new PrilatixDesktopPage(CdeskTabLayout, content);
                 SelectedSection = (MenuManager.Section)page.TabSettings.section;
                 CdeskTabLayout.InsertTab(CdeskTabLayout.Pages.Count - 1, page);
                 CdeskTabLayout.SelectedPage = page;

             });
        }

        /// <summary>
        /// Selects a page that is already in the tab layout and records its section as
        /// SelectedSection; unlike the panel overload, it inserts nothing.
        /// </summary>
        public void SetContentPage(PrilatixDesktopPage page)
        {
            Application.Instance.Invoke(() =>
            {
                SelectedSection = (MenuManager.Section)page.TabSettings.section;
                CdeskTabLayout.SelectedPage = page;
            });
        }
    }
}
