/*
 * Shows one internal fulfillment record for viewing and editing. The lazy Object getter either
 * loads a stored record by Id_obj or, when Id_obj is negative, builds a new one in memory from the
 * constructor arguments and, if given, a parent fill. The record is shown in a general cell tab
 * and, under the conditions set in SubLayouts, a used-material document tab. Post must run before
 * PostSuccess, because PostSuccess reads the response field that Post sets to learn the server id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using static Prilatix.ApiPortal;
using Contract = Prilatix.Contract;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
using Request = Prilatix.Request;

namespace RenlaVio
{
    public class InternalFillDetailPanel : MainDetailPanel<Prilatix.InteralFill>
    {
        /// <summary>
        /// assign_id chooses which link field receives assign_value: 1 company, 2 contract, 3
        /// request, 4 work order, 5 task. For kinds 2 to 5, assign_company supplies the company id.
        /// </summary>
        private int assign_company;
        private int assign_id;
        private int assign_value;
        /// <summary>
        /// Id of a parent fill. When it is positive, a new record copies its links from that fill,
        /// overriding the assign_* values.
        /// </summary>
        private int fill_id;
        /// <summary>
        /// Kept from Post so that PostSuccess can read the server's copy of the record.
        /// </summary>
        private ApiResponse<Prilatix.InteralFill> response;
        public override Prilatix.Acl.Modules AclModule { get => Prilatix.Acl.Modules.fulfillment_record_internal; }
        public override Prilatix.InteralFill Object
        {
            get
            {
                // A negative Id_obj marks a record that has not been stored yet, so one is built
                // here. Otherwise the record is read from the local repository.
                if (_object == null)
                    if (Id_obj < 0)
                    {
                        // The temporary local id is the highest stored record id plus 123456; with
                        // 10 as that id it is 123466. After a successful post, PostSuccess swaps
                        // it for the server id.
                        _object = new Prilatix.InteralFill()
                        {
                            id = Prilatix.PrilatixRepository.MaxId<Prilatix.InteralFill>() + 123456,
                            fill_id = fill_id,
                            assign_id = assign_id,
                            solver_id = PrilatixApp.Config.User.Is_solver ? PrilatixApp.Config.User.id : 0,
                            mobile_sync = Prilatix.Enums.ObjectStatus.New
                        };
                        // Copies assign_value into the link field named by assign_id. For any
                        // other assign_id no link is set. Example: assign_id 3, assign_value 42,
                        // assign_company 7 gives request_id 42 and company_id 7.
                        switch (assign_id)
                        {
                            case 1:
                                _object.company_id = assign_value;
                                break;
                            case 2:
                                _object.contract_id = assign_value;
                                _object.company_id = assign_company;
                                break;
                            case 3:
                                _object.request_id = assign_value;
                                _object.company_id = assign_company;
                                break;
                            case 4:
                                _object.work_order_id = assign_value;
                                _object.company_id = assign_company;
                                break;
                            case 5:
                                _object.task_id = assign_value;
                                _object.company_id = assign_company;
                                break;
                        }

                        // Locks the link when it points below company level (kinds 2 to 5) and has
                        // a value. A company-only link stays editable.
                        if (assign_id != 1 && assign_value > 0) _object.LinkReadonly = true;

                        // A parent fill replaces all five links and locks them. Each later check
                        // overwrites assign_id, so it ends at the deepest link that is set.
                        // Example: a fill with company 7 and request 42 gives assign_id 3.
                        if (fill_id > 0)
                        {
                            _object.LinkReadonly = true;
                            var f = PrilatixRepository.GetItem<Fill>(fill_id);
                            _object.company_id = f.company_id;
                            _object.contract_id = f.contract_id;
                            _object.request_id = f.request_id;
                            _object.work_order_id = f.work_order_id;
                            _object.task_id = f.task_id;
                            if (f.company_id > 0) _object.assign_id = 1;
                            if (f.contract_id > 0) _object.assign_id = 2;
                            if (f.request_id > 0) _object.assign_id = 3;
                            if (f.work_order_id > 0) _object.assign_id = 4;
                            if (f.task_id > 0) _object.assign_id = 5;
                        }

                        // Id_obj now holds the temporary id, so it is no longer negative.
                        Id_obj = _object.id;
                    }
                    else
                    {
                        _object = PrilatixRepository.GetItem<Prilatix.InteralFill>(Id_obj);
                    }

                return _object;
            }
            set => _object = value;
        }
        protected override Action<string> AddFileAction
        {
            get => path =>
                {
                    // Only the local path is recorded here. Post uploads the file through
                    // UploadFiles.
                    Object.files.Add(new Attachment { filename = path });
                    RefreshContent();
                };
        }

        protected override List<DetailSubLayout> SubLayouts
        {
            get
            {
                // The tab list is built once and cached, so the material tab is decided at first
                // access. General always comes first. The material tab is added only for a record
                // whose status is not New, when fill usedMaterialDocs is on, the warehouse is
                // enabled and the user can read warehouse documents. The check runs on the UI
                // thread, and any exception is swallowed, which leaves only General.
                if (_subLayouts == null)
                {
                    _subLayouts = new List<DetailSubLayout> { General };
                    try
                    {
                        Application.Instance.Invoke(() =>
                        {
                            if (Object.mobile_sync != Prilatix.Enums.ObjectStatus.New
                                && PrilatixApp.Config.GlobalSettings.fill != null
                                && PrilatixApp.Config.GlobalSettings.fill.usedMaterialDocs
                                && PrilatixApp.Config.GlobalSettings.warehouse != null
                                && PrilatixApp.Config.GlobalSettings.warehouse.enabled
                                && Acl.Access(Acl.Modules.warehouse_warehouseDocument_record, Acl.Action.Read, false))
                                _subLayouts.Add(UsedMaterialDocumentTab);
                        });
                    }
                    catch { }
                }

                return _subLayouts;
            }
        }

        protected override int TableId { get => 13; }

        private Label _duration;
        private Label Duration
        {
            get
            {
                if (_duration == null)
                {
                    // The label text is fixed at creation. SetDuration rewrites it later.
                    _duration = new Label
                    {
                        TextColor = ColorHelper.White,
                        BackgroundColor = Brushes.Transparent.Color,
                        Font = FormHelper.TitleFont,
                        VerticalAlignment = VerticalAlignment.Center,
                        Style = "rounded",
                        Wrap = WrapMode.None,
                        Text = Language.Translate("ff_time") + ": " + Object.DurationVal
                    };
                    _duration.Style = "whitetext";
                }

                return _duration;
            }
        }

        private Panel _durationPanel;
        private Panel DurationPanel
        {
            get
            {
                if (_durationPanel == null)
                {
                    _durationPanel = new Panel
                    {
                        BackgroundColor = ColorHelper.PrilatixCyan,
                        Content = Duration,
                        Padding = new Padding(3, 0, 3, 0)
                    };
                    _durationPanel.Style = "rounded";
                }

                return _durationPanel;
            }
        }

        private CellSubLayout _general;
        private ListSubLayout<Prilatix.UsedMaterialDocument> _usedMaterialDocumentTab;

        private CellSubLayout General
        {
            get
            {
                if (_general == null)
                {
                    _general = new CellSubLayout(Language.Translate("req_request_general"));
                    // The manager builds the record's cells into the general tab's StackLayout.
                    // PostSuccess also calls it to reset its files.
                    _general.CellManager = new InternalFillManager(this, _general.Layout as StackLayout);
                }

                return _general;
            }
        }

        private ListSubLayout<UsedMaterialDocument> UsedMaterialDocumentTab
        {
            get
            {
                if (_usedMaterialDocumentTab == null)
                {
                    // The list passes the selected key as a string, or "-1" from its add button.
                    // It is converted to an int for the document panel. rightClick is null, so
                    // right clicks do nothing.
                    _usedMaterialDocumentTab = new ListSubLayout<UsedMaterialDocument>
                        (Object.MatDocuments, Language.Translate("cdesk_warehouse_movements"), obj =>
                        {
                            var formObjectModal = new FormObjectModal<UsedMaterialDocument>
                                (new UsedMaterialDocumentDetailPanel(Convert.ToInt32(obj), Object));
                            formObjectModal.Show();
                            // Dialog_Closed reloads the list once the modal closes and then
                            // removes this handler.
                            formObjectModal.Closed += Dialog_Closed;
                        }, null, CellStyle.Columns, Prilatix.UsedMaterialDocumentColumns.Columns);
                    _usedMaterialDocumentTab.AddButtonSupported = true;
                }

                return _usedMaterialDocumentTab;
            }
        }

        /// <summary>
        /// Opens a record by id. If id is negative, a new record is created under fill_id. Every
        /// constructor sets the fields before InitView, which may read Object.
        /// </summary>
        public InternalFillDetailPanel(SectionPanel<Prilatix.InteralFill> sectionPanel, int id, int fill_id) : base(sectionPanel)
        {
            Id_obj = id;
            this.fill_id = fill_id;
            InitView();
            DetailLayout.AddInfoItem(DurationPanel);
        }

        public InternalFillDetailPanel(int id, int fill_id)
        {
            Id_obj = id;
            this.fill_id = fill_id;
            InitView();
            DetailLayout.AddInfoItem(DurationPanel);
        }

        /// <summary>
        /// Creates a new record linked through assign_id. fill_id stays 0, so no parent fill
        /// overrides the link.
        /// </summary>
        public InternalFillDetailPanel(int assign_id, int assign_value, int assign_company)
        {
            this.assign_id = assign_id;
            this.assign_value = assign_value;
            this.assign_company = assign_company;

            Id_obj = -1;
            InitView();
            DetailLayout.AddInfoItem(DurationPanel);
        }

        public InternalFillDetailPanel(SectionPanel<Prilatix.InteralFill> sectionPanel, int assign_id, int assign_value, int assign_company) : base(sectionPanel)
        {
            this.assign_id = assign_id;
            this.assign_value = assign_value;
            this.assign_company = assign_company;

            Id_obj = -1;
            InitView();
            DetailLayout.AddInfoItem(DurationPanel);
        }

        public override bool CheckReadOnly() => false;

        /// <summary>
        /// The spacer expands and pushes EditInfo to the right end of the bottom toolbar.
        /// </summary>
        public override void InitBottomBar()
        {
            base.InitBottomBar();
            DetailLayout.SupportsBottomToolbar = true;
            DetailLayout.ToolbarBottom.Items.Add(new StackLayoutItem { Expand = true });
            DetailLayout.ToolbarBottom.Items.Add(EditInfo);
        }

        /// <summary>
        /// A new record gets a translated placeholder title. Any other record gets "num:
        /// description". The label is updated on the UI thread, and the same text is returned.
        /// </summary>
        public override string InitTitle()
        {
            if (Object == null) return "";

            var title = Object.mobile_sync == Prilatix.Enums.ObjectStatus.New ? Language.Translate("req_fulfillments_newInternalFulfillment")
                    : Object.num + ": " + Object.description;

            Application.Instance.Invoke(() =>
            {
                DetailLayout.DetailTitle.Text = title;
            });

            return title;
        }

        /// <summary>
        /// The record is uploaded and saved locally first. It is then sent to the server: a New
        /// record goes to the collection URL, still carrying its temporary id, and any other record
        /// goes to the URL with its id. The message is returned, and response is kept.
        /// </summary>
        public override InovaMsg Post()
        {
            response = null;
            Object.UploadFiles();
            Object.Save();

            if (Object.mobile_sync == Prilatix.Enums.ObjectStatus.New)
                response = Prilatix.ApiPortal.PostObject<Prilatix.InteralFill>("api/fill/internal", Object);
            else
                response = Prilatix.ApiPortal.PostObject<Prilatix.InteralFill>("api/fill/internal/" + Object.id, Object);

            return response.Msg;
        }

        /// <summary>
        /// Swaps the temporary id for the server's id and marks the record Unmodified, so the next
        /// Post goes to the update URL. It then re-syncs and retitles. Any exception is logged, and
        /// the steps after it are skipped.
        /// </summary>
        public override void PostSuccess()
        {
            try
            {
                General.CellManager.ResetFiles();
                Id_obj = response.Data.id;
                Object.id = response.Data.id;
                Object.mobile_sync = Prilatix.Enums.ObjectStatus.Unmodified;
                SyncObject();
                InitTitle();
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, e);
            }
        }

        /// <summary>
        /// Runs on a background task. MatDocuments is cleared, its value is handed back to the tab,
        /// and Refresh then moves the row update onto the UI thread. This access also creates the
        /// tab if it was never built.
        /// </summary>
        public override void RefreshLists()
        {
            Task.Factory.StartNew(() =>
            {
                Object.MatDocuments = null;
                UsedMaterialDocumentTab.List = Object.MatDocuments;
                UsedMaterialDocumentTab.Refresh();
            });
        }

        /// <summary>
        /// Rewrites the duration label on the UI thread, using the same format as at creation.
        /// </summary>
        public void SetDuration()
        {
            Application.Instance.Invoke(() =>
            {
                Duration.Text = Language.Translate("ff_time") + ": " + Object.DurationVal;
            });
        }

        /// <summary>
        /// Fetches the server copy from the mdevice endpoint. The old UPDATED_AT and status are
        /// captured before Object is replaced, so AfterSync can compare them with the new copy. If
        /// the sync returns null, the current record is kept.
        /// </summary>
        public override void SyncObject()
        {
            var so = PostManager.SyncObject(Object, "api/fill/internal/mdevice/", "", RefreshContent, tokenSource);
            var updated = Object.UPDATED_AT;
            var status = Object.mobile_sync;
            if (so == null)
                return;
            Object = so;

            AfterSync(updated, status);
        }

        protected override void DisposeManagers()
        {
            DisposeManager(_general);
            DisposeManager(_usedMaterialDocumentTab);
        }

        /// <summary>
        /// Replaces the toolbar with a Save item at the front and a Close item at the end.
        /// </summary>
        protected override void InitControls()
        {
            DetailLayout.ToolbarLayout.Items.Clear();
            DetailLayout.ToolbarLayout.Items.Insert(0, RenlaVio.DetailLayout.GenerateMenuItem(Language.Translate("save"), "RenlaVio.Resources.fa.small.save.png",
                ColorHelper.CdeskOrange, () => { SaveObject(); }));
            DetailLayout.ToolbarLayout.Items.Add(RenlaVio.DetailLayout.GenerateMenuItem(Language.Translate("cdesk_default_close"), "RenlaVio.Resources.fa.small.close.png",
                Brushes.Gray.Color, OnBackPressed));
        }

        /// <summary>
        /// Reacts only to material document modals. It unsubscribes first so that the same modal is
        /// handled once, then reloads the list as RefreshLists does, but on the calling thread.
        /// </summary>
        private void Dialog_Closed(object sender, System.EventArgs e)
        {
            if (sender is FormObjectModal<UsedMaterialDocument> modal)
            {
                modal.Closed -= Dialog_Closed;
                Object.MatDocuments = null;
                UsedMaterialDocumentTab.List = Object.MatDocuments;
                UsedMaterialDocumentTab.Refresh();
            }
        }
    }
}
