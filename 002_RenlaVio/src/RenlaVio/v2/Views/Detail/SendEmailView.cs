/*
 * Builds a form for sending an e-mail and leaves extension points to subclasses. The constructor
 * calls the virtual InitCustomerAndRecipients while the first layout section is open, so an
 * override runs before the subclass constructor body. On send, SendButton_Clicked builds a new
 * Email, then calls SetRecipients, SetCompanyId and SendToServer in that order. It raises Saved
 * only when the server's answer carries no error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.Controls;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Select;
using RenlaVio.v2.Services;
using ValroRo;

namespace RenlaVio.v2.Views.Detail
{
    /// <summary>
    /// Form for a new e-mail: recipients, subject, text and files. Subclasses put other rows in
    /// place of the recipients (InitCustomerAndRecipients) and send through another path.
    /// </summary>
    public class SendEmailView : Panel
    {
        private readonly AttachmentBrowser attachmentBrowser;
        private readonly RoundedImageButton cancelButton;
        private readonly Label errorLbl;
        private readonly Controls.HtmlEditor htmlEditor;
        private readonly MultiEntryBox recipientsSelect;
        private readonly RoundedImageButton sendButton;
        private readonly Eto.Forms.TextBox subjectBox;

        /// <summary>
        /// Protected so subclasses can send through other service calls in their SendToServer.
        /// </summary>
        protected readonly IDiscussionService discussionService;
        protected readonly DynamicLayout layout;
        protected readonly Label recipientsLbl;
        /// <summary>
        /// Replaced on every send click. The virtual steps fill and send this instance.
        /// </summary>
        protected Email email;

        public event EventHandler Canceled;

        public event EventHandler Saved;

        public SendEmailView()
        {
            discussionService = new DiscussionService();

            recipientsLbl = new Label
            {
                Font = FormHelper.PoppinsSemiBold,
                TextColor = PrilatixColors.DefaultForeground,
                Text = Language.Translate("cdesk_default_recipients")
            };
            // Typed text is accepted only as a valid address and is stored as both id and value.
            // SetRecipients reads each selected item's Text.
            recipientsSelect = new MultiEntryBox
            {
                OpenOnBackgroundClick = true,
                BackgroundColor = PrilatixColors.FieldBackground,
                IsOpenBackgroudnColor = PrilatixColors.HighlightColor,
                IsClosedBackgroundColor = PrilatixColors.FieldBackground,
                Height = 35,
                Placeholder = Language.Translate("cdesk_default_recipients"),
                AddNewRecordFunc = text => StringUtils.IsValidEmail(text) ? new InovaObject { id = text, value = text } : null
            };
            subjectBox = new Eto.Forms.TextBox
            {
                Font = FormHelper.PoppinsRegular,
                PlaceholderText = Language.Translate("cdkes_default_title")
            };
            htmlEditor = new Controls.HtmlEditor();
            attachmentBrowser = new AttachmentBrowser { HardDelete = true };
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

            layout = new DynamicLayout { Padding = new Padding(10), Spacing = new Size(10, 10) };
            layout.BeginVertical();
            // Because this is called from the constructor, an override sees fields assigned in the
            // subclass constructor body still unset. Its rows land in the vertical section opened
            // just before, above the subject row.
            InitCustomerAndRecipients();
            layout.BeginHorizontal();
            layout.Add(new Label { Font = FormHelper.PoppinsSemiBold, TextColor = PrilatixColors.DefaultForeground, Text = Language.Translate("cdkes_default_title") });
            layout.Add(subjectBox, true);
            layout.EndHorizontal();
            layout.EndVertical();
            // Only the editor section scales vertically, so it takes the extra height.
            layout.BeginVertical(yscale: true);
            layout.Add(htmlEditor, true, true);
            layout.EndVertical();
            layout.BeginVertical();
            layout.Add(attachmentBrowser, true, false);
            layout.Add(errorLbl, true, false);
            layout.EndVertical();
            layout.BeginVertical(spacing: new Size(5, 0));
            layout.BeginHorizontal();
            layout.AddSpace(true, false);
            layout.Add(cancelButton, false, false);
            layout.Add(sendButton, false, false);
            layout.EndHorizontal();
            layout.EndVertical();

            BackgroundColor = PrilatixColors.DefaultBackground;
            Content = layout;
        }

        /// <summary>
        /// Adds the rows of the recipients to layout (inside an open vertical section).
        /// </summary>
        protected virtual void InitCustomerAndRecipients()
        {
            layout.BeginHorizontal();
            layout.Add(recipientsLbl);
            // The recipient box takes the extra width of the row.
            layout.Add(recipientsSelect, xscale: true);
            layout.EndHorizontal();
        }

        /// <summary>
        /// Sets the company of the e-mail; false stops sending. A plain e-mail needs none.
        /// </summary>
        protected virtual bool SetCompanyId()
        {
            // Returning false makes the send handler show the required-fields error and send
            // nothing.
            return true;
        }

        /// <summary>
        /// Puts the addresses of the chosen recipients into the e-mail.
        /// </summary>
        protected virtual void SetRecipients()
        {
            // When SelectedValues is null, email.to becomes null, which the send handler rejects
            // like an empty list.
            email.to = recipientsSelect.SelectedValues?.Select(arg => arg.Text).ToList();
        }

        protected virtual Task<InovaMsg> SendToServer()
        {
            // A null result is reported by the send handler as having no network connection.
            return discussionService.SendEmail(email);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            sendButton.Clicked += SendButton_Clicked;
            cancelButton.Clicked += CancelButton_Clicked;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            sendButton.Clicked -= SendButton_Clicked;
            cancelButton.Clicked -= CancelButton_Clicked;
            base.OnUnLoad(e);
        }

        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            Canceled?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The e-mail needs its company (where required) and at least one recipient; the answer of
        /// the server is shown when it reports an error.
        /// </summary>
        private async void SendButton_Clicked(object sender, EventArgs e)
        {
            ShowError(null);
            // A fresh Email on every click, so nothing from an earlier attempt carries over. files
            // is never null.
            email = new Email
            {
                subject = subjectBox.Text,
                text = htmlEditor.Html,
                files = attachmentBrowser.Attachments ?? new List<Attachment>()
            };
            SetRecipients();
            // SetCompanyId runs after SetRecipients. If it returns false, the recipient check is
            // skipped, and both failures show the same message.
            if (!SetCompanyId() || email.to == null || email.to.Count == 0)
            {
                ShowError(Language.Translate("cdesk_fill_required_fields_lbl"));
                return;
            }

            // The whole panel, buttons included, stays disabled while the request is awaited. The
            // finally block re-enables it even when SendToServer throws.
            Enabled = false;
            try
            {
                var result = await SendToServer();
                // Example: a null result gives the no-network text and is shown. A result whose
                // GetErr returns null or "" counts as success and raises Saved.
                var error = result == null ? Language.Translate("prilatix_no_network_connection_lbl") : result.GetErr();
                if (string.IsNullOrEmpty(error))
                {
                    Saved?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    ShowError(error);
                }
            }
            finally
            {
                Enabled = true;
            }
        }

        private void ShowError(string message)
        {
            errorLbl.Text = message;
            // Passing null or "" hides the label, which clears any earlier error.
            errorLbl.Visible = !string.IsNullOrEmpty(message);
        }
    }
}
