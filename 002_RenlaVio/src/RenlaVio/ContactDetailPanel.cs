/*
 * Shows and edits one contact in a detail panel with general and advanced cell tabs. The Object
 * getter loads a stored contact, or for a negative id builds a new one linked to the company id
 * given to the constructor, with a temporary local id and preset custom fields. Post stores the
 * contact locally and sends it to the contact API. PostSuccess adopts the server id and calls
 * SyncObject, which replaces the local object with the server copy. The toolbar also adds e-mail,
 * mobile or phone values to the contact, and the general tab shows them after a refresh.
 */
using Prilatix;
using Eto.Forms;
using Eto.Drawing;
using ValroRo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RenlaVio
{
    public class ContactDetailPanel : MainDetailPanel<Contact>
    {
        /// <summary>
        /// Advanced tab
        /// </summary>
        private CellSubLayout _advanced;
        private CellSubLayout _general;
        /// <summary>
        /// Set only by the two-argument constructor and used as id_company of a new contact.
        /// Without it the value stays 0, and ValidateBeforeSave's company check fails.
        /// </summary>
        private int company_id;
        /// <summary>
        /// Reply of the last Post, read by PostSuccess for the server id.
        /// </summary>
        private ApiPortal.ApiResponse<Contact> response;

        public override Acl.Modules AclModule => Acl.Modules.directory_contact_record;

        public override Contact Object
        {
            get
            {
                if (_object == null)
                {
                    // A negative id builds a new contact of type "G" with a local id above the
                    // highest stored one (a maximum of 40 gives 123496). Id_obj then follows that
                    // id.
                    if (Id_obj < 0)
                    {
                        _object = new Contact()
                        {
                            id = PrilatixRepository.MaxId<Contact>() + 123456,
                            mobile_sync = Enums.ObjectStatus.New,
                            id_company = company_id,
                            type = "G",
                            Properties = new List<CustomProperty>(PrilatixApp.Config.CustomFieldsCnt)
                        };
                        // The preset custom fields are copied once and the config slot cleared, so
                        // only this new contact receives them.
                        PrilatixApp.Config.CustomFieldsCnt = null;
                        Id_obj = _object.id;
                    }
                    else
                    {
                        _object = PrilatixRepository.GetItem<Contact>(Id_obj);
                    }
                }
                return _object;
            }
            set => _object = value;
        }


        /// <summary>
        /// Tab Definitions
        /// </summary>
        protected override List<DetailSubLayout> SubLayouts
        {
            get
            {
                if (_subLayouts == null)
                {
                    // Built once; a contact has only these two cell tabs and no list tabs.
                    _subLayouts = new List<DetailSubLayout> { General, Advanced };
                }
                return _subLayouts;
            }
        }

        /// <summary>
        /// Table id
        /// </summary>
        protected override int TableId => 57;

        /// <summary>
        /// Advanced tab
        /// </summary>
        private CellSubLayout Advanced
        {
            get
            {
                if (_advanced == null)
                {
                    _advanced = new CellSubLayout(Language.Translate("req_request_advanced"));
                    _advanced.CellManager = new ContactAdvancedManager(this, _advanced.Layout as StackLayout);
                }
                return _advanced;
            }
        }

        /// <summary>
        /// General tab
        /// </summary>
        private CellSubLayout General
        {
            get
            {
                if (_general == null)
                {
                    _general = new CellSubLayout(Language.Translate("req_request_general"));
                    _general.CellManager = new ContactManager(this, _general.Layout as StackLayout);
                }
                return _general;
            }
        }

        public ContactDetailPanel(int id)
        {
            Id_obj = id;
            InitView();
        }

        /// <summary>
        /// Used from the company panel so that a new contact starts linked to that company.
        /// </summary>
        public ContactDetailPanel(int id, int company_id)
        {
            Id_obj = id;
            this.company_id = company_id;
            InitView();
        }

        public ContactDetailPanel(SectionPanel<Contact> sectionPanel,int id ) : base(sectionPanel)
        {
            Id_obj = id;
            InitView();
        }

        public override bool CheckReadOnly()
        {
            return false;
        }

        public override void InitBottomBar()
        {
            base.InitBottomBar();
            DetailLayout.SupportsBottomToolbar = (true);
            DetailLayout.ToolbarBottom.Items.Add(new StackLayoutItem { Expand = true });
            DetailLayout.ToolbarBottom.Items.Add(EditInfo);
        }

        /// <summary>
        /// The title changes when it is created or changed
        /// </summary>
        /// <returns>Object name</returns>
        public override string InitTitle()
        {
            // Unlike the company panel, this does not check DetailLayout. A failing label update
            // is swallowed inside the UI-thread call, so the section page still gets the title.
            if (Object == null)
            {
                return "";
            }
            string title = "";
            if (Object.mobile_sync == Enums.ObjectStatus.New)
            {
                title = Language.Translate("contact_new");
            }
            else
            {
                title = Object.fullname;
            }

            Application.Instance.Invoke(new System.Action(() =>
            {
                try
                {
                    DetailLayout.DetailTitle.Text = title;
                }
                catch { }
                if (sectionPanel != null)
                {
                    sectionPanel.SetDesktopPageValues(title);
                }
            }));
            return title;
        }

        public override InovaMsg Post()
        {
            response = null;
            Object.Save();
            // The contact is saved locally first. A New contact goes to the collection endpoint
            // and an existing one to its own id path.
            if (Object.mobile_sync == Enums.ObjectStatus.New)
            {
                response = ApiPortal.PostObject("api/contact", Object);
            }
            else
            {
                response = ApiPortal.PostObject("api/contact/" + Object.id, Object);
            }
            return response.Msg;
        }

        public override void PostSuccess()
        {
            try
            {
                // Replaces the temporary local id with the server id and marks the contact
                // unmodified before syncing. Errors are logged instead of thrown.
                Id_obj = response.Data.id;
                Object.id = response.Data.id;
                Object.mobile_sync = Enums.ObjectStatus.Unmodified;

                SyncObject();
                InitTitle();
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, e);
            }
        }

        /// <summary>
        /// A contact panel has no list tabs, so there is nothing to reload.
        /// </summary>
        public override void RefreshLists()
        {
        }

        public override void SyncObject()
        {
            // Fetches the server copy; a null result ends the sync with nothing changed.
            Contact contact = PostManager.SyncObject(Object, "api/contact/mdevice/", "", () =>
            {
                RefreshContent();
            }, tokenSource);

            if(contact == null)
            {
                return;
            }
            var properties = ApiPortal.DBGetList<ContactValue>("api/contactvalue/" + Id_obj + "/", "", "fieldset=contact");

            //Save data from temporary vars
            DateTime lastUpdate = Object.UPDATED_AT;
            Enums.ObjectStatus status = Object.mobile_sync;

            // The server copy replaces the local object, then the content is redrawn and
            // SetOriginalValues is called on the new state.
            Object = contact;
            RefreshContent();
            SetOriginalValues();
        }
        public override string ValidateBeforeSave()
        {
            // Adds one translated field label per failed check, each on its own line, and an empty
            // result means valid. A contact with no company and no surname gives two lines.
            string error = "";
            if(Object.id_company <= 0)
            {
                error += "\n" + Language.Translate("customer");
            }

            if (string.IsNullOrEmpty(Object.last_name))
            {
                error += "\n" + Language.Translate("contact_basic_surname_lbl");
            }

            return error;
        }

        /// <summary>
        /// Dispose of all managers to clear resources
        /// </summary>
        protected override void DisposeManagers()
        {
            DisposeManager(_general);
            DisposeManager(_advanced);
        }

        protected override void InitControls()
        {
            DetailLayout.ToolbarLayout.Items.Clear();
            DetailLayout.ToolbarLayout.Items.Insert(0, new StackLayoutItem(DetailLayout.GenerateMenuItem(Language.Translate("save"), "RenlaVio.Resources.fa.small.save.png", ColorHelper.CdeskOrange, SaveObject)));
            // Inserting at index 0 after Save places Add before Save; Close is appended last.
            DetailLayout.ToolbarLayout.Items.Insert(0, new StackLayoutItem(DetailLayout.GenerateMenuItem(Language.Translate("cdesk_default_add"), "RenlaVio.Resources.fa.small.plus.png", ColorHelper.CdeskOrange, AddContactValue)));
            DetailLayout.ToolbarLayout.Items.Add(new StackLayoutItem(DetailLayout.GenerateMenuItem(Language.Translate("cdesk_default_close"), "RenlaVio.Resources.fa.small.close.png", Brushes.Gray.Color, OnBackPressed)));
        }

        /// <summary>
        /// Each GenerateCommand call inserts at index 0, so the menu order ends up as phone,
        /// mobile, e-mail, the reverse of the calls.
        /// </summary>
        private void AddContactValue()
        {
            ContextMenu contextMenu = new ContextMenu();
            GenerateCommand(contextMenu, "E");
            GenerateCommand(contextMenu, "M");
            GenerateCommand(contextMenu, "P");

            contextMenu.Show();
        }

        private void GenerateCommand(ContextMenu contextMenu, string type)
        {
            contextMenu.Items.Add(new Command((sender2, e2) =>
            {
                // Adds an empty value of the chosen type to the contact and refreshes the general
                // tab so the new entry appears.
                Object.ContactValues.Add(new ContactValue { type = type });
                General.Refresh();
            })
            { MenuText = GetSection(type), Enabled = true}, 0);
        }

        private string GetSection(string type)
        {
            // Maps the value type codes "E", "P" and "M" to their labels; any other code gets an
            // empty menu text.
            switch (type)
            {
                case "E":
                    return Language.Translate("contact_basic_email_lbl");

                case "P":
                    return Language.Translate("contact_basic_tel_lbl");

                case "M":
                    return Language.Translate("contact_basic_mobile_lbl");

                default:
                    return "";
            }
        }
    }
}
