/*
 * Builds and caches the form cells that edit a contact's address fields and e-mail notification
 * flags, grouped into two sections. Each cell is created lazily by its property getter and reused
 * until ForceReload is set. Its delegates read from and write back to whichever contact is current
 * at the time they run. InitViews gathers the cells into the Cells dictionary and may append
 * custom property cells when the ACL grants read access. InitDataSets loads the country list that
 * the country selector receives on load.
 */
#region

using System.Collections.Generic;
using System.Threading;
using RenlaVio;
using static RenlaVio.v2.Controls.TextBox;
using RenlaVio.v2.Views.FormField;
using Eto.Forms;
using ValroRo;

#endregion

namespace Prilatix
{
    public class ContactAdvancedManager : ObjectBaseManager
    {
        /// <summary>
        /// Detail panel this manager belongs to; it stays null when the contact-only constructor is
        /// used, which switches contact lookup and refresh to local fallbacks.
        /// </summary>
        private readonly ContactDetailPanel controller;
        private readonly StackLayout layout;

        /// <summary>
        /// Backing contact used only while controller is null; it is also the target of the RefItem
        /// setter.
        /// </summary>
        private Contact _contact;

        /// <summary>
        /// Filled by InitDataSets and handed to the country selector as its DataSet on every load,
        /// so it is still null if a load runs before InitDataSets.
        /// </summary>
        private List<InovaObject> countries;

        #region

        private FormCell.Section _address;
        private FormCell.Section _properties;
        private FormCell _street;

        /// <summary>
        /// Resolved on every read rather than stored, so all cell delegates act on the panel's
        /// current Object at call time, not on the contact present when the cell was built.
        /// </summary>
        private Contact contact => controller != null ? controller.Object : _contact;

        private FormCell _city;
        private FormCell _postalCode;
        private FormCell _country;
        private FormCell _emailReminder;
        private FormCell _emailReqCopy;
        private FormCell _emailInvoice;
        private FormCell _emailOffer;
        private FormCell _emailFill;
        private FormCell _emailChatCopy;
        private FormCell _emailServiceMaintenance;
        private FormCell _customerNotificationFormat;
        #endregion

        /// <summary>
        /// Exposes the current contact as the list item. The getter goes through contact, while the
        /// setter writes only _contact, so with a panel attached the getter keeps returning the
        /// panel's object whatever was set.
        /// </summary>
        public override IListItem RefItem
        {
            get
            {
                return contact;
            }
            protected set
            {
                _contact = value as Contact;
            }
        }

        /// <summary>
        /// Panel-backed form: both the base class and this class receive the panel and layout, and
        /// cells and section headers are later built against them.
        /// </summary>
        public ContactAdvancedManager(ContactDetailPanel controller, StackLayout layout) : base(controller, layout)
        {
            this.controller = controller;
            this.layout = layout;
        }

        /// <summary>
        /// Standalone form: no arguments reach a base constructor here, so controller and layout
        /// stay null and every cell and header is built with a null panel and layout.
        /// </summary>
        public ContactAdvancedManager(Contact _contact)
        {
            this._contact = _contact;
        }

        /// <summary>
        /// Passed as the refresh callback to custom property cells. With a panel, the refresh is
        /// handed to it and the early return keeps the base refresh from also running; without one,
        /// only the base refresh runs.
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

        protected override void InitDataSets()
        {
            InitCountries();
        }

        /// <summary>
        /// Takes the list from EnumManager.Countries by reference; nothing here copies it.
        /// </summary>
        private void InitCountries()
        {
            countries = EnumManager.Countries;
        }

        /// <summary>
        /// Reading each section and cell property below creates it on first use, or again when
        /// ForceReload is set, so calling this after a reload flag rebuilds every cell against the
        /// current contact.
        /// </summary>
        public override void InitViews()
        {
            // Blocks the calling thread for 100 ms before the cells are assembled.
            Thread.Sleep(100);
            //init CellView
            Cells = new Dictionary<FormCell.Section, List<FormCell>>
            {
                {Address, new List<FormCell> {Street, City, PostalCode, Country}},
                {
                    Properties,
                    new List<FormCell>
                    {
                        EmailReminder,
                        EmailReqCopy,
                        EmailInvoice,
                        EmailOffer,
                        EmailFill,
                        EmailChatCopy,
                        EmailServiceMaintenance,
                        CustomerNotificationFormat
                    }
                }
            };

            // Custom property cells are added only when the read check passes; they receive the
            // contact's Properties and RefreshContent, so changes they make can trigger this
            // manager's refresh path.
            if (Acl.Access(Acl.Modules.directory_contact_fields_customproperties, Acl.Action.Read, false))
                CustomCells.GenerateCustomerPropertyUI(Cells, contact.Properties, RefreshContent);
        }

