/*
 * Hosts the editable detail view of one database object of type T, assembled from sub-layouts that
 * subclasses supply, inside an Eto.Forms panel. Construction subscribes to WebSocket lock events
 * and connectivity changes. OnClose, which Dispose also runs, cancels the shared token source,
 * unsubscribes those handlers and releases a lock this user holds. RefreshContent runs a
 * background task that refreshes the sub-layouts, applies read-only state, then calls the
 * subclass's SyncObject and CheckRights. AfterSync either refreshes again or re-applies read-only,
 * then snapshots original cell values and fills the created/updated label. Saving passes lock,
 * edit-right and validation checks before handing off to a lazily created PostManager, and
 * notifications are panels in the layout's info panel found again by a GUID string ID.
 */
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using static Prilatix.Enums;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;

namespace RenlaVio
{
    /// <summary>
    /// Base for detail panels of one object type. T must be a reference type with a parameterless
    /// constructor, which InitView uses to put an empty object in place when loading fails.
    /// Subclasses supply the object, its sub-layouts, table id, ACL module, and the post, sync and
    /// read-only logic.
    /// </summary>
    public abstract class MainDetailPanel<T> : Panel, IObjectController, INotificationController, IObjectFields, IMainDetailPanel where T : class, IDatabaseObject, IOfflineObject, new()
    {
        public Form OwnerDialog;
        protected T _object;
        /// <summary>
        /// Refresh sets this to null before it reads SubLayouts again. How it gets filled is up to
        /// the subclass's SubLayouts getter.
        /// </summary>
        protected List<DetailSubLayout> _subLayouts;
        protected SectionPanel<T> sectionPanel;
        private DetailLayout _detailLayout;
        private Label _editInfo;
        private StackLayout _layout;
        /// <summary>
        /// Written only on the UI thread through the ObjectSynced setter. While it is false,
        /// RefreshContent keeps every cell read-only.
        /// </summary>
        private bool _objectSynced;
        private StackLayout _progressBar;
        private Spinner _spinner;
        private Label _spinnerMsg;
        /// <summary>
        /// Set by InitView when no object could be loaded. After that, the DetailLayout getter no
        /// longer builds a layout, so it returns null if none was built before.
        /// </summary>
        bool blockInit;
        private DialogLockPermission dialogLockPermission;
        private DialogRecordLock dialogRecordLock;
        private StackLayout lockNotification;
        protected NavigationService navigationService = new NavigationService();
        private PostManager _postManager;
        /// <summary>
        /// Stays false until SetOriginalValues has run. Until then ChangedFields reports nothing,
        /// because the cells have no baseline to compare against.
        /// </summary>
        private bool originalValusSet;
        public Action CloseAction { protected get; set; }
        /// <summary>
        /// One-shot flag. AfterSync reads it, clears it and forces a full RefreshContent.
        /// </summary>
        protected bool forceRefreshContent;
        /// <summary>
        /// True only until the first RefreshContent task passes its delay, so the 500 ms wait
        /// happens once per panel.
        /// </summary>
        protected bool first = true;
        /// <summary>
        /// Cancelled by OnClose and never recreated. Background work checks it between steps so
        /// that a closed panel is not updated or synced again.
        /// </summary>
        protected CancellationTokenSource tokenSource = new CancellationTokenSource();
        /// <summary>
        /// Passed into DetailLayout when that is built. Each invocation reads the current Object
        /// and CloseAction at that moment.
        /// </summary>
        public Action OnBackPressed => (() => PostManager.OnBackPressed(Object, CloseAction));
        public string Original_object { get; set; }
        protected PostManager PostManager
        {
            get
            {
                // The manager is created on first use, with this panel as its owner, and reused
                // for every later post or save.
                if (_postManager == null)
                {
                    _postManager = new PostManager(this, true);
                }

                return _postManager;
            }
        }

        protected MainDetailPanel(SectionPanel<T> sectionPanel)
        {
            // Handlers are subscribed before the section panel is set. A null section panel leaves
            // CloseAction unset.
            OnInit();
            SetSectionPanel(sectionPanel);
        }

        protected MainDetailPanel()
        {
            OnInit();
        }

        public abstract Prilatix.Acl.Modules AclModule { get; }
        public abstract string InitTitle();
        public abstract InovaMsg Post();
        public abstract void SyncObject();
        public abstract T Object { get; set; }

        protected abstract List<DetailSubLayout> SubLayouts { get; }

        protected abstract int TableId { get; }

        public abstract bool CheckReadOnly();
        public abstract void RefreshLists();

        protected abstract void DisposeManagers();

        protected abstract void InitControls();

