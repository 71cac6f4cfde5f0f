/*
 * Builds the advanced company form: cached cells for currency, accounting language, invoice terms,
 * the three identifier fields and the VAT choice, then separate delivery and billing address
 * sections. Every cell reads and writes through the company property, which gives the detail
 * panel's current object when a panel was supplied and the stored company otherwise. The select
 * cells copy the option lists filled by InitDataSets when their LoadAction runs, so those lists
 * must already be in place. InitViews groups the cells into three sections and may append custom
 * property cells; the two address check boxes refresh the form so the dependent fields re-evaluate
 * Enabled.
 */
using System.Collections.Generic;
using RenlaVio;
using RenlaVio.v2.Views.FormField;
using Eto.Forms;
using ValroRo;

namespace Prilatix
{
    public class CompanyAdvancedManager : ObjectBaseManager
    {
        /// <summary>
        /// Detail panel from the first constructor. It is null when the manager is built from a
        /// bare Company, and is then passed as null to every cell and header.
        /// </summary>
        private RenlaVio.CompanyDetailPanel controller;
        /// <summary>
        /// Layout from the first constructor, handed to the section header views. It is null in the
        /// Company-only constructor.
        /// </summary>
        private StackLayout layout;
        /// <summary>
        /// Company used only when no panel is present. It is also where the RefItem setter stores
        /// its value.
        /// </summary>
        private Company _company;
        /// <summary>
        /// Option lists assigned in InitDataSets and given to the select cells as their DataSet on
        /// load.
        /// </summary>
        private List<InovaObject> currencies;
        private List<InovaObject> langs;
        private List<InovaObject> invoiceMaturities;
        private List<InovaObject> taxableTransaction;
        /// <summary>
        /// Three-way VAT choice built in InitDataSets itself instead of coming from EnumManager.
        /// </summary>
        private List<InovaObject> forVats;
        private List<InovaObject> countries;
        /// <summary>
        /// Resolves the edited company on each access. Delegates created earlier therefore act on
        /// the panel's current object at the time they run.
        /// </summary>
        private Company company
        {
            get
            {
                // With a panel, its Object wins even if _company was set through RefItem.
                if (controller == null)
                {
                    // Stand-alone case: the company passed to the second constructor or set
                    // through RefItem.
                    return this._company;
                }
                else
                {
                    return controller.Object;
                }
            }
        }

        #region Properties
        /// <summary>
        /// The setter casts with as, so a value that is not a Company stores null. The getter still
        /// prefers the panel's object when there is one.
        /// </summary>
        public override IListItem RefItem
        {
            get { return company; }
            protected set { this._company = value as Company; }
        }
        #endregion