        /// <summary>
        /// First section, numbered 1, with a header view tied to the same panel and layout; cached
        /// the same way as the cells, so ForceReload also replaces the header.
        /// </summary>
        public FormCell.Section Address => _address != null && !ForceReload
            ? _address
            : _address = new FormCell.Section(1, true, Language.Translate("company_address"))
            {
                View = new CellHeader(controller, layout)
            };

        /// <summary>
        /// Second section, numbered 2, holding the e-mail flags and notification format; same
        /// caching rule as Address.
        /// </summary>
        public FormCell.Section Properties => _properties != null && !ForceReload
            ? _properties
            : _properties = new FormCell.Section(2, true, Language.Translate("prilatix_contact_properties"))
            {
                View = new CellHeader(controller, layout)
            };

        #region

        /// <summary>
        /// Each cell property follows one pattern: return the cached cell unless it is missing or
        /// ForceReload is set, else build a new one and store it. LoadAction copies the contact
        /// value into the view, SaveAction writes the view value back, and FieldValue reads the raw
        /// value.
        /// </summary>
        public FormCell Street
        {
            get
            {
                return _street != null && !ForceReload
                    ? _street
                    : _street = new FormCell(controller)
                    {
                        key = "street",
                        Enabled = delegate
                    {
                        return true;
                    },
                        Required = false,
                        Title = Language.Translate("customer_basic_street_lbl"),
                        FieldValue = delegate
                    {
                        return contact.street;
                    },
                        LoadAction = delegate(object obj)
                    {
                        (obj as FormCell.IView).Data = contact.street;
                        // The field reference is safe here because the assignment has finished
                        // before any load runs. ViewEnabled depends on contact type, for example
                        // type "C" gives false and type "G" gives true, while Enabled stays true
                        // for every type.
                        _street.ViewEnabled = contact.type != "C";
                    },
                        SaveAction = delegate(object obj)
                    {
                        // The cast accepts null, but any non-string value throws
                        // InvalidCastException.
                        contact.street = (string) obj;
                    },
                        View = new TextField()
                    };
            }
        }

        public FormCell City
        {
            get
            {
                return _city != null && !ForceReload
                    ? _city
                    : _city = new FormCell(controller)
                    {
                        key = "city",
                        Enabled = delegate
                    {
                        return true;
                    },
                        Required = false,
                        Title = Language.Translate("customer_basic_city_lbl"),
                        FieldValue = delegate
                    {
                        return contact.city;
                    },
                        LoadAction = delegate(object obj)
                    {
                        (obj as FormCell.IView).Data = contact.city;
                        // Same type rule as Street: the city view is turned off only for type "C".
                        _city.ViewEnabled = contact.type != "C";
                    },
                        SaveAction = delegate(object obj)
                    {
                        contact.city = (string) obj;
                    },
                        View = new TextField()
                    };
            }
        }

        /// <summary>
        /// Stored under key "zip". Number input mode only shapes entry in the text field; the value
        /// is still saved as a string.
        /// </summary>
        public FormCell PostalCode
        {
            get
            {
                return _postalCode != null && !ForceReload
                    ? _postalCode
                    : _postalCode = new FormCell(controller)
                    {
                        key = "zip",
                        Enabled = delegate
                    {
                        return true;
                    },
                        Required = false,
                        Title = Language.Translate("customer_basic_zip_lbl"),
                        FieldValue = delegate
                    {
                        return contact.zip;
                    },
                        LoadAction = delegate(object obj)
                    {
                        (obj as FormCell.IView).Data = contact.zip;
                        // Same type rule as the other address cells, so all four address views
                        // switch together for a type "C" contact.
                        _postalCode.ViewEnabled = contact.type != "C";
                    },
                        SaveAction = delegate(object obj)
                    {
                        contact.zip = (string) obj;
                    },
                        View = new TextField {Mode = InputMode.Number}
                    };
            }
        }