        /// <summary>
        /// Shows a file dialog modally. A non-empty file name becomes an attachment only when
        /// Object is a BaseFiles; for any other type the name is dropped. Any exception in this
        /// step is swallowed.
        /// </summary>
        public virtual void AddFile()
        {
            var fOpenDialog = new OpenFileDialog {CheckFileExists = false};
            fOpenDialog.ShowDialog(this);

            try
            {
                if (!string.IsNullOrEmpty(fOpenDialog.FileName))
                {
                    var attachment = new Attachment {filename = fOpenDialog.FileName};
                    var baseFilesObject = Object as BaseFiles;
                    baseFilesObject?.files.Add(attachment);
                }


                // Content is refreshed whether or not a file was picked.
                Application.Instance.Invoke(RefreshContent);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds the controls and the bottom bar so they reflect the object as it stands after a
        /// successful post.
        /// </summary>
        public virtual void AfterPostSuccess()
        {
            InitControls();
            InitBottomBar();
        }

        public virtual void AfterResize()
        {
            // Once OnClose has cancelled the token, resizing no longer reaches the detail layout.
            if (tokenSource.IsCancellationRequested) return;
            DetailLayout?.AfterResize();
        }

        public void BeforeResize() => DetailLayout?.BeforeResize();

        /// <summary>
        /// Called at the end of RefreshContent. When access is denied, it shows the error and
        /// closes the panel on the UI thread, then returns false. Otherwise it returns true without
        /// any UI work.
        /// </summary>
        public virtual bool CheckRights()
        {
            if (Acl.ObjectOpenDenied(AclModule, Object.rights, Object.mobile_sync))
            {
                Application.Instance.Invoke(() =>
                {
                    MessageBox.Show(Language.Translate("cdesk_default_perm_denied"), MessageBoxType.Error);
                    CloseAction?.Invoke();
                });

                return false;
            }

            return true;
        }

        public void HideProgressBar()
        {
            // Layout always holds exactly one item. It starts as DetailLayout, and this method and
            // ShowProgressBar each remove one item and add one. Detaching first lets the layout be
            // assigned as Content again.
            Layout.Detach();
            Layout.Items.RemoveAt(0);
            Layout.Items.Add(DetailLayout);
            Content = Layout;
        }

        /// <summary>
        /// Lists the titles of enabled cells whose value differs from the snapshot taken by
        /// SetOriginalValues, skipping discussion cells. Each title is preceded by a newline and
        /// bullets are removed. For example, changed cells titled "Status" and "•Priority" give
        /// "\nStatus\nPriority".
        /// </summary>
        public string ChangedFields()
        {
            var changedFields = "";

            if (originalValusSet)
            {
                foreach (var detailSubLayout in SubLayouts)
                {
                    var subLayout = detailSubLayout as CellSubLayout;
                    if (subLayout == null) continue;

                    // Reading Cells.Values here only tests access. If CellManager or Cells is
                    // null, the resulting exception skips this sub-layout instead of ending the
                    // whole scan.
                    try
                    {
                        var v = subLayout.CellManager.Cells.Values;
                    }
                    catch (Exception ex)
                    {
                        continue;
                    }

                    foreach (var section in subLayout.CellManager.Cells.Values)
                    {
                        foreach (var cell in section)
                        {
                            if (!cell.IsEnabled || cell.View is CellDiscussion) continue;
                            if (cell.HasChanged)
                                changedFields += "\n" + cell.Title;
                        }
                    }
                }
            }

            return changedFields.Replace("•", string.Empty);
        }

        /// <summary>
        /// Has a visible side effect: it highlights every enabled cell that fails its required
        /// check and removes the highlight from enabled cells that pass. Disabled cells are neither
        /// listed nor touched. The result uses the same newline-per-title format as ChangedFields.
        /// </summary>
        public string CheckRequiredFields()
        {
            var validationErrors = "";

            foreach (var detailSubLayout in SubLayouts)
            {
                var subLayout = detailSubLayout as CellSubLayout;
                if (subLayout?.CellManager?.Cells == null) continue;
                foreach (var section in subLayout.CellManager.Cells.Values)
                {
                    foreach (var cell in section)
                    {
                        if (!cell.IsEnabled) continue;
                        if (!cell.IsRequiredFieldValid)
                        {
                            validationErrors += "\n" + cell.Title;
                            cell.View.HiglightRequired(true);
                        }
                        else
                        {
                            cell.View.HiglightRequired(false);
                        }
                    }
                }
            }

            return validationErrors.Replace("•", string.Empty);
        }


        public virtual void InitBottomBar()
        {
            // The base version only clears the bottom toolbar. Overrides can add their own items
            // after calling it.
            DetailLayout.ToolbarBottom.Items.Clear();
        }

        public void InitObject()
        {
        }

        public virtual void OnKeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Cancelling first makes any RefreshContent task still running stop at its next check. The
        /// four unsubscriptions match the subscriptions made in OnInit.
        /// </summary>
        public void OnClose()
        {
            tokenSource.Cancel();
            WebSocket.TakeLockEvent -= WebSocketTakeLockEvent;
            WebSocket.LockConfirmation -= WebSocket_LockConfirmation;
            WebSocket.LockPermission -= WebSocket_LockPermission;
            CrossConnectivity.Current.ConnectivityTypeChanged -= Current_ConnectivityTypeChanged;

            // The unlock task is not awaited, so OnClose returns before the unlock request has
            // finished.
            UnlockObjectAsync();
        }

        public virtual void PostError()
        {
        }

        public virtual void PostSuccess()
        {
        }

        /// <summary>
        /// Does nothing once Closed is set. The background task runs these steps in order: resize
        /// and refresh the sub-layouts, set read-only state on the UI thread, wait once on the
        /// first run, refresh lists for request panels, sync the object, then check rights. A
        /// CustomException from the refresh step shows its message, closes the panel and skips the
        /// remaining steps.
        /// </summary>
        public virtual void RefreshContent()
        {
            if (Closed) return;
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    Application.Instance.Invoke(AfterResize);

                    // Runs off the UI thread. Refresh itself marshals only the sub-layout update
                    // back to the UI thread.
                    Refresh();
                }
                catch (CustomException ex)
                {
                    Application.Instance.Invoke(() =>
                    {
                        MessageBox.Show(ex.CustomMessage, MessageBoxType.Warning);
                        if (CloseAction != null)
                            CloseAction();
                    });
                    return;
                }

                Application.Instance.Invoke(() =>
                {
                    if (tokenSource.IsCancellationRequested) return;
                    // Cells stay read-only until the object has synced, and also whenever the
                    // subclass reports the object as read-only.
                    SetReadOnly(!ObjectSynced || CheckReadOnly());
                });

                if (first)
                {
                    first = false;
                    await Task.Delay(500);
                }

                // Only request panels reload their lists here, ahead of the sync.
                if (this is RequestDetailPanel) RefreshLists();

                if (tokenSource.IsCancellationRequested) return;

                // SyncObject and CheckRights each run only if the panel has not been closed by the
                // time they are reached.
                SyncObject();

                if (tokenSource.IsCancellationRequested) return;

                CheckRights();
            });
        }

