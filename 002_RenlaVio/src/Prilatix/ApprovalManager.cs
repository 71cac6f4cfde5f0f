/*
 * Drives a read-only detail form for one approval. InitViews groups form cells under section
 * headers; each cell copies a value from the current approval into its view through LoadAction,
 * and its SaveAction does nothing. When the manager is built with a detail panel, the approval is
 * read from the panel's Object; otherwise it is read from the stored instance. Each cell property
 * creates its FormCell on first use and again whenever ForceReload is set, while the section
 * headers are created once and kept. Request cells are enabled only when assign_id is 1, and
 * work-order cells only when it is 3, so one form covers both link targets.
 */
using System;
using System.Collections.Generic;
using Prilatix;
using Eto.Forms;
using ValroRo;
using RenlaVio;

#nullable enable

namespace Prilatix
{
    public class ApprovalManager : ObjectBaseManager
    {
        /// <summary>
        /// Set only by the panel constructor. It decides where approval is read from, and it is
        /// handed to every cell and header view.
        /// </summary>
        private ApprovalDetailPanel? controller;
        private StackLayout layout;

        /// <summary>
        /// Backing value used only when no panel is present; RefItem's setter writes here.
        /// </summary>
        private Approval? _approval;
        /// <summary>
        /// Resolved on every access rather than cached. LoadAction lambdas that run later therefore
        /// read whatever object the panel holds at that moment.
        /// </summary>
        private Approval? approval
        {
            get
            {
                if (controller == null)
                {
                    return _approval;
                }
                return controller.Object;
            }
        }


        /// <summary>
        /// With a panel, the getter returns the panel's object and ignores whatever the setter
        /// stored in _approval. The setter keeps only Approval values and stores null for anything
        /// else.
        /// </summary>
        public override IListItem RefItem
        {
            get => approval!;
            protected set => _approval = value as Approval;
        }

        /// <summary>
        /// Panel mode: the base class also receives the panel and layout, and approval is read
        /// through the panel from then on.
        /// </summary>
        public ApprovalManager(ApprovalDetailPanel controller, StackLayout layout) : base(controller, layout)
        {
            this.controller = controller;
            this.layout = layout;

        }



        /// <summary>
        /// Standalone mode for an approval held directly. The controller and layout fields stay
        /// unset, so approval returns this instance.
        /// </summary>
        public ApprovalManager(Approval _approval) : base()
        {
            this._approval = _approval;
        }

        /// <summary>
        /// Left empty because no cell here reads from a data set; every value is copied straight
        /// from the approval.
        /// </summary>
        protected override void InitDataSets()
        {
        }

        public override void InitViews()
        {
            // Replaces the whole section map on each call. Sections are added as: summary header
            // with six cells, request header and two more request sections, work-order header and
            // two more work-order sections, and finally the steps section.
            Cells = new Dictionary<FormCell.Section, List<FormCell>>();

            Cells.Add(TitleHeader, new List<FormCell>
            {
                Title, Method, MinApprovals, Status, ApprovedCount, DeclinedCount
            });


            Cells.Add(ReqHeader, new List<FormCell>
            {
                ReqTitle
            });

            // The extra request and work-order sections are created inline, with a new Section(0)
            // each time, instead of through a cached property like the headers.
            Cells.Add(new FormCell.Section(0), new List<FormCell>
            {
                ReqDescription
            });

            Cells.Add(new FormCell.Section(0), new List<FormCell>
            {
                ReqApplicant,
                ReqUserEnteredBy
            });

            Cells.Add(WoHeader, new List<FormCell>
            {
                WoReqTitle,
                WoTitle
            });

            Cells.Add(new FormCell.Section(0), new List<FormCell>
            {
                WoDescription
            });

            Cells.Add(new FormCell.Section(0), new List<FormCell>
            {
                WoApplicant,
                WoUserEnteredBy
            });

            Cells.Add(EmptyHeader, new List<FormCell>
            {
                Steps
            });


        }

       
        /// <summary>
        /// With a panel, refreshing is delegated to the panel. Only standalone managers fall back
        /// to the base class refresh.
        /// </summary>
        public override void RefreshContent()
        {
            if(controller != null)
            {
                controller.RefreshContent();
            }else
            {
                base.RefreshContent();
            }
        }

