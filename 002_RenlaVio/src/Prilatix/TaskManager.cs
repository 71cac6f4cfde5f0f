/*
 * Builds the editable form for a single Task and keeps the task's link fields (link type, company,
 * request, contract, place) consistent with each other. The task comes either from a detail
 * panel's current object or from a Task passed in directly. InitDataSets loads the place list
 * through InitPlaces, and InitViews groups lazily built FormCells into sections. Each cell pushes
 * task values into its view through LoadAction and writes edits back through SaveAction. Link
 * edits go through LinkData, InitLinkData and InitCompanyReadonly before a UI refresh, and the
 * forceLink flag lets a customer change skip one InitLinkData derivation.
 */
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Services;
using RenlaVio.v2.Views.FormField;
using Eto.Forms;
using ValroRo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Prilatix.Enums;

namespace Prilatix
{
    /// <summary>
    /// Every FormCell property caches its cell in a backing field and rebuilds it whenever
    /// ForceReload is set. Cells built before a reload keep the closures and captured configuration
    /// they were created with.
    /// </summary>
    public class TaskManager : ObjectBaseManager
    {
        /// <summary>
        /// When set, this panel's Object is the task being edited, and content refreshes are
        /// delegated to it.
        /// </summary>
        private RenlaVio.TaskDetailPanel controller;
        private StackLayout layout;
        /// <summary>
        /// Only read when there is no controller, because the task getter prefers
        /// controller.Object.
        /// </summary>
        private Task _task;
        /// <summary>
        /// Place list for the task's linked company, refreshed by InitPlaces and handed to the
        /// Places cell as its DataSet. It stays null until InitPlaces has run.
        /// </summary>
        private List<InovaObject> places = null;
        /// <summary>
        /// A one-shot flag set by the Customer save when FilterByCompany is on. The next
        /// InitLinkData call consumes it: it resets the flag and skips deriving the link from the
        /// ids, so a chosen request or contract is kept.
        /// </summary>
        private bool forceLink;

        /// <summary>
        /// Resolves the task on every access rather than caching it, so a panel whose Object
        /// changes is picked up immediately.
        /// </summary>
        public Task task
        {
            get
            {
                if (controller != null)
                {
                    return (Task)controller.Object;
                }
                return _task;
            }
        }

        /// <summary>
        /// The setter stores only into _task, and a non-Task value becomes null through the as
        /// cast. With a controller present the getter still returns controller.Object, so setting
        /// RefItem has no visible effect in that case.
        /// </summary>
        public override IListItem RefItem { get => task; protected set => _task = value as Task; }
        /// <summary>
        /// Used only by the OpenLink button to open the linked request, company or contract.
        /// </summary>
        private INavigationService navigationService = new NavigationService();

        public TaskManager(RenlaVio.TaskDetailPanel controller, StackLayout layout) : base(controller, layout)
        {
            this.controller = controller;
            this.layout = layout;
        }

        /// <summary>
        /// Standalone use without a panel. In this mode RefreshContent falls back to the base
        /// class, and the Solver and Customer saves also fill the denormalised user_name and
        /// company_name from the repository.
        /// </summary>
        public TaskManager(Task _task)
        {
            this._task = _task;
        }

        /// <summary>
        /// The panel, when present, performs the whole refresh. Otherwise the base implementation
        /// does.
        /// </summary>
        public override void RefreshContent()
        {
            if (controller != null)
            {
                controller.RefreshContent();
                return;
            }
            base.RefreshContent();
        }

        /// <summary>
        /// The customer is read-only unless the task filters by company, or unless it has no
        /// request or contract and its link is COMPANY. For example, FilterByCompany false with
        /// request_id 7 gives read-only, while FilterByCompany true always leaves it editable. Only
        /// the editable case touches the view: it re-enables the Customer cell on the UI thread and
        /// swallows any exception from that step.
        /// </summary>
        private void InitCompanyReadonly()
        {
            task.CompanyReadonly = (!task.FilterByCompany) && (task.request_id > 0 || task.contract_id > 0 || task.link != (int)TaskLinkEnum.COMPANY) ? true : false;
            if (!task.CompanyReadonly)
            {

                try
                {
                    UIThread(() =>
                    {
                        this.Customer.ViewEnabled = true;
                    });
                }
                catch { }
            }
            
        }

        /// <summary>
        /// InitLinkData runs first so that link_company_id reflects the current company, request or
        /// contract before the places for that company are fetched.
        /// </summary>
        private void InitPlaces()
        {
            InitLinkData();
            places = InovaObjectManager.GetPlaces(task.link_company_id, true);
        }

        /// <summary>
        /// Derives link, company and display fields from the ids, checking company, then request,
        /// then contract, so a later match overwrites an earlier one. For example, company_id 3
        /// plus request_id 7 ends as a REQUEST link with company_id taken from request 7. If both
        /// request and contract are set, the contract wins. A request or contract missing from the
        /// local repository still changes link but leaves the company fields as they were.
        /// InitCompanyReadonly runs in every case, including the forced skip.
        /// </summary>
        public void InitLinkData()
        {
            if (!forceLink)
            {
                if (task.company_id > 0)
                {
                    task.link = (int)TaskLinkEnum.COMPANY;
                    // Names are looked up only when the linked company actually differs, so
                    // repeated calls with an unchanged company do no repository work.
                    if (task.link_company_id != task.company_id)
                    {
                        task.link_company_id = task.company_id;
                        task.link_company_name = Company.GetCompanyName(task.company_id);
                        task.link_name = task.link_company_name;
                        task.link_type = (int)ItemTypeEnum.Company;
                    }
                }
                if (task.request_id > 0)
                {
                    task.link = (int)TaskLinkEnum.REQUEST;
                    Request r = PrilatixRepository.GetItem<Request>(task.request_id);
                    if (r != null)
                    {
                        task.company_id = r.id_company;
                        // The request's place is copied only while the task is still New, so an
                        // existing task keeps its own place.
                        if (task.mobile_sync == Enums.ObjectStatus.New)
                        {
                            task.place_id = r.place_id;
                        }

                        task.link_company_id = task.company_id;
                        task.link_company_name = Company.GetCompanyName(task.company_id);
                        task.link_name = r.req_title;
                        task.link_type = (int)ItemTypeEnum.Request;
                    }
                }

                if (task.contract_id > 0)
                {
                    task.link = (int)TaskLinkEnum.CONTRACT;

                    Contract c = PrilatixRepository.GetItem<Contract>(task.contract_id);
                    if (c != null)
                    {
                        task.company_id = c.id_company;
                        task.link_company_id = task.company_id;
                        task.link_company_name = Company.GetCompanyName(task.company_id);
                        task.link_name = c.rc_title;
                        task.link_type = (int)ItemTypeEnum.Contract;
                    }
                }
            }
            else
            {
                // Consumes the flag, so exactly one InitLinkData call is skipped per Customer
                // change.
                forceLink = false;
            }
            InitCompanyReadonly();
        }