        public void RefreshListPanel()
        {
            // Has no effect when no section panel was set.
            sectionPanel?.Refresh();
        }

        public bool RemoveNotification(string id)
        {
            return CloseNotification(id);
        }

        public void SetOriginalValues()
        {
            // Invoke waits for the UI thread, so the flag below is set only after every enabled
            // cell has stored its current value as the baseline.
            Application.Instance.Invoke(() =>
            {
                foreach (var detailSubLayout in SubLayouts)
                {
                    var subLayout = detailSubLayout as CellSubLayout;
                    if (subLayout?.CellManager?.Cells != null)
                    {
                        foreach (var section in subLayout.CellManager.Cells.Values)
                        {
                            foreach (var cell in section)
                            {
                                if (cell.IsEnabled) cell.SetOriginalValue();
                            }
                        }
                    }
                }
            });

            originalValusSet = true;
        }


        /// <summary>
        /// Sets ViewEnabled on every cell of every cell sub-layout, whether or not the cell is
        /// enabled. Sub-layouts without cells are skipped.
        /// </summary>
        public virtual void SetReadOnly(bool value)
        {
            foreach (var detailSubLayout in SubLayouts)
            {
                var subLayout = detailSubLayout as CellSubLayout;
                if (subLayout != null)
                {
                    if (subLayout.CellManager?.Cells == null) continue;
                    foreach (var section in subLayout.CellManager.Cells)
                    {
                        foreach (var cell in section.Value)
                        {
                            cell.ViewEnabled = !value;
                        }
                    }
                }
            }
        }

        public void SetSectionPanel(SectionPanel<T> sP)
        {
            // A null argument leaves both the section panel and CloseAction unchanged. CloseAction
            // is copied from the section panel once, at this point.
            if (sP != null)
            {
                sectionPanel = sP;
                CloseAction = sectionPanel.CloseAction;
            }
        }

        /// <summary>
        /// Checks run in this order, and the first one that fails stops the save: a lock held by
        /// another user, the edit right, then ValidateBeforeSave. Objects still marked New skip the
        /// edit-right check.
        /// </summary>
        public virtual void SaveObject()
        {
            // Reading IsLocked also shows or hides the lock notification as a side effect. It
            // returns true only for an ILockable object, so the cast below succeeds whenever this
            // branch is taken.
            if (IsLocked)
            {
                var lockedObject = Object as ILockable;
                if (lockedObject != null)
                {
                    MessageBox.Show(Language.Translate("request_locked_by") + " " + lockedObject.recordLock.user_name, MessageBoxType.Warning);
                    return;
                }
            }

            if (!Acl.Access(Object.rights, Acl.Action.Edit, false) && Object.mobile_sync != ObjectStatus.New)
            {
                Application.Instance.Invoke(() =>
                {
                    MessageBox.Show(Language.Translate("cdesk_default_perm_denied"), MessageBoxType.Warning);
                });
                return;
            }


            // The base version returns an empty string, so nothing blocks the save unless a
            // subclass adds checks.
            var errors = ValidateBeforeSave();

            if (!string.IsNullOrEmpty(errors))
            {
                Application.Instance.Invoke(() =>
                {
                    MessageBox.Show(
                        Language.Translate("cdesk_fill_required_fields_lbl") + ":\n" + errors,
                        MessageBoxType.Warning);
                });
                return;
            }


            PostManager.SaveObject();
        }

