/*
 * Shows one approval process in two sections: general data from an ApprovalManager, and its steps
 * from an ApprovalStepManager in a right-hand tab. The record is loaded from the local repository
 * or created locally. SyncObject replaces it with the server's detail version and redraws. The
 * screen does not send data: Post returns an empty message, SaveObject does nothing and the
 * toolbar offers only Close. CheckRights blocks the screen when offline. ShowProgressDialog and
 * HideProgressDialog share one dialog field and both run on the UI thread.
 */
using Prilatix;
using static Prilatix.Enums;
using RenlaVio;
using Eto.Drawing;
using Eto.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RenlaVio {
    public class ApprovalDetailPanel : MainDetailPanel<Approval> {
        private CellSubLayout _general;

        private CellSubLayout _steps;

        private DialogProgressBar dialogProgressBar;

        private Prilatix.ApiPortal.ApiResponse<Prilatix.Wall> response;

        public override Prilatix.Acl.Modules AclModule {
            get { return Prilatix.Acl.Modules.approval; }
        }

        /// <summary>
        /// Loaded once and cached. A negative id gets a local id of the highest record id + 123456,
        /// but unlike new announcements no sync status is set here.
        /// </summary>
        public override Approval Object {
            get {
                if(_object == null) {
                    // A negative id gets a local id of the highest record id + 123456.
                    if(Id_obj < 0) {
                        _object = new Approval {
                            id = PrilatixRepository.MaxId<Approval>() + 123456,
                        };
                        // Object here returns the _object just assigned, so Id_obj takes the
                        // generated id.
                        Id_obj = Object.id;
                    } else {
                        _object = PrilatixRepository.GetItem<Approval>(Id_obj);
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
                        Steps,
                    };
                }
                return _subLayouts;
            }
        }

        protected override int TableId { get { return 16; } }


        private CellSubLayout General {
            get {
                if(_general == null) {
                    _general = new CellSubLayout(Language.Translate("req_request_general"));
                    _general.CellManager = new ApprovalManager(this, _general.Layout as StackLayout);
                }
                return _general;
            }
        }

        /// <summary>
        /// Built once on first use, with its tab placed on the right; the manager gets the layout
        /// through an `as` cast, so it is null if that layout is not a StackLayout.
        /// </summary>
        private CellSubLayout Steps {
            get {
                if(_steps == null) {
                    _steps = new CellSubLayout(Language.Translate("steps_of_approval")) { TabPosition = DetailSubLayout.TabMode.Right };
                    _steps.CellManager = new ApprovalStepManager(this, _steps.Layout as StackLayout);
                }

                return _steps;
            }
        }

        public ApprovalDetailPanel(int id) {
            Id_obj = id;
            InitView();
        }

        public ApprovalDetailPanel(SectionPanel<Approval> sectionPanel, int id)
            : base(sectionPanel) {
            Id_obj = id;
            InitView();
        }

        /// <summary>
        /// Errors from closing are swallowed, and the field is cleared either way so the next
        /// ShowProgressDialog creates a fresh dialog.
        /// </summary>
        public void HideProgressDialog() {
            Application.Instance.Invoke(() => {
                if(dialogProgressBar != null) {
                    try {
                        dialogProgressBar.Close();
                    } catch { }
                    dialogProgressBar = null;
                }
            });
        }

        public override bool CheckReadOnly() {
            return false;
        }

        /// <summary>
        /// When there is no internet access, it shows the warning and runs CloseAction on the UI
        /// thread. The caller receives the method's own false, because the false returned inside
        /// the lambda goes only to Invoke. With access it returns true.
        /// </summary>
        public override bool CheckRights() {
            if(!InternetAccess.HasInternetAccess) {
                Application.Instance.Invoke(() => {
                    MessageBox.Show(Language.Translate("not_available_in_offline"), MessageBoxType.Warning);
                    if(CloseAction != null) {
                        CloseAction.Invoke();
                    }
                    return false;
                });
                return false;
            }

            return true;
        }

        public override string InitTitle() {
            if(Object == null || DetailLayout == null) {
                return "";
            }
            // Built from the id, not the record's fields, e.g. id 17 gives the translated
            // "approval_process" text followed by " - 17".
            string title = Language.Translate("approval_process") + " - " + Id_obj.ToString();
            Application.Instance.Invoke(() => {
                DetailLayout.DetailTitle.Text = title;
                if(sectionPanel != null) {
                    sectionPanel.SetDesktopPageValues(title);
                }
            });
            return title;
        }

        /// <summary>
        /// Approvals are not posted from this screen, so nothing is sent and no error is returned.
        /// </summary>
        public override ValroRo.InovaMsg Post() {
            return new ValroRo.InovaMsg();
        }

        /// <summary>
        /// Exceptions here are logged under "Type/Method" and not rethrown.
        /// </summary>
        public override void PostSuccess() {
            try {
                Id_obj = response.Data.id;
                Object.mobile_sync = ObjectStatus.Unmodified;
                SyncObject();
                InitTitle();
            } catch(System.Exception e) {
                PrilatixLogger.Log(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType + "/" + System.Reflection.MethodBase.GetCurrentMethod().Name, e, "");
            }
        }

        public override void RefreshLists() {
        }

        public override void SaveObject() {
        }

        /// <summary>
        /// A new dialog is made only when there is none or the last one is no longer visible, so
        /// repeated calls do not stack dialogs. ShowModalAsync returns without waiting for the
        /// dialog to close.
        /// </summary>
        public void ShowProgressDialog() {
            Application.Instance.Invoke(() => {
                if(dialogProgressBar == null || !dialogProgressBar.Visible) {
                    dialogProgressBar = new DialogProgressBar(Language.Translate("cdesk_loading_lbl"));
                    dialogProgressBar.ShowModalAsync();
                }
            });
        }

        /// <summary>
        /// Always replaces the record with the server's "fieldset=detail" version, e.g. id 17
        /// requests "api/approval/mdevice/17", and then redraws the content.
        /// </summary>
        public override void SyncObject() {
            Object = ApiPortal.Get<Approval>("api/approval/mdevice/" + Id_obj.ToString(), "", "fieldset=detail", null, false, null);
            RefreshContent();
        }

        protected override void DisposeManagers() {
            DisposeManager(_general);
            DisposeManager(_steps);
        }

        /// <summary>
        /// Only a Close item is added, because this screen has nothing to save.
        /// </summary>
        protected override void InitControls() {
            DetailLayout.ToolbarLayout.Items.Clear();
            DetailLayout.ToolbarLayout.Items.Add(
                RenlaVio.DetailLayout.GenerateMenuItem(Language.Translate("cdesk_default_close")
                    , "RenlaVio.Resources.fa.small.close.png"
                    , Colors.Gray
                    , OnBackPressed));
        }
    }
}
