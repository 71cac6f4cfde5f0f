/*
 * Shows and edits one company record in a tabbed detail panel: general and advanced cell tabs
 * always, plus places and contacts list tabs once the company is no longer New. The Object getter
 * either loads the company from the local repository or, for a negative id, builds a new one with
 * a temporary local id, preset custom fields and default tags. SaveObject rejects a tax number
 * already used by another company in the same country before handing over to the base save. Post
 * stores the company locally and sends it to the customer API, and PostSuccess adopts the server
 * id and calls SyncObject. SyncObject pulls the server copy, the tag list and the company's
 * contacts. Contacts and Places are lazy caches, filled by a query on first read and replaced by
 * RefreshLists or SyncObject.
 */
using Prilatix;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using ValroRo;
using Eto.Forms;
using Eto.Drawing;
using System.Reflection;
using HtmlAgilityPack;
using static Prilatix.Acl;

namespace RenlaVio
{
    public class CompanyDetailPanel : MainDetailPanel<Company>
    {
        /// <summary>
        /// Advanced tab
        /// </summary>
        private CellSubLayout _advanced;

        /// <summary>
        /// Starting Layout
        /// </summary>
        private CellSubLayout _general;


        /// <summary>
        /// Places tab
        /// </summary>
        private ListSubLayout<CmdbCi> _placesTab;

        /// <summary>
        /// Places of the company
        /// </summary>
        private List<CmdbCi> _places;

        /// <summary>
        /// Contact tab
        /// </summary>
        private ListSubLayout<Contact> _contactsTab;

        /// <summary>
        /// Contacts of the company
        /// </summary>
        private List<Contact> _contacts;
        /// <summary>
        /// Holds the reply of the last Post so PostSuccess can read the server-assigned id; Post
        /// resets it to null before each send.
        /// </summary>
        private ApiPortal.ApiResponse<Company> response;

        public override Acl.Modules AclModule => Acl.Modules.directory_customer_record;
        /// <summary>
        /// Contacts in the company
        /// </summary>
        public List<Contact> Contacts
        {
            get
            {
                // Queried once for the current Id_obj and then reused; setting the field to null,
                // as RefreshLists does, forces a fresh query on the next read.
                if (_contacts == null)
                {
                    _contacts = PrilatixRepository.Query<Contact>("SELECT * FROM Contact WHERE id_company=?", Id_obj);
                }
                return _contacts;
            }
            set => _contacts = value;
        }

        public override Company Object
        {
            get
            {
                if (_object == null)
                {
                    // A negative id means the company does not exist yet. The new object gets a
                    // local id above the highest stored one (with a stored maximum of 10 it is
                    // 123466), and Id_obj is switched to it so later queries use that id.
                    if (Id_obj < 0)
                    {
                        _object = new Company()
                        {
                            id = PrilatixRepository.MaxId<Company>() + 123456,
                            status = "A",
                            mobile_sync = Enums.ObjectStatus.New,
                            Properties = new List<CustomProperty>(PrilatixApp.Config.CustomFieldsCus),
                            email_error_language = "sk"
                        };
                        // The preset custom fields are copied into the new company and the config
                        // slot is cleared, so they apply to this one new company only.
                        PrilatixApp.Config.CustomFieldsCus = null;
                        Id_obj = _object.id;
                     
                        if (PrilatixApp.Config.Tags != null && PrilatixApp.Config.Tags.Count > 0)
                        {
                            // Without a main "customer-type" tag there are no nodes and the new
                            // company starts untagged.
                            var nodes = PrilatixApp.Config.Tags.Where(arg => arg.slug == "customer-type" && arg.main_tag == 1).FirstOrDefault()?.nodes;
                            // Without a main "customer-type" tag there are no nodes, and the new
                            // company starts untagged.
                            if (nodes != null)
                            {
                                // Pre-selects the ids of whichever "supplier" and "customer" nodes
                                // exist under that tag.
                                _object.tag_id = nodes.Where(arg => arg.slug == "supplier" || arg.slug == "customer").Select(arg => arg.id).ToList();
                            }
                        }
                        
                    }
                    else
                    {
                        // A non-negative id loads the stored company.
                        _object = PrilatixRepository.GetItem<Company>(Id_obj);
                    }
                }
                return _object;
            }
            set => _object = value;
        }