        private FormCell.Section? _emptyHeader;
        /// <summary>
        /// Like the other header properties, it is built once and not rebuilt on ForceReload. Its
        /// CellHeader view takes the panel and layout.
        /// </summary>
        public FormCell.Section EmptyHeader
        {
            get
            {
                if (_emptyHeader == null)
                {
                    _emptyHeader = new FormCell.Section(3, false, "")
                    {
                        View = new CellHeader(controller!, layout)
                    };
                }
                return _emptyHeader;
            }
        }

        private FormCell? _steps;

        /// <summary>
        /// Its Enabled predicate always returns false and its load and save actions are empty, so
        /// the cell itself moves no data. It carries a CompanyTags view built from the panel and
        /// layout.
        /// </summary>
        public FormCell Steps
        {
            get
            {
                if (_steps == null || ForceReload)
                {
                    _steps = new FormCell(controller!)
                    {
                        key = "steps_of_approval",
                        Enabled = () => false,
                        Required = false,
                        Title = Language.Translate("steps_of_approval"),
                        FieldValue = () => true,
                        LoadAction = (obj) => { },
                        SaveAction = (obj) => { },
                        View = new CompanyTags(controller, layout)
                    };
                }

                return _steps;
            }
        }


        private FormCell? _title;

        /// <summary>
        /// Every cell property follows the same pattern: the field is rebuilt when it is null or
        /// when ForceReload is true. A reload therefore replaces the cached cell and its view, and
        /// the next LoadAction fills the new view from the approval.
        /// </summary>
        public FormCell Title
        {
            get
            {
                if (_title == null || ForceReload)
                {
                    _title = new FormCell(controller!)
                    {
                        key = "name",
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("cdesk_approval_rule"),
                        FieldValue = () => true,
                        ReadOnly = (form) => true,
                        LoadAction = (obj) =>
                        {
                            ((obj as FormCell.IView)!).Data = approval!.name;
                        },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }

                return _title;
            }
        }

        private FormCell? _method;

        public FormCell Method
        {
            get
            {
                if (_method == null || ForceReload)
                {
                    _method = new FormCell(controller!)
                    {
                        key = "approval_method",
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("approval_method"),
                        FieldValue = () => "",
                        ReadOnly = (form) => true,
                        LoadAction = (obj) =>
                        {
                            // Maps the method code to a label: 1 gives in_series, 2 gives
                            // parallel, and any other value leaves an empty string in the view.
                            string tmp = "";
                            if(approval!.type == 1)
                            {
                                tmp = Language.Translate("in_series");
                            }

                            if (approval.type == 2)
                            {
                                tmp = Language.Translate("parallel");
                            }

                            ((obj as FormCell.IView)!).Data = tmp;
                        },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }

                return _method;
            }
        }


        private FormCell? _minApprovals;

        public FormCell MinApprovals
        {
            get
            {
                if (_minApprovals == null || ForceReload)
                {
                    // Concatenating with an empty string turns the integer into text; for example,
                    // a required_min of 2 appears as 2.
                    _minApprovals = new FormCell(controller!)
                    {
                        key = "required_min",
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("approval_min_req"),
                        FieldValue = () => "",
                        ReadOnly = (form) => true,
                        LoadAction = (obj) =>
                        {
                            ((obj as FormCell.IView)!).Data = "" + approval!.required_min;
                        },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }

                return _minApprovals;
            }
        }


        private FormCell? _status;

        public FormCell Status
        {
            get
            {
                if (_status == null || ForceReload)
                {
                    _status = new FormCell(controller!)
                    {
                        key = "state",
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("task_status_lbl"),
                        FieldValue = () => "",
                        ReadOnly = (form) => true,
                        LoadAction = (obj) =>
                        {
                            // If StatusName or the approval read throws, the empty catch leaves
                            // whatever data the view already had.
                            try
                            {
                                ((obj as FormCell.IView)!).Data = Approval.StatusName(approval!.state);
                            }
                            catch { }

                        },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }

                return _status;
            }
        }


        private FormCell? _approvedCount;

        public FormCell ApprovedCount
        {
            get
            {
                if (_approvedCount == null || ForceReload)
                {
                    // Formatted like the minimum above: the raw approved_count converted to text,
                    // with no comparison against required_min.
                    _approvedCount = new FormCell(controller!)
                    {
                        key = "approved_count",
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("approvedCount"),
                        FieldValue = () => "",
                        ReadOnly = (form) => true,
                        LoadAction = (obj) =>
                        {
                            ((obj as FormCell.IView)!).Data = "" + approval!.approved_count;
                        },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }

                return _approvedCount;
            }
        }
        private FormCell? _declinedCount;

        public FormCell DeclinedCount
        {
            get
            {
                if (_declinedCount == null || ForceReload)
                {
                    // Same formatting for declined_count; the summary section shows the two counts
                    // side by side without deriving anything from them.
                    _declinedCount = new FormCell(controller!)
                    {
                        key = "declined_count",
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("declinedCount"),
                        FieldValue = () => "",
                        ReadOnly = (form) => true,
                        LoadAction = (obj) =>
                        {
                            ((obj as FormCell.IView)!).Data = "" + approval!.declined_count;
                        },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }

                return _declinedCount;
            }
        }


        private FormCell.Section? _reqHeader;
        public FormCell.Section ReqHeader
        {
            get
            {
                if (_reqHeader == null)
                {
                    // Built once with the translated request label and the panel's CellHeader
                    // view; ForceReload does not affect it.
                    _reqHeader = new FormCell.Section(1, true, Language.Translate("cdesk_tasks_assign_r"))
                    {
                        View = new CellHeader(controller!, layout)
                    };
                }
                return _reqHeader;
            }
        }

        private FormCell? _reqTitle;

        public FormCell ReqTitle
        {
            get
            {
                if (_reqTitle == null || ForceReload)
                {
                    // All request cells share the enabled test assign_id == 1. This one shows
                    // approval.Header, both as its FieldValue and as the data loaded into the
                    // view.
                    _reqTitle = new FormCell(controller!)
                    {
                        key = "req_title",
                        Enabled = () => approval!.assign_id == 1,
                        Required = false,
                        Title = Language.Translate("cdesk_tasks_assign_r"),
                        FieldValue = () => approval!.Header,
                        ReadOnly = (form) => true,
                        LoadAction = (obj) =>
                        {
                            ((obj as FormCell.IView)!).Data = approval!.Header;

                        },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }

                return _reqTitle;
            }
        }


        private FormCell? _reqDescription;

        public FormCell ReqDescription
        {
            get
            {
                if (_reqDescription == null || ForceReload)
                {
                    // Uses an HtmlField view instead of a TextField for the request description.
                    _reqDescription = new FormCell(controller!)
                    {
                        key = "request_description",
                        Enabled = () => approval!.assign_id == 1,
                        Required = false,
                        Title = Language.Translate("task_text_lbl"),
                        ReadOnly = (form) => true,
                        FieldValue = () => true,
                        LoadAction = (obj) =>
                        {
                            ((obj as FormCell.IView)!).Data = approval!.request_description;
                        },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.v2.Views.FormField.HtmlField()
                    };
                }

                return _reqDescription;
            }
        }

        private FormCell? _reqApplicant;

        public FormCell ReqApplicant
        {
            get
            {
                if (_reqApplicant == null || ForceReload)
                {
                    // FieldValue uses a null-conditional read and returns null for a missing
                    // applicant. LoadAction reads the name directly inside try, so a missing
                    // applicant leaves the view's data unchanged.
                    _reqApplicant = new FormCell(controller!)
                    {
                        key = "request_applicant_object",
                        Enabled = () => approval!.assign_id == 1,
                        Required = false,
                        Title = Language.Translate("req_advanced_data_applicant_lbl"),
                        FieldValue = () => approval!.request_applicant_object?.name,
                        ReadOnly = (form) => true,
                        LoadAction = (obj) =>
                        {
                            try
                            {
                                ((obj as FormCell.IView)!).Data = approval!.request_applicant_object.name;
                            }
                            catch { }
                        },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }

                return _reqApplicant;
            }
        }

        private FormCell? _reqUserEnteredBy;

        public FormCell ReqUserEnteredBy
        {
            get
            {
                if (_reqUserEnteredBy == null || ForceReload)
                {
                    // Same split as the applicant cell: FieldValue is null-safe, and LoadAction is
                    // guarded by an empty catch.
                    _reqUserEnteredBy = new FormCell(controller!)
                    {
                        key = "request_entered_by_object",
                        Enabled = () => approval!.assign_id == 1,
                        Required = false,
                        Title = Language.Translate("cdesk_userEnteredBy"),
                        FieldValue = () => approval!.request_entered_by_object?.name,
                        ReadOnly = (form) => true,
                        LoadAction = (obj) =>
                        {
                            try
                            {
                                ((obj as FormCell.IView)!).Data = approval!.request_entered_by_object.name;
                            }
                            catch { }
                        },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }

                return _reqUserEnteredBy;
            }
        }


        private FormCell.Section? _woHeader;
        public FormCell.Section WoHeader
        {
            get
            {
                if (_woHeader == null)
                {
                    // Built once with the translated work-order label; it heads the work-order
                    // cells enabled when assign_id is 3.
                    _woHeader = new FormCell.Section(2, true, Language.Translate("cdesk_work_order"))
                    {
                        View = new CellHeader(controller!, layout)
                    };
                }
                return _woHeader;
            }
        }

        private FormCell? _woTitle;

        public FormCell WoTitle
        {
            get
            {
                if (_woTitle == null || ForceReload)
                {
                    // Shows approval.Header, just like the request title. The two cells differ
                    // only by which assign_id value enables them.
                    _woTitle = new FormCell(controller!)
                    {
                        key = "work_order_name",
                        Enabled = () => approval!.assign_id == 3,
                        Required = false,
                        Title = Language.Translate("cdesk_work_order"),
                        FieldValue = () => approval!.Header,
                        ReadOnly = (form) => true,
                        LoadAction = (obj) =>
                        {
                            ((obj as FormCell.IView)!).Data = approval!.Header;

                        },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }

                return _woTitle;
            }
        }

        private FormCell? _woReqTitle;

        public FormCell WoReqTitle
        {
            get
            {
                if (_woReqTitle == null || ForceReload)
                {
                    // Listed before WoTitle in InitViews. It copies work_order_request_title into
                    // both FieldValue and the view.
                    _woReqTitle = new FormCell(controller!)
                    {
                        key = "work_order_request_title",
                        Enabled = () => approval!.assign_id == 3,
                        Required = false,
                        Title = Language.Translate("cdesk_tasks_assign_r"),
                        FieldValue = () => approval!.work_order_request_title,
                        ReadOnly = (form) => true,
                        LoadAction = (obj) =>
                        {
                            ((obj as FormCell.IView)!).Data = approval!.work_order_request_title;

                        },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }

                return _woReqTitle;
            }
        }

        private FormCell? _woDescription;

        public FormCell WoDescription
        {
            get
            {
                if (_woDescription == null || ForceReload)
                {
                    // Uses an HtmlField view, matching the request description.
                    _woDescription = new FormCell(controller!)
                    {
                        key = "work_order_description",
                        Enabled = () => approval!.assign_id == 3,
                        Required = false,
                        Title = Language.Translate("task_text_lbl"),
                        ReadOnly = (form) => true,
                        FieldValue = () => true,
                        LoadAction = (obj) =>
                        {
                            ((obj as FormCell.IView)!).Data = approval!.work_order_description;
                        },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.v2.Views.FormField.HtmlField()
                    };
                }

                return _woDescription;
            }
        }

        private FormCell? _woApplicant;

        public FormCell WoApplicant
        {
            get
            {
                if (_woApplicant == null || ForceReload)
                {
                    // Unlike the request applicant, this cell sets no ReadOnly predicate, and its
                    // FieldValue is a constant empty string. Its LoadAction still ignores a
                    // failure when reading the object's name.
                    _woApplicant = new FormCell(controller!)
                    {
                        key = "work_order_applicant_object",
                        Enabled = () => approval!.assign_id == 3,
                        Required = false,
                        Title = Language.Translate("req_advanced_data_applicant_lbl"),
                        FieldValue = () => "",
                        LoadAction = (obj) =>
                        {
                            try
                            {
                                ((obj as FormCell.IView)!).Data = approval!.work_order_applicant_object.name;
                            }
                            catch { }
                        },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }

                return _woApplicant;
            }
        }


        private FormCell? _woUserEnteredBy;

        public FormCell WoUserEnteredBy
        {
            get
            {
                if (_woUserEnteredBy == null || ForceReload)
                {
                    // Built the same way as WoApplicant, but for work_order_entered_by_object: no
                    // ReadOnly predicate, an empty FieldValue and a guarded load.
                    _woUserEnteredBy = new FormCell(controller!)
                    {
                        key = "work_order_entered_by_object",
                        Enabled = () => approval!.assign_id == 3,
                        Required = false,
                        Title = Language.Translate("cdesk_userEnteredBy"),
                        FieldValue = () => "",
                        LoadAction = (obj) =>
                        {
                            try
                            {
                                ((obj as FormCell.IView)!).Data = approval!.work_order_entered_by_object.name;
                            }
                            catch { }
                        },
                        SaveAction = (obj) => { },
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                }

                return _woUserEnteredBy;
            }
        }

    }
}
