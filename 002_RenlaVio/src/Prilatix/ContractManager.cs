/*
 * Builds the editable form for one contract record. Each FormCell property creates a cell binding
 * one contract field to a view: LoadAction copies the contract's value into the view, SaveAction
 * writes the view's value back. InitViews groups the cells into sections in Cells, and
 * InitDataSets fills the solver and coordinator lists that the Leader and Coordinator selects read
 * when they load. The contract is read from the detail panel controller when one is given,
 * otherwise from the Contract passed to the second constructor. Saving a different customer
 * reloads the coordinator list and resets the Coordinator select on the UI thread.
 */
using RenlaVio.v2.Views;
using RenlaVio.v2.Views.FormField;
using Eto.Forms;
using ValroRo;
using System;
using System.Collections.Generic;
using System.Linq;
using static Prilatix.Enums;

namespace Prilatix
{
    public class ContractManager : ObjectBaseManager
    {

        #region BASE
        /// <summary>
        /// Null when the manager is built from a bare Contract, and several members below branch on
        /// that.
        /// </summary>
        private RenlaVio.ContractDetailPanel controller;
        private Eto.Forms.StackLayout layout;

        /// <summary>
        /// Only read while controller is null; with a controller, contract returns
        /// controller.Object, so a value stored here through RefItem is not what the cells see.
        /// </summary>
        private Contract _contract;

        public Contract contract
        {
            get
            {
                // Without a panel the stored contract is the source; with one, every cell reads
                // and writes the panel's live object.
                if (controller == null) { return _contract; }
                return controller.Object;
            }
        }

        public override IListItem RefItem
        {
            get => contract;
            // The setter casts with as, so assigning anything other than a Contract stores null.
            protected set
            {
                _contract = value as Contract;
            }
        }
        #endregion

        #region FORM FIELDS

        #region DATA SETS
        /// <summary>
        /// Options for the Leader select, filled by InitSolvers; null until InitDataSets has run.
        /// </summary>
        private List<InovaObject> solvers;
        /// <summary>
        /// Options for the Coordinator select; rebuilt whenever the customer changes, so it always
        /// follows contract.id_company.
        /// </summary>
        private List<InovaObject> coordinators;
#endregion

        #region FIELDS
        /// <summary>
        /// Each cell property follows the same pattern: it returns the cached cell unless the field
        /// is null or ForceReload is true. In that case the assignment inside the conditional
        /// builds a new cell and caches it, so while ForceReload stays true every access yields a
        /// fresh cell.
        /// </summary>
        public FormCell Title => _title == null || ForceReload
            ? _title = new FormCell(controller)
            {
                key = "rc_title",
                Enabled = () => true,
                Required = true,
                Title = Language.Translate("deal_title"),
                FieldValue = () => contract.rc_title,
                LoadAction = (obj) =>
                {
                    (obj as FormCell.IView).Data = contract.rc_title;
                },
                SaveAction = (obj) =>
                {
                    // The value is saved through NormalizedRcTitle, not written straight to
                    // rc_title, and OnTitleChanged is then called with the raw string.
                    contract.NormalizedRcTitle = (string)obj;
                    OnTitleChanged((string)obj);
                },
                View = new TitleField()
            }
            : _title;
        private FormCell _title;

        /// <summary>
        /// Unlike the other cells this one is built with a null controller. Its FieldValue is the
        /// constant 1, so the cell's value does not depend on the attachment list.
        /// </summary>
        public FormCell AttachmentBrowser => _attachmentBrowser == null || ForceReload
            ? _attachmentBrowser = new FormCell(null)
            {
                key = "files",
                Enabled = () => true,
                Required = false,
                Title = Language.Translate("req_fulfillments_files_lbl"),
                LoadAction = (obj) =>
                {
    (obj as FormCell.IView).Data = contract.files;
},
                SaveAction = (obj) =>
                {
                    // Any value that is not a List<Attachment>, including null, leaves
                    // contract.files unchanged.
                    if (obj is List<Attachment>)
                    {
                        contract.files = obj as List<Attachment>;
                    }
                },
                FieldValue = () => 1,
                View = new AttachmentField() { HardDelete = true }
            }
            : _attachmentBrowser;
        private FormCell _attachmentBrowser;

