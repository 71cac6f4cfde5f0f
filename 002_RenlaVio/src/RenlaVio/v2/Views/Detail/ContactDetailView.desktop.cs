/*
 * Shows one contact record in a desktop detail panel built on DetailView. Only two form tabs,
 * general and advanced, are added. Their managers, the shared loading flag, and the header title
 * and subtitle are bound to the data context set in the constructor.
 */
using Prilatix;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Controls;
using RenlaVio.v2.ViewModels.Detail;
using RenlaVio.v2.Controls.Detail;
using Prilatix;
using System.ComponentModel.Design;
using Eto.Forms;
using Prilatix.Managers;

namespace RenlaVio.v2.Views.Detail
{
    public class ContactDetailView : DetailView
    {
        private FormSection advancedTab;
        private FormSection primaryTab;
        public override DbSetting.Id ColumnsConfigId
        {
            get { return DbSetting.Id.ContactSelectedCols; }
        }
        public override string IconRef
        {
            get { return "menu_contact1"; }
        }
        public Contact Object
        {
            get { return base.Object as Contact; }
            set { base.Object = value; }
        }
        public override string WebRef
        {
            // Needs a loaded Object; for example, Key "7" gives
            // "?env_hsm=1/#!/prilatix/contact/7?direct_link=true".
            get { return "?env_hsm=1/#!/prilatix/contact/" + Object.Key + "?direct_link=true"; }
        }

        /// <summary>
        /// Returning false turns off file-copy handling for contacts.
        /// </summary>
        protected override bool CanHandleFileCopy
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// The flag goes to both the base view and the view model, so they agree on listing
        /// navigation.
        /// </summary>
        public ContactDetailView(bool _showListingNavigation = false) : base(_showListingNavigation)
        {
            this.DataContext = new ContactDetailViewModel(_showListingNavigation);
        }



        /// <summary>
        /// Releases the two sections created in InitTabs, so InitTabs must have run first.
        /// </summary>
        protected override void DisposeTabs()
        {
            primaryTab.Dispose();
            advancedTab.Dispose();
        }

        /// <summary>
        /// Opens a copy of the loaded contact and does nothing when Object is null.
        /// </summary>
        protected override void FullscreenButton_MouseUp(object sender, MouseEventArgs e)
        {
            if (Object != null)
            {
                this.navigationService.OpenObject<Contact>(this.CopyObject(Object), true);
            }
        }

        protected override void InitTabs()
        {
            this.primaryTab = new FormSection { Text = Language.Translate("req_request_general"), Image = ResourcesManager.GetImage("ico-star") };
            this.advancedTab = new FormSection { Text = Language.Translate("req_request_advanced"), Image = ResourcesManager.GetImage("ico-star") };


            this.primaryTabControl.Pages.Add(primaryTab);
            this.primaryTabControl.Pages.Add(advancedTab);
            // The general tab is added first and selected, so the panel opens on it.
            this.primaryTabControl.SelectedPage = primaryTab;

            this.primaryTab.BindDataContext(
                c => c.Manager,
                (CompanyDetailViewModel m) => m.PrimaryTabManager);
            this.primaryTab.BindDataContext(
                c => c.IsLoading,
                (CompanyDetailViewModel m) => m.IsLoading);

            // The advanced tab reads its manager from SecondaryTabManger while sharing IsLoading
            // with the general tab.
            this.advancedTab.BindDataContext(
                c => c.Manager,
                (CompanyDetailViewModel m) => m.SecondaryTabManger);
            this.advancedTab.BindDataContext(
                c => c.IsLoading,
                (CompanyDetailViewModel m) => m.IsLoading);


           
            this.title.BindDataContext(
                c => c.Text,
                (CompanyDetailViewModel m) => m.Title);
            this.subTitle.BindDataContext(
                c => c.Text,
                (CompanyDetailViewModel m) => m.SubTitle);
        }

        /// <summary>
        /// The manager argument is not used; only the subtitle is disabled.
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
