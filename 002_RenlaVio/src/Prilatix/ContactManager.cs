/*
 * Builds the form model for editing a Contact. It supplies option lists, groups field cells into
 * sections, and maps each cell to a contact property through load and save callbacks. The contact
 * being edited is resolved on every access: from the detail panel's current object when a panel
 * was given, otherwise from the instance passed to the constructor. Each cell and section is
 * created lazily on first read and rebuilt whenever ForceReload is set, so the lambdas always see
 * the contact that is current at call time. Contacts of type "C" lock most personal fields and
 * show a read-only computer field instead.
 */
using System;
using System.Collections.Generic;
using ValroRo;
using RenlaVio;
using System.Windows;
using Eto.Forms;
using Newtonsoft.Json;
using Eto.Drawing;
using RenlaVio.v2.Views.FormField;

namespace Prilatix
{
    public class ContactManager : ObjectBaseManager
    {
        /// <summary>
        /// Null when the manager is built from a bare Contact; every FormCell and CellHeader below
        /// is then constructed with a null controller, and the headers also get a null layout.
        /// </summary>
        private ContactDetailPanel controller;
        private StackLayout layout;
        private Contact _contact;

        /// <summary>
        /// Reads through to the panel's Object on each call, so a panel that swaps its object is
        /// followed without rebuilding any cell; if that object is not a Contact, the result is
        /// null.
        /// </summary>
        public Contact contact => controller == null ? _contact : controller.Object as Contact;
        /// <summary>
        /// The setter stores into _contact, but while a controller is present the getter ignores
        /// that field; a value that is not a Contact is stored as null.
        /// </summary>
        public override IListItem RefItem { get => contact; protected set => _contact = value as Contact; }


        /// <summary>
        /// Panel-hosted mode: the panel supplies the contact and handles refresh.
        /// </summary>
        public ContactManager(ContactDetailPanel controller, StackLayout layout) : base(controller, layout)
        {
            this.controller = controller;
            this.layout = layout;
        }

        /// <summary>
        /// Standalone mode with no panel or layout; RefreshContent falls back to the base
        /// implementation, and the Customer save looks up the company name itself.
        /// </summary>
        public ContactManager(Contact _contact) : base()
        {
            this._contact = _contact;
        }

        /// <summary>
        /// Fills genders and types; the Addressing and Type load actions hand these lists to their
        /// views, so both stay null until this runs.
        /// </summary>
        protected override void InitDataSets()
        {
            InitGender();
            InitTypes();
        }

        /// <summary>
        /// Routes refresh to the panel when one exists, otherwise to the base manager.
        /// </summary>
        public override void RefreshContent()
        {
            if (controller != null) controller.RefreshContent();
            else base.RefreshContent();
        }

        /// <summary>
        /// Ids are single-letter strings, matching the SelectField with UseStringKey whose
        /// selection is cast to string and saved straight into contact.gender.
        /// </summary>
        private void InitGender()
        {
            genders = new List<InovaObject>()
                {
                    new InovaObject() { id = "M", value = Language.Translate("contact_gender_m")},
                    new InovaObject() { id = "F", value = Language.Translate("contact_gender_f")},
                };
        }

        /// <summary>
        /// Only G and O are offered, which is also the set of types for which the Type cell is
        /// enabled, so a C contact is never switched through this list.
        /// </summary>
        private void InitTypes()
        {
            types = new List<InovaObject>()
                {
                    new InovaObject() { id = "G", value = Language.Translate("contact_main")},
                    new InovaObject() { id = "O", value = Language.Translate("contact_other")}
                };
        }

        /// <summary>
        /// Maps a type letter, the same letters set on the ContactValuesField views, to its header
        /// section; any other letter, including null, falls to the default and yields Email.
        /// </summary>
        private FormCell.Section GetContactValueSection(string type)
        {
            switch (type)
            {
                case "E": return Email;
                case "M": return Mobile;
                case "P": return Phone;
                default: return Email;
            }
        }

        /// <summary>
        /// Option lists for the select cells, built by InitDataSets.
        /// </summary>
        List<InovaObject> genders;
        List<InovaObject> types;

