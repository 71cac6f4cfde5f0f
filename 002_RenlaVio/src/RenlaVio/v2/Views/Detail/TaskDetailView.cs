/*
 * Shows a task record inside the detail view shell. It builds four tabs (general form,
 * fulfillments list, attachments and history) and binds each one to the TaskDetailViewModel
 * created in the constructor. The fulfillments list's add button offers to create invoice or
 * internal fulfillments, and files can be attached to the task. InitTabs must run before OnLoad,
 * OnUnLoad and the strong-handler methods, because those use the tab fields it assigns. Subtitle
 * quick-field bindings are collected in TempBindings so that UnbindQuickFields can undo exactly
 * those bindings.
 */
using Prilatix;
using Prilatix.Managers;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.Services;
using RenlaVio.v2.ViewModels;
using RenlaVio.v2.ViewModels.Detail;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using FormField = RenlaVio.v2.Views.FormField;

namespace RenlaVio.v2.Views.Detail
{
    public class TaskDetailView: DetailView
    {
        AttachmentsTab attachmentsTab;
        IFillService fillService;
        ListSection fillTab;
        HistoryTab historyTab;
        FormSection primaryTab;

        public override Prilatix.DbSetting.Id ColumnsConfigId => Prilatix.DbSetting.Id.TaskSelectedCols;
        public override string IconRef => "menu_task1";
        /// <summary>
        /// Hides the base Object with a typed accessor. The getter uses an "as" cast, so it returns
        /// null when the base object is not a Prilatix.Task.
        /// </summary>
        public new Prilatix.Task Object
        {
            get => base.Object as Prilatix.Task;
            set => base.Object = value;
        }
        /// <summary>
        /// Direct link to built-in MD
        /// </summary>
        public override string WebRef => "?env_hsm=1/#!/cdesk/task/" + Object.Key + "?direct_link=true";
        protected override bool CanHandleFileCopy => true;

        /// <summary>
        /// The view model gets the same listing-navigation flag that is passed to the base class.
        /// </summary>
        public TaskDetailView(bool _showListingNavigation = false) : base (_showListingNavigation)
        {
            DataContext = new TaskDetailViewModel(_showListingNavigation);
            fillService = new FillService();
        }

        /// <summary>
        /// The full path is stored both as filename and as downloadPath. FileInfo.Length throws
        /// when the path does not name an existing file, and that happens before anything is added
        /// to the list.
        /// </summary>
        protected override void AddFile(string path)
        {
            FileInfo fi = new FileInfo(path);

            // The files list is created on first use, so the first attachment works even when the
            // task came without a list.
            if (Object.files == null)
            {
                Object.files = new List<Attachment>();
            }

            Object.files.Add(new Attachment()
            {
                filename = path,
                downloadPath = path,
                filesize = fi.Length,
            });
        }

        protected override void DisposeTabs()
        {
            primaryTab.Dispose();
            fillTab.Dispose();
        }

        /// <summary>
        /// Opens a copy of the current task rather than the instance this view is editing, and does
        /// nothing when no task is loaded.
        /// </summary>
        protected override void FullscreenButton_MouseUp(object sender, MouseEventArgs e)
        {
            if (Object != null)
            {
                navigationService.OpenObject(CopyObject(Object), true);
            }
        }

        protected override void InitTabs()
        {
            primaryTab = new FormSection
            {
                Text = Language.Translate("req_request_general"),
                Image = ResourcesManager.GetImage("ico-star"),
            };

            // Creating is offered when the user may create either a regular or an internal
            // fulfillment record.
            fillTab = new ListSection
            {
                Text = Language.Translate("req_fulfillments_section"),
                Image = ResourcesManager.GetImage("s16.menu_fulfilment1"),
                CreateTitle = Language.Translate("main_add_ff"),
                CanCreateRecord = Acl.Access(Acl.Modules.fulfillment_record, Acl.Action.Create, false) || Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Create, false)
            };

            historyTab = new HistoryTab("task")
            {
                Renderer = new RequestHistoryRenderer()
            };
            // History and attachments both follow the view model's Object, so they refresh when a
            // different task is shown.
            historyTab.BindDataContext(c => c.Object, (TaskDetailViewModel m) => m.Object);

            attachmentsTab = new AttachmentsTab(false);
            attachmentsTab.BindDataContext(c => c.Object, (TaskDetailViewModel m) => m.Object);

            // Page order is general, fulfillments, attachments, history, with the general page
            // selected first.
            primaryTabControl.Pages.Add(primaryTab);
            primaryTabControl.Pages.Add(fillTab);
            primaryTabControl.Pages.Add(attachmentsTab);
            primaryTabControl.Pages.Add(historyTab);
            primaryTabControl.SelectedPage = primaryTab;

            primaryTab.BindDataContext(c => c.Manager, (TaskDetailViewModel m) => m.PrimaryTabManager);
            primaryTab.BindDataContext(c => c.IsLoading, (TaskDetailViewModel m) => m.IsLoading);

            // Items, count and visibility of the fulfillments list all come from the view model,
            // not from this view.
            fillTab.BindDataContext(c => c.Items, (TaskDetailViewModel m) => m.Fills);
            fillTab.BindDataContext(c => c.Count, (TaskDetailViewModel m) => m.FillCount);
            fillTab.BindDataContext(c => c.Visible, (TaskDetailViewModel m) => m.IsFillListVisible);