        #region ContructorsDestructors
        /// <summary>
        /// Panel-backed form: the edited object comes from controller.Object.
        /// </summary>
        public CompanyAdvancedManager(RenlaVio.CompanyDetailPanel controller, StackLayout layout) : base(controller, layout)
        {
            this.controller = controller;
            this.layout = layout;
        }
        /// <summary>
        /// Stand-alone form over one company with no panel. The base is built with its
        /// parameterless constructor.
        /// </summary>
        public CompanyAdvancedManager(Company _company) : base()
        {
            this._company = _company;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Fills the option lists used by the select cells. The currencies, langs and countries
        /// lists are string-keyed, since their cells set UseStringKey and their SaveActions cast to
        /// string. The invoiceMaturities, taxableTransaction and forVats lists are keyed by int, to
        /// match the (int) casts in their SaveActions.
        /// </summary>
        protected override void InitDataSets()
        {
            currencies = EnumManager.CompanyExtCurr;
            langs = EnumManager.AccountingLanguage;
            invoiceMaturities = EnumManager.BillingMaturity;
            taxableTransaction = EnumManager.BillingTaxable;
            // Stored ids: 2 means yes, 1 means no and 0 means not defined, so a company whose
            // forvat is 0 shows the not-defined entry. The entries appear in the order yes, no,
            // not defined.
            forVats = new List<InovaObject>() {
                new InovaObject() { id = 2, value = Language.Translate("yes") },
                new InovaObject() { id = 1, value = Language.Translate("no") },
                new InovaObject() { id = 0, value = Language.Translate("prilatix_not_defined") } };
            countries = EnumManager.Countries;
        }

        /// <summary>
        /// Replaces Cells entirely. The section keyed by TitleHeader holds eight cells, and the
        /// delivery and billing sections each hold a check box followed by five fields. Reading
        /// each property here creates its cell on first use, or again when ForceReload is set.
        /// </summary>
        public override void InitViews()
        {
            Cells = new Dictionary<FormCell.Section, List<FormCell>> { { TitleHeader, new List<FormCell> { Currency, AccountingLanguage, InvoiceMaturity, InvoiceTaxable, Ico, Dic, Icdph, Forvat } },
                { ShipAddressHeader, new List<FormCell> { ShipAddress, ShipName, ShipCity, ShipStreet, ShipPostalCode, ShipCountry } },
                { InvAddressHeader, new List<FormCell> { InvAddress, InvName, InvCity, InvStreet, InvPostalCode, InvCountry } } };

            // Custom property cells are added only when the user may read customer custom
            // properties. The cache is reset first so generation starts fresh, and the callback
            // refreshes the form after a custom value changes.
            if (Acl.Access(Acl.Modules.directory_customer_fields_customproperties, Acl.Action.Read, false))
            {
                CustomCells.ResetCache();
                // company.Properties is read here, so company must resolve to a non-null object by
                // the time InitViews runs.
                CustomCells.GenerateCustomerPropertyUI(Cells, company.Properties, () => RefreshContent());
            }

        }

        /// <summary>
        /// Inside a panel, the panel refreshes itself. Stand-alone, the base class does the
        /// refresh. The address check boxes reach this through UIThread.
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
        #endregion
        #region Implementation
        /// <summary>
        /// Cached cell that the getter rebuilds when it is null or when ForceReload is set. Every
        /// cell and header below follows the same pattern.
        /// </summary>
        private FormCell _currency;

        /// <summary>
        /// Currency select over currencies. UseStringKey makes the selected value a string, which
        /// SaveAction casts before storing it in company_ext_curr.
        /// </summary>
        public FormCell Currency
        {
            get
            {
                // ForceReload creates a new cell with new delegates and a new view even when one
                // is already cached.
                if (_currency == null || ForceReload)
                {
                    _currency = new FormCell(
                        controller)
                    {
                        key = "company_ext_curr",
                        Enabled = delegate () { return true; },
                        Required = false,
                        Title = Language.Translate("company_ext_curr"),
                        FieldValue = delegate () { return company.company_ext_curr; },
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).DataSet = currencies;
                            (obj as FormCell.IView).Data = company.company_ext_curr;
                        },
                        SaveAction = delegate (object obj) { company.company_ext_curr = (string)obj; },
                        View = new SelectField() { UseStringKey = true }
                    };
                }
                return _currency;
            }
        }

        private FormCell _accountingLanguage;

