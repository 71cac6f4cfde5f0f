/*
 * Builds the narrow, collapsed side panel of a request detail: buttons to send a discussion or
 * note, fast complete, accept and deny, plus a row of add icons for the related lists. InitLayout
 * creates every control and binds each one's visibility to the RequestDetailViewModel data
 * context. OnLoad attaches the click handlers to those controls, so InitLayout has to have run
 * first, and OnUnLoad detaches the same set. Clicks either forward to the owning
 * RequestDetailView, call the navigation service, or open a lazily created accept or deny popup
 * whose result goes to the view model. ShowDefaultMenu and ShowDiscussionMenu switch between the
 * button layout and an embedded send-discussion panel.
 */
using Prilatix;
using RenlaVio.Controls;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Services;
using RenlaVio.v2.ViewModels.Detail;
using RenlaVio.v2.Views.Detail;
using static RenlaVio.v2.Views.FormField.RequestCompletionField;
using RenlaVio.v2.Views.Minimized;
using Eto.Drawing;
using Eto.Forms;
using System;

namespace RenlaVio.v2.Views.Detail
{
    public class RequestMinimizedPanel : Views.Detail.MinimizedPanel, ISendDiscussionMinimizedPanel
    {

        /// <summary>
        /// Also used as the popup's negative horizontal offset, so a popup is shifted by -360
        /// against its button.
        /// </summary>
        private const int acceptPopupWidth = 360;
        private const int denyPopupWidth = 360;
        private RoundedImageButton acceptButton;
        private AcceptPopup acceptPopup;
        private ImageView addFill;
        private ImageView addRelatedReq;
        private ImageView addTask;
        private ImageView addWO;
        private ImageView addFile;
        private RoundedImageButton denyButton;
        private DenyPopup denyPopup;
        private Panel fastCompleteButton;
        private IRequestService requestService;
        private ImageView sendDiscussionButton;
        private ImageView sendNoteButton;
        /// <summary>
        /// Starts hidden inside the root layout; while it is shown, its Send, Cancel and Delete go
        /// to the DiscussionSection found in the detail view.
        /// </summary>
        private SendDiscussionMinimizedPanel sendDiscussionPanel;

        /// <summary>
        /// Returns null until InitLayout has created the panel.
        /// </summary>
        public Panel FastCompleteButton { get { return fastCompleteButton; } }

        public RequestMinimizedPanel()
        {
            requestService = new RequestService();
        }

