/*
 * Shows one company record in a desktop detail panel built on DetailView. The constructor installs
 * a CompanyDetailViewModel as the data context. InitTabs then builds five tab pages and binds
 * their managers, items, counts, visibility and the header title and subtitle to view-model
 * properties, so the view keeps little state of its own. The overridden hooks come in pairs: load
 * and unload attach and detach the add-button handlers, the strong-handler hooks do the same for
 * visibility handlers, and DisposeTabs releases the sections that InitTabs created. Adding a
 * contact creates it through the contact service using the company's id, then opens it through
 * navigation.
 */
using Prilatix;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Services;
using RenlaVio.v2.ViewModels.Detail;
using System;
using System.Runtime.CompilerServices;
using RenlaVio.v2.Controls.Detail;
using Prilatix;
using System.ComponentModel.Design;
using Eto.Forms;
using Prilatix.Managers;
namespace RenlaVio.v2.Views.Detail
{
    public class CompanyDetailView : DetailView
    {

        private FormSection advancedTab;
        private IContactService contactService;
        private ListSection contactsTab;
        private ListSection placesTab;
        private FormSection primaryTab;
        private HistoryTab historyTab;

        /// <summary>
        /// Returning false turns off file-copy handling for company records.
        /// </summary>
        protected override bool CanHandleFileCopy
        {
            get { return false; }
        }
        public override DbSetting.Id ColumnsConfigId
        {
            get { return DbSetting.Id.CompanySelectedCols; }
        }
        public override string IconRef
        {
            get { return "menu_company1"; }
        }
        /// <summary>
        /// Typed view over base.Object: the `as` cast yields null when the base holds anything
        /// other than a Company, and the setter writes straight through to the base.
        /// </summary>
        public Company Object
        {
            get { return base.Object as Company; }
            set { base.Object = value; }
        }
        /// <summary>
        /// Needs a loaded Object, since Key is read without a check; for example, Key "42" gives
        /// "?env_hsm=1/#!/customer/42?direct_link=true".
        /// </summary>
        public override string WebRef
        {
            get { return "?env_hsm=1/#!/customer/" + Object.Key + "?direct_link=true"; }
        }

        /// <summary>
        /// The same flag goes to both the base view and the view model, so they agree on listing
        /// navigation.
        /// </summary>
        public CompanyDetailView(bool _showListingNavigation = false) : base(_showListingNavigation)
        {
            this.DataContext = new CompanyDetailViewModel(_showListingNavigation);
            contactService = new ContactService();
        }

        /// <summary>
        /// Needs InitTabs to have run first; until then these fields are null.
        /// </summary>
        protected override void DisposeTabs()
        {
            primaryTab.Dispose();
            advancedTab.Dispose();
            contactsTab.Dispose();
            placesTab.Dispose();
        }

        /// <summary>
        /// Opens a copy of the current company rather than the shown instance, and does nothing
        /// when no company is loaded.
        /// </summary>
        protected override void FullscreenButton_MouseUp(object sender, MouseEventArgs e)
        {
            if (Object != null)
            {
                this.navigationService.OpenObject<Company>(this.CopyObject(Object), true);
            }
        }