        /// <summary>
        /// Accounting language select backed by langs. It is string-keyed like Currency.
        /// </summary>
        public FormCell AccountingLanguage
        {
            get
            {
                if (_accountingLanguage == null || ForceReload)
                {
                    _accountingLanguage = new FormCell(
                        controller)
                    {
                        key = "accounting_language",
                        Enabled = delegate () { return true; },
                        Required = false,
                        Title = Language.Translate("accounting_language"),
                        FieldValue = delegate () { return company.accounting_language; },
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).DataSet = langs;
                            (obj as FormCell.IView).Data = company.accounting_language;
                        },
                        SaveAction = delegate (object obj) { company.accounting_language = (string)obj; },
                        View = new SelectField() { UseStringKey = true }
                    };
                }
                return _accountingLanguage;
            }
        }
        private FormCell _invoiceMaturity;

        /// <summary>
        /// Invoice maturity select without UseStringKey, so SaveAction casts the selected value to
        /// int.
        /// </summary>
        public FormCell InvoiceMaturity
        {
            get
            {
                if (_invoiceMaturity == null || ForceReload)
                {
                    _invoiceMaturity = new FormCell(
                        controller)
                    {
                        key = "invoice_maturity",
                        Enabled = delegate () { return true; },
                        Required = false,
                        Title = Language.Translate("invoice_maturity"),
                        FieldValue = delegate () { return company.invoice_maturity; },
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).DataSet = invoiceMaturities;
                            (obj as FormCell.IView).Data = company.invoice_maturity;
                        },
                        SaveAction = delegate (object obj) { company.invoice_maturity = (int)obj; },
                        View = new SelectField()
                    };
                }
                return _invoiceMaturity;
            }
        }

        private FormCell _invoiceTaxable;

        /// <summary>
        /// Taxable-transaction select backed by taxableTransaction. It is int-keyed like
        /// InvoiceMaturity.
        /// </summary>
        public FormCell InvoiceTaxable
        {
            get
            {
                if (_invoiceTaxable == null || ForceReload)
                {
                    _invoiceTaxable = new FormCell(
                        controller)
                    {
                        key = "invoice_taxable",
                        Enabled = delegate () { return true; },
                        Required = false,
                        Title = Language.Translate("invoice_taxable"),
                        FieldValue = delegate () { return company.invoice_taxable; },
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).DataSet = taxableTransaction;
                            (obj as FormCell.IView).Data = company.invoice_taxable;
                        },
                        SaveAction = delegate (object obj) { company.invoice_taxable = (int)obj; },
                        View = new SelectField()
                    };
                }
                return _invoiceTaxable;
            }
        }

        private FormCell _ico;

        /// <summary>
        /// ico entry limited to number input. Its required-field check also rejects duplicates.
        /// </summary>
        public FormCell Ico
        {
            get
            {
                if (_ico == null || ForceReload)
                {
                    _ico = new FormCell(
                         controller)
                    {
                        key = "ico",
                        Enabled = delegate () { return true; },
                        Required = false,
                        DoNotFormatTitlle = true,
                        Title = Language.Translate("ico"),
                        FieldValue = delegate () { return company.ico; },
                        CheckRequiredField = () =>
                        {
                            // An empty or null ico is never compared against the database and
                            // passes.
                            if (string.IsNullOrEmpty(company.ico))
                            {
                                return true;
                            }

                            // Looks for another company with the same ico in the same country. The
                            // id != condition leaves out the record being edited, so re-saving an
                            // unchanged company does not match itself. Example: editing id 5 with
                            // ico 123 and country SK fails if row 7 has ico 123 and country SK,
                            // but passes if row 7 has country CZ.
                            List<Company> items = PrilatixRepository.Query<Company>("SELECT * FROM COMPANY WHERE ico = ? AND country = ?  AND id != ? ", new object[] { company.ico, company.country, company.id });

                            // A null query result is treated the same as no match.
                            if (items != null && items.Count > 0)
                            {
                                // The alert is shown through UIThread, while false is returned
                                // straight away to reject the value.
                                UIThread(delegate ()
                                {
                                    ShowAlertMsg(Language.Translate("ico_duplicate"));
                                });
                                return false;
                            }
                            return true;
                        },
                        LoadAction = delegate (object obj) { (obj as FormCell.IView).Data = company.ico; },
                        SaveAction = delegate (object obj) { company.ico = (string)obj; },
                        View = new TextField() { Mode = RenlaVio.v2.Controls.TextBox.InputMode.Number }
                    };
                }
                return _ico;
            }
        }

        private FormCell _dic;

        /// <summary>
        /// dic entry with numeric input and no duplicate check.
        /// </summary>
        public FormCell Dic
        {
            get
            {
                if (_dic == null || ForceReload)
                {
                    _dic = new FormCell(
                          controller)
                    {
                        key = "dic",
                        Enabled = delegate () { return true; },
                        Required = false,
                        DoNotFormatTitlle = true,
                        Title = Language.Translate("dic"),
                        FieldValue = delegate () { return company.dic; },
                        LoadAction = delegate (object obj) { (obj as FormCell.IView).Data = company.dic; },
                        SaveAction = delegate (object obj) { company.dic = (string)obj; },
                        View = new TextField() { Mode = RenlaVio.v2.Controls.TextBox.InputMode.Number }
                    };
                }
                return _dic;
            }
        }

        private FormCell _icdph;

        /// <summary>
        /// icdph entry as plain text, so unlike ico and dic it is not limited to numeric input.
        /// </summary>
        public FormCell Icdph
        {
            get
            {
                if (_icdph == null || ForceReload)
                {
                    _icdph = new FormCell(
                          controller)
                    {
                        key = "icdph",
                        Enabled = delegate () { return true; },
                        Required = false,
                        DoNotFormatTitlle = true,
                        Title = Language.Translate("icdph"),
                        FieldValue = delegate () { return company.icdph; },
                        LoadAction = delegate (object obj) { (obj as FormCell.IView).Data = company.icdph; },
                        SaveAction = delegate (object obj) { company.icdph = (string)obj; },
                        View = new TextField()
                    };
                }
                return _icdph;
            }
        }

        private FormCell _forvat;

        /// <summary>
        /// VAT select over forVats. The saved int is 2, 1 or 0, as defined in InitDataSets.
        /// </summary>
        public FormCell Forvat
        {
            get
            {
                // Rebuilt on ForceReload like the other cells.
                if (_forvat == null || ForceReload)
                {
                    _forvat = new FormCell(
                        controller)
                    {
                        key = "forvat",
                        Enabled = delegate () { return true; },
                        Required = false,
                        Title = Language.Translate("forvat"),
                        FieldValue = delegate () { return company.forvat; },
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).Data = company.forvat;
                            (obj as FormCell.IView).DataSet = forVats;
                        },
                        SaveAction = delegate (object obj) { company.forvat = (int)obj; },
                        View = new SelectField()
                    };
                }
                return _forvat;
            }
        }

        private FormCell _shipAddress;

        /// <summary>
        /// Check box that turns the delivery address fields on and off. ShipName through
        /// ShipCountry read ship_address in their Enabled delegates.
        /// </summary>
        public FormCell ShipAddress
        {
            get
            {
                if (_shipAddress == null || ForceReload)
                {
                    _shipAddress = new FormCell(
                        controller)
                    {
                        key = "ship_address",
                        Enabled = delegate () { return true; },
                        Required = false,
                        Title = Language.Translate("ship_address"),
                        FieldValue = delegate () { return company.ship_address; },
                        LoadAction = delegate (object obj) { (obj as FormCell.IView).Data = company.ship_address; },
                        SaveAction = delegate (object obj)
                        {
                            // Only a real change is stored and triggers a refresh, so saving the
                            // same value again does not refresh the form.
                            if (company.ship_address != ((bool)obj))
                            {
                                company.ship_address = (bool)obj;
                                // The refresh lets the delivery fields re-evaluate Enabled after
                                // the flag changes.
                                UIThread(RefreshContent);
                            }
                        },
                        View = new CheckField()
                    };
                }
                return _shipAddress;
            }
        }

        private FormCell _invAddress;

        /// <summary>
        /// Billing counterpart of ShipAddress. It controls the Inv fields through inv_address.
        /// </summary>
        public FormCell InvAddress
        {
            get
            {
                if (_invAddress == null || ForceReload)
                {
                    _invAddress = new FormCell(
                        controller)
                    {
                        key = "inv_address",
                        Enabled = delegate () { return true; },
                        Required = false,
                        Title = Language.Translate("inv_address"),
                        FieldValue = delegate () { return company.inv_address; },
                        LoadAction = delegate (object obj) { (obj as FormCell.IView).Data = company.inv_address; },
                        SaveAction = delegate (object obj)
                        {
                            // Same change guard as ShipAddress: the form refreshes only when the
                            // flag actually changes.
                            if (company.inv_address != ((bool)obj))
                            {
                                company.inv_address = (bool)obj;
                                UIThread(RefreshContent);
                            }
                        },
                        View = new CheckField()
                    };
                }
                return _invAddress;
            }
        }

        #region Addresses
        private FormCell.Section _shipAddressHeader;
        /// <summary>
        /// Header of the delivery address section, rebuilt on ForceReload like the cells.
        /// </summary>
        public FormCell.Section ShipAddressHeader
        {
            get
            {
                if (_shipAddressHeader == null || ForceReload)
                {
                    // The header view receives the panel and layout, both of which are null in
                    // stand-alone mode.
                    _shipAddressHeader = new FormCell.Section(1, true, Language.Translate("prilatix_delivery_address")) { View = new CellHeader(controller, layout) };
                }
                return _shipAddressHeader;
            }
        }

        private FormCell _shipName;
        /// <summary>
        /// Delivery name, enabled only while ship_address is true and marked required. The street,
        /// city, postal code and country cells below follow the same rule.
        /// </summary>
        public FormCell ShipName
        {
            get
            {
                if (_shipName == null || ForceReload)
                {
                    _shipName = new FormCell(
                        controller)
                    {
                        key = "ship_name",
                        Enabled = delegate () { return company.ship_address; },
                        Required = true,
                        Title = Language.Translate("cdkes_default_title"),
                        FieldValue = delegate () { return company.ship_name; },
                        LoadAction = delegate (object obj) { (obj as FormCell.IView).Data = company.ship_name; },
                        SaveAction = delegate (object obj) { company.ship_name = (string)obj; },
                        View = new TextField()
                    };
                }
                return _shipName;
            }
        }

        private FormCell _shipStreet;
        public FormCell ShipStreet
        {
            get
            {
                if (_shipStreet == null || ForceReload)
                {
                    _shipStreet = new FormCell(
                        controller)
                    {
                        key = "ship_street",
                        Enabled = delegate () { return company.ship_address; },
                        Required = true,
                        Title = Language.Translate("customer_basic_street_lbl"),
                        FieldValue = delegate () { return company.ship_street; },
                        LoadAction = delegate (object obj) { (obj as FormCell.IView).Data = company.ship_street; },
                        SaveAction = delegate (object obj) { company.ship_street = (string)obj; },
                        View = new TextField()
                    };
                }
                return _shipStreet;
            }
        }

        private FormCell _shipCity;
        public FormCell ShipCity
        {
            get
            {
                if (_shipCity == null || ForceReload)
                {
                    _shipCity = new FormCell(
                         controller)
                    {
                        key = "ship_city",
                        Enabled = delegate () { return company.ship_address; },
                        Required = true,
                        Title = Language.Translate("customer_basic_city_lbl"),
                        FieldValue = delegate () { return company.ship_city; },
                        LoadAction = delegate (object obj) { (obj as FormCell.IView).Data = company.ship_city; },
                        SaveAction = delegate (object obj) { company.ship_city = (string)obj; },
                        View = new TextField()
                    };
                }
                return _shipCity;
            }
        }

        private FormCell _shipPostalCode;
        /// <summary>
        /// Uses the key ship_zip, the same company field that it reads and writes.
        /// </summary>
        public FormCell ShipPostalCode
        {
            get
            {
                if (_shipPostalCode == null || ForceReload)
                {
                    _shipPostalCode = new FormCell(
                         controller)
                    {
                        key = "ship_zip",
                        Enabled = delegate () { return company.ship_address; },
                        Required = true,
                        Title = Language.Translate("customer_basic_zip_lbl"),
                        FieldValue = delegate () { return company.ship_zip; },
                        LoadAction = delegate (object obj) { (obj as FormCell.IView).Data = company.ship_zip; },
                        SaveAction = delegate (object obj) { company.ship_zip = (string)obj; },
                        View = new TextField()
                    };
                }
                return _shipPostalCode;
            }
        }

        private FormCell _shipCountry;
        /// <summary>
        /// Country select over countries. It is string-keyed, so the stored ship_country is the
        /// chosen entry's string key.
        /// </summary>
        public FormCell ShipCountry
        {
            get
            {
                if (_shipCountry == null || ForceReload)
                {
                    _shipCountry = new FormCell(
                          controller)
                    {
                        key = "ship_country",
                        Enabled = delegate () { return company.ship_address; },
                        Required = true,
                        Title = Language.Translate("customer_basic_country_lbl"),
                        FieldValue = delegate () { return company.ship_country; },
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).DataSet = countries;
                            (obj as FormCell.IView).Data = company.ship_country;
                        },
                        SaveAction = delegate (object obj) { company.ship_country = (string)obj; },
                        View = new SelectField() { UseStringKey = true }
                    };
                }
                return _shipCountry;
            }
        }

        private FormCell.Section _invAddressHeader;
        /// <summary>
        /// Header of the billing address section, built the same way as the delivery header.
        /// </summary>
        public FormCell.Section InvAddressHeader
        {
            get
            {
                if (_invAddressHeader == null || ForceReload)
                {
                    _invAddressHeader = new FormCell.Section(1, true, Language.Translate("prilatix_billing_address")) { View = new CellHeader(controller, layout) };
                }
                return _invAddressHeader;
            }
        }

        private FormCell _invName;
        /// <summary>
        /// Billing name, enabled only while inv_address is true and marked required. The other Inv
        /// cells mirror this, and it shares its title with ShipName.
        /// </summary>
        public FormCell InvName
        {
            get
            {
                if (_invName == null || ForceReload)
                {
                    _invName = new FormCell(
                       controller)
                    {
                        key = "inv_name",
                        Enabled = delegate () { return company.inv_address; },
                        Required = true,
                        Title = Language.Translate("cdkes_default_title"),
                        FieldValue = delegate () { return company.inv_name; },
                        LoadAction = delegate (object obj) { (obj as FormCell.IView).Data = company.inv_name; },
                        SaveAction = delegate (object obj) { company.inv_name = (string)obj; },
                        View = new TextField()
                    };
                }
                return _invName;
            }
        }

        private FormCell _invStreet;
        public FormCell InvStreet
        {
            get
            {
                if (_invStreet == null || ForceReload)
                {
                    _invStreet = new FormCell(
                        controller)
                    {
                        key = "inv_street",
                        Enabled = delegate () { return company.inv_address; },
                        Required = true,
                        Title = Language.Translate("customer_basic_street_lbl"),
                        FieldValue = delegate () { return company.inv_street; },
                        LoadAction = delegate (object obj) { (obj as FormCell.IView).Data = company.inv_street; },
                        SaveAction = delegate (object obj) { company.inv_street = (string)obj; },
                        View = new TextField()
                    };
                }
                return _invStreet;
            }
        }

        private FormCell _invCity;
        public FormCell InvCity
        {
            get
            {
                if (_invCity == null || ForceReload)
                {
                    _invCity = new FormCell(
                        controller)
                    {
                        key = "inv_city",
                        Enabled = delegate () { return company.inv_address; },
                        Required = true,
                        Title = Language.Translate("customer_basic_city_lbl"),
                        FieldValue = delegate () { return company.inv_city; },
                        LoadAction = delegate (object obj) { (obj as FormCell.IView).Data = company.inv_city; },
                        SaveAction = delegate (object obj) { company.inv_city = (string)obj; },
                        View = new TextField()
                    };
                }
                return _invCity;
            }
        }

        private FormCell _invPostalCode;
        public FormCell InvPostalCode
        {
            get
            {
                if (_invPostalCode == null || ForceReload)
                {
                    _invPostalCode = new FormCell(
                        controller)
                    {
                        key = "inv_zip",
                        Enabled = delegate () { return company.inv_address; },
                        Required = true,
                        Title = Language.Translate("customer_basic_zip_lbl"),
                        FieldValue = delegate () { return company.inv_zip; },
                        LoadAction = delegate (object obj) { (obj as FormCell.IView).Data = company.inv_zip; },
                        SaveAction = delegate (object obj) { company.inv_zip = (string)obj; },
                        View = new TextField()
                    };
                }
                return _invPostalCode;
            }
        }

        private FormCell _invCountry;
        /// <summary>
        /// Billing country select, string-keyed over the same countries list as ShipCountry.
        /// </summary>
        public FormCell InvCountry
        {
            get
            {
                if (_invCountry == null || ForceReload)
                {
                    _invCountry = new FormCell(
                        controller)
                    {
                        key = "inv_country",
                        Enabled = delegate () { return company.inv_address; },
                        Required = true,
                        Title = Language.Translate("customer_basic_country_lbl"),
                        FieldValue = delegate () { return company.inv_country; },
                        LoadAction = delegate (object obj)
                        {
                            (obj as FormCell.IView).DataSet = countries;
                            (obj as FormCell.IView).Data = company.inv_country;
                        },
                        SaveAction = delegate (object obj) { company.inv_country = (string)obj; },
                        View = new SelectField() { UseStringKey = true }
                    };
                }
                return _invCountry;
            }
        }
        #endregion

        #endregion
    }
}
