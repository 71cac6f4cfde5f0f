/*
 * Shows one discussion entry as a three-part row: a header with an accent strip, an avatar, the
 * author's name and email, and the date and time; a body with shortened post text; and a footer of
 * action buttons. The constructor builds every control once. InitAsync then fills them from a
 * Request and a Discussion, or shows a placeholder when the discussion is null. Click handlers are
 * attached on load and removed on unload. The "show more" button fetches all discussions of the
 * request and shows them in a nested popup form placed next to the row's parent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using RenlaVio.Controls;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Services;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.Preview
{
    public class DisucssionPreviewRow : DynamicLayout
    {
        public const int AccentPanelWidth = 3;
        public const int AvatarPadding = 4;
        public const int FooterHeight = 30;
        public const int FooterLeftPadding = 8;
        public const int FooterSpacing = 3;
        public const int HeaderHeight = 65;
        /// <summary>
        /// Preview text longer than this is cut to 197 characters plus "...", so the body label
        /// never shows more than 200 characters.
        /// </summary>
        public const int VisiblePostTextChars = 200;

        public Discussion Discussion { get; private set; }

        /// <summary>
        /// This value is copied into headerLayout when InitView runs in the constructor, so
        /// assigning the field later does not change a header that is already built.
        /// </summary>
        public Padding HeaderPadding = new Padding(5, 5, 10, 5);

        /// <summary>
        /// Read by ShowMoreClicked to decide which side of the parent the popup opens on.
        /// </summary>
        public ShowPopupLocation PopupLocation { get; set; } = ShowPopupLocation.Left;

        public Request Request { get; private set; }

        private Panel avatarImagePanel;

        private ImageView avatarImageView;

        private Panel contentAccentPanel;
        private Label dateLabel;

        /// <summary>
        /// Created on the first "show more" click and reused for every later click.
        /// </summary>
        private DisscussionPreviewForm disscussionPreviewForm;
        private Panel headerAccentPanel;
        private TableLayout headerLayout;
        private RoundedImageButton markAsReadButton;
        private v2.Services.INavigationService navigationService;
        private LinkButton openRequest;

        private Label postTextLabel;

        private RoundedImageButton sendDiscussionButton;
        private RoundedImageButton sendNoteButton;
        private LinkButton showMoreButton;
        private Label timeLabel;

        private Label userEmailLabel;

        private Label userNameLabel;

        /// <summary>
        /// Builds and lays out empty controls; nothing is shown until InitAsync supplies data.
        /// </summary>
        public DisucssionPreviewRow()
        {
            navigationService = new v2.Services.NavigationService();
            InitView();
        }

        /// <summary>
        /// Can run more than once on the same row (MarkAsReadButton_Clicked calls it again), so
        /// each branch sets every label it uses. Cancellation is checked at two points and throws
        /// OperationCanceledException, which can leave the row half filled.
        /// </summary>
        public async Task InitAsync(Request request, Discussion discussion, CancellationToken cancellationToken)
        {
            Request = request;
            Discussion = discussion;

            // Placeholder state: the labels are cleared, the header is collapsed to height 0 and
            // the content accent is hidden. The footer buttons keep whatever visibility an earlier
            // call gave them.
            if (Discussion == null)
            {
                // dummy init
                userNameLabel.Text = "";
                userNameLabel.ToolTip = "";
                userEmailLabel.Text = "";
                userEmailLabel.ToolTip = "";
                dateLabel.Text = "";
                timeLabel.Text = "";
                postTextLabel.Text = Language.Translate("prilatix_req_no_discussion");
                postTextLabel.ToolTip = "";
                avatarImagePanel.Height = 0;
                headerLayout.Height = 0;
                contentAccentPanel.BackgroundColor = Colors.Transparent;
            }
            else
            {
                // Heights are restored here because an earlier call with a null discussion may
                // have collapsed them to 0.
                avatarImagePanel.Height = HeaderHeight;
                headerLayout.Height = HeaderHeight;

                // May be null; the result is used both for the name fallback and for the avatar
                // URL in SetImage.
                User user = PrilatixRepository.GetItem<User>(discussion.insertedby);

                // The customer reply button needs a request that customers can see (both flags 0),
                // create rights on customer discussions, and a request that is not still New in
                // mobile sync.
                sendDiscussionButton.Visible = Request != null &&
                                               Request.hidden_for_customer == 0 &&
                                               Request.not_for_customer == 0 &&
                                               Acl.Access(Acl.Modules.request_discussion_customer, Acl.Action.Create, false) &&
                                               Request.mobile_sync != Enums.ObjectStatus.New;
                sendNoteButton.Visible = Request != null &&
                                         Acl.Access(Acl.Modules.request_discussion_internal, Acl.Action.Create, false) &&
                                         Request.mobile_sync != Enums.ObjectStatus.New;
                // Shown only while the request has unanswered chat messages and the user may edit
                // requests.
                markAsReadButton.Visible = Request != null &&
                                           Request.chat_unanswered_count > 0 &&
                                           Acl.Access(Acl.Modules.request_record, Acl.Action.Edit, false) &&
                                           Request.mobile_sync != Enums.ObjectStatus.New;

                cancellationToken.ThrowIfCancellationRequested();
                SetAccent();

                // Entries of type "C" carry the author in user_name as "Name <mail>". For example,
                // "X <y>" yields the name "X " and, when user_email is empty, the email "<y>".
                if (discussion.type == "C")
                {
                    userNameLabel.Text = ExtractName(discussion.user_name);
                    userEmailLabel.Text = string.IsNullOrEmpty(discussion.user_email)
                        ? ExtractEmmail(discussion.user_name)
                        : discussion.user_email;
                }
                else if (user != null)
                {
                    userNameLabel.Text = user.name;
                    userEmailLabel.Text = user.email;
                }
                else
                {
                    userNameLabel.Text = "";
                    userEmailLabel.Text = "";
                }

                userNameLabel.ToolTip = userNameLabel.Text;
                userEmailLabel.ToolTip = userEmailLabel.Text;

                dateLabel.Text = DateTimeHelper.OnlyDate(discussion.insert_date);
                timeLabel.Text = DateTimeHelper.OnlyTime(discussion.insert_date);

                cancellationToken.ThrowIfCancellationRequested();
                // HtmlConvert produces the full plain text used for the tooltip. The preview
                // replaces line breaks with spaces and makes a single pass over double spaces, so
                // a run of four spaces becomes two.
                string fullText = StringUtils.HtmlConvert(discussion.post_text);
                string previewText = fullText.Replace("\n\r", " ").Replace("\n", " ").Replace("  ", " ").Trim();
                // For example, a 250-character preview becomes its first 197 characters plus
                // "...", giving exactly 200 characters.
                postTextLabel.Text = previewText.Length > VisiblePostTextChars
                    ? previewText.Substring(0, VisiblePostTextChars - 3) + "..."
                    : previewText;
                // The length test uses the unflattened text. Null clears a tooltip left over from
                // an earlier call.
                postTextLabel.ToolTip = fullText.Length > VisiblePostTextChars ? fullText : null;

                // Runs last, so a slow avatar download does not delay the text fields.
                await SetImage(user);
            }
        }

        /// <summary>
        /// Subscribing here and unsubscribing in OnUnLoad keeps a row that is loaded again from
        /// firing each handler twice.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            sendDiscussionButton.Clicked += AddDiscussionClicked;
            sendNoteButton.Clicked += AddNoteClicked;
            markAsReadButton.Clicked += MarkAsReadButton_Clicked;
            showMoreButton.Click += ShowMoreClicked;
            openRequest.Click += OpenRequest_Click;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            sendDiscussionButton.Clicked -= AddDiscussionClicked;
            sendNoteButton.Clicked -= AddNoteClicked;
            markAsReadButton.Clicked -= MarkAsReadButton_Clicked;
            showMoreButton.Click -= ShowMoreClicked;
            openRequest.Click -= OpenRequest_Click;
            base.OnUnLoad(e);
        }

        /// <summary>
        /// Opens the customer discussion dialog, or shows a permission message when the request is
        /// hidden and not meant for the customer.
        /// </summary>
        private void AddDiscussionClicked(object sender, EventArgs e)
        {
            if (Request != null)
            {
                if (Request.hidden_for_customer == 1 && Request.not_for_customer == 1)
                {
                    MessageBox.Show(
                        Language.Translate("prilatix_default_perm_denied") + " (" +
                        Language.Translate("prilatix_main_add_req_i").ToLower() + ")", MessageBoxType.Information);
                    return;
                }

                DialogDiscussionCustomer addDiscussion = new DialogDiscussionCustomer(Request);
                addDiscussion.Show();
            }
        }

        private void AddNoteClicked(object sender, EventArgs e)
        {
            if (Request != null)
            {
                DialogDiscussionNote addNote = new DialogDiscussionNote(Request);
                addNote.Show();
            }
        }

        /// <summary>
        /// Returns everything from the first '&lt;' to the end, brackets included. The whole string
        /// is returned when '&lt;' is missing or is the first character.
        /// </summary>
        private string ExtractEmmail(string str)
        {
            int pos = str.IndexOf("<");
            return pos > 0 ? str.Substring(pos, str.Length - pos) : str;
        }

        /// <summary>
        /// Returns the text before the first '&lt;', trailing space included, or the whole string
        /// when '&lt;' is missing or first.
        /// </summary>
        private string ExtractName(string str)
        {
            int pos = str.IndexOf("<");
            return pos > 0 ? str.Substring(0, pos) : str;
        }

        private void InitLayout()
        {
            // Header section: the accent panel stretches vertically so the strip runs the full
            // header height.
            BeginVertical(null, null, null, null);

            BeginHorizontal(false);
            Add(headerAccentPanel, false, true);
            Add(avatarImagePanel);
            Add(headerLayout);
            EndHorizontal();

            EndVertical();

            // Body section: it scales in both directions, so it takes the space the header and
            // footer leave.
            BeginVertical(null, null, true, true);

            BeginHorizontal(true);
            Add(contentAccentPanel, false, true);
            Add(postTextLabel, true, true);
            EndHorizontal();

            EndVertical();

            // Footer: 8 px padding on the left and right and 3 px between buttons. openRequest
            // scales horizontally and fills the remaining width.
            BeginVertical(new Padding(FooterLeftPadding, 0, FooterLeftPadding, 0), new Size(FooterSpacing, 0));

            BeginHorizontal();
            Add(sendDiscussionButton);
            Add(sendNoteButton);
            Add(markAsReadButton);
            Add(showMoreButton);
            Add(openRequest, true);
            EndHorizontal();
        }

        /// <summary>
        /// Called from the constructor before any data exists. It creates every control, then hands
        /// them to InitLayout.
        /// </summary>
        private void InitView()
        {
            headerAccentPanel = new Panel
            {
                Width = AccentPanelWidth
            };

            contentAccentPanel = new Panel
            {
                Width = AccentPanelWidth
            };

            avatarImageView = new ImageView();

            userNameLabel = new Label
            {
                Font = new Font(FormHelper.VerdanaFont9.FamilyName, FormHelper.VerdanaFont9.Size, FontStyle.Bold)
            };
            userEmailLabel = new Label
            {
                Font = FormHelper.VerdanaFont9,
                TextColor = PrilatixColors.DiscussionPreviewHeaderForeground
            };

            dateLabel = new Label
            {
                Font = FormHelper.VerdanaFont9,
                TextColor = PrilatixColors.DiscussionPreviewHeaderForeground,
                TextAlignment = TextAlignment.Right
            };
            timeLabel = new Label
            {
                Font = FormHelper.VerdanaFont9,
                TextColor = PrilatixColors.DiscussionPreviewHeaderForeground,
                TextAlignment = TextAlignment.Right
            };

            postTextLabel = new Label
            {
                Style = "body",
                Font = FormHelper.VerdanaFont9,
                TextColor = PrilatixColors.DiscussionPreviewBodyForeground
            };

            // Matches HeaderHeight so the avatar lines up with headerLayout. Both are collapsed
            // together for a null discussion.
            avatarImagePanel = new Panel
            {
                Content = avatarImageView,
                Padding = AvatarPadding,
                Height = HeaderHeight,
                BackgroundColor = PrilatixColors.DiscussionPreviewHeaderBackground
            };

            sendDiscussionButton = new RoundedImageButton(5, false)
            {
                Text = Language.Translate("prilatix_discussion_add"),
                Height = FooterHeight,
                Image = Bitmap.FromResource("RenlaVio.Resources.controls.discussion.png"),
                BackgroundColor = PrilatixColors.DiscussionPreviewHeaderBackground,
                TextColor = PrilatixColors.DiscussionPreviewHeaderForeground
            };
            sendNoteButton = new RoundedImageButton(5, false)
            {
                Text = Language.Translate("prilatix_discussion_note_add"),
                Height = FooterHeight,
                Image = Bitmap.FromResource("RenlaVio.Resources.controls.note.png"),
                BackgroundColor = PrilatixColors.DiscussionPreviewHeaderBackground,
                TextColor = PrilatixColors.DiscussionPreviewHeaderForeground
            };

            // Has a tooltip but no text, so it appears as an icon-only button in the accent
            // colour.
            markAsReadButton = new RoundedImageButton(5, false)
            {
                ToolTip = Language.Translate("prilatix_req_confirm_unanswered"),
                Height = FooterHeight,
                Image = Bitmap.FromResource("RenlaVio.Resources.controls.request.png"),
                BackgroundColor = PrilatixColors.AccentColor,
                TextColor = Colors.White
            };

            showMoreButton = new LinkButton
            {
                Text = Language.Translate("prilatix_show_all_lbl"),
                Height = FooterHeight,
                Style = "DisucssionPreviewRow",
                TextColor = PrilatixColors.LinkButton
            };

            openRequest = new LinkButton
            {
                Text = Language.Translate("open_modal"),
                Height = FooterHeight,
                Style = "DisucssionPreviewRow",
                TextColor = PrilatixColors.LinkButton
            };

            // The name cell scales horizontally, which pushes the right-aligned date and time
            // labels to the far edge. Both rows share the header height.
            headerLayout = new TableLayout
            {
                Rows =
                {
                    new TableRow(new TableCell(userNameLabel, true), dateLabel) {ScaleHeight = true},
                    new TableRow(userEmailLabel, timeLabel) {ScaleHeight = true}
                },
                BackgroundColor = PrilatixColors.DiscussionPreviewHeaderBackground,
                Padding = HeaderPadding,
                Height = HeaderHeight
            };

            InitLayout();
        }

        /// <summary>
        /// The button stays disabled during the server call to prevent repeated clicks. The row is
        /// then rebuilt from the same Request and Discussion objects without a cancellation token,
        /// which recomputes the button visibility.
        /// </summary>
        private async void MarkAsReadButton_Clicked(object sender, EventArgs e)
        {
            markAsReadButton.Enabled = false;
            await DiscussionManager.MarkDiscussionAsRead(Request);
            markAsReadButton.Enabled = true;
            await InitAsync(Request, Discussion, default(CancellationToken));
        }

        /// <summary>
        /// Passes a new Discussion with id 0 that is linked only to the current request to the
        /// navigation service.
        /// </summary>
        private void OpenRequest_Click(object sender, EventArgs e)
        {
            if (Request != null)
            {
                Discussion discussion = new Discussion
                {
                    id = 0,
                    id_req = Request.id,
                    Request = Request
                };

                navigationService.OpenObject(discussion, true);
            }
        }

        /// <summary>
        /// Type "I" gets blue and every other type gets green. Both accent strips always share the
        /// same colour.
        /// </summary>
        private void SetAccent()
        {
            headerAccentPanel.BackgroundColor = contentAccentPanel.BackgroundColor =
                Discussion.type == "I" ? PrilatixColors.DiscussionBlue : PrilatixColors.DiscussionGreen;
        }

        /// <summary>
        /// Type "I" tries the user's blue avatar URL, and all other types try the green one. When
        /// Load returns false, a bundled image is shown instead, and it differs for "C", "I" and
        /// any other type.
        /// </summary>
        private async Task SetImage(User user)
        {
            bool success;
            switch (Discussion.type)
            {
                case "C":
                    success = await Load(user?.avatar_green);
                    if (!success)
                        avatarImageView.Image =
                            Bitmap.FromResource(
                                "RenlaVio.Resources.discussion.avatar_green.png");
                    break;
                case "I":
                    success = await Load(user?.avatar_blue);
                    if (!success)
                        avatarImageView.Image =
                            Bitmap.FromResource(
                                "RenlaVio.Resources.discussion.avatar_blue.png");
                    break;
                default:
                    success = await Load(user?.avatar_green);
                    if (!success)
                        avatarImageView.Image =
                            Bitmap.FromResource(
                                "RenlaVio.Resources.discussion.operator_green.png");
                    break;
            }
        }

        /// <summary>
        /// Returns early if the popup is already open. Discussions are fetched on a thread-pool
        /// thread, and the popup is positioned before its content is assigned. If PopupLocation is
        /// neither Left nor Right, the form is not shown but still receives the list.
        /// </summary>
        private async void ShowMoreClicked(object sender, EventArgs e)
        {
            if (disscussionPreviewForm == null)
            {
                disscussionPreviewForm = new DisscussionPreviewForm();
            }

            if (disscussionPreviewForm.Visible)
            {
                return;
            }

            List<Discussion> discussions = null;
            await Task.Run(() => { discussions = DiscussionManager.Get(Request); });

            switch (PopupLocation)
            {
                case ShowPopupLocation.Left:
                    disscussionPreviewForm.ShowLeftOf(this.Parent);
                    break;
                case ShowPopupLocation.Right:
                    disscussionPreviewForm.ShowRightOf(this.Parent);
                    break;
                default:
                    break;
            }

            disscussionPreviewForm.LoadContent(discussions);
        }

        /// <summary>
        /// Returns false without any network call for a null or empty URL. Otherwise it downloads
        /// the bytes, builds a Bitmap from them and sets it on the avatar view.
        /// </summary>
        private async Task<bool> Load(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }

            Bitmap content = null;
            using (var client = new WebClient())
            {
                content = new Bitmap(await client.DownloadDataTaskAsync(new Uri(url)));
            }

            if (content != null)
            {
                avatarImageView.Image = content;
                return true;
            }

            return false;
        }

        public enum ShowPopupLocation
        {
            Left,
            Right
        }

        /// <summary>
        /// Popup window that hosts a DiscussionBrowser showing the full discussion list.
        /// </summary>
        public class DisscussionPreviewForm : Form
        {
            public const int FormWidth = 500;

            private DiscussionBrowser discussionBrowser;

            public DisscussionPreviewForm()
            {
                Style = "PreviewPanel";
                BackgroundColor = PrilatixColors.DefaultBackground;
                discussionBrowser = new DiscussionBrowser();
                Content = discussionBrowser;
            }

            public void LoadContent(List<Discussion> discussions)
            {
                discussionBrowser.Discussions = discussions;
            }

            /// <summary>
            /// Calls Show before sizing and placing the form. The form takes the control's screen
            /// height and top edge and sits FormWidth to its left. For example, a control at screen
            /// X 800 puts the form at X 300, 500 wide.
            /// </summary>
            public void ShowLeftOf(Control obj)
            {
                Show();
                RectangleF bounds = obj.RectangleToScreen(obj.Bounds);
                bounds.X -= FormWidth;
                Width = FormWidth;
                Height = (int) bounds.Height;
                Location = new Point((int) bounds.X, (int) bounds.Y);
            }

            /// <summary>
            /// Same as ShowLeftOf, except the form starts at the control's right edge: screen X
            /// plus the control's width.
            /// </summary>
            public void ShowRightOf(Control obj)
            {
                Show();
                RectangleF bounds = obj.RectangleToScreen(obj.Bounds);
                bounds.X += obj.Width;
                Width = FormWidth;
                Height = (int) bounds.Height;
                Location = new Point((int) bounds.X, (int) bounds.Y);
            }
        }
    }
}