        /// <summary>
        /// Replaces Cells with a new dictionary on every call and pulls each cell through its
        /// property, so with ForceReload set every cell is recreated here.
        /// </summary>
        public override void InitViews()
        {
            Cells = new Dictionary<FormCell.Section, List<FormCell>>();

            // The title header section lists these ten cells in this order.
            Cells.Add(TitleHeader, new List<FormCell>()
            {
                Customer,
                Addressing,
                Prefix,
                Name,
                Surname,
                Suffix,
                Position,
                Type,
                Computer,
                Note,
            });

            // A second, untitled section is created anew on each call and holds the three contact
            // value editors.
            Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>()
            {
                EmailValues,
                MobileValues,
                PhoneValues,
            });
            
        }

        FormCell _customer;
        public FormCell Customer
        {
            get
            {
                // The DataSet entries name the Company table, the id and value columns, and the
                // sort clause; the third and fourth entries restrict rows to status 'A', and the
                // fourth matches the #searchfor# placeholder against alias, customer and name_nd.
                if (_customer == null || ForceReload)
                    _customer = new FormCell(controller)
                    {
                        key = "id_company",
                        Enabled = () => true,
                        Required = true,
                        Title = Language.Translate("company"),
                        FieldValue = () => contact.id_company,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = new string[] { "Company", "id, name as value", "status='A' and id", "status='A' AND (Company.alias LIKE '%#searchfor#%' OR Company.customer LIKE '%#searchfor#%' OR Company.name_nd LIKE '%#searchfor#%')", "ORDER BY name ASC"};
                            (obj as FormCell.IView).Data = contact.id_company;
                            // For C contacts the company picker view is disabled on each load,
                            // while the cell itself stays enabled and required.
                            _customer.ViewEnabled = contact.type != "C";
                        },
                        SaveAction = (obj) =>
                        {
                            // Expects the view to hand back a boxed int id.
                            contact.id_company = (int)obj;
                            // Without a panel, the display name is looked up here so that a
                            // standalone contact carries company_name; if the lookup returns null,
                            // company_name keeps its previous value.
                            if (controller == null)
                            {
                                var item = PrilatixRepository.GetItem<Company>(contact.id_company);
                                if (item != null) contact.company_name = item != null ? item.customer : "";
                            }
                        },
                        View = new DbSelectField(),
                    };
                return _customer;
            }
        }

        FormCell _addressing;
        public FormCell Addressing
        {
            get
            {
                // Edits gender through the M/F list; like the other personal fields, it is
                // disabled for C contacts.
                if (_addressing == null || ForceReload)
                    _addressing = new FormCell(controller)
                    {
                        key = "gender",
                        Enabled = () => contact.type != "C",
                        Required = false,
                        Title = Language.Translate("contact_basic_prefix_lbl"),
                        FieldValue = () => contact.gender,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = genders;
                            (obj as FormCell.IView).Data = contact.gender;
                        },
                        SaveAction = (obj) => contact.gender = (string)obj,
                        View = new SelectField() { UseStringKey = true },
                    };
                return _addressing;
            }
        }

        FormCell _prefix;
        public FormCell Prefix
        {
            get
            {
                if (_prefix == null || ForceReload)
                    _prefix = new FormCell(controller)
                    {
                        key = "title_prefix",
                        Enabled = () => contact.type != "C",
                        Required = false,
                        Title = Language.Translate("contact_basic_title_lbl"),
                        FieldValue = () => contact.title_prefix,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = contact.title_prefix;
                        },
                        SaveAction = (obj) => contact.title_prefix = (string)obj,
                        View = new TextField(),
                    };
                return _prefix;
            }
        }

        FormCell _suffix;
        public FormCell Suffix
        {
            get
            {
                if (_suffix == null || ForceReload)
                    _suffix = new FormCell(controller)
                    {
                        key = "title_suffix",
                        Enabled = () => contact.type != "C",
                        Required = false,
                        Title = Language.Translate("contact_basic_suffix_lbl"),
                        FieldValue = () => contact.title_suffix,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = contact.title_suffix;
                        },
                        SaveAction = (obj) => contact.title_suffix = (string)obj,
                        View = new TextField(),
                    };
                return _suffix;
            }
        }

        FormCell _name;
        public FormCell Name
        {
            get
            {
                if (_name == null || ForceReload)
                    _name = new FormCell(controller)
                    {
                        key = "first_name",
                        Enabled = () => contact.type != "C",
                        Required = false,
                        Title = Language.Translate("contact_basic_name_lbl"),
                        FieldValue = () => contact.first_name,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = contact.first_name;
                        },
                        SaveAction = (obj) => contact.first_name = (string)obj,
                        View = new TextField(),
                    };
                return _name;
            }
        }

        FormCell _surname;
        public FormCell Surname
        {
            get
            {
                // Surname is the only required name field; Name, Prefix and Suffix may be left
                // empty.
                if (_surname == null || ForceReload)
                    _surname = new FormCell(controller)
                    {
                        key = "last_name",
                        Enabled = () => contact.type != "C",
                        Required = true,
                        Title = Language.Translate("contact_basic_surname_lbl"),
                        FieldValue = () => contact.last_name,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = contact.last_name;
                        },
                        SaveAction = (obj) => contact.last_name = (string)obj,
                        View = new TextField(),
                    };
                return _surname;
            }
        }

        FormCell _position;
        public FormCell Position
        {
            get
            {
                if (_position == null || ForceReload)
                {
                    // doas is read once, when the cell is built, and captured by Enabled; any
                    // exception while reading the config counts as false, and a later config
                    // change takes effect only after the cell is rebuilt.
                    bool doas = false;
                    try { doas = PrilatixApp.Config.Connectors.doas; } catch { doas = false; }
                    _position = new FormCell(controller)
                    {
                        key = "position",
                        Enabled = () => contact.type != "C" && !doas,
                        Required = false,
                        Title = Language.Translate("contact_basic_position_lbl"),
                        FieldValue = () => contact.position,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = contact.position;
                        },
                        SaveAction = (obj) => contact.position = (string)obj,
                        View = new TextField(),
                    };
                }
                return _position;
            }
        }

        FormCell _type;
        public FormCell Type
        {
            get
            {
                // Type is editable only when mobile_sync is not New and the type is O or G; for
                // example, a synced G contact can switch to O, but a new contact or a C contact
                // cannot.
                if (_type == null || ForceReload)
                {
                    try { _ = PrilatixApp.Config.Connectors.doas; } catch { }
                    _type = new FormCell(controller)
                    {
                        key = "type",
                        Enabled = () => { return (contact.mobile_sync != Enums.ObjectStatus.New) && ((contact.type == "O") || (contact.type == "G")); },
                        Required = true,
                        Title = Language.Translate("contact_basic_type_lbl"),
                        FieldValue = () => contact.type,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).DataSet = types;
                            (obj as FormCell.IView).Data = contact.type;
                        },
                        SaveAction = (obj) => contact.type = (string)obj,
                        View = new SelectField() { UseStringKey = true }
                    };
                }
                return _type;
            }
        }

        FormCell _computer;
        public FormCell Computer
        {
            get
            {
                // Shows contact.note read-only and is enabled only for C contacts; its save does
                // nothing, so only the Note cell ever writes that field.
                if (_computer == null || ForceReload)
                    _computer = new FormCell(controller)
                    {
                        key = "computer",
                        ReadOnly = (b) => true,
                        Enabled = () => contact.type == "C",
                        Required = false,
                        Title = Language.Translate("contact_basic_computer_lbl"),
                        FieldValue = () => contact.note,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = contact.note;
                            // Disabling the view on each load keeps it non-editable even while the
                            // cell is enabled.
                            _computer.ViewEnabled = false;
                        },
                        SaveAction = (obj) => { },
                        View = new TextField(),
                    };
                return _computer;
            }
        }

        FormCell _note;
        public FormCell Note
        {
            get
            {
                // Always enabled, so among the title header cells this is the one text field a C
                // contact can still edit.
                if (_note == null || ForceReload)
                    _note = new FormCell(controller)
                    {
                        key = "note",
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("contact_basic_note_lbl"),
                        FieldValue = () => contact.note,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = contact.note;
                        },
                        SaveAction = (obj) => contact.note = (string)obj,
                        View = new TextField(),
                    };
                return _note;
            }
        }

        FormCell _emailValues;
        public FormCell EmailValues
        {
            get
            {
                // Each value cell loads the contact's whole ContactValues list, and its view is
                // configured by its Type letter; this one uses E.
                if (_emailValues == null || ForceReload)
                    _emailValues = new FormCell(controller)
                    {
                        key = "_emailValues",
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("contact_basic_email_lbl"),
                        FieldValue = () => 1,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = contact.ContactValues;
                        },
                        SaveAction = (obj) => 
                        {
                            // Only a List<ContactValue> replaces the list; any other result leaves
                            // it untouched. Because all three value cells assign the whole list,
                            // the one saved last decides the final ContactValues.
                            if (obj is List<ContactValue> values) contact.ContactValues = values;
                        },
                        View = new ContactValuesField() { Type = "E" }
                    };

                return _emailValues;
            }
        }

        FormCell _mobileValues;
        public FormCell MobileValues
        {
            get
            {
                // Same pattern as EmailValues, with its view configured for type M.
                if (_mobileValues == null || ForceReload)
                    _mobileValues = new FormCell(controller)
                    {
                        key = "_mobileValues",
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("contact_basic_mobile_lbl"),
                        FieldValue = () => 1,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = contact.ContactValues;
                        },
                        SaveAction = (obj) => 
                        {
                            // Assigns the whole list, so this save overwrites what the email or
                            // phone cell stored if it runs after them.
                            if (obj is List<ContactValue> values) contact.ContactValues = values;
                        },
                        View = new ContactValuesField() { Type = "M" }
                    };

                return _mobileValues;
            }
        }

        FormCell _phoneValues;
        public FormCell PhoneValues
        {
            get
            {
                // Same pattern as EmailValues, with its view configured for type P.
                if (_phoneValues == null || ForceReload)
                    _phoneValues = new FormCell(controller)
                    {
                        key = "_phoneValues",
                        Enabled = () => true,
                        Required = false,
                        Title = Language.Translate("contact_basic_tel_lbl"),
                        FieldValue = () => 1,
                        LoadAction = (obj) =>
                        {
                            (obj as FormCell.IView).Data = contact.ContactValues;
                        },
                        SaveAction = (obj) => 
                        {
                            if (obj is List<ContactValue> values) contact.ContactValues = values;
                        },
                        View = new ContactValuesField() { Type = "P" }
                    };

                return _phoneValues;
            }
        }

        FormCell.Section _email;
        public FormCell.Section Email
        {
            get
            {
                // The header sections share level 1 and the true flag and differ only by their
                // translated label; GetContactValueSection maps the E, M and P letters to these
                // three.
                if (_email == null || ForceReload)
                    _email = new FormCell.Section(1, true, Language.Translate("contact_basic_email_lbl"))
                    {
                        View = new RenlaVio.CellHeader(controller, layout)
                    };
                return _email;
            }
        }

        FormCell.Section _mobile;
        public FormCell.Section Mobile
        {
            get
            {
                if (_mobile == null || ForceReload)
                    _mobile = new FormCell.Section(1, true, Language.Translate("contact_basic_mobile_lbl"))
                    {
                        View = new RenlaVio.CellHeader(controller, layout)
                    };
                return _mobile;
            }
        }

        FormCell.Section _phone;
        public FormCell.Section Phone
        {
            get
            {
                // Built with the manager's controller and layout, both null in standalone mode.
                if (_phone == null || ForceReload)
                    _phone = new FormCell.Section(1, true, Language.Translate("contact_basic_tel_lbl"))
                    {
                        View = new RenlaVio.CellHeader(controller, layout)
                    };
                return _phone;
            }
        }

    }

}