        /// <summary>
        /// Locations
        /// </summary>
        public List<CmdbCi> Places
        {
            get
            {
                if (_places == null)
                {
                    _places = PrilatixRepository.Query<CmdbCi>("SELECT id, name FROM CmdbCi WHERE category_id = ?  AND datetime(deleted_at) = datetime('0001-01-01 00:00:00') AND company_id = ? ", 4, Id_obj);
                }
                return _places;
            }
            set => _places = value;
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
                    // Built once per panel. The places and contacts tabs are added only when the
                    // company's status is not New, since a new company has only its temporary
                    // local id to query those lists by.
                    _subLayouts = new List<DetailSubLayout> { General, Advanced };
                    if(Object.mobile_sync != Enums.ObjectStatus.New)
                    {
                        _subLayouts.Add(PlacesTab);
                    }
                    if(Object.mobile_sync != Enums.ObjectStatus.New)
                    {
                        _subLayouts.Add(ContactsTab);
                    }
                }
                return _subLayouts;
            }
        }

        /// <summary>
        /// Table id
        /// </summary>
        protected override int TableId => 8;


        private CellSubLayout Advanced
        {
            get
            {
                // Created on first use; the manager gets this panel and the tab's layout as a
                // StackLayout to fill with cells.
                if (_advanced == null)
                {
                    _advanced = new CellSubLayout(Language.Translate("req_request_advanced"));
                    _advanced.CellManager = new CompanyAdvancedManager(this, _advanced.Layout as StackLayout);
                }
                return _advanced;
            }
        }
        private ListSubLayout<Contact> ContactsTab
        {
            get
            {
                if (_contactsTab == null)
                {
                    // The first callback opens a row by id, with -1 standing for a new contact;
                    // the second shows the context menu for the row at the given index and ignores
                    // any failure.
                    _contactsTab = new ListSubLayout<Contact>(Contacts, Language.Translate("customer_basic_contacts_lbl"), obj =>
                    {
                        int id = Convert.ToInt32(obj);
                        
                        Contact contact = null;
                        try
                        {
                            // A missing id throws on the empty list and is caught, leaving contact
                            // null.
                            contact = Contacts.Where(arg => arg.id == id).ToList()[0];
                        }
                        catch { /* index is bigger than list */ }

                        // An unknown id other than -1 does nothing, while -1 falls through to open
                        // a new contact.
                        if (contact == null && id != -1)
                        {
                            return;
                        }
                        // When the doas connector is on, a contact of category "H" opens the panel
                        // of its parent company instead of the contact.
                        if (id != -1 && PrilatixApp.Config.Connectors.doas && contact.category == "H")
                        {
                            CompanyDetailPanel companyDetailPanel = new CompanyDetailPanel(contact.id_company_parent)
                            {
                            };
                            navigationService.NavigateToObjectModal(companyDetailPanel);
                        }
                        else
                        {
                            // Passing this company's id means a new contact (id -1) is created
                            // already linked to this company.
                            ContactDetailPanel contactDetailPanel = new ContactDetailPanel(id, Object.id)
                            {
                            };
                            navigationService.NavigateToObjectModal(contactDetailPanel);
                        }
                    },
                    index =>
                    {   
                        try
                        {
                            ContactContextMenu.Show(Contacts[index], null, this);
                        }
                        catch {}
                    }, CellStyle.Contact);
                    // Add stays enabled if the tab already allowed it, or if the user may create
                    // contact records.
                    _contactsTab.AddButtonSupported |= Access(Acl.Modules.directory_contact_record, Acl.Action.Create);
                }
                return _contactsTab;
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
                    _general.CellManager = new CompanyManager(this, _general.Layout as StackLayout);
                }
                return _general;
            }
        }

        private ListSubLayout<CmdbCi> PlacesTab
        {
            get
            {
                if (_placesTab == null)
                {
                    _placesTab = new ListSubLayout<CmdbCi>(Places, Language.Translate("cdesk_places"), obj =>
                    {
                        int id = Convert.ToInt32(obj);
                        // With id -1 the panel builds a new place; it is marked as placeController
                        // and tied to this company before the modal opens.
                        CmdbCiDetailPanel assetDetail = new CmdbCiDetailPanel(id);
                        if (id == -1)
                        {
                            assetDetail.Object.placeController = (true);
                            assetDetail.Object.company_id = Id_obj;
                        }
                        navigationService.NavigateToObjectModal(assetDetail);
                    },
                    index =>
                    {
                    }, CellStyle.CmdbCi);
                    // As with contacts, add is enabled when the user may create CMDB records.
                    _placesTab.AddButtonSupported |= Access(Acl.Modules.cmdb_ci_record, Acl.Action.Create);
                }
                return _placesTab;
            }
        }

        public CompanyDetailPanel(int id)
        {
            // A negative id makes the panel create a new company instead of loading one.
            Id_obj = id;
            InitView();
        }
        public CompanyDetailPanel(SectionPanel<Company> sectionPanel, int id) : base(sectionPanel)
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
            // Returns an empty title while the layout does not exist yet.
            if (Object == null || DetailLayout == null)
            {
                return "";
            }
            string title = "";
            if (Object.mobile_sync == Enums.ObjectStatus.New)
            {
                title = Language.Translate("company_new");
            }
            else
            {
                title = Object.name;
            }

            // Invoke runs the label and section page update on the UI thread, so this can also be
            // called from non-UI code such as PostSuccess.
            Application.Instance.Invoke(new System.Action(() =>
            {
                DetailLayout.DetailTitle.Text = title;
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
            // The company is saved locally first. A New company is then posted to the collection
            // endpoint and an existing one to its own id path.
            Object.Save();
            if (Object.mobile_sync == Enums.ObjectStatus.New)
            {
                response = ApiPortal.PostObject("api/customer", Object);
            }
            else
            {
                response = ApiPortal.PostObject("api/customer/" + Object.id, Object);
            }
            try
            {
                // Places are synced only when auto-creation of places is enabled; any failure
                // here, including missing settings, is swallowed so the post result is still
                // returned.
                if (PrilatixApp.Config.GlobalSettings.cmdb.category.places.autoCreate.enabled)
                {
                    CmdbCi.SyncCmdbCi();
                }
            }
            catch {}
            return response.Msg;
        }

        public override void PostSuccess()
        {
            try
            {
                // Replaces the temporary local id with the server id and marks the object
                // unmodified before syncing. The following InitTitle then shows the name instead
                // of the new-company text.
                Id_obj = response.Data.id;
                Object.id = response.Data.id;
                Object.mobile_sync = Enums.ObjectStatus.Unmodified;

                SyncObject();
                InitTitle();
            }
            catch (Exception e)
            {
                // Failures are logged under the class and method name rather than rethrown.
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, e);
            }
        }

        public override void RefreshLists()
        {
            // Runs on a background task. Clearing the cache makes Contacts query again, and the
            // tab gets the new list before it refreshes.
            Task.Factory.StartNew(() =>
            {
                _contacts = null;
                ContactsTab.List = Contacts;
                ContactsTab.Refresh();
            });
        }

        /// <summary>
        /// Save Object
        /// </summary>
        public override void SaveObject()
        {
            //Tax number duplicity check
            if (!string.IsNullOrEmpty(Object.ico))
            {
                // Only runs when ico is set. It looks for any other stored company (different id)
                // with the same ico and country, and one match stops the save with a message, so
                // base.SaveObject is never reached.
                List<Company> companies = PrilatixRepository.Query<Company>("SELECT * FROM COMPANY WHERE ico = ? AND country = ? AND id != ?", Object.ico, Object.country, Object.id);
                //If another company uses the same ICO and country reject the save
                if (companies != null && companies.Count > 0)
                {
                    MessageBox.Show(Language.Translate("ico_duplicate"), MessageBoxType.Information);
                    return;
                }
            }
            
            base.SaveObject();
        }

        public override void SyncObject()
        {
            // Fetches the server copy; a null result ends the sync with nothing changed.
            Company company = PostManager.SyncObject(Object, "api/customer/mdevice/", "", () =>
            {
                RefreshContent();
            }, tokenSource);

            if(company == null)
            {
                return;
            }
            
            //Save data from temporary vars
            DateTime lastUpdate = Object.UPDATED_AT;
            // The local copy's update time and status are kept before Object is replaced, so they
            // can be passed to AfterSync.
            Enums.ObjectStatus status = Object.mobile_sync;

            Object = company;

            if(Object.tagList != null && Object.tagList.Count > 0)
            {
                // A non-empty server tag list is stored as JSON in the setting row with id 4. The
                // cached Config.Tags is cleared so tags are read again, and a content refresh is
                // forced.
                PrilatixRepository.SaveItem(new DbSetting { id = 4, value = Newtonsoft.Json.JsonConvert.SerializeObject(Object.tagList) }, false);

                PrilatixApp.Config.Tags = null;

                forceRefreshContent = true;
            }
            //Download contacts
            var Modified = Contacts.Where(arg => arg.mobile_sync != Enums.ObjectStatus.Unmodified).ToList();
            // If the download returns null, the cached contacts stay as they were.
            var CloudContacts = ApiPortal.Get<List<Contact>>("api/contact/mdevice/" + Id_obj + "?fieldset=company", "", "", null, true, tokenSource);
            if (CloudContacts != null)
            {
                // Local contacts with pending changes win over cloud ones with the same id. For
                // example, local modified id 5 plus cloud ids 5 and 6 give the local 5 and the
                // cloud 6. The merged list replaces the cache and is saved locally.
                CloudContacts = CloudContacts.Where(arg => !Modified.Select(arg2 => arg2.id).ToList().Contains(arg.id)).ToList();
                var repository = new List<Contact>();
                repository.AddRange(Modified);
                repository.AddRange(CloudContacts);
                Contacts = repository;
                PrilatixRepository.SaveItems(Contacts, false);
            }
            AfterSync(lastUpdate, status);
        }

        /// <summary>
        /// Dispose of all managers to clear resources
        /// </summary>
        protected override void DisposeManagers()
        {
            // Releases the managers of the general, advanced and contacts tabs.
            DisposeManager(_general);
            DisposeManager(_advanced);
            DisposeManager(_contactsTab);
        }

        protected override void InitControls()
        {
            // Rebuilds the toolbar with Save first and Close last. Save goes through this class's
            // duplicate tax-number check.
            DetailLayout.ToolbarLayout.Items.Clear();
            DetailLayout.ToolbarLayout.Items.Insert(0, new StackLayoutItem(DetailLayout.GenerateMenuItem(Language.Translate("save"), "RenlaVio.Resources.fa.small.save.png", ColorHelper.CdeskOrange, () =>
            {
                SaveObject();
            })));
            DetailLayout.ToolbarLayout.Items.Add(new StackLayoutItem(DetailLayout.GenerateMenuItem(Language.Translate("cdesk_default_close"), "RenlaVio.Resources.fa.small.close.png", Brushes.Gray.Color, OnBackPressed)));
        }
    }
}