        /// <summary>
        /// The base class calls this to prepare data sets, which here means refreshing the link
        /// data and the place list.
        /// </summary>
        protected override void InitDataSets()
        {
            InitPlaces();
        }

        public override void InitViews()
        {
            // Marks the task's push notification as read only when it is shown inside a panel, not
            // in standalone use.
            if (task != null && controller != null)
                PushNotification.SetRead("task_api",task.id, true);

            // The section map is recreated on each call, and sections are added in display order.
            Cells = new Dictionary<FormCell.Section, List<FormCell>>();

            // First section: the ChangeLinkType button under the link label.
            Cells.Add(new FormCell.Section(0, false, Language.Translate("task_link_lbl")), new List<FormCell> { ChangeLinkType });
            // This one list is both the section's cell list and the list the custom layout closure
            // iterates, so the layout places exactly these cells in this order.
            List<FormCell> linkCells = new List<FormCell> { Link, Customer, LinkValueOffline, CustomerOffline, OpenLink };
            Cells.Add(new FormCell.Section(0,false, "")
            {
                CustomLayoutKey = "fill_terms",
                CreateCustomLayout = () =>
                {
                    // The link cells are laid out in a flow layout with a bottom margin instead of
                    // the default stacked layout.
                    RenlaVio.v2.Controls.FlexLayout layout = new RenlaVio.v2.Controls.FlexLayout();
                    layout.Margin(0, 0, 0, 10);
                    return layout;
                },
                ArrangeLayoutAction = (layout, list) =>
                {
                    // Clears and refills the layout on every arrange. Each cell's view is tested
                    // against four field types. A match is initialised and its title placed beside
                    // its control in a horizontal row. A view matching none of them adds nothing,
                    // and a button with UsePixelLayout set is initialised but not added. With
                    // these cells, Link is a SelectField, Customer and LinkValueOffline are
                    // DbSelectFields, CustomerOffline is a TextField, and OpenLink goes into a
                    // fixed 150 by 30 panel.
                    var _layout = (layout as RenlaVio.v2.Controls.FlexLayout);
                    if (_layout != null)
                    {
                        _layout.Clear();

                        foreach (var cell in linkCells)
                        {
                            var textView = cell.View as RenlaVio.v2.Views.FormField.TextField;
                            if (textView != null)
                            {
                                textView.Init();
                                _layout.AddControl(new StackLayout() { Orientation = Orientation.Horizontal, Items = { textView.TitleLbl, textView.TextBox } });
                            }
                            var selectView = cell.View as RenlaVio.v2.Views.FormField.SelectField;
                            if (selectView != null)
                            {
                                selectView.Init();
                                _layout.AddControl(new StackLayout() { Orientation = Orientation.Horizontal, Items = { selectView.TitleLbl, selectView.SelectBox } });
                            }
                            var dbSelectView = cell.View as RenlaVio.v2.Views.FormField.DbSelectField;
                            if (dbSelectView != null)
                            {
                                dbSelectView.Init();
                                _layout.AddControl(new StackLayout() { Orientation = Orientation.Horizontal, Items = { dbSelectView.TitleLbl, dbSelectView.SelectBox } });
                            }
                            var buttonView = cell.View as RenlaVio.v2.Views.FormField.ButtonField;
                            if (buttonView != null)
                            {
                                buttonView.Init();
                                if (!buttonView.UsePixelLayout)
                                {
                                    Panel p = new Panel() { Content=buttonView.Button, Height=30,Width=150 };
                                    p.Margin(5, 0, 0, 5);
                                    _layout.AddControl(p);
                                }
                            }
                        }
                    }
                }
            }, linkCells);

            // Title gets its own untitled section directly below the link row.
            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell> { Title });

            Cells.Add(TitleHeader, new List<FormCell> { Description });

            Cells.Add(PropertiesHeader, new List<FormCell> { Solver, AssistantSolver, Type, Status, Places });

            // Fullday comes before the date fields. Date is enabled only for full-day tasks and
            // StartDate/EndDate only otherwise, so one date mode is active at a time.
            Cells.Add(TermsHeader, new List<FormCell> { Fullday, Date, StartDate, EndDate });
        }

        /// <summary>
        /// Created once and kept, even when ForceReload is set, unlike the FormCell properties.
        /// </summary>
        public FormCell.Section EmptyHeader
        {
            get
            {
                if (_emptyHeader == null)
                {
                    _emptyHeader = new FormCell.Section(5, false, "emptyHeader") {
                        View = new RenlaVio.CellHeader(controller, layout,null,null)
                    }; 
                }
                return _emptyHeader;
            }
        }

        private FormCell.Section _emptyHeader;