        protected override void InitLayout()
        {
            base.InitLayout();

            // Accept and deny are added one right after the other in the same vertical block. They
            // share size and padding but use complementary corner values in Rounded, so together
            // they read as one rounded control.
            acceptButton = new RoundedImageButton(4, false)
            {
                Image = ResourcesManager.GetImage("ico-accept"),
                ToolTip = Language.Translate("req_status_accept"),
                BackgroundColor = PrilatixColors.NotificationBoxSuccess,
                TextColor = Colors.White,
                Size = new Size(30, 25),
                Padding = new Padding(4, 2, 8, 2),
                BoldHighlighted = false,
                Cursor = Cursors.Pointer
            };
            acceptButton.ImageBorder.Padding = new Padding(4);
            acceptButton.Rounded(6, 6, 0, 0);
            denyButton = new RoundedImageButton(4, false)
            {
                Image = ResourcesManager.GetImage("ico-deny"),
                ToolTip = Language.Translate("req_status_deny"),
                BackgroundColor = PrilatixColors.NotificationBoxError,
                TextColor = Colors.White,
                Size = new Size(30, 25),
                Padding = new Padding(4, 2, 8, 2),
                BoldHighlighted = false,
                Cursor = Cursors.Pointer,
            };
            denyButton.ImageBorder.Padding = new Padding(4);
            denyButton.Rounded(0, 0, 6, 6);

            sendDiscussionButton = new ImageView()
            {
                ToolTip = Language.Translate("prilatix_discussion_add"),
                Size = new Size(30, 30),
                Image = ResourcesManager.GetImage("ico-disc-add-customer"),
                Cursor = Cursors.Pointer,
            };

            sendNoteButton = new ImageView()
            {
                ToolTip = Language.Translate("prilatix_discussion_note_add"),
                Size = new Size(30, 30),
                Image = ResourcesManager.GetImage("ico-disc-add-solver"),
                Cursor = Cursors.Pointer,
            };
            fastCompleteButton = new Panel()
            {
                Content = new ImageView { Image = ResourcesManager.GetImage("s16.menu_request2") },
                ToolTip = Language.Translate("complete"),
                BackgroundColor = PrilatixColors.NotificationBoxSuccess,
                Size = new Size(30, 30),
                Cursor = Cursors.Pointer
            };
            fastCompleteButton.Rounded(5);
            // Holds the discussion and note buttons, followed by a one-pixel border line stretched
            // across the full width as a separator.
            StackLayout sendList = new StackLayout()
            {
                Orientation = Orientation.Horizontal,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Bottom,
                Spacing = 8,
                Padding = new Padding(0, 5, 0, 5),
            };
            sendList.Items.Add(sendDiscussionButton);
            sendList.Items.Add(sendNoteButton);
            sendList.Items.Add(new StackLayoutItem
            {
                Control = new Eto.Forms.Panel { Height = 1, BackgroundColor = PrilatixColors.DefaultBorder },
                HorizontalAlignment = HorizontalAlignment.Stretch
            });
            dynamicLayout.BeginVertical();
            dynamicLayout.Add(sendList, xscale: true, yscale: false);

            // Fast complete is placed only when the global fastSolveRequest settings exist and are
            // enabled and the user has read access to that module. When these fail, the panel is
            // still created, bound and hooked in OnLoad, but it never appears.
            if (Prilatix.PrilatixApp.Config.GlobalSettings.request.fastSolveRequest != null && Prilatix.PrilatixApp.Config.GlobalSettings.request.fastSolveRequest.enabled && Acl.Access(Acl.Modules.request_fastsolverequest, Acl.Action.Read, false))
            {
                dynamicLayout.AddCentered(fastCompleteButton, yscale: false, xscale: false);
            }

            dynamicLayout.AddCentered(acceptButton, yscale: false, xscale: false);
            dynamicLayout.AddCentered(denyButton, yscale: false, xscale: false);
            dynamicLayout.EndVertical();

            // Deny is bound to CanAccept just like accept, so the pair always shows or hides
            // together.
            fastCompleteButton.BindDataContext(c => c.Visible, (RequestDetailViewModel m) => m.CanComplete);

            acceptButton.BindDataContext(c => c.Visible, (RequestDetailViewModel m) => m.CanAccept);
            denyButton.BindDataContext(c => c.Visible, (RequestDetailViewModel m) => m.CanAccept);
            sendDiscussionButton.BindDataContext(c => c.Visible, (RequestDetailViewModel m) => m.CanSendDiscussion);
            sendNoteButton.BindDataContext(c => c.Visible, (RequestDetailViewModel m) => m.CanSendNote);

            // Opens with a border line item, so the add icons that follow sit under a separator,
            // 20 pixels below the buttons above.
            listSectionToolbar = new StackLayout()
            {
                Orientation = Orientation.Horizontal,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Bottom,
                Spacing = 10,
                Padding = new Padding(0, 20, 0, 0),
                Items = {
                    new StackLayoutItem
                    {
                        Control = new Panel { Height = 1, BackgroundColor = PrilatixColors.DefaultBorder },
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    }

                },
            };

            // Each add icon is created and bound even when access control keeps it out of the
            // toolbar. The field is therefore never null, and the handler hookup in OnLoad can run
            // without checks.
            addFill = new MinimizedAddIcon() { Size = new Size(30, 30), Image = ResourcesManager.GetImage("ico-add-fill"), ToolTip = Language.Translate("main_add_ff") };
            addFill.BindDataContext(c => c.Visible, (RequestDetailViewModel m) => m.IsFillListVisible);
            // The fulfillment icon needs create rights on either the regular or the internal
            // record module; task and work order each need their own module. The related-request
            // and file icons are added with no access check.
            if (Acl.Access(Acl.Modules.fulfillment_record, Acl.Action.Create, false) || Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Create, false))
                listSectionToolbar.Items.Add(addFill);

            addTask = new MinimizedAddIcon() { Size = new Size(30, 30), Image = ResourcesManager.GetImage("ico-add-task"), ToolTip = Language.Translate("req_task_add_lbl") };
            addTask.BindDataContext(c => c.Visible, (RequestDetailViewModel m) => m.IsTaskListVisible);
            if (Acl.Access(Acl.Modules.task_record, Acl.Action.Create, false))
                listSectionToolbar.Items.Add(addTask);

            addWO = new MinimizedAddIcon() { Size = new Size(30, 30), Image = ResourcesManager.GetImage("ico-add-wo"), ToolTip = Language.Translate("prilatix_add_wo") };
            addWO.BindDataContext(c => c.Visible, (RequestDetailViewModel m) => m.IsWorkOrderListVisible);
            if(Acl.Access(Acl.Modules.request_workorder_record, Acl.Action.Create, false))
                listSectionToolbar.Items.Add(addWO);

            addRelatedReq = new MinimizedAddIcon() { Size = new Size(30, 30), Image = ResourcesManager.GetImage("ico-add-req"), ToolTip = Language.Translate("request_to_request_relations") };
            addRelatedReq.BindDataContext(c => c.Visible, (RequestDetailViewModel m) => m.IsReqRelationListVisible);
            listSectionToolbar.Items.Add(addRelatedReq);