            title.BindDataContext(c => c.Text, (TaskDetailViewModel m) => m.Title);
        }

        protected override void OnLoad(EventArgs e)
        {
            // Subscribed here and removed in OnUnLoad, so the handler is not attached twice when
            // the view is loaded again.
            fillTab.AddClicked += FillTab_AddClicked;

            base.OnLoad(e);
        }


        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            switch (propertyName)
            {
                // Each change of SecondaryTabAvailable passes fillTab to AddTab. The secondary
                // control is shown only when it is available and holds pages, so if it is
                // available but has no pages it stays hidden.
                case nameof(SecondaryTabAvailable):
                    AddTab(fillTab, true, false);

                    secondaryTabControl.Visible = SecondaryTabAvailable && secondaryTabControl.Pages.Count > 0;
                    break;
            }
        }

        protected override void OnRefreshAttachments()
        {
            attachmentsTab.OnObjectChanged();
        }

        protected override void OnRegisterStrongHandler()
        {
            // These handlers are added and removed in matching pairs with OnRemoveStrongHandlers.
            fillTab.VisibleChanged += TabVisibleChanged;
            historyTab.VisibleChanged += TabVisibleChanged;
        }

        protected override void OnRemoveStrongHandlers()
        {
            fillTab.VisibleChanged -= TabVisibleChanged;
            historyTab.VisibleChanged -= TabVisibleChanged;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            fillTab.AddClicked -= FillTab_AddClicked;

            base.OnUnLoad(e);
        }

        public void FillTab_AddClicked(object sender, EventArgs e)
        {
            // Falls back to false when the fill section, its internal settings or the enabled flag
            // are missing from the global settings.
            bool intDispEnabled = PrilatixApp.Config.GlobalSettings.fill?._internal?.enabled ?? false;

            ContextMenu menu = new ContextMenu();

            if (Acl.Access(Acl.Modules.fulfillment_record_general, Acl.Action.Create))
            {
                var invCreate = new Eto.Forms.Command(async (s, args) =>
                {
                    // The new record is opened only when the service returns one. It opens modally
                    // unless the sender is a ListSection whose OpenModal is false.
                    var newFill = await fillService.CreateInvoice(FillLink.Task, Object.company_id, Object.id);

                    if (newFill != null)
                    {
                        await navigationService.OpenObject(newFill, (sender as ListSection)?.OpenModal ?? true);
                    }
                })
                {
                    MenuText = Language.Translate("req_fulfillments_listControladd_lbl"),
                };

                // Both commands are inserted at index 0, so when both are allowed the internal
                // command ends up first in the menu.
                menu.Items.Add(invCreate, 0);
            }

            if (Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Create) && intDispEnabled)
            {
                var disposalCreate = new Eto.Forms.Command(async (s, args) =>
                {
                    var newFill = await fillService.CreateInternal(FillLink.Task, 0, Object.company_id, Object.id);

                    if (newFill != null)
                    {
                        await navigationService.OpenObject(newFill, (sender as ListSection)?.OpenModal ?? true);
                    }
                })
                {
                    MenuText = Language.Translate("req_fulfillments_internalListControladd_lbl"),
                };

                menu.Items.Add(disposalCreate, 0);
            }

            // With one allowed action, it runs directly with no menu. With none, the click does
            // nothing.
            if (menu.Items.Count == 1)
            {
                menu.Items[0].Command.Execute(null);
            }
            else if (menu.Items.Count > 1)
            {
                menu.Show(sender as Control);
            }
        }

        void SetSecondaryTabControlHidden()
        {
            secondaryTabControl.Visible = false;

            secondaryTabControl.Pages.Remove(fillTab);

            if (!primaryTabControl.Pages.Contains(fillTab))
            {
                primaryTabControl.Pages.Add(fillTab);
            }
        }

        void SetSecondaryTabControlVisible()
        {
            secondaryTabControl.Visible = true;

            primaryTabControl.Pages.Remove(fillTab);

            if (!secondaryTabControl.Pages.Contains(fillTab))
            {
                secondaryTabControl.Pages.Add(fillTab);
            }
        }

        protected override void BindQuickFields(ObjectBaseManager value)
        {
            // Only a TaskManager supplies the Title field. For other managers nothing is bound,
            // and UnbindQuickFields then has nothing to undo.
            if (value is Prilatix.TaskManager taskMgr)
            {
                subTitle.TempBindings.Add(subTitle.Bind(c => c.Text, taskMgr.Title.View, m => m.Data));
                subTitle.TempBindings.Add(subTitle.Bind(c => c.Enabled, taskMgr.Title, m => m.ViewEnabled));

                if (taskMgr.Title.View is FormField.FieldBase fieldBase)
                {
                    // OneWayToSource pushes the subtitle's focus state into the field, and never
                    // the other way.
                    subTitle.TempBindings.Add(subTitle.Bind(c => c.ValueHasFocus, fieldBase, m => m.ValueHasFocus, DualBindingMode.OneWayToSource));
                }
            }
        }

        protected override void UnbindQuickFields()
        {
            // Each temporary binding is unbound and also removed from the control's Bindings. The
            // list is cleared only after the loop, because removing items while iterating would
            // throw.
            foreach (var item in subTitle.TempBindings)
            {
                item.Unbind();
                subTitle.Bindings.Remove(item);
            }
            subTitle.TempBindings.Clear();
        }
    }
}