        private FormCell _title;
        /// <summary>
        /// Task title
        /// </summary>
        public FormCell Title
        {
            get
            {
                // The same lazy pattern is used by every cell below: build on first access, or
                // rebuild when ForceReload is set.
                if (_title == null || ForceReload)
                {
                    _title = new FormCell(controller)
                    {
                        key = "name",
                        Enabled = () => { return true; },
                        Required = true,
                        Title = Language.Translate("task_title"),
                        FieldValue = () => { return task.name; },
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = task.name;
                        },
                        SaveAction = (obj) =>
                        {
                            // The title is stored through NormalizedName rather than name, and
                            // OnTitleChanged is then notified with the raw entered string.
                            task.NormalizedName = (string)obj;
                            OnTitleChanged((string)obj);
                        },
                        View = new RenlaVio.v2.Views.FormField.TitleField()
                    };
                }
                return _title;
            }
        }

        private FormCell _description;
        /// <summary>
        /// Task description
        /// </summary>
        public FormCell Description
        {
            get
            {
                if (_description == null || ForceReload)
                {
                    // FieldValue reports the HtmlConvert result with line breaks and all spaces
                    // removed, so descriptions that differ only in whitespace give the same value.
                    // LoadAction and SaveAction still move the unmodified HTML string.
                    _description = new FormCell(controller)
                    {
                        key = "description",
                        Enabled = () => { return true; },
                        Required = false,
                        Title = Language.Translate("task_text_lbl"),
                        FieldValue = () => { return StringUtils.HtmlConvert(task.description).Replace("\n", "").Replace("\r", "").Replace(" ", ""); },
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = task.description;
                        },
                        SaveAction = (obj) =>
                        {
                            task.description = (string)obj;
                        },
                        View = new RenlaVio.v2.Views.FormField.HtmlField()
                    };
                }
                return _description;
            }
        }

        private FormCell _solver;
        /// <summary>
        /// Solver
        /// </summary>
        public FormCell Solver
        {
            get
            {
                if (_solver == null || ForceReload)
                {
                    // The solver list is built from the current solver id with the second flag
                    // false, and the view's value is the plain int id.
                    _solver = new FormCell(controller)
                    {
                        key = "solver_id",
                        Enabled = () => { return true; },
                        Required = true,
                        Title = Language.Translate("task_solver_lbl"),
                        FieldValue = () => { return task.solver_id; },
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = InovaObjectManager.Solvers(new int[] { task.solver_id }, false);
                            (obj as FormCell.IView).Data = task.solver_id;
                        },
                        SaveAction = (obj) =>
                        {
                            // The save casts to int, so the view must return an int id.
                            task.solver_id = (int)obj;
                            // Only in standalone use is user_name refreshed from the repository.
                            // An unknown user id leaves the previous user_name untouched.
                            if (controller == null)
                            {
                                User solver = PrilatixRepository.GetItem<User>(task.solver_id);
                                if (solver != null)
                                {
                                    task.user_name = solver != null ? solver.nick : "";
                                }
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }
                return _solver;
            }
        }


        private FormCell _assistanSolver;

        /// <summary>
        /// Assisant solvers field
        /// </summary>
        public FormCell AssistantSolver
        {
            get
            {
                if (_assistanSolver == null || ForceReload)
                {
                    // A multi-select whose value is the list of additional solver ids. Its options
                    // are built from the ids already assigned.
                    _assistanSolver = new FormCell(controller)
                    {
                        key = "other_solvers_id",
                        Enabled = () => { return true; },
                        Required = false,
                        Title = Language.Translate("task_other_solver_lbl"),
                        FieldValue = () => { return task.other_solvers_id; },
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = InovaObjectManager.Solvers(task.other_solvers_id.ToArray(), false);
                            (obj as FormCell.IView).Data = task.other_solvers_id;
                        },
                        SaveAction = (obj) =>
                        {
                            // All edits pass through CheckAssistentSolver, so the main solver can
                            // never stay in the assistant list.
                            CheckAssistentSolver((List<int>)obj);
                        },
                        View = new RenlaVio.v2.Views.FormField.MultiSelectField()
                    };
                }
                return _assistanSolver;
            }
        }


        /// <summary>
        /// Rebuilds the assistant list without the main solver. For example, solver_id 4 and ids
        /// [2, 4, 9] give other_solvers_id [2, 9] and an alert. When solver_id is 0, a 0 in the
        /// list is kept because the check requires a positive solver. Other duplicates are kept as
        /// they came.
        /// </summary>
        private void CheckAssistentSolver(List<int> ids)
        {
            List<int> newList = new List<int>();
            bool isChangedRealSolver = false;

            // The input order is kept for every id that survives.
            foreach (var id in ids)
            {
                if (id == task.solver_id && task.solver_id>0)
                {
                    isChangedRealSolver = true;
                }
                else
                {
                    newList.Add(id);
                }
            }
            // The filtered list replaces the task's list even when nothing was removed.
            task.other_solvers_id = newList;
            if (isChangedRealSolver)
            {
                // The filtered list is written back into the view before reloading it, so the
                // removed main solver disappears from the selection the user sees.
                AssistantSolver.View.Data = task.other_solvers_id;
                UIThread(() => {
                    AssistantSolver.View.LoadData();
                    ShowAlertMsg(Language.Translate("prilatix_req_blocked_other_solver"), "");
                });
            }
        }

        private FormCell _date;
        /// <summary>
        /// Specific day
        /// </summary>
        public FormCell Date
        {
            get
            {
                if (_date == null || ForceReload)
                {
                    // Full-day mode: the user picks only a day, and the cell is enabled only when
                    // task.fullday is true.
                    _date = new FormCell(controller)
                    {
                        key = "date",
                        Enabled = () => { return task.fullday; },
                        Required = true,
                        Title = Language.Translate("term"),
                        FieldValue = () => { return task.valid_from; },
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = task.valid_from;
                        },
                        SaveAction = (obj) =>
                        {
                            // The picked value's time is discarded, and the day is stretched from
                            // 00:00:00 to 23:59:59. So any day d becomes valid_from d 00:00:00 and
                            // valid_to d 23:59:59.
                            DateTime d = (DateTime)obj;
                            task.valid_from = new DateTime(d.Year, d.Month, d.Day, 0, 0, 0);
                            task.valid_to = new DateTime(d.Year, d.Month, d.Day, 23, 59, 59);
                        },
                        View = new RenlaVio.v2.Views.FormField.DateTimeField() { Mode = DateTimePickerMode.Date }
                    };
                }
                return _date;
            }
        }

        private FormCell _startDate;
        /// <summary>
        /// Start date
        /// </summary>
        public FormCell StartDate
        {
            get
            {
                if (_startDate == null || ForceReload)
                {
                    // Exact start time. Enabled only when the task is not full-day, mirroring
                    // Date.
                    _startDate = new FormCell(controller)
                    {
                        key = "valid_from",
                        Enabled = () => { return !task.fullday; },
                        Required = true,
                        Title = Language.Translate("task_date_start_lbl"),
                        FieldValue = () => { return task.valid_from; },
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = task.valid_from;
                        },
                        SaveAction = (obj) =>
                        {
                            // A start after the current end is rejected with an alert, and
                            // valid_from stays unchanged. The exception is a valid_to with Year 1,
                            // the default DateTime meaning no end has been set yet, in which case
                            // any start is accepted.
                            if ((DateTime)obj > task.valid_to)
                            {
                                if (task.valid_to.Year != 1)
                                {
                                    UIThread(() =>
                                    {
                                        ShowAlertMsg(Language.Translate("prilatix_wrong_date"), "");
                                    });
                                    return;
                                }
                            }
                            // Reached when the start is not after the end, or when the end is
                            // still unset.
                            task.valid_from = (DateTime)obj;
                        },
                        View = new RenlaVio.v2.Views.FormField.DateTimeField()
                    };
                }
                return _startDate;
            }
        }

        private FormCell _endDate;
        /// <summary>
        /// End date
        /// </summary>
        public FormCell EndDate
        {
            get
            {
                if (_endDate == null || ForceReload)
                {
                    // Exact end time. Enabled only when the task is not full-day.
                    _endDate = new FormCell(controller)
                    {
                        key = "valid_to",
                        Enabled = () => { return !task.fullday; },
                        Required = true,
                        Title = Language.Translate("task_date_end_lbl"),
                        FieldValue = () => { return task.valid_to; },
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = task.valid_to;
                        },
                        SaveAction = (obj) =>
                        {
                            // Mirror of the StartDate check: an end before a set start, one whose
                            // Year is not 1, is rejected with an alert and valid_to is left as it
                            // was.
                            if ((DateTime)obj < task.valid_from)
                            {
                                if (task.valid_from.Year != 1)
                                {
                                    UIThread(() =>
                                    {
                                        ShowAlertMsg(Language.Translate("prilatix_wrong_date"), "");
                                    });
                                    return;
                                }
                            }
                            task.valid_to = (DateTime)obj;
                        },
                        View = new RenlaVio.v2.Views.FormField.DateTimeField()
                    };
                }
                return _endDate;
            }
        }

        private FormCell _fullDay;
        /// <summary>
        /// Fullday
        /// </summary>
        public FormCell Fullday
        {
            get
            {
                if (_fullDay == null || ForceReload)
                {
                    // A check box switching between the single-day Date field and the
                    // StartDate/EndDate pair.
                    _fullDay = new FormCell(controller)
                    {
                        key = "fullday",
                        Enabled = () => { return true; },
                        Required = false,
                        Title = Language.Translate("task_fullday_lbl"),
                        FieldValue = () => { return task.fullday; },
                        LoadAction = (obj) => { (obj as FormCell.IView).Data = task.fullday; },
                        SaveAction = (obj) =>
                        {
                            
                            // Refreshes only when the value actually changes, so the Enabled
                            // lambdas of the date cells are re-evaluated exactly when the mode
                            // flips.
                            if (task.fullday != ((bool)obj))
                            {
                                task.fullday = ((bool)obj);
                                RefreshContent();
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.CheckField()
                    };
                }
                return _fullDay;
            }
        }

        private FormCell _type;

        public FormCell Type
        {
            get
            {
                if (_type == null || ForceReload)
                {
                    // The type setting is read once, when the cell is built. Any value above 0
                    // enables the field, and only the required value makes it mandatory. A
                    // configuration change therefore takes effect only after a ForceReload
                    // rebuilds this cell.
                    int _typeConfig = PrilatixApp.Config.GlobalSettings.task.type.status;
                    _type = new FormCell(controller)
                    {
                        key = "type_id",
                        Enabled = () => { return _typeConfig > 0; },
                        Required = _typeConfig == (int)calculated.formCell.requiredType.required,
                        Title = Language.Translate("task_type_lbl"),
                        FieldValue = () => { return task.type_id; },
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = EnumManager.TaskTypes(task.type_id, true);
                            (obj as FormCell.IView).Data = task.type_id;
                        },
                        SaveAction = (obj) =>
                        {
                            task.type_id = (int)obj;
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }
                return _type;
            }
        }

        private FormCell _status;
        /// <summary>
        /// Property status
        /// </summary>
        public FormCell Status
        {
            get
            {
                if (_status == null || ForceReload)
                {
                    // Status can't be chosen while the task's mobile_sync is ObjectStatus.New. The
                    // options come from TaskStatuses for the current status.
                    _status = new FormCell(controller)
                    {
                        key = "status",
                        Enabled = () => { return !(task.mobile_sync == Enums.ObjectStatus.New); },
                        Required = true,
                        Title = Language.Translate("task_status_lbl"),
                        FieldValue = () => { return task.status; },
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = EnumManager.TaskStatuses(task.status, true);
                            (obj as FormCell.IView).Data = task.status;
                        },
                        SaveAction = (obj) =>
                        {
                            // The selected status id is stored directly, with no further checks.
                            task.status = (int)obj;
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }
                return _status;
            }
        }


        private FormCell _customer;

        /// <summary>
        /// Customer
        /// </summary>
        public FormCell Customer
        {
            get
            {
                if (_customer == null || ForceReload)
                {
                    // Editable customer selector. It is enabled only after the link has been
                    // unlocked (CanChangeLink) and while a link type other than NONE is selected.
                    // Its DataSet is a string array of table, columns, base filter, search filter
                    // with the #searchfor# placeholder, and ordering, limited to companies whose
                    // status is 'A'.
                    _customer = new FormCell(controller)
                    {
                        key = "company_id",
                        Enabled = () => { return task.CanChangeLink && task.link!=(int)Enums.TaskLinkEnum.NONE; },
                        Required = true,
                        Title = Language.Translate("customer"),
                        FieldValue = () => { return task.company_id; },
                        ReadOnly = (formReadOnly) => {
                            // A read-only form forces read-only. Otherwise the flag computed by
                            // InitCompanyReadonly decides.
                            return formReadOnly ? true : task.CompanyReadonly;
                        },
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = new string[] { "Company","id, name as value","status='A' and id","status='A' " +
                                                                                                            "AND (Company.alias LIKE '%#searchfor#%' " +
                                                                                                            "OR Company.customer LIKE '%#searchfor#%' " +
                                                                                                            "OR Company.name_nd LIKE '%#searchfor#%')"
                                                                                                            ,"ORDER BY name ASC" };
                            (obj as FormCell.IView).Data = task.company_id;
                        },
                        SaveAction = (obj) =>
                        {
                            // Everything below runs only when the company really changed.
                            // Re-selecting the same company changes nothing.
                            if (task.company_id != (int)obj)
                            {
                                task.company_id = (int)obj;
                                task.link_company_id = (int)obj;
                                // With company filtering, the request or contract is kept and the
                                // next InitLinkData is told to skip re-deriving the link from it.
                                // Without filtering, the request and contract are cleared, so
                                // InitLinkData makes this a COMPANY link when the id is positive.
                                if (task.FilterByCompany)
                                {
                                    forceLink = true;

                                }
                                else
                                {
                                    task.contract_id = 0;
                                    task.request_id = 0;
                                }
                                // The place list is reloaded for the new company, and both the
                                // view and task.place_id are reset to 0, because a place from the
                                // old company no longer applies.
                                InitPlaces();
                                Places.View.DataSet = places;
                                Places.View.Data = 0;
                                task.place_id = 0;
                                // Only in standalone use is company_name refreshed, from the
                                // company's customer field. An unknown id leaves it unchanged.
                                if (controller == null)
                                {
                                    Company c = PrilatixRepository.GetItem<Company>(task.company_id);
                                    if (c != null)
                                    {
                                        task.company_name = c != null ? c.customer : "";
                                    }
                                }
                                // The refresh is dispatched to the UI thread because this save may
                                // run off it.
                                UIThread(RefreshContent);
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.DbSelectField()
                    };
                }
                return _customer;
            }
        }

        private FormCell _customerOffline;
        /// <summary>
        /// Customer
        /// </summary>
        public FormCell CustomerOffline
        {
            get
            {
                if (_customerOffline == null || ForceReload)
                {
                    _customerOffline = new FormCell(controller)
                    {
                        Enabled = () => { return !task.CanChangeLink && task.link != (int)Enums.TaskLinkEnum.NONE; },
                        key = "link_company_name",
                        Required = true,
                        Title = Language.Translate("customer"),
                        FieldValue = () => { return true; },
                        ReadOnly = (formReadOnly) => {
                            // Always read-only, whatever the form state. Its SaveAction does
                            // nothing.
                            return true;
                        },
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = task.link_company_name;
                            // After showing link_company_name, the view itself is disabled on
                            // every load.
                            _customerOffline.ViewEnabled = false;
                        },
                        SaveAction = (obj) =>
                        {
                        },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }
                return _customerOffline;
            }
        }

        private FormCell _places;
        /// <summary>
        /// Place
        /// </summary>
        public FormCell Places
        {
            get
            {
                if (_places == null || ForceReload)
                {
                    // Place selector fed from the places list filled by InitPlaces.
                    _places = new FormCell(controller)
                    {
                        key = "place_id",
                        Enabled = () => {
                            // The setting is read on every Enabled evaluation rather than captured
                            // once. Any exception while reading it leaves the field disabled.
                            bool config = false;
                            try
                            {
                                config = PrilatixApp.Config.GlobalSettings.task.place.enabled;
                            }
                            catch
                            { config = false; }
                            return config;
                        },
                        Required = false,
                        Title = Language.Translate("task_place_lbl"),
                        FieldValue = () => { return task.place_id; },
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = places;
                            (obj as FormCell.IView).Data = task.place_id;
                        },
                        SaveAction = (obj) =>
                        {
                            // The place is written only when it differs from the current value.
                            if (task.place_id != (int)obj)
                            {
                                task.place_id = (int)obj;
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }
                return _places;
            }
        }

        /// <summary>
        /// Backing field for the Link cell. It has no underscore, unlike the other cells.
        /// </summary>
        private FormCell link;

        private FormCell _linkValue;

        private FormCell _linkValueOffline;

        public FormCell Link
        {
            get
            {
                if (link == null || ForceReload)
                {
                    // Link type selector (none, company, request, contract) with options from
                    // EnumManager.TaskLinks.
                    link = new FormCell(controller)
                    {
                        key = "link",
                        Enabled = () => { return true; },
                        Required = true,
                        Title = Language.Translate("prilatix_fill_link_to"),
                        FieldValue = () => { return true; },
                        ReadOnly = (formReadOnly) => {
                            // Read-only when the form is read-only or the link is still locked.
                            // Once unlocked, task.LinkReadonly decides.
                            return formReadOnly ? true : !task.CanChangeLink ? true : task.LinkReadonly;
                        },
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = EnumManager.TaskLinks;
                            // A task with no link yet gets one derived from its ids before the
                            // value is shown, so an existing company, request or contract
                            // preselects the matching type.
                            if (task.link == (int)Enums.TaskLinkEnum.NONE)
                            {
                                InitLinkData();
                            }

                            (obj as FormCell.IView).Data = task.link;
                        },
                        SaveAction = (obj) =>
                        {
                            // On a real change of type, the request and contract ids are always
                            // cleared. The company id is cleared only when switching to NONE, so
                            // switching between company, request and contract keeps the customer.
                            if ((int)obj != task.link)
                            {
                                if ((int)obj == (int)Enums.TaskLinkEnum.NONE)
                                {
                                    task.company_id = 0;
                                }
                                task.request_id = 0;
                                task.contract_id = 0;
                                
                                // The link is assigned before the titles and CompanyReadonly are
                                // recomputed, because both read task.link.
                                task.link = (int)obj;
                                // Cell titles are updated immediately; the matching view titles
                                // are updated later on the UI thread.
                                LinkValue.Title = GetLinkTitle;
                                LinkValueOffline.Title = GetLinkTitle;
                                // Recomputed here because clearing the request and contract and
                                // changing the link type both feed the read-only rule.
                                InitCompanyReadonly();
                                // Each UI update has its own try, so a failure setting one title
                                // doesn't stop the other title or the refresh.
                                UIThread(() => {
                                    try { LinkValue.View.ViewTitle = GetLinkTitle;} catch 
                                    {}
                                    try { LinkValueOffline.View.ViewTitle = GetLinkTitle;} catch
                                    {}
                                    try { RefreshContent();}catch 
                                    {}
                                });
                               
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                    };
                }
                return link;
            }
        }

        public FormCell LinkValue
        {
            get
            {
                if (_linkValue == null || ForceReload)
                {
                    // Read-only text showing link_name. Enabled only while the link is locked and
                    // is a request or contract link.
                    _linkValue = new FormCell(controller)
                    {
                        key = "link_name",
                        Enabled = () => { return !task.CanChangeLink && task.link != (int)Enums.TaskLinkEnum.NONE && task.link != (int)Enums.TaskLinkEnum.COMPANY; },
                        Required = true,
                        Title = GetLinkTitle,
                        FieldValue = () => { return true; },
                        ReadOnly = (formReadOnly) => {
                            // Always read-only. Its SaveAction does nothing.
                            return true;
                        },
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = task.link_name;
                            // The view is enabled only once the link has been unlocked, even
                            // though the cell's Enabled requires it to be locked.
                            _linkValue.ViewEnabled = task.CanChangeLink;
                        },
                        SaveAction = (obj) =>
                        {
                        },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }
                return _linkValue;
            }
        }

        public FormCell LinkValueOffline
        {
            get
            {
                if (_linkValueOffline == null || ForceReload)
                {
                    // Searchable selector for the linked request, contract or company. Its value
                    // is the id chosen by LinkData for the current link type, and its query comes
                    // from GetLinkDataSet. Enabled only for request and contract links.
                    _linkValueOffline = new FormCell(controller)
                    {
                        key = "link_data",
                        Enabled = () => { return task.link != (int)Enums.TaskLinkEnum.NONE && task.link != (int)Enums.TaskLinkEnum.COMPANY; },
                        Required = true,
                        Title = GetLinkTitle,
                        FieldValue = () => { return LinkData; },
                        ReadOnly = (formReadOnly) => {
                            // Same read-only rule as the Link selector.
                            return formReadOnly ? true : !task.CanChangeLink ? true : task.LinkReadonly;
                        },
                        LoadAction = (obj) =>
                        {
                            // While online, a linked request or contract missing from the local
                            // repository is fetched from the portal API and stored locally. This
                            // lets InitLinkData, CanOpenLink and IsLinkDataSynced find it later.
                            // Offline, or when the API returns null, nothing is stored.
                            if (InternetAccess.HasInternetAccess)
                            {
                                if (task.request_id > 0)
                                {
                                    var requestLNK = PrilatixRepository.GetItem<Request>(task.request_id);
                                    if (requestLNK == null)
                                    {
                                        requestLNK = ApiPortal.Get<Request>("api/request/mdevice/" + task.request_id.ToString());
                                        if (requestLNK != null)
                                        {
                                            PrilatixRepository.SaveItem<Request>(requestLNK);
                                        }
                                    }
                                }

                                if (task.contract_id > 0)
                                {
                                    var contractLNk = PrilatixRepository.GetItem<Contract>(task.contract_id);
                                    if (contractLNk == null)
                                    {
                                        contractLNk = ApiPortal.Get<Contract>("api/contract/mdevice/" + task.contract_id.ToString());
                                        if (contractLNk != null)
                                        {
                                            PrilatixRepository.SaveItem<Contract>(contractLNk);
                                        }
                                    }
                                }
                            }


                            (obj as FormCell.IView).DataSet = GetLinkDataSet;
                            (obj as FormCell.IView).Data = LinkData;
                        },
                        SaveAction = (obj) =>
                        {
                            // Runs only on a real change of the selected id.
                            if (LinkData != (int)obj)
                            {
                                // The LinkData setter zeroes the request, company and contract ids
                                // and sets only the one for the current link type. InitLinkData
                                // then refills company_id from the chosen record. For example, on
                                // a REQUEST link, choosing 12 gives request_id 12 and company_id
                                // 0, then the company of request 12 if it is found locally. If it
                                // isn't found, company_id stays 0.
                                LinkData = (int)obj;
                                InitLinkData();
                                UIThread(RefreshContent);
                            }
                        },
                        View = new RenlaVio.v2.Views.FormField.DbSelectField()
                    };
                }
                return _linkValueOffline;
            }
        }

        private FormCell _attachmentBrowser;
        public FormCell AttachmentBrowser
        {
            get
            {
                if (_attachmentBrowser == null || ForceReload)
                {
                    // Built without the controller, unlike the other cells. HardDelete is set on
                    // the attachment view.
                    _attachmentBrowser = new FormCell(null)
                    {
                        key = "files",
                        Enabled = () => { return true; },
                        Required = false,
                        Title = Language.Translate("req_fulfillments_files_lbl"),
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = task.files;
                        },
                        SaveAction = (obj) =>
                        {
                            // A value that is not a List<Attachment> is ignored, and the current
                            // files are kept.
                            List<Attachment> f = (obj as List<Attachment>);
                            if (f != null)
                            {
                                task.files = f;
                            }
                        },
                        FieldValue = () => { return 1; },
                        View = new AttachmentField() { HardDelete = true }
                    };
                }
                return _attachmentBrowser;
            }
        }

        private FormCell _changeLinkType;
        public FormCell ChangeLinkType
        {
            get
            {
                if (_changeLinkType == null || ForceReload)
                {
                    // Button that unlocks link editing. It is enabled only while the link is
                    // locked and task.LinkReadonly is false.
                    _changeLinkType = new FormCell(controller)
                    {
                        key = "change_link_type",
                        Enabled = () => { return !task.CanChangeLink && !task.LinkReadonly; },
                        Required = false,
                        DoNotFormatTitlle = true,
                        Title = Language.Translate("prilatix_change_link_type"),
                        FieldValue = () => { return true; },
                        LoadAction = (obj) =>
                        {
                            // The button's action is handed to the view as its Data. Setting
                            // CanChangeLink and refreshing swaps the read-only link cells for the
                            // editable Customer selector and the editable Link selector.
                            Action act = () => {
                                task.CanChangeLink = true;
                                UIThread(RefreshContent);
                            };
                            (obj as FormCell.IView).Data = act;
                        },
                        SaveAction = (obj) =>
                        {

                        },
                        View = new ButtonField() { Icon = RenlaVio.ResourcesManager.GetImage("notif-menu-link") }
                    };
                }
                return _changeLinkType;
            }
        }

        private FormCell _openLink;
        public FormCell OpenLink
        {
            get
            {
                if (_openLink == null || ForceReload)
                {
                    // Button that opens the linked object. It is enabled only when CanOpenLink
                    // finds that object locally.
                    _openLink = new FormCell(controller)
                    {
                        key = "open_link",
                        Enabled = () => { return CanOpenLink();},
                        Required = false,
                        DoNotFormatTitlle = true,
                        Title = Language.Translate("server_conflict_openBtn_lbl"),
                        FieldValue = () => { return true; },
                        LoadAction = (obj) =>
                        {
                            // The action runs its lookup and navigation on the UI thread. Each
                            // case opens the object only if the repository returns it, and a NONE
                            // link does nothing.
                            Action act = () => {
                                UIThread(()=>
                                {
                                    switch (task.link)
                                    {
                                        case (int)TaskLinkEnum.REQUEST:
                                            Request r = PrilatixRepository.GetItem<Request>(task.request_id);
                                            if (r != null)
                                            {
                                                navigationService.OpenObject<Request>(r, true);
                                            }
                                            break;
                                        case (int)TaskLinkEnum.COMPANY:
                                            Company c = PrilatixRepository.GetItem<Company>(task.company_id);
                                            if (c != null)
                                            {
                                                navigationService.OpenObject<Company>(c, true);
                                            }
                                            break;
                                        case (int)TaskLinkEnum.CONTRACT:
                                            Contract ct = PrilatixRepository.GetItem<Contract>(task.contract_id);
                                            if (ct != null)
                                            {
                                                navigationService.OpenObject<Contract>(ct, true);
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                });
                            };
                            (obj as FormCell.IView).Data = act;
                        },
                        SaveAction = (obj) =>
                        {

                        },
                        View = new ButtonField() { Icon = RenlaVio.ResourcesManager.GetImage("link-more") ,UsePixelLayout=false}
                    };
                }
                return _openLink;
            }
        }

        private FormCell _genServiceReportInvoice;
        public FormCell GenServiceReportInvoice
        {
            get
            {
                if (_genServiceReportInvoice == null || ForceReload)
                {
                    // Disabled cell with a CompanyTags view. CheckRequiredField always reports
                    // true, and load and save do nothing.
                    _genServiceReportInvoice = new FormCell(controller)
                    {
                        Enabled = () => { return false; },
                        Required = false,
                        DoNotFormatTitlle = true,
                        Title = Language.Translate("service_report_billing"),
                        FieldValue = () => { return true; },
                        CheckRequiredField = () => {  return true; },
                        LoadAction = (obj) =>
                        {
                         
                        },
                        SaveAction = (obj) =>
                        {
                        },
                        View = new RenlaVio.CompanyTags(controller, layout)
                    };
                }
                return _genServiceReportInvoice;
            }
        }

        private FormCell _genServiceReportInternal;
        public FormCell GenServiceReportInternal
        {
            get
            {
                if (_genServiceReportInternal == null || ForceReload)
                {
                    // Same shape as GenServiceReportInvoice: disabled, always passes the required
                    // check, no load or save work, only a different title.
                    _genServiceReportInternal = new FormCell(controller)
                    {
                        Enabled = () => { return false; },
                        Required = false,
                        DoNotFormatTitlle = true,
                        Title = Language.Translate("service_report_internal"),
                        FieldValue = () => { return true; },
                        CheckRequiredField = () => { return true; },
                        LoadAction = (obj) =>
                        {
                           
                        },
                        SaveAction = (obj) =>
                        {
                        },
                        View = new RenlaVio.CompanyTags(controller, layout)
                    };
                }
                return _genServiceReportInternal;
            }
        }

        /// <summary>
        /// Translated caption for the link value fields by link type. NONE or any unknown value
        /// gives an empty string.
        /// </summary>
        private string GetLinkTitle
        {
            get
            {
                switch (task.link)
                {
                    case (int)TaskLinkEnum.REQUEST:
                        return Language.Translate("prilatix_tasks_assign_r");
                    case (int)TaskLinkEnum.COMPANY:
                        return Language.Translate("prilatix_tasks_assign_c");
                    case (int)TaskLinkEnum.CONTRACT:
                        return Language.Translate("deal");
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// Data set of the linked object
        /// </summary>
        private string[] GetLinkDataSet
        {
            get
            {
                // With company filtering, every query for a request or contract is restricted to
                // the task's company. For example, company_id 3 makes the request filter start
                // with "id_company=3 and req_status < 80".
                string searchCompany = "";
                if (task.FilterByCompany)
                {
                    searchCompany = "id_company=" + task.company_id + " and ";
                }
                // The arrays follow the Customer DataSet layout (table, selected columns, id
                // filter, search filter, ordering) plus a trailing "id".
                switch (task.link)
                {
                    case (int)TaskLinkEnum.REQUEST:
                        // Requests are limited to req_status below 80 and sorted newest first by
                        // idatetime. The label uses req_num when it is positive and otherwise
                        // req_year and req_year_num, each prefixed with 'CD-' and followed by the
                        // title.
                        return new string[] {
                        "REQUEST",
                        "DISTINCT id, CASE WHEN (req_num > 0) THEN 'CD-' || req_num || ': '|| req_title " +
                        " ELSE 'CD-' || req_year || '-' || req_year_num || ': ' || req_title END as value ",
                        searchCompany+ "req_status < 80 " +
                        "and id",
                                                                                                searchCompany + "req_status < 80 " +
                                                                                                "and (Request.req_num LIKE '%#searchfor#%' " +
                                                                                                "OR Request.req_year LIKE '%#searchfor#%' " +
                                                                                                "OR Request.req_title_nd LIKE '%#searchfor#%' " +
                                                                                                "OR Request.req_year_num LIKE '%#searchfor#%')",
                        "ORDER BY idatetime DESC",
                    "id"
                        };
                    case (int)TaskLinkEnum.COMPANY:
                        // The company query ignores searchCompany and lists companies with status
                        // 'A', searching by name_nd.
                        return new string[] { "Company", "DISTINCT id, name as value", "status='A' and id", "status='A' AND name_nd"
                                                                                                            ,"ORDER BY name ASC",
                        "id"
                        };
                    case (int)TaskLinkEnum.CONTRACT:
                        // Contracts are labelled and searched by rc_title, restricted to the
                        // task's company only when filtering is on.
                        return new string[] {"Contract", "DISTINCT id, rc_title as value", searchCompany+"id",

                                                                                                 searchCompany+  "rc_title",
                        "ORDER BY rc_title ASC",
                        "id"
                        };
                    // A NONE or unknown link has no query, so the selector gets a null DataSet.
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// True only when the current link type has a nonzero id and that record exists in the
        /// local repository. A NONE link is never openable.
        /// </summary>
        private bool CanOpenLink()
        {
            switch (task.link)
            {
                case (int)TaskLinkEnum.REQUEST:
                    if (task.request_id == 0)
                    {
                        return false;
                    }
                    return PrilatixRepository.GetItem<Request>(task.request_id) != null;
                case (int)TaskLinkEnum.COMPANY:
                    if (task.company_id == 0)
                    {
                        return false;
                    }
                    return PrilatixRepository.GetItem<Company>(task.company_id) != null;
                case (int)TaskLinkEnum.CONTRACT:
                    if (task.contract_id == 0)
                    {
                        return false;
                    }
                    return PrilatixRepository.GetItem<Contract>(task.contract_id) != null;
                default:
                    return false;
            }
        }



        /// <summary>
        /// Maps the current link type to the id field it uses. The getter returns 0 for NONE.
        /// </summary>
        private int LinkData
        {
            get
            {
                switch (task.link)
                {
                    case (int)TaskLinkEnum.REQUEST:
                        return task.request_id;
                    case (int)TaskLinkEnum.COMPANY:
                        return task.company_id;
                    case (int)TaskLinkEnum.CONTRACT:
                        return task.contract_id;
                    default:
                        return 0;
                }
            }
            // Every id is zeroed before the one for the current type is set. So on a COMPANY link,
            // setting 5 also clears the request and contract, and on a NONE link every id ends at
            // 0.
            set
            {
                task.request_id = 0;
                task.company_id = 0;
                task.contract_id = 0;
                switch (task.link)
                {
                    case (int)TaskLinkEnum.REQUEST:
                        task.request_id = value;
                        break;
                    case (int)TaskLinkEnum.COMPANY:
                        task.company_id = value;
                        break;
                    case (int)TaskLinkEnum.CONTRACT:
                        task.contract_id = value;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Reports false only when a request or contract link has a nonzero id whose record is
        /// absent locally. An empty id, a company link or a NONE link counts as synced.
        /// </summary>
        public bool IsLinkDataSynced
        {
            get
            {
                switch (task.link)
                {
                    case (int)TaskLinkEnum.REQUEST:
                        if (task.request_id == 0)
                        {
                            return true;
                        }
                        var req = PrilatixRepository.GetItem<Request>(task.request_id);
                        return req == null ? false : true;
                    case (int)TaskLinkEnum.COMPANY:
                        return true;
                    case (int)TaskLinkEnum.CONTRACT:
                        if (task.contract_id == 0)
                        {
                            return true;
                        }
                        var contract = PrilatixRepository.GetItem<Contract>(task.contract_id);
                        return contract == null ? false : true;
                    default:
                        return true;
                }
            }
        }

        private FormCell _fillsList;

        public FormCell FillsList
        {
            get
            {
                if (_fillsList == null || ForceReload)
                {
                    // Placeholder cell with a blank title, disabled both in the form and in
                    // reports, with no load or save work.
                    _fillsList = new FormCell(controller)
                    {
                        Enabled = () => { return false; },
                        EnabledInReport = (FormCell cell) => { return false; },
                        Required = false,
                        DoNotFormatTitlle = true,
                        Title = " ",
                        FieldValue = () => { return true; },
                        LoadAction = (obj) =>
                        {

                        },
                        SaveAction = (obj) =>
                        {
                        },
                        View = new RenlaVio.CompanyTags(controller, layout)
                    };
                }
                return _fillsList;
            }
        }
    }
}