        public virtual void SaveOffline()
        {
            PostManager.SaveOffline(Object);
        }

        public void ShowHtmlEditor(HtmlEditor editor, string title)
        {
            if (!editor.Inited) editor.Init();

            // If the first sub-layout cannot be read, this stays null, and null is what the close
            // callback restores.
            DetailSubLayout layout = null;

            try
            {
                layout = DetailLayout.Sublayouts.Items[0] as DetailSubLayout;
            }
            catch
            {
            }


            DetailLayout.BeforeResize();
            // Swaps the editor in place of the current sub-layout and hides both toolbars. The
            // callback shows the toolbars again and restores the saved sub-layout.
            DetailLayout.AfterResize(new HtmlEditorSubLayout(editor, () =>
            {
                DetailLayout.ToolbarLayout.Visible = true;
                DetailLayout.Toolbar2.Visible = true;
                DetailLayout.BeforeResize();
                DetailLayout.AfterResize(layout);
            }, title));
            DetailLayout.ToolbarLayout.Visible = false;
            DetailLayout.Toolbar2.Visible = false;
            editor.Size = new Size(200, 200);
        }

        public void ShowProgressBar(string msg = "")
        {
            // Swaps the layout's single item for the spinner view. HideProgressBar reverses this.
            Layout.Detach();
            Layout.Items.RemoveAt(0);
            Layout.Items.Add(ProgressBar);
            Content = Layout;
        }

        /// <summary>
        ///     Show notification in cdesk detail view; the return id value should
        ///     be used for closing or updating notification
        /// </summary>
        /// <param name="autoClose">
        ///     Set notification auto close timout in ms (if value is zero
        ///     notification do not autoclose)
        /// </param>
        /// <param name="color">Notification label color</param>
        /// <returns>Returns id of notification</returns>
        public string ShowNotification(string message, int autoClose, int color = -1, string tooltip = "")
        {
            Label notificationDetailLabel;
            // The same GUID string is used as the ID of both the label and its panel. The panel is
            // the control that goes into the info panel, and UpdateNotification and
            // CloseNotification find it by that ID.
            var id = Guid.NewGuid().ToString();
            // Invoke waits for the UI thread, so the notification is already in the info panel
            // when the id is returned.
            Application.Instance.Invoke(() =>
            {
                notificationDetailLabel = new Label
                {
                    Font = FormHelper.SansProRegular,
                    TextColor = ColorHelper.White,
                    BackgroundColor = Brushes.Transparent.Color,
                    Text = message,
                    Style = "rounded",
                    ID = id,
                    Wrap = WrapMode.Word,
                    ToolTip = tooltip,
                    VerticalAlignment = VerticalAlignment.Center
                };


                notificationDetailLabel.Style = "whitetext";
                var content = new Panel
                {
                    BackgroundColor = Color.FromRgb(color), Content = notificationDetailLabel
                    , ID = id
                    , Padding = new Padding(3, 0, 3, 0)
                    , Style = "rounded"

                };

                DetailLayout.AddInfoItem(content);
            });

            // A zero or negative timeout leaves the notification open until it is closed by its
            // id.
            if (autoClose > 0)
                AutoCloseNotification(id, autoClose);

            return id;
        }

        /// <summary>
        /// Finds the info panel item whose control has this id and expects that control to be a
        /// panel wrapping a label. Returns false if no item matches, the content is not a label,
        /// the panel has closed, or anything throws. A color of -1 leaves the background as it was.
        /// </summary>
        public bool UpdateNotification(string id, string message, int autoClose, int color = -1, string tooltip = "")
        {
            try
            {
                Label notificationLabel = null;
                var ret = false;
                Application.Instance.Invoke(() =>
                {
                    var i = 0;

                    foreach (var item in DetailLayout.InfoPanel.Items)
                    {
                        // Returning here leaves ret false, so a closed panel reports that nothing
                        // was updated.
                        if (Closed) return;
                        if (item.Control.ID == id)
                        {
                            try
                            {
                                // The counter i stays in step with the foreach loop, so the
                                // matching item can be fetched again by index. A failed cast
                                // breaks out of the loop with no label found.
                                notificationLabel = ((Panel)DetailLayout.InfoPanel.Items[i].Control).Content as Label;
                                break;
                            }
                            catch
                            {
                                break;
                            }
                        }

                        i++;
                    }

                    if (notificationLabel != null)
                    {
                        notificationLabel.Text = message;
                        notificationLabel.ToolTip = tooltip;
                        if (color != -1 && notificationLabel.Parent != null)
                            notificationLabel.Parent.BackgroundColor = Color.FromRgb(color);
                        // A timer scheduled earlier for the same id is not cancelled, so whichever
                        // timer runs out first removes the notification.
                        if (autoClose > 0)
                            AutoCloseNotification(id, autoClose);
                        ret = true;
                    }
                    else
                    {
                        ret = false;
                    }
                });
                return ret;
            }
            catch
            {
                return false;
            }
        }

