/*
 * Builds the right-click menu for a request, adding action commands one by one, each gated by a
 * global module switch, an Acl create right or a flag on the request itself. Each action calls
 * refreshAction after its work, so the caller can reload its view. The create actions open a
 * detail panel modally through one shared NavigationService. The menu is shown only if something
 * besides the disabled header was added; otherwise it is disposed.
 */
using Prilatix;
using Eto.Forms;
using System;
using System.Threading.Tasks;

namespace RenlaVio
{
    public static class RequestContextMenu
    {
        public static void Show(Request request, Action refreshAction, Container container = null, object copyValue = null)
        {
            ContextMenu contextMenu = new ContextMenu();

            NavigationService navigationService = new NavigationService();

            string title = request.req_title;
            // This is the same 20-character limit as in the other menus: a 30-character title
            // shows as its first 19 characters plus "..".
            if (title.Length > 20)
            {
                title = title.Substring(0, 19) + "..";
            }

            Command cmdHeader = new Command((s, e) => { }) { MenuText = request.Header + ": " + title, Enabled = false };
            contextMenu.Items.Add(cmdHeader);

            MainListPanel.AddCopyBtn(copyValue, contextMenu);

            // The settings block can be null, so it is checked before its enabled flag is read.
            if (PrilatixApp.Config.GlobalSettings.task != null 
                && PrilatixApp.Config.GlobalSettings.task.enabled
                && Acl.Access(Acl.Modules.task_record, Acl.Action.Create))
            {
                Command c = new Command(async (s, e) =>
                {
                    // Passes -1 with the Request link type and this request's id. The refresh
                    // waits until the awaited modal navigation completes.
                    TaskDetailPanel panel = new TaskDetailPanel(-1, TaskDetailPanel.TaskLink.Request, request.id);
                    await navigationService.NavigateToObjectModal(panel);
                    refreshAction?.Invoke();
                }) { MenuText = Language.Translate("task_new_task") };
                contextMenu.Items.Add(c);
            }

            if (PrilatixApp.Config.GlobalSettings.fill != null
                && PrilatixApp.Config.GlobalSettings.fill.enabled
                && Acl.Access(Acl.Modules.fulfillment_record_general, Acl.Action.Create))
            {
                Command c = new Command(async (s, e) =>
                 {
                    // The fill panel also needs the company id. Here it comes straight from the
                    // request, whereas the work-order menu has to look the request up first.
                    FillDetailPanel panel = new FillDetailPanel(-1, (int)Prilatix.FillLink.Request, request.id, request.id_company);
                    await navigationService.NavigateToObjectModal(panel);
                    refreshAction?.Invoke();
                 }) { MenuText = Language.Translate("req_fulfillments_newFulfillment") };
                contextMenu.Items.Add(c);
            }

            if (PrilatixApp.Config.GlobalSettings.workorder != null 
                && PrilatixApp.Config.GlobalSettings.workorder.enabled
                && Acl.Access(Acl.Modules.request_workorder_record, Acl.Action.Create))
            {
                Command c = new Command(async (s, e) =>
                {
                    WorkOrderDetailPanel panel = new WorkOrderDetailPanel(-1, request.id);
                    await navigationService.NavigateToObjectModal(panel);
                    refreshAction?.Invoke();
                }) { MenuText = Language.Translate("wo_new") };
                contextMenu.Items.Add(c);
            }

            // The customer discussion is offered only when hidden_for_customer is 0; any other
            // value leaves it out, whatever the Acl grants.
            if (request.hidden_for_customer == 0 && Acl.Access(Acl.Modules.request_discussion_customer, Acl.Action.Create))
            {
                Command c = new Command((s, e) =>
                {
                    DialogDiscussionCustomer dDiscussion = new DialogDiscussionCustomer(request);
                    // The refresh hangs only on SavePressed, so the dialog closing without raising
                    // that event causes no reload.
                    dDiscussion.SavePressed += (sender, e) =>
                    {
                        refreshAction?.Invoke();
                    };
                    dDiscussion.Show();
                }) { MenuText = Language.Translate("req_more_addDiscussion") };
                contextMenu.Items.Add(c);
            }

            if (Acl.Access(Acl.Modules.request_discussion_internal, Acl.Action.Create))
            {
                Command c = new Command((s, e) =>
                {
                    DialogDiscussionNote dDiscussion = new DialogDiscussionNote(request);
                    dDiscussion.SavePressed += (sender, e) =>
                    {
                        refreshAction?.Invoke();
                    };
                    dDiscussion.Show();
                    // Unlike the customer variant, this also refreshes right after Show returns,
                    // on top of the SavePressed handler, so one note can trigger two reloads.
                    refreshAction?.Invoke();
                }) { MenuText = Language.Translate("req_more_addNote") };
                contextMenu.Items.Add(c);
            }

            if (request.CanComplete)
            {
                Command c = new Command((s, e) =>
                {
                    // Asks for confirmation first. All the work lives in PositiveAction, so
                    // cancelling leaves the request untouched.
                    DialogOkCancel setCompletedDialog = new DialogOkCancel(Language.Translate("prilatix_req_setToCompletedMsg"), request.Header + ": " + request.req_title, "OK", "cancel");
                    setCompletedDialog.PositiveAction = () =>
                    {
                        DialogProgressBar progressBar = new DialogProgressBar(Language.Translate("prilatix_sebding_request_lbl"));
                        progressBar.ShowModalAsync();

                        System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                            // The status is changed on the local object before posting, so the
                            // object keeps status 80 even if the post fails.
                            request.req_status = 80;
                            var response = ApiPortal.PostObject<int>("api/request/" + request.id, request);

                            // Re-reads the request from the server. A non-null result replaces the
                            // captured request variable, which every command closure in this menu
                            // shares, and is saved locally.
                            var getRes = ApiPortal.Get<Request>("api/request/mdevice/" + request.id);
                            if (getRes != null)
                            {
                                request = getRes;
                                PrilatixRepository.SaveItem(request, false);
                            }

                            // Returns to the UI thread to close the progress bar. It shows the
                            // error text if it is non-empty, otherwise the message text. With no
                            // Msg nothing is shown, but the refresh still runs.
                            Application.Instance.Invoke(() =>
                            {
                                progressBar.Close();
                                var msg = response.Msg;
                                if (msg != null)
                                {
                                    string err = msg.GetErr();
                                    string m = msg.GetMsg();
                                    if (!String.IsNullOrEmpty(err))
                                    {
                                        MessageBox.Show(err);
                                    }
                                    else
                                    {
                                        MessageBox.Show(m);
                                    }
                                }
                                refreshAction?.Invoke();
                            });
                        });
                    };

                    setCompletedDialog.ShowModal();
                }) { MenuText = Language.Translate("prilatix_req_completion") };
                contextMenu.Items.Add(c);
            }

            if (request.CanAccept)
            {
                Command cmdAccept = new Command((s, e) =>
                {
                    // Accept and Deny use the same dialog class and differ only in the completion
                    // action passed. Each refreshes after its modal dialog closes.
                    ReqCompletionDialog dialog = new ReqCompletionDialog(request, Request.RequestCompletion.CompletionAction.Accept);
                    dialog.ShowModal();
                    refreshAction?.Invoke();
                }) { MenuText = Language.Translate("req_status_accept") };
                contextMenu.Items.Add(cmdAccept);

                Command cmdDeny = new Command((s, e) =>
                {
                    ReqCompletionDialog dialog = new ReqCompletionDialog(request, Request.RequestCompletion.CompletionAction.Deny);
                    dialog.ShowModal();
                    refreshAction?.Invoke();
                }) { MenuText = Language.Translate("req_status_deny") };
                contextMenu.Items.Add(cmdDeny);
            }

            // The header is always the first item, so a count above 1 means at least one action or
            // copy item was added.
            if (contextMenu.Items.Count > 1)
            {
                contextMenu.Show();
            }
            else
            {
                contextMenu.Dispose();
            }
        }
    }
}
