/*
 * Builds the edit form for a UsedMaterialDocument shown in a detail panel. Each cell property
 * creates its FormCell on first read and caches it, and builds a new one whenever ForceReload is
 * set. LoadAction copies the document's value into the cell's view, and SaveAction writes the
 * edited value back, in most cells only when it changed. InitViews puts the cells into one section
 * under TitleHeader. The document is never stored here: every lambda reads it through doc, so the
 * cells always act on whatever object the panel currently holds.
 */
using Eto.Forms;
using ValroRo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{
    public class UsedMaterialDocumentManager : ObjectBaseManager
    {
        private RenlaVio.UsedMaterialDocumentDetailPanel controller;
        private StackLayout layout;

        /// <summary>
        /// Cast on every read; if the panel's Object is not a UsedMaterialDocument, this throws
        /// InvalidCastException.
        /// </summary>
        private UsedMaterialDocument doc
        {
            get
            {
                return (UsedMaterialDocument)controller.Object;
            }
        }

        /// <summary>
        /// Keeps its own typed references besides handing them to the base. The cells need the
        /// RenlaVio panel type for Object and fill, and every view is created with this layout.
        /// </summary>
        public UsedMaterialDocumentManager(RenlaVio.UsedMaterialDocumentDetailPanel controller, StackLayout layout) : base(controller, layout)
        {
            this.controller = controller;
            this.layout = layout;
        }

        /// <summary>
        /// Exposes the current document as the list item; assignments are ignored.
        /// </summary>
        public override IListItem RefItem { get => doc; protected set { } }

        /// <summary>
        /// Replaces any earlier Cells dictionary. The order Title, Customer, Date, Currency,
        /// Contract, Fill, Items, SaveClose is the sequence the cells are listed in.
        /// </summary>
        public override void InitViews()
        {
            Cells = new Dictionary<FormCell.Section, List<FormCell>>();
            Cells.Add(TitleHeader, new List<FormCell> { Title, Customer, Date, Currency, Contract, Fill, Items, SaveClose });
        }

        protected override void InitDataSets() { }

        private FormCell _title;
        /// <summary>
        /// Free-text title bound to doc_title, which also appears in the document's list label.
        /// </summary>
        public FormCell Title
        {
            get
            {
                if (_title == null || ForceReload)
                {
                    _title = new FormCell(controller)
                    {
                        Enabled = () => { return true; },
                        Required = true,
                        Title = Language.Translate("cdkes_default_title"),
                        FieldValue = () => { return doc.doc_title; },
                        LoadAction = (obj) =>
                        {
                            var cell = (obj as FormCell.IView);
                            cell.Data = doc.doc_title;
                        },
                        SaveAction = (obj) =>
                        {
                            doc.doc_title = (string)obj;
                        },
                        View = new RenlaVio.CellTitle(controller, layout)
                    };
                }

                return _title;
            }
        }

        private FormCell _date;
        /// <summary>
        /// Issue date bound to issued_at. The SaveAction casts the view value to DateTime, so the
        /// view must return one.
        /// </summary>
        public FormCell Date
        {
            get
            {
                if (_date == null || ForceReload)
                {
                    _date = new FormCell(controller)
                    {
                        Enabled = () => { return true; },
                        Required = true,
                        Title = Language.Translate("cdesk_matdoc_issue_date"),
                        FieldValue = () => { return doc.issued_at; },
                        LoadAction = (obj) =>
                        {
                            var cell = (obj as FormCell.IView);
                            cell.Data = doc.issued_at;
                        },
                        SaveAction = (obj) =>
                        {
                            // A changed date also sets fiscal_year to its year, which feeds
                            // DocCode. Saving the same date leaves fiscal_year untouched.
                            if (doc.issued_at != (DateTime)obj)
                            {
                                doc.issued_at = (DateTime)obj;
                                doc.fiscal_year = doc.issued_at.Year;
                            }
                        },
                        View = new RenlaVio.CellDateTime(controller, layout, true)
                    };
                }

                return _date;
            }
        }

        private FormCell _currency;
        /// <summary>
        /// Currency picker bound to enum_currency_id.
        /// </summary>
        public FormCell Currency
        {
            get
            {
                if (_currency == null || ForceReload)
                {
                    _currency = new FormCell(controller)
                    {
                        Enabled = () => { return true; },
                        Required = true,
                        DoNotFormatTitlle = true,
                        Title = Language.Translate("cdesk_currency"),
                        FieldValue = () => { return doc.enum_currency_id; },
                        ReadOnly = (form) => { return false; },
                        LoadAction = (obj) =>
                        {
                            var cell = (obj as FormCell.IView);
                            // Options are rebuilt on every load from the configured currency enum,
                            // as InovaObject pairs of id and name.
                            cell.DataSet = PrilatixApp.Config.Enums.currency.Select(arg => new InovaObject { id = arg.id, value = arg.name }).ToList();
                            cell.Data = doc.enum_currency_id;
                        },
                        SaveAction = (obj) =>
                        {
                            if (doc.enum_currency_id != (int)obj)
                            {
                                doc.enum_currency_id = (int)obj;
                            }
                        },
                        View = new RenlaVio.CellToken(controller, layout, false)
                    };
                }

                return _currency;
            }
        }

        private FormCell _customer;
        /// <summary>
        /// Company picker whose chosen id is stored in company_id.
        /// </summary>
        public FormCell Customer
        {
            get
            {
                if (_customer == null || ForceReload)
                {
                    _customer = new FormCell(controller)
                    {
                        Enabled = () => { return true; },
                        Required = true,
                        Title = Language.Translate("customer"),
                        FieldValue = () => { return false; },
                        ReadOnly = (form) => { return true; },
                        LoadAction = (obj) =>
                        {
                            var cell = obj as FormCell.IView;
                            // The five strings describe a Company lookup: the table, the selected
                            // columns (id and name as value), filter text limited to status 'A', a
                            // search filter matching the typed text at #searchfor# against alias,
                            // customer and name_nd with LIKE, and ordering by name.
                            cell.DataSet = new string[]
                            {   "Company",
                                "id, name as value",
                                "status='A' and id",
                                "status='A' AND (Company.alias LIKE '%#searchfor#%' OR Company.customer LIKE '%#searchfor#%' OR Company.name_nd LIKE '%#searchfor#%')",
                                "ORDER BY name ASC"
                            };
                            cell.Data = doc.company_id;
                        },
                        SaveAction = (obj) =>
                        {
                            if (doc.company_id != (int)obj)
                            {
                                doc.company_id = (int)obj;
                            }
                        },
                        View = new RenlaVio.CellQueryToken(controller, layout, false)
                        {
                            ColumnsConfig = CompanyColumns.Columns,
                            CellStyle = RenlaVio.CellStyle.Columns
                        }
                    };
                }

                return _customer;
            }
        }

        private FormCell _contract;
        /// <summary>
        /// Enabled only once the document is no longer New. The lookup labels each Contract row as
        /// rc_num, a colon and rc_title, joined with SQLite's || operator, and the chosen id goes
        /// to cd_real_contract_id.
        /// </summary>
        public FormCell Contract
        {
            get
            {
                if (_contract == null || ForceReload)
                {
                    _contract = new FormCell(controller)
                    {
                        Enabled = () => { return doc.mobile_sync != Enums.ObjectStatus.New; },
                        Required = false,
                        Title = Language.Translate("cdesk_case_lbl"),
                        FieldValue = () => { return false; },
                        ReadOnly = (form) => { return true; },
                        LoadAction = (obj) =>
                        {
                            var cell = obj as FormCell.IView;
                            cell.DataSet = new string[]
                            {   "Contract",
                                "id, rc_num || ': ' || rc_title as value",
                                "id",
                                "rc_title",
                                "ORDER BY rc_title ASC"
                            };
                            cell.Data = doc.cd_real_contract_id;
                        },
                        SaveAction = (obj) =>
                        {
                            if (doc.cd_real_contract_id != (int)obj)
                            {
                                doc.cd_real_contract_id = (int)obj;
                            }
                        },
                        View = new RenlaVio.CellQueryToken(controller, layout, false)
                    };
                }

                return _contract;
            }
        }

        private FormCell _fill;
        /// <summary>
        /// Enabled only for documents that are not New, and read-only while fill_id is non-zero, so
        /// an assigned fill cannot be swapped through this cell; UsedMaterialDocument.UnassignFill
        /// is what resets it to 0.
        /// </summary>
        public FormCell Fill
        {
            get
            {
                if (_fill == null || ForceReload)
                {
                    _fill = new FormCell(controller)
                    {
                        Enabled = () => { return doc.mobile_sync != Enums.ObjectStatus.New; },
                        Required = true,
                        Title = Language.Translate("req_fulfillments_Fullfilment_lbl"),
                        FieldValue = () => { return false; },
                        ReadOnly = (form) => { return doc.fill_id != 0; },
                        LoadAction = (obj) =>
                        {
                            var cell = obj as FormCell.IView;
                            // The lookup table is the runtime type name of controller.fill, or
                            // Fill when the panel has none, so the same cell can list rows from
                            // different fill types.
                            cell.DataSet = new string[]
                            {   controller.fill == null ? "Fill" : controller.fill.GetType().Name,
                                "id, num || ': ' || description as value",
                                "id",
                                "description",
                                "ORDER BY description ASC"
                            };
                            cell.Data = doc.fill_id;
                        },
                        SaveAction = (obj) =>
                        {
                            if (doc.fill_id != (int)obj)
                            {
                                doc.fill_id = (int)obj;
                            }
                        },
                        View = new RenlaVio.CellQueryToken(controller, layout, false)
                    };
                }

                return _fill;
            }
        }

        private FormCell _items;
        /// <summary>
        /// Disabled cell with empty load and save actions; it only places a CompanyTags view in the
        /// form and never changes the document.
        /// </summary>
        public FormCell Items
        {
            get
            {
                if (_items == null || ForceReload)
                {
                    _items = new FormCell(controller)
                    {
                        Enabled = () => { return false; },
                        Required = false,
                        Title = Language.Translate("cdesk_issue_card_items_btn"),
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

                return _items;
            }
        }

        private FormCell _saveClose;
        /// <summary>
        /// Like Items, it is disabled and leaves the document unchanged; unlike the other cells, it
        /// also supplies CheckRequiredField, which always returns true.
        /// </summary>
        public FormCell SaveClose
        {
            get
            {
                if (_saveClose == null || ForceReload)
                {
                    _saveClose = new FormCell(controller)
                    {
                        Enabled = () => { return false; },
                        Required = false,
                        DoNotFormatTitlle = true,
                        Title = Language.Translate("cdesk_save_close"),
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

                return _saveClose;
            }
        }
    }
}