        public virtual string ValidateBeforeSave()
        {
            // Subclasses override this to return the text that SaveObject shows after the
            // required-fields prompt. An empty result lets the save go ahead.
            return "";
        }

        protected void AfterSync(DateTime dt, ObjectStatus objectStatus)
        {
            // A full refresh happens in three cases: when it was forced, when the object was New
            // at sync start (objectStatus) and is no longer New, or when UPDATED_AT moved away
            // from dt. A year of 1, as in default(DateTime), counts as not set. For example, dt
            // 10:00 with UPDATED_AT 10:05 refreshes; otherwise only read-only state is applied
            // again.
            if (forceRefreshContent
                || (objectStatus == ObjectStatus.New && Object.mobile_sync != objectStatus)
                || (dt != Object.UPDATED_AT && Object.UPDATED_AT.Year != 1))
            {
                forceRefreshContent = false;
                RefreshContent();
            }
            else
            {
                SetReadOnly(CheckReadOnly());
            }

            // Runs after either branch, so the change-tracking baseline and the edit info are
            // renewed after every sync.
            SetOriginalValues();
            UpdateEditInfo();
        }

        protected override void Dispose(bool disposing)
        {
            // Closing comes first, so handlers are unsubscribed and the lock is released before
            // the managers and the base panel are disposed.
            OnClose();
            DisposeManagers();
            base.Dispose(disposing);
        }

        protected void DisposeManager(DetailSubLayout detailSub)
        {
            detailSub?.Dispose();
        }

        protected virtual void FullscreenModeChanged(object sender, EventArgs e)
        {
        }

        protected void InitView()
        {
            // With no object, the panel shows an error, closes, and stops any further layout
            // building. It then puts an empty T in place so that later reads of Object are not
            // null.
            if (Object == null)
            {
                MessageBox.Show(Language.Translate("cdesk_error_loading_object"));
                CloseAction();
                blockInit = true;
                Object = new T();
                return;
            }

            // This is the first read of DetailLayout here, so it builds the layout from
            // SubLayouts.
            Content = DetailLayout;

            InitControls();

            InitBottomBar();
        }


        /// <summary>
        /// Clears the cached sub-layout list, then refreshes each cell sub-layout except those
        /// driven by a RequestDiscussionManager; other sub-layouts are not refreshed. The detail
        /// layout is updated only if it already exists, so this never builds it from a background
        /// thread.
        /// </summary>
        protected void Refresh()
        {
            _subLayouts = null;
            foreach (var detailSubLayout in SubLayouts)
            {
                var subLayout = detailSubLayout as CellSubLayout;
                if (subLayout != null)
                {
                    if (subLayout.CellManager is RequestDiscussionManager) continue;
                    detailSubLayout.Refresh();
                }
            }

            if (_detailLayout != null)
            {
                Application.Instance.Invoke(() => { DetailLayout.UpdateSubLayouts(SubLayouts); });
            }
        }

        protected async Task UnlockObjectAsync()
        {
            await Task.Run(() =>
            {
                var lockedObject = Object as ILockable;
                // Only an active lock that belongs to this user is released. A lock held by
                // someone else, or one already inactive, is left alone.
                if (lockedObject != null && lockedObject.recordLock != null && lockedObject.recordLock.active && lockedObject.recordLock.my_lock)
                    RecordLock.UnlockRecord(lockedObject.recordLock.id);
            });
        }

        /// <summary>
        /// Objects still marked New have no history and leave the label unchanged. Otherwise the
        /// insert and update fields are chosen by the object's runtime type. Only a request passes
        /// a creator name, and any type not listed here leaves the label unchanged.
        /// </summary>
        protected void UpdateEditInfo()
        {
            if (Object.mobile_sync == ObjectStatus.New)
                return;

            var request = Object as Prilatix.Request;
            if (request != null)
                UpdateEditInfo(request.insertedby, request.updatedby, request.idatetime, request.udatetime, request.creator);

            var task = Object as Prilatix.Task;
            if (task != null)
                UpdateEditInfo(task.created_by, task.updated_by, task.created_at, task.updated_at);

            var workOrder = Object as WorkOrder;
            if (workOrder != null)
                UpdateEditInfo(workOrder.created_by, workOrder.updated_by, workOrder.created_at, workOrder.updated_at);

            var company = Object as Company;
            if (company != null)
                UpdateEditInfo(company.insertedby, company.updatedby, company.create_date, company.change_date);

            var contact = Object as Contact;
            if (contact != null)
                UpdateEditInfo(contact.insertedby, contact.updatedby, contact.idatetime, contact.udatetime);

            var contract = Object as Contract;
            if (contract != null)
                UpdateEditInfo(contract.insertedby, contract.updatedby, contract.insert_date, contract.update_date);

            var fill = Object as Fill;
            if (fill != null)
                UpdateEditInfo(fill.created_by, fill.updated_by, fill.created_at, fill.updated_at);

            var internalFill = Object as InteralFill;
            if (internalFill != null)
                UpdateEditInfo(internalFill.created_by, internalFill.updated_by, internalFill.created_at, internalFill.updated_at);

            var wall = Object as Wall;
            if (wall != null)
                UpdateEditInfo(wall.insertedby, wall.updatedby, wall.insert_date, wall.update_date);

            var announcement = Object as Announcement;
            if (announcement != null)
                UpdateEditInfo(announcement.created_by, announcement.updated_by, announcement.created_at, announcement.updated_at);

        }

