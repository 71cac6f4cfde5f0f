/*
 * Shows and edits the signed-in user's own profile inside the shared detail-panel framework. The
 * edited object is always the user held in the app configuration, with one general section whose
 * cells a ProfileManager handles. Save checks any record lock and runs validation before handing
 * off to PostManager. Post sends the profile to the API, and PostSuccess reloads the configuration
 * in the background. Signature upload and other slow work run on background tasks, and every UI
 * change goes back through Application.Instance.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
using static System.Convert;
using static System.IO.File;
using static Prilatix.ApiPortal;
using static RenlaVio.ColorHelper;
using static Eto.Forms.Application;
using static Eto.Forms.DialogResult;
using static Eto.Forms.MessageBoxType;
using Control = Eto.Forms.Control;

namespace RenlaVio
{
    public class MyProfileDetailPanel : MainDetailPanel<User>
    {
        private CellSubLayout _general;
        private ApiResponse<bool>     response;

        public override Acl.Modules AclModule => Acl.Modules.acl_user_record;

        /// <summary>
        /// The first read falls back to PrilatixApp.Config.User and caches it in _object. The
        /// setter discards whatever is assigned, so the panel keeps editing that cached instance.
        /// </summary>
        public override User Object
        {
            get
            {
                if (_object == null)
                {
                    _object = PrilatixApp.Config.User;
                }
                return _object;
            }
            set { return; }
        }

        /// <summary>
        /// There is exactly one section, General, and the list is built on first access.
        /// </summary>
        protected override List<DetailSubLayout> SubLayouts
        {
            get
            {
                if (_subLayouts == null)
                {
                    _subLayouts = new List<DetailSubLayout> {General};
                }
                return _subLayouts;
            }
        }

        protected override int TableId => 0;

        /// <summary>
        /// Built lazily with a translated title. ProfileManager receives this panel and the section
        /// layout cast with "as", so it gets null if the layout is not a StackLayout.
        /// </summary>
        private CellSubLayout General
        {
            get
            {
                if (_general == null)
                {
                    _general = new CellSubLayout(Language.Translate("req_request_general"));
                    _general.CellManager = new ProfileManager(this, _general.Layout as StackLayout);
                }
                return _general;
            }
        }

        public MyProfileDetailPanel()
        {
            InitView();
        }

        /// <summary>
        /// Only a non-empty FileName is checked; the dialog result itself is not consulted. The
        /// whole file is read into memory and encoded as Base64 before the upload starts.
        /// </summary>
        public override void AddFile()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog() { CheckFileExists = false };
            DialogResult   result         = openFileDialog.ShowDialog(this);
            try
            {
                if (!string.IsNullOrEmpty(openFileDialog.FileName))
                {
                    var base64 = ToBase64String(ReadAllBytes(openFileDialog.FileName));
                    // The upload runs off the UI thread. On success the Base64 string is stored on
                    // the profile and the panel is redrawn through Invoke; on failure a translated
                    // unknown-error box is shown.
                    Task.Factory.StartNew(() =>
                    {
                        if (ProfileManager.UploadSignature(base64))
                        {
                            Object.signatureBase64 = base64;
                            Instance.Invoke(() =>
                            {
                                RefreshContent();
                                return;
                            });
                        }
                        else
                        {
                            Instance.Invoke(() =>
                            {
                                MessageBox.Show(Language.Translate("default_unknown_error"));
                                return;
                            });
                        }
                        return;
                    });
                }
            }
            catch { }
        }

        public void AddPhoto()
        {
            return;
        }

        public override bool CheckReadOnly()
        {
            return false;
        }

        public override bool CheckRights()
        {
            return true;
        }

        /// <summary>
        /// With no object the method returns an empty string and touches no control. Otherwise it
        /// sets the header label through Invoke and also returns the translated title.
        /// </summary>
        public override string InitTitle()
        {
            if (Object == null)
            {
                return "";
            }
            var title = Language.Translate("my_profile");

            Instance.Invoke(() =>
            {
                DetailLayout.DetailTitle.Text = title;
                return;
            });
            return title;
        }

        /// <summary>
        /// The field is cleared before the call so a stale result is never read. When the server
        /// returns true and changePassword is set, the new password is encrypted and stored under
        /// "cdesk"/"password", so the saved login value matches the changed password.
        /// </summary>
        public override InovaMsg Post()
        {
            response = null;
            response = PostObject<bool>("api/user/profile", Object);
            if (response.Data && Object.changePassword)
            {
                Preferences.SetString("cdesk", "password", Login.Encrypt(Object.password));
            }
            return response.Msg;
        }

        /// <summary>
        /// SyncObject and clearing Config.User run on a background task. RefreshContent is called
        /// right after the task starts, without waiting for it, so only exceptions raised while
        /// starting the task or refreshing reach this catch.
        /// </summary>
        public override void PostSuccess()
        {
            try
            {
                Task.Factory.StartNew(() =>
                {
                    SyncObject();
                    PrilatixApp.Config.User = null;
                });
                RefreshContent();
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, e);
            }
        }

        public override void RefreshLists()
        {
            return;
        }

        /// <summary>
        /// A locked record stops the save only when the object implements ILockable, and the lock
        /// holder's name is shown. Next, any validation errors are shown on the UI thread and the
        /// save ends; otherwise PostManager performs it.
        /// </summary>
        public override void SaveObject()
        {
            if (IsLocked)
            {
                if (Object is ILockable lockableObject)
                {
                    MessageBox.Show(Language.Translate("request_locked_by") + " " + lockableObject.recordLock.user_name,
                        Error);
                    return;
                }
            }

            string errors;

            if (!string.IsNullOrEmpty(errors = ValidateBeforeSave()))
            {
                Instance.Invoke(() =>
                {
                    MessageBox.Show(Language.Translate("cdesk_fill_required_fields_lbl") + ":\n" + errors, Error);
                    return;
                });
                return;
            }

            PostManager.SaveObject();
        }

        /// <summary>
        /// The avatar dialog is modal, so the copy from the configuration user runs only after it
        /// closes. The redraw then goes through Invoke.
        /// </summary>
        public void ShowAvatars()
        {
            new DialogAvatars().ShowModal();
            Object.avatarBase64 = PrilatixApp.Config.User.avatarBase64;
            Instance.Invoke(RefreshContent);
        }

        public void ShowSignature()
        {
            return;
        }

        public void SignDialog()
        {
            return;
        }

        /// <summary>
        /// Reloads the configuration from the server and puts the panel back into editable mode.
        /// </summary>
        public override void SyncObject()
        {
            Login.DownloadConfig(true, false);
            SetReadOnly(false);
        }


        protected override void DisposeManagers()
        {
            DisposeManager(_general);
        }

        /// <summary>
        /// The toolbar is rebuilt from scratch. Save is inserted at index 0 and Close is appended
        /// after it.
        /// </summary>
        protected override void InitControls()
        {
            DetailLayout.ToolbarLayout.Items.Clear();
            DetailLayout.ToolbarLayout.Items.Insert(0, DetailLayout.GenerateMenuItem(Language.Translate("save"),
                "RenlaVio.Resources.fa.small.save.png", ColorHelper.CdeskOrange, () =>
                {
                    SaveObject();
                    return;
                }));
            DetailLayout.ToolbarLayout.Items.Add(DetailLayout.GenerateMenuItem(
                Language.Translate("cdesk_default_close"), "RenlaVio.Resources.fa.small.close.png",
                Brushes.Gray.Color,
                CloseAction));
        }
    }
}