        protected override void InitTabs()
        {
            this.primaryTab = new FormSection() { Text = Language.Translate("req_request_general"), Image = ResourcesManager.GetImage("ico-star") };
            this.advancedTab = new FormSection() { Text = Language.Translate("req_request_advanced"), Image = ResourcesManager.GetImage("ico-star") };
            // The history tab is keyed "customer" and bound to the view model's Object, so it
            // follows whichever company is selected.
            this.historyTab = new HistoryTab("customer") { Renderer = new CompnayHistoryRenderer() };
            this.historyTab.BindDataContext(
                c => c.Object,
                (CompanyDetailViewModel m) => m.Object);
            // CanCreateRecord is read from the ACL once, here, so a later change in rights does
            // not update the add button until the tabs are built again.
            this.contactsTab = new ListSection()
            {

                Text = Language.Translate("prilatix_contact_lbl"),
                Image = ResourcesManager.GetImage("s16.menu_contact1"),
                CreateTitle = Language.Translate("contact_new"),
                CanCreateRecord = Acl.Access(Acl.Modules.directory_contact_record, Acl.Action.Create)
            };

            this.placesTab = new ListSection()
            {
                Text = Language.Translate("prilatix_places"),
                Image = ResourcesManager.GetImage("s16.menu_cmdb1"),
                CreateTitle = Language.Translate("prilatix_default_add"),
                CanCreateRecord = Acl.Access(Acl.Modules.cmdb_ci_record, Acl.Action.Create),
            };

            // The order of adding is the order of the tabs; the general tab starts selected.
            this.primaryTabControl.Pages.Add(primaryTab);
            this.primaryTabControl.Pages.Add(advancedTab);
            this.primaryTabControl.Pages.Add(contactsTab);
            this.primaryTabControl.Pages.Add(placesTab);
            this.primaryTabControl.Pages.Add(historyTab);
            this.primaryTabControl.SelectedPage = primaryTab;

            this.primaryTab.BindDataContext(
                c => c.Manager,
                (CompanyDetailViewModel m) => m.PrimaryTabManager);
            // Both form sections share the single IsLoading flag, so they show loading together.
            this.primaryTab.BindDataContext(
                c => c.IsLoading,
                (CompanyDetailViewModel m) => m.IsLoading);

            this.advancedTab.BindDataContext(
                c => c.Manager,
                (CompanyDetailViewModel m) => m.SecondaryTabManger);
            this.advancedTab.BindDataContext(
                c => c.IsLoading,
                (CompanyDetailViewModel m) => m.IsLoading);


            // Items, Count and Visible for both list sections come from the view model, which
            // decides when each list shows.
            this.contactsTab.BindDataContext(
                c => c.Items,
                (CompanyDetailViewModel m) => m.Contacts);
            this.placesTab.BindDataContext(
                c => c.Items,
                (CompanyDetailViewModel m) => m.Places);

            this.contactsTab.BindDataContext(
                c => c.Count,
                (CompanyDetailViewModel m) => m.ContactsCount);
            this.placesTab.BindDataContext(
                c => c.Count,
                (CompanyDetailViewModel m) => m.PlacesCount);

            this.contactsTab.BindDataContext(
               c => c.Visible,
               (CompanyDetailViewModel m) => m.IsContactsVisible);

            this.placesTab.BindDataContext(
               c => c.Visible,
               (CompanyDetailViewModel m) => m.IsPlacesVisible);
            this.title.BindDataContext(
                c => c.Text,
                (CompanyDetailViewModel m) => m.Title);
            this.subTitle.BindDataContext(
                c => c.Text,
                (CompanyDetailViewModel m) => m.SubTitle);
        }

        /// <summary>
        /// Handlers are attached before base.OnLoad runs and detached in OnUnLoad. Removing with a
        /// new delegate works because delegates compare equal on target and method.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            this.contactsTab.AddClicked += new EventHandler(this.ContactsTab_AddClicked);
            this.placesTab.AddClicked += new EventHandler(this.PlacesTab_AddClicked);
            base.OnLoad(e);
        }

        /// <summary>
        /// On SecondaryTabAvailable, the list sections are re-added with AddTab. The secondary
        /// control shows only when it is available and has pages; for example, available with zero
        /// pages stays hidden.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == "SecondaryTabAvailable")
            {
                this.AddTab(contactsTab, true, false);
                this.AddTab(this.placesTab, true, false);
                this.secondaryTabControl.Visible = (this.SecondaryTabAvailable && this.secondaryTabControl.Pages.Count > 0);
            }
        }

        /// <summary>
        /// Visibility handlers for contacts, places and history are attached here and detached in
        /// OnRemoveStrongHandlers with matching delegates.
        /// </summary>
        protected override void OnRegisterStrongHandler()
        {
            this.contactsTab.VisibleChanged += new EventHandler(this.TabVisibleChanged);
            this.placesTab.VisibleChanged += new EventHandler(this.TabVisibleChanged);
            this.historyTab.VisibleChanged += new EventHandler(this.TabVisibleChanged);
        }

        protected override void OnRemoveStrongHandlers()
        {
            this.contactsTab.VisibleChanged -= new EventHandler(this.TabVisibleChanged);
            this.placesTab.VisibleChanged -= new EventHandler(this.TabVisibleChanged);
            this.historyTab.VisibleChanged -= new EventHandler(this.TabVisibleChanged);
        }

        protected override void OnUnLoad(EventArgs e)
        {
            this.contactsTab.AddClicked -= new EventHandler(this.ContactsTab_AddClicked);
            this.placesTab.AddClicked -= new EventHandler(this.PlacesTab_AddClicked);
            base.OnUnLoad(e);
        }

        /// <summary>
        /// Being async void, exceptions here are not returned to the caller. A null result from
        /// Create opens nothing. The modal flag defaults to true when the sender is not a
        /// ListSection or OpenModal is null.
        /// </summary>
        private async void ContactsTab_AddClicked(object sender, EventArgs e)
        {
            Contact obj = await contactService.Create(this.Object.id);
            if (obj != null)
            {
                await this.navigationService.OpenObject<Contact>(obj, (sender as ListSection)?.OpenModal ?? true);
            }
        }

        private void PlacesTab_AddClicked(object sender, EventArgs e)
        {
            MessageBox.Show("Not implemnted yet.");
        }

        /// <summary>
        /// The manager passed in is not used; only the subtitle is disabled. UnbindQuickFields has
        /// nothing to undo.
        /// </summary>
        protected override void BindQuickFields(ObjectBaseManager value)
        {
            subTitle.Enabled = false;
        }

        protected override void UnbindQuickFields()
        {

        }


    }
}