        protected virtual void WebSocketTakeLockEvent(object sender, WebSocket.TakeLockResponse e)
        {
            var lockedObject = Object as ILockable;
            // Events for other records, or for the same record id in another table, are ignored.
            // The lock counts as this user's own only when the event's user id matches the
            // signed-in user.
            if (lockedObject != null && e.args.recordId == Id_obj && e.args.tableId == TableId)
            {
                lockedObject.recordLock = new RecordLock
                {
                    id = e.args.id,
                    active = true,
                    user_id = e.args.userId,
                    record_id = e.args.recordId,
                    table_id = e.args.tableId,
                    user_name = e.args.userName,
                    my_lock = e.args.userId == PrilatixApp.Config.User.id,
                    message = e.args.message
                };

                // The refresh lets the panel pick up the new lock state.
                RefreshContent();
            }
        }

        private void Current_ConnectivityTypeChanged(object sender, ConnectivityTypeChangedEventArgs e)
        {
            // In debug mode the offline icon is never changed.
            if (PrilatixTray.DebugMode) return;
            try
            {
                // Errors are swallowed, which includes the case where no detail layout exists
                // after a failed load.
                if (InternetAccess.HasInternetAccess)
                {
                    DetailLayout.SetOfflineIcon(false);
                }
                else
                {
                    DetailLayout.SetOfflineIcon(true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes the loading indicators from all cell sub-layouts except discussion ones.
        /// ObjectSynced calls it each time that property is set.
        /// </summary>
        private void HideCellViewsProgressBar()
        {
            foreach (var detailSubLayout in SubLayouts)
            {
                var subLayout = detailSubLayout as CellSubLayout;

                if (subLayout != null)
                {
                    if (subLayout.CellManager is RequestDiscussionManager) continue;

                    detailSubLayout.RemoveProgressBar();
                }
            }
        }

        private void HideObjectLocked()
        {
            // Only the top-level info item with this ID is removed. The unlock button inside it
            // reuses the ID but is nested, not a direct info panel item. The field is cleared so
            // that ShowObjectLocked can build a new notification.
            if (lockNotification != null)
                Application.Instance.Invoke(() =>
                {
                    int i = 0;
                    foreach (var item in DetailLayout.InfoPanel.Items)
                    {
                        if (Closed) return;
                        if (item.Control != null && item.Control.ID == "lockNotification")
                        {
                            DetailLayout.InfoPanel.Items.RemoveAt(i);
                            lockNotification.Dispose();
                            lockNotification = null;
                            return;
                        }

                        i++;
                    }
                });
        }

        private void OnInit()
        {
            // Each subscription here must be matched in OnClose, or events keep reaching a closed
            // panel.
            WebSocket.TakeLockEvent += WebSocketTakeLockEvent;
            WebSocket.LockConfirmation += WebSocket_LockConfirmation;
            WebSocket.LockPermission += WebSocket_LockPermission;
            CrossConnectivity.Current.ConnectivityTypeChanged += Current_ConnectivityTypeChanged;
        }

        private void ShowObjectLocked(RecordLock recordLock)
        {
            Application.Instance.Invoke(() =>
            {
                // The notification is built once. While it exists, later calls change nothing,
                // even if the lock's user or message has changed, until HideObjectLocked clears
                // it.
                if (lockNotification == null)
                {
                    var unlockText = new Label
                    {
                        Font = FormHelper.SansProRegular,
                        TextColor = ColorHelper.CdeskDark,
                        BackgroundColor = Brushes.Transparent.Color,
                        Text = Language.Translate("record_unlock"),
                       
                        Wrap = WrapMode.Word
                    };
                    unlockText.Style = "whitetext";

                    var unlock = new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        BackgroundColor = ColorHelper.White
                    };

                    unlock.ID = "lockNotification";

                    unlock.Style = "rounded";
                    unlock.Padding = new Padding(3, 0, 3, 0);

                    unlock.Items.Add(new ImageView
                    {
                        Image = Bitmap.FromResource("RenlaVio.Resources.fa_black.small.unlock.png", Assembly.GetExecutingAssembly())
                    });
                    unlock.Items.Add(unlockText);

                    unlock.MouseUp += (object sender, MouseEventArgs e) =>
                    {
                        // The field blocks a second dialog from opening while the first modal one
                        // is showing. It is cleared once the dialog has been disposed.
                        if (dialogRecordLock != null) return;
                        var lockedObject = Object as ILockable;
                        if (lockedObject != null && lockedObject.recordLock != null)
                        {
                            dialogRecordLock = new DialogRecordLock(lockedObject.recordLock.id);
                            dialogRecordLock.ShowModal();
                            dialogRecordLock.Dispose();
                            dialogRecordLock = null;
                        }
                    };

                    var titleLabel = new Label
                    {
                        Font = FormHelper.SansProRegular,
                        TextColor = ColorHelper.White,
                        BackgroundColor = Brushes.Transparent.Color,
                        Text = Language.Translate("request_locked_by") + " " + recordLock.user_name,
                        Style = "rounded",
                        Wrap = WrapMode.Word,
                        
                    };

                    titleLabel.Style = "whitetext";

                    var lockIcon = new ImageView
                    {
                        Image = Bitmap.FromResource("RenlaVio.Resources.fa.small.lock.png", Assembly.GetExecutingAssembly())
                    };

                    lockNotification = new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        BackgroundColor = ColorHelper.CdeskDark,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch
                    };

                    lockNotification.ID = "lockNotification";
                    
                    lockNotification.Padding = new Padding(4);
                    lockNotification.Items.Add(lockIcon);
                    lockNotification.Items.Add(titleLabel);
                    lockNotification.Items.Add(unlock);
                    lockNotification.Spacing = 2;

                    lockNotification.Style = "rounded";

                    // An optional lock message is added in parentheses after the user name, for
                    // example "… Anna (editing prices)".
                    if (!string.IsNullOrEmpty(recordLock.message)) titleLabel.Text += " (" + recordLock.message + ")";

                    titleLabel.Text += "   ";

                    DetailLayout.AddInfoItem(lockNotification);
                }
            });
        }

        /// <summary>
        /// Users are looked up on the calling thread, and only the label update is marshalled to
        /// the UI. A non-null creator name takes the place of the inserted-by lookup, and any
        /// missing date or user shows as "-". A label that has been disposed is left alone.
        /// </summary>
        private void UpdateEditInfo(int insertedBy, int updatedBy, DateTime? insert, DateTime? update, string creator = null)
        {
            var insertedByUser = PrilatixRepository.GetItem<User>(insertedBy);
            var updatedByUser = PrilatixRepository.GetItem<User>(updatedBy);

            Application.Instance.Invoke(() =>
            {
                if (!EditInfo.IsDisposed)
                {
                    EditInfo.Text = Language.Translate("cdesk_default_created_at") + ": " +
                                    (insert == null ? "-" : DateTimeHelper.DateWithTime(insert.Value)) + ", " +
                                    (creator != null ? creator : (insertedByUser != null ? insertedByUser.name : "-")) + "\n" +
                                    Language.Translate("cm_watch_last_updated") + ": " +
                                    (update == null ? "-" : DateTimeHelper.DateWithTime(update.Value)) + ", " +
                                    (updatedByUser != null ? updatedByUser.name : "-");
                }
            });
        }

        private void WebSocket_LockConfirmation(object sender, WebSocket.LockConfirmationResponse e)
        {
            var lockedObject = Object as ILockable;
            // Only confirmations for the lock currently held on this object are handled, and only
            // a rejection produces a message. The sender's message, if present, is shown with the
            // rejection title.
            if (lockedObject != null && lockedObject.recordLock != null && lockedObject.recordLock.id == e.args.lockId)
            {
                if (!e.args.confirmed)
                {
                    Application.Instance.Invoke(() =>
                    {
                        if (string.IsNullOrEmpty(e.args.message))
                        {
                            MessageBox.Show(Language.Translate("lock_rejected"), MessageBoxType.Warning);
                        }
                        else
                        {
                            MessageBox.Show(Language.Translate("lock_message_from_user") + ":" + e.args.message, Language.Translate("lock_rejected"), MessageBoxType.Warning);
                        }
                    });
                }
            }
        }

        private void WebSocket_LockPermission(object sender, WebSocket.LockPermissionResponse e)
        {
            var lockedObject = Object as ILockable;
            // Requests are matched against the current lock id. The field keeps more than one
            // permission dialog from being open at a time.
            if (lockedObject != null && lockedObject.recordLock != null && lockedObject.recordLock.id == e.args.id)
                if (dialogLockPermission == null)
                    Application.Instance.Invoke(() =>
                    {
                        dialogLockPermission = new DialogLockPermission(e);
                        dialogLockPermission.ShowModal();
                        dialogLockPermission.Dispose();
                        dialogLockPermission = null;
                    });
        }

        private bool CloseNotification(string id)
        {
            // Invoke waits for the UI thread, so ret already holds the result when it is returned.
            // Only the first matching item is removed. The result is false if nothing matches or
            // the panel has closed.
            var ret = false;

            Application.Instance.Invoke(() =>
            {
                var i = 0;
                foreach (var item in DetailLayout.InfoPanel.Items)
                {
                    if (Closed) return;
                    if (item.Control.ID == id)
                    {
                        DetailLayout.InfoPanel.Items.RemoveAt(i);
                        ret = true;
                        return;
                    }

                    i++;
                }
            });

            return ret;
        }

        /// <summary>
        ///     Closes the notification after the given timeout in ms
        /// </summary>
        private void AutoCloseNotification(string id, int timeout)
        {
            // Blocks a thread-pool thread for the timeout and cannot be cancelled. For example,
            // 3000 removes the notification after about three seconds, unless it was already
            // closed.
            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(timeout);
                CloseNotification(id);
            });
        }

