/*
 * Shows a single announcement record for viewing and editing, and sends it to the API. The record
 * comes from the local repository, or it is created locally when the id is negative. It appears in
 * one general section, which an AnnouncementManager fills. Post saves the record locally and then
 * sends it to the API, and it keeps the response. PostSuccess must run after Post because it reads
 * that response to take the server id. It then re-syncs the record from the server and rebuilds
 * the title on the UI thread.
 */
using Prilatix;
using static Prilatix.Enums;
using RenlaVio;
using Eto.Drawing;
using Eto.Forms;
using System.Collections.Generic;
using System.Reflection;

namespace RenlaVio {
    public class AnnouncementsDetailPanel : MainDetailPanel<Announcement> {
        private CellSubLayout _general;

        /// <summary>
        /// Holds the result of the last Post so that PostSuccess can read the server-assigned id
        /// from it; Post clears it first.
        /// </summary>
        private Prilatix.ApiPortal.ApiResponse<Prilatix.Announcement> response;

        public override Prilatix.Acl.Modules AclModule {
            get { return Prilatix.Acl.Modules.announcement_record; }
        }

        /// <summary>
        /// Loads the record once and caches it in _object, so a later change to Id_obj alone does
        /// not reload it; only the setter replaces it.
        /// </summary>
        public override Announcement Object {
            get {
                if(_object == null) {
                    // A negative id means a new record; it gets the highest local id + 123456 (e.g.
                    // 4 as that id gives 123460) and is marked New so Post creates it instead of
                    // updating.
                    if(Id_obj < 0) {
                        _object = new Announcement {
                            id = PrilatixRepository.MaxId<Announcement>() + 123456,
                            mobile_sync = ObjectStatus.New,
                        };
                        // Id_obj is moved to the generated local id so that later reads refer to
                        // the new record rather than the negative placeholder.
                        Id_obj = _object.id;
                    } else {
                        _object = PrilatixRepository.GetItem<Announcement>(Id_obj);
                    }
                }
                return _object;
            }
            set { _object = value; }
        }

        protected override List<DetailSubLayout> SubLayouts {
            get {
                if(_subLayouts == null) {
                    _subLayouts = new List<DetailSubLayout> {
                        General,
                    };
                }
                return _subLayouts;
            }
        }

        protected override int TableId { get { return 56; } }


        /// <summary>
        /// Built once on first use. The `as` cast gives the manager null if the sub-layout's Layout
        /// is not a StackLayout.
        /// </summary>
        private CellSubLayout General {
            get {
                if(_general == null) {
                    _general = new CellSubLayout(Language.Translate("req_request_general"));
                    _general.CellManager = new AnnouncementManager(this, _general.Layout as StackLayout);
                }
                return _general;
            }
        }

        public AnnouncementsDetailPanel(int id) {
            Id_obj = id;
            InitView();
        }

        public AnnouncementsDetailPanel(SectionPanel<Announcement> sectionPanel, int id)
            : base(sectionPanel) {
            Id_obj = id;
            InitView();
        }

        public override bool CheckReadOnly() {
            return false;
        }

        /// <summary>
        /// The empty item with Expand set fills the free space ahead of EditInfo, so EditInfo sits
        /// at the far end of the bottom toolbar.
        /// </summary>
        public override void InitBottomBar() {
            base.InitBottomBar();
            DetailLayout.SupportsBottomToolbar = true;
            DetailLayout.ToolbarBottom.Items.Add(new StackLayoutItem { Expand = true });
            DetailLayout.ToolbarBottom.Items.Add(EditInfo);
        }

        /// <summary>
        /// Returns "" and leaves the UI alone when there is no record or no layout yet. A record
        /// still marked New gets the translated "new" caption. Any other record shows its title,
        /// and an empty title becomes a single space. The label and the section page are updated
        /// through Application.Instance.Invoke so they change on the UI thread.
        /// </summary>
        public override string InitTitle() {
            if(Object == null || DetailLayout == null) {
                return "";
            }

            string title = "";
            if(Object.mobile_sync == ObjectStatus.New) {
                title = Language.Translate("cdesk_anno_new");
            } else {
                title = Object.title;
                if(string.IsNullOrEmpty(title)) {
                    title = " ";
                }
            }
            Application.Instance.Invoke(() => {
                DetailLayout.DetailTitle.Text = title;
                if(sectionPanel != null) {
                    sectionPanel.SetDesktopPageValues(title);
                }
            });
            return title;
        }

        /// <summary>
        /// Saves locally before sending. A New record goes to "api/announcement"; any other goes to
        /// its own path, e.g. id 42 gives "api/announcement/42". The response is kept in the field,
        /// and its message is returned.
        /// </summary>
        public override ValroRo.InovaMsg Post() {
            response = null;
            Object.Save();
            if(Object.mobile_sync == ObjectStatus.New) {
                response = ApiPortal.PostObject<Announcement>("api/announcement", Object);
            } else {
                response = ApiPortal.PostObject<Announcement>("api/announcement/" + Object.id.ToString(), Object);
            }

            return response.Msg;
        }

        /// <summary>
        /// Copies the server id into both Id_obj and the record, then marks it Unmodified so the
        /// next Post updates rather than creates. Exceptions are logged under "Type/Method" and not
        /// rethrown.
        /// </summary>
        public override void PostSuccess() {
            try {
                Id_obj = response.Data.id;
                Object.id = response.Data.id;
                Object.mobile_sync = ObjectStatus.Unmodified;
                SyncObject();
                InitTitle();
            } catch(System.Exception e) {
                PrilatixLogger.Log(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name, e, "");
            }
        }

        public override void RefreshLists() {
        }


        /// <summary>
        /// Fetches the record through "api/announcement/mdevice/"; a null result keeps the current
        /// record unchanged. The content is fully redrawn only if UPDATED_AT changed and the new
        /// value is not a default date (year 1). Otherwise only the read-only state is reapplied.
        /// In both cases the original values and edit info are reset to the synced record.
        /// </summary>
        public override void SyncObject() {
            var current = PostManager.SyncObject<Announcement>(Object, "api/announcement/mdevice/", "", () => { RefreshContent(); }, tokenSource);
            if(current == null) {
                return;
            }
            var lastModified = Object.UPDATED_AT;
            Object = current;
            if(lastModified != Object.UPDATED_AT && Object.UPDATED_AT.Year != 1) {
                RefreshContent();
            } else {
                SetReadOnly(CheckReadOnly());
            }
            SetOriginalValues();
            UpdateEditInfo();
        }

        protected override void DisposeManagers() {
            DisposeManager(_general);
        }

        /// <summary>
        /// Rebuilds the top toolbar from empty, with Save inserted at index 0 and Close added after
        /// it.
        /// </summary>
        protected override void InitControls() {
            DetailLayout.ToolbarLayout.Items.Clear();
            DetailLayout.ToolbarLayout.Items.Insert(0
             , RenlaVio.DetailLayout.GenerateMenuItem(Language.Translate("save")
                                                            , "RenlaVio.Resources.fa.small.save.png"
                                                            , ColorHelper.CdeskOrange, () => SaveObject()
                    )
            );
            DetailLayout.ToolbarLayout.Items.Add(
                RenlaVio.DetailLayout.GenerateMenuItem(
                    Language.Translate("cdesk_default_close")
                    , "RenlaVio.Resources.fa.small.close.png"
                    , Colors.Gray
                    , OnBackPressed));
        }
    }
}
