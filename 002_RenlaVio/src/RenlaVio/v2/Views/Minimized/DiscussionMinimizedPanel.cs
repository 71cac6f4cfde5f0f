/*
 * Builds the collapsed side strip of a discussion detail view. One column holds icon buttons for a
 * customer discussion, an internal note, cancel and, if allowed, fast completion, above a toolbar
 * with a fill-add icon. A hidden SendDiscussionMinimizedPanel sits next to it in the root layout,
 * and ShowDiscussionMenu and ShowDefaultMenu swap which of the two is visible. InitLayout must
 * build every control before OnLoad attaches handlers, and OnUnLoad detaches them. Clicks go to
 * the navigation service, to the DiscussionDetailViewModel in the data context, or through the
 * send panel's events to the DiscussionSection inside the detail view.
 */
using RenlaVio.Controls;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.Services;
using RenlaVio.v2.ViewModels.Detail;
using RenlaVio.v2.Views.Detail;
using Eto.Drawing;
using Eto.Forms;
using RenlaVio.v2.IStyle;
using System;
using System.Runtime.CompilerServices;
using Prilatix;
using static Prilatix.Enums;

namespace RenlaVio.v2.Views.Minimized
{
    /// <summary>
    /// Implements ISendDiscussionMinimizedPanel, so callers can switch this strip between its
    /// default buttons and the send/delete/cancel column.
    /// </summary>
    class DiscussionMinimizedPanel : MinimizedPanel, ISendDiscussionMinimizedPanel
    {
        private ImageView addFill;
        /// <summary>
        /// Created in the constructor and used only by AddFill_MouseUp to create fill records
        /// linked to the request.
        /// </summary>
        private IFillService fillService;
        private ImageView sendDiscussionButton;
        /// <summary>
        /// Null until InitLayout runs, so ShowDefaultMenu and ShowDiscussionMenu may only be called
        /// after layout.
        /// </summary>
        private SendDiscussionMinimizedPanel sendDiscussionPanel;
        private ImageView sendNoteButton;
        private Panel fastCompleteButton;

        public DiscussionMinimizedPanel()
        {
            this.fillService = new FillService();
        }

        public void ShowDefaultMenu()
        {
            sendDiscussionPanel.Visible = false;
            dynamicLayout.Visible = true;
        }

        public void ShowDiscussionMenu(DiscussionType discussionType)
        {
            // Hiding dynamicLayout first means only the send column shows while a discussion is
            // being written.
            dynamicLayout.Visible = false;
            sendDiscussionPanel.Visible = true;
            // Example: DiscussionType.Discussion gives a green send button, and any other type,
            // such as Note, gives a blue one.
            sendDiscussionPanel.SendButton.BackgroundColor = discussionType == DiscussionType.Discussion ? PrilatixColors.DiscussionGreen : PrilatixColors.DiscussionBlue;
        }

        protected override void InitLayout()
        {
            base.InitLayout();
            cancelButton2.Rounded(4);
            // cancelButton2 comes from the base layout, and Detach removes it from its current
            // parent so it can be re-added to this column below.
            cancelButton2.Detach();
            sendDiscussionButton = new ImageView()
            {
                ToolTip = Language.Translate("prilatix_discussion_add"),
                Size = new Size(24, 24),
                Image = ResourcesManager.GetImage("ico-disc-add-customer"),
                Cursor = Cursors.Pointer
            };
            sendNoteButton = new ImageView()
            {
                ToolTip = Language.Translate("prilatix_discussion_note_add"),
                Size = new Size(24, 24),
                Image = ResourcesManager.GetImage("ico-disc-add-solver"),
                Cursor = Cursors.Pointer
            };
            fastCompleteButton = new Panel()
            {
                Content = new ImageView()
                {
                    Image = ResourcesManager.GetImage("s16.menu_request2")
                },
                ToolTip = Language.Translate("complete"),
                BackgroundColor = PrilatixColors.NotificationBoxSuccess,
                Size = new Size(30, 30),
                Cursor = Cursors.Pointer
            };
            fastCompleteButton.Rounded(5);
            // Even when the button is added, it stays hidden unless the view model reports
            // CanCompleteRequest.
            fastCompleteButton.BindDataContext(c => c.Visible, (DiscussionDetailViewModel m) => m.CanCompleteRequest);

            dynamicLayout.BeginVertical(padding: new Padding(5, 10, 5, 0), spacing: new Size(3, 3));
            dynamicLayout.AddCentered(sendDiscussionButton);
            dynamicLayout.AddCentered(sendNoteButton);
            dynamicLayout.AddCentered(cancelButton2);
            // A missing fastSolveRequest section makes `?.enabled == true` false, so the
            // fast-complete button needs both the setting and read access.
            if (PrilatixApp.Config.GlobalSettings.request.fastSolveRequest?.enabled == true && Acl.Access(Acl.Modules.request_fastsolverequest, Acl.Action.Read))
            {
                dynamicLayout.AddCentered(fastCompleteButton);
            }
            // The expanding space takes the leftover height and keeps the buttons packed at the
            // top.
            dynamicLayout.AddSpace(true, true);
            dynamicLayout.EndVertical();

            listSectionToolbar = new StackLayout()
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Spacing = 10,
                Padding = new Padding(0, 20, 0, 0),
                Items =
                {
                    new StackLayoutItem()
                    {
                        // A 1-pixel-high panel stretched across the width, drawn as a separator
                        // above the fill icon.
                        Control = new Panel()
                        {
                            Height = 1,
                            BackgroundColor = PrilatixColors.DefaultBorder,
                        },
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    }
                }
            };
            addFill = new ImageView()
            {
                Size = new Size(30, 30),
                Image = ResourcesManager.GetImage("ico-add-fill"),
                ToolTip = Language.Translate("main_add_ff")
            };

