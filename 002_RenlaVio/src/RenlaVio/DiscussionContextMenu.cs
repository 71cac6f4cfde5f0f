/*
 * Builds and shows a context menu for one request. It starts with a disabled header item, may add
 * a copy entry, then adds actions gated by ACL checks and request flags: customer discussion,
 * internal note, completion, and accept or deny. Each action opens a dialog and calls the caller's
 * refreshAction afterwards or on save. Completion runs the API calls on a background task and
 * returns to the UI thread to report the result. A menu left with only the header is disposed
 * instead of shown.
 */
using System;
using Prilatix;
using Eto.Forms;
using ValroRo;

namespace RenlaVio
{
    public static class DiscussionContextMenu
    {
        public static void Show(Request request, Action refreshAction, Container container = null,
            object copyValue = null)
        {
            var menu = new ContextMenu();

            var text = request.req_title;
            // Titles longer than 20 characters become their first 19 characters plus "..", so a
            // 30-character title shows as 21 characters.
            if (text.Length > 20)
                text = text.Substring(0, 19) + "..";
            // The empty handler and Enabled = false make this item a non-clickable label naming
            // the request.
            var reqNr = new Command((sender2, e2) => { })
            {
                MenuText = request.Header + ": " + text,
                Enabled = false
            };
            menu.Items.Add(reqNr);

            MainListPanel.AddCopyBtn(copyValue, menu);

            // The customer discussion entry needs hidden_for_customer to be 0 and create rights on
            // the customer discussion module.
            if (request.hidden_for_customer == 0 &&
                Acl.Access(Acl.Modules.request_discussion_customer, Acl.Action.Create, false))
            {
                var customerDiscussion = new Command((sender2, e2) =>
                {
                    var dialog = new DialogDiscussionCustomer(request);
                    dialog.SavePressed += (sender, e) => refreshAction?.Invoke();
                    dialog.Show();
                })
                {MenuText = Language.Translate("req_more_addDiscussion")};
                menu.Items.Add(customerDiscussion);
            }

            if (Acl.Access(Acl.Modules.request_discussion_internal, Acl.Action.Create, false))
            {
                var internalDiscussionDialog = new Command((sender2, e2) =>
                {
                    var dialog = new DialogDiscussionNote(request);
                    dialog.SavePressed += (sender, e) => refreshAction?.Invoke();
                    dialog.Show();
                    // Refresh runs once Show returns, and again through SavePressed if the note is
                    // saved.
                    refreshAction?.Invoke();
                })
                {MenuText = Language.Translate("req_more_addNote")};
                menu.Items.Add(internalDiscussionDialog);
            }

            if (request.CanComplete)
            {
                var completeReq = new Command((sender2, e2) =>
                {
                    var d = new DialogOkCancel(Language.Translate("cdesk_req_setToCompletedMsg"),
                        request.Header + ": " + request.req_title, "OK", "cancel")
                    {
                        PositiveAction = () =>
                        {
                            var progressBar =
                                new DialogProgressBar(Language.Translate("cdesk_sebding_request_lbl"));
                            // The progress dialog is started without awaiting so the background
                            // task below can begin while it is displayed.
                            progressBar.ShowModalAsync();
                            System.Threading.Tasks.Task.Factory.StartNew(() =>
                            {
                                // The status is changed on the local object before it is posted,
                                // so the posted body carries the new value.
                                request.req_status = 80;
                                var resp = ApiPortal.PostObject<int>("api/request/" + request.id, request);
                                var req = ApiPortal.Get<Request>("api/request/mdevice/" + request.id);
                                if (req != null)
                                {
                                    // This replaces the captured request variable, so the other
                                    // handlers in this menu now work with the reloaded object.
                                    request = req;
                                    PrilatixRepository.SaveItem(request, false, true);
                                }

                                // UI controls are touched only through Application.Instance.Invoke
                                // because this code runs on a worker thread.
                                Application.Instance.Invoke(() =>
                                {
                                    progressBar.Close();
                                    var msg = resp.Msg;
                                    if (msg != null)
                                    {
                                        // When the response message holds error text, only the
                                        // error is shown; otherwise the plain message is shown.
                                        var err = msg.GetErr();
                                        var m = msg.GetMsg();
                                        if (!string.IsNullOrEmpty(err))
                                            MessageBox.Show(err);
                                        else
                                            MessageBox.Show(m);
                                    }

                                    // Refresh runs whether or not the response carried a message.
                                    refreshAction?.Invoke();
                                });
                            });
                        }
                    };
                    d.ShowModal();
                })
                {MenuText = Language.Translate("cdesk_req_completion")};
                menu.Items.Add(completeReq);
            }

            if (request.CanAccept)
            {
                var completeReq = new Command((sender2, e2) =>
                {
                    // Accept and Deny open the same dialog and differ only in the CompletionAction
                    // passed.
                    new ReqCompletionDialog(request, Request.RequestCompletion.CompletionAction.Accept)
                        .ShowModal();
                    refreshAction?.Invoke();
                }) {MenuText = Language.Translate("req_status_accept")};
                menu.Items.Add(completeReq);

                var denyReq = new Command((sender2, e2) =>
                {
                    new ReqCompletionDialog(request, Request.RequestCompletion.CompletionAction.Deny)
                        .ShowModal();
                    refreshAction?.Invoke();
                }) {MenuText = Language.Translate("req_status_deny")};
                menu.Items.Add(denyReq);
            }

            // A count above 1 means at least one item besides the header was added.
            if (menu.Items.Count > 1)
                menu.Show();
            else
                menu.Dispose();
        }
    }
}