        #region PROPERTY GET/SET

        /// <summary>
        /// RefreshContent returns at once when this is true, and the info panel scans stop as soon
        /// as they see it.
        /// </summary>
        public bool Closed { get; set; }

        public DetailLayout DetailLayout
        {
            get
            {
                // Built on first access from the current sub-layouts, the back action and the
                // section panel. Stays null if InitView blocked building before any access.
                if (_detailLayout == null && !blockInit)
                {
                    _detailLayout = new DetailLayout(SubLayouts, OnBackPressed, sectionPanel);
                    // The action is read only when the layout is built, so an override must return
                    // its final value by then.
                    _detailLayout.AddFileAction = AddFileAction;
                    
                    _detailLayout.FullscreenModeChanged += FullscreenModeChanged;
                }

                return _detailLayout;
            }
        }

        public int draft_id { get; set; }

        /// <summary>
        /// Created on first access and reused. UpdateEditInfo writes the created and updated lines
        /// into it.
        /// </summary>
        public Label EditInfo => _editInfo ?? (_editInfo = new Label
        {
            Font = FormHelper.CelltitleFont,
            BackgroundColor = ColorHelper.White,
            Wrap = WrapMode.Word,
            TextAlignment = TextAlignment.Right,
        });

        /// <summary>
        /// False while no detail layout exists.
        /// </summary>
        public bool FullscreenMode => DetailLayout != null && DetailLayout.FullscreenMode;
        public int Id_obj { get; set; }

