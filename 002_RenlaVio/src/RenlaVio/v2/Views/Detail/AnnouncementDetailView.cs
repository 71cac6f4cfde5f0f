/*
 * Shows one Announcement in a detail view that has a single general form tab. The constructor
 * installs an AnnouncementDetailViewModel as DataContext. InitTabs builds the tab and binds its
 * manager, its loading flag and the header title to that view model. BindQuickFields ties the
 * subtitle to the manager's Title field and records each binding in TempBindings, so
 * UnbindQuickFields can remove exactly those.
 */
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.ViewModels.Detail;
using Eto.Forms;
using System;
using Prilatix;
using static Prilatix.DbSetting;
using RenlaVio.v2.ViewModels;
using RenlaVio.v2.IStyle;

namespace RenlaVio.v2.Views.Detail
{
    public class AnnouncementDetailView : DetailView
    {
        private FormSection primaryTab;

        protected override bool CanHandleFileCopy => false;

        public override Id ColumnsConfigId => Id.AnnoSelectedCols;

        public override string IconRef => "menu_anoucement1";

        /// <summary>
        /// Hides the base property behind a typed accessor; the `as` cast yields null when the base
        /// object is not an Announcement.
        /// </summary>
        public new Announcement Object { get => base.Object as Announcement; set => base.Object = value; }

        /// <summary>
        /// Reads Object.Key with no null check, so an object must be set before this is read.
        /// </summary>
        public override string WebRef => $"?env_hsm=1/#!/prilatix/announcement/{Object.Key}?direct_link=true";

        public AnnouncementDetailView(bool _showListingNavigation = false) : base(_showListingNavigation)
        {
            // Data bindings
            var vm = new AnnouncementDetailViewModel(_showListingNavigation);
            this.DataContext = vm;
        }

        protected override void DisposeTabs()
        {
            // Requires InitTabs to have run, because primaryTab is only assigned there.
            primaryTab.Dispose();
        }

        protected override void FullscreenButton_MouseUp(object sender, MouseEventArgs e)
        {
            if (Object != null)
            {
                // Opens the copy returned by CopyObject rather than the displayed instance;
                // nothing happens when no object is loaded.
                navigationService.OpenObject(CopyObject(Object), true);
            }
        }

        protected override void InitTabs()
        {
            primaryTab = new FormSection()
            {
                Text = Language.Translate("req_request_general"),
                Image = ResourcesManager.GetImage("ico-star"),
            };

            primaryTabControl.Pages.Add(primaryTab);
            primaryTabControl.SelectedPage = primaryTab;

            // Bound through the DataContext, so these track the view model set in the constructor.
            primaryTab.BindDataContext(c => c.Manager, (AnnouncementDetailViewModel m) => m.PrimaryTabManager);
            primaryTab.BindDataContext(c => c.IsLoading, (AnnouncementDetailViewModel m) => m.IsLoading);
            title.BindDataContext(c => c.Text, (AnnouncementDetailViewModel m) => m.Title);
        }

        protected override void BindQuickFields(ObjectBaseManager value)
        {
            if (value is AnnouncementManager announcementManager)
            {
                // Text follows the Title field view's Data and Enabled follows ViewEnabled; each
                // binding also goes into TempBindings for later removal.
                subTitle.TempBindings.Add(subTitle.Bind(c => c.Text, announcementManager.Title.View, m => m.Data));
                subTitle.TempBindings.Add(subTitle.Bind(c => c.Enabled, announcementManager.Title, m => m.ViewEnabled));
                // Only added when the view is a FieldBase; OneWayToSource pushes the subtitle's
                // focus state into the field and never back.
                if (announcementManager.Title.View is Views.FormField.FieldBase field)
                    subTitle.TempBindings.Add(subTitle.Bind(c => c.ValueHasFocus, field, m => m.ValueHasFocus, mode: DualBindingMode.OneWayToSource));
            }
        }

        protected override void UnbindQuickFields()
        {
            foreach (var item in subTitle.TempBindings)
            {
                // Each recorded binding is detached and dropped from Bindings; TempBindings is
                // cleared after the loop, not during it, so the collection is not modified while
                // being enumerated.
                item.Unbind();
                subTitle.Bindings.Remove(item);
            }
            subTitle.TempBindings.Clear();
        }
    }
}
