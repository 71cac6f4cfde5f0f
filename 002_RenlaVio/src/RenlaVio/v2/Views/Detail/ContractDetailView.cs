/*
 * Shows one contract as a detail view: two form tabs, three list tabs (tasks, fulfillments,
 * requests), an attachments tab and a history tab, all bound to a ContractDetailViewModel that the
 * constructor installs as DataContext. The tab fields are assigned only in InitTabs, so the load,
 * handler, property-change and dispose overrides that use them need InitTabs to have run first.
 * Each list tab's add button calls the matching service with the contract's ids and opens the new
 * record through navigationService. The subtitle is bound to the contract manager's title field,
 * and those bindings are tracked in TempBindings so UnbindQuickFields can take them off again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Prilatix;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using RenlaVio.v2.ViewModels.Detail;
using RenlaVio.v2.Views.FormField;
using Eto;
using Eto.Forms;

namespace RenlaVio.v2.Views.Detail
{
    public class ContractDetailView : DetailView
    {
        private FormSection advancedTab;

        private AttachmentsTab attachmentsTab;

        private IFillService fillService;

        private ListSection fillTab;

        private HistoryTab historyTab;

        private FormSection primaryTab;

        private IRequestService requestService;

        private ListSection requestTab;

        private ITaskService taskService;

        private ListSection taskTab;

        public override Prilatix.DbSetting.Id ColumnsConfigId
        {
            get
            {
                return Prilatix.DbSetting.Id.ContractSelectedCols;
            }
        }

        public override string IconRef => "menu_contract1";

        /// <summary>
        /// Typed view of base.Object; the 'as' cast yields null when the stored object is not a
        /// Prilatix.Contract, which is why the fullscreen handler checks for null.
        /// </summary>
        public Prilatix.Contract Object
        {
            get
            {
                return base.Object as Prilatix.Contract;
            }
            set
            {
                base.Object = value;
            }
        }

        /// <summary>
        /// Builds a relative link from the contract's Key, so a Key of "A7" gives
        /// "?env_hsm=1/#!/prilatix/contract/A7?direct_link=true".
        /// </summary>
        public override string WebRef => "?env_hsm=1/#!/prilatix/contract/" + Object.Key + "?direct_link=true";

        protected override bool CanHandleFileCopy
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The same navigation flag goes to the base view and the view model so both agree; each
        /// view creates its own task, fill and request service instances.
        /// </summary>
        public ContractDetailView(bool _showListingNavigation = false)
            : base(_showListingNavigation)
        {
            DataContext = new ContractDetailViewModel(_showListingNavigation);
            taskService = new TaskService();
            fillService = new FillService();
            requestService = new RequestService();
        }

        /// <summary>
        /// FileInfo.Length reads the size when the attachment is built and throws
        /// FileNotFoundException for a missing path. The files list is created on first use, and
        /// both filename and downloadPath keep the full local path.
        /// </summary>
        protected override void AddFile(string path)
        {
            FileInfo fileInfo = new FileInfo(path);
            if (Object.files == null)
            {
                Object.files = new List<Prilatix.Attachment>();
            }
            Object.files.Add(new Prilatix.Attachment
            {
                filename = path,
                downloadPath = path,
                filesize = fileInfo.Length
            });
        }

        protected override void DisposeTabs()
        {
            primaryTab.Dispose();
            advancedTab.Dispose();
            taskTab.Dispose();
            fillTab.Dispose();
            requestTab.Dispose();
        }

        /// <summary>
        /// Opens a copy of the contract rather than the bound instance; nothing happens when no
        /// contract is loaded.
        /// </summary>
        protected override void FullscreenButton_MouseUp(object sender, MouseEventArgs e)
        {
            if (Object != null)
            {
                navigationService.OpenObject(CopyObject(Object), true);
            }
        }

        /// <summary>
        /// Creates every tab, adds the pages in display order with the general tab selected, then
        /// binds each tab property to the view model property of the same role.
        /// </summary>
        protected override void InitTabs()
        {
            primaryTab = new FormSection
            {
                Text = Prilatix.Language.Translate("req_request_general"),
                Image = ResourcesManager.GetImage("ico-star")
            };
            advancedTab = new FormSection
            {
                Text = Prilatix.Language.Translate("req_request_advanced"),
                Image = ResourcesManager.GetImage("ico-star")
            };
            historyTab = new HistoryTab("contract")
            {
                Renderer = new Prilatix.Managers.RequestHistoryRenderer()
            };
            // History and attachments follow the view model's Object, so they reload whenever the
            // shown contract changes.
            historyTab.BindDataContext(c => c.Object, (ContractDetailViewModel m) => m.Object);
            attachmentsTab = new AttachmentsTab(false);
            attachmentsTab.BindDataContext(c => c.Object, (ContractDetailViewModel m) => m.Object);
            taskTab = new ListSection
            {
                Text = Prilatix.Language.Translate("prilatix_task_lbl"),
                Image = ResourcesManager.GetImage("s16.menu_task1"),
                CreateTitle = Prilatix.Language.Translate("req_task_add_lbl"),
                CanCreateRecord = Prilatix.Acl.Access(Prilatix.Acl.Modules.task_record, Prilatix.Acl.Action.Create)
            };
            // Creating is allowed when the user may create either a standard or an internal
            // fulfillment; FillTab_AddClicked then offers only the kinds actually permitted.
            fillTab = new ListSection
            {
                Text = Prilatix.Language.Translate("req_fulfillments_section"),
                Image = ResourcesManager.GetImage("s16.menu_fulfilment1"),
                CreateTitle = Prilatix.Language.Translate("main_add_ff"),
                CanCreateRecord = Prilatix.Acl.Access(Prilatix.Acl.Modules.fulfillment_record, Prilatix.Acl.Action.Create)
                    || Prilatix.Acl.Access(Prilatix.Acl.Modules.fulfillment_record_internal, Prilatix.Acl.Action.Create)
            };
            requestTab = new ListSection
            {
                Text = Prilatix.Language.Translate("prilatix_request_lbl"),
                Image = ResourcesManager.GetImage("s16.menu_request1"),
                CreateTitle = Prilatix.Language.Translate("prilatix_req_add"),
                CanCreateRecord = Prilatix.Acl.Access(Prilatix.Acl.Modules.request_record, Prilatix.Acl.Action.Create)
            };
            primaryTabControl.Pages.Add(primaryTab);
            primaryTabControl.Pages.Add(advancedTab);
            primaryTabControl.Pages.Add(taskTab);
            primaryTabControl.Pages.Add(fillTab);
            primaryTabControl.Pages.Add(requestTab);
            primaryTabControl.Pages.Add(attachmentsTab);
            primaryTabControl.Pages.Add(historyTab);
            primaryTabControl.SelectedPage = primaryTab;
            // Both form tabs share the view model's IsLoading; only the advanced tab's visibility
            // is data-driven, through IsAdvancedTabVisible.
            primaryTab.BindDataContext(c => c.Manager, (ContractDetailViewModel m) => m.PrimaryTabManager);
            primaryTab.BindDataContext(c => c.IsLoading, (ContractDetailViewModel m) => m.IsLoading);
            advancedTab.BindDataContext(c => c.Manager, (ContractDetailViewModel m) => m.SecondaryTabManger);
            advancedTab.BindDataContext(c => c.IsLoading, (ContractDetailViewModel m) => m.IsLoading);
            advancedTab.BindDataContext(c => c.Visible, (ContractDetailViewModel m) => m.IsAdvancedTabVisible);
            taskTab.BindDataContext(c => c.Items, (ContractDetailViewModel m) => m.Tasks);
            fillTab.BindDataContext(c => c.Items, (ContractDetailViewModel m) => m.Fills);
            requestTab.BindDataContext(c => c.Items, (ContractDetailViewModel m) => m.Requests);
            // Count and Items are bound separately, so the count shown on a tab comes from
            // TaskCount, FillCount or ReqCount rather than from the bound list.
            taskTab.BindDataContext(c => c.Count, (ContractDetailViewModel m) => m.TaskCount);
            fillTab.BindDataContext(c => c.Count, (ContractDetailViewModel m) => m.FillCount);
            requestTab.BindDataContext(c => c.Count, (ContractDetailViewModel m) => m.ReqCount);
            taskTab.BindDataContext(c => c.Visible, (ContractDetailViewModel m) => m.IsTaskListVisible);
            fillTab.BindDataContext(c => c.Visible, (ContractDetailViewModel m) => m.IsFillListVisible);
            requestTab.BindDataContext(c => c.Visible, (ContractDetailViewModel m) => m.IsRequestListVisible);
            title.BindDataContext(c => c.Text, (ContractDetailViewModel m) => m.Title);
        }

        protected override void OnLoad(EventArgs e)
        {
            // Add handlers are attached on load and detached in OnUnLoad, so a view that is loaded
            // again does not fire them twice.
            taskTab.AddClicked += TaskTab_AddClicked;
            fillTab.AddClicked += FillTab_AddClicked;
            requestTab.AddClicked += RequestTab_AddClicked;
            base.OnLoad(e);
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // When the secondary area becomes available, the three list tabs are passed to AddTab;
            // the secondary control stays hidden if there are no pages to show.
            if (propertyName == "SecondaryTabAvailable")
            {
                AddTab(taskTab, true, false);
                AddTab(fillTab, true, false);
                AddTab(requestTab, true, false);
                secondaryTabControl.Visible = base.SecondaryTabAvailable && secondaryTabControl.Pages.Count > 0;
            }
        }

        protected override void OnRefreshAttachments()
        {
            attachmentsTab.OnObjectChanged();
        }

        protected override void OnRegisterStrongHandler()
        {
            // The same five tabs appear here and in OnRemoveStrongHandlers, so every subscription
            // has a matching removal.
            taskTab.VisibleChanged += TabVisibleChanged;
            fillTab.VisibleChanged += TabVisibleChanged;
            requestTab.VisibleChanged += TabVisibleChanged;
            advancedTab.VisibleChanged += TabVisibleChanged;
            historyTab.VisibleChanged += TabVisibleChanged;
        }

        protected override void OnRemoveStrongHandlers()
        {
            taskTab.VisibleChanged -= TabVisibleChanged;
            fillTab.VisibleChanged -= TabVisibleChanged;
            requestTab.VisibleChanged -= TabVisibleChanged;
            advancedTab.VisibleChanged -= TabVisibleChanged;
            historyTab.VisibleChanged -= TabVisibleChanged;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            taskTab.AddClicked -= TaskTab_AddClicked;
            fillTab.AddClicked -= FillTab_AddClicked;
            requestTab.AddClicked -= RequestTab_AddClicked;
            base.OnUnLoad(e);
        }

        private void FillTab_AddClicked(object sender, EventArgs e)
        {
            // The internal option counts as enabled only if the fill settings, their _internal
            // block and its enabled flag all exist and are true; the null checks stop a missing
            // block from throwing.
            bool flag = PrilatixApp.Config.GlobalSettings.fill != null && PrilatixApp.Config.GlobalSettings.fill._internal != null && PrilatixApp.Config.GlobalSettings.fill._internal.enabled;
            ContextMenu contextMenu = new ContextMenu();
            // The menu gets at most two commands, one per fulfillment kind the user may create.
            if (Prilatix.Acl.Access(Prilatix.Acl.Modules.fulfillment_record_general, Prilatix.Acl.Action.Create))
            {
                Eto.Forms.Command command = new Eto.Forms.Command(async delegate
                {
                    Prilatix.BaseFill baseFill = await fillService.CreateInvoice(Prilatix.FillLink.Contract, Object.id_company, Object.id);
                    if (baseFill != null)
                    {
                        // The record opens modally when the sender is not a ListSection; otherwise
                        // the section's OpenModal setting decides.
                        await navigationService.OpenObject(baseFill, (!(sender is ListSection)) || ((ListSection)sender).OpenModal);
                    }
                })
                {
                    MenuText = Prilatix.Language.Translate("req_fulfillments_listControladd_lbl")
                };
                contextMenu.Items.Add(command);
            }
            if (Prilatix.Acl.Access(Prilatix.Acl.Modules.fulfillment_record_internal, Prilatix.Acl.Action.Create) && flag)
            {
                Eto.Forms.Command command2 = new Eto.Forms.Command(async delegate
                {
                    Prilatix.BaseFill baseFill = await fillService.CreateInternal(Prilatix.FillLink.Contract, 0, Object.id_company, Object.id);
                    if (baseFill != null)
                    {
                        await navigationService.OpenObject(baseFill, (!(sender is ListSection)) || ((ListSection)sender).OpenModal);
                    }
                })
                {
                    MenuText = Prilatix.Language.Translate("req_fulfillments_internalListControladd_lbl")
                };
                contextMenu.Items.Add(command2);
            }
            // With exactly one permitted kind, it runs straight away without showing a menu. With
            // none, nothing happens. With two, the menu opens at the clicked control.
            if (contextMenu.Items.Count == 1)
            {
                contextMenu.Items[0].Command.Execute(null);
            }
            else if (contextMenu.Items.Count > 1)
            {
                contextMenu.Show(sender as Control);
            }
        }

        /// <summary>
        /// async void, so an exception from the service or from navigation is not returned to the
        /// caller; a null result means nothing was created and nothing is opened.
        /// </summary>
        private async void RequestTab_AddClicked(object sender, EventArgs e)
        {
            Prilatix.Request request = await requestService.Create(Object.id_company, Object.id, 0, null);
            if (request != null)
            {
                await navigationService.OpenObject(request, (!(sender is ListSection)) || ((ListSection)sender).OpenModal);
            }
        }

        private async void TaskTab_AddClicked(object sender, EventArgs e)
        {
            // Links the new task to this contract by its id alone, where requests and fulfillments
            // also pass the company id.
            Prilatix.Task task = await taskService.Create(Prilatix.TaskLink.Contract, Object.id);
            if (task != null)
            {
                await navigationService.OpenObject(task, (!(sender is ListSection)) || ((ListSection)sender).OpenModal);
            }
        }

        /// <summary>
        /// Only a ContractManager is handled; any other manager leaves the subtitle unbound. Text
        /// and Enabled flow from the title field, and focus flows back to it.
        /// </summary>
        protected override void BindQuickFields(ObjectBaseManager value)
        {
            Prilatix.ContractManager contractManager = value as Prilatix.ContractManager;
            if (contractManager != null)
            {
                subTitle.TempBindings.Add(subTitle.Bind(c => c.Text, contractManager.Title.View, m => m.Data));
                subTitle.TempBindings.Add(subTitle.Bind(c => c.Enabled, contractManager.Title, m => m.ViewEnabled));
                FieldBase fieldBase = contractManager.Title.View as FieldBase;
                if (fieldBase != null)
                {
                    // OneWayToSource pushes the subtitle's focus state into the field's
                    // ValueHasFocus and never the other way.
                    subTitle.TempBindings.Add(subTitle.Bind(c => c.ValueHasFocus, fieldBase, m => m.ValueHasFocus, DualBindingMode.OneWayToSource));
                }
            }
        }

        /// <summary>
        /// Each temporary binding is unbound and removed from the subtitle's Bindings, then the
        /// list is cleared so the next BindQuickFields starts empty. The loop changes Bindings, not
        /// the TempBindings list it walks.
        /// </summary>
        protected override void UnbindQuickFields()
        {
            foreach (IBinding temp in subTitle.TempBindings)
            {
                temp.Unbind();
                subTitle.Bindings.Remove(temp);
            }
            subTitle.TempBindings.Clear();
        }
    }
}