        /// <summary>
        /// Uses a selector instead of a text field; its choices come from the countries list loaded
        /// in InitDataSets.
        /// </summary>
        public FormCell Country
        {
            get
            {
                return _country != null && !ForceReload
                    ? _country
                    : _country = new FormCell(controller)
                    {
                        key = "country",
                        Enabled = delegate
                    {
                        return true;
                    },
                        Required = false,
                        Title = Language.Translate("customer_basic_country_lbl"),
                        FieldValue = delegate
                    {
                        return contact.country;
                    },
                        LoadAction = delegate(object obj)
                    {
                        (obj as FormCell.IView).DataSet = countries;
                        (obj as FormCell.IView).Data = contact.country;
                        // DataSet is assigned before Data on every load, so the choices are in
                        // place before the contact's country is set as the value.
                        _country.ViewEnabled = contact.type != "C";
                    },
                        SaveAction = delegate(object obj)
                    {
                        // The saved value is cast to string, so the selector has to report a
                        // string for this cell.
                        contact.country = (string) obj;
                    },
                        View = new SelectField()
                    };
            }
        }

        /// <summary>
        /// Unlike the address cells, this checkbox sets no ViewEnabled on load; it relies on
        /// Enabled, which is true only for types "G" and "O", so a type "C" or "A" contact yields
        /// false.
        /// </summary>
        public FormCell EmailReminder
        {
            get
            {
                return _emailReminder != null && !ForceReload
                    ? _emailReminder
                    : _emailReminder = new FormCell(controller)
                    {
                        key = "email_reminder",
                        Enabled = delegate
                    {
                        return contact.type == "G" || contact.type == "O";
                    },
                        Required = false,
                        Title = Language.Translate("prilatix_contact_reminder"),
                        FieldValue = delegate
                    {
                        return contact.email_reminder;
                    },
                        LoadAction = delegate(object obj)
                    {
                        (obj as FormCell.IView).Data = contact.email_reminder;
                    },
                        SaveAction = delegate(object obj)
                    {
                        // A null or non-bool value throws on this cast; the same applies to every
                        // checkbox cell below.
                        contact.email_reminder = (bool) obj;
                    },
                        View = new CheckField()
                    };
            }
        }

        /// <summary>
        /// Same enablement rule as EmailReminder, types "G" and "O" only; it maps the contact's
        /// email_req_copy flag straight to the checkbox.
        /// </summary>
        public FormCell EmailReqCopy
        {
            get
            {
                return _emailReqCopy != null && !ForceReload
                    ? _emailReqCopy
                    : _emailReqCopy = new FormCell(controller)
                    {
                        key = "email_req_copy",
                        Enabled = delegate
                    {
                        return contact.type == "G" || contact.type == "O";
                    },
                        Required = false,

                        Title = Language.Translate("prilatix_contact_req_copies"),
                        FieldValue = delegate
                    {
                        return contact.email_req_copy;
                    },
                        LoadAction = delegate(object obj)
                    {
                        (obj as FormCell.IView).Data = contact.email_req_copy;
                    },
                        SaveAction = delegate(object obj)
                    {
                        contact.email_req_copy = (bool) obj;
                    },
                        View = new CheckField()
                    };
            }
        }

        /// <summary>
        /// Same "G"/"O" enablement as the other notification flags, bound to email_invoice.
        /// </summary>
        public FormCell EmailInvoice
        {
            get
            {
                return _emailInvoice != null && !ForceReload
                    ? _emailInvoice
                    : _emailInvoice = new FormCell(controller)
                    {
                        key = "email_invoice",
                        Enabled = delegate
                    {
                        return contact.type == "G" || contact.type == "O";
                    },
                        Required = false,

                        Title = Language.Translate("prilatix_contact_invoices"),
                        FieldValue = delegate
                    {
                        return contact.email_invoice;
                    },
                        LoadAction = delegate(object obj)
                    {
                        (obj as FormCell.IView).Data = contact.email_invoice;
                    },
                        SaveAction = delegate(object obj)
                    {
                        contact.email_invoice = (bool) obj;
                    },
                        View = new CheckField()
                    };
            }
        }

        /// <summary>
        /// Same "G"/"O" enablement, bound to email_offer.
        /// </summary>
        public FormCell EmailOffer
        {
            get
            {
                return _emailOffer != null && !ForceReload
                    ? _emailOffer
                    : _emailOffer = new FormCell(controller)
                    {
                        key = "email_offer",
                        Enabled = delegate
                    {
                        return contact.type == "G" || contact.type == "O";
                    },
                        Required = false,

                        Title = Language.Translate("prilatix_contact_offers"),
                        FieldValue = delegate
                    {
                        return contact.email_offer;
                    },
                        LoadAction = delegate(object obj)
                    {
                        (obj as FormCell.IView).Data = contact.email_offer;
                    },
                        SaveAction = delegate(object obj)
                    {
                        contact.email_offer = (bool) obj;
                    },
                        View = new CheckField()
                    };
            }
        }

