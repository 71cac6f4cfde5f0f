/*
 * Shows the discussions of one request as a detail tab and lets the user start a customer
 * discussion or an internal note, mark unanswered messages as read and include discussions of
 * related requests. Property setters raise change notifications, and OnPropertyChanged turns them
 * into work: a new Request or Ci resets the editor and starts a delayed reload, NewMessage swaps
 * the buttons for the SendDiscussionView editor, and DiscType updates the window icon and
 * minimized menu. Reloads fetch discussions on a background task and apply them on the UI thread,
 * and cancellation tokens drop stale loads when the request changes quickly. Event handlers are
 * attached in OnLoad and detached in OnUnLoad, where the open draft is also saved.
 */
using Prilatix;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Threading;
using RenlaVio.v2.ViewModels.Detail;
using Eto.Drawing;
using Eto.Forms;
using RenlaVio.v2.Views.Detail;
using RenlaVio.v2.Services;
using System.Collections.Generic;
using ValroRo;
using Newtonsoft.Json;
using System.Linq;
using Prilatix.Utils;
using RenlaVio.v2.Views;
using RenlaVio.Controls;
using RenlaVio.v2.Views.Minimized;
using static Prilatix.Enums;
using Application = Eto.Forms.Application;
using Orientation = Eto.Forms.Orientation;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Controls.Detail
{
    /// <summary>
    /// Besides being a tab section, it implements the scroll contract by forwarding to the
    /// discussion browser's platform handler, and it shows a count of non-info discussions in its
    /// tab title.
    /// </summary>
    public class DiscussionSection : DetailSection, ISectionTab, IDetailScrollable
    {
        private const int ButtonHeight = 30;
        /// <summary>
        /// Height of the HTML editor inside the send view.
        /// </summary>
        private const int SendCollapsedHeight = 200;
        /// <summary>
        /// Minimum height of the send view, and also its fixed height in the collapsed layout,
        /// where the browser takes the rest of the space.
        /// </summary>
        private const int SendExpandedHeight = 450;
        private int _discussionId;
        /// <summary>
        /// Type of the message being composed; null when the editor is closed or no type is chosen.
        /// </summary>
        private DiscussionType? _messageType;
        /// <summary>
        /// True while the send view is open for a new message; see the NewMessage case in
        /// OnPropertyChanged.
        /// </summary>
        private bool _newMessage;
        private Request _request;
        private CmdbCi _ci;
        
        private DiscussionBrowser discussionBrowser;
        private StackLayoutItem discussionBrowserStackLayoutItem;
        private DynamicLayout dynamicLayout;
        private RoundedImageButton markAsReadButton;
        private ImageCheckBox modalCheckBox;
        private CheckBox showRelatedDiscussion;
        private RoundedImageButton sendDiscussionButton;
        private SendDiscussionView sendDiscussionView;
        private StackLayoutItem sendDiscussionViewStackLayoutItem;
        private RoundedImageButton sendNoteButton;
        private bool showLinks;
        private Services.INavigationService navigationService;
        private Splitter splitter;
        private IRequestService requestService;
        /// <summary>
        /// Runs reloads one at a time; ReloadDiscsussions cancels its current task before starting
        /// the next.
        /// </summary>
        private TaskRunner<bool> refreshRunner;
        
        /// <summary>
        /// Raised from OnPropertyChanged when the Visible property below actually changes.
        /// </summary>
        public event EventHandler VisibleChanged;
        
        private StackLayout stackLayout;
        /// <summary>
        /// Source created by the latest HandleCancelationToken call; the next call cancels it.
        /// </summary>
        protected CancellationTokenSource prevCancellationTokenSource;

        public CheckBox ShowRelatedDiscussion
        {
            get { return showRelatedDiscussion; }
        }
        public SendDiscussionView SendDiscussionView
        {
            get { return sendDiscussionView; }
        }
        
        /// <summary>
        ///     Sorted descending by insert date, first item is the latest discussion.
        /// </summary>
        public List<Discussion> Discussions
        {
            get { return discussionBrowser.Discussions; }
        }

        /// <summary>
        ///     Expand the Discussion by default.
        /// </summary>
        public int HighlightedDiscussionId
        {
            get { return _discussionId; }
            // Raises a notification on every assignment, even of the same id; the browser's
            // HighlightedDiscussionId is bound to this property in InitLayout.
            set
            {
                _discussionId = value;
                OnPropertyChanged();
            }
        }

        public Request Request
        {
            get { return _request; }
            // Notifies only on a real change, which starts HandleObjectChange through
            // OnPropertyChanged.
            set
            {
                if (value != _request)
                {
                    _request = value;
                    OnPropertyChanged();
                }
            }
        }

        public CmdbCi Ci
        {
            get { return _ci; }
            // A change here makes OnPropertyChanged derive Request from the first request relation
            // of the CI.
            set
            {
                if (value != _ci)
                {
                    _ci = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool _supportSecondaryTab = true;

        public bool SupportSecondaryTab
        {
            get => _supportSecondaryTab;
            set { _supportSecondaryTab = value; }
        }

        /// <summary>
        /// Hides the base Visible so that changes raise a notification, which OnPropertyChanged
        /// turns into VisibleChanged.
        /// </summary>
        public bool Visible
        {
            get
            {
                return base.Visible;
            }
            set
            {
                if (base.Visible != value)
                {
                    base.Visible = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Bound to SendDiscussionView.DiscType in InitLayout; changes update the form icon and
        /// minimized menu.
        /// </summary>
        private DiscussionType? DiscType
        {
            get { return _messageType; }
            set
            {
                if (value != _messageType)
                {
                    _messageType = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool NewMessage
        {
            get { return _newMessage; }
            set
            {
                if (value != _newMessage)
                {
                    _newMessage = value;
                    OnPropertyChanged();
                }
            }
        }

        public string Title { get; set; } = Language.Translate("req_discussion_section");

        /// <summary>
        /// Builds the controls at once; handlers are attached later in OnLoad. showLinks is passed
        /// on to the discussion browser.
        /// </summary>
        public DiscussionSection(bool showLinks)
        {
            this.showLinks = showLinks;
            Style = "TabSection";
            navigationService = new Services.NavigationService();
            requestService = new RequestService();
            refreshRunner = new TaskRunner<bool>();
            InitLayout();
        }

        /// <summary>
        /// Reloads the request's discussions on a background task after a local save, highlights
        /// the first entry, which per the Discussions ordering is the newest, and closes the
        /// editor. Unlike ReloadDiscsussions, it loads only the request's own discussions and
        /// leaves Count and the title unchanged.
        /// </summary>
        public async void DiscussionSavedLocal()
        {
            List<Discussion> discussions = null;
            await Task.Run(() =>
            {
                discussions = DiscussionManager.Get(Request);
            });
            HighlightedDiscussionId = discussions.FirstOrDefault().id;
            discussionBrowser.Discussions = discussions;
            discussions = null;
            NewMessage = false;
            
        }

        /// <summary>
        /// Forwards to the browser's platform handler only when that handler implements
        /// IDetailScrollable; otherwise nothing happens.
        /// </summary>
        public void ScrollToBottom()
        {
            (discussionBrowser?.Handler as IDetailScrollable)?.ScrollToBottom();
        }

        public void ScrollToTop()
        {
            (discussionBrowser?.Handler as IDetailScrollable)?.ScrollToTop();
        }

        /// <summary>
        /// Forwarded only while this section is the selected page of its parent DetailTabControl,
        /// so a tab in the background does not change the icons.
        /// </summary>
        public void SetScrollableIcons(bool visible)
        {
            if (Parent is DetailTabControl detailTabControl && detailTabControl.SelectedPage == this)
            {
                detailTabControl.SetScrollableIcons(visible);
            }
        }

        /// <summary>
        /// False when the browser is missing or disposed, or when its handler does not implement
        /// IDetailScrollable.
        /// </summary>
        public bool ScrollbarVisible
        {
            get
            {
                return discussionBrowser != null && !discussionBrowser.IsDisposed &&
                       ((discussionBrowser.Handler as IDetailScrollable)?.ScrollbarVisible ?? false);
            }
        }
        
        /// <summary>
        /// Number of loaded discussions whose type is not "info". It is set at the end of a reload
        /// and shown by SetTitle.
        /// </summary>
        public int Count { get; private set; }

        /// <summary>
        /// Disposes the child controls this section created before the base disposal runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            discussionBrowser.Dispose();
            sendDiscussionButton.Dispose();
            sendNoteButton.Dispose();
            markAsReadButton.Dispose();
            sendDiscussionView.Dispose();
            dynamicLayout.Dispose();
            base.Dispose(disposing);
        }
        /// <summary>
        /// The modal toggle is hidden when the data context is a discussion view model that is not
        /// in the listing panel.
        /// </summary>
        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            if (DataContext is DiscussionDetailViewModel dvm)
            {
                if (!dvm.IsListingPanel)
                {
                    modalCheckBox.Visible = false;
                }
            }
        }

        /// <summary>
        /// Shows the content only while the section is enabled; the check avoids touching the
        /// layout after it has been disposed.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            if (!dynamicLayout.IsDisposed)
            {
                dynamicLayout.Visible = Enabled;
            }
        }
        
        /// <summary>
        /// Every handler is attached here and OnUnLoad detaches the same set. The two lists must be
        /// kept in step, or handlers would be added again on each repeated load.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            sendDiscussionView.HtmlEditor.ExpandClicked += HtmlEditor_ExpandClicked;
            sendDiscussionButton.Clicked += SendDiscussionButton_Clicked;
            sendNoteButton.Clicked += SendNoteButton_Clicked;
            markAsReadButton.Clicked += MarkAsReadButton_Clicked;
            sendDiscussionView.CancelClicked += SendDiscussionView_CancelClicked;
            sendDiscussionView.DiscussionSaved += SendDiscussionView_DiscussionSaved;
            modalCheckBox.CheckedChanged += ModalCheckBox_CheckedChanged;
            sendDiscussionView.DeleteClicked += SendDiscussionView_DeleteClicked;
            showRelatedDiscussion.CheckedChanged += ShowRelatedDiscussion_CheckedChanged;
            NotificationManager.SyncCompleted += SyncCompleted;

            // The main window may not exist yet; the HideWebViews hook is then skipped.
            if (PrilatixApplication.PrilatixInstance.Main != null)
            {
                PrilatixApplication.PrilatixInstance.Main.HideWebViews += HideWebView;
            }
        }

        private void ShowRelatedDiscussion_CheckedChanged(object sender, EventArgs e)
        {
            ReloadDiscsussions();
        }

        private void SendDiscussionView_DeleteClicked(object sender, EventArgs e)
        {
            Delete();
        }

        /// <summary>
        /// Turns property notifications into UI work. Names come from CallerMemberName, so they
        /// match the property names used in the cases.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            switch (propertyName)
            {
                // Opening the editor hides the three action buttons and the detail view's bottom
                // panel and trims the bottom padding from 35 to 5. Closing it restores both,
                // returns to the collapsed layout and recomputes which buttons apply to the
                // request.
                case "NewMessage":
                    Application.Instance.Invoke<Task>(async () =>
                    {
                        sendDiscussionView.Visible = NewMessage;
                        await Task.Delay(10);
                    });

                    modalCheckBox.Visible = !NewMessage;

                    if (NewMessage)
                    {
                        sendDiscussionButton.Visible = false;
                        sendNoteButton.Visible = false;
                        markAsReadButton.Visible = false;
                        Padding = new Padding(5, 5, 0, 5);
                        FindParent<DetailView>().BottomPanelVisible = false;
                    }
                    else
                    {
                        FindParent<DetailView>().BottomPanelVisible = true;
                        Padding = new Padding(5, 5, 0, 35);
                        SetCollapsedLayout();
                        SetButtonsVisibility();
                    }

                    // The stack items are rebuilt after the layout changes. The minimized menu and
                    // form icon then follow the new NewMessage state with the current DiscType.
                    RecreateStackLayout();
                    ShowMinimizedMenu();
                    SetFormIcon();

                    break;
                case "Request":
                    // Not awaited: a new request resets the editor and reloads after a short
                    // delay; see HandleObjectChange.
                    _ = HandleObjectChange(default);
                    break;
                case "Ci":
                    // Only the first request relation of the CI is used. With no CI, no relations
                    // or an empty list, the request is cleared. Assigning Request starts its own
                    // case only when the value differs.
                    if (Ci == null)
                    {
                        Request = null;
                    }
                    else if (Ci.RequestRelations == null)
                    {
                        Request = null;
                    }
                    else
                    {
                        var reqRelation = Ci.RequestRelations.FirstOrDefault();
                        if (reqRelation!=null)
                        {
                            Request = PrilatixRepository.GetItem<Request>(reqRelation.request_id);
                        }
                        else
                        {
                            Request = null;
                        }
                    }

                    // The section is shown only when a request was found.
                    Application.Instance.Invoke(() =>
                    {
                        Visible = Request != null;
                    });                    
                    break;
                case "Visible":
                    VisibleChanged?.Invoke(this, EventArgs.Empty);
                    break;
                // A type change alone updates the icon and menu; the editor's visibility depends
                // only on NewMessage.
                case "DiscType":
                    SetFormIcon();
                    ShowMinimizedMenu();
                    break;
            }
        }

        /// <summary>
        /// Debounces request changes. It waits 250 ms and gives up if a newer call arrives in the
        /// meantime, then loads request-to-request relations if needed, and finally resets the
        /// editor state and reloads on the UI thread. Every exception is swallowed by the catch,
        /// including the cancellation used for the early exit.
        /// </summary>
        private async Task HandleObjectChange(CancellationToken cancelToken)
        {
            try
            {
                // The related toggle is cleared before the delay and set again afterwards from the
                // loaded relations.
                Application.Instance.Invoke(() =>
                {
                    showRelatedDiscussion.Checked = false;
                });
                // Example: the request changes twice within 250 ms. The second call cancels the
                // first call's source, so when the first call wakes from its delay the check below
                // throws, and only the second call reloads.
                var linkedTokenSource = HandleCancelationToken(cancelToken);
                await Task.Delay(250);
                linkedTokenSource.Token.ThrowIfCancellationRequested();
                // Relations are loaded before the UI step because the related toggle below is set
                // from their count.
                if (Request.ReqToReqRelations == null)
                {
                    Request.MassLoadReqToReqRelations(new List<Request> { Request });
                }
                Application.Instance.Invoke(() =>
                {
                    DiscType = null;
                    NewMessage = false;
                    SetButtonsVisibility();
                    // The toggle is checked only when there is at least one relation; a null list
                    // leaves it unchecked because a null compared with 0 is false.
                    showRelatedDiscussion.Checked = Request.ReqToReqRelations?.Count > 0;
                    ReloadDiscsussions();
                });
            }
            catch
            {

            }
           
        }
        /// <summary>
        ///     Method for avoiding conflicts between the threads when the page is fast switching
        /// </summary>
        /// <param name="cancelToken"></param>
        protected CancellationTokenSource HandleCancelationToken(CancellationToken cancelToken)
        {
            // The previous source is read and replaced before it is cancelled, so a running call
            // sees its own token cancelled while the new call holds a fresh one.
            var tempTokenSource = prevCancellationTokenSource;
            var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
            prevCancellationTokenSource = cancellationTokenSource;

            tempTokenSource?.Cancel();
            // This throws right away only when the passed token is already cancelled, since
            // otherwise the linked source starts uncancelled.
            cancellationTokenSource.Token.ThrowIfCancellationRequested();

            return cancellationTokenSource;
        }

        /// <summary>
        /// Example: with Count 3, a selected tab shows the title followed by " (3)". An unselected
        /// tab that trims headers shows only "(3)" and moves the title into the tooltip.
        /// </summary>
        protected override void SetTitle()
        {
            Application.Instance.Invoke(() =>
            {
                if(IsSelected || !TrimTabHeader)
                {
                    Text = $"{Title} ({Count.ToString()})";
                    ToolTip = null;
                }
                else
                {
                    Text = $"({Count.ToString()})";
                    ToolTip = Title;
                    
                }
                
            });
        }

        private void SetFormIcon()
        {
            // Only a separate DetailTabForm that shows a DiscussionDetailView gets an icon: blue
            // while composing a note, green while composing a discussion, orange otherwise.
            if (ParentWindow is DetailTabForm detailTabForm && detailTabForm.DetailView is DiscussionDetailView)
            {
                Bitmap bitmap = null;

                if (DiscType.HasValue && NewMessage)
                    bitmap = DiscType == DiscussionType.Note ? (Bitmap)ResourcesManager.GetImage("prilatix_notification_blue") : (Bitmap)ResourcesManager.GetImage("prilatix_notification_green");
                else
                    bitmap = (Bitmap)ResourcesManager.GetImage("prilatix_notification_orange");

                detailTabForm.Icon = new Icon(1f, bitmap);
                // Style is cleared first so that the next assignment counts as a change even when
                // the style was already "refreshIcon".
                detailTabForm.Style = "";
                detailTabForm.Style = "refreshIcon";
            }
        }

        private void ShowMinimizedMenu()
        {
            // The discussion menu needs both an open editor and a chosen type; any other state
            // shows the default menu.
            if (!DiscType.HasValue || !NewMessage)
                (FindParent<DetailView>().MinimizedPanel as ISendDiscussionMinimizedPanel).ShowDefaultMenu();
            else
                (FindParent<DetailView>().MinimizedPanel as ISendDiscussionMinimizedPanel).ShowDiscussionMenu(DiscType.Value);
        }
        /// <summary>
        /// Detaches what OnLoad attached, then saves the open editor content as a draft.
        /// </summary>
        protected override void OnUnLoad(EventArgs e)
        {
            sendDiscussionView.HtmlEditor.ExpandClicked -= HtmlEditor_ExpandClicked;
            sendDiscussionButton.Clicked -= SendDiscussionButton_Clicked;
            sendNoteButton.Clicked -= SendNoteButton_Clicked;
            markAsReadButton.Clicked -= MarkAsReadButton_Clicked;
            sendDiscussionView.CancelClicked -= SendDiscussionView_CancelClicked;
            modalCheckBox.CheckedChanged -= ModalCheckBox_CheckedChanged;
            sendDiscussionView.DiscussionSaved -= SendDiscussionView_DiscussionSaved;
            sendDiscussionView.DeleteClicked -= SendDiscussionView_DeleteClicked;
            showRelatedDiscussion.CheckedChanged -= ShowRelatedDiscussion_CheckedChanged;
            NotificationManager.SyncCompleted -= SyncCompleted;

            if (PrilatixApplication.PrilatixInstance.Main != null)
            {
                PrilatixApplication.PrilatixInstance.Main.HideWebViews -= HideWebView;
            }

            sendDiscussionView?.SaveDraft();
            
            base.OnUnLoad(e);
        }

        private void HideWebView(object sender, bool e)
        {
            // && binds tighter than ||, so this applies to a listing-panel view model or to any
            // section inside a MainDetailPage. The layout is hidden while web views are hidden and
            // shown again when e is false.
            if (DataContext is DetailViewModel dvm && dvm.IsListingPanel || FindParent<MainDetailPage>() != null)
            {
                dynamicLayout.Visible = !e;
            }
        }

        /// <summary>
        /// Toggles between the two editor layouts, judging the current one by whether the browser
        /// item expands.
        /// </summary>
        private void HtmlEditor_ExpandClicked(object sender, EventArgs e)
        {
            stackLayout.Items.Clear();

            if (discussionBrowserStackLayoutItem.Expand)
                SetExpandedLayout();
            else
                SetCollapsedLayout();

            RecreateStackLayout();
        }

        private void SetExpandedLayout()
        {
            // -1 gives the send view its automatic height, so its stack item can expand.
            sendDiscussionView.Height = -1;
            sendDiscussionViewStackLayoutItem.Expand = true;
            discussionBrowserStackLayoutItem.Expand = false;

            // In a separate discussion tab form, the editor and browser sit side by side with the
            // browser fixed at 500 wide. Elsewhere the browser is hidden so the editor fills the
            // section.
            if (ParentWindow is DetailTabForm<Discussion>)
            {
                stackLayout.Orientation = Orientation.Horizontal;
                stackLayout.VerticalContentAlignment = VerticalAlignment.Stretch;
                discussionBrowser.Width = 500;
            }
            else
                discussionBrowser.Visible = false;
        }

        private void SetCollapsedLayout()
        {
            sendDiscussionViewStackLayoutItem.Expand = false;
            // The send view returns to its fixed 450 height while the browser takes the rest.
            sendDiscussionView.Height = SendExpandedHeight;
            discussionBrowserStackLayoutItem.Expand = true;

            if (ParentWindow is DetailTabForm<Discussion>)
            {
                discussionBrowser.Width = -1;
                stackLayout.Orientation = Orientation.Vertical;
                stackLayout.VerticalContentAlignment = VerticalAlignment.Top;
            }
            // The browser is made visible in every case, which undoes the hiding done by
            // SetExpandedLayout.
            discussionBrowser.Visible = true;
        }

        /// <summary>
        /// Builds the content from top to bottom: the discussion and note buttons, the mark-as-read
        /// button, the related toggle, and a stack with the send view above the browser that takes
        /// the remaining space.
        /// </summary>
        private void InitLayout()
        {
            Padding = new Padding(5, 5, 0, 35);

            dynamicLayout = new DynamicLayout();

            discussionBrowser = new DiscussionBrowser {
                ShowLinks = showLinks
            };

            // Keeps the browser's highlighted id in step with this section's property.
            discussionBrowser.Bind(c => c.HighlightedDiscussionId, this, m => m.HighlightedDiscussionId);
            sendDiscussionView = new SendDiscussionView()
            {
                Visible = NewMessage,
                MinimumSize = new Size(0, SendExpandedHeight)
            };

            sendDiscussionView.HtmlEditor.Height = SendCollapsedHeight;

            sendDiscussionButton = new RoundedImageButton(4, false) {
                Text = Language.Translate("prilatix_discussion_add"),
                Height = ButtonHeight,
                Image = ResourcesManager.GetImage("ico-disc-add-customer"),
                TextColor = PrilatixColors.DiscussionPreviewHeaderForeground,
                Cursor = Cursors.Pointer
            };

            sendNoteButton = new RoundedImageButton(4, false) {
                Text = Language.Translate("prilatix_discussion_note_add"),
                Height = ButtonHeight,
                Image = ResourcesManager.GetImage("ico-disc-add-solver"),
                TextColor = PrilatixColors.DiscussionPreviewHeaderForeground,
                Cursor = Cursors.Pointer
            };

            // Mark as read button. Only set unanswered = 0 without setting any flags.
            markAsReadButton = new RoundedImageButton(4, false)
            {
                Text = Language.Translate("prilatix_req_confirm_unanswered"),
                Height = ButtonHeight,
                Image = Bitmap.FromResource("RenlaVio.Resources.controls.request.png"),
                TextColor = PrilatixColors.DiscussionPreviewHeaderForeground,
                Cursor = Cursors.Pointer
            };

            modalCheckBox = new ImageCheckBox(ResourcesManager.GetImage("ico-open-modal-on"), ResourcesManager.GetImage("ico-open-modal-off"))
            {
                ToolTip = Language.Translate("open_modal"),
                Cursor = Cursors.Pointer
            };

            // The modal toggle starts from the stored preference; ModalCheckBox_CheckedChanged
            // writes changes back.
            modalCheckBox.Checked = KeyValueDb.DiscussionModal();

            showRelatedDiscussion = new CheckBox() { Text = Language.Translate("related_discussion"), Checked = false };

            dynamicLayout.BeginVertical(padding: null, spacing: new Size(10, 0));
            dynamicLayout.BeginHorizontal();
            dynamicLayout.Add(sendDiscussionButton, xscale: false, yscale: false);
            dynamicLayout.Add(sendNoteButton, xscale: false, yscale: false);
            dynamicLayout.AddSpace();
            dynamicLayout.EndHorizontal();
            dynamicLayout.EndVertical();

            dynamicLayout.BeginVertical(padding: new Padding(0, 5));
            dynamicLayout.BeginHorizontal();
            dynamicLayout.Add(markAsReadButton, yscale: false, xscale: false);
            dynamicLayout.AddSpace();
            dynamicLayout.EndHorizontal();
            dynamicLayout.EndVertical();

            dynamicLayout.BeginVertical();
            dynamicLayout.Add(showRelatedDiscussion, xscale: true, yscale: false);
            dynamicLayout.EndVertical();
            splitter = new Splitter
            {
                Orientation = Orientation.Horizontal,
                Panel1 = sendDiscussionView,
                FixedPanel = SplitterFixedPanel.Panel1,
                Visible = NewMessage,
                SplitterWidth = 0,
                Style = "disabled"
            };

            // Both items are kept as fields so RecreateStackLayout and the layout methods can
            // re-add them and change Expand without creating new items.
            sendDiscussionViewStackLayoutItem = new StackLayoutItem { Control = sendDiscussionView, Expand = false };
            discussionBrowserStackLayoutItem = new StackLayoutItem { Control = discussionBrowser, Expand = true };

            stackLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Top,
                Items = { sendDiscussionViewStackLayoutItem, discussionBrowserStackLayoutItem }
            };


            dynamicLayout.BeginVertical(new Padding(0, 5, 0, 0), xscale: true, yscale: true);
            dynamicLayout.Add(stackLayout, xscale: true, yscale: true);
            dynamicLayout.EndVertical();

            Content = dynamicLayout;

            // bindings
            sendDiscussionView.Bind(c => c.DiscType, this, m => m.DiscType);
            // Request is bound too, so the send view follows the request whose discussions are
            // shown.
            sendDiscussionView.Bind(c => c.Request, this, m => m.Request);

        }

        /// <summary>
        /// The button stays disabled while the read state is saved, which blocks repeated clicks.
        /// Visibility is then recomputed from the request's unanswered count.
        /// </summary>
        private async void MarkAsReadButton_Clicked(object sender, EventArgs e)
        {
            // Disbale button
            markAsReadButton.Enabled = false;

            // set unanwsered to zero and save.
            await DiscussionManager.MarkDiscussionAsRead(Request);

            // enable button
            markAsReadButton.Enabled = true;

            // set visibility
            SetButtonsVisibility();
        }

        /// <summary>
        /// Persists the modal preference; a failed write is ignored and only the checkbox state
        /// changes.
        /// </summary>
        private void ModalCheckBox_CheckedChanged(object sender, bool e)
        {
            try
            {
                KeyValueDb.DiscussionModal(e);
            }
            catch { }
        }

        /// <summary>
        /// Always adds the editor item before the browser item, so the editor stays above the
        /// browser, or to its left when the layout is horizontal.
        /// </summary>
        private void RecreateStackLayout()
        {
            stackLayout.Items.Clear();
            stackLayout.Items.Add(sendDiscussionViewStackLayoutItem);
            stackLayout.Items.Add(discussionBrowserStackLayoutItem);
        }

        /// <summary>
        /// async void, so callers do not wait. Cancelling first lets a newer reload replace an
        /// older one that is still running.
        /// </summary>
        private async void ReloadDiscsussions()
        {
            refreshRunner.CancelTask();
            await refreshRunner.RunSingleTask(ReloadDiscsussionsInternal(refreshRunner.CancellationToken));
        }

        /// <summary>
        /// Clears the browser and reads the related toggle on the UI thread, collects discussions
        /// on a background task, then applies them on the UI thread. Returns false whenever the
        /// token is cancelled or the request changed mid-load, and true once the browser and Count
        /// are updated.
        /// </summary>
        private async Task<bool> ReloadDiscsussionsInternal(CancellationToken token)
        {
            var checkedRelated = false;
            List<Discussion> discussions = null;
            await Application.Instance.InvokeAsync(() =>
            {
                discussionBrowser.Discussions = new List<Discussion>();
                checkedRelated = showRelatedDiscussion.Checked.HasValue ? showRelatedDiscussion.Checked.Value : false;
                
            });
            if (token.IsCancellationRequested)
            {
                return false;
            }
            List<Discussion> discussionsTemp = null;
            if (await Task.Run(() =>
            {
                // discussionsTemp keeps the request's own list for the staleness check below; a
                // null result becomes an empty list.
                discussions = discussionsTemp = DiscussionManager.Get(Request);
                if (discussions == null)
                {
                    discussions = new List<Discussion>();
                }
                if (token.IsCancellationRequested)
                {
                    return false;
                }

                // Relations are loaded if they are still missing, since related discussions come
                // from them.
                if (Request != null && Request.ReqToReqRelations == null)
                {
                    Request.MassLoadReqToReqRelations(new List<Request> { Request });
                }
                if (token.IsCancellationRequested)
                {
                    return false;
                }
                // Related discussions are added only if the toggle was checked when the reload
                // began. Each relation whose id holds a value adds the discussions loaded for that
                // id.
                if (Request != null && Request.ReqToReqRelations != null && checkedRelated)
                {
                    foreach (var relation in Request.ReqToReqRelations)
                    {
                        if (relation.id is int nr)
                        {
                            discussions.AddRange(DiscussionManager.Get(nr));
                        }
                        if (token.IsCancellationRequested)
                        {
                            return false;
                        }
                    }
                }
                // The merged list is sorted newest first by insert date, which matches the order
                // the Discussions property documents.
                discussions = discussions.OrderByDescending(arg => arg.insert_date).ToList();
                return true;
            }) && !token.IsCancellationRequested)
            {

                return await Application.Instance.InvokeAsync(() =>
                {
                    // AddRange appends, so discussionsTemp[0] still comes from the request that
                    // was loaded. If its id_req no longer matches Request.id, the request changed
                    // during the load: a fresh reload starts and this one returns false. Example:
                    // loading request 7 while the user switches to request 8 gives id_req 7
                    // against id 8.
                    if (discussionsTemp != null && discussionsTemp.Count > 0 && Request.id != discussionsTemp[0].id_req)
                    {
                        ReloadDiscsussions();
                        return false;
                    }
                    if (discussions==null)
                    {
                        discussions = new List<Discussion>();
                    }
                    string serializedbrowser = "";
                    string serialized = "";
                    try
                    {
                        serialized = JsonConvert.SerializeObject(discussions);
                        serializedbrowser = JsonConvert.SerializeObject(discussionBrowser.Discussions);
                    }
                    catch
                    { }
                    // Both lists are compared as JSON, so the browser is replaced only when the
                    // content differs. This avoids a redraw and keeps the highlight when a sync
                    // brings nothing new. If serialization throws, both strings stay empty and
                    // the browser is not updated.
                    if (serializedbrowser != serialized)
                    {
                        discussionBrowser.Discussions = discussions;
                    }
                    // The count is set even when the lists match, as the browser was cleared
                    // above and an empty result matches it. The tab count leaves out entries of
                    // type "info", so it can be lower than the number of shown items.
                    Count = discussions?.Count(arg => arg.type != "info")?? 0;
                    SetTitle();
                    discussions = null;
                    return true;
                });
                
            }
            else
            {
                return false;
            };

        }

        /// <summary>
        /// NewMessage is set before DiscType, so the icon and menu first update with the old type
        /// and are updated again when the type changes.
        /// </summary>
        private void SendDiscussionButton_Clicked(object sender, EventArgs e)
        {
            NewMessage = true;
            DiscType = DiscussionType.Discussion;
        }

        private void SendDiscussionView_CancelClicked(object sender, EventArgs e)
        {
            Cancel();
        }

        /// <summary>
        /// After a save, the draft is deleted and the editor closed, the same path the delete
        /// button takes.
        /// </summary>
        private void SendDiscussionView_DiscussionSaved(object sender, EventArgs e)
        {
            Delete();
        }

        private void SendNoteButton_Clicked(object sender, EventArgs e)
        {
            NewMessage = true;
            DiscType = DiscussionType.Note;
        }

        /// <summary>
        /// Each button needs a request whose mobile sync status is not New, plus a create or edit
        /// right. The customer discussion button also needs both customer-hiding flags at 0, and
        /// mark-as-read needs at least one unanswered message.
        /// </summary>
        private void SetButtonsVisibility()
        {
            sendDiscussionButton.Visible = Request != null &&
                                           Request.hidden_for_customer == 0 &&
                                           Request.not_for_customer == 0 &&
                                           Acl.Access(Acl.Modules.request_discussion_customer, Acl.Action.Create, false) &&
                                           Request.mobile_sync != ObjectStatus.New;
            sendNoteButton.Visible = Request != null &&
                                     Acl.Access(Acl.Modules.request_discussion_internal, Acl.Action.Create, false)
                                     && Request.mobile_sync != ObjectStatus.New;

            // show button only if requester has an unanswered discussion that he wants to clear..
            markAsReadButton.Visible = Request != null &&
                                     Request.chat_unanswered_count > 0 &&
                                     Acl.Access(Acl.Modules.request_record, Acl.Action.Edit, false) &&
                                     Request.mobile_sync != ObjectStatus.New;
        }

        /// <summary>
        /// Reacts to syncs that have no name or whose name contains "disc"; the count comparison
        /// runs on a background task.
        /// </summary>
        private async void SyncCompleted(object sender, string arg)
        {
            if (string.IsNullOrEmpty(arg) || arg.Contains("disc"))
            {
                await Task.Run(() =>
                {
                    int? dbCount = DiscussionManager.Get(Request)?.Count;
                    int? discCount = discussionBrowser?.Discussions?.Count;
                    // Only a different count reloads, e.g. 5 stored against 4 shown. With equal
                    // counts, including both null, the browser is left as it is.
                    if (dbCount != discCount)
                    {
                        ReloadDiscsussions();
                    }
                });
            }
        }

        /// <summary>
        /// Sends the open message the same way as the send view's own button.
        /// </summary>
        public void Send()
        {
            sendDiscussionView.SendBtn_Clicked(this, EventArgs.Empty);
        }

        /// <summary>
        /// Closes the editor but keeps sendDiscussionView.Discussion, so the draft survives, unlike
        /// with Delete.
        /// </summary>
        public void Cancel()
        {
            NewMessage = false;
            DiscType = null;
        }

        public void Delete()
        {
            // The draft is removed from storage and detached from the send view before the editor
            // closes.
            if (sendDiscussionView.Discussion != null)
            {
                DiscussionDraft.Delete(sendDiscussionView.Discussion);
                sendDiscussionView.Discussion = null;
            }
            NewMessage = false;
            DiscType = null;
        }

        /// <summary>
        /// Opens the editor for a given request and type. A different request is stored in the
        /// field and announced only through the base notification, so the Request case above does
        /// not start a second HandleObjectChange. Awaiting HandleObjectChange lets its reset of
        /// DiscType and NewMessage finish before the editor opens below.
        /// </summary>
        public async void Add(Request request, DiscussionType discussionType)
        {
            if (_request!=request)
            {
                _request = request;
                base.OnPropertyChanged(nameof(Request));
                await HandleObjectChange(default);
            }
            DiscType = discussionType;
            NewMessage = true;
        }
    }
}
