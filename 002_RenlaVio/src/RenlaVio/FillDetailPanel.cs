/*
 * Shows and edits one Fill in a detail panel. The Object accessor either loads the Fill from the
 * local repository by Id_obj or, when the id is negative, builds a new Fill whose links come from
 * the assign_* constructor arguments. SubLayouts builds the General layout first and, for fills
 * that are not new and when settings and Acl allow it, adds tabs for internal fills and used
 * material documents. Saving calls Post, which uploads files, saves locally and sends the Fill to
 * the api. PostSuccess then takes the server id and calls SyncObject, which merges server data
 * with locally modified internal fills.
 */
using Prilatix;
using static Prilatix.Enums;
using ValroRo;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio
{
    /// <summary>
    /// The detail panel for fill object. Contains an overview as well as
    /// other possible tabs. 
    /// </summary>
    public class FillDetailPanel : MainDetailPanel<Fill>
    {
        #region Members 

        /// <summary>
        /// Cached controls that show the fill's duration; DurationPanel is added to the info area
        /// by both constructors, and SetDuration updates the label's text.
        /// </summary>
        Label _duration;
        Panel _durationPanel;
        CellSubLayout _general;
        List<InteralFill> _interalFills;
        ListSubLayout<InteralFill> _internalFillsTab;
        ListSubLayout<UsedMaterialDocument> _usedMaterialDocumentTab;
        /// <summary>
        /// The assign fields are used only when Object builds a new Fill. assign_id chooses which
        /// link receives assign_value, and assign_company supplies company_id in every case except
        /// 1.
        /// </summary>
        int assign_company = 0;
        int assign_id = 0;
        int assign_value = 0;

        /// <summary>
        /// Holds the result of the last Post; PostSuccess reads response.Data.id from it.
        /// </summary>
        ApiPortal.ApiResponse<Fill> response;
        #endregion
        #region Accessors
        public override Acl.Modules AclModule { get => Acl.Modules.fulfillment_record_general; }
        public List<InteralFill> InternalFills
        {
            get
            {
                // The list is queried from the local store on first read. Setting the property to
                // null makes the next read query it again, which Dialog_Closed relies on.
                if (_interalFills == null)
                {
                    _interalFills = PrilatixRepository.Query<InteralFill>("SELECT * FROM InteralFill WHERE fill_id=?", Id_obj);
                }
                return _interalFills;
            }

            set => _interalFills = value;
        }

        public override Fill Object
        {
            get
            {
                //set some things for new fill
                if (_object == null)
                {

                    // A negative Id_obj marks a fill that has not been saved yet.
                    if (Id_obj < 0)
                    {
                        // The temporary id is the highest local Fill id plus 123456, e.g. 10 as
                        // that id gives 123466; the server id replaces it after a successful post.
                        _object = new Fill
                        {
                            id = PrilatixRepository.MaxId<Fill>() + 123456,
                            assign_id = assign_id,
                            company_id = 0,
                            contract_id = 0,
                            request_id = 0,
                            solver_id = PrilatixApp.Config.User.Is_solver ? PrilatixApp.Config.User.id : 0,
                            travel = true,
                            mobile_sync = ObjectStatus.New
                        };
                        // Example: assign_id 2, assign_value 7, assign_company 3 gives contract_id
                        // 7 and company_id 3. assign_id 1 puts assign_value into company_id. Any
                        // other assign_id leaves company, contract and request at 0.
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

                        // Case 1 is a company assignment, which stays editable; a value of 0 means
                        // nothing was assigned, so the links stay editable too.
                        if (assign_id != 1 && assign_value > 0)
                        {
                            // don't permit changes on links, when they were assigned already
                            _object.LinkReadonly = true;
                        }
                        // Id_obj takes the temporary id, so the InternalFills query and later
                        // reads use it instead of the negative value.
                        Id_obj = _object.id;
                    }
                    else
                    {
                        _object = PrilatixRepository.GetItem<Fill>(Id_obj);
                    }
                }

                return _object;
            }

            set => _object = value;

        }


        #endregion

        #region CommandActions

        protected override Action<string> AddFileAction => (path) =>
        {
            // The picked path is stored as the attachment's filename, and the content is redrawn
            // so the new file shows.
            Object.files.Add(new Attachment() { filename = path });
            RefreshContent();
        };
        protected override List<DetailSubLayout> SubLayouts
        {
            get
            {
                if (_subLayouts == null)
                {
                    // General is always the first tab. The other tabs are added on the UI thread,
                    // and any exception there is swallowed, which leaves General as the only tab.
                    _subLayouts = new List<DetailSubLayout> { General };
                    try
                    {
                        Eto.Forms.Application.Instance.Invoke(() =>
                        {
                            // New fills never get these tabs, because their id is still the
                            // temporary one.
                            if (Object.mobile_sync!=ObjectStatus.New && PrilatixApp.Config.GlobalSettings.fill._internal.enabled && Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Read))
                            {
                                _subLayouts.Add(InternalFillsTab);
                            }

                            if (Object.mobile_sync!=ObjectStatus.New && PrilatixApp.Config.GlobalSettings.fill != null && PrilatixApp.Config.GlobalSettings.fill.usedMaterialDocs && PrilatixApp.Config.GlobalSettings.warehouse != null && PrilatixApp.Config.GlobalSettings.warehouse.enabled && Acl.Access(Acl.Modules.warehouse_warehouseDocument_record, Acl.Action.Read))
                            {
                                _subLayouts.Add(UsedMaterialDocumentTab);
                            }
                        });
                    }
                    catch { }
                }
                return _subLayouts;
            }
        }
        protected override int TableId { get => 12; }

        private Label Duration
        {
            get
            {
                if (_duration == null)
                {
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
                    // Going through the Duration property works here because _duration is already
                    // assigned. The getter returns it without building a second label, and this
                    // assignment replaces the "rounded" style set above.
                    Duration.Style = "whitetext";
                }

                return _duration;
            }
        }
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

        private CellSubLayout General
        {
            get
            {
                if (_general == null)
                {
                    _general = new CellSubLayout(Language.Translate("req_request_general"));
                    // FillManager receives this panel and the sub-layout's Layout cast to
                    // StackLayout.
                    _general.CellManager = new Prilatix.FillManager(this, _general.Layout as StackLayout);
                }
                return _general;
            }
        }

        private ListSubLayout<InteralFill> InternalFillsTab
        {
            get
            {
                if (_internalFillsTab == null)
                {
                    // The clicked item arrives as obj and is converted to an int id. The modal
                    // then edits that internal fill under this fill's Id_obj, and closing it
                    // reloads the list through Dialog_Closed.
                    _internalFillsTab = new ListSubLayout<InteralFill>(InternalFills, Language.Translate("req_internal_fulfillments_section"), obj =>
                    {
                        var modal = new FormObjectModal<InteralFill>(new InternalFillDetailPanel(Convert.ToInt32(obj), Id_obj));
                        modal.Show();
                        modal.Closed += Dialog_Closed;
                    }, null, CellStyle.InternalFillCell);
                    // The add button appears only with Create permission on internal fills.
                    if (Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Create, false))
                    {
                        _internalFillsTab.AddButtonSupported = true;
                    }
                }
                return _internalFillsTab;
            }
        }
        private ListSubLayout<UsedMaterialDocument> UsedMaterialDocumentTab
        {
            get
            {
                if (_usedMaterialDocumentTab == null)
                {
                    // The list comes from Object.MatDocuments. The add button is always enabled
                    // here, unlike the internal fills tab.
                    _usedMaterialDocumentTab = new ListSubLayout<UsedMaterialDocument>(Object.MatDocuments, Language.Translate("prilatix_warehouse_movements"), obj =>
                    {
                        var modal = new FormObjectModal<UsedMaterialDocument>(new UsedMaterialDocumentDetailPanel(Convert.ToInt32(obj), Object));
                        modal.Show();
                        modal.Closed += Dialog_Closed;
                    }, null, CellStyle.Columns, UsedMaterialDocumentColumns.Columns);
                    _usedMaterialDocumentTab.AddButtonSupported = true;
                }
                return _usedMaterialDocumentTab;
            }
        }
        #endregion

        #region Constructors


        /// <summary>
        /// The assign values are stored before InitView because Object reads them the first time it
        /// builds a new Fill. The duration panel is added last, and it reads Object.DurationVal.
        /// </summary>
        public FillDetailPanel(SectionPanel<Fill> sectionPanel, int id, int assign_id = 0, int assign_value = 0, int assign_company = 0) : base(sectionPanel)
        {
            Id_obj = id;
            this.assign_id = assign_id;
            this.assign_value = assign_value;
            this.assign_company = assign_company;
            InitView();
            DetailLayout.AddInfoItem(DurationPanel);
        }
        /// <summary>
        /// Does the same steps as the constructor above, but without passing a SectionPanel to the
        /// base class.
        /// </summary>
        public FillDetailPanel(int id, int assign_id = 0, int assign_value = 0, int assign_company = 0)
        {
            Id_obj = id;
            this.assign_id = assign_id;
            this.assign_value = assign_value;
            this.assign_company = assign_company;
            InitView();
            DetailLayout.AddInfoItem(DurationPanel);
        }
        #endregion

        #region Configuration and Lifecycle 

        public override bool CheckReadOnly()
        {
            // The panel is reported as editable in every case.
            bool Is_readonly = false;

            return Is_readonly;
        }

        public override void InitBottomBar()
        {
            base.InitBottomBar();

            DetailLayout.SupportsBottomToolbar = true;
            DetailLayout.ToolbarBottom.Items.Clear();

            //Put editinfo to the right

            DetailLayout.ToolbarBottom.Items.Add(new StackLayoutItem() { Expand = true });
            // The expanding empty item before it takes up the free space, so EditInfo ends up at
            // the right edge.
            DetailLayout.ToolbarBottom.Items.Add(EditInfo);
        }

        public override String InitTitle()
        {
            if (Object == null)
            {
                return "";
            }
            // Example: a stored fill with num 15 and description "Pump" gets the title "15: Pump";
            // a new fill gets the translated new-fulfillment label.
            string title = Object.mobile_sync == ObjectStatus.New ? Language.Translate("req_fulfillments_newFulfillment") : Object.num.ToString() + ": " + Object.description;

            // Controls are updated on the UI thread, while the title is also returned to the
            // caller.
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                DetailLayout.DetailTitle.Text = title;
                if (sectionPanel != null)
                {
                    sectionPanel.SetDesktopPageValues(title);
                }
            });

            return title;
        }

        /// <summary>
        /// Handles the inner workings of uploading the fill's content to
        /// the api. 
        /// </summary>
        /// <returns>Error code from the API backend.</returns>
        public override InovaMsg Post()
        {
            response = null;
            // Files are uploaded and the Fill is saved locally before the api call, so the local
            // copy is already stored even when the post fails.
            Object.UploadFiles();
            Object.Save();

            // A new fill is created at api/fill; an existing one is sent to api/fill/{id}.
            if (Object.mobile_sync == ObjectStatus.New)
            {
                response = ApiPortal.PostObject<Fill>("api/fill", Object);
            }
            else
            {
                response = ApiPortal.PostObject<Fill>($"api/fill/{Object.id}", Object);
            }
            return response.Msg;
        }
        public override void PostSuccess()
        {
            try
            {
                General.CellManager.ResetFiles();
                // The server id replaces the temporary one in both Id_obj and the object. Marking
                // the fill Unmodified makes later Posts go to api/fill/{id} and makes InitTitle
                // show num and description.
                Id_obj = response.Data.id;
                Object.id = response.Data.id;
                Object.mobile_sync = ObjectStatus.Unmodified;
                ShouldInitDataset = true;
                forceRefreshContent = true;

                SyncObject();
                // The related request is updated off the UI thread, only when the setting equals 1
                // and the fill is linked to a request.
                Task.Run(() =>
                {
                   if(PrilatixApp.Config.GlobalSettings.request.automatic_change_status_received_after_fill_discussion==1 &&  Object.request_id>0)
                    {
                        Request request = ApiPortal.Get<Request>($"api/request/mdevice/{Object.request_id}");
                        if (request != null)
                        {
                            request.SetUdatetime = true;
                            PrilatixRepository.SaveItem(request, false, true);
                        }
                    }
                });
                InitTitle();
            }
            catch (Exception exc)
            {
                // Any failure is logged under the declaring type and method name instead of
                // reaching the caller.
                PrilatixLogger.Log($"{MethodBase.GetCurrentMethod().DeclaringType?.ToString()}/{MethodBase.GetCurrentMethod().Name}", exc);
            }
        }

        public override void RefreshLists()
        {
            // This runs on a background task. Clearing _interalFills makes the InternalFills
            // getter query the local store again.
            Task.Factory.StartNew(() =>
            {
                _interalFills = null;
                Object.MatDocuments = null;
                InternalFillsTab.List = InternalFills;
                InternalFillsTab.Refresh();
                UsedMaterialDocumentTab.List = Object.MatDocuments;
                UsedMaterialDocumentTab.Refresh();
            });
        }
        public void SetDuration()
        {
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                // The label may already be disposed when the panel has closed, so it is only
                // updated while alive.
                if (!Duration.IsDisposed)
                {
                    Duration.Text = Language.Translate("ff_time") + ": " + Object.DurationVal;
                }
            });
        }
        public override void SyncObject()
        {
            // PostManager returns null when there is nothing to take over, and the method then
            // stops.
            Fill obj = PostManager.SyncObject(Object, "api/fill/mdevice/", "", () =>
            {
                RefreshContent();
            }, tokenSource);

            if (obj == null)
            {
                return;
            }
            if (obj!=null)
            {
                // The previous UPDATED_AT and sync status are captured before Object is replaced,
                // so AfterSync can compare them with the new object.
                DateTime UPDATED_AT = Object.UPDATED_AT;
                var mobile_sync = Object.mobile_sync;
                Object = obj;
                //prevent old from becoming new, when new device comes...

                List<InteralFill> modified = InternalFills.Where(arg => arg.mobile_sync != ObjectStatus.Unmodified).ToList();
                //Get the latest one too!
                List<InteralFill> airforce = ApiPortal.GetList<InteralFill>($"api/fill/internal/mdevice/{Id_obj}?fieldset=fill");
                // If the server list could not be fetched, the local internal fills stay as they
                // are.
                if(airforce!=null)
                {
                    //prevent old from becoming new, when new device comes...
                    airforce =airforce.Where(arg=>!modified.Select(arg2=>arg2.id).ToList().Contains(arg.id)).ToList();
                    // Locally modified entries win over server copies with the same id. Example:
                    // modified ids {4} and server ids {3,4,5} give the local 4 followed by the
                    // server's 3 and 5.
                    List<InteralFill> _faster = new List<InteralFill>();
                    _faster.AddRange(modified);
                    _faster.AddRange(airforce);
                    InternalFills = _faster;
                    PrilatixRepository.SaveItems(InternalFills);
                }
                AfterSync(UPDATED_AT, mobile_sync);
            }
        }
        protected override  void DisposeManagers()
        {
            DisposeManager(_general);
            DisposeManager(_internalFillsTab);
            DisposeManager(_usedMaterialDocumentTab);
        }

        protected override void InitControls()
        {
            // The toolbar is rebuilt from scratch, with Save inserted first and Close appended
            // after it.
            DetailLayout.ToolbarLayout.Items.Clear();
            DetailLayout.ToolbarLayout.Items.Insert(0, DetailLayout.GenerateMenuItem(Language.Translate("save"), "RenlaVio.Resources.fa.small.save.png", ColorHelper.CdeskOrange, () =>
            {
                SaveObject();

            }));
            DetailLayout.ToolbarLayout.Items.Add(DetailLayout.GenerateMenuItem(Language.Translate("prilatix_default_close"), "RenlaVio.Resources.fa.small.close.png", Brushes.Gray.Color, OnBackPressed));
        }

        #endregion

        #region Event Handlers

        private void Dialog_Closed(object sender, EventArgs e)
        {
            if (sender is FormObjectModal<InteralFill> formObjectModal)
            {
                // The handler unsubscribes, so a modal never triggers the reload twice.
                formObjectModal.Closed -= Dialog_Closed;
                // Setting the list to null makes the next read of InternalFills query the local
                // store again.
                InternalFills = null;
                _internalFillsTab.List = InternalFills;
                _internalFillsTab.Refresh();
            }
            if (sender is FormObjectModal<UsedMaterialDocument> formObjectModalD)
            {
                formObjectModalD.Closed -= Dialog_Closed;
                Object.MatDocuments = null;
                UsedMaterialDocumentTab.List = Object.MatDocuments;
                UsedMaterialDocumentTab.Refresh();
            }
        }
        #endregion
    }
}
