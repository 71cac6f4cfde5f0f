/*
 * Shows one Prilatix request in a preview, with a top toolbar for open, save and discard and a
 * bottom toolbar of action buttons. InitAsync is the refresh path. It fills the title and sets
 * which buttons show from the request's sync status, access checks and global settings. It then
 * rebuilds the bottom toolbar from the visible buttons and hands the request to the inner
 * RequestPreviewPanel. InitControls creates the controls, and OnLoad and OnUnLoad attach and
 * detach the bottom-button clicks and the inner panel's change event in matching sets. Save,
 * discard and completion change the shared Object, re-run InitAsync and raise ObjectSaved.
 */
using RenlaVio.Controls;
using Eto.Forms;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenlaVio.Preview
{
    public class RequestPreview : PreviewPanel<Prilatix.Request>
    {
        #region Controls

        /// <summary>
        /// Passed to each bottom RoundedImageButton and used as the bottom toolbar's spacing, so
        /// buttons and gaps share one value.
        /// </summary>
        public const int ToolBarBottomSpacing = 5;
        public const int ToolBarTopSpacing = 10;

        private RoundedImageButton addFillBtn;

        private RoundedImageButton addTaskBtn;

        private RoundedImageButton addWoBtn;

        private Button cancelBtn;

        private RoundedImageButton closeBtn;

        private RoundedImageButton completionBtn;

        private Button openBtn;

        private RequestPreviewPanel requestPreviewPanel;

        private Button saveBtn;

        private StackLayout toolbarBottomLayout;

        #endregion

        /// <summary>
        /// Raised after a discard, a completed request or a successful save, once InitAsync has
        /// redrawn the preview, with Object as the argument.
        /// </summary>
        public override event EventHandler<Prilatix.Request> ObjectSaved;

        #region Initialization

        /// <summary>
        /// Needs InitControls to have created the controls. Called from outside with the request to
        /// show, and again internally after each panel change, save, discard or completion, each
        /// time with a token from a new CancellationTokenSource.
        /// </summary>
        public override async Task InitAsync(Prilatix.Request obj, CancellationToken cancelToken)
        {

            try
            {
                // The token of the source returned here is the one checked before, and passed to,
                // the inner panel's init.
                var cts = await HandleToken(cancelToken);

                // Object is set first because the visibility checks below read Object rather than
                // obj.
                Object = obj;

                titleLbl1.Text = obj.Header + ": ";

                titleLbl2.Text = obj.req_title;

                // Save shows for an Edited or New request, discard only for an Edited one.
                saveBtn.Visible = (obj.mobile_sync == Prilatix.Enums.ObjectStatus.Edited
                    || obj.mobile_sync == Prilatix.Enums.ObjectStatus.New);

                cancelBtn.Visible = obj.mobile_sync == Prilatix.Enums.ObjectStatus.Edited;

                // The toolbar is emptied and refilled below so that hidden buttons are left out of
                // the layout. Close always comes first, then fill, task, work order and
                // completion, each only when visible.
                toolbarBottomLayout.Items.Clear();

                // Each add button is hidden for a New request and otherwise needs all three: read
                // access on its module, the module enabled in global settings, and create access
                // on its record module. For example, a synced request with tasks disabled in
                // settings shows no task button even with both task rights.
                addFillBtn.Visible = Object.mobile_sync != Prilatix.Enums.ObjectStatus.New
                    && Prilatix.Acl.Access(Prilatix.Acl.Modules.fulfillment, Prilatix.Acl.Action.Read, false)
                    && Prilatix.PrilatixApp.Config.GlobalSettings.fill.enabled
                    && Prilatix.Acl.Access(Prilatix.Acl.Modules.fulfillment_record_general, Prilatix.Acl.Action.Create, false);

                addTaskBtn.Visible = Object.mobile_sync != Prilatix.Enums.ObjectStatus.New
                   && Prilatix.Acl.Access(Prilatix.Acl.Modules.task, Prilatix.Acl.Action.Read, false)
                   && Prilatix.PrilatixApp.Config.GlobalSettings.task.enabled
                   && Prilatix.Acl.Access(Prilatix.Acl.Modules.task_record, Prilatix.Acl.Action.Create, false);

                addWoBtn.Visible = Object.mobile_sync != Prilatix.Enums.ObjectStatus.New
                   && Prilatix.Acl.Access(Prilatix.Acl.Modules.request_workorder, Prilatix.Acl.Action.Read, false)
                   && Prilatix.PrilatixApp.Config.GlobalSettings.workorder.enabled
                   && Prilatix.Acl.Access(Prilatix.Acl.Modules.request_workorder_record, Prilatix.Acl.Action.Create, false);

                // Completion visibility rests on Object.CanComplete alone, with no status or
                // access check here.
                completionBtn.Visible = Object.CanComplete;

                toolbarBottomLayout.Items.Add(new StackLayoutItem(closeBtn, true));

                if (addFillBtn.Visible)
                {
                    toolbarBottomLayout.Items.Add(new StackLayoutItem(addFillBtn, true));
                }
                if (addTaskBtn.Visible)
                {
                    toolbarBottomLayout.Items.Add(new StackLayoutItem(addTaskBtn, true));
                }
                if (addWoBtn.Visible)
                {
                    toolbarBottomLayout.Items.Add(new StackLayoutItem(addWoBtn, true));
                }
                if (completionBtn.Visible)
                {
                    toolbarBottomLayout.Items.Add(new StackLayoutItem(completionBtn, true));
                }

                // A cancelled refresh stops here, before the inner panel is initialised. This
                // exception, and one thrown by the inner init on cancellation, is caught below,
                // and the method returns with the toolbars already updated.
                cts.Token.ThrowIfCancellationRequested();

                await requestPreviewPanel.InitAsync(obj, cts.Token);
            }
            catch (OperationCanceledException)
            {

            }
        }

        /// <summary>
        /// Builds every control into the inherited previewContent, toolbarTop and toolbarBottom.
        /// The bottom layout starts with all five buttons, and InitAsync later rebuilds it from the
        /// visible ones.
        /// </summary>
        protected override void InitControls()
        {
            requestPreviewPanel = new RequestPreviewPanel();

            previewContent.Content = requestPreviewPanel;

            // Save, open and discard get their click handlers through the constructor, so OnLoad
            // and OnUnLoad leave them alone.
            saveBtn = new Button(SaveClicked)
            {
                BackgroundColor = PrilatixColors.AccentColor,
                TextColor = Eto.Drawing.Colors.White,
                Text = Prilatix.Language.Translate("save"),
                Height = 30,
                Width = 100,
                Tag = 5,
                Style = "rounded"
            };

            openBtn = new Button(OpenClicked)
            {
                BackgroundColor = PrilatixColors.AccentColor,
                TextColor = Eto.Drawing.Colors.White,
                Text = Prilatix.Language.Translate("prilatix_default_open"),
                Height = 30,
                Width = 100,
                Tag = 5,
                Style = "rounded"
            };

            cancelBtn = new Button(CancelClicked)
            {
                BackgroundColor = ColorHelper.CellGray,
                TextColor = Eto.Drawing.Colors.White,
                Text = Prilatix.Language.Translate("prilatix_discard_lbl"),
                Height = 30,
                Width = 100,
                Tag = 5,
                Style = "rounded"
            };

            toolbarTop.Content = new StackLayout()
            {
                Orientation = Orientation.Horizontal,
                Items = { openBtn, saveBtn, cancelBtn },
                Spacing = 10,
                HorizontalContentAlignment = HorizontalAlignment.Right
            };

            closeBtn = new RoundedImageButton(ToolBarBottomSpacing)
            {
                BackgroundColor = PrilatixColors.ToolbarButtonBackground,
                TextColor = PrilatixColors.Text1,
                Image = ResourcesManager.GetImage("button-ico-close"),
                Text = Prilatix.Language.Translate("prilatix_default_close")
            };

            addFillBtn = new RoundedImageButton(ToolBarBottomSpacing)
            {
                BackgroundColor = PrilatixColors.ToolbarButtonBackground,
                TextColor = PrilatixColors.Text1,
                Image = ResourcesManager.GetImage("button-ico-fulfiment"),
                Text = Prilatix.Language.Translate("req_fulfillments_Fullfilment_lbl")
            };

            addTaskBtn = new RoundedImageButton(ToolBarBottomSpacing)
            {
                BackgroundColor = PrilatixColors.ToolbarButtonBackground,
                TextColor = PrilatixColors.Text1,
                Image = ResourcesManager.GetImage("button-ico-fulfiment"),
                Text = Prilatix.Language.Translate("req_task_section")
            };

            addWoBtn = new RoundedImageButton(ToolBarBottomSpacing)
            {
                BackgroundColor = PrilatixColors.ToolbarButtonBackground,
                TextColor = PrilatixColors.Text1,
                Image = ResourcesManager.GetImage("button-ico-fulfiment"),
                Text = Prilatix.Language.Translate("prilatix_work_order")
            };

            completionBtn = new RoundedImageButton(ToolBarBottomSpacing)
            {
                BackgroundColor = PrilatixColors.CompletionGreen,
                TextColor = Eto.Drawing.Colors.White,
                Image = ResourcesManager.GetImage("menu_request2"),
                Text = Prilatix.Language.Translate("prilatix_req_completion")
            };

            // Assigned both to the toolbar content and to the field, so InitAsync can clear and
            // refill this same layout.
            toolbarBottom.Content = toolbarBottomLayout = new StackLayout()
            {
                Orientation = Orientation.Horizontal,
                Height = 30,
                Items = {
                    new StackLayoutItem(closeBtn, true),
                    new StackLayoutItem(addFillBtn, true),
                    new StackLayoutItem(addTaskBtn, true),
                    new StackLayoutItem(addWoBtn, true),
                    new StackLayoutItem(completionBtn, true)
                },
                Spacing = ToolBarBottomSpacing,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                VerticalContentAlignment = VerticalAlignment.Bottom
            };
        }

        /// <summary>
        /// Handlers are attached here and removed as the same set in OnUnLoad, so a preview that is
        /// loaded again gets each handler once.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            requestPreviewPanel.OnChange += RequestPreviewPanel_OnChange;

            closeBtn.Clicked += CloseBtnClicked;

            addFillBtn.Clicked += AddFillClicked;
            addTaskBtn.Clicked += AddTaskClicked;
            addWoBtn.Clicked += AddWOClicked;
            completionBtn.Clicked += CompletionClicked;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            requestPreviewPanel.OnChange -= RequestPreviewPanel_OnChange;

            closeBtn.Clicked -= CloseBtnClicked;

            addFillBtn.Clicked -= AddFillClicked;
            addTaskBtn.Clicked -= AddTaskClicked;
            addWoBtn.Clicked -= AddWOClicked;
            completionBtn.Clicked -= CompletionClicked;

            base.OnUnLoad(e);
        }

        #endregion

        #region Events

        private void AddDiscussionClicked(object sender, EventArgs e)
        {
            // Access is refused only when both customer flags are 1. Either flag alone still opens
            // the customer discussion dialog.
            if (Object.hidden_for_customer == 1 && Object.not_for_customer == 1)
            {
                MessageBox.Show(Prilatix.Language.Translate("prilatix_default_perm_denied") + " (" + Prilatix.Language.Translate("prilatix_main_add_req_i").ToLower() + ")");

                return;
            }

            var dialog = new DialogDiscussionCustomer(Object);
            dialog.Show();
        }

        private void AddFillClicked(object sender, EventArgs e)
        {
            // A fill detail panel linked to this request's id and company is shown in a modal
            // form.
            FormObjectModal<Prilatix.Fill> formModal =
                new FormObjectModal<Prilatix.Fill>(new FillDetailPanel(-1, 3, Object.id, Object.id_company));
            formModal.Show();
        }

        private void AddNoteClicked(object sender, EventArgs e)
        {
            var dialog = new DialogDiscussionNote(Object);
            dialog.Show();
        }

        private void AddTaskClicked(object sender, EventArgs e)
        {
            // The task panel is linked to the request through TaskLink.Request and the request's
            // id.
            FormObjectModal<Prilatix.Task> formModal =
                new FormObjectModal<Prilatix.Task>(new TaskDetailPanel(-1, TaskDetailPanel.TaskLink.Request, Object.id));
            formModal.Show();
        }

        private void AddWOClicked(object sender, EventArgs e)
        {
            FormObjectModal<Prilatix.WorkOrder> formModal =
                new FormObjectModal<Prilatix.WorkOrder>(new WorkOrderDetailPanel(-1, Object.id));
            formModal.Show();
        }

        /// <summary>
        /// Discards unsaved edits by copying the repository's stored copy back into the same Object
        /// instance, so every holder of that instance sees the restored values. It then redraws and
        /// raises ObjectSaved.
        /// </summary>
        private async void CancelClicked(object sender, EventArgs e)
        {
            Prilatix.Request originalRequest = Prilatix.PrilatixRepository.GetItem<Prilatix.Request>(Object.id);

            BulkSaveDialog<Prilatix.Request, int>.CopyValues(Object, originalRequest);

            await InitAsync(Object, new CancellationTokenSource().Token);

            ObjectSaved?.Invoke(this, Object);
        }

        private void CloseBtnClicked(object sender, EventArgs e)
        {
            Close();
        }

        private async void CompletionClicked(object sender, EventArgs e)
        {
            // Only the positive action of the confirmation changes anything; cancelling leaves
            // Object as it is.
            DialogOkCancel dialog = new DialogOkCancel(Object.Header + ": " + Object.req_title,
                Prilatix.Language.Translate("prilatix_req_setToCompletedMsg"), "OK", "cancel")
            {
                PositiveAction = async () =>
                {
                    StartProgress();

                    Prilatix.ApiPortal.ApiResponse<int> response = null;

                    // Setting req_status to 80, the local save and the post to the request's own
                    // id run off the UI thread.
                    await Task.Run(() =>
                    {
                        Object.req_status = 80;

                        Object.Save();

                        response = Prilatix.ApiPortal.PostObject<int>("api/request/" + Object.id.ToString(), Object, null, null);
                    });

                    StopProgress();//on UI thread

                    string err = response.Msg.GetErr();
                    string msg = response.Msg.GetMsg();

                    // When the response message carries an error, it is shown and nothing is
                    // fetched. Object keeps status 80 and the local save already made.
                    if (!String.IsNullOrEmpty(err))
                    {
                        MessageBox.Show(err, MessageBoxType.Error);
                    }
                    else
                    {
                        // On success the server copy is fetched by the id returned in Data and
                        // copied into Object, and Object is stored in the repository before the
                        // redraw.
                        Prilatix.Request r = Prilatix.ApiPortal.Get<Prilatix.Request>("api/request/mdevice/" + response.Data.ToString(), "", "", null, true, null);

                        BulkSaveDialog<Prilatix.Request, int>.CopyValues(Object, r);

                        Prilatix.PrilatixRepository.SaveItem<Prilatix.Request>(Object, false, true);

                        await InitAsync(Object, new CancellationTokenSource().Token);

                        ObjectSaved?.Invoke(this, Object);
                    }
                }
            };

            dialog.ShowModal();
        }

        private void OpenClicked(object sender, EventArgs e)
        {
            ExpandContent();
        }

        /// <summary>
        /// Re-running InitAsync recomputes save and discard visibility from Object.mobile_sync
        /// after each change the inner panel reports.
        /// </summary>
        private async void RequestPreviewPanel_OnChange(object sender, EventArgs e)
        {
            await InitAsync(Object, new CancellationTokenSource().Token);
        }

        /// <summary>
        /// Saves locally, then posts to the server. A New request goes to the collection endpoint
        /// and any other request to its own id; the id returned in Data is used to fetch the server
        /// copy.
        /// </summary>
        private async void SaveClicked(object sender, EventArgs e)
        {
            StartProgress();

            Prilatix.ApiPortal.ApiResponse<int> requestResponse = null;

            await Task.Run(() =>
            {
                Object.Save();

                if (Object.mobile_sync == Prilatix.Enums.ObjectStatus.New)
                {
                    requestResponse = Prilatix.ApiPortal.PostObject<int>("api/request", Object, null, null);
                }
                else
                {
                    requestResponse = Prilatix.ApiPortal.PostObject<int>("api/request/" + Object.id.ToString(), Object, null, null);
                }
            });

            StopProgress();//on UI thread

            // A non-empty error is shown and Object stays as saved locally. The preview is not
            // redrawn and ObjectSaved is not raised.
            string err = requestResponse.Msg.GetErr();
            string msg = requestResponse.Msg.GetMsg();

            if (!string.IsNullOrEmpty(err))
            {
                MessageBox.Show(err, MessageBoxType.Error);
            }
            else
            {
                Prilatix.Request savedReq = Prilatix.ApiPortal.Get<Prilatix.Request>("api/request/mdevice/" + requestResponse.Data.ToString(), "", "", null, true, null);

                // The server values are copied into Object, so the displayed instance stays the
                // same object.
                BulkSaveDialog<Prilatix.Request, int>.CopyValues(Object, savedReq);

                // The fetched instance, not Object, is stored in the repository.
                Prilatix.PrilatixRepository.SaveItem<Prilatix.Request>(savedReq, false, true);

                await InitAsync(Object, new CancellationTokenSource().Token);

                ObjectSaved?.Invoke(this, Object);
            }
        }

        #endregion
    }
}