            // Unlike the other add icons, the file icon has no visibility binding, so it stays
            // shown whenever the panel is.
            addFile = new MinimizedAddIcon() { Size = new Size(30, 30), Image = ResourcesManager.GetImage("ico-add-file"), ToolTip = Language.Translate("attachments") };
            listSectionToolbar.Items.Add(addFile);

            dynamicLayout.BeginVertical();
            dynamicLayout.Add(listSectionToolbar, xscale: true, yscale: true);
            dynamicLayout.EndVertical();

            // Added to the root layout, not to dynamicLayout, so hiding dynamicLayout in
            // ShowDiscussionMenu leaves this panel free to be shown on its own.
            sendDiscussionPanel = new SendDiscussionMinimizedPanel { Visible = false };
            rootlayout.Items.Add(sendDiscussionPanel);
        }

        /// <summary>
        /// Switch to Default Menus
        /// </summary>
        public void ShowDefaultMenu()
        {
            sendDiscussionPanel.Visible = false;
            dynamicLayout.Visible = true;
        }

        /// <summary>
        /// Switch to Discussion/Note Menu
        /// </summary>
        public void ShowDiscussionMenu(DiscussionType discussionType)
        {
            dynamicLayout.Visible = false;
            sendDiscussionPanel.Visible = true;

            // Discussion gets the green send button and every other type, such as Note, gets the
            // blue one.
            sendDiscussionPanel.SendButton.BackgroundColor = (discussionType == DiscussionType.Discussion) ? PrilatixColors.DiscussionGreen : PrilatixColors.DiscussionBlue;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Everything attached here is removed again in OnUnLoad, so a control that is loaded
            // again does not end up with the same handler twice. The popups' Clicked handlers are
            // different: each is attached once, when its popup is created.
            acceptButton.MouseUp += AcceptButton_MouseUp;
            denyButton.MouseUp += DenyButton_MouseUp;
            sendDiscussionButton.MouseUp += SendDiscussionButton_MouseUp;
            sendNoteButton.MouseUp += SendNoteButton_MouseUp;
            fastCompleteButton.MouseUp += FastCompleteButton_MouseUp;
            addFill.MouseUp += AddFill_MouseUp;
            addTask.MouseUp += AddTask_MouseUp;
            addWO.MouseUp += AddWO_MouseUp;
            addRelatedReq.MouseUp += AddRelatedReq_MouseUp;

            sendDiscussionPanel.SendClicked += SendDiscussionPanel_SendClicked;
            sendDiscussionPanel.CancelClicked += SendDiscussionPanel_CancelClicked;
            sendDiscussionPanel.DeleteClicked += SendDiscussionPanel_DeleteClicked;
            addFile.MouseUp += AddFile_MouseUp;
        }

        private void AddFile_MouseUp(object sender, MouseEventArgs e)
        {
            // Like the other add and fast-complete handlers, this does nothing when the detail
            // view is not a RequestDetailView.
            if (DetailView is RequestDetailView viewInstance)
            {
                viewInstance.PickFile();
            }
        }

        protected override void OnUnLoad(EventArgs e)
        {
            sendDiscussionButton.MouseUp -= SendDiscussionButton_MouseUp;
            sendNoteButton.MouseUp -= SendNoteButton_MouseUp;
            acceptButton.MouseUp -= AcceptButton_MouseUp;
            denyButton.MouseUp -= DenyButton_MouseUp;
            fastCompleteButton.MouseUp -= FastCompleteButton_MouseUp;
            addFill.MouseUp -= AddFill_MouseUp;
            addTask.MouseUp -= AddTask_MouseUp;
            addWO.MouseUp -= AddWO_MouseUp;
            addRelatedReq.MouseUp -= AddRelatedReq_MouseUp;

            sendDiscussionPanel.SendClicked -= SendDiscussionPanel_SendClicked;
            sendDiscussionPanel.CancelClicked -= SendDiscussionPanel_CancelClicked;
            sendDiscussionPanel.DeleteClicked -= SendDiscussionPanel_DeleteClicked;

            addFile.MouseUp -= AddFile_MouseUp;
            base.OnUnLoad(e);
        }

        /// <summary>
        /// Runs when the accept popup reports a result. The completion only happens when both the
        /// shown object is a Request and the data context is a RequestDetailViewModel. The request
        /// is written into the event args, and the whole panel is disabled during the await so
        /// nothing else can be clicked.
        /// </summary>
        private async void Accept_Clicked(object sender, RequestBasicManager.RequestCompletionArgs e)
        {
            if (Object is Request request)
            {
                if (DataContext is RequestDetailViewModel viewModel)
                {
                    e.Request = request;
                    Enabled = false;
                    await viewModel.AcceptDenyCompletion(e);
                    Enabled = true;
                }
            }
            // Runs whether or not the completion ran, so the popup always closes and starts empty
            // the next time it opens.
            acceptPopup.IsOpen = false;
            acceptPopup.Clear();
        }

