/*
 * Builds the shared frame of a record screen in code and connects it to the DetailViewModel held
 * as DataContext. The constructor runs the Init steps in a fixed order for header, toolbar, tab
 * bars and bottom buttons, then puts that layout beside an optional side panel with a notification
 * box over it. A DataContext change moves the PropertyChanged subscription to the new view model,
 * whose changes reach the controls on the UI thread. Load and unload attach and detach handlers in
 * pairs; Dispose releases subclass parts, stores the view model's cache and unlocks its record.
 * Subclasses supply tabs, header bindings and file handling.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using Prilatix;
using RenlaVio.Controls;
using RenlaVio.Utils;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using RenlaVio.v2.ViewModels;
using RenlaVio.v2.ViewModels.Detail;
using RenlaVio.v2.Views.Listing;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Views.Detail
{
    /// <summary>
    /// Base of the v2 record screens. A header with icon, title, subtitle and the toolbar of the
    /// record type; the tabs of the record (a second tab bar takes tabs that may stand beside the
    /// first one when the view is wide enough); the buttons to refresh, save, close and delete
    /// below. The DetailViewModel of the record type, set as DataContext by the subclass, loads
    /// the record and its form managers.
    /// </summary>
    public abstract class DetailView : Panel, INotifyPropertyChanged
    {
        /// <summary>
        /// Width from which tabs that support it move to the second tab bar.
        /// </summary>
        private const int SecondaryTabMinWidth = 1300;

        /// <summary>
        /// mainLayout holds the record layout and the side panel; pixelLayout is the actual content
        /// and lets the notification box lie over mainLayout.
        /// </summary>
        private readonly StackLayout mainLayout;
        private readonly PixelLayout pixelLayout;
        private readonly DynamicLayout rootLayout;
        private readonly Panel sidePanel;
        /// <summary>
        /// The view model this view is subscribed to. It is kept apart from ViewModel because by
        /// the time OnDataContextChanged or Dispose runs, DataContext may already return another
        /// object, and the old subscription must still be removed.
        /// </summary>
        private DetailViewModel attachedViewModel;
        private bool _secondaryTabAvailable;
        private string _windowTitle;

        protected readonly Size controlIconSize = new Size(26, 26);
        /// <summary>
        /// True inside the listing: the side panel stays hidden, SecondaryTabAvailable stays false
        /// at any width, and the menu gets the open-in-window entry.
        /// </summary>
        protected readonly bool isListingNavigation;
        /// <summary>
        /// Created for each view; the shown code uses it only to open the record's web page.
        /// </summary>
        protected readonly Services.INavigationService navigationService;

        protected DynamicLayout bottomPanel;
        /// <summary>
        /// Fields ending in 2 belong to the bottom panel; refreshButton is the toolbar copy and
        /// shares its bindings and click handler with refreshButton2.
        /// </summary>
        protected RoundedImageButton cancelButton2;
        protected RoundedImageButton deleteButton2;
        protected Panel hamburger;
        protected MinimizedPanel minimizedPanel;
        protected NotificationBox notificationBox;
        protected DetailTabControl primaryTabControl;
        protected ObjectSyncButton refreshButton;
        protected ObjectSyncButton refreshButton2;
        protected RoundedImageButton saveButton2;
        protected DetailTabControl secondaryTabControl;
        protected RenlaVio.v2.Controls.TextBox subTitle;
        protected Eto.Forms.TextBox title;
        protected Panel titleIconPanel;
        protected DynamicLayout toolbarLayout;
        protected Panel webLink;

        /// <summary>
        /// Raised by the close button, after a successful save when CloseOnSave is set, and after
        /// the view model deleted the record; the host decides what closing means.
        /// </summary>
        public event EventHandler CloseClicked;

        /// <summary>
        /// A subscriber here takes over deletion entirely: DeleteItem then neither calls the view
        /// model nor raises CloseClicked.
        /// </summary>
        public event EventHandler DeleteClicked;

        public event PropertyChangedEventHandler PropertyChanged;

        protected DetailView(bool showListingNavigation)
        {
            isListingNavigation = showListingNavigation;
            navigationService = new Services.NavigationService();

            rootLayout = new DynamicLayout();
            pixelLayout = new PixelLayout();

            // Order matters: InitHeader creates toolbarLayout and the buttons that InitToolbar and
            // InitBottomToolbar place, and InitTabControls must run before InitTabs adds pages.
            // These are virtual or abstract calls from the base constructor, so overrides run
            // before the subclass constructor body and cannot rely on state it sets; IconRef and
            // CanHandleFileCopy are read here under the same rule.
            InitHeader();
            InitToolbar();
            InitTabControls();
            // Unless a size change has already run, SecondaryTabAvailable is still false here, so
            // AddTab puts every page on the first tab bar.
            InitTabs();
            InitBottomToolbar();

            // Four vertical sections: header row, toolbar, the two tab bars side by side taking
            // all spare height, and the bottom panel.
            rootLayout.BeginVertical(new Padding(10, 5, 10, 0), new Size(5, 5));
            rootLayout.BeginHorizontal();
            rootLayout.Add(titleIconPanel, false, false);
            rootLayout.Add(title, false, false);
            rootLayout.Add(subTitle, true, false);
            rootLayout.EndHorizontal();
            rootLayout.EndVertical();
            rootLayout.BeginVertical(new Padding(10, 0, 10, 5));
            rootLayout.Add(toolbarLayout, true, false);
            rootLayout.EndVertical();
            rootLayout.BeginVertical(yscale: true);
            rootLayout.BeginHorizontal(true);
            rootLayout.Add(primaryTabControl, true, true);
            rootLayout.Add(secondaryTabControl, true, true);
            rootLayout.EndHorizontal();
            rootLayout.EndVertical();
            rootLayout.BeginVertical();
            rootLayout.Add(bottomPanel, true, false);
            rootLayout.EndVertical();

            // The side bar of the record stands right of the view; in the listing the listing
            // shows it instead.
            sidePanel = new Panel { Visible = !isListingNavigation };
            // rootLayout takes the spare width; the side panel keeps its own width on the right.
            mainLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Items = { new StackLayoutItem(rootLayout, true), sidePanel }
            };

            // Starts hidden and is placed at x 30 over mainLayout; PixelLayout allows the two to
            // overlap.
            notificationBox = new NotificationBox { Visible = false, Width = 300 };
            pixelLayout.Add(mainLayout, 0, 0);
            pixelLayout.Add(notificationBox, 30, 0);

            Style = "DetailViewPanel";
            BackgroundColor = PrilatixColors.DefaultBackground;
            // Read once here, so a later change of CanHandleFileCopy does not change AllowDrop,
            // although the drag handlers check it again.
            AllowDrop = CanHandleFileCopy;
            Content = pixelLayout;

            // Runs once per view; its counterpart OnRemoveStrongHandlers runs in Dispose, not in
            // OnUnLoad.
            OnRegisterStrongHandler();
        }

        #region Properties

        public abstract DbSetting.Id ColumnsConfigId { get; }

        /// <summary>
        /// Name of the image of the record type; the form of the view takes its "s16." variant as
        /// window icon.
        /// </summary>
        public abstract string IconRef { get; }

        /// <summary>
        /// Path of the record in the web application.
        /// </summary>
        public abstract string WebRef { get; }

        /// <summary>
        /// Whether files dropped on the view or pasted into it become attachments.
        /// </summary>
        protected abstract bool CanHandleFileCopy { get; }

        /// <summary>
        /// Setting wraps the record in a new ObjectReference for the view model and null clears
        /// Item; without a DetailViewModel as DataContext the set is dropped and the get returns
        /// null.
        /// </summary>
        public IListItem Object
        {
            get => ViewModel?.Object;
            set
            {
                if (ViewModel != null)
                {
                    ViewModel.Item = value == null ? null : new ObjectReference { Value = value };
                }
            }
        }

        public ObjectReference Item
        {
            get => ViewModel?.Item;
            set
            {
                if (ViewModel != null)
                {
                    ViewModel.Item = value;
                }
            }
        }

        /// <summary>
        /// Copied from the view model in OnDataContextChanged and on its WindowTitle change;
        /// PropertyChanged fires only when the text differs, and the title is also passed along
        /// when the web link opens.
        /// </summary>
        public string WindowTitle
        {
            get => _windowTitle;
            private set
            {
                if (_windowTitle != value)
                {
                    _windowTitle = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// True when the view is wide enough for the second tab bar.
        /// </summary>
        public bool SecondaryTabAvailable
        {
            get => _secondaryTabAvailable;
            // Only OnSizeChanged sets it; the new value reaches the view model before
            // PropertyChanged fires, so listeners find both in agreement.
            private set
            {
                if (_secondaryTabAvailable != value)
                {
                    _secondaryTabAvailable = value;
                    if (ViewModel != null)
                    {
                        ViewModel.SecondaryTabAvailable = value;
                    }
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Closes the view after a successful save.
        /// </summary>
        public bool CloseOnSave { get; set; }

        /// <summary>
        /// Passes straight through to bottomPanel, which exists from the constructor on.
        /// </summary>
        public bool BottomPanelVisible
        {
            get => bottomPanel.Visible;
            set => bottomPanel.Visible = value;
        }

        /// <summary>
        /// Side bar of the record with its buttons; the listing shows it while the view is
        /// collapsed.
        /// </summary>
        public MinimizedPanel MinimizedPanel => minimizedPanel;

        /// <summary>
        /// Reports what happened to the files of the record.
        /// </summary>
        public string FileNotification
        {
            // Write-only; null or empty text shows nothing, otherwise a success-coloured message.
            // The returned task is discarded, so the setter does not wait for the box.
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    _ = notificationBox.ShowMessage(value, PrilatixColors.NotificationBoxSuccess, Colors.White, 5000, true);
                }
            }
        }

        /// <summary>
        /// Evaluated on every access; null whenever DataContext is not a DetailViewModel, which is
        /// why the public members check it.
        /// </summary>
        protected DetailViewModel ViewModel => DataContext as DetailViewModel;

        #endregion Properties

        #region Public methods

        /// <summary>
        /// Styles the view for a window of its own instead of the listing.
        /// </summary>
        public void SetFormStyle()
        {
            Style = "DetailViewPanelForm";
            primaryTabControl.Style = "DetailViewPanelModal";
            secondaryTabControl.Style = "DetailViewPanelModal";
        }

        /// <summary>
        /// Saves the record to the server and shows the answer. Returns whether it was saved.
        /// </summary>
        public async Task<bool> SaveToServer(bool showMessage)
        {
            // Taken once into a local so the whole save talks to one view model even if
            // DataContext changes during the await.
            var viewModel = ViewModel;
            if (viewModel == null)
            {
                return false;
            }

            // The message call is awaited too, so any close below happens only after it completes.
            var (success, message) = await viewModel.Save();
            if (showMessage && !string.IsNullOrEmpty(message))
            {
                await notificationBox.ShowMessage(message, success ? PrilatixColors.NotificationBoxSuccess : PrilatixColors.NotificationBoxError, Colors.White, 5000, true);
            }

            // A failed save never closes. Example: success true with CloseOnSave true raises
            // CloseClicked and returns true; success false returns false with the view left open.
            if (success && CloseOnSave)
            {
                CloseClicked?.Invoke(this, EventArgs.Empty);
            }
            return success;
        }

        /// <summary>
        /// Public so hosts can hook their own close controls; it only raises CloseClicked.
        /// </summary>
        public void CancelButton_Clicked(object sender, EventArgs e)
        {
            CloseClicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Deletes the record: the window that hosts the view does it when it listens to
        /// DeleteClicked, otherwise the view model.
        /// </summary>
        public async void DeleteItem()
        {
            // With no record nothing happens and no event is raised.
            if (Object == null)
            {
                return;
            }

            if (DeleteClicked != null)
            {
                DeleteClicked(this, EventArgs.Empty);
            }
            else if (ViewModel != null)
            {
                // The view model deletes, and once its task finishes CloseClicked tells the host
                // to close; the method is async void, so callers cannot await it or catch its
                // exceptions.
                await ViewModel.DeleteItem(Object);
                CloseClicked?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Opens the record in a window of its own.
        /// </summary>
        public void OpenInModal()
        {
            // Reuses the fullscreen handler with null event arguments, so overrides must not read
            // e.
            FullscreenButton_MouseUp(this, null);
        }

        /// <summary>
        /// Gets the record again from the server.
        /// </summary>
        public virtual async void RefreshButton_MouseUp(object sender, MouseEventArgs e)
        {
            // Skipped without a view model or record; the sync buttons show loading through their
            // IsBusy bindings set in InitHeader.
            if (ViewModel != null && Object != null)
            {
                await ViewModel.ReSyncItem(Object);
            }
        }

        /// <summary>
        /// Menu of the record: save, synchronize, open in a window, delete, and the actions of the
        /// record type.
        /// </summary>
        public void Hamburger_MouseUp(object sender, MouseEventArgs e)
        {
            // No record means no menu at all, not even custom actions.
            if (Object == null)
            {
                return;
            }

            var menu = new ContextMenu();
            if (ViewModel != null && ViewModel.SaveEnabled)
            {
                menu.Items.Add(new Eto.Forms.Command(async (s, a) => await SaveToServer(true))
                {
                    MenuText = Language.Translate("save"),
                    Image = ResourcesManager.GetImage("ico-save-gray")
                });
            }
            // Only records implementing IOfflineObject whose mobile_sync is not New get the sync
            // entry.
            if (Object is IOfflineObject offline && offline.mobile_sync != Prilatix.Enums.ObjectStatus.New)
            {
                menu.Items.Add(new Eto.Forms.Command((s, a) => RefreshButton_MouseUp(s, null))
                {
                    MenuText = Language.Translate("cdesk_default_sync")
                });
            }
            // Only inside the listing; a view already in its own window has no open-in-window
            // entry.
            if (isListingNavigation)
            {
                menu.Items.Add(new Eto.Forms.Command((s, a) => OpenInModal())
                {
                    MenuText = Language.Translate("open_modal")
                });
            }
            if (ViewModel != null && ViewModel.DeleteEnabled)
            {
                menu.Items.Add(new Eto.Forms.Command((s, a) => DeleteItem())
                {
                    MenuText = Language.Translate("server_conflict_deleteBtn_lbl")
                });
            }

            // Subclass entries always follow the built-in ones.
            AddCustomHamburgerActions(menu);

            // An empty menu is not shown; it opens on the clicked control, or on the view when
            // sender is not a Control.
            if (menu.Items.Count > 0)
            {
                menu.Show(sender as Control ?? this);
            }
        }

        /// <summary>
        /// Ctrl+C on the tabs: the files copied to the clipboard become attachments of the record.
        /// </summary>
        public void HandleFileCopy()
        {
            // Does nothing for record types that do not take files or while no record is loaded.
            if (!CanHandleFileCopy || Object == null)
            {
                return;
            }

            // Uris may be null when the clipboard holds no links; non-file URIs are dropped and
            // each file URI becomes its local path.
            var files = Clipboard.Instance.Uris?.Where(arg => arg.IsFile).Select(arg => arg.LocalPath).ToList();
            if (files != null && files.Count > 0)
            {
                AddFiles(files);
            }
        }

        #endregion Public methods

        #region Subclass parts

        protected abstract void InitTabs();

        protected abstract void DisposeTabs();

        protected abstract void FullscreenButton_MouseUp(object sender, MouseEventArgs e);

        /// <summary>
        /// Binds the header fields to the form manager of the record.
        /// </summary>
        protected abstract void BindQuickFields(ObjectBaseManager value);

        /// <summary>
        /// Removes what BindQuickFields bound.
        /// </summary>
        protected abstract void UnbindQuickFields();

        /// <summary>
        /// Fills toolbarLayout; the default shows the refresh button, the web link and the menu.
        /// </summary>
        protected virtual void InitToolbar()
        {
            // Both icons are built here, after InitHeader created toolbarLayout and refreshButton;
            // an override that skips them leaves webLink and hamburger null, which the load,
            // unload and SetToolbarIcons code allows for.
            webLink = CreateToolbarIcon("ico-web-link");
            hamburger = CreateToolbarIcon("notif-menu-menu");

            // The leading spacer pushes refresh, web link and menu to the right edge.
            toolbarLayout.Spacing = new Size(3, 0);
            toolbarLayout.BeginHorizontal();
            toolbarLayout.AddSpace(true);
            toolbarLayout.AddCentered(refreshButton, null, null, false, false, false, true);
            toolbarLayout.Add(webLink, false, false);
            toolbarLayout.Add(hamburger, false, false);
            toolbarLayout.EndHorizontal();
        }

        /// <summary>
        /// Builds bottomPanel; the default holds refresh, save, close and delete.
        /// </summary>
        protected virtual void InitBottomToolbar()
        {
            // Save, delete and refresh show or hide through their bindings, so the row may hold
            // fewer than four buttons.
            bottomPanel = new DynamicLayout
            {
                BackgroundColor = Colors.Transparent,
                Height = 35
            };
            // The right padding of 50 keeps the buttons off the edge; the spacer before them
            // pushes them right.
            bottomPanel.BeginVertical(new Padding(10, 0, 50, 0), new Size(5, 0));
            bottomPanel.BeginHorizontal();
            bottomPanel.AddSpace(true, false);
            bottomPanel.AddCentered(new Panel { Content = refreshButton2, Size = refreshButton2.Size }, null, null, false, false, false, true);
            bottomPanel.AddCentered(saveButton2, null, null, false, false, false, true);
            bottomPanel.AddCentered(deleteButton2, null, null, false, false, false, true);
            bottomPanel.AddCentered(cancelButton2, null, null, false, false, false, true);
            bottomPanel.EndHorizontal();
            bottomPanel.EndVertical();
        }

        /// <summary>
        /// Actions of the record type appended to the menu.
        /// </summary>
        protected virtual void AddCustomHamburgerActions(ContextMenu menu)
        {
        }

        /// <summary>
        /// Adds a file to the attachments of the record.
        /// </summary>
        protected virtual void AddFile(string path)
        {
        }

        /// <summary>
        /// Shows new attachments of the record in its tabs.
        /// </summary>
        protected virtual void OnRefreshAttachments()
        {
        }

        /// <summary>
        /// Handlers that stay attached for the life of the view (the view is moved between
        /// windows, so load and unload do not bound them).
        /// </summary>
        protected virtual void OnRegisterStrongHandler()
        {
        }

        protected virtual void OnRemoveStrongHandlers()
        {
        }

        /// <summary>
        /// Icons of the header after the record changed.
        /// </summary>
        protected virtual void SetToolbarIcons()
        {
            // Posted to the UI thread because it is reached from view model changes and save
            // notifications; Object is read when the action runs, not when it was queued.
            Application.Instance.AsyncInvoke(() =>
            {
                if (webLink != null)
                {
                    // The web link shows only for IOfflineObject records that are not New; any
                    // other record type hides it.
                    webLink.Visible = Object is IOfflineObject o && o.mobile_sync != Prilatix.Enums.ObjectStatus.New;
                }
                // Records not implementing IOfflineObject leave both sync icons unchanged.
                if (Object is IOfflineObject offline)
                {
                    refreshButton.SetIcon(offline);
                    refreshButton2.SetIcon(offline);
                }
            });
        }

        protected virtual void DeleteButton_MouseUp(object sender, MouseEventArgs e)
        {
            // Hook between the bottom delete button and DeleteItem; DeleteButton2_Clicked calls it
            // with null mouse arguments.
            DeleteItem();
        }

        /// <summary>
        /// A tab that turns invisible hands the selection to the first visible tab.
        /// </summary>
        protected virtual void TabVisibleChanged(object sender, EventArgs e)
        {
            // If the shown tab turned invisible, the first visible page becomes selected, or none
            // when no page is visible.
            foreach (var tabControl in new[] { primaryTabControl, secondaryTabControl })
            {
                if (tabControl.SelectedPage != null && !tabControl.SelectedPage.Visible)
                {
                    tabControl.SelectedPage = tabControl.Pages.FirstOrDefault(arg => arg.Visible);
                }
            }
            // The second bar shows only when the width allows it and at least one of its pages is
            // visible; OnSizeChanged applies the same rule.
            secondaryTabControl.Visible = SecondaryTabAvailable && secondaryTabControl.Pages.Any(arg => arg.Visible);
        }

        /// <summary>
        /// Puts a tab on the second tab bar while that one is available and the tab may go
        /// there, otherwise on the first. select makes it the shown tab.
        /// </summary>
        protected void AddTab(TabPage page, bool secondary, bool select = false)
        {
            if (page == null)
            {
                return;
            }

            // Example: secondary true at width 1400 outside the listing picks the second bar,
            // unless the page is an ISectionTab with SupportSecondaryTab false; at width 1200, or
            // with secondary false, the first bar.
            var toSecondary = secondary && SecondaryTabAvailable && !(page is ISectionTab sectionTab && !sectionTab.SupportSecondaryTab);
            var target = toSecondary ? secondaryTabControl : primaryTabControl;
            var other = toSecondary ? primaryTabControl : secondaryTabControl;

            // A page lives on one bar only: it leaves the other bar first, and if it was shown
            // there that bar's first visible page takes its place.
            if (other.Pages.Contains(page))
            {
                var wasSelected = other.SelectedPage == page;
                other.Pages.Remove(page);
                if (wasSelected)
                {
                    other.SelectedPage = other.Pages.FirstOrDefault(arg => arg.Visible);
                }
            }
            // Adding again is harmless; a page already on the target keeps its position.
            if (!target.Pages.Contains(page))
            {
                target.Pages.Add(page);
            }
            // The first page added to an empty bar becomes selected even without select.
            if (select || target.SelectedPage == null)
            {
                target.SelectedPage = page;
            }
        }

        protected T CopyObject<T>(T obj) where T : class
        {
            if (obj == null)
            {
                return null;
            }

            // Null gives null. The round trip uses the runtime type, so a subclass passed as a
            // base T keeps its own properties; the [JsonIgnore] values are then copied onto the
            // result.
            var copy = (T)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(obj), obj.GetType());
            ObjectUtils.CopyProperties(obj, copy);
            return copy;
        }

        /// <summary>
        /// Called for every saved record; subclasses react to saves of their record.
        /// </summary>
        protected virtual void ObjectSaved(object sender, ObjectSavedEventArgs e)
        {
            // Either the original id or the saved object's current id may match the loaded
            // record's Key; both are compared as strings.
            if (Object?.Key == e.OriginalId.ToString() || Object?.Key == e.Object?.id.ToString())
            {
                SetToolbarIcons();
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Raised on the caller's thread with the calling member's name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion Subclass parts

        #region Overrides

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);

            // Detach from the previous view model first; attachedViewModel still holds it because
            // ViewModel already returns the new DataContext.
            if (attachedViewModel != null)
            {
                attachedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }
            attachedViewModel = ViewModel;
            if (attachedViewModel == null)
            {
                return;
            }

            attachedViewModel.PropertyChanged += ViewModel_PropertyChanged;
            // The new view model gets the current width decision and whatever cache CacheHelper
            // kept for it from an earlier view's Dispose.
            attachedViewModel.SecondaryTabAvailable = SecondaryTabAvailable;
            attachedViewModel.Cache = CacheHelper.TryGet(attachedViewModel);
            WindowTitle = attachedViewModel.WindowTitle;

            // The side bar is built from the first view model only; later DataContext changes keep
            // the same panel. Inside the listing it is not put in sidePanel but exposed through
            // MinimizedPanel.
            if (minimizedPanel == null)
            {
                minimizedPanel = attachedViewModel.CreateMimimizedView();
                if (!isListingNavigation)
                {
                    sidePanel.Content = minimizedPanel;
                }
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Load and unload attach and detach the same handlers in pairs, so a view moved
            // between windows collects no duplicates; webLink and hamburger are checked because an
            // InitToolbar override may not create them.
            ViewModel?.RegisterHandlers();
            // Save notifications for any record arrive here; ObjectSaved picks the ones for this
            // record.
            NotificationManager.ObjectSaved += NotificationManager_ObjectSaved;

            refreshButton.MouseUp += RefreshIcon_MouseUp;
            refreshButton2.MouseUp += RefreshIcon_MouseUp;
            saveButton2.Clicked += SaveButton_Clicked;
            cancelButton2.Clicked += CancelButton_Clicked;
            deleteButton2.Clicked += DeleteButton2_Clicked;
            if (webLink != null)
            {
                webLink.MouseUp += WebLink_MouseUp;
            }
            if (hamburger != null)
            {
                hamburger.MouseUp += Hamburger_MouseUp;
            }
            DragEnter += DetailView_DragEnter;
            DragDrop += DetailView_DragDrop;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            // Mirror of OnLoad, with the base call last.
            ViewModel?.RemoveHandlers();
            NotificationManager.ObjectSaved -= NotificationManager_ObjectSaved;

            refreshButton.MouseUp -= RefreshIcon_MouseUp;
            refreshButton2.MouseUp -= RefreshIcon_MouseUp;
            saveButton2.Clicked -= SaveButton_Clicked;
            cancelButton2.Clicked -= CancelButton_Clicked;
            deleteButton2.Clicked -= DeleteButton2_Clicked;
            if (webLink != null)
            {
                webLink.MouseUp -= WebLink_MouseUp;
            }
            if (hamburger != null)
            {
                hamburger.MouseUp -= Hamburger_MouseUp;
            }
            DragEnter -= DetailView_DragEnter;
            DragDrop -= DetailView_DragDrop;
            base.OnUnLoad(e);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // PixelLayout does not stretch its children, so mainLayout is sized to the view by
            // hand on each resize.
            mainLayout.Size = Size;
            // Example: a standalone view at width 1300 or more gets the second bar, at 1299 it
            // does not; inside the listing it never does.
            SecondaryTabAvailable = !isListingNavigation && Width >= SecondaryTabMinWidth;
            secondaryTabControl.Visible = SecondaryTabAvailable && secondaryTabControl.Pages.Any(arg => arg.Visible);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Strong handlers, header bindings and tabs are released before the view model is
                // let go.
                OnRemoveStrongHandlers();
                UnbindQuickFields();
                DisposeTabs();
                if (attachedViewModel != null)
                {
                    attachedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
                    // The cache goes back to CacheHelper for the next view of this view model and
                    // the record lock is released; clearing the field makes a second Dispose skip
                    // this block.
                    CacheHelper.Store(attachedViewModel, attachedViewModel.Cache);
                    attachedViewModel.UnlockObject();
                    attachedViewModel = null;
                }
            }
            base.Dispose(disposing);
        }

        #endregion Overrides

        #region Private

        private void InitHeader()
        {
            // The header icon uses the "s16." variant of IconRef, read here from the base
            // constructor.
            titleIconPanel = new Panel
            {
                Size = new Size(20, 20),
                Content = new ImageView { Image = ResourcesManager.GetImage("s16." + IconRef) }
            };
            title = new Eto.Forms.TextBox
            {
                Font = FormHelper.PoppinsRegular11,
                TextColor = PrilatixColors.DefaultForeground,
                BackgroundColor = Colors.Transparent,
                ReadOnly = true,
                Width = 200
            };
            title.SetPlainEditableStyle();
            subTitle = new RenlaVio.v2.Controls.TextBox
            {
                Font = FormHelper.PoppinsSemiBold11,
                TextColor = PrilatixColors.Text1,
                Height = 30,
                CornerRadius = 4
            };
            subTitle.EnabledBackgroudnColor = PrilatixColors.HighlightColor;

            toolbarLayout = new DynamicLayout();
            refreshButton = new ObjectSyncButton { Size = controlIconSize };
            refreshButton2 = new ObjectSyncButton { Size = controlIconSize };
            saveButton2 = new RoundedImageButton(4, false)
            {
                Text = Language.Translate("save"),
                Image = ResourcesManager.GetImage("ico-save-white"),
                BackgroundColor = PrilatixColors.AccentColor,
                TextColor = Colors.White,
                Height = 25,
                Cursor = Cursors.Pointer
            };
            // These bindings resolve against the view's DataContext once a DetailViewModel is set:
            // save and delete are disabled while IsBusy and shown only while SaveEnabled or
            // DeleteEnabled allow.
            saveButton2.BindDataContext(c => c.Disabled, (DetailViewModel m) => m.IsBusy);
            saveButton2.BindDataContext(c => c.Visible, (DetailViewModel m) => m.SaveEnabled, DualBindingMode.OneWay);
            cancelButton2 = new RoundedImageButton(4, false)
            {
                Text = Language.Translate("prilatix_default_close"),
                BackgroundColor = PrilatixColors.DefaultBorder,
                TextColor = PrilatixColors.DefaultForeground,
                Height = 25,
                Cursor = Cursors.Pointer
            };
            deleteButton2 = new RoundedImageButton(4, false)
            {
                Text = Language.Translate("server_conflict_deleteBtn_lbl"),
                Image = ResourcesManager.GetImage("ico-delete-white"),
                BackgroundColor = PrilatixColors.NotificationBoxError,
                TextColor = Colors.White,
                Height = 25,
                Cursor = Cursors.Pointer
            };
            deleteButton2.BindDataContext(c => c.Disabled, (DetailViewModel m) => m.IsBusy);
            deleteButton2.BindDataContext(c => c.Visible, (DetailViewModel m) => m.DeleteEnabled, DualBindingMode.OneWay);
            // Both sync buttons show loading while IsBusy and are visible only while CanRefresh.
            refreshButton.BindDataContext(c => c.IsLoading, (DetailViewModel m) => m.IsBusy, DualBindingMode.OneWay);
            refreshButton.BindDataContext(c => c.Visible, (DetailViewModel m) => m.CanRefresh, DualBindingMode.OneWay);
            refreshButton2.BindDataContext(c => c.IsLoading, (DetailViewModel m) => m.IsBusy, DualBindingMode.OneWay);
            refreshButton2.BindDataContext(c => c.Visible, (DetailViewModel m) => m.CanRefresh, DualBindingMode.OneWay);
        }

        private void InitTabControls()
        {
            primaryTabControl = new DetailTabControl { Style = "DetailViewPanel" };
            // The second bar starts hidden; OnSizeChanged and TabVisibleChanged decide when it
            // shows.
            secondaryTabControl = new DetailTabControl { Style = "DetailViewPanel", Visible = false };
        }

        private Panel CreateToolbarIcon(string image)
        {
            return new Panel
            {
                Content = new ImageView { Image = ResourcesManager.GetImage(image) },
                Size = controlIconSize,
                BackgroundColor = PrilatixColors.DefaultBorder,
                Style = "rounded",
                Padding = 0,
                Cursor = Cursors.Pointer
            };
        }

        private void AddFiles(System.Collections.Generic.IEnumerable<string> paths)
        {
            // Paths that no longer exist are skipped; OnRefreshAttachments runs once after the
            // loop, even when no file was added.
            foreach (var path in paths)
            {
                if (File.Exists(path))
                {
                    AddFile(path);
                }
            }
            OnRefreshAttachments();
        }

        private void DeleteButton2_Clicked(object sender, EventArgs e)
        {
            DeleteButton_MouseUp(sender, null);
        }

        private void DetailView_DragDrop(object sender, DragEventArgs e)
        {
            if (CanHandleFileCopy && e.Data.Uris != null)
            {
                // A drop with no file URIs still reaches AddFiles and so still calls
                // OnRefreshAttachments.
                AddFiles(e.Data.Uris.Where(arg => arg.IsFile).Select(arg => arg.LocalPath));
            }
        }

        private void DetailView_DragEnter(object sender, DragEventArgs e)
        {
            // Without Effects set the drop is refused; only URI drops on a view that takes files
            // are accepted.
            if (CanHandleFileCopy && e.Data.ContainsUris)
            {
                e.Effects = DragEffects.Copy;
            }
        }

        private void NotificationManager_ObjectSaved(object sender, ObjectSavedEventArgs e)
        {
            ObjectSaved(sender, e);
        }

        /// <summary>
        /// A record in sync is fetched again; a record with changes not yet sent gets the menu
        /// instead, to save them first.
        /// </summary>
        private void RefreshIcon_MouseUp(object sender, MouseEventArgs e)
        {
            // Example: an Unmodified record is synced at once; any other status, or a record not
            // implementing IOfflineObject, opens the menu instead so changes can be saved first.
            if (Object is IOfflineObject offline && offline.mobile_sync == Prilatix.Enums.ObjectStatus.Unmodified)
            {
                RefreshButton_MouseUp(sender, e);
            }
            else
            {
                Hamburger_MouseUp(sender, e);
            }
        }

        private async void SaveButton_Clicked(object sender, EventArgs e)
        {
            await SaveToServer(true);
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The view model that raised the change; the posted actions below capture it and act
            // on it even if DataContext has moved on.
            var viewModel = sender as DetailViewModel;
            if (viewModel == null)
            {
                return;
            }

            switch (e.PropertyName)
            {
                case nameof(DetailViewModel.Object):
                    // Raised on the view model's thread; SetToolbarIcons posts its own UI work.
                    OnPropertyChanged(nameof(Object));
                    SetToolbarIcons();
                    break;
                case nameof(DetailViewModel.Item):
                    OnPropertyChanged(nameof(Item));
                    break;
                case nameof(DetailViewModel.PrimaryTabManager):
                    Application.Instance.AsyncInvoke(() =>
                    {
                        // Old bindings always go first; a null manager leaves the header unbound.
                        UnbindQuickFields();
                        if (viewModel.PrimaryTabManager != null)
                        {
                            BindQuickFields(viewModel.PrimaryTabManager);
                        }
                    });
                    break;
                case nameof(DetailViewModel.WindowTitle):
                    Application.Instance.AsyncInvoke(() => WindowTitle = viewModel.WindowTitle);
                    break;
                case nameof(DetailViewModel.Notification):
                    if (!string.IsNullOrEmpty(viewModel.Notification))
                    {
                        // The text is copied before posting so the message shown is the current
                        // one; empty notifications are ignored and the rest appear in the warning
                        // colour.
                        var message = viewModel.Notification;
                        Application.Instance.AsyncInvoke(() => _ = notificationBox.ShowMessage(message, PrilatixColors.NotificationBoxWarning, Colors.White, 5000, true));
                    }
                    break;
            }
        }

        private void WebLink_MouseUp(object sender, MouseEventArgs e)
        {
            if (Object != null)
            {
                // Only with a record loaded; WebRef and the current window title go to the
                // navigation service.
                navigationService.OpenWebPage(WebRef, WindowTitle);
            }
        }

        #endregion Private
    }
}
