/*
 * Detail panel for a wall post. It loads the post from local storage or builds a new local record
 * for it, and shows a general tab, a recipients tab and, for a post that is not new, a read tab
 * listing wall users. SaveObject checks the lock, ownership and required fields before handing the
 * save to PostManager. Post and PostSuccess share the response field: Post fills it, and
 * PostSuccess reads it to adopt the server id and then calls SyncObject. SyncObject stores any
 * returned wall users, reloads the read list in the background, and redraws only when the server
 * timestamp changed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Reflection;
using Eto.Forms;
using Eto.Drawing;
using Prilatix;
using static Prilatix.MenuManager;

namespace RenlaVio
{
    public class WallDetailPanel : MainDetailPanel<Wall>
    {
        CellSubLayout _general;
        ListSubLayout<WallUser> _readTab;
        CellSubLayout _recipients;
        /// <summary>
        /// Cached rows for the read tab. Null means the next WallUsers read queries the store
        /// again.
        /// </summary>
        List<WallUser> _wallUsers;

        public override Acl.Modules AclModule
        {
            get
            {
                return Acl.Modules.wall;
            }
        }
        public override Wall Object
        {
            get
            {
                if (_object == null)
                {
                    // A negative id means a post not yet saved anywhere. A local id is made from
                    // the highest stored id plus a fixed offset, e.g. 10 as that id gives 123466,
                    // and is marked New so Post() creates it instead of updating.
                    if (Id_obj < 0)
                    {
                        _object = new Wall()
                        {
                            id = PrilatixRepository.MaxId<Wall>() + 123456,
                            mobile_sync = Enums.ObjectStatus.New,
                        };

                        Id_obj = _object.id;
                    }
                    else
                    {
                        _object = PrilatixRepository.GetItem<Wall>(Id_obj);
                    }
                }

                return _object;
            }

            set
            {
                _object = value;
            }
        }

        public List<WallUser> WallUsers
        {
            get
            {
                if (_wallUsers == null)
                {
                    // The join adds each row's user_name. The datetime filter keeps only rows
                    // whose deleted_at still holds the year-1 default value. Id_obj fills the ?
                    // parameter.
                    _wallUsers = PrilatixRepository.Query<WallUser>("SELECT WallUser.*,User.name as user_name FROM WallUser LEFT JOIN User ON User.id = WallUser.id_user WHERE id_wall=? AND datetime(WallUser.deleted_at) = datetime('0001-01-01 00:00:00')", Id_obj);
                }

                return _wallUsers;
            }
            set
            {
                _wallUsers = value;
            }
        }

        protected override Action<string> AddFileAction
        {
            get
            {
                return new Action<string>((path) =>
                {
                    // The attachment is added only to the in-memory post. RefreshContent redraws
                    // the tabs so it shows.
                    Object.files.Add(new Attachment() { filename = path });
                    RefreshContent();
                });
            }
        }

        protected override List<DetailSubLayout> SubLayouts
        {
            get
            {
                if (_subLayouts == null)
                {
                    // The list is cached in _subLayouts, so the tab choice is made on first
                    // access. A post that is New at that moment gets only the general and
                    // recipients tabs.
                    _subLayouts = new List<DetailSubLayout>() {
                        General,
                        Recipients,
                    };

                    if (Object.mobile_sync != Enums.ObjectStatus.New)
                    {
                        _subLayouts.Add(ReadTab);
                    }
                }
                return _subLayouts;
            }
        }

        protected override int TableId
        {
            get
            {
                return 16;
            }
        }

        /// <summary>
        /// Layout for main gerneral tab
        /// </summary>
        CellSubLayout General
        {
            get
            {
                if (_general == null)
                {
                    _general = new CellSubLayout(Language.Translate("req_request_general"));
                    _general.CellManager = new WallManager(this, _general.Layout as StackLayout);
                }

                return _general;
            }
        }


        /// <summary>
        /// Layout for read tab
        /// </summary>
        ListSubLayout<WallUser> ReadTab
        {
            get
            {
                if (_readTab == null)
                {
                    // The open and context callbacks are empty, so a tap or context click on a row
                    // does nothing. The add button is switched off just below.
                    _readTab = new ListSubLayout<WallUser>(WallUsers, Language.Translate("cdesk_wall_read"), (id) =>
                    {

                    }, (index) =>
                    {

                    }, CellStyle.WallUser);

                    _readTab.AddButtonSupported = false;
                }

                return _readTab;
            }
        }

        /// <summary>
        /// Layout for recipients tab
        /// </summary>
        CellSubLayout Recipients
        {
            get
            {
                if (_recipients == null)
                {
                    _recipients = new CellSubLayout(Language.Translate("cdesk_wall_recipients"));
                    _recipients.CellManager = new WallRecipientManager(this, _recipients.Layout as StackLayout);
                }

                return _recipients;
            }
        }

        public WallDetailPanel(int id) : base()
        {
            Id_obj = id;
            InitView();
        }

        public WallDetailPanel(SectionPanel<Wall> sectionPanel, int id) : base(sectionPanel)
        {
            Id_obj = id;
            InitView();
        }

        #region Override from DetailPanel<Wall>

        /// <summary>
        /// Every opened post counts as editable and allowed. A non-author editing an existing post
        /// is stopped later, in SaveObject.
        /// </summary>
        public override bool CheckReadOnly()
        {
            return false;
        }

        public override bool CheckRights()
        {
            return true;
        }

        public override void InitBottomBar()
        {
            base.InitBottomBar();
            DetailLayout.SupportsBottomToolbar = true;
            // The expanding empty item takes up the free space, so EditInfo sits at the far end of
            // the bottom bar.
            DetailLayout.ToolbarBottom.Items.Add(new StackLayoutItem() { Expand = true });
            DetailLayout.ToolbarBottom.Items.Add(EditInfo);
        }

        public override string InitTitle()
        {
            // Returns an empty title until both the object and the layout exist. Otherwise the
            // title label and, when the panel was opened from a section, the desktop page are set
            // on the UI thread, and the same text is returned.
            if (Object == null || DetailLayout == null)
            {
                return "";
            }
            else
            {
                string title = "";
                if (Object.mobile_sync == Enums.ObjectStatus.New)
                {
                    title = Language.Translate("cdesk_wall_new");
                }
                else
                {
                    title = Object.title;
                }

                Application.Instance.Invoke(() =>
                {
                    DetailLayout.DetailTitle.Text = title;

                    if (sectionPanel != null)
                    {
                        sectionPanel.SetDesktopPageValues(title);
                    }
                });

                return title;
            }
        }

        /// <summary>
        /// Post sets this field and PostSuccess reads it. It is null from the start of Post until
        /// the API call returns.
        /// </summary>
        ApiPortal.ApiResponse<Wall> response;
        public override ValroRo.InovaMsg Post()
        {
            response = null;
            // The object is saved first. Then its mobile_sync status picks the endpoint: a New
            // post goes to api/wall and any other post goes to api/wall/{id}.
            Object.Save();

            if (Object.mobile_sync == Enums.ObjectStatus.New)
            {
                response = ApiPortal.PostObject<Wall>("api/wall", Object);
            }
            else
            {
                response = ApiPortal.PostObject<Wall>("api/wall/" + Object.id.ToString(), Object);
            }

            return response.Msg;
        }

        public override void PostSuccess()
        {
            try
            {
                // If response or its Data is null, this throws into the catch and the error is
                // only logged. Marking the post Unmodified before SyncObject and InitTitle makes
                // the title switch from the "new" text to the post's own title.
                Id_obj = response.Data.id;
                Object.id = response.Data.id;
                Object.mobile_sync = Enums.ObjectStatus.Unmodified;
                SyncObject();
                InitTitle();
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, e);
            }
        }

        public override void RefreshLists()
        {
            // Runs on a worker thread. Clearing _wallUsers forces WallUsers to query again, and
            // the fresh list goes to the read tab. Reading ReadTab here builds that tab if it is
            // missing, even for a new post.
            Task.Factory.StartNew(() =>
            {
                _wallUsers = null;
                ReadTab.List = WallUsers;

                ReadTab.Refresh();
            });
        }

        public override void SaveObject()
        {
            if (IsLocked)
            {
                // A locked post stops the save only when it implements ILockable, so the lock
                // holder's name can be shown. Otherwise the checks carry on.
                ILockable lockable = Object as ILockable;
                if (lockable != null)
                {
                    MessageBox.Show(Language.Translate("request_locked_by") + " " + lockable.recordLock.user_name, MessageBoxType.Warning);
                    return;
                }
            }

            // Only the author may save an existing post; a New post skips this check. The message
            // is shown on the UI thread, and the outer return is what ends the save.
            if (Object.insertedby != PrilatixApp.Config.User.id && Object.mobile_sync != Enums.ObjectStatus.New)
            {
                Application.Instance.Invoke(() =>
                {
                    MessageBox.Show(Language.Translate("cdesk_default_perm_denied"), MessageBoxType.Warning);
                    return;
                });
                return;
            }

            // ValidateBeforeSave returns the text of the missing fields. Null or empty means
            // nothing is missing.
            var errors = ValidateBeforeSave();
            if (!string.IsNullOrEmpty(errors))
            {
                Application.Instance.Invoke(() =>
                {
                    MessageBox.Show(Language.Translate("cdesk_fill_required_fields_lbl") + ":\n" + errors, MessageBoxType.Warning);
                });
                return;
            }

            PostManager.SaveObject(false);
        }

        public override void SyncObject()
        {
            // PostManager.SyncObject receives the endpoint prefix, the read=true query and a
            // callback that redraws from the current data. A null result ends the sync here with
            // nothing changed.
            Wall item = PostManager.SyncObject(Object, "api/wall/mdevice/", "read=true",
            () =>
            {
                RefreshContent(); //Refresh from previous data
            },
            tokenSource);
            if (item == null)
            { 
                return; 
            }

            //handle wall users
            if (item.wall_users != null)
            {
                PrilatixRepository.SaveItems(item.wall_users);
                RefreshLists();
            }

            // The old timestamp is kept before Object is replaced. A changed UPDATED_AT whose year
            // is not 1 (the DateTime default) redraws everything. Otherwise only the read-only
            // state is applied again, and CheckReadOnly always gives false.
            DateTime OUTDATED_AT = Object.UPDATED_AT;
            Object = item;
            if (OUTDATED_AT != Object.UPDATED_AT && Object.UPDATED_AT.Year != 1)
            {
                //Refresh if updated
                RefreshContent();
            }
            else
            {
                SetReadOnly(CheckReadOnly());
            }

            UpdateEditInfo();
        }

        protected override void DisposeManagers()
        {
            DisposeManager(_general);
            DisposeManager(_recipients);
            DisposeManager(_readTab);
        }

        protected override void InitControls()
        {
            DetailLayout.ToolbarLayout.Items.Clear();
            // The toolbar is cleared before save goes in at index 0 and close at the end, so
            // repeated calls don't pile up buttons.
            DetailLayout.ToolbarLayout.Items.Insert(0, DetailLayout.GenerateMenuItem(Language.Translate("save"), "RenlaVio.Resources.fa.small.save.png", ColorHelper.CdeskOrange, () =>
            {
                SaveObject();
            }));
            DetailLayout.ToolbarLayout.Items.Add(DetailLayout.GenerateMenuItem(Language.Translate("cdesk_default_close"), "RenlaVio.Resources.fa.small.close.png", Brushes.Gray.Color, OnBackPressed));
        }

        #endregion
    }
}