        private void AcceptButton_MouseUp(object sender, MouseEventArgs e)
        {
            // The popup is built on the first click and then reused. The null check keeps Clicked
            // subscribed only once. Its offsets, minus its 360 width and minus the button's 25
            // height, place it against the button's corner.
            if (acceptPopup == null)
            {
                acceptPopup = new AcceptPopup() { PlacementTarget = acceptButton, Width = acceptPopupWidth };
                acceptPopup.HorizontalOffset = (-acceptPopup.Width);
                acceptPopup.VerticalOffset = -acceptButton.Height;
                acceptPopup.Clicked += Accept_Clicked;
            }
            // A popup reporting Disabled is left closed, so the click is ignored.
            if (!acceptPopup.Disabled)
            {
                acceptPopup.IsOpen = true;
            }
        }
        private void AddFill_MouseUp(object sender, MouseEventArgs e)
        {
            if (DetailView is RequestDetailView viewInstance)
            {
                viewInstance.FillTab_AddClicked(sender, e);
            }
        }
        private void AddRelatedReq_MouseUp(object sender, MouseEventArgs e)
        {
            if (DetailView is RequestDetailView viewInstance)
            {
                viewInstance.ReqRelTab_AddClicked(sender, e);
            }
        }
        private void AddTask_MouseUp(object sender, MouseEventArgs e)
        {
            if (DetailView is RequestDetailView viewInstance)
            {
                viewInstance.TaskTab_AddClicked(sender, e);
            }
        }
        private void AddWO_MouseUp(object sender, MouseEventArgs e)
        {
            if (DetailView is RequestDetailView viewInstance)
            {
                viewInstance.WoTab_AddClicked(sender, e);
            }
        }

        /// <summary>
        /// Mirrors Accept_Clicked and calls the same view model method; the args from the deny
        /// popup are passed through, with the request set on them.
        /// </summary>
        private async void Deny_Clicked(object sender, RequestBasicManager.RequestCompletionArgs e)
        {
            if (Object is Request request)
            {
                if (DataContext is RequestDetailViewModel viewModel)
                {
                    e.Request = request;
                    Enabled = false;
                    await viewModel.AcceptDenyCompletion(e);
                    Enabled = true;
                }
            }
            // Closed and cleared even when the request or view model checks fail.
            denyPopup.IsOpen = false;
            denyPopup.Clear();
        }

        private void DenyButton_MouseUp(object sender, MouseEventArgs e)
        {
            if (denyPopup == null)
            {
                denyPopup = new DenyPopup() { PlacementTarget = denyButton, Width = denyPopupWidth };
                denyPopup.HorizontalOffset = (-denyPopup.Width);
                denyPopup.VerticalOffset = -denyButton.Height;
                denyPopup.Clicked += Deny_Clicked;
            }
            if (!denyPopup.Disabled)
            {
                denyPopup.IsOpen = true;
            }
        }
        private void FastCompleteButton_MouseUp(object sender, MouseEventArgs e)
        {
            if (DetailView is RequestDetailView viewInstance)
            {
                viewInstance.CompleteButton_Clicked(sender, e);
            }
        }

        private void SendDiscussionButton_MouseUp(object sender, MouseEventArgs e)
        {
            if (Object is Request request)
            {
                // Discussion and note differ only in the DiscussionType passed here; if the shown
                // object is not a Request, nothing happens.
                navigationService.AddDiscussion(request, DiscussionType.Discussion);
            }
        }

        private void SendNoteButton_MouseUp(object sender, MouseEventArgs e)
        {
            if (Object is Request request)
            {
                navigationService.AddDiscussion(request, DiscussionType.Note);
            }
        }

        private void SendDiscussionPanel_DeleteClicked(object sender, EventArgs e)
        {
            // Searches the detail view for a DiscussionSection; if none is found, the click is
            // ignored. Cancel and Send below follow the same pattern.
            var discussionSection = DetailView.FindChild<DiscussionSection>();
            if (discussionSection != null)
            {
                discussionSection.Delete();
            }
        }

        private void SendDiscussionPanel_CancelClicked(object sender, EventArgs e)
        {
            var discussionSection = DetailView.FindChild<DiscussionSection>();
            if (discussionSection != null)
            {
                discussionSection.Cancel();
            }
        }

        private void SendDiscussionPanel_SendClicked(object sender, EventArgs e)
        {
            // The send panel only relays clicks, and composing and sending are handled by the
            // DiscussionSection.
            var discussionSection = DetailView.FindChild<DiscussionSection>();
            if (discussionSection != null)
            {
                discussionSection.Send();
            }
        }
    }
}
