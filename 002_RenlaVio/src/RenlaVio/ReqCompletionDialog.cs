/*
 * Collects a completion answer for a request and sends it: accepting offers a rating from none to
 * five, declining offers only the note. Send posts the answer from a background task while a
 * progress dialog shows, then reloads the request from the server and stores it locally. Back on
 * the UI thread, it either reports an error and keeps the dialog open, or shows any message and
 * closes.
 */
using System;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    /// <summary>
    /// Accepts or declines the completion of a request: an optional rating and a note are posted
    /// to the request's accept or decline address, and the request is then reloaded from the
    /// server into the local store.
    /// </summary>
    public class ReqCompletionDialog : Dialog
    {
        private readonly Request request;
        private readonly Request.RequestCompletion.CompletionAction action;
        private RadioButtonList rating;
        private TextArea note;

        public ReqCompletionDialog(Request request, Request.RequestCompletion.CompletionAction action)
        {
            this.request = request;
            this.action = action;
            Init();
        }

        /// <summary>
        /// Uses the request held by the detail panel.
        /// </summary>
        public ReqCompletionDialog(RequestDetailPanel panel, Request.RequestCompletion.CompletionAction action)
            : this(panel.Object, action)
        {
        }

        private void Init()
        {
            Title = Language.Translate(action == Request.RequestCompletion.CompletionAction.Accept ? "req_status_accept" : "req_status_deny");
            // The dialog is owned by the application's main form, so PrilatixInstance must be set
            // when the dialog is built.
            Owner = PrilatixApplication.PrilatixInstance.Form;
            ShowInTaskbar = false;
            Resizable = false;
            MinimumSize = new Size(400, 200);
            BackgroundColor = ColorHelper.White;

            var layout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Padding(10),
                Spacing = 10,
                Items =
                {
                    new Label
                    {
                        Text = request.Header + ": " + request.req_title,
                        Font = FormHelper.SansProBold,
                        TextColor = ColorHelper.CdeskDark,
                        Wrap = WrapMode.Word
                    }
                }
            };

            if (action == Request.RequestCompletion.CompletionAction.Accept)
            {
                rating = new RadioButtonList { Orientation = Orientation.Vertical };
                // The keys are the rating as text, "0" for no rating and then "1" to "5"; no
                // rating is chosen at first.
                rating.Items.Add(Language.Translate("prilatix_req_completion_noRating"), "0");
                for (int i = 1; i <= 5; i++)
                    rating.Items.Add(Language.Translate("prilatix_req_completion_rating_" + i), i.ToString());
                rating.SelectedKey = "0";
                layout.Items.Add(rating);
            }

            note = new TextArea { Height = 100, Font = FormHelper.SansProRegular };
            layout.Items.Add(new Label { Text = Language.Translate("contact_basic_note_lbl"), Font = FormHelper.CelltitleFont, TextColor = ColorHelper.DetailTitleColor });
            layout.Items.Add(new StackLayoutItem(note, true));
            Content = layout;

            // The confirm button carries the dialog's title, so it reads as accept or decline.
            FormHelper.AddDialogButtons(this, Title, Send, Close);
        }

        private void Send()
        {
            var completion = new Request.RequestCompletion
            {
                note = note.Text,
                rate = int.TryParse(rating?.SelectedKey, out int rate) ? rate : 0
            };
            string section = action == Request.RequestCompletion.CompletionAction.Accept ? "accept" : "decline";

            var progressBar = new DialogProgressBar(Language.Translate("prilatix_sebding_request_lbl"));
            // The progress dialog is shown without waiting, so Send goes straight on to start the
            // request.
            progressBar.ShowModalAsync();

            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                var response = ApiPortal.PostObject<int>("api/request/" + request.id + "/" + section, completion);
                // The request is reloaded whatever the post returned; a null reload leaves the
                // local copy as it was.
                var reloaded = ApiPortal.Get<Request>("api/request/mdevice/" + request.id);
                if (reloaded != null)
                {
                    PrilatixRepository.SaveItem(reloaded, false);
                }

                // Invoke moves the remaining steps to the UI thread, where the dialogs are closed
                // and messages are shown.
                Application.Instance.Invoke(() =>
                {
                    progressBar.Close();
                    var msg = response?.Msg;
                    if (msg != null)
                    {
                        string err = msg.GetErr();
                        if (!string.IsNullOrEmpty(err))
                        {
                            MessageBox.Show(err);
                            // An error keeps the completion dialog open, so the user can change
                            // the answer and send again.
                            return;
                        }
                        if (!string.IsNullOrEmpty(msg.GetMsg()))
                        {
                            MessageBox.Show(msg.GetMsg());
                        }
                    }
                    // No response, or a response without a message, also ends here and closes the
                    // dialog.
                    Close();
                });
            });
        }
    }
}