        public bool ObjectSynced
        {
            get => _objectSynced;
            set
            {
                // The value is written on the UI thread, and the cell progress bars are hidden
                // each time the property is set, whether to true or false.
                Application.Instance.Invoke(() =>
                {
                    _objectSynced = value;
                    HideCellViewsProgressBar();
                });
            }
        }
        /// <summary>
        /// Null by default, meaning no add-file action is handed to the detail layout.
        /// </summary>
        protected virtual Action<string> AddFileAction => null;

        /// <summary>
        /// Write-only. Setting true marks every cell manager's datasets as not yet initialised, and
        /// setting false marks them as initialised.
        /// </summary>
        public bool ShouldInitDataset
        {
            set
            {
                foreach (var detailSubLayout in SubLayouts)
                {
                    var subLayout = detailSubLayout as CellSubLayout;
                    if (subLayout != null)
                    {
                        subLayout.CellManager.DateSetsInited = !value;
                    }
                }
            }
        }

        /// <summary>
        /// Each read also updates the UI: it shows the lock notification when another user holds an
        /// active lock and hides it otherwise. It returns true only in the first case.
        /// </summary>
        protected bool IsLocked
        {
            get
            {
                var lockedObject = Object as ILockable;
                if (lockedObject != null && lockedObject.recordLock != null && lockedObject.recordLock.active && !lockedObject.recordLock.my_lock)
                {
                    ShowObjectLocked(lockedObject.recordLock);
                    return true;
                }

                HideObjectLocked();

                return false;
            }
        }

        private StackLayout Layout
        {
            get
            {
                // Starts with DetailLayout as its only item. ShowProgressBar and HideProgressBar
                // swap that single item.
                if (_layout == null)
                    _layout = new StackLayout
                    {
                        Orientation = Orientation.Vertical,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Stretch,
                        Items =
                        {
                            DetailLayout
                        }
                    };
                return _layout;
            }
        }

        private StackLayout ProgressBar
        {
            get
            {
                // Spinner above a "Loading" label, built on first use and reused by every
                // ShowProgressBar call.
                if (_progressBar == null)
                    _progressBar = new StackLayout
                    {
                        VerticalContentAlignment = VerticalAlignment.Center,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        Orientation = Orientation.Vertical,
                        Items =
                        {
                            Spinner,
                            SpinnerMsg
                        }
                    };

                return _progressBar;
            }
        }

        private Spinner Spinner
        {
            get
            {
                if (_spinner == null)
                {
                    _spinner = new Spinner {Size = new Size(100, 100), Enabled = true, Style = "unified"};
                }

                return _spinner;
            }
        }

        private Label SpinnerMsg
        {
            get
            {
                if (_spinnerMsg == null)
                {
                    _spinnerMsg = new Label {Text = "Loading", TextColor = ColorHelper.White, Size = new Size(100, 100), TextAlignment = TextAlignment.Center,
                    Enabled = true,
                    };

                }

                return _spinnerMsg;
            }
        }

        #endregion
    }
}
