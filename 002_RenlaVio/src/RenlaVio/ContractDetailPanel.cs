using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Prilatix;
using static Prilatix.Acl;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    public class ContractDetailPanel : MainDetailPanel<Contract>
    {
        ListSubLayout<Request> _requestsTab;
        ListSubLayout<Task> _tasksTab;
        ListSubLayout<BaseFill> _fillsTab;
        private CellSubLayout _general;
        private CellSubLayout _advanced;
        private HistoryLayout _history;
        private List<BaseFill> _fills;
        private ContractObjectLayout _objects;
        public List<BaseFill> Fills {
            get {
                if (_fills == null) {
                    _fills = BaseFill.GetContractFillsWithChilds(Object.id);
                }
                return _fills;
            }
            set {
                _fills = value;
            }
        }
        public override Contract Object {
            get {
                if(_object == null) {
                    if (Id_obj < 0) // new Instance
                    {
                        _object = new Contract() { id = PrilatixRepository.MaxId<Contract>() + 123456, mobile_sync = Enums.ObjectStatus.New, id_leader = PrilatixApp.Config.User.Is_solver ? PrilatixApp.Config.User.id : 0, files = new List<Attachment>(), Properties = new List<CustomProperty>(PrilatixApp.Config.CustomFieldsCtr) };
                        PrilatixApp.Config.CustomFieldsCtr = null;
                        Id_obj = _object.id;
                    } else {
                        _object = PrilatixRepository.GetItem<Contract>(Id_obj);
                    }
                }
                return _object;
            }
            set {
                _object = value;
            }
        }
        public List<Request> Requests {
            get {
                if (_requests == null) {
                    _requests = PrilatixRepository.Query<Request>("SELECT Request.*, Company.name as company_name FROM Request LEFT JOIN Company ON Request.id_company = Company.id WHERE Request.id_rc = ? ", Id_obj);
                }
                return _requests;
            }
            set {
                _requests = value;
            }
        } List<Request> _requests;
        public List<Task> Tasks {
            get {
                if (_tasks == null) {
                    _tasks = PrilatixRepository.Query<Task>("SELECT Task.*, Company.name as company_name FROM Task LEFT JOIN Company ON Task.company_id = Company.id WHERE Task.contract_id = ?", Id_obj);
                }
                return _tasks;
            }
            set {
                _tasks = value;
            }
        } List<Task> _tasks;
        public override Acl.Modules AclModule {
            get {
                return Acl.Modules.deal_record;
            }
        }
        protected override Action<string> AddFileAction {
            get {
                return (string path) => {
                    Object.files.Add(new Attachment() { filename = path });
                    RefreshContent();
                };
            }
        }
        protected override List<DetailSubLayout> SubLayouts {
            get {
                if (_subLayouts == null) {
                    _subLayouts = new List<DetailSubLayout>() { General };
                    Eto.Forms.Application.Instance.Invoke(() => {
                        if (Object.Properties.Count > 0) {
                            _subLayouts.Add(Advanced);
                        }
                        if (Object.mobile_sync != Enums.ObjectStatus.New) {
                            if (Acl.Access(Modules.request, Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.request.enabled) {
                                _subLayouts.Add(RequesTab);
                            }
                            if (Acl.Access(Modules.fulfillment, Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.fill.enabled) {
                                _subLayouts.Add(FillsTab);
                            }
                            if (Acl.Access(Modules.task, Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.task.enabled) {
                                _subLayouts.Add(TasksTab);
                            }
                            if (PrilatixApp.Config.GlobalSettings.contract?.device != null && PrilatixApp.Config.GlobalSettings.contract.device.enabled && Acl.Access(Modules.cmdb, Acl.Action.Read, false)) {
                                _subLayouts.Add(Objects);
                            }
                        }
                        if (Object.mobile_sync != Enums.ObjectStatus.New) {
                            _subLayouts.Add(History);
                        }
                    });
                }
                return _subLayouts;
            }
        }
        
        protected override int TableId {
            get {
                return 15;
            }
        }

        ApiPortal.ApiResponse<int> response;


        CellSubLayout Advanced {
            get {
                if (_advanced == null) {
                    _advanced = new CellSubLayout(Language.Translate("req_request_advanced"));
                    _advanced.CellManager = new ContractAdvancedManager(this, _advanced.Layout as StackLayout);
                }
                return _advanced;
            }
        }
        ListSubLayout<BaseFill> FillsTab {
            get {
                if (_fillsTab == null) {
                    _fillsTab = new ListSubLayout<BaseFill>(Fills, Language.Translate("req_fulfillments_section"), (obj) => { // select action
                        var id = Convert.ToInt32(obj);
                        if (id == -1) {
                            var modal = new FormObjectModal<Fill>(new FillDetailPanel(id, 2, Id_obj));
                            modal.Closed += (s, e) => { RefreshLists(); }; modal.Show();
                        } else {
                            var fill = Fills.Where(arg => arg.id == id).First();
                            if (fill != null) {
                                if (fill._internal) {
                                    var modal = new FormObjectModal<InteralFill>(new InternalFillDetailPanel(id, fill.fill_id));
                                    modal.Closed += (s, e) => { RefreshLists(); }; modal.Show();
                                } else {
                                    var modal = new FormObjectModal<Fill>(new FillDetailPanel(id, 2, Id_obj));
                                    modal.Closed += (s, e) => { RefreshLists(); }; modal.Show();
                                }
                            }
                        }
                    }, (int index) => { // context action  
                        try {
                            FillContextMenu.Show(Fills[index], () => {
                                Fills = null;
                                _fillsTab.List = Fills;
                                _fillsTab.Refresh();
                            }, this);
                        } catch (Exception E) {
                            #if DEBUG
                                                throw E;
                            #endif
                        }
                        return;
                    }, CellStyle.Fill, null);
                    if (Acl.Access(Modules.fulfillment_record_general, Acl.Action.Create, false)) {
                        _fillsTab.AddButtonSupported = true;
                    }
                    if (Acl.Access(Modules.fulfillment_record_internal, Acl.Action.Create, false)) {
                        _fillsTab.AltButton = new Button((sender, e) => {
                            var modal = new FormObjectModal<InteralFill>(new InternalFillDetailPanel(2, Id_obj, Object.id_company));
                            modal.Closed += (s, e2) => { RefreshLists(); }; modal.Show();
                        }) { Text = "+ " + Language.Translate("req_fulfillments_internalListControladd_lbl"), BackgroundColor = ColorHelper.CdeskInternalFillOrange, TextColor = ColorHelper.White, ImagePosition = ButtonImagePosition.Right, Style = "orange" };
                    }
                }
                return _fillsTab;
            }
        }
        CellSubLayout General {
            get {
                if (_general == null) {
                    _general = new CellSubLayout(Language.Translate("req_request_general"));
                    _general.CellManager = new ContractManager(this, _general.Layout as StackLayout);
                }
                return _general;
            }
        }
        HistoryLayout History {
            get {
                if (_history == null) {
                    _history = new HistoryLayout(Language.Translate("req_history_section"), "api/contract/"+ this.Id_obj);
                }
                return _history;
            }
        }
        ContractObjectLayout Objects {
            get {
                if(_objects == null) {
                    _objects = new ContractObjectLayout(Language.Translate("req_section_object"), this.Object);
                }
                return _objects;
            }
        }
        ListSubLayout<Request> RequesTab {
            get {
                if (_requestsTab == null) {
                    _requestsTab = new ListSubLayout<Request>(Requests, Language.Translate("cdesk_request_lbl"), (obj) => { // select action
                        var modal = new FormObjectModal<Request>(new RequestDetailPanel(Convert.ToInt32(obj),"","",Object.id_company,Object.id));
                        modal.Closed += (s, e) => { RefreshLists(); };
                        modal.Show();
                    }, (int index) => { // context action  
                        try {
                            RequestContextMenu.Show(Requests[index], () => {
                                Requests = null;
                                _requestsTab.List = Requests;
                                _requestsTab.Refresh();
                            }, this);
                        } catch (Exception E) {
#if DEBUG
					throw E;
#endif
                        }
                        return;
                    }, CellStyle.Default, null);
                    if (Acl.Access(Modules.request_helpdesk, Acl.Action.Create, false)) {
                        _requestsTab.AddButtonSupported = true;
                    }
                }
                return _requestsTab;
            }
        }
        
        ListSubLayout<Task> TasksTab {
            get {
                if (_tasksTab == null) {
                    _tasksTab = new ListSubLayout<Task>(Tasks, Language.Translate("cdesk_task_lbl"), (obj) => { // select action
                        var modal = new FormObjectModal<Task>(new TaskDetailPanel(Convert.ToInt32(obj),TaskDetailPanel.TaskLink.Contract,Id_obj));
                        modal.Closed += (s, e) => { RefreshLists(); };
                        modal.Show();
                    }, (int index) => { // context action  
                        try {
                            TaskContextMenu.Show(Tasks[index], () => {
                                Tasks = null;
                                _tasksTab.List = Tasks;
                                _tasksTab.Refresh();
                            }, this);
                        } catch (Exception E) {
#if DEBUG
					throw E;
#endif
                        }
                        return;
                    }, CellStyle.Task, null);
                    if (Acl.Access(Modules.task_record, Acl.Action.Create, false)) {
                        _tasksTab.AddButtonSupported = true;
                    }
                }
                return _tasksTab;
            }
        }
        public ContractDetailPanel(SectionPanel<Contract> sectionPanel, int id) : base(sectionPanel) {
            this.Id_obj = id;
            InitView();
        }
        public ContractDetailPanel(int id) {
            this.Id_obj = id;
            InitView();
        }

        public override bool CheckReadOnly() {
            return false;
        }

        public override void InitBottomBar() {
            base.InitBottomBar();
            DetailLayout.SupportsBottomToolbar = true;
            DetailLayout.ToolbarBottom.Items.Add(new StackLayoutItem() { Expand = true });
            DetailLayout.ToolbarBottom.Items.Add(EditInfo);
        }
        public override string InitTitle() {
            if (Object == null) {
                return "";
            }
            string title = "";
            if (this.Object.mobile_sync == Enums.ObjectStatus.New) {
                title = Language.Translate("deal_new");
            } else {
                title = "RC-" + this.Object.rc_num.ToString() + ": " + this.Object.rc_title;
            }
            Eto.Forms.Application.Instance.Invoke(() => {
                DetailLayout.DetailTitle.Text = title;
                if (this.sectionPanel != null) {
                    this.sectionPanel.SetDesktopPageValues(title);
                }
            });
            return title;
        }
        public override ValroRo.InovaMsg Post() {
            response = null;
            Object.Save();
            if (Object.mobile_sync == Enums.ObjectStatus.New) {
                response = ApiPortal.PostObject<int>("api/contract", Object);
            } else {
                response = ApiPortal.PostObject<int>("api/contract/" + Object.id.ToString(), Object);
            }
            return response.Msg;
        }
        public override void PostSuccess() {
            try {
                System.Threading.Tasks.Task.Factory.StartNew(() => { 
                    General.CellManager.ResetFiles();
                    Id_obj = response.Data;
                    Object.id = response.Data;
                    PrilatixRepository.SaveItem<Contract>(Object, false, true);
                    Object.mobile_sync = Enums.ObjectStatus.Unmodified;
                    SyncObject();
                });
            } catch (Exception Ex) {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, Ex);
            }
        }

        public override void RefreshLists() {
            System.Threading.Tasks.Task.Factory.StartNew(()=> {
                this._requests = null;
                this._fills = null;
                this._tasks = null;
                RequesTab.List = Requests;
                RequesTab.Refresh();
                FillsTab.List = Fills;
                FillsTab.Refresh();
                TasksTab.List = Tasks;
                TasksTab.Refresh();
            });
        }
        protected override void DisposeManagers() {
            DisposeManager(_general);
            DisposeManager(_advanced);
            DisposeManager(_requestsTab);
            DisposeManager(_fillsTab);
            DisposeManager(_tasksTab);
            DisposeManager(_objects);
            DisposeManager(_history);
        }


        public override void SyncObject() {
            var temp = this.PostManager.SyncObject(Object, "api/contract/mdevice/","", () => {
                Application.Instance.Invoke(() => { RefreshContent(); });
            },tokenSource);
            if (temp == null) { return; }
            var original = Object.UPDATED_AT;
            var o_status = Object.mobile_sync; Object = temp; AfterSync(original,o_status);
        }

        protected override void InitControls() {
            DetailLayout.ToolbarLayout.Items.Clear();
            DetailLayout.ToolbarLayout.Items.Insert(0,DetailLayout.GenerateMenuItem(Language.Translate("save"), "RenlaVio.Resources.fa.small.save.png", ColorHelper.CdeskOrange, () => {
                SaveObject();
            }));
            DetailLayout.ToolbarLayout.Items.Add(DetailLayout.GenerateMenuItem(Language.Translate("cdesk_default_close"), "RenlaVio.Resources.fa.small.close.png", Color.FromArgb(128, 128, 128), OnBackPressed));
        }

        void OnListsChanged(object s, EventArgs e) {
            this.RefreshLists();
        }
    }
}