            // Visibility follows IsFillListVisible on the view model, independent of the
            // permission check below.
            addFill.BindDataContext(c => c.Visible, (DiscussionDetailViewModel m) => m.IsFillListVisible);
            // Without create rights for either fill module, the toolbar holds only the separator.
            if (Acl.Access(Acl.Modules.fulfillment_record, Acl.Action.Create) || Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Create))
            {
                listSectionToolbar.Items.Add(addFill);
            }

            dynamicLayout.BeginVertical();
            dynamicLayout.Add(listSectionToolbar, true, true);
            dynamicLayout.EndVertical();

            sendDiscussionPanel = new SendDiscussionMinimizedPanel()
            {
                Visible = false
            };
            // Added to rootlayout beside dynamicLayout rather than inside it, so toggling the two
            // Visible flags swaps whole columns.
            rootlayout.Items.Add(sendDiscussionPanel);
            
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            addFill.MouseUp += AddFill_MouseUp;
            // The send panel's three events are routed to the DiscussionSection handlers below.
            this.sendDiscussionPanel.SendClicked += new EventHandler(this.SendDiscussionPanel_SendClicked);
            this.sendDiscussionPanel.CancelClicked += new EventHandler(this.SendDiscussionPanel_CancelClicked);
            this.sendDiscussionPanel.DeleteClicked += new EventHandler(this.SendDiscussionPanel_DeleteClicked);
            sendDiscussionButton.MouseUp += SendDiscussionButton_MouseUp;
            sendNoteButton.MouseUp += SendNoteButton_MouseUp;
            fastCompleteButton.MouseUp += FastCompleteButton_MouseUp;
        }

        private void FastCompleteButton_MouseUp(object sender, MouseEventArgs e)
        {
            // With notify enabled, a menu lets the user choose: the first item passes true (block
            // notification), the second passes false. Otherwise the request completes with
            // notifications blocked.
            if (DataContext is DiscussionDetailViewModel dd && PrilatixApp.Config.GlobalSettings.request.fastSolveRequest.notify)
            {
                new ContextMenu()
                {
                    Items =
                    {
                        {new Eto.Forms.Command((se,e2) => FastCompleteRequest(true))
                        {
                            MenuText = Language.Translate("block_notification")
                        },0},
                        {new Eto.Forms.Command((se,e2) => FastCompleteRequest(false))
                        {
                            MenuText = Language.Translate("allow_notification")
                        },0}
                    }
                }.Show(sender as Control);
            }
            else
            {
                FastCompleteRequest(true);
            }
        }

        protected override void OnUnLoad(EventArgs e)
        {
            // Each removal mirrors a subscription in OnLoad; a new EventHandler over the same
            // target and method compares equal, so it removes the original.
            addFill.MouseUp -= AddFill_MouseUp;
            this.sendDiscussionPanel.SendClicked -= new EventHandler(this.SendDiscussionPanel_SendClicked);
            this.sendDiscussionPanel.CancelClicked -= new EventHandler(this.SendDiscussionPanel_CancelClicked);
            this.sendDiscussionPanel.DeleteClicked -= new EventHandler(this.SendDiscussionPanel_DeleteClicked);
            sendDiscussionButton.MouseUp -= SendDiscussionButton_MouseUp;
            sendNoteButton.MouseUp -= SendNoteButton_MouseUp;
            fastCompleteButton.MouseUp -= FastCompleteButton_MouseUp;

            base.OnUnLoad(e);
        }

        private void AddFill_MouseUp(object sender, MouseEventArgs e)
        {
            // Does nothing unless the data context is a DiscussionDetailViewModel with a request.
            if (this.DataContext is DiscussionDetailViewModel dd && dd.Request != null)
                {
                    // A missing fill or internal config section counts as disabled.
                    bool fillIntAllowed = PrilatixApp.Config.GlobalSettings.fill?._internal?.enabled ?? false;
                    var menu = new ContextMenu();                    
                    if (Acl.Access(Acl.Modules.fulfillment_record_general, Acl.Action.Create))
                    {
                        // Creates an invoice-type fill for the request's company and request, then
                        // opens it only if creation returned a record.
                        Eto.Forms.Command fullAdd = new Eto.Forms.Command(async (s, a) =>
                        {
                            BaseFill bf = await this.fillService.CreateInvoice(FillLink.Request, dd.Request.id_company, dd.Request.id);
                            if (bf != null)
                                await this.navigationService.OpenObject(bf);
                        })
                        {
                            MenuText = Language.Translate("req_fulfillments_listControladd_lbl")
                        };
                        menu.Items.Add(fullAdd);
                    }
                    // Both checks are needed for the internal option: create access and the
                    // internal fill setting.
                    if (Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Create) & fillIntAllowed)
                    {
                        Eto.Forms.Command miniAdd = new Eto.Forms.Command(async (s, a) =>
                        {
                            BaseFill bf = await this.fillService.CreateInternal(FillLink.Request, 0, dd.Request.id_company, dd.Request.id);
                            if (bf != null)
                                await this.navigationService.OpenObject(bf);
                        }) { MenuText = Language.Translate("req_fulfillments_internalListControladd_lbl")};
                        menu.Items.Add(miniAdd);
                    }

                    // Example: with only one permitted option, its command runs at once with no
                    // menu; with both, the menu is shown; with none, nothing happens.
                    if (menu.Items.Count == 1)
                    {
                        menu.Items[0].Command.Execute(null);
                    }
                    else if (menu.Items.Count > 1)
                    {
                        menu.Show(sender as Control);
                    }
                }
        }

        private void SendDiscussionPanel_CancelClicked(object sender, EventArgs e)
        {
            // If the detail view contains no DiscussionSection, the click is ignored.
            this.DetailView.FindChild<DiscussionSection>()?.Cancel();
        }

        private void SendDiscussionPanel_DeleteClicked(object sender, EventArgs e)
        {
            this.DetailView.FindChild<DiscussionSection>()?.Delete();
        }

        private void SendDiscussionPanel_SendClicked(object sender, EventArgs e)
        {
            this.DetailView.FindChild<DiscussionSection>()?.Send();
        }

        private void SendDiscussionButton_MouseUp(object sender, MouseEventArgs e)
        {
            // Only acts when Object is a Discussion whose Request is set; the new entry is opened
            // through the navigation service.
            if (this.Object is Discussion obj && obj.Request != null)
            {
                this.navigationService.AddDiscussion(obj.Request, DiscussionType.Discussion);
            }
            
        }

        private void SendNoteButton_MouseUp(object sender, MouseEventArgs e)
        {
            if (this.Object is Discussion obj && obj.Request != null)
            {
                navigationService.AddDiscussion(obj.Request, DiscussionType.Note);
            }
        }

        private void SetButtonsVisibility()
        {
            // Request is null when Object is not a Discussion, which hides both buttons.
            Request request = (Object as Discussion)?.Request;
            // The customer discussion button needs a request shown to the customer (both hidden
            // flags 0), create access, and a mobile_sync status other than New.
            sendDiscussionButton.Visible = request != null && request.hidden_for_customer == 0 && request.not_for_customer == 0 && Acl.Access(Acl.Modules.request_discussion_customer, Acl.Action.Create) && request.mobile_sync != Prilatix.Enums.ObjectStatus.New;
            // The internal note button skips the customer-visibility flags but keeps the access
            // and mobile_sync checks.
            sendNoteButton.Visible = request != null && Acl.Access(Acl.Modules.request_discussion_internal, Acl.Action.Create) && request.mobile_sync != Prilatix.Enums.ObjectStatus.New;
        }
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == nameof(Object))
            {
                // Application.Instance.Invoke runs SetButtonsVisibility on the UI thread, because
                // it sets control properties.
                Application.Instance.Invoke(SetButtonsVisibility);
            }
        }

        private async void FastCompleteRequest(bool blockNotify)
        {
            // Checks dd.Object.Request and passes the blockNotify choice from the menu straight to
            // the view model.
            if (this.DataContext is DiscussionDetailViewModel dd && dd.Object.Request != null)
            {
                await dd.FastComplete(dd.Object.Request, blockNotify);
            }
        }
    }
}
