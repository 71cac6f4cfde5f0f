/*
 * Shows one request's discussion thread in a single sub-layout, and builds the request, discussion
 * list, toolbar controls and commands lazily the first time each is read. The constructor loads
 * the hotkeys and calls InitView. SyncObject then fetches the request from the API with lock=true,
 * rebuilds the field managers and, when online, refreshes the locally stored discussions before
 * calling AfterSync. Toolbar buttons, the actions context menu and modifier hotkeys all run the
 * same cached Commands. Each command stops with a message while IsLocked is set and the request
 * implements ILockable. After the first resize the view scrolls to the discussion whose id was
 * passed in.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio
{
    public class DiscussionDetailPanel : MainDetailPanel<Request>
    {
        /// <summary>
        /// Id of the discussion to bring into view. It is handed to
        /// RequestDiscussionManager.ScrollTo once, after the first resize.
        /// </summary>
        public int discussion_id;

        private Panel _closeBtn;

        private Command _completeRequest;

        private CellSubLayout _discussion;

        /// <summary>
        /// Cached thread for the request. Null means the next read of Discussions reloads it
        /// through DiscussionManager.
        /// </summary>
        private List<Discussion> _discussions;

        private Command _changeSolver;

        private Command _changeStatus;

        private Command _changeTags;

        private ImageView _reqActions;

        /// <summary>
        /// Loaded once in the constructor. It serves both OnKeyDown dispatch and the shortcut text
        /// that getHotkey puts into menu labels.
        /// </summary>
        private List<DialogHotkeys.HotkeyJson> hotkeys;

        /// <summary>
        /// Both managers stay null until InitManagers runs. Every command or menu path that reads
        /// Solver, Status or Tags therefore needs SyncObject or InitManagers to have run first.
        /// </summary>
        private RequestAdvancedManager RequestAdvancedManager;

        private RequestBasicManager RequestBasicManager;

        public override Acl.Modules AclModule
        {
            get
            {
                return Acl.Modules.request_tab_discussion;
            }
        }

        /// <summary>
        /// Created on first read and then reused. SubLayouts and FullscreenModeChanged reach the
        /// discussion view through this property, so they share one instance.
        /// </summary>
        public CellSubLayout Discussion
        {
            get
            {
                if (this._discussion == null)
                {
                    this._discussion = new CellSubLayout(Language.Translate("req_discussion_section"))
                    {
                        TabPosition = DetailSubLayout.TabMode.Right
                    };
                    // This assignment overrides the Right value set in the initializer, so the tab
                    // ends up on the left.
                    this._discussion.TabPosition = DetailSubLayout.TabMode.Left;
                    CellSubLayout cellSubLayout = this._discussion;
                    // The manager gets this panel and the sub-layout's Layout cast with 'as',
                    // which gives null if that layout is not a StackLayout.
                    cellSubLayout.CellManager = new RequestDiscussionManager(this, cellSubLayout.Layout as StackLayout);
                    // In Eto a size of -1 means automatic, so the subtitle grows to fit a long
                    // request title.
                    this._discussion.SubTitle.Height = -1;
                    // Reading Object here loads the request from the local repository if it has
                    // not been loaded yet.
                    this._discussion.SubTitle.Text = this.Object.Header + ": " + this.Object.req_title;
                }
                return this._discussion;
            }
        }

        public List<Discussion> Discussions
        {
            get
            {
                if (this._discussions == null)
                {
                    this._discussions = DiscussionManager.Get(this.Id_obj);
                }
                return this._discussions;
            }
            set
            {
                this._discussions = value;
            }
        }

        public override Request Object
        {
            get
            {
                if (this._object == null)
                {
                    // Lookup in the local repository by Id_obj. Code that sets Object to null,
                    // such as the accept and deny dialogs, forces a fresh load on the next read.
                    this._object = PrilatixRepository.GetItem<Request>(this.Id_obj);
                }
                return this._object;
            }
            set
            {
                this._object = value;
            }
        }

        protected override List<DetailSubLayout> SubLayouts
        {
            get
            {
                // The panel has exactly one sub-layout, the discussion section.
                if (this._subLayouts == null)
                {
                    this._subLayouts = new List<DetailSubLayout>
                    {
                        this.Discussion
                    };
                }
                return this._subLayouts;
            }
        }

        protected override int TableId
        {
            get
            {
                return 7;
            }
        }

        private Panel CloseBtn
        {
            get
            {
                if (this._closeBtn == null)
                {
                    Panel panel = this._closeBtn = new Panel
                    {
                        BackgroundColor = Brushes.Gray.Color,
                        Size = new Size(30, 30),
                        ToolTip = Language.Translate("prilatix_default_close")
                    };
                    panel.Style = "rounded";
                    panel.Padding = new Padding(2);
                    ImageView content = new ImageView
                    {
                        Image = Bitmap.FromResource("RenlaVio.Resources.fa.small22.close.png"),
                        ToolTip = Language.Translate("prilatix_default_close")
                    };
                    this._closeBtn.Content = content;
                    // The close action fires on MouseUp, not on a click event, and goes through
                    // OnBackPressed so the base panel handles leaving the page.
                    this._closeBtn.MouseUp += delegate (object s, MouseEventArgs e)
                    {
                        this.OnBackPressed();
                    };
                }
                return this._closeBtn;
            }
        }

        private Command CompleteRequest
        {
            get
            {
                if (this._completeRequest == null)
                {
                    // Built once and reused by the toolbar button, the hotkey handler and any
                    // later calls.
                    this._completeRequest = new Command(delegate (object sender2, EventArgs e2)
                    {
                        // The lock check comes before the confirmation dialog, so a locked request
                        // never reaches the API call.
                        if (this.IsLocked && this.Object as ILockable != null)
                        {
                            MessageBox.Show(Language.Translate("request_locked_by") + " " + (this.Object as ILockable).recordLock.user_name, (MessageBoxType)2);
                            return;
                        }
                        new DialogOkCancel(Language.Translate("prilatix_req_setToCompletedMsg"), this.Object.Header + ": " + this.Object.req_title, "OK", "cancel")
                        {
                            PositiveAction = delegate
                            {
                                DialogProgressBar progressBar = new DialogProgressBar(Language.Translate("prilatix_sebding_request_lbl"));
                                // ShowModalAsync lets execution go on to start the background task
                                // while the progress dialog stays up.
                                progressBar.ShowModalAsync();
                                Task.Factory.StartNew(delegate
                                {
                                    // The status value 80 is written into the cached request, and
                                    // the whole object is then posted. If the refetch below
                                    // returns null, Object keeps this local change but is not
                                    // saved to the repository.
                                    this.Object.req_status = 80;
                                    ApiPortal.ApiResponse<int> apiResponse = ApiPortal.PostObject<int>("api/request/" + this.Object.id.ToString(), this.Object, null, null);
                                    // A fresh copy from the server replaces the cached object and
                                    // is saved locally. Later reads of Object then reflect the
                                    // server's state, not the posted one.
                                    Request request = ApiPortal.Get<Request>("api/request/mdevice/" + this.Object.id.ToString(), "", "", null, false, null);
                                    if (request != null)
                                    {
                                        this.Object = request;
                                        PrilatixRepository.SaveItem<Request>(this.Object, false, true);
                                    }
                                    // Dialogs must be shown on the UI thread, so the result
                                    // handling is marshalled back from the worker task.
                                    Application.Instance.Invoke(delegate
                                    {
                                        progressBar.Close();
                                        ValroRo.InovaMsg msg = apiResponse.Msg;
                                        // When the response carries no message the progress dialog
                                        // just closes. Otherwise an error text takes precedence,
                                        // and the success message is shown only when the error
                                        // text is empty.
                                        if (msg != null)
                                        {
                                            string text = msg.GetErr();
                                            string msg2 = msg.GetMsg();
                                            if (!string.IsNullOrEmpty(text))
                                            {
                                                MessageBox.Show(text, MessageBoxType.Information);
                                                return;
                                            }
                                            MessageBox.Show(msg2, Language.Translate("prilatix_request_completed"), MessageBoxType.Information);
                                        }
                                    });
                                });
                            }
                        }.ShowModal();
                    })
                    {
                        MenuText = Language.Translate("prilatix_req_completion")
                    };
                }
                return this._completeRequest;
            }
        }

        /// <summary>
        /// The menu text is fixed at first read. For example, a solver title of "Solver•" with a
        /// stored hotkey of modifier "Control" and key "S" gives "Solver (Control + S)". With no
        /// stored hotkey it gives "Solver ()".
        /// </summary>
        private Command ChangeSolver
        {
            get
            {
                if (this._changeSolver == null)
                {
                    this._changeSolver = new Command(delegate (object s, EventArgs e)
                    {
                        if (this.IsLocked && this.Object as ILockable != null)
                        {
                            MessageBox.Show(Language.Translate("request_locked_by") + " " + (this.Object as ILockable).recordLock.user_name, (MessageBoxType)2);
                            return;
                        }
                        // The dialog edits whichever field object the manager exposes, so the same
                        // dialog type serves solver, status and tags.
                        new RequestChangeFieldDialog(this, this.RequestBasicManager.Solver).ShowModal();
                    })
                    {
                        MenuText = this.RequestBasicManager.Solver.Title.Replace("•", "") + " (" + this.getHotkey("req_request_solver_lbl") + ")"
                    };
                }
                return this._changeSolver;
            }
        }

        private Command ChangeStatus
        {
            get
            {
                if (this._changeStatus == null)
                {
                    this._changeStatus = new Command(delegate (object s, EventArgs e)
                    {
                        if (this.IsLocked && this.Object as ILockable != null)
                        {
                            MessageBox.Show(Language.Translate("request_locked_by") + " " + (this.Object as ILockable).recordLock.user_name, (MessageBoxType)2);
                            return;
                        }
                        new RequestChangeFieldDialog(this, this.RequestBasicManager.Status).ShowModal();
                    })
                    {
                        // No Eto shortcut is bound to the command. The key is handled only by
                        // OnKeyDown's lookup in the hotkey list.
                        MenuText = this.RequestBasicManager.Status.Title.Replace("•", "") + " (" + this.getHotkey("req_request_status_lbl") + ")",
                        Shortcut = Keys.None
                    };
                }
                return this._changeStatus;
            }
        }

        private Command ChangeTags
        {
            get
            {
                if (this._changeTags == null)
                {
                    this._changeTags = new Command(delegate (object s, EventArgs e)
                    {
                        if (this.IsLocked && this.Object as ILockable != null)
                        {
                            MessageBox.Show(Language.Translate("request_locked_by") + " " + (this.Object as ILockable).recordLock.user_name, (MessageBoxType)2);
                            return;
                        }
                        new RequestChangeFieldDialog(this, this.RequestAdvancedManager.Tags).ShowModal();
                    })
                    {
                        MenuText = this.RequestAdvancedManager.Tags.Title.Replace("•", "") + " (" + this.getHotkey("prilatix_default_tags") + ")",
                        Shortcut = Keys.None
                    };
                }
                return this._changeTags;
            }
        }

        private ImageView ReqActions
        {
            get
            {
                if (this._reqActions == null)
                {
                    // Clicking this icon builds a new context menu each time in
                    // _reqActions_MouseDown.
                    this._reqActions = new ImageView
                    {
                        Image = Bitmap.FromResource("RenlaVio.Resources.fa_gray.medium.bars.png")
                    };
                    this._reqActions.MouseDown += this._reqActions_MouseDown;
                }
                return this._reqActions;
            }
        }

        /// <summary>
        /// Ensures that only the first resize triggers the delayed scroll to the target discussion.
        /// </summary>
        private bool firstScroll = true;

        /// <summary>
        /// Id_obj and hotkeys are assigned before InitView because the lazy Object and Discussions
        /// properties and getHotkey read them.
        /// </summary>
        public DiscussionDetailPanel(SectionPanel<Request> sectionPanel, int req_id, int disc_id) : base(sectionPanel)
        {
            this.Id_obj = req_id;
            this.discussion_id = disc_id;
            this.hotkeys = DialogHotkeys.LoadHotkeys();
            this.InitView();
        }

        /// <summary>
        /// base.AfterResize runs on every resize, but the scroll runs only on the first one. The
        /// 100 ms wait here plus 30 ms inside ScrollTo gives the layout about 130 ms to settle.
        /// </summary>
        public async override void AfterResize()
        {
            base.AfterResize();
            if (this.firstScroll)
            {
                this.firstScroll = false;
                await Task.Delay(100);
                this.ScrollTo();
            }
        }

        /// <summary>
        /// The panel is read-only exactly when the record is locked.
        /// </summary>
        public override bool CheckReadOnly()
        {
            return this.IsLocked;
        }

        public override void InitBottomBar()
        {
            base.InitBottomBar();
            this.DetailLayout.SupportsBottomToolbar = true;
            // The expanding empty item takes up the free width, which pushes EditInfo to the far
            // end of the bottom toolbar.
            this.DetailLayout.ToolbarBottom.Items.Add(new StackLayoutItem
            {
                Expand = true
            });
            this.DetailLayout.ToolbarBottom.Items.Add(this.EditInfo);
        }

        public void InitManagers()
        {
            // Both managers are built from the current Object. SyncObject calls this again after
            // replacing Object, so they do not keep the old instance.
            this.RequestBasicManager = new RequestBasicManager(this.Object);
            this.RequestAdvancedManager = new RequestAdvancedManager(this.Object);
        }

        public override string InitTitle()
        {
            // An empty title is returned without touching the UI when there is nothing to show or
            // no layout to show it in.
            if (this.Object == null || this.DetailLayout == null)
            {
                return "";
            }
            string title = "";
            try
            {
                // For a company named "Alpha" and a request header "#12" this gives "Alpha - #12".
                // Any exception, including a missing company, falls back to the section label.
                title = PrilatixRepository.GetItem<Company>(this.Object.id_company).name + " - " + this.Object.Header;
            }
            catch
            {
                title = Language.Translate("req_discussion_section");
            }
            // The UI update is marshalled through Application.Instance.Invoke, while the computed
            // title is still returned to the caller directly.
            Application.Instance.Invoke(delegate
            {
                this.DetailLayout.DetailTitle.Text = title;
                if (this.sectionPanel != null)
                {
                    this.sectionPanel.SetDesktopPageValues(title);
                }
            });
            return title;
        }

        /// <summary>
        /// Only chords with a modifier are checked. A match compares strings, so Ctrl+S compares
        /// "Control" and "S" against the stored modifier and key. Every matching entry is acted on,
        /// and each action is also gated on its field being enabled or the request being
        /// completable.
        /// </summary>
        public override void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Modifiers != Keys.None)
            {
                using (List<DialogHotkeys.HotkeyJson>.Enumerator enumerator = this.hotkeys.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        DialogHotkeys.HotkeyJson hotkey = enumerator.Current;
                        if (hotkey.modifier == e.Modifiers.ToString() && hotkey.key == e.Key.ToString())
                        {
                            string hotkey_ref = hotkey.hotkey_ref;
                            if (hotkey_ref != null)
                            {
                                if (!(hotkey_ref == "prilatix_req_completion"))
                                {
                                    if (!(hotkey_ref == "req_request_solver_lbl"))
                                    {
                                        if (!(hotkey_ref == "req_request_status_lbl"))
                                        {
                                            if (hotkey_ref == "prilatix_default_tags")
                                            {
                                                if (this.RequestAdvancedManager.Tags.IsEnabled)
                                                {
                                                    this.ChangeTags.Execute();
                                                }
                                            }
                                        }
                                        else if (this.RequestBasicManager.Status.IsEnabled)
                                        {
                                            this.ChangeStatus.Execute();
                                        }
                                    }
                                    else if (this.RequestBasicManager.Solver.IsEnabled)
                                    {
                                        this.ChangeSolver.Execute();
                                    }
                                }
                                else if (this.Object.CanComplete)
                                {
                                    this.CompleteRequest.Execute();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The panel has no form of its own to save; new discussion entries are saved by their
        /// dialogs.
        /// </summary>
        public override ValroRo.InovaMsg Post()
        {
            return null;
        }

        public override void PostSuccess()
        {
        }

        public override void RefreshLists()
        {
        }

        /// <summary>
        /// async void, so callers do not wait for the scroll. The cast assumes the discussion cell
        /// manager is the RequestDiscussionManager created in the Discussion property.
        /// </summary>
        public async void ScrollTo()
        {
            await Task.Delay(30);
            (this.Discussion.CellManager as RequestDiscussionManager).ScrollTo(this.discussion_id);
        }

        public override void SyncObject()
        {
            // The lock=true query is sent with the panel's cancellation token. The returned
            // request replaces Object and is used right away by InitManagers below.
            this.Object = ApiPortal.Get<Request>("api/request/mdevice/" + this.Object.id.ToString(), "", "lock=true", null, true, this.tokenSource);
            this.ObjectSynced = true;
            this.InitManagers();
            // The timestamp and sync state are taken from the freshly fetched request and passed
            // to AfterSync after the discussions have been refreshed.
            DateTime uPDATED_AT = this.Object.UPDATED_AT;
            Enums.ObjectStatus mobile_sync = this.Object.mobile_sync;
            if (InternetAccess.HasInternetAccess)
            {
                // Discussions are fetched only when online. A null result leaves the existing
                // cache unchanged.
                List<Discussion> list = ApiPortal.GetList<Discussion>("api/request/discussion/mdevice/" + this.Id_obj.ToString() + "?fieldset=request", "", "", null, this.tokenSource, false);
                if (list != null)
                {
                    // The list is first stored in the local repository and then read back through
                    // DiscussionManager, so the panel always shows the locally stored thread.
                    PrilatixRepository.SaveItems<Discussion>(list, false);
                    this.Discussions = DiscussionManager.Get(this.Id_obj);
                }
            }
            this.AfterSync(uPDATED_AT, mobile_sync);
        }

        protected override void DisposeManagers()
        {
            // The backing field is passed, not the property, so disposing does not create a
            // discussion layout that was never built.
            this.DisposeManager(this._discussion);
        }

        protected override void FullscreenModeChanged(object sender, EventArgs e)
        {
            // Re-initialising the cell manager rebuilds the cells for the new fullscreen layout.
            this.Discussion.CellManager.Init();
        }

        protected override void InitControls()
        {
            // Both toolbars are cleared first, so calling this again rebuilds the buttons from the
            // request's current flags without duplicates.
            this.DetailLayout.Toolbar2.Items.Clear();
            this.DetailLayout.ToolbarLayout.Items.Clear();
            this.DetailLayout.Toolbar2.Items.Add(new StackLayoutItem
            {
                Control = new Panel
                {
                    Width = 5
                },
                Expand = true
            });
            // The customer-visible discussion button appears only when neither customer-hiding
            // flag is set, the user may create customer discussions, and the request is not in the
            // New sync state.
            if (this.Object.hidden_for_customer == 0 && this.Object.not_for_customer == 0 && Acl.Access(Acl.Modules.request_discussion_customer, Acl.Action.Create, false) && this.Object.mobile_sync != Enums.ObjectStatus.New)
            {
                this.DetailLayout.Toolbar2.Items.Add(RenlaVio.DetailLayout.GenerateMenuItem(Language.Translate("prilatix_discussion_add"), "RenlaVio.Resources.fa.small.edit.png", ColorHelper.DiscussionGreen, delegate
                {
                    // The flags are checked again at click time because Object may have been
                    // replaced since the toolbar was built.
                    if (this.Object.hidden_for_customer == 1 && this.Object.not_for_customer == 1)
                    {
                        MessageBox.Show(Language.Translate("prilatix_default_perm_denied") + " (" + Language.Translate("prilatix_main_add_req_i").ToLower() + ")", MessageBoxType.Information);
                        return;
                    }
                    DialogDiscussionCustomer dialogDiscussionCustomer = new DialogDiscussionCustomer(this.Object);
                    // Delegate.Combine keeps any handlers already attached. After a save, the
                    // discussions are reloaded on a worker thread and the view is refreshed on the
                    // UI thread.
                    dialogDiscussionCustomer.SavePressed = (EventHandler)Delegate.Combine(dialogDiscussionCustomer.SavePressed, new EventHandler(delegate (object sender2, EventArgs e2)
                    {
                        Task.Factory.StartNew(delegate
                        {
                            this.Discussions = DiscussionManager.Get(this.Id_obj);
                            Application.Instance.Invoke(new Action(this.Discussion.Refresh));
                        });
                    }));
                    dialogDiscussionCustomer.Show();
                }));
            }
            // Internal notes need only the create permission and a request that is not New,
            // without the customer-visibility checks.
            if (Acl.Access(Acl.Modules.request_discussion_internal, Acl.Action.Create, false) && this.Object.mobile_sync != Enums.ObjectStatus.New)
            {
                this.DetailLayout.Toolbar2.Items.Add(RenlaVio.DetailLayout.GenerateMenuItem(Language.Translate("prilatix_discussion_note_add"), "RenlaVio.Resources.fa.small.edit.png", ColorHelper.DiscussionBlue, delegate
                {
                    DialogDiscussionNote dialogDiscussionNote = new DialogDiscussionNote(this.Object);
                    dialogDiscussionNote.SavePressed = (EventHandler)Delegate.Combine(dialogDiscussionNote.SavePressed, new EventHandler(delegate (object sender2, EventArgs e2)
                    {
                        Task.Factory.StartNew(delegate
                        {
                            this.Discussions = DiscussionManager.Get(this.Id_obj);
                            Application.Instance.Invoke(new Action(this.Discussion.Refresh));
                        });
                    }));
                    dialogDiscussionNote.Show();
                }));
            }
            // Customers never get the actions menu. Easyclick users get it only if they also hold
            // the operator, solver or admin role.
            if (!PrilatixApp.Config.User.Is_customer && (!PrilatixApp.Config.User.Is_easyclick || PrilatixApp.Config.User.Is_operator || PrilatixApp.Config.User.Is_solver || PrilatixApp.Config.User.Is_admin))
            {
                this.DetailLayout.ToolbarLayout.Items.Add(this.ReqActions);
                this.DetailLayout.ToolbarLayout.Items.Add(new Panel
                {
                    Width = 5
                });
            }
            if (this.Object.CanComplete)
            {
                this.DetailLayout.ToolbarLayout.Items.Add(RenlaVio.DetailLayout.GenerateMenuItem(Language.Translate("complete") + " (" + this.getHotkey("prilatix_req_completion") + ")", "RenlaVio.Resources.fa.small.check-circle-o.png", ColorHelper.CdeskOrange, delegate
                {
                    this.CompleteRequest.Execute();
                }));
            }
            // The close button is added last in every case, so it always sits at the end of the
            // toolbar.
            this.DetailLayout.ToolbarLayout.Items.Add(this.CloseBtn);
        }

        private void _reqActions_MouseDown(object sender, MouseEventArgs e)
        {
            ContextMenu contextMenu = new ContextMenu();
            string text = this.Object.req_title;
            // Titles over 20 characters keep their first 19 followed by "..". A 25-character title
            // becomes 21 characters, while a title of exactly 20 characters is shown whole.
            if (text.Length > 20)
            {
                text = text.Substring(0, 19) + "..";
            }
            // A disabled item with an empty handler serves only as a non-clickable header naming
            // the request.
            Command command = new Command(delegate (object sender2, EventArgs e2)
            {
            })
            {
                MenuText = this.Object.Header + ": " + text,
                Enabled = false
            };
            contextMenu.Items.Add(command, 0);
            Command command2 = new Command(async delegate (object sender2, EventArgs e2)
            {
                // Opens the full request detail for the same id as a modal page through the
                // navigation service.
                RequestDetailPanel obj = new RequestDetailPanel(this.Id_obj, "", "", 0, 0);
                await this.navigationService.NavigateToObjectModal<Request>(obj);
            })
            {
                MenuText = Language.Translate("req_request_section")
            };
            contextMenu.Items.Add(command2, 0);
            // Accept and deny appear only when the request can be accepted. Closing either dialog
            // clears Object, so the next read reloads it from the repository.
            if (this.Object.CanAccept)
            {
                Command command2b = new Command(delegate (object sender2, EventArgs e2)
                {
                    ReqCompletionDialog reqCompletionDialog = new ReqCompletionDialog(this.Object, Request.RequestCompletion.CompletionAction.Accept);
                    reqCompletionDialog.Closed += delegate (object s2, EventArgs e3)
                    {
                        this.Object = null;
                    };
                    reqCompletionDialog.ShowModal();
                })
                {
                    MenuText = Language.Translate("req_status_accept")
                };
                contextMenu.Items.Add(command2b, 0);
                Command command2c = new Command(delegate (object sender2, EventArgs e2)
                {
                    ReqCompletionDialog reqCompletionDialog = new ReqCompletionDialog(this.Object, Request.RequestCompletion.CompletionAction.Deny);
                    reqCompletionDialog.Closed += delegate (object s2, EventArgs e3)
                    {
                        this.Object = null;
                    };
                    reqCompletionDialog.ShowModal();
                })
                {
                    MenuText = Language.Translate("req_status_deny")
                };
                contextMenu.Items.Add(command2c, 0);
            }
            // These items read the managers, so the menu needs InitManagers to have run before the
            // icon is clicked.
            if (this.RequestBasicManager.Solver.IsEnabled)
            {
                contextMenu.Items.Add(this.ChangeSolver, 0);
            }
            if (this.RequestBasicManager.Status.IsEnabled)
            {
                contextMenu.Items.Add(this.ChangeStatus, 0);
            }
            if (this.RequestAdvancedManager.Tags.IsEnabled)
            {
                contextMenu.Items.Add(ChangeTags, 0);
            }
            contextMenu.Show(ReqActions);
        }

        /// <summary>
        /// Returns the first entry whose reference matches, formatted as modifier, " + ", key. It
        /// returns an empty string when hotkeys is null or nothing matches.
        /// </summary>
        private string getHotkey(string hotkeyRef)
        {
            if (this.hotkeys != null)
            {
                using (List<DialogHotkeys.HotkeyJson>.Enumerator enumerator = this.hotkeys.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        DialogHotkeys.HotkeyJson hotkey = enumerator.Current;
                        if (hotkey.hotkey_ref == hotkeyRef)
                        {
                            return string.Concat(new object[]
                            {
                                hotkey.modifier.ToString(),
                                " + ",
                                hotkey.key.ToString()
                            });
                        }
                    }
                }
            }
            return "";
        }
    }
}
