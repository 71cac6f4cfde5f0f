/*
 * A work order record is shown as a detail view with five tabs: the general form, related work
 * orders, fulfillments, attachments and history. Each tab is bound to a WorkOrderDetailViewModel,
 * which the constructor sets as DataContext, and the add buttons on the two list tabs create
 * related records and open them. The tab fields stay null until InitTabs assigns them, so the
 * load, handler, property and dispose hooks that use them depend on InitTabs having run first.
 * Quick-field bindings on the subtitle are collected in TempBindings so that UnbindQuickFields can
 * undo exactly those.
 */
using Prilatix;
using Prilatix.Managers;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.Services;
using RenlaVio.v2.ViewModels.Detail;
using RenlaVio.v2.Views.FormField;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using TextBox = RenlaVio.v2.Controls.TextBox;

namespace RenlaVio.v2.Views.Detail
{
    public class WorkOrderDetailView : DetailView
    {
        private AttachmentsTab attachmentsTab;
        private IFillService fillService;
        private ListSection fillTab;
        private HistoryTab historyTab;
        private FormSection primaryTab;
        /// <summary>
        /// Lists work orders under the same request, fed by the view model's WorkOrders, WoCount
        /// and IsWorkOrderListVisible.
        /// </summary>
        private ListSection workOrkderTab;
        private IWorkOrderService woService;

        public override DbSetting.Id ColumnsConfigId => DbSetting.Id.WorkOrderSelectedCols;

        // icon for nav bar
        public override string IconRef => "menu_work1";

        /// <summary>
        /// Hides the base Object with a typed view. Because the getter uses a cast with as, it
        /// returns null when the base object is not a WorkOrder.
        /// </summary>
        public new WorkOrder Object
        {
            get => base.Object as WorkOrder;
            set => base.Object = value;
        }

        /// <summary>
        /// Builds the direct link from Object.Key, so it needs Object to be set before it is read.
        /// </summary>
        public override string WebRef => $"?env_hsm=1/#!/prilatix/workorder/{Object.Key}?direct_link=true";
        protected override bool CanHandleFileCopy => true;

        public WorkOrderDetailView(bool _showListingNavigation = false) : base(_showListingNavigation)
        {
            // The view model gets the same listing-navigation flag that is passed to the base
            // view.
            DataContext = new WorkOrderDetailViewModel(_showListingNavigation);
            woService = new WorkOrderService();
            fillService = new FillService();
        }

        /// <summary>
        /// Creates the files list on the first add. A path added twice gives two entries. The local
        /// path is stored as both filename and downloadPath, and FileInfo.Length throws
        /// FileNotFoundException when the path does not exist.
        /// </summary>
        protected override void AddFile(string path)
        {
            var info = new FileInfo(path);

            if (Object.files == null) Object.files = new List<Attachment>();
            Object.files.Add(new Attachment { filename = path, downloadPath = path, filesize = info.Length });
        }

        /// <summary>
        /// Disposes the form section and the two list sections.
        /// </summary>
        protected override void DisposeTabs()
        {
            primaryTab.Dispose();
            workOrkderTab.Dispose();
            fillTab.Dispose();
        }

        /// <summary>
        /// Opens a copy of the current work order through the navigation service, and does nothing
        /// while no object is loaded.
        /// </summary>
        protected override void FullscreenButton_MouseUp(object sender, MouseEventArgs e)
        {
            if (this.Object != null)
                navigationService.OpenObject(this.CopyObject(this.Object), true);
        }

        protected override void InitTabs()
        {
            primaryTab = new FormSection
            {
                Text = Language.Translate("req_request_general"),
                Image = ResourcesManager.GetImage("ico-star")
            };
            workOrkderTab = new ListSection { Text = Language.Translate("wo_relative_wo"), Image = ResourcesManager.GetImage("s16.menu_work1"), CreateTitle = Language.Translate("prilatix_add_wo"), CanCreateRecord = Acl.Access(Acl.Modules.request_workorder_record, Acl.Action.Create, false) };
            // Creation is offered when either fulfillment_record or fulfillment_record_internal
            // grants Create. Which menu entries then appear is decided separately in
            // FillTab_AddClicked.
            fillTab = new ListSection { Text = Language.Translate("req_fulfillments_section"), Image = ResourcesManager.GetImage("s16.menu_fulfilment1"), CreateTitle = Language.Translate("req_task_add_lbl"), CanCreateRecord = Acl.Access(Acl.Modules.fulfillment_record, Acl.Action.Create, false) || Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Create, false) };
            historyTab = new HistoryTab("workorder") { Renderer = new RequestHistoryRenderer() };
            historyTab.BindDataContext(c => c.Object, (WorkOrderDetailViewModel m) => m.Object);