        public FormCell Code => _code == null || ForceReload
                    ? _code = new FormCell(controller)
                    {
                        key = "rc_code",
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("deal_code"),
                        FieldValue = () => contract.rc_code,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = contract.rc_code;
                        },
                        SaveAction = (obj) =>
                        {
                            contract.rc_code = (string)obj;
                        },
                        View = new TextField()
                    }
                    : _code;
        private FormCell _code;

        /// <summary>
        /// The DataSet array gives DbSelectField its query pieces in order: table, selected
        /// columns, base filter, a search filter with the #searchfor# placeholder, and the ordering
        /// clause.
        /// </summary>
        public FormCell Customer => _customer == null || ForceReload
                    ? _customer = new FormCell(controller)
                    {
                        key = "id_company",
                        Enabled = () => true,
                        Required = true,
                        Title = Language.Translate("customer"),
                        FieldValue = () => contract.id_company,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = new string[] { "Company", "id, name as value", "status='A' and id", "status='A' AND (Company.alias LIKE '%#searchfor#%' OR Company.customer LIKE '%#searchfor#%' OR Company.name_nd LIKE '%#searchfor#%')", "ORDER BY name ASC" };
                            (obj as FormCell.IView).Data = contract.id_company;
                            // The customer can only be changed while the contract's mobile_sync is
                            // ObjectStatus.New. The closure can use _customer because LoadAction
                            // runs after the cell has been assigned to it.
                            _customer.ViewEnabled = contract.mobile_sync == ObjectStatus.New;
                        },
                        SaveAction = (obj) =>
                        {
                            // Saving the same company id again does nothing, so an unchanged
                            // customer keeps the chosen coordinator.
                            if (contract.id_company != (int)obj)
                            {
                                contract.id_company = (int)obj;
                                // Without a panel, company_name is filled from the repository
                                // here; if no company with that id is found, company_name keeps
                                // its old value.
                                if (controller == null)
                                {
                                    var comp = PrilatixRepository.GetItem<Company>(contract.id_company);
                                    if (comp != null)
                                    {
                                        contract.company_name = comp != null ? comp.customer : "";
                                    }
                                }
                                // The list must be rebuilt before the UI closure runs, because the
                                // closure assigns coordinators to the view.
                                InitCoordinators();
                                UIThread(() =>
                                {
                                    // The selection is cleared to 0 before the new options are
                                    // set, because the old coordinator id belongs to the previous
                                    // company.
                                    Coordinator.View.Data = 0;
                                    Coordinator.View.DataSet = coordinators;
                                    Coordinator.View.LoadData();
                                });
                            }
                        },
                        View = new DbSelectField()
                    }
                    : _customer;
        private FormCell _customer;

        public FormCell Leader => _leader == null || ForceReload
                    ? _leader = new FormCell(controller)
                    {
                        key = "id_leader",
                        Enabled = () => true,
                        Required = true,
                        Title = Language.Translate("rc_leader"),
                        FieldValue = () => contract.id_leader,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = solvers;
                            (obj as FormCell.IView).Data = contract.id_leader;
                        },
                        SaveAction = (obj) =>
                        {
                            // The value is unboxed as int, so the select must report an int id.
                            contract.id_leader = (int)obj;
                        },
                        View = new SelectField()
                    }
                    : _leader;
        private FormCell _leader;
        /// <summary>
        /// Always disabled, so the user never picks a coordinator here; the field changes only
        /// through the reset that follows a customer change.
        /// </summary>
        public FormCell Coordinator => _coordinator == null || ForceReload
                    ? _coordinator = new FormCell(controller)
                    {
                        key = "coordinator_contact_id",
                        Enabled = () => false,
                        Required = false,
                        Title = Language.Translate("rc_coordinator"),
                        FieldValue = () => contract.coordinator_contact_id,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = coordinators;
                            (obj as FormCell.IView).Data = contract.coordinator_contact_id;
                        },
                        SaveAction = (obj) =>
                        {
                            contract.coordinator_contact_id = (int)obj;
                        },
                        View = new SelectField()
                    }
                    : _coordinator;
        private FormCell _coordinator;

        public FormCell Status => _status == null || ForceReload
                    ? _status = new FormCell(controller)
                    {
                        key = "rc_status_id",
                        Enabled = () => true,
                        Required = true,
                        Title = Language.Translate("case_status_lbl"),
                        FieldValue = () => contract.rc_status_id,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = EnumManager.ContractStatuses(contract.rc_status_id, true);
                            // An unset status (0) is replaced by the id of the first entry from
                            // ContractStatuses(-1, true). A new contract therefore gets a default
                            // status as soon as the form loads, even before anything is saved.
                            contract.rc_status_id = contract.rc_status_id == 0 ? (int)EnumManager.ContractStatuses(-1, true)[0].id : contract.rc_status_id;
                            (obj as FormCell.IView).Data = contract.rc_status_id;
                        },
                        SaveAction = (obj) =>
                        {
                            contract.rc_status_id = (int)obj;
                        },
                        View = new SelectField()
                    }
                    : _status;
        private FormCell _status;

        /// <summary>
        /// The global contract types setting drives this cell. With status 0 or no setting the cell
        /// is disabled; with 1 it is enabled and optional; with 2 it is enabled and required.
        /// CheckRequiredField counts any id above 0 as filled.
        /// </summary>
        public FormCell Type => _type == null || ForceReload
                    ? _type = new FormCell(controller)
                    {
                        key = "cat_type_id",
                        Enabled = () => (PrilatixApp.Config.GlobalSettings.contract?.types != null) && PrilatixApp.Config.GlobalSettings.contract.types.status > 0,
                        RequiredFunc = () => (PrilatixApp.Config.GlobalSettings.contract?.types != null) && PrilatixApp.Config.GlobalSettings.contract.types.status == 2,
                        CheckRequiredField = () => contract.cat_type_id > 0,
                        Title = Language.Translate("default_type"),
                        FieldValue = () => contract.cat_type_id,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = EnumManager.ContractTypes(contract.cat_type_id, true);
                            (obj as FormCell.IView).Data = contract.cat_type_id;
                        },
                        SaveAction = (obj) =>
                        {
                            contract.cat_type_id = (int)obj;
                        },
                        View = new SelectField()
                    }
                    : _type;
        private FormCell _type;

        /// <summary>
        /// Enabled only when the phases setting exists and is enabled, but marked required in every
        /// case.
        /// </summary>
        public FormCell Phases => _phases == null || ForceReload
                    ? _phases = new FormCell(controller)
                    {
                        key = "rc_phase_id",
                        Enabled = () => (PrilatixApp.Config.GlobalSettings.contract?.phases != null) && PrilatixApp.Config.GlobalSettings.contract.phases.enabled,
                        Required = true,
                        Title = Language.Translate("rc_phase"),
                        FieldValue = () => contract.rc_phase_id,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = EnumManager.ContractPhases(contract.rc_phase_id, true);
                            // Same defaulting as Status: a phase id of 0 becomes the id of the
                            // first entry from ContractPhases(-1, true) during load.
                            contract.rc_phase_id = contract.rc_phase_id == 0 ? (int)EnumManager.ContractPhases(-1, true)[0].id : contract.rc_phase_id;
                            (obj as FormCell.IView).Data = contract.rc_phase_id;
                        },
                        SaveAction = (obj) =>
                        {
                            contract.rc_phase_id = (int)obj;
                        },
                        View = new SelectField()
                    }
                    : _phases;
        private FormCell _phases;

        /// <summary>
        /// The four date cells below bind one DateTime each and unbox the saved value as DateTime,
        /// so the view must hand back a DateTime.
        /// </summary>
        public FormCell ExpectedStart => _expectedStart == null || ForceReload
                    ? _expectedStart = new FormCell(controller)
                    {
                        key = "est_opening_date",
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("rc_est_start"),
                        FieldValue = () => contract.est_opening_date,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = contract.est_opening_date;
                        },
                        SaveAction = (obj) =>
                        {
                            contract.est_opening_date = (DateTime)obj;
                        },
                        View = new DateTimeField()
                    }
                    : _expectedStart;
        private FormCell _expectedStart;

        /// <summary>
        /// Estimated due date, paired with ExpectedStart as the planned range.
        /// </summary>
        public FormCell ExptectedEnd => _exptectedEnd == null || ForceReload
                    ? _exptectedEnd = new FormCell(controller)
                    {
                        key = "est_due_date",
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("rc_est_end"),
                        FieldValue = () => contract.est_due_date,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = contract.est_due_date;
                        },
                        SaveAction = (obj) =>
                        {
                            contract.est_due_date = (DateTime)obj;
                        },
                        View = new DateTimeField()
                    }
                    : _exptectedEnd;
        private FormCell _exptectedEnd;

        /// <summary>
        /// Actual opening date, stored in opening_date.
        /// </summary>
        public FormCell Commencement => _commencement == null || ForceReload
                    ? _commencement = new FormCell(controller)
                    {
                        key = "opening_date",
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("rc_commencement"),
                        FieldValue = () => contract.opening_date,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = contract.opening_date;
                        },
                        SaveAction = (obj) =>
                        {
                            contract.opening_date = (DateTime)obj;
                        },
                        View = new DateTimeField()
                    }
                    : _commencement;
        private FormCell _commencement;

        /// <summary>
        /// Actual due date, stored in due_date and labelled as the deadline.
        /// </summary>
        public FormCell Deadline => _deadline == null || ForceReload
                    ? _deadline = new FormCell(controller)
                    {
                        key = "due_date",
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("case_rc_due_date_lbl"),
                        FieldValue = () => contract.due_date,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = contract.due_date;
                        },
                        SaveAction = (obj) =>
                        {
                            contract.due_date = (DateTime)obj;
                        },
                        View = new DateTimeField()
                    }
                    : _deadline;
        private FormCell _deadline;
        #endregion



        #endregion

        #region INITIALIZATION

        /// <summary>
        /// Panel-backed form: the base class receives the same controller and layout, and contract
        /// reads through the controller from here on.
        /// </summary>
        public ContractManager(RenlaVio.ContractDetailPanel controller, StackLayout layout) : base(controller, layout)
        {
            this.controller = controller;
            this.layout = layout;
        }


        /// <summary>
        /// Panel-less form: only _contract is set, so contract returns this object and the base
        /// parameterless constructor runs.
        /// </summary>
        public ContractManager(Contract _contract)
        {
            this._contract = _contract;
        }

        #region DATA SETS

        /// <summary>
        /// Both lists must exist before InitViews' Leader and Coordinator cells run their
        /// LoadAction, which reads them.
        /// </summary>
        protected override void InitDataSets()
        {
            InitSolvers();
            InitCoordinators();
        }
        private void InitSolvers()
        {
            // Built from the contract's current leader id, so this must run after the contract is
            // available.
            solvers = InovaObjectManager.Solvers(new int[] { contract.id_leader }, true);
        }
        private void InitCoordinators()
        {
            // Contacts of the contract's company whose type is not "C", using query parameters
            // rather than string concatenation.
            var contacts = PrilatixRepository.Query<Contact>("SELECT * FROM Contact WHERE id_company=? AND type != ? ", contract.id_company, "C");
            // A null or empty result still gives an empty list, so the Coordinator select never
            // receives a null DataSet.
            if (contacts == null || contacts.Count == 0)
            {
                coordinators = new List<InovaObject>();
                return;
            }
            // Each contact becomes an option with its id as value key and its full name as the
            // shown text; for example, contact 7 named "A B" becomes {id 7, value "A B"}.
            coordinators = contacts.Select(arg => new InovaObject
            {
                id = arg.id,
                value = arg.fullname
            }).ToList();
        }
        #endregion

        protected override void AddFileAction(string path)
        {
            // The path is stored as the attachment's filename, and the panel is then refreshed so
            // the new file is shown.
            contract.files.Add(new Attachment()
            {
                filename = path
            });
            controller.RefreshContent();
        }
        /// <summary>
        /// With a panel, only the panel refreshes and the base refresh is skipped; without one, the
        /// base class refreshes.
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

        public override void InitViews()
        {
            // A new dictionary is created on every call, so repeated calls replace the sections
            // instead of adding duplicate keys.
            Cells = new Dictionary<FormCell.Section, List<FormCell>>();

            Cells.Add(TitleHeader, new List<FormCell>()
            {
                Title
            });
            // An untitled section holding only the code field, placed between the title and the
            // participants.
            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>()
            {
                Code
            });
            // The sections are added in display order: title, code, participants, properties,
            // terms. Each property access here may build its cell, following the lazy pattern
            // above.
            Cells.Add(ParticipantsHeader, new List<FormCell>()
            {
                Customer, Leader, Coordinator
            });
            Cells.Add(PropertiesHeader, new List<FormCell>()
            {
                Type, Status, Phases
            });
            Cells.Add(TermsHeader, new List<FormCell>()
            {
                 ExpectedStart, Commencement, ExptectedEnd, Deadline
            });
        }

        #endregion
    }
}
