/*
 * Saves and syncs a single object through an IObjectController. Before saving, it checks required
 * fields. With no internet it either saves offline or refuses, depending on the constructor flag.
 * Otherwise it posts on a background task behind a modal progress dialog, then runs the
 * controller's success or error hooks. SyncObject compares the local copy with the server copy by
 * UPDATED_AT and mobile_sync. From that it uploads local edits, takes the server copy, or asks the
 * user through HandleConflict. Optional controller abilities (IObjectFields,
 * INotificationController, IMainDetailPanel) are detected by type tests. UI work and the shared
 * dialogProgressBar field are touched only inside Application.Instance.Invoke.
 */
using Prilatix;
using Eto.Forms;
using ValroRo;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio
{
    public class PostManager
    {
        private IObjectController controller;
        private DialogProgressBar dialogProgressBar;
        private Stopwatch st = new Stopwatch();
        /// <summary>
        /// SaveObject reads this field, which is set only in the constructor, so changing
        /// SupportOffline afterwards does not change offline behaviour.
        /// </summary>
        private bool supportOffline;

        public bool ShowErrDialog { get; set; }
        public bool ShowInfoDialog { get; set; }
        public bool SupportOffline { get; set; }

        public PostManager(IObjectController controller, bool supportOffline = true)
        {
            this.controller = controller;
            SupportOffline = supportOffline;
            this.supportOffline = supportOffline;
            ShowErrDialog = true;
            ShowInfoDialog = true;
        }

        /// <summary>
        /// Shows a server-or-local dialog on the UI thread and returns a task completed by the
        /// chosen button: true keeps the server copy, false keeps the local one. If user 7 is not
        /// in the repository, the message starts with "User id: 7" followed by the timestamp on a
        /// new line.
        /// </summary>
        public Task<bool> HandleConflict(DateTime updateAt, int updatedBy)
        {
            var title = Language.Translate("cdesk_object_modified");
            var user = PrilatixRepository.GetItem<User>(updatedBy);
            var message = (user == null ? "User id: " + updatedBy : user.name) + "\n" + DateTimeHelper.DateWithTime(updateAt);
            var tcs = new TaskCompletionSource<bool>();

            Application.Instance.Invoke(() =>
            {
                var dialog = new DialogOkCancel(title, message, Language.Translate("cdesk_req_showServer"), Language.Translate("cdesk_req_showLocal"))
                {
                    PositiveAction = () =>
                    {
                        tcs.SetResult(true);
                    },
                    NegativeAction = () =>
                    {
                        tcs.SetResult(false);
                    },
                };
                dialog.ShowModal();
            });
            return tcs.Task;
        }

        /// <summary>
        /// Closing runs on the UI thread and ignores close errors. The field is then cleared, so
        /// the next ShowProgressBar creates a fresh dialog.
        /// </summary>
        public void HideProgressBar()
        {
            Application.Instance.Invoke(delegate
            {
                if (dialogProgressBar != null)
                {
                    try
                    {
                        dialogProgressBar.Close();
                    }
                    catch
                    {
                    }
                    dialogProgressBar = null;
                }
            });
        }

        /// <summary>
        /// When the controller reports changed fields, the user is asked whether to save. Yes runs
        /// SaveObject with baseOnBackPressed as its continuation, so navigation happens only after
        /// an offline save or a successful post. No navigates without saving. With no changes, it
        /// navigates at once.
        /// </summary>
        public void OnBackPressed<O>(O obj,
            Action baseOnBackPressed)
            where O : class, IDatabaseObject, IOfflineObject, new()
        {
            var diff = "";

            if (controller is IObjectFields)
                diff = ((IObjectFields)controller).ChangedFields();

            if (!string.IsNullOrEmpty(diff))
            {
                var dialog = new DialogOkCancel(Language.Translate("cdesk_lbl_warning"),
                    Language.Translate("cdesk_default_saveDialog") + diff, Language.Translate("yes"), Language.Translate("no"))
                {
                    PositiveAction = () =>
                    {
                        SaveObject(false, baseOnBackPressed);
                    },
                    NegativeAction = baseOnBackPressed,
                    ShowNeutralButton = true,
                };
                dialog.ShowModal();
            }
            else
            {
                baseOnBackPressed?.Invoke();
            }
        }

        public void SaveObject(bool uploadNotSyncedObject = false, Action saveOnModalDialog = null)
        {
            var required = "";

            // A non-empty string lists the missing fields and stops the save before anything is
            // stored or sent.
            if (controller is IObjectFields)
            {
                required = ((IObjectFields)controller).CheckRequiredFields();

                if (!string.IsNullOrEmpty(required))
                {
                    MessageBox.Show(Language.Translate("cdesk_fill_required_fields_lbl") + required, MessageBoxType.Warning);
                    return;
                }
            }

            // Sync uploads (uploadNotSyncedObject true) skip this branch, so they always go
            // through the post path.
            if (!InternetAccess.HasInternetAccess && !uploadNotSyncedObject)
            {
                if (!supportOffline)
                {
                    MessageBox.Show(Language.Translate("cdesk_no_network_connection_lbl"), MessageBoxType.Warning);
                    return;
                }

                controller.SaveOffline();
                if (ShowInfoDialog)
                    (controller as INotificationController)?.ShowNotification(Language.Translate("cdesk_object_saved_offline"),
                    3000, 16743974);

                // In the offline path the continuation runs right after the local save.
                saveOnModalDialog?.Invoke();
                return;
            }

            // Shown before the task starts and hidden by the task as soon as Post returns or
            // throws.
            ShowProgressBar(Language.Translate("cdesk_sebding_request_lbl"));

            Task.Factory.StartNew(() =>
            {
                try
                {
                    InovaMsg result = controller.Post();
                    HideProgressBar();
                    string err = "";
                    string res = "";
                    // A null result is replaced by empty lists so the count checks below cannot
                    // fail. In that case err and res stay empty.
                    if (result != null)
                    {
                        err = result.GetErr();
                        res = result.GetMsg();
                    }
                    else
                    {
                        result = new InovaMsg()
                        {
                            error = new System.Collections.Generic.List<InovaMsg.Data>(),
                            warning = new System.Collections.Generic.List<InovaMsg.Data>(),
                            success = new System.Collections.Generic.List<InovaMsg.Data>()
                        };
                    }

                    // On a returned error, PostError runs, then the message is shown on the UI
                    // thread and CancelLogout is set.
                    if (!string.IsNullOrEmpty(err))
                    {
                        controller.PostError();

                        if (ShowErrDialog)
                        {
                            Application.Instance.Invoke(delegate
                            {
                                PrilatixTray.CancelLogout = true;
                                MessageBox.Show(err, MessageBoxType.Error);
                            });
                        }
                    }

                    // && binds tighter than ||, so success means either all three lists are empty
                    // or at least one success exists. For example, 1 error with 0 successes skips
                    // this block, while 1 error with 1 success runs it after the error dialog.
                    if (result.error.Count == 0 && result.warning.Count == 0 && result.success.Count == 0 ||
                        result.success.Count > 0)
                    {
                        // A pending continuation runs on the UI thread and returns early. That
                        // skips PostSuccess, the notification, SyncObject, draft cleanup and the
                        // list refresh.
                        if (saveOnModalDialog != null)
                        {
                            Application.Instance.Invoke(saveOnModalDialog);
                            return;
                        }

                        controller.PostSuccess();

                        if (controller is IMainDetailPanel)
                        {
                            Application.Instance.Invoke(((IMainDetailPanel)controller).AfterPostSuccess);
                        }

                        // The success notification appears only when the server sent a message,
                        // info dialogs are on, and this is not a sync upload.
                        if (!string.IsNullOrEmpty(res) && ShowInfoDialog && !uploadNotSyncedObject)
                            Application.Instance.Invoke(delegate
                            {
                                (controller as INotificationController)?.ShowNotification(res, 3000, 50521);
                            });

                        if (uploadNotSyncedObject)
                        {
                            controller.SyncObject();
                        }

                        // Draft cleanup runs on its own task and is not awaited. It deletes the
                        // server draft first, then the local Draft row, while the list refresh
                        // below proceeds.
                        if (controller is IMainDetailPanel detailPanel && detailPanel.draft_id > 0)
                        {
                            Task.Factory.StartNew(delegate
                            {
                                ApiPortal.DeleteObject<bool>("api/draft/" + detailPanel.draft_id, new DraftPost { id = detailPanel.draft_id, targetId = controller.Id_obj });
                                PrilatixRepository.DeleteItem<Draft>(detailPanel.draft_id);
                            });
                        }

                        Application.Instance.Invoke(delegate
                        {
                            if (controller is IObjectFields)
                                ((IObjectFields)controller).RefreshListPanel();
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Failures inside the task hide the progress dialog and are logged only; the
                    // user sees no message.
                    HideProgressBar();
                    PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, ex, "");
                }
            });
        }

        /// <summary>
        /// A New object keeps its New status, and any other object becomes Edited. The
        /// auto_sync_failed flag is cleared before the object is stored, and the list panel is
        /// refreshed afterwards.
        /// </summary>
        public void SaveOffline<O>(O originalObj)
            where O : class, IDatabaseObject, IOfflineObject
        {
            originalObj.Save();
            if (originalObj.mobile_sync != Enums.ObjectStatus.New)
                originalObj.mobile_sync = Enums.ObjectStatus.Edited;
            originalObj.auto_sync_failed = false;
            PrilatixRepository.SaveItem(originalObj);

            if (controller is IObjectFields)
                ((IObjectFields)controller).RefreshListPanel();
        }

        /// <summary>
        /// A dialog is created only when none exists or the current one is hidden, so repeated
        /// calls while it is showing keep a single dialog. ShowModalAsync does not hold up the
        /// Invoke.
        /// </summary>
        public void ShowProgressBar(string title)
        {
            Application.Instance.Invoke(delegate
            {
                if (dialogProgressBar == null || !dialogProgressBar.Visible)
                {
                    dialogProgressBar = new DialogProgressBar(title);
                    dialogProgressBar.ShowModalAsync();
                }
            });
        }

        /// <summary>
        /// Returns the copy the caller should display, or null when local edits were uploaded
        /// through SaveObject(true) instead.
        /// </summary>
        public O SyncObject<O>(O originalObj,
            string res, string queryParams,
            Action onAcceptServer = null, CancellationTokenSource tokenSource = null)
            where O : class, IDatabaseObject, IOfflineObject
        {
            // New objects and offline use skip the server fetch. On the first such call the
            // controller's original field values are recorded and it is marked synced.
            if (originalObj.mobile_sync == Enums.ObjectStatus.New || !InternetAccess.HasInternetAccess)
            {
                if (controller is IObjectFields && !((IObjectFields)controller).ObjectSynced)
                {
                    (controller as IObjectFields).SetOriginalValues();
                    ((IObjectFields)controller).ObjectSynced = true;
                }
                return originalObj;
            }

            var notifyId = "";
            if (controller is INotificationController)
            {
                // The duration of 0 is passed with the "syncing" notice. The returned id lets the
                // same notice be removed or updated later.
                notifyId = ((INotificationController)controller).ShowNotification(Language.Translate("cdesk_syncing"), 0, ColorHelper.PrilatixCyan.ToArgb());
            }

            // The path is res followed by the object id. For example, "api/items/" with id 5 gives
            // "api/items/5". A null response leaves originalObj as the local copy.
            var serverObject = ApiPortal.Get<O>(res + controller.Id_obj, "", queryParams, null, false, tokenSource);
            if (serverObject != null)
            {
                // Same timestamp with local changes means the server has not moved, so local edits
                // are uploaded. Unmodified local data is replaced by the server copy and stored.
                // Otherwise both sides changed, and .Result blocks this thread until the user
                // picks a button.
                if (originalObj.UPDATED_AT == serverObject.UPDATED_AT && originalObj.mobile_sync != Enums.ObjectStatus.Unmodified)
                {
                    SaveObject(true);
                    if (controller is INotificationController)
                        ((INotificationController)controller).RemoveNotification(notifyId);
                    return null;
                }
                else if (originalObj.mobile_sync == Enums.ObjectStatus.Unmodified)
                {
                    originalObj = serverObject;
                    PrilatixRepository.SaveItem(originalObj);
                }
                else if (HandleConflict(serverObject.UPDATED_AT, serverObject.UPDATED_BY).Result)
                {
                    originalObj = serverObject;

                    // If the controller has closed, the server copy is returned at once. This
                    // skips onAcceptServer, the synced flag and the notification update below.
                    if (controller is IObjectFields && ((IObjectFields)controller).Closed)
                    {
                        return originalObj;
                    }
                    else
                    {
                        onAcceptServer?.Invoke();
                    }
                }
            }

            // A kept local copy is marked Edited here, unless it is New; a server copy is left as is.
            if (originalObj.mobile_sync != Enums.ObjectStatus.New && !ReferenceEquals(originalObj, serverObject))
            {
                originalObj.mobile_sync = Enums.ObjectStatus.Edited;
            }
            // Unlike the early-return path, only the flag is set here; original field values are
            // not recorded again.
            if (controller is IObjectFields && !((IObjectFields)controller).ObjectSynced)
            {
                (controller as IObjectFields).ObjectSynced = true;
            }
            // Show request info
            if (controller is INotificationController)
            {
                ((INotificationController)controller).UpdateNotification(notifyId, Language.Translate("req_request_info_lbl"), 1500, ColorHelper.DiscussionGreen.ToArgb());
            }
            // Returns either the server copy or the local copy kept by the user.
            return originalObj;
        }
    }
}