        /// <summary>
        /// Only checkbox in this section that is also enabled for a third type.
        /// </summary>
        public FormCell EmailFill
        {
            get
            {
                return _emailFill != null && !ForceReload
                    ? _emailFill
                    : _emailFill = new FormCell(controller)
                    {
                        key = "email_fill",
                        Enabled = delegate
                    {
                        // Example: type "A" gives true here, but false in every other notification
                        // cell; type "C" gives false here too.
                        return contact.type == "G" || contact.type == "O" || contact.type == "A";
                    },

                        Required = false,

                        Title = Language.Translate("prilatix_contact_fill"),
                        FieldValue = delegate
                    {
                        return contact.email_fill;
                    },
                        LoadAction = delegate(object obj)
                    {
                        (obj as FormCell.IView).Data = contact.email_fill;
                    },
                        SaveAction = delegate(object obj)
                    {
                        contact.email_fill = (bool) obj;
                    },
                        View = new CheckField()
                    };
            }
        }

        /// <summary>
        /// Same "G"/"O" enablement, bound to email_chat_copy.
        /// </summary>
        public FormCell EmailChatCopy
        {
            get
            {
                return _emailChatCopy != null && !ForceReload
                    ? _emailChatCopy
                    : _emailChatCopy = new FormCell(controller)
                    {
                        key = "email_chat_copy",
                        Enabled = delegate
                    {
                        return contact.type == "G" || contact.type == "O";
                    },
                        Required = false,

                        Title = Language.Translate("prilatix_contact_discussion"),
                        FieldValue = delegate
                    {
                        return contact.email_chat_copy;
                    },
                        LoadAction = delegate(object obj)
                    {
                        (obj as FormCell.IView).Data = contact.email_chat_copy;
                    },
                        SaveAction = delegate(object obj)
                    {
                        contact.email_chat_copy = (bool) obj;
                    },
                        View = new CheckField()
                    };
            }
        }

        /// <summary>
        /// Same "G"/"O" enablement, bound to email_service_maintenance.
        /// </summary>
        public FormCell EmailServiceMaintenance
        {
            get
            {
                return _emailServiceMaintenance != null && !ForceReload
                    ? _emailServiceMaintenance
                    : _emailServiceMaintenance = new FormCell(controller)
                    {
                        key = "email_service_maintenance",
                        Enabled = delegate
                    {
                        return contact.type == "G" || contact.type == "O";
                    },
                        Required = false,

                        Title = Language.Translate("prilatix_email_service_maintenance"),
                        FieldValue = delegate
                    {
                        return contact.email_service_maintenance;
                    },
                        LoadAction = delegate(object obj)
                    {
                        (obj as FormCell.IView).Data = contact.email_service_maintenance;
                    },
                        SaveAction = delegate(object obj)
                    {
                        contact.email_service_maintenance = (bool) obj;
                    },
                        View = new CheckField()
                    };
            }
        }

        /// <summary>
        /// Shows an integer field as a checkbox. On load, only 1 checks the box and any other
        /// value, such as 0 or 2, leaves it clear. On save, checked writes 1 and clear writes 0, so
        /// a stored 2 that is saved becomes 0.
        /// </summary>
        public FormCell CustomerNotificationFormat
        {
            get
            {
                return _customerNotificationFormat != null && !ForceReload
                    ? _customerNotificationFormat
                    : _customerNotificationFormat = new FormCell(controller)
                    {
                        key = "customer_notification_format",
                        Enabled = delegate
                    {
                        return contact.type == "G" || contact.type == "O";
                    },
                        Required = false,

                        Title = Language.Translate("prilatix_customer_notification_format"),
                        FieldValue = delegate
                    {
                        // Unlike the view, which holds a bool, this returns the raw integer, so a
                        // stored 2 is reported as 2.
                        return contact.customer_notification_format;
                    },
                        LoadAction = delegate(object obj)
                    {
                        (obj as FormCell.IView).Data = contact.customer_notification_format == 1;
                    },
                        SaveAction = delegate(object obj)
                    {
                        // Only 0 or 1 are ever written back from this cell.
                        contact.customer_notification_format = (bool) obj ? 1 : 0;
                    },
                        View = new CheckField()
                    };
            }
        }

        #endregion
    }
}