            attachmentsTab = new AttachmentsTab(false);
            attachmentsTab.BindDataContext(c => c.Object, (WorkOrderDetailViewModel m) => m.Object);

            // The order of these adds sets the tab order, and the general tab starts selected.
            primaryTabControl.Pages.Add(primaryTab);
            primaryTabControl.Pages.Add(workOrkderTab);
            primaryTabControl.Pages.Add(fillTab);
            primaryTabControl.Pages.Add(attachmentsTab);
            primaryTabControl.Pages.Add(historyTab);
            primaryTabControl.SelectedPage = primaryTab;

            // The form fields come from PrimaryTabManager, and the loading state follows
            // IsLoading.
            primaryTab.BindDataContext(c => c.Manager, (WorkOrderDetailViewModel m) => m.PrimaryTabManager);
            primaryTab.BindDataContext(c => c.IsLoading, (WorkOrderDetailViewModel m) => m.IsLoading);

            // Fulfillment tab
            fillTab.BindDataContext(c => c.Items, (WorkOrderDetailViewModel m) => m.Fills);
            fillTab.BindDataContext(c => c.Count, (WorkOrderDetailViewModel m) => m.FillCount);
            fillTab.BindDataContext(c => c.Visible, (WorkOrderDetailViewModel m) => m.IsFillListVisible);

            // WorkOrder tab
            workOrkderTab.BindDataContext(c => c.Items, (WorkOrderDetailViewModel m) => m.WorkOrders);
            workOrkderTab.BindDataContext(c => c.Count, (WorkOrderDetailViewModel m) => m.WoCount);
            workOrkderTab.BindDataContext(c => c.Visible, (WorkOrderDetailViewModel m) => m.IsWorkOrderListVisible);

            title.BindDataContext(c => c.Text, (WorkOrderDetailViewModel m) => m.Title);
        }



