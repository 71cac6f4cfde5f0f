/*
 * Composes a new message for a request. Setting Request or DiscType starts InitDiscussion without
 * awaiting it. That method builds a fresh Discussion in the view model, reads a matching
 * DiscussionDraft on a worker thread and fills the editor, attachments and recipient box.
 * SendBtn_Clicked copies the form into that Discussion and awaits viewModel.Save, then raises
 * DiscussionSaved or shows the error. The sending flag blocks a second send and keeps SaveDraft
 * from storing a message that is being sent. Button handlers are attached in OnLoad and removed in
 * OnUnLoad; close, delete and the modal button leave the rest to the host through events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.Controls;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Select;
using RenlaVio.v2.ViewModels.Detail;
using ValroRo;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.Views.Detail
{
    /// <summary>
    /// Form for a new message of a request: to the customer (Discussion) or a note of the solvers
    /// (Note). Setting Request and DiscType starts a new message, with the text, files and
    /// recipients of its draft when there is one. Send saves it through the view model.
    /// </summary>
    public class SendDiscussionView : Panel, INotifyPropertyChanged
    {
        private readonly AttachmentBrowser attachmentBrowser;
        private readonly RoundedImageButton cancelButton;
        private readonly RoundedImageButton deleteButton;
        private readonly Label errorLbl;
        private readonly Panel htmlBorder;
        private readonly Controls.HtmlEditor htmlEditor;
        private readonly DynamicLayout layout;
        private readonly RoundedImageButton modalButton;
        private readonly MultiEntryBox recipientsSelect;
        private readonly RoundedImageButton sendButton;
        private readonly Label titleLbl;
        /// <summary>
        /// Created here rather than taken from DataContext. It holds the Discussion and the base,
        /// result and selected receiver lists that this view reads and writes.
        /// </summary>
        private readonly SendDiscussionViewModel viewModel;
        private DiscussionType? _discType;
        private Request _request;
        /// <summary>
        /// True only while viewModel.Save is awaited.
        /// </summary>
        private bool sending;

        public event EventHandler CancelClicked;

        public event EventHandler DeleteClicked;

        /// <summary>
        /// Raised at the end of a completed InitDiscussion run, after the recipients are shown. It
        /// is not raised when the run clears Discussion or is overtaken by a newer one.
        /// </summary>
        public event EventHandler DiscussionInited;

        public event EventHandler DiscussionSaved;

        public event PropertyChangedEventHandler PropertyChanged;

        public SendDiscussionView()
        {
            viewModel = new SendDiscussionViewModel();

            titleLbl = new Label
            {
                Font = FormHelper.PoppinsSemiBold11,
                TextColor = PrilatixColors.DefaultForeground
            };
            // Typed text becomes a recipient only when it is a valid e-mail address; returning
            // null rejects it. The new entry carries the address in value only, and ToReceivers
            // keeps such an InovaObject as it is.
            recipientsSelect = new MultiEntryBox
            {
                OpenOnBackgroundClick = true,
                Height = 35,
                BackgroundColor = PrilatixColors.FieldBackground,
                IsOpenBackgroudnColor = PrilatixColors.HighlightColor,
                IsClosedBackgroundColor = PrilatixColors.FieldBackground,
                Placeholder = Language.Translate("cdesk_default_recipients"),
                AddNewRecordFunc = text => StringUtils.IsValidEmail(text) ? new InovaObject { value = text } : null
            };
            htmlEditor = new Controls.HtmlEditor();
            htmlBorder = new Panel
            {
                Style = "rounded",
                BackgroundColor = PrilatixColors.FieldBackground,
                Padding = 2,
                Content = htmlEditor
            };
            attachmentBrowser = new AttachmentBrowser { HardDelete = true };
            // Hidden until ShowError receives non-empty text.
            errorLbl = new Label
            {
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.NotificationBoxError,
                Wrap = WrapMode.Word,
                Visible = false
            };
            sendButton = new RoundedImageButton(4, false)
            {
                Text = Language.Translate("send"),
                BackgroundColor = PrilatixColors.AccentColor,
                TextColor = Colors.White,
                Height = 30,
                Cursor = Cursors.Pointer
            };
            cancelButton = new RoundedImageButton(4, false)
            {
                Text = Language.Translate("prilatix_default_close"),
                BackgroundColor = PrilatixColors.DefaultBorder,
                TextColor = PrilatixColors.DefaultForeground,
                Height = 30,
                Cursor = Cursors.Pointer
            };
            deleteButton = new RoundedImageButton(4, false)
            {
                Image = ResourcesManager.GetImage("ico-delete"),
                ToolTip = Language.Translate("server_conflict_deleteBtn_lbl"),
                BackgroundColor = PrilatixColors.FieldBackground,
                Height = 30,
                Cursor = Cursors.Pointer
            };
            modalButton = new RoundedImageButton(4, false)
            {
                Image = ResourcesManager.GetImage("ico-open-modal"),
                ToolTip = Language.Translate("open_modal"),
                BackgroundColor = PrilatixColors.FieldBackground,
                Height = 30,
                Cursor = Cursors.Pointer
            };

            // Four vertical sections: title and recipients, the editor, attachments and error, and
            // the button row. Only the editor section has yscale, so it takes all extra height.
            layout = new DynamicLayout { Padding = new Padding(10), Spacing = new Size(5, 10) };
            layout.BeginVertical();
            layout.Add(titleLbl, true, false);
            layout.Add(recipientsSelect, true, false);
            layout.EndVertical();
            layout.BeginVertical(yscale: true);
            layout.Add(htmlBorder, true, true);
            layout.EndVertical();
            layout.BeginVertical();
            layout.Add(attachmentBrowser, true, false);
            layout.Add(errorLbl, true, false);
            layout.EndVertical();
            // The button row has no vertical spacing. The space between the modal and close
            // buttons takes the spare width, which pushes close and send to the right edge.
            layout.BeginVertical(spacing: new Size(5, 0));
            layout.BeginHorizontal();
            layout.Add(deleteButton, false, false);
            layout.Add(modalButton, false, false);
            layout.AddSpace(true, false);
            layout.Add(cancelButton, false, false);
            layout.Add(sendButton, false, false);
            layout.EndHorizontal();
            layout.EndVertical();

            BackgroundColor = PrilatixColors.DefaultBackground;
            Content = layout;
        }

        #region Properties

        public Request Request
        {
            get => _request;
            set
            {
                if (_request != value)
                {
                    _request = value;
                    OnPropertyChanged();
                    // The task is discarded. Each change starts another run, and the check after
                    // the draft read lets only the run matching the current Request and DiscType
                    // fill the form.
                    _ = InitDiscussion();
                }
            }
        }

        /// <summary>
        /// Kind of the new message; null while no message is written.
        /// </summary>
        public DiscussionType? DiscType
        {
            get => _discType;
            set
            {
                if (_discType != value)
                {
                    _discType = value;
                    OnPropertyChanged();
                    // Example: setting Request while DiscType is null clears Discussion and
                    // returns at once. Setting DiscType afterwards starts the run that builds the
                    // message.
                    _ = InitDiscussion();
                }
            }
        }

        /// <summary>
        /// The message being written.
        /// </summary>
        public Discussion Discussion
        {
            // A null Discussion, as set by InitDiscussion without a request or type, makes
            // SendBtn_Clicked and SaveDraft return without doing anything.
            get => viewModel.Discussion;
            set => viewModel.Discussion = value;
        }

        public Label TitleLbl => titleLbl;

        public MultiEntryBox RecipientsSelect => recipientsSelect;

        public Controls.HtmlEditor HtmlEditor => htmlEditor;

        public Panel HtmlBorder => htmlBorder;

        public DynamicLayout Layout => layout;

        /// <summary>
        /// Hides the button that moves the message into a window of its own.
        /// </summary>
        public bool ModalBtnHidden
        {
            get => !modalButton.Visible;
            set => modalButton.Visible = !value;
        }

        #endregion Properties

        /// <summary>
        /// Takes over a message written elsewhere, such as in the view the window was opened from.
        /// </summary>
        public void SetValues(string postText, List<Attachment> attachments, List<InovaObject> baseReceivers, List<InovaObject> resultReceivers, List<IListItem> selectedReceivers)
        {
            // Discussion is not touched here. A later InitDiscussion run replaces the editor text,
            // attachments and selected receivers set by this method.
            htmlEditor.Html = postText;
            attachmentBrowser.Attachments = attachments;
            viewModel.BaseReceivers = baseReceivers;
            viewModel.ResultReceivers = resultReceivers;
            viewModel.SelectedReceivers = selectedReceivers;
            ShowRecipients();
        }

        /// <summary>
        /// Keeps the unsent message as draft of the request, so it is offered again next time.
        /// </summary>
        public void SaveDraft()
        {
            var discussion = Discussion;
            var text = htmlEditor.Html;
            // Nothing is stored without a message, during a send, or when the text after
            // StringUtils.HtmlConvert is empty or whitespace.
            if (discussion == null || sending || string.IsNullOrWhiteSpace(StringUtils.HtmlConvert(text)))
            {
                return;
            }

            // The draft is keyed by id_req and type, the same two columns InitDiscussion queries.
            // A note draft and a discussion draft of one request are therefore kept apart.
            var draft = new DiscussionDraft
            {
                id_req = discussion.id_req,
                type = discussion.type,
                post_text = text,
                files = attachmentBrowser.Attachments,
                recipients = ToReceivers(recipientsSelect.SelectedValues)
            };
            // All control values are read above, on the calling thread. Only Save runs on the
            // thread pool; it is not awaited, so this method returns before the draft is written.
            Task.Run(() => draft.Save());
        }

        public async void SendBtn_Clicked(object sender, EventArgs e)
        {
            var discussion = Discussion;
            if (discussion == null || sending)
            {
                return;
            }

            // Disabling the panel disables every button while Save is awaited. The finally block
            // re-enables it and clears sending even if Save throws.
            sending = true;
            Enabled = false;
            ShowError(null);
            try
            {
                discussion.post_text = htmlEditor.Html;
                discussion.files = attachmentBrowser.Attachments;
                // SelectedValues is null-propagated, so the view model gets null when the box
                // reports no values. SetRecipients then works from that list.
                viewModel.SelectedReceivers = recipientsSelect.SelectedValues?.ToList();
                viewModel.SetRecipients();

                var (success, message) = await viewModel.Save();
                if (success)
                {
                    DiscussionSaved?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    ShowError(message);
                }
            }
            finally
            {
                sending = false;
                Enabled = true;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            sendButton.Clicked += SendBtn_Clicked;
            cancelButton.Clicked += CancelButton_Clicked;
            deleteButton.Clicked += DeleteButton_Clicked;
            modalButton.Clicked += ModalButton_Clicked;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            sendButton.Clicked -= SendBtn_Clicked;
            cancelButton.Clicked -= CancelButton_Clicked;
            deleteButton.Clicked -= DeleteButton_Clicked;
            modalButton.Clicked -= ModalButton_Clicked;
            base.OnUnLoad(e);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private static List<InovaObject> ToReceivers(IEnumerable<IListItem> items)
        {
            // Null input gives null. Null items are skipped, items that already are InovaObject
            // are kept as the same instance, and any other item becomes a new InovaObject with id
            // = Key and value = Text.
            return items?.Where(arg => arg != null).Select(arg => arg as InovaObject ?? new InovaObject { id = arg.Key, value = arg.Text }).ToList();
        }

        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            CancelClicked?.Invoke(this, EventArgs.Empty);
        }

        private void DeleteButton_Clicked(object sender, EventArgs e)
        {
            DeleteClicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Starts a new message of DiscType for Request, filled from its draft, and loads the
        /// recipients.
        /// </summary>
        private async Task InitDiscussion()
        {
            // Snapshots taken before the await, so they can be compared with the current
            // properties once the draft is read.
            var request = Request;
            var type = DiscType;
            if (request == null || !type.HasValue)
            {
                Discussion = null;
                return;
            }

            // Note gives type "I" and status "2"; any other DiscussionType gives "T" and "1".
            var note = type.Value == DiscussionType.Note;
            var discussion = new Discussion
            {
                type = note ? "I" : "T",
                status = note ? "2" : "1",
                insertedby = PrilatixApp.Config.User.id,
                insert_date = DateTime.Now,
                id_req = request.id,
                Request = request,
                mobile_sync = Prilatix.Enums.ObjectStatus.New
            };
            // Runs on the thread pool. FirstOrDefault yields null when the request has no draft of
            // this type.
            var draft = await Task.Run(() => PrilatixRepository.Query<DiscussionDraft>("SELECT * FROM DiscussionDraft WHERE id_req = ? AND type = ?", request.id, discussion.type).FirstOrDefault());

            // Request or type may have changed while the draft was read.
            if (request != Request || type != DiscType)
            {
                // The run for the newer values fills the form, so this one leaves Discussion and
                // the controls alone.
                return;
            }

            Discussion = discussion;
            viewModel.Request = request;
            viewModel.DisucssionType = type;
            // Clears the previous message's selection before the recipients are loaded for this
            // one.
            viewModel.SelectedReceivers = null;

            // Invoke runs the block synchronously on the UI thread, whichever thread the
            // continuation after the await is on.
            Application.Instance.Invoke(() =>
            {
                titleLbl.Text = Language.Translate(note ? "prilatix_discussion_note_add" : "prilatix_discussion_add") + " - " + request.Header;
                // Without a draft, the editor starts empty and the attachments start as a new
                // empty list.
                htmlEditor.Html = draft?.post_text ?? "";
                attachmentBrowser.Attachments = draft?.files ?? new List<Attachment>();
                ShowError(null);
            });

            await viewModel.InitRecipients();
            // Draft recipients are applied only after InitRecipients has finished. With no draft
            // or an empty list, the selection stays as InitRecipients left it.
            if (draft?.recipients != null && draft.recipients.Count > 0)
            {
                // OfType keeps only receivers that implement IListItem.
                viewModel.SelectedReceivers = draft.recipients.OfType<IListItem>().ToList();
            }
            Application.Instance.Invoke(ShowRecipients);
            DiscussionInited?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Opens the message in a window of its own and stops writing it here.
        /// </summary>
        private void ModalButton_Clicked(object sender, EventArgs e)
        {
            if (Request == null || !DiscType.HasValue)
            {
                return;
            }

            // The new window gets the current text, attachments, receiver lists and chosen
            // recipients. This view then raises CancelClicked, the same event as the close button,
            // and no draft is saved.
            var form = new DiscussionForm(Request, DiscType.Value);
            form.SetValues(htmlEditor.Html, attachmentBrowser.Attachments, viewModel.BaseReceivers, viewModel.ResultReceivers, recipientsSelect.SelectedValues?.ToList());
            form.Show();
            CancelClicked?.Invoke(this, EventArgs.Empty);
        }

        private void ShowError(string message)
        {
            errorLbl.Text = message;
            errorLbl.Visible = !string.IsNullOrEmpty(message);
        }

        /// <summary>
        /// The possible recipients are the base receivers; the chosen ones come from the view
        /// model.
        /// </summary>
        private void ShowRecipients()
        {
            // Every entry of SelectedReceivers is added even if it is missing from BaseReceivers.
            // Clearing first keeps entries of an earlier message out of the box.
            recipientsSelect.ItemSource = viewModel.BaseReceivers?.OfType<IListItem>().ToList();
            recipientsSelect.SelectedItems.Clear();
            foreach (var item in viewModel.SelectedReceivers ?? new List<IListItem>())
            {
                recipientsSelect.SelectedItems.Add(item);
            }
        }
    }
}
