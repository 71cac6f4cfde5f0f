/*
 * Builds and binds the editable form for a single work order, turning each work order field into a
 * lazily created FormCell with load, save and enable rules. InitDataSets fills the option lists
 * (solver groups, solvers, users, applicants, approval rules) from the repository, from ApiPortal
 * when InternetAccess reports a connection, or from InovaObjectManager offline. InitViews then
 * groups the cells into sections. Each cell's LoadAction pushes a work order value and its options
 * into the view, and its SaveAction writes the edited value back. Some saves, such as changing the
 * linked request or the entered-by user, reload option lists and refresh the content so dependent
 * cells show new choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Google.Protobuf;
using ValroRo;
using Newtonsoft.Json;
using System.ComponentModel;
using RenlaVio;

namespace Prilatix
{
    /// <summary>
    /// Works in one of two modes: with a WorkOrderDetailPanel, the edited object and refreshes come
    /// from that panel; without one, it edits the WorkOrder passed to the second constructor.
    /// </summary>
    public class WorkOrderBasicManager : ObjectBaseManager
    {
        /// <summary>
        /// Option lists of id/value pairs, filled by InitDataSets and read by the LoadAction of the
        /// matching cells.
        /// </summary>
        private List<InovaObject> solvers;
        private List<InovaObject> solversGroups;
        private List<InovaObject> enteredByUsers;
        private List<InovaObject> applicants;
        /// <summary>
        /// Every work order that shares this work order's request_id, including this one; it is
        /// filled on each InitDataSets call.
        /// </summary>
        private List<WorkOrder> relatives;
        private List<InovaObject> approvals;
        /// <summary>
        /// The request this work order is linked to. It is null when no Request matches request_id,
        /// and InitSolverGroups and InitApplicants check for that.
        /// </summary>
        private Request request;
        private WorkOrderDetailPanel controller;
        private StackLayout layout;

        /// <summary>
        /// Used only by the Request cell's button to open the linked request.
        /// </summary>
        RenlaVio.v2.Services.INavigationService navigationService = new RenlaVio.v2.Services.NavigationService();

        /// <summary>
        /// Backing object used only when no controller is present; when a controller exists, the
        /// workOrder getter ignores it.
        /// </summary>
        private WorkOrder _workOrder;
        public WorkOrder workOrder
        {
            get
            {
                // Without a panel, the stored work order is returned; with one, the panel's
                // current Object is used, so any swap of the panel's object is seen at once.
                if (controller == null)
                {
                    return _workOrder;
                }
                
                return controller.Object;
            }
        }

        public override IListItem RefItem
        {
            get { return workOrder; }
            // Writes only the backing field; a value that is not a WorkOrder is stored as null.
            protected set { _workOrder = value as WorkOrder; }
        }

        /// <summary>
        /// Status captured by the WorkOrder-only constructor. The Status cell offers the
        /// transitions allowed from this value, not from the current status_id. With the panel
        /// constructor it stays at 0 unless set from outside.
        /// </summary>
        public int lastState
        {
            get;
            set;
        }

        /// <summary>
        /// Cached sections and cells. Each is built on first access, or again whenever ForceReload
        /// is true.
        /// </summary>
        private FormCell.Section _attachments2;
        private FormCell.Section _otherHeader;
        private FormCell _linkValue;
        private FormCell _request;
        private FormCell _title;
        private FormCell _description;
        private FormCell _solverGroup;
        private FormCell _solver;
        private FormCell _userEnteredBy;
        private FormCell _applicant;
        private FormCell _status;
        private FormCell _approvalRule;
        private FormCell _solverNote;
        private FormCell _completion;
        private FormCell _assign;
        private FormCell _attachmentBrowser;

        /// <summary>
        /// Panel mode: keeps the panel and layout so cells, headers and file cells can be attached
        /// to them, and so RefreshContent goes through the panel.
        /// </summary>
        public WorkOrderBasicManager(WorkOrderDetailPanel controller, StackLayout layout)
            : base(controller, layout)
        {
            this.controller = controller;
            this.layout = layout;
        }

        /// <summary>
        /// Standalone mode: controller stays null, so workOrder resolves to this object. Its
        /// current status is recorded as lastState before any edit can change it.
        /// </summary>
        public WorkOrderBasicManager(WorkOrder _workOrder)
        {
            this._workOrder = _workOrder;
            lastState = workOrder.status_id;
        }

        /// <summary>
        /// The request must load first, because InitSolverGroups and InitApplicants read
        /// request.id_company and request.id. The relatives query binds request_id as a parameter.
        /// </summary>
        protected override void InitDataSets()
        {
            request = PrilatixRepository.GetItem<Request>(workOrder.request_id);

            relatives = PrilatixRepository.Query<WorkOrder>("SELECT * FROM WorkOrder WHERE request_id=?", workOrder.request_id).ToList();

            InitSolverGroups();

            InitSolvers();

            InitEnteredByUsers();

            InitApplicants();

            InitApprovals();
        }

        private void InitSolvers()
        {
            // With solver groups enabled, solvers are limited to the work order's group. Otherwise
            // the full solver list is used.
            if (PrilatixApp.Config.GlobalSettings.request.use_solver_group)
            {
                if (InternetAccess.HasInternetAccess)
                {
                    // Online: asks the portal for users of the group in solver_group_id and maps
                    // each User to an id/name pair.
                    solvers = ApiPortal
                        .Get<List<User>>("/api/user/solver/only-user", "", "fromGroup=" + workOrder.solver_group_id)
                        .Select(arg => new InovaObject() {id = arg.id, value = arg.name}).ToList();
                }
                else
                {
                    // Offline: the local list is built through InovaObjectManager.SolverGroups
                    // with the group id, not through the Solvers call used in the branch below.
                    solvers = InovaObjectManager.SolverGroups(new[] { workOrder.solver_group_id });
                }
            }
            else
            {
                if (InternetAccess.HasInternetAccess)
                {
                    solvers = ApiPortal.Get<List<User>>("/api/user/solver", "", "")
                        .Select(arg => new InovaObject() {id = arg.id, value = arg.name}).ToList();
                }
                else
                {
                    // Offline without groups: local solvers with the current solver_id passed in,
                    // together with the flag value true.
                    solvers = InovaObjectManager.Solvers(new[] { workOrder.solver_id }, true);
                }
            }
        }

        private void InitSolverGroups()
        {
            if (PrilatixApp.Config.GlobalSettings.request.use_solver_group)
            {
                // The online group query needs the request's company and id. With no request, the
                // branch falls back to the local list, just as it does offline.
                if (InternetAccess.HasInternetAccess && request != null)
                {
                    solversGroups = ApiPortal.Get<List<User>>("/api/user/solvergroup", "",
                            "companyId=" + request.id_company + "&itemId=" + request.id)
                        .Select(arg => new InovaObject() {id = arg.id, value = arg.name}).ToList();
                }
                else
                {
                    solversGroups = InovaObjectManager.SolverGroups(new[] { workOrder.solver_group_id });
                }
            }
            else
            {
                // Groups are disabled, so the list is empty, not null, for the SolverGroup cell.
                solversGroups = new List<InovaObject>();
            }
        }

        private void InitEnteredByUsers()
        {
            // Option list built from the single entered_by id; the Users helper receives false and
            // null as its other arguments.
            enteredByUsers = InovaObjectManager.Users(new[] { workOrder.entered_by }, false, null);
        }

        private void InitApplicants()
        {
            // Set when no applicant source applies. In that case the entered-by user is not
            // appended and the ids are not converted, so the list stays empty.
            var hasError = false;
            var enteredUser = PrilatixRepository.GetItem<User>(workOrder.entered_by);

            // When the applicant setting has status 3, applicants are the inferiors of the
            // entered-by user, which needs a positive entered_by. Otherwise they come from the
            // request's company.
            if (PrilatixApp.Config.GlobalSettings.request.applicant != null &&
                PrilatixApp.Config.GlobalSettings.request.applicant.status == 3)
            {
                if (workOrder.entered_by > 0)
                {
                    applicants = UserRelation.GetInferiors(workOrder.entered_by);
                }
                else
                {
                    hasError = true;
                    applicants = new List<InovaObject>();
                }
            }
            else if (request != null && request.id_company > 0)
            {
                // A customer who entered the work order gets the company's visible operators; any
                // other user, or an unknown user, gets the assigned operators.
                if (enteredUser != null && enteredUser.Is_customer)
                {
                    applicants = Company.GetVisibleOperators(request.id_company);
                }
                else
                {
                    applicants = Company.GetAssignedOperators(request.id_company);
                }
            }
            else
            {
                hasError = true;
                applicants = new List<InovaObject>();
            }

            // Makes sure the entered-by user can always be chosen. For example, with entered_by 12
            // missing from the list and user 12 found, the pair (12, name) is appended.
            if (!hasError)
            {
                if (!applicants.Any(arg => (int)arg.id == workOrder.entered_by) && enteredUser != null)
                {
                    applicants.Add(new InovaObject()
                    {
                        id = enteredUser.id,
                        value = enteredUser.name
                    });
                }

                // Rebuilds every pair with its id converted to a string, for example 12 becomes
                // "12". This matches Request.Applicant, whose id is a string compared against
                // "??".
                applicants = applicants.Select(arg => new InovaObject()
                {
                    id = arg.id.ToString(),
                    value = arg.value
                }).ToList();
            }
        }

        private void InitApprovals()
        {
            // Every stored ApprovalRule becomes an id/name pair for the ApprovalRule cell.
            approvals = PrilatixRepository.GetItems<ApprovalRule>().Select(arg => new InovaObject() {id = arg.id, value = arg.name}).ToList();
        }

        /// <summary>
        /// Adds an attachment holding only the file path, then redraws so the new file is shown.
        /// </summary>
        protected override void AddFileAction(string path)
        {
            workOrder.files.Add(new Attachment()
            {
                filename = path
            });

            RefreshContent();
        }

        /// <summary>
        /// In panel mode the panel redraws itself; in standalone mode the base manager's refresh is
        /// used.
        /// </summary>
        public override void RefreshContent()
        {
            if (controller != null)
            {
                controller.RefreshContent();
            }
            else
            {
                base.RefreshContent();
            }
        }

        public override void InitViews()
        {
            // Replaces every section on each call. The dictionary order sets the on-screen order:
            // request link, title, description, participants, properties, terms, then other.
            Cells = new Dictionary<FormCell.Section, List<FormCell>>();
            
            Cells.Add(TitleHeader, new List<FormCell>() { Request, LinkValue });
            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Title });
            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Description });
            Cells.Add(ParticipantsHeader, new List<FormCell>() { SolverGroup, Solver, UserEnteredBy, Applicant });
            Cells.Add(PropertiesHeader, new List<FormCell>() { Status });
            Cells.Add(TermsHeader, new List<FormCell>() { Assign, Completion });
            Cells.Add(OtherHeader, new List<FormCell>() { SolverNote });
        }

        /// <summary>
        /// Adds one file cell for each attachment not marked deleted. Cells must already contain
        /// the Attachments2 section, or the indexer throws.
        /// </summary>
        private void GenerateRelativeFiles(List<Attachment> list)
        {
            foreach (var attachment in list)
            {
                if (!attachment.delete)
                {
                    // The full list goes to each file cell along with RefreshContent, so an action
                    // on one file can change the list and redraw the form.
                    Cells[Attachments2].Add(FileManager.GetFileCell(controller, layout, list, attachment, RefreshContent));
                }
            }            
        }

        /// <summary>
        /// Gives "Header: req_title" for the linked request. A missing request, or any exception
        /// while loading it, yields an empty string, which the Request cell treats as "nothing to
        /// open".
        /// </summary>
        private string GetReqName()
        {
            try
            {
                var item = PrilatixRepository.GetItem<Request>(workOrder.request_id);
                return item.Header + ": " + item.req_title;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Created once and never rebuilt by ForceReload, unlike the cells. It is used as the
        /// attachments key in Cells.
        /// </summary>
        public FormCell.Section Attachments2
        {
            get
            {
                if (_attachments2 == null)
                {
                    _attachments2 = new FormCell.Section(1, true, Language.Translate("wo_relative_files"))
                    {
                        View = new CellHeader(controller, layout, null, null)
                    };
                }

                return _attachments2;
            }
        }

        /// <summary>
        /// Untitled section that holds the solver note. Like Attachments2, it is cached without
        /// regard to ForceReload.
        /// </summary>
        public FormCell.Section OtherHeader
        {
            get
            {
                if (_otherHeader == null)
                {
                    _otherHeader = new FormCell.Section(1, false, "")
                    {
                        View = new CellHeader(controller, layout, null, null)
                    };
                }

                return _otherHeader;
            }
        }

        public FormCell LinkValue
        {
            get
            {
                // Picks the request a new work order belongs to. It is enabled only while
                // mobile_sync is New, and afterwards the Request cell takes over.
                if (_linkValue == null || ForceReload)
                {
                    _linkValue = new FormCell(controller)
                    {                        
                        key = "link_value",
                        Enabled = () => workOrder.mobile_sync == Enums.ObjectStatus.New,
                        Required = true,
                        Title = Language.Translate("prilatix_tasks_assign_r"),
                        FieldValue = () => workOrder.request_id,
                        LoadAction = delegate (object obj)
                        {
                            // Starts as an empty map, so a setting that fails to parse just adds
                            // no category filter.
                            var pairs = new Dictionary<string, int>();

                            try
                            {
                                // The setting is a JSON object that maps category type ids to
                                // flags. A JSON null gives null, which the next check covers.
                                pairs = JsonConvert.DeserializeObject<Dictionary<string, int>>(PrilatixApp.Config.GlobalSettings.workorder.enabledByReqTypes);
                            }
                            catch { }

                            string catTypeSearch = "";

                            if (pairs != null && pairs.Count > 0)
                            {
                                // Keeps the keys whose flag is 1 and that parse as integers. For
                                // example {"3":1,"5":0,"x":1} gives " AND cat_type_id IN (3)".
                                var search = pairs.Where(arg => arg.Value == 1 && int.TryParse(arg.Key, out _)).Select(arg => arg.Key);
                                catTypeSearch = " AND cat_type_id IN (" + String.Join(",", search) + ")";
                            }

                            (obj as FormCell.IView).DataSet = new string[] { "REQUEST", "DISTINCT id, CASE WHEN (req_num > 0) THEN 'CD-' || req_num || ': '|| req_title  ELSE 'CD-' || req_year || '-' || req_year_num || ': ' || req_title END as value ", "req_status < 80 and id_solver = " + PrilatixApp.Config.User.id + " " + catTypeSearch + " AND id", "req_status < 80 and id_solver = " + PrilatixApp.Config.User.id + " " + catTypeSearch + " AND (Request.req_num LIKE '%#searchfor#%' OR Request.req_year LIKE '%#searchfor#%' OR Request.req_title_nd LIKE '%#searchfor#%' OR Request.req_year_num LIKE '%#searchfor#%')", "ORDER BY idatetime desc"};
                            (obj as FormCell.IView).Data = workOrder.request_id;
                        },
                        SaveAction = delegate (object obj)
                        {
                            // Changes only when a different request is picked, so choosing the
                            // same request again does not reload anything.
                            if (workOrder.request_id != (int)obj)
                            {
                                workOrder.request_id = (int)obj;

                                // Updates the Request button's caption to the new request's name
                                // before the data reload.
                                Request.Title = GetReqName();

                                // Reloads request, relatives and every option list, because solver
                                // groups and applicants depend on the request's company.
                                InitDataSets();

                                // The refresh is sent to the UI thread because this save can run
                                // outside it.
                                UIThread(RefreshContent);
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.DbSelectField()
                    };
                }

                return _linkValue;
            }
        }

        public FormCell Request
        {
            get
            {
                if (_request == null || ForceReload)
                {
                    // Shown only for synced work orders whose request name resolves and whose
                    // request id the user may read. The caption is the request name, kept as is.
                    _request = new FormCell(controller)
                    {                        
                        key = "request_id",
                        Enabled = () => workOrder.mobile_sync != Enums.ObjectStatus.New && Acl.Access(Acl.Modules.request_workorder_fields_requestId, Acl.Action.Read, false) && GetReqName() != "",
                        Required = false,
                        DoNotFormatTitlle = true,
                        Title = GetReqName(),
                        ReadOnly = form => false,
                        FieldValue = () => workOrder.request_id,
                        AclField = Acl.Modules.request_workorder_fields_requestId,
                        LoadAction = delegate (object obj)
                        {
                            // The button's data is an action that reloads the request when
                            // clicked, so it opens the current request_id even after a change.
                            // Nothing happens if the request no longer exists.
                            Action openRequest = () =>
                            {
                                var req = PrilatixRepository.GetItem<Request>(workOrder.request_id);
                                if(req != null)
                                    this.navigationService.OpenObject(req);
                            };
                            (obj as FormCell.IView).Data = openRequest;
                        },
                        SaveAction = delegate (object obj) {

                        },
                        View = new RenlaVio.v2.Views.FormField.ButtonField()
                        {
                            Icon = RenlaVio.ResourcesManager.GetImage("link-more")
                        }
                    };
                }

                return _request;
            }
        }

        public FormCell Title
        {
            get
            {
                if (_title == null || ForceReload)
                {
                    // Enabled only with read access to the name field. It is required, so an empty
                    // title blocks saving through the form's required checks.
                    _title = new FormCell(controller)
                    {
                        key = "name",
                        Enabled = () => Acl.Access(Acl.Modules.request_workorder_fields_name, Acl.Action.Read, false),
                        Required = true,
                        AclField = Acl.Modules.request_workorder_fields_name,
                        FieldValue = () => workOrder.name,
                        Title = Language.Translate("cdkes_default_title"),
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).Data = workOrder.name;
                        },
                        SaveAction = delegate (object obj)
                        {
                            // The title is stored through NormalizedName, not name, and
                            // OnTitleChanged is raised so listeners can follow the edit.
                            workOrder.NormalizedName = (string)obj;
                            OnTitleChanged((string) obj);
                        },
                        View = new RenlaVio.v2.Views.FormField.TitleField()
                    };
                }

                return _title;
            }
        }

        public FormCell Description
        {
            get
            {
                if (_description == null || ForceReload)
                {
                    // The FieldValue removes every newline, carriage return and space from the
                    // converted HTML, so descriptions that differ only in whitespace give the same
                    // value.
                    _description = new FormCell(controller)
                    {
                        key = "description",
                        Enabled = () => Acl.Access(Acl.Modules.request_workorder_fields_description, Acl.Action.Read, false),
                        Required = false,
                        AclField = Acl.Modules.request_workorder_fields_description,
                        FieldValue = () => StringUtils.HtmlConvert(workOrder.description).Replace("\n", "").Replace("\r", "").Replace(" ", ""),
                        Title = Language.Translate("task_text_lbl"),
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).Data = workOrder.description;
                        },
                        SaveAction = delegate (object obj)
                        {
                            // Edits are stored through NormalizedDescription, while the view loads
                            // the raw description.
                            workOrder.NormalizedDescription = (string)obj;                            
                        },
                        View = new RenlaVio.v2.Views.FormField.HtmlField()
                    };
                }

                return _description;
            }
        }

        public FormCell SolverGroup
        {
            get
            {
                if (_solverGroup == null || ForceReload)
                {
                    // Enabled and required only when solver groups are used, and enabled only with
                    // read access as well.
                    _solverGroup = new FormCell(controller)
                    {                        
                        key = "solver_group_id",
                        Enabled = () => Acl.Access(Acl.Modules.request_workorder_fields_solverGroupId, Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.request.use_solver_group,
                        Required = PrilatixApp.Config.GlobalSettings.request.use_solver_group,
                        Title = Language.Translate("prilatix_req_solver_group"),
                        FieldValue = () => workOrder.solver_group_id,
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).DataSet = solversGroups;
                            (obj as FormCell.IView).Data = workOrder.solver_group_id;

                            // The view is switched off after each load, so the loaded group is
                            // shown but cannot be chosen here.
                            _solverGroup.ViewEnabled = false;
                        },
                        SaveAction = delegate (object obj)
                        {
                            // A new group changes the solvers on offer, so the whole form is
                            // redrawn on the UI thread.
                            if (workOrder.solver_group_id != (int)obj)
                            {
                                workOrder.solver_group_id = (int)obj;
                                UIThread(RefreshContent);
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }

                return _solverGroup;
            }
        }

        public FormCell Solver
        {
            get
            {
                if (_solver == null || ForceReload)
                {
                    // The condition reads as (groups disabled OR a group is set) ? access check :
                    // false. For example, with groups enabled and solver_group_id 0 the cell is
                    // disabled.
                    _solver = new FormCell(controller)
                    {
                        key = "solver_id",
                        Enabled = () => PrilatixApp.Config.GlobalSettings.request.use_solver_group == false || workOrder.solver_group_id != 0 ? Acl.Access(Acl.Modules.request_workorder_fields_solverId, Acl.Action.Read, false) : false,
                        Required = PrilatixApp.Config.GlobalSettings.request.use_solver_group == false,                        
                        AclField = Acl.Modules.request_workorder_fields_solverId,
                        Title = Language.Translate("req_request_solver_lbl"),
                        FieldValue = () => workOrder.solver_id,
                        LoadAction = delegate (object obj)
                        {
                            // With groups, the options come from the current group's users, read
                            // at load time; without groups, the list from InitSolvers is used.
                            List<InovaObject> obj_data;

                            if (PrilatixApp.Config.GlobalSettings.request.use_solver_group)
                            {
                                obj_data =
                                    User.GetGroupUsers(workOrder.solver_group_id)
                                        .Select(arg => new InovaObject() { id = arg.id, value = arg.name }).ToList();
                            }
                            else
                            {
                                obj_data = solvers;
                            }

                            // A solver outside the offered options is cleared to 0 during the load
                            // itself. For example, after a group change a previous solver 7 who is
                            // not in the new group is reset. A null option list also resets it.
                            if (obj_data?.FirstOrDefault(arg => arg.id is int && (int) arg.id == workOrder.solver_id) ==
                                null)
                            {
                                workOrder.solver_id = 0;
                            }

                            (obj as FormCell.IView).DataSet = obj_data;
                            (obj as FormCell.IView).Data = workOrder.solver_id;
                        },
                        SaveAction = delegate (object obj)
                        {
                            // Only the id is stored; no refresh follows, because nothing else in
                            // this form depends on the solver.
                            if (workOrder.solver_id != (int)obj)
                            {
                                workOrder.solver_id = (int)obj;
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }

                return _solver;
            }
        }

        public FormCell UserEnteredBy
        {
            get
            {
                if (_userEnteredBy == null || ForceReload)
                {
                    // Enabled only when the entered-by setting exists with a status above 0 and
                    // the user has read access.
                    _userEnteredBy = new FormCell(controller)
                    {                        
                        key = "entered_by",
                        Enabled = () => Acl.Access(Acl.Modules.request_workorder_fields_enteredBy, Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.request.userEnteredBy != null && PrilatixApp.Config.GlobalSettings.request.userEnteredBy.status > 0,
                        Required = false,
                        AclField = Acl.Modules.request_workorder_fields_enteredBy,
                        Title = Language.Translate("prilatix_userEnteredBy"),
                        FieldValue = () => workOrder.entered_by,
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).DataSet = enteredByUsers;
                            (obj as FormCell.IView).Data = workOrder.entered_by;
                        },
                        SaveAction = delegate (object obj)
                        {
                            // Skips everything when the same user is chosen again, so the current
                            // applicant stays.
                            if (workOrder.entered_by != (int) obj)
                            {
                                workOrder.entered_by = (int) obj;
                                // Only in applicant mode 3 do the applicants depend on entered_by,
                                // so only there are they rebuilt.
                                if (PrilatixApp.Config.GlobalSettings.request.applicant != null &&
                                    PrilatixApp.Config.GlobalSettings.request.applicant.status == 3)
                                {
                                    // Applicants become the new user's inferiors. The stored
                                    // applicant is cleared and the selection reset to 0, because
                                    // the old applicant may not be one of them.
                                    InitApplicants();
                                    Applicant.View.DataSet = applicants;
                                    workOrder.applicant = "";
                                    Applicant.View.Data = 0;
                                    // The view reloads on the UI thread with the new list and
                                    // empty selection.
                                    UIThread(Applicant.View.LoadData);
                                }
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }

                return _userEnteredBy;
            }
        }

        public FormCell Applicant
        {
            get
            {
                if (_applicant == null || ForceReload)
                {
                    // The applicant is stored as JSON in workOrder.applicant. Loading parses it
                    // and saving writes a new JSON object.
                    _applicant = new FormCell(controller)
                    {
                        key = "applicant",
                        Enabled = () => Acl.Access(Acl.Modules.request_workorder_fields_applicant, Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.request.applicant != null && PrilatixApp.Config.GlobalSettings.request.applicant.status > 0,
                        Required = false,
                        AclField = Acl.Modules.request_workorder_fields_applicant,
                        FieldValue = () => workOrder.applicant,
                        Title = Language.Translate("prilatix_req_applicant"),
                        LoadAction = delegate (object obj)
                        {
                            // Stays null when the stored text is empty or is not valid JSON; the
                            // view then gets options but no selection.
                            Request.Applicant applicant = null;
                            try
                            {
                                applicant = JsonConvert.DeserializeObject<Request.Applicant>(workOrder.applicant);
                            }
                            catch{ }
                            
                            // In applicant mode 2 a free-typed applicant may be missing from the
                            // options. It is matched by name and then added, so the saved value
                            // can still be shown.
                            if (PrilatixApp.Config.GlobalSettings.request.applicant != null && PrilatixApp.Config.GlobalSettings.request.applicant.status == 2 && applicant != null && !applicants.Any(arg => arg.value == applicant.name))
                            {                                
                                // An id of "??" marks a typed applicant and is replaced with a
                                // unique negative id. For example, with 4 options it becomes "-5".
                                applicant.id = applicant.id == "??"?((applicants.Count + 1) * -1).ToString():applicant.id;                                                                
                                applicants.Add(new InovaObject() { id = applicant.id, value = applicant.name });
                            }

                            (obj as FormCell.IView).DataSet = applicants;

                            if (applicant != null)
                            {
                                (obj as FormCell.IView).Data = applicant.id;
                            }
                        },
                        SaveAction = delegate (object obj)
                        {
                            // The view returns a list of objects (ReturnFullObject), and only the
                            // first is used. An empty or missing list leaves item null and nothing
                            // is saved.
                            InovaObject item = null;
                            User user = null;
                            try
                            {
                                item = ((List<InovaObject>) obj)[0];    
                            }
                            catch { }

                            try
                            {
                                // Looks up a real user for the id to fill in email and roles. A
                                // negative or unknown id leaves user null, so those fields default
                                // to empty or false.
                                user = PrilatixRepository.GetItem<User>(Convert.ToInt32(item.id));
                            }
                            catch { }

                            if (item != null)
                            {
                                // Negative ids come from typed entries (see GetApplicantFunc or
                                // the "??" mapping above) and are saved back as "??". For example,
                                // -1 becomes "??" and 12 stays "12".
                                var applicant = new Request.Applicant()
                                {
                                    id = Convert.ToInt32(item.id) < 0?"??":item.id.ToString(),
                                    name = item.value,
                                    email = user != null ? user.email : "",
                                    is_operator = user != null && user.Is_operator,
                                    is_solver = user != null && user.Is_solver
                                };

                                workOrder.applicant = JsonConvert.SerializeObject(applicant);
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.EntryField()
                        {
                            AddNewRecordFunc = GetApplicantFunc(), 
                            ReturnFullObject = true
                        }
                    };
                }

                return _applicant;
            }
        }

        /// <summary>
        /// Gives the view a way to create an applicant from typed text, but only under the same
        /// access and setting checks that enable the Applicant cell.
        /// </summary>
        private Func<string, InovaObject> GetApplicantFunc()
        {
            if (Acl.Access(Acl.Modules.request_workorder_fields_applicant, Acl.Action.Read, false) &&
                PrilatixApp.Config.GlobalSettings.request.applicant != null &&
                PrilatixApp.Config.GlobalSettings.request.applicant.status > 0)
            {
                // Typed text becomes an option with id "-1", which SaveAction turns into "??".
                return obj => new InovaObject()
                {
                    id = "-1",
                    value = obj
                };
            }

            // A null function means the view offers no way to add a typed applicant.
            return null;
        }

        public FormCell Status
        {
            get
            {
                if (_status == null || ForceReload)
                {
                    // Enabled only after the work order has synced, and only with read access. The
                    // required check always passes here.
                    _status = new FormCell(controller)
                    {
                        key = "req_status",
                        Enabled = () => workOrder.mobile_sync != Enums.ObjectStatus.New && Acl.Access(Acl.Modules.request_workorder_fields_statusId, Acl.Action.Read, false),
                        AclField = Acl.Modules.request_workorder_fields_statusId,
                        Required = true,
                        Title = Language.Translate("req_request_status_lbl"),
                        FieldValue = () => workOrder.status_id,
                        CheckRequiredField = () => true,
                        ReadOnly = form =>
                        {
                            // The form argument being true makes the field read-only outright.
                            if (form)
                            {
                                return true;
                            }

                            // Status ids of 1 or below are also read-only. For example, status 1
                            // cannot be changed here, while status 2 can.
                            if (workOrder.status_id <= 1)
                            {
                                return true;
                            }

                            return false;
                        },
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).DataSet = WorkOrder.GetAllowedStatus(lastState);
                            (obj as FormCell.IView).Data = workOrder.status_id;
                        },
                        SaveAction = delegate (object obj)
                        {
                            workOrder.status_id = (int)obj;
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }

                return _status;
            }
        }

        public FormCell ApprovalRule
        {
            get
            {
                if (_approvalRule == null || ForceReload)
                {
                    // Only for a new work order without a catalog entry; it is not placed in any
                    // section by InitViews.
                    _approvalRule = new FormCell(controller)
                    {                        
                        Enabled = () => workOrder.mobile_sync == Enums.ObjectStatus.New && workOrder.work_order_catalog_id == 0 && Acl.Access(Acl.Modules.request_workorder_fields_approvalRuleId, Acl.Action.Read, false),
                        Required = false,
                        key = "approval_id",
                        AclField = Acl.Modules.request_workorder_fields_approvalRuleId,
                        Title = Language.Translate("prilatix_approval_rule"),
                        FieldValue = () => workOrder.approval_id,
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).DataSet = approvals;
                            (obj as FormCell.IView).Data = workOrder.approval_id;
                        },
                        SaveAction = delegate (object obj)
                        {
                            // Stores the chosen approval rule id as is, with no refresh.
                            workOrder.approval_id = (int)obj;
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }

                return _approvalRule;
            }
        }

        public FormCell SolverNote
        {
            get
            {
                if (_solverNote == null || ForceReload)
                {
                    // The internal solver note. Its FieldValue removes whitespace in the same way
                    // as the Description cell.
                    _solverNote = new FormCell(controller)
                    {                        
                        key = "solver_comment",
                        Enabled = () => Acl.Access(Acl.Modules.request_workorder_fields_solverComment, Acl.Action.Read, false),
                        Required = false,
                        AclField = Acl.Modules.request_workorder_fields_solverComment,
                        Title = Language.Translate("req_fulfillments_internalNote_lbl"),
                        FieldValue = () => StringUtils.HtmlConvert(workOrder.solver_comment).Replace("\n", "").Replace("\r", "").Replace(" ", ""),
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).Data = workOrder.solver_comment;
                        },
                        SaveAction = delegate (object obj)
                        {
                            // The HTML text is stored unchanged, with no normalizing step.
                            workOrder.solver_comment = (string)obj;
                        },
                        View = new RenlaVio.v2.Views.FormField.HtmlField()
                    };
                }

                return _solverNote;
            }
        }

        public FormCell Completion //due_date = completion
        {
            get
            {
                if (_completion == null || ForceReload)
                {
                    // Required completion date, shown and edited as a DateTime.
                    _completion = new FormCell(controller)
                    {
                        key = "due_date",
                        Enabled = () => Acl.Access(Acl.Modules.request_workorder_fields_dates, Acl.Action.Read, false),
                        Required = true,
                        AclField = Acl.Modules.request_workorder_fields_dates,
                        Title = Language.Translate("req_request_completionTime_lbl"),
                        FieldValue = () => workOrder.due_date,
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).Data = workOrder.due_date;
                        },
                        SaveAction = delegate (object obj)
                        {
                            // The view must return a DateTime; any other type makes the cast
                            // throw.
                            workOrder.due_date = (DateTime) obj;
                        },
                        View = new RenlaVio.v2.Views.FormField.DateTimeField()
                    };
                }

                return _completion;
            }
        }

        public FormCell Assign //assign_due_date = assign
        {
            get
            {
                if (_assign == null || ForceReload)
                {
                    // Required assignment date, with the same access rule as the completion date.
                    _assign = new FormCell(controller)
                    {
                        key = "assign_due_date",
                        Enabled = () => Acl.Access(Acl.Modules.request_workorder_fields_dates, Acl.Action.Read, false),
                        AclField = Acl.Modules.request_workorder_fields_dates,
                        Required = true,
                        Title = Language.Translate("req_request_assignTime_lbl"),
                        FieldValue = () => workOrder.assign_due_date,
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).Data = workOrder.assign_due_date;
                        },
                        SaveAction = delegate (object obj)
                        {
                            // The same cast rule as the completion date applies here.
                            workOrder.assign_due_date = (DateTime) obj;
                        },
                        View = new RenlaVio.v2.Views.FormField.DateTimeField()
                    };
                }

                return _assign;
            }
        }

        public FormCell AttachmentBrowser
        {
            get
            {
                if (_attachmentBrowser == null || ForceReload)
                {
                    // Built with a null controller, unlike the other cells. FieldValue is the
                    // constant 1, so no change to the files is seen through it.
                    _attachmentBrowser = new FormCell(null)
                    {
                        key = "files",
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("req_fulfillments_files_lbl"),
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).Data = workOrder.files;
                        },
                        SaveAction = delegate (object obj)
                        {
                            // Anything other than an attachment list is ignored, and the current
                            // files stay in place.
                            List<Attachment> list = obj as List<Attachment>;

                            if (list != null)
                            {
                                workOrder.files = list;
                            }
                            
                        },
                        FieldValue = () => 1,
                        View = new RenlaVio.v2.Views.FormField.AttachmentField()
                        {
                            HardDelete = true
                        }
                    };
                }

                return _attachmentBrowser;
            }
        }
    }
}
