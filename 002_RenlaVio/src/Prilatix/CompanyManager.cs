/*
 * Builds the editable form for a Company record. It supplies option lists, groups lazily created
 * FormCell fields into titled sections, and maps each field's load and save to a property of the
 * company. InitDataSets must run before the cells load, because InitLegalForms reads company.legal
 * and the select cells read the option lists it fills. InitViews loads the three tag trees itself
 * and then builds the Cells dictionary. Each cell's LoadAction pushes a company value, plus an
 * option list or tag tree, into its view, and its SaveAction writes the edited value back. Several
 * cells enable themselves by record status and legal form, and every section and cell getter
 * rebuilds its object while ForceReload is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Newtonsoft.Json;

using ValroRo;

namespace Prilatix
{
    /// <summary>
    /// Works in one of two modes: tied to a CompanyDetailPanel and its layout, or holding a bare
    /// Company with no controller. The constructor used decides where the company property reads
    /// from and where RefreshContent is sent.
    /// </summary>
    public class CompanyManager : ObjectBaseManager
    {
        /// <summary>
        /// Stays null when the Company-only constructor is used. It is passed unchanged to every
        /// FormCell and to every CellHeader, and its null check drives both the company getter and
        /// RefreshContent.
        /// </summary>
        private RenlaVio.CompanyDetailPanel controller;
        /// <summary>
        /// Only used to build each section's CellHeader, together with controller.
        /// </summary>
        private StackLayout layout;

        /// <summary>
        /// With a controller, the panel's Object is the live record and _company is ignored.
        /// Without one, the record given to the constructor or stored through RefItem is returned.
        /// Every cell lambda reads this property at call time, so the lambdas follow the panel's
        /// current Object instead of a captured copy.
        /// </summary>
        public Company company
        {
            get
            {
                if (controller == null)
                {
                    return _company;
                }

                return controller.Object;
            }
        }

        /// <summary>
        /// Backing record for the controller-less mode. It is set by the second constructor and by
        /// the RefItem setter.
        /// </summary>
        private Company _company;

        #region Objects

        /// <summary>
        /// Option lists for the select cells, filled by InitDataSets. Each entry's id is the value
        /// stored on the company, and each value is a translated or looked-up label.
        /// </summary>
        List<InovaObject> statuses;
        List<InovaObject> legalForms;
        List<InovaObject> countries;
        List<InovaObject> langs;

        /// <summary>
        /// Tag trees for the Category, Type and Groups cells. They stay null until InitViews runs
        /// InitTags, which is why the tag cells' Enabled checks test for null before Count.
        /// </summary>
        List<Tag> categories;
        List<Tag> types;
        List<Tag> groups;
        /// <summary>
        /// Filled by InitGender from InitDataSets, not by InitTags, even though it sits beside the
        /// tag lists.
        /// </summary>
        List<InovaObject> genders;

        #endregion

        #region Sections

        /// <summary>
        /// Section objects are cached here after first use. Their getters replace them whenever
        /// ForceReload is true.
        /// </summary>
        private FormCell.Section _address;
        private FormCell.Section _solvetroSection;

        #region Tags

        /// <summary>
        /// Cached headers for the three tag sections, each holding a single TagsField cell.
        /// </summary>
        private FormCell.Section _tagType;
        private FormCell.Section _tagCategory;
        private FormCell.Section _tagGroup;
        #endregion

        #endregion

        #region Cells

        /// <summary>
        /// Cached cells, created on first access by the matching public properties and recreated
        /// while ForceReload is true.
        /// </summary>
        private FormCell _status;
        private FormCell _legal;
        private FormCell _languages;
        private FormCell _name;
        private FormCell _addressing;
        private FormCell _prefix;
        private FormCell _firstName;
        private FormCell _surname;
        private FormCell _shortName;
        private FormCell _alias;
        private FormCell _phone;
        private FormCell _email;
        private FormCell _street;
        private FormCell _city;
        private FormCell _postalCode;
        private FormCell _country;
        private FormCell _category;
        private FormCell _groups;
        private FormCell _type;
        private FormCell _solvetro;

        #endregion

        /// <summary>
        /// Reads go through company, so with a controller this returns the panel's Object rather
        /// than whatever the setter stored.
        /// </summary>
        public override IListItem RefItem
        {
            get
            {
                return company;
            }
            protected set
            {
                // The as cast leaves _company null when the value is not a Company, and that null
                // is what company returns in controller-less mode.
                this._company = value as Company;
            }
        }

        /// <summary>
        /// Controller-backed mode. The base class receives the same panel and layout, and company
        /// resolves through controller.Object from then on.
        /// </summary>
        public CompanyManager(RenlaVio.CompanyDetailPanel controller, StackLayout layout) : base(controller, layout)
        {
            this.controller = controller;
            this.layout = layout;
        }

        /// <summary>
        /// Standalone mode, without base arguments. Controller and layout stay null, so
        /// RefreshContent falls back to the base implementation, and cells and headers are built
        /// with a null controller.
        /// </summary>
        public CompanyManager(Company _company)
        {
            this._company = _company;
        }

        /// <summary>
        /// Called from the Legal cell's SaveAction so that fields whose Enabled depends on the
        /// legal form are evaluated again.
        /// </summary>
        public override void RefreshContent()
        {
            if(controller != null)
			{
                controller.RefreshContent();
            }
			else
			{
                base.RefreshContent();
            }

        }

        /// <summary>
        /// InitLegalForms reads company.legal, so company must already resolve to a record when
        /// this runs. InitTags is not part of this set; InitViews calls it.
        /// </summary>
        protected override void InitDataSets()
        {
            InitStatuses();
            InitLegalForms();
            InitCountries();
            InitLangs();
            InitGender();
        }

        /// <summary>
        /// The ids M and F are what the Addressing cell stores in company.person_gender. Only the
        /// labels are translated.
        /// </summary>
        private void InitGender()
        {
            this.genders = new List<InovaObject>
            {
                new InovaObject()
                {
                    id = "M",
                    value = Language.Translate("contact_gender_m")
                },
                new InovaObject()
                {
                    id = "F",
                    value = Language.Translate("contact_gender_f")
                }
            };
        }

        /// <summary>
        /// Each list comes from the first configured tag with the given slug and main_tag equal to
        /// 1, taking its nodes. The JSON serialize-then-deserialize round trip builds fresh Tag
        /// objects, so the selection flags set later by Tag.SetSelectedTags land on these copies
        /// rather than on PrilatixApp.Config.Tags. When no tag matches, indexing [0] on the empty
        /// list throws; the catch then leaves an empty list. Any other failure in the chain ends
        /// the same way.
        /// </summary>
        private void InitTags()
        {
            // With no configured tags, all three lists become empty rather than null. The tag
            // cells' Count checks then keep those cells disabled.
            if (PrilatixApp.Config.Tags != null && PrilatixApp.Config.Tags.Count > 0)
            {
                try
                {
                    this.categories = JsonConvert.DeserializeObject<List<Tag>>(JsonConvert.SerializeObject(PrilatixApp.Config.Tags.Where(arg => arg.slug == "customer-category" && arg.main_tag == 1).ToList()[0].nodes));
                }
                catch
                {
                    this.categories = new List<Tag>();
                }

                try
                {
                    this.types = JsonConvert.DeserializeObject<List<Tag>>(JsonConvert.SerializeObject(PrilatixApp.Config.Tags.Where(arg => arg.slug == "customer-type" && arg.main_tag == 1).ToList()[0].nodes));
                }
                catch
                {
                    this.types = new List<Tag>();
                }

                try
                {
                    this.groups = JsonConvert.DeserializeObject<List<Tag>>(JsonConvert.SerializeObject(PrilatixApp.Config.Tags.Where(arg => arg.slug == "customer-categorization" && arg.main_tag == 1).ToList()[0].nodes));
                }
                catch
                {
                    this.groups = new List<Tag>();
                }
            }
            else
            {
                this.categories = new List<Tag>();
                this.types = new List<Tag>();
                this.groups = new List<Tag>();
            }
        }

        /// <summary>
        /// The ids A and P are the codes the Status cell writes to company.status. Their labels are
        /// the translated active and inactive strings.
        /// </summary>
        private void InitStatuses()
        {
            this.statuses = new List<InovaObject>
            {
                new InovaObject()
                {
                    id = "A",
                    value = Language.Translate("company_state_active")
                },
                new InovaObject()
                {
                    id = "P",
                    value = Language.Translate("company_state_inactive")
                }
            };
        }

        /// <summary>
        /// Passes the company's current legal value and true to EnumManager.CompanyLegalForms. The
        /// resulting list feeds both the Legal select and the default that Legal chooses for new
        /// records.
        /// </summary>
        private void InitLegalForms()
        {
            this.legalForms = EnumManager.CompanyLegalForms(this.company.legal, true);
        }

        private void InitCountries()
        {
            // Shared country list used as the Country select's options.
            this.countries = EnumManager.Countries;
        }

        private void InitLangs()
        {
            // Enabled languages offered by the Languages select.
            this.langs = Language.GetEnabledLanguages;
        }

        /// <summary>
        /// Derives the default customer short code from the name. It removes spaces, strips
        /// diacritics through StringUtils, pads a two-character result with 01, cuts anything over
        /// 20 characters to its first 19, and uppercases the rest. Example: Blue Sky Trading
        /// Company Ltd becomes BlueSkyTradingCompanyLtd, which is 24 characters, so it is cut to
        /// BlueSkyTradingCompa and returned as BLUESKYTRADINGCOMPA. Ab becomes Ab01 and then AB01.
        /// </summary>
        private string ComputeShortName()
        {
            // A null name is replaced with an empty string on the company itself, not just
            // locally, and the method then returns an empty string.
            if (company.name == null)
            {
                company.name = "";
            }

            string str = company.name;
            str = str.Replace(" ", "");
            str = StringUtils.RemoveDiacritics(str);

            // Only a length of exactly two is padded. One- and three-character names pass through
            // unchanged.
            if (str.Length == 2)
                str += "01";

            // A result of exactly 20 characters is kept as is, while 21 or more is cut to 19.
            if (str.Length > 20)
                str = str.Substring(0, 19);

            // The invariant culture gives the same uppercase result whatever the user's locale is.
            str = str.ToUpperInvariant();

            return str;
        }

        /// <summary>
        /// InitTags must come first, because each tag cell's Title counts matches against its tag
        /// list when the cell is constructed inside this method. The Cells dictionary maps each
        /// section to its cells: the title header, the Solvetro section and the address section are
        /// set up in the initializer, and the three tag sections are added afterwards.
        /// </summary>
        public override void InitViews()
        {
            InitTags();
            // Reading each property here creates its section or cell if needed, so this is where
            // the FormCell objects come into existence.
            Cells = new Dictionary<FormCell.Section, List<FormCell>> {
                {
                    TitleHeader, new List<FormCell> {
                        Status, Legal, Languages, Name, Addressing, Prefix, FirstName, Surname, ShortName, Alias
                    }
                },
                {
                    SolvetroSection, new List<FormCell> {
                        Solvetro
                    }
                },
                {
                    Address, new List<FormCell> {
                        Phone, Email, Street, City, PostalCode, Country
                    }
                }
            };

            // Each tag section is given a single TagsField cell. Dictionary.Add throws if the same
            // section object is already a key.
            Cells.Add(TagType, new List<FormCell> {
                Type
            });
            Cells.Add(TagCategory, new List<FormCell> {
                Category
            });
            Cells.Add(TagGroup, new List<FormCell> {
                Groups
            });

            // Runs after every cell exists, so the Category and Type properties below return the
            // cells just registered.
            LoadTagCount();
        }

        #region Sections

        public FormCell.Section Address
        {
            get
            {
                // With ForceReload set, a new section and a new CellHeader are built on every
                // read, using the current controller and layout.
                if (_address == null || ForceReload)
                    _address = new FormCell.Section(1, true, Language.Translate("company_address")) { View = new RenlaVio.CellHeader(controller, layout) };
                return _address;
            }
        }

        public FormCell.Section SolvetroSection
        {
            get
            {
                // The section title is a fixed string, not a translation key, unlike the other
                // sections.
                if (_solvetroSection == null || ForceReload)
                    _solvetroSection = new FormCell.Section(2, true, "SOLVETRO") { View = new RenlaVio.CellHeader(controller, layout) };
                return _solvetroSection;
            }
        }

        #region Tags

        public FormCell.Section TagType
        {
            get
            {
                if (_tagType == null || ForceReload)
                {
                    // Tag sections pass false as the second constructor argument, whereas Address
                    // and SolvetroSection pass true.
                    bool isExpanded = false;
                    isExpanded = false;
                    _tagType = new FormCell.Section(2, isExpanded, Language.Translate("company_types")) { View = new RenlaVio.CellHeader(controller, layout) };
                }
                return _tagType;
            }
        }

        public FormCell.Section TagCategory
        {
            get
            {
                if (_tagCategory == null || ForceReload)
                {
                    bool isExpanded = false;
                    isExpanded = false;
                    _tagCategory = new FormCell.Section(3, isExpanded, Language.Translate("company_category")) { View = new RenlaVio.CellHeader(controller, layout) };
                }
                return _tagCategory;
            }
        }

        public FormCell.Section TagGroup
        {
            get
            {
                if (_tagGroup == null || ForceReload)
                {
                    bool isExpanded = false;
                    isExpanded = false;
                    _tagGroup = new FormCell.Section(3, isExpanded, Language.Translate("company_groups")) { View = new RenlaVio.CellHeader(controller, layout) };
                }
                return _tagGroup;
            }
        }
        #endregion

        #endregion

        #region Cells

        public FormCell Status
        {
            get
            {
                // Required, with no CheckRequiredField. The value shown and stored is the status
                // id from statuses, A or P.
                if (_status == null || ForceReload)
                    _status = new FormCell(controller)
                    {
                        key = "status",
                        Enabled = ( )=> { return true; },
                        Required = true,
                        Title = Language.Translate("company_state"),
                        FieldValue = ()=> { return company.status; },
                        LoadAction = new Action<object>((object obj) => {
                            (obj as FormCell.IView).DataSet = statuses;
                            (obj as FormCell.IView).Data = company.status;
                        }),
                        SaveAction = new Action<object>((object obj) =>
                        {
                            // A null from the view becomes null. A non-string value makes the
                            // (string) cast throw InvalidCastException.
                            company.status = (string)obj;
                        }),
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                        {
                            UseStringKey = true
                        }
                    };
                return _status;
            }
        }

        public FormCell Legal
        {
            get
            {
                if (_legal == null || ForceReload)
                    _legal = new FormCell(controller)
                    {
                        key = "legal",
                        Enabled = ( )=> { return true; },
                        Required = true,
                        CheckRequiredField = ( )=> { if(!string.IsNullOrEmpty(company.legal)) { return true; } else { return false; } },
                        Title = Language.Translate("customer_basic_legal_lbl"),
                        FieldValue = ()=> { return company.legal; },
                        LoadAction = new Action<object>((object obj) => {
                            // For a new record with no legal form yet, the first option's id
                            // becomes the default before the view is filled. If legalForms is
                            // empty, legal stays empty and CheckRequiredField reports the field as
                            // missing.
                            if (company.mobile_sync == Enums.ObjectStatus.New && string.IsNullOrEmpty(company.legal) && legalForms.Count > 0)
                            {
                                company.legal = legalForms[0].id as string;
                            }
                            (obj as FormCell.IView).DataSet = legalForms;
                            (obj as FormCell.IView).Data = company.legal;
                        }),
                        SaveAction = new Action<object>((object obj) =>
                        {
                            var val = obj as string;
                            // A null or unchanged selection does nothing. A real change updates
                            // legal and refreshes the panel, because Name, Addressing, Prefix,
                            // FirstName, Surname, Phone and Email all compute Enabled from whether
                            // legal equals person.
                            if (val != null && val != company.legal)
                            {
                                company.legal = val;
                                RefreshContent();
                            }
                        }),
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                        {
                            UseStringKey = true
                        }
                    };
                return _legal;
            }
        }

        public FormCell Languages
        {
            get
            {
                // The key matches the company property email_error_language, which this language
                // select reads and writes.
                if (_languages == null || ForceReload)
                    _languages = new FormCell(controller)
                    {
                        key = "email_error_language",
                        Enabled = ( )=> { return true; },
                        Required = true,
                        Title = Language.Translate("setting_lang_lbl"),
                        CheckRequiredField = ( )=> { if(!string.IsNullOrEmpty(company.email_error_language)) { return true; } else { return false; } },
                        FieldValue = ()=> { return company.email_error_language; },
                        LoadAction = new Action<object>((object obj) => {
                            // A new record with no language gets Language.GetServerDefaultLang
                            // before the view loads, so CheckRequiredField passes unless that
                            // default is empty.
                            if (company.mobile_sync == Enums.ObjectStatus.New && string.IsNullOrEmpty(company.email_error_language))
                            {
                                company.email_error_language = Language.GetServerDefaultLang;
                            }
                            (obj as FormCell.IView).DataSet = langs;
                            (obj as FormCell.IView).Data = company.email_error_language;
                        }),
                        SaveAction = new Action<object>((object obj) =>
                        {
                            company.email_error_language = (string)obj;
                        }),
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                        {
                            UseStringKey = true
                        }
                    };
                return _languages;
            }
        }

        public FormCell Name
        {
            get
            {
                // Disabled only for a new record whose legal form is person. Addressing, Prefix,
                // FirstName and Surname are enabled in exactly that case.
                if (_name == null || ForceReload)
                    _name = new FormCell(controller)
                    {
                        key = "name",
                        Enabled = ( )=> { return company.mobile_sync != Enums.ObjectStatus.New || company.legal != "person"; },
                        Required = true,
                        CheckRequiredField = ( )=> { if(!string.IsNullOrEmpty(company.name)) { return true; } else { return false; } },
                        Title = Language.Translate("customer_basic_name_lbl"),
                        FieldValue = ()=> { return company.name; },
                        LoadAction = new Action<object>((object obj) => {
                            (obj as FormCell.IView).Data = company.name;
                        }),
                        SaveAction = new Action<object>((object obj) =>
                        {
                            // Writes through NormalizedName, not name. ComputeShortName then reads
                            // company.name, so the short code follows whatever that setter leaves
                            // in name.
                            company.NormalizedName = (string)obj;
                            // Only new records regenerate the short code on every name edit.
                            // Existing records keep their stored customer value.
                            if (company.mobile_sync == Enums.ObjectStatus.New)
                            {
                                company.customer = ComputeShortName();
                                // Pushes the new code into the ShortName view on the UI thread.
                                // Reading ShortName here creates that cell if it does not exist
                                // yet.
                                UIThread(() => { ShortName.View.Data = company.customer; ShortName.View.LoadData(); });
                            }
                        }),
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                return _name;
            }
        }

        public FormCell Addressing
        {
            get
            {
                // Stores M or F from genders into person_gender. It is editable only for a new
                // person record.
                if (_addressing == null || ForceReload)
                    _addressing = new FormCell(controller)
                    {
                        key = "gender",
                        Enabled = ( )=> { return (company.mobile_sync == Enums.ObjectStatus.New && company.legal == "person"); },
                        Required = false,
                        Title = Language.Translate("contact_basic_prefix_lbl"),
                        FieldValue = ()=> { return company.person_gender; },
                        LoadAction = new Action<object>((object obj) => {
                            (obj as FormCell.IView).DataSet = genders;
                            (obj as FormCell.IView).Data = company.person_gender;
                        }),
                        SaveAction = new Action<object>((object obj) =>
                        {
                            company.person_gender = (string)obj;
                        }),
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                        {
                            UseStringKey = true
                        }
                    };
                return _addressing;
            }
        }

        public FormCell Prefix
        {
            get
            {
                // Free text for person_title_prefix, editable under the same new-person condition
                // as Addressing.
                if (_prefix == null || ForceReload)
                    _prefix = new FormCell(controller)
                    {
                        key = "title_prefix",
                        Enabled = ( )=> { return (company.mobile_sync == Enums.ObjectStatus.New && company.legal == "person"); },
                        Required = false,
                        Title = Language.Translate("contact_basic_title_lbl"),
                        FieldValue = ()=> { return company.person_title_prefix; },
                        LoadAction = new Action<object>((object obj) => {
                            (obj as FormCell.IView).Data = company.person_title_prefix;
                        }),
                        SaveAction = new Action<object>((object obj) =>
                        {
                            company.person_title_prefix = (string)obj;
                        }),
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                return _prefix;
            }
        }

        public FormCell FirstName
        {
            get
            {
                // Shares the new-person Enabled rule. It saves straight into person_first_name
                // without normalisation.
                if (_firstName == null || ForceReload)
                    _firstName = new FormCell(controller)
                    {
                        key = "first_name",
                        Enabled = ( )=> { return (company.mobile_sync == Enums.ObjectStatus.New && company.legal == "person"); },
                        Required = false,
                        Title = Language.Translate("contact_basic_name_lbl"),
                        FieldValue = ()=> { return company.person_first_name; },
                        LoadAction = new Action<object>((object obj) => {
                            (obj as FormCell.IView).Data = company.person_first_name;
                        }),
                        SaveAction = new Action<object>((object obj) =>
                        {
                            company.person_first_name = (string)obj;
                        }),
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                return _firstName;
            }
        }

        public FormCell Surname
        {
            get
            {
                // Marked Required, while it can only be edited for a new person record.
                if (_surname == null || ForceReload)
                    _surname = new FormCell(controller)
                    {
                        key = "last_name",
                        Enabled = ( )=> { return (company.mobile_sync == Enums.ObjectStatus.New && company.legal == "person"); },
                        Required = true,
                        Title = Language.Translate("contact_basic_surname_lbl"),
                        FieldValue = ()=> { return company.person_last_name; },
                        LoadAction = new Action<object>((object obj) => {
                            (obj as FormCell.IView).Data = company.person_last_name;
                        }),
                        SaveAction = new Action<object>((object obj) =>
                        {
                            company.person_last_name = (string)obj;
                        }),
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                return _surname;
            }
        }

        public FormCell ShortName
        {
            get
            {
                // Required is false, but CheckRequiredField still reports whether customer is
                // non-empty. Name's SaveAction fills this value for new records.
                if (_shortName == null || ForceReload)
                    _shortName = new FormCell(controller)
                    {
                        key = "customer",
                        Enabled = ( )=> { return true; },
                        Required = false,
                        CheckRequiredField = ( )=> { if(!string.IsNullOrEmpty(company.customer)) { return true; } else { return false; } },
                        Title = Language.Translate("customer_basic_customer_lbl"),
                        FieldValue = ()=> { return company.customer; },
                        LoadAction = new Action<object>((object obj) => {
                            (obj as FormCell.IView).Data = company.customer;
                        }),
                        SaveAction = new Action<object>((object obj) =>
                        {
                            company.customer = (string)obj;
                        }),
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                return _shortName;
            }
        }

        public FormCell Alias
        {
            get
            {
                // Always enabled and optional. It writes company.alias directly.
                if (_alias == null || ForceReload)
                    _alias = new FormCell(controller)
                    {
                        key = "alias",
                        Enabled = ( )=> { return true; },
                        Required = false,
                        Title = Language.Translate("company_alias"),
                        FieldValue = ()=> { return company.alias; },
                        LoadAction = new Action<object>((object obj) => {
                            (obj as FormCell.IView).Data = company.alias;
                        }),
                        SaveAction = new Action<object>((object obj) =>
                        {
                            company.alias = (string)obj;
                        }),
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                return _alias;
            }
        }

        public FormCell Phone
        {
            get
            {
                // Phone and Email are locked only for an existing person record. Every other
                // combination of status and legal form leaves them editable.
                if (_phone == null || ForceReload)
                    _phone = new FormCell(controller)
                    {
                        key = "phone_general",
                        Enabled = ( )=> { return (company.mobile_sync == Enums.ObjectStatus.New || company.legal != "person"); },
                        Required = false,
                        Title = Language.Translate("customer_basic_tel_lbl"),
                        FieldValue = ()=> { return company.phone_general; },
                        LoadAction = new Action<object>((object obj) => {
                            (obj as FormCell.IView).Data = company.phone_general;
                        }),
                        SaveAction = new Action<object>((object obj) =>
                        {
                            company.phone_general = (string)obj;
                        }),
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                return _phone;
            }
        }

        public FormCell Email
        {
            get
            {
                // RequiredFunc replaces a fixed Required flag. Email becomes mandatory exactly
                // when the record is new and its legal form is person.
                if (_email == null || ForceReload)
                    _email = new FormCell(controller)
                    {
                        key = "email_general",
                        Enabled = ( )=> { return (company.mobile_sync == Enums.ObjectStatus.New || company.legal != "person"); },
                        RequiredFunc = ( )=> { return (company.mobile_sync == Enums.ObjectStatus.New && company.legal == "person"); },
                        Title = Language.Translate("customer_basic_email_lbl"),
                        FieldValue = ()=> { return company.email_general; },
                        LoadAction = new Action<object>((object obj) => {
                            (obj as FormCell.IView).Data = company.email_general;
                        }),
                        SaveAction = new Action<object>((object obj) =>
                        {
                            company.email_general = (string)obj;
                        }),
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                return _email;
            }
        }

        public FormCell Street
        {
            get
            {
                // Plain text with no normalisation, unlike City.
                if (_street == null || ForceReload)
                    _street = new FormCell(controller)
                    {
                        key = "street",
                        Enabled = ( )=> { return true; },
                        Required = false,
                        Title = Language.Translate("customer_basic_street_lbl"),
                        FieldValue = ()=> { return company.street; },
                        LoadAction = new Action<object>((object obj) => {
                            (obj as FormCell.IView).Data = company.street;
                        }),
                        SaveAction = new Action<object>((object obj) =>
                        {
                            company.street = (string)obj;
                        }),
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                return _street;
            }
        }

        public FormCell City
        {
            get
            {
                // Saves through NormalizedCity, while the load and FieldValue read city, so the
                // shown value reflects what that setter stores.
                if (_city == null || ForceReload)
                    _city = new FormCell(controller)
                    {
                        key = "city",
                        Enabled = ( )=> { return true; },
                        Required = false,
                        Title = Language.Translate("customer_basic_city_lbl"),
                        FieldValue = ()=> { return company.city; },
                        LoadAction = new Action<object>((object obj) => {
                            (obj as FormCell.IView).Data = company.city;
                        }),
                        SaveAction = new Action<object>((object obj) =>
                        {
                            company.NormalizedCity = (string)obj;
                        }),
                        View = new RenlaVio.v2.Views.FormField.TextField()
                    };
                return _city;
            }
        }

        public FormCell PostalCode
        {
            get
            {
                // The view uses Number input mode, but the cast and the stored zip are still
                // strings.
                if (_postalCode == null || ForceReload)
                    _postalCode = new FormCell(controller)
                    {
                        key = "zip",
                        Enabled = ( )=> { return true; },
                        Required = false,
                        Title = Language.Translate("customer_basic_zip_lbl"),
                        FieldValue = ()=> { return company.zip; },
                        LoadAction = new Action<object>((object obj) => {
                            (obj as FormCell.IView).Data = company.zip;
                        }),
                        SaveAction = new Action<object>((object obj) =>
                        {
                            company.zip = (string)obj;
                        }),
                        View = new RenlaVio.v2.Views.FormField.TextField()
                        {
                            Mode = RenlaVio.v2.Controls.TextBox.InputMode.Number
                        }
                    };
                return _postalCode;
            }
        }

        public FormCell Country
        {
            get
            {
                // Select over the shared countries list. The chosen id is written to
                // company.country.
                if (_country == null || ForceReload)
                    _country = new FormCell(controller)
                    {
                        key = "country",
                        Enabled = ( )=> { return true; },
                        Required = false,
                        Title = Language.Translate("customer_basic_country_lbl"),
                        FieldValue = ()=> { return company.country; },
                        LoadAction = new Action<object>((object obj) => {
                            (obj as FormCell.IView).DataSet = countries;
                            (obj as FormCell.IView).Data = company.country;
                        }),
                        SaveAction = new Action<object>((object obj) =>
                        {
                            company.country = (string)obj;
                        }),
                        View = new RenlaVio.v2.Views.FormField.SelectField()
                        {
                            UseStringKey = true
                        }
                    };
                return _country;
            }
        }

        public FormCell Category
        {
            get
            {
                // The title count is computed once, when the cell is built: it is the number of
                // ids in company.tag_id that appear in Tag.GetAllNodes(categories). SaveAction and
                // LoadTagCount rewrite it later. Enabled needs ACL read access and a non-empty
                // categories list. Category and Type both store their selections in
                // company.tag_id.
                if (_category == null || ForceReload)
                    _category = new FormCell(controller)
                    {
                        key = "company_category",
                        Enabled = ( )=> { return Acl.Access(Acl.Modules.directory_customer_fields_category, Acl.Action.Read, false) && categories != null && categories.Count > 0; },
                        Required = false,
                        Title = Language.Translate("company_category") + " (" + Tag.GetAllNodes(categories).Where(arg => company.tag_id.Contains(arg)).ToList().Count.ToString() + ")",
                        FieldValue = ()=> { return company.tag_id; },
                        AclField = Acl.Modules.directory_customer_fields_category,
                        CheckRequiredField = ( )=> { return true; },
                        LoadAction = new Action<object>((object obj) => {
                            // Marks the nodes whose ids are in tag_id before handing the tree to
                            // the view. Edit access is checked separately and sets ViewEnabled, so
                            // read access alone shows the selection in a disabled view.
                            Tag.SetSelectedTags(categories, company.tag_id, true);
                            (obj as FormCell.IView).Data = categories;
                            _category.ViewEnabled = Acl.Access(Acl.Modules.directory_customer_fields_category, Acl.Action.Edit, false);
                        }),
                        SaveAction = new Action<object>((object obj) =>
                        {
                            List<Tag> items = (List<Tag>)obj;
                            // Keeps every id that is not a node of this tree, then appends the
                            // currently selected ones, so ids that belong to Type survive.
                            // Example: with tag_id [1,5,9], category nodes 1, 2 and 3, and 2 and 3
                            // selected, the result is [5,9,2,3] and the title count becomes 2.
                            var arrtmp = company.tag_id.Where(arg => !Tag.GetAllNodes(items).Contains(arg)).ToList();
                            arrtmp.AddRange(Tag.GetSelectedTags(items));
                            company.tag_id = arrtmp;
                            // Rebuilds the title from the merged list so the count matches the new
                            // selection.
                            Category.Title = Language.Translate("company_category") + " (" + Tag.GetAllNodes(categories).Where(arg => company.tag_id.Contains(arg)).ToList().Count.ToString() + ")";
                        }),
                        View = new RenlaVio.v2.Views.FormField.TagsField()
                    };
                return _category;
            }
        }

        public FormCell Groups
        {
            get
            {
                // Same pattern as Category, but over company.categorization_id, the groups tree
                // and the categorization ACL module.
                if (_groups == null || ForceReload)
                    _groups = new FormCell(controller)
                    {
                        key = "company_groups",
                        Enabled = ( )=> { return Acl.Access(Acl.Modules.directory_customer_fields_categorization, Acl.Action.Read, false) && groups != null && groups.Count > 0; },
                        Required = false,
                        Title = Language.Translate("company_groups") + " (" + Tag.GetAllNodes(groups).Where(arg => company.categorization_id.Contains(arg)).ToList().Count.ToString() + ")",
                        FieldValue = ()=> { return company.categorization_id; },
                        AclField = Acl.Modules.directory_customer_fields_categorization,
                        CheckRequiredField = ( )=> { return true; },
                        LoadAction = new Action<object>((object obj) => {
                            // Marks the groups nodes found in categorization_id. Edit access then
                            // decides ViewEnabled, as in Category.
                            Tag.SetSelectedTags(groups, company.categorization_id, true);
                            (obj as FormCell.IView).Data = groups;
                            _groups.ViewEnabled = Acl.Access(Acl.Modules.directory_customer_fields_categorization, Acl.Action.Edit, false);
                        }),
                        SaveAction = new Action<object>((object obj) =>
                        {
                            List<Tag> items = (List<Tag>)obj;
                            // Replaces only ids belonging to the groups tree and keeps any others
                            // in categorization_id. Example: [4,7] with group nodes 7 and 8, and 8
                            // selected, becomes [4,8].
                            var arrtmp = company.categorization_id.Where(arg => !Tag.GetAllNodes(items).Contains(arg)).ToList();
                            arrtmp.AddRange(Tag.GetSelectedTags(items));
                            company.categorization_id = arrtmp;
                            Groups.Title = Language.Translate("company_groups") + " (" + Tag.GetAllNodes(groups).Where(arg => company.categorization_id.Contains(arg)).ToList().Count.ToString() + ")";
                        }),
                        View = new RenlaVio.v2.Views.FormField.TagsField()
                    };
                return _groups;
            }
        }

        public FormCell Type
        {
            get
            {
                // Shares company.tag_id with Category under the type ACL module. It is Required,
                // while its CheckRequiredField returns true whatever the selection.
                if (_type == null || ForceReload)
                    _type = new FormCell(controller)
                    {
                        key = "company_types",
                        Enabled = ( )=> { return Acl.Access(Acl.Modules.directory_customer_fields_type, Acl.Action.Read, false) && types != null && types.Count > 0; },
                        Required = true,
                        Title = Language.Translate("company_types") + " (" + Tag.GetAllNodes(types).Where(arg => company.tag_id.Contains(arg)).ToList().Count.ToString() + ")",
                        FieldValue = ()=> { return company.tag_id; },
                        AclField = Acl.Modules.directory_customer_fields_type,
                        CheckRequiredField = ( )=> { return true; },
                        LoadAction = new Action<object>((object obj) => {
                            // Marks the types nodes present in tag_id and applies edit access to
                            // ViewEnabled.
                            Tag.SetSelectedTags(types, company.tag_id, true);
                            (obj as FormCell.IView).Data = types;
                            _type.ViewEnabled = Acl.Access(Acl.Modules.directory_customer_fields_type, Acl.Action.Edit, false);
                        }),
                        SaveAction = new Action<object>((object obj) =>
                        {
                            List<Tag> items = (List<Tag>)obj;
                            // Only ids from the types tree are replaced, so category ids held in
                            // the same tag_id are left intact.
                            var arrtmp = company.tag_id.Where(arg => !Tag.GetAllNodes(items).Contains(arg)).ToList();
                            arrtmp.AddRange(Tag.GetSelectedTags(items));
                            company.tag_id = arrtmp;
                            Type.Title = Language.Translate("company_types") + " (" + Tag.GetAllNodes(types).Where(arg => company.tag_id.Contains(arg)).ToList().Count.ToString() + ")";
                        }),
                        View = new RenlaVio.v2.Views.FormField.TagsField()
                    };
                return _type;
            }
        }

        public FormCell Solvetro
        {
            get
            {
                // Enabled only when the solvetro connector configuration exists and its enabled
                // flag is set. The null-conditional chain yields false if Config or any level
                // below it is null.
                if (_solvetro == null || ForceReload)
                    _solvetro = new FormCell(controller)
                    {
                        key = "solvetro_code",
                        Enabled = ( )=> { return (PrilatixApp.Config?.GlobalSettings?.extsys?.connectors?.solvetro != null && PrilatixApp.Config.GlobalSettings.extsys.connectors.solvetro.enabled); },
                        Required = false,
                        Title = Language.Translate("solvetro_code"),
                        FieldValue = ()=> { return company.solvetro_code; },
                        LoadAction = new Action<object>((object obj) => {
                            (obj as FormCell.IView).Data = company.solvetro_code;
                        }),
                        SaveAction = new Action<object>((object obj) =>
                        {
                            company.solvetro_code = (string)obj;
                        }),
                        View = new RenlaVio.v2.Views.FormField.SolvetroField()
                    };
                return _solvetro;
            }
        }

        #endregion

        /// <summary>
        /// Runs on the UI thread because it writes view titles. Only cells whose Inited is true get
        /// both the view's ViewTitle and the cell's Title updated, using the same tag_id match
        /// count as the cell titles.
        /// </summary>
        private void LoadTagCount()
        {
            UIThread(() =>
            {
                if (Category.Inited)
                {
                    string b = Language.Translate("company_category") + " (" + Tag.GetAllNodes(categories).Where(arg => company.tag_id.Contains(arg)).ToList().Count.ToString() + ")";
                    Category.View.ViewTitle = b;
                    Category.Title = b;
                }

                if (Type.Inited)
                {
                    string b = Language.Translate("company_types") + " (" + Tag.GetAllNodes(types).Where(arg => company.tag_id.Contains(arg)).ToList().Count.ToString() + ")";
                    Type.View.ViewTitle = b;
                    Type.Title = b;
                }
            });
        }

        /// <summary>
        /// Marks the nodes of items whose ids appear in company.tag_id, using the same call as the
        /// Category and Type loads.
        /// </summary>
        private void ShowCheckBoxTree(List<Tag> items, string title)
        {
            Tag.SetSelectedTags(items, company.tag_id, true);
        }
    }
}