        /// <summary>
        /// Handlers are attached before base.OnLoad and removed in OnUnLoad, so each load and
        /// unload pair leaves no extra subscription behind.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            fillTab.AddClicked += FillTab_AddClicked;
            workOrkderTab.AddClicked += WorkOrkderTab_AddClicked;
            base.OnLoad(e);
        }


        /// <summary>
        /// When SecondaryTabAvailable changes, both list tabs go through AddTab. The secondary
        /// control is shown only if the setting is on and it holds at least one page.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == nameof(SecondaryTabAvailable))
            {
                AddTab(fillTab, true);
                AddTab(workOrkderTab, true);
                secondaryTabControl.Visible = SecondaryTabAvailable && secondaryTabControl.Pages.Count > 0;
            }

        }


        protected override void OnRefreshAttachments()
        {
            // The attachments tab rereads its bound object, which picks up files added through
            // AddFile.
            attachmentsTab.OnObjectChanged();
        }

        /// <summary>
        /// All three tabs share TabVisibleChanged, and OnRemoveStrongHandlers must detach the same
        /// set or a handler stays attached.
        /// </summary>
        protected override void OnRegisterStrongHandler()
        {
            workOrkderTab.VisibleChanged += TabVisibleChanged;
            fillTab.VisibleChanged += TabVisibleChanged;
            historyTab.VisibleChanged += TabVisibleChanged;
        }

        protected override void OnRemoveStrongHandlers()
        {
            workOrkderTab.VisibleChanged -= TabVisibleChanged;
            fillTab.VisibleChanged -= TabVisibleChanged;
            historyTab.VisibleChanged -= TabVisibleChanged;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            fillTab.AddClicked -= FillTab_AddClicked;
            workOrkderTab.AddClicked -= WorkOrkderTab_AddClicked;
            base.OnUnLoad(e);
        }

        public void FillTab_AddClicked(object sender, EventArgs e)
        {
            // Internal fulfillments also need the global fill._internal.enabled setting, and a
            // null at any level counts as false.
            var fillInvoiceEnabled = PrilatixApp.Config.GlobalSettings.fill?._internal?.enabled ?? false;
            // The parent request supplies the company, and when it is not found, company id 0 is
            // passed instead.
            var req = PrilatixRepository.GetItem<Request>(Object.request_id);
            var menu = new ContextMenu();
            if (Acl.Access(Acl.Modules.fulfillment_record_general, Acl.Action.Create))
            {
                var generalFill = new Eto.Forms.Command(async (s, args) =>
                {
                    // Only a non-null result is opened. The modal flag comes from the ListSection
                    // that raised the click, and defaults to true for any other sender.
                    var fill = await fillService.CreateInvoice(FillLink.WorkOrder, req?.id_company ?? 0, this.Object.id);
                    if (fill != null)
                        await navigationService.OpenObject(fill, (sender as ListSection)?.OpenModal ?? true);
                })
                { MenuText = Language.Translate("req_fulfillments_listControladd_lbl") };
                menu.Items.Add(generalFill);
            }

            if (Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Create) && fillInvoiceEnabled)
            {
                var internalFill = new Eto.Forms.Command(async (s, args) =>
                {
                    var fill = await fillService.CreateInternal(FillLink.WorkOrder, 0, req?.id_company ?? 0, this.Object.id);
                    if (fill != null)
                        await navigationService.OpenObject(fill, (sender as ListSection)?.OpenModal ?? true);
                })
                { MenuText = Language.Translate("req_fulfillments_internalListControladd_lbl") };
                menu.Items.Add(internalFill);
            }


            // With one permitted option it runs at once without a menu, with two the menu opens at
            // the sender, and with none nothing happens. For example, a user with only general
            // create rights gets the general invoice created directly.
            if (menu.Items.Count == 1)
                menu.Items[0].Command.Execute(null);

            else if (menu.Items.Count > 1)
                menu.Show(sender as Control);

        }

        private async void WorkOrkderTab_AddClicked(object sender, EventArgs e)
        {
            // Creates a new work order under the same request_id as this one, then opens it the
            // same way as a fulfillment.
            var fill = await woService.Create(Object.request_id);
            if (fill != null)
                await navigationService.OpenObject(fill, (sender as ListSection)?.OpenModal ?? true);
        }

        protected override void BindQuickFields(ObjectBaseManager value)
        {
            // Only a WorkOrderBasicManager binds the subtitle; any other manager leaves it
            // unbound.
            if (value is WorkOrderBasicManager manager)
            {
                // The subtitle text and enabled state are bound two-way to the Title field's view
                // data and ViewEnabled. When that view is a FieldBase, its focus state is also
                // pushed one-way to the field so the value updates on change. Every binding goes
                // into TempBindings.
                subTitle.TempBindings.Add(subTitle.Bind(c => c.Text, manager.Title.View, m => m.Data, DualBindingMode.TwoWay));
                subTitle.TempBindings.Add(subTitle.Bind(c => c.Enabled, manager.Title, m => m.ViewEnabled, DualBindingMode.TwoWay));

                // bind on has focus to update value on change
                if (manager.Title.View is FieldBase textBox)
                    subTitle.TempBindings.Add(subTitle.Bind(c => c.ValueHasFocus, textBox, m => m.ValueHasFocus, DualBindingMode.OneWayToSource));
            }
        }


        /// <summary>
        /// Each temporary binding is unbound and removed from subTitle.Bindings. The loop removes
        /// from Bindings, not the list it iterates, and the final Clear leaves TempBindings empty
        /// for the next BindQuickFields.
        /// </summary>
        protected override void UnbindQuickFields()
        {
            foreach (var bind in subTitle.TempBindings)
            {
                bind.Unbind();
                subTitle.Bindings.Remove(bind);
            }
            subTitle.TempBindings.Clear();
        }
    }

}
