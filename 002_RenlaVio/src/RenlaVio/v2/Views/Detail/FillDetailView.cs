/*
 * Shows and edits one BaseFill record in a DetailView, with a FillDetailViewModel as its data
 * context. InitTabs builds five tab pages and binds them one-way to the view model's managers,
 * lists and flags. InitBottomToolbar lays out the bottom button row, including a complete button
 * shown only under a configuration and access check. OnLoad and OnUnLoad attach and detach the
 * click handlers, and OnRegisterStrongHandler and OnRemoveStrongHandlers do the same for tab
 * visibility handlers. A complete click may first ask about notifications, then CompleteRequest
 * saves the record and only after a successful save asks the view model to complete the request.
 */
using RenlaVio.Controls;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Services;
using Prilatix;
using static Prilatix.FormCell;
using Prilatix.Managers;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;


namespace RenlaVio.v2.Views.Detail
{
    /// <summary>
    /// Detail view for BaseFill objects; most layout and lifecycle calls are overrides that the
    /// DetailView base invokes.
    /// </summary>
    public class FillDetailView : DetailView
    {
        private RenlaVio.v2.Controls.Detail.AttachmentsTab attachmentsTab;

        /// <summary>
        /// Created in the constructor and used only to create internal fills from the internal fill
        /// tab.
        /// </summary>
        private IFillService fillService;

        private HistoryTab historyTab;

        private ListSection internalFillTab;

        private FormSection primaryTab;

        private FormSection secondaryTab;

        private RoundedImageButton completeButton;

        /// <summary>
        /// Accessed only through null-conditional calls, so binding and unbinding quick fields skip
        /// it while it is null.
        /// </summary>
        private ToolbarDbSelectField customerField;

        private ToolbarSelectField linkTypeField;

        private ToolbarDbSelectField linkValueField;

        private ToolbarLayout toolbarFieldsLayout;

        public override Prilatix.DbSetting.Id ColumnsConfigId
        {
            get
            {
                return Prilatix.DbSetting.Id.FillSelectedCols;
            }
        }

        public override string IconRef
        {
            get
            {
                return "menu_fulfilment1";
            }
        }

        /// <summary>
        /// Hides the base property with a typed view; yields null when the base object is not a
        /// BaseFill.
        /// </summary>
        public new Prilatix.BaseFill Object
        {
            get
            {
                return base.Object as Prilatix.BaseFill;
            }
            set
            {
                base.Object = value;
            }
        }

        /// <summary>
        /// Builds a relative link from the object's key, adding an internal segment for internal
        /// fills; for key K it gives "...fill/K/internal/?direct_link=true" or
        /// "...fill/Kdirect_link" form "...fill/K?direct_link=true". Object must be set, since it
        /// is dereferenced without a check.
        /// </summary>
        public override string WebRef
        {
            get
            {
                if (Object._internal)
                {
                    return "?env_hsm=1/#!/prilatix/fill/" + Object.Key + "/internal/?direct_link=true";
                }
                return "?env_hsm=1/#!/prilatix/fill/" + Object.Key + "?direct_link=true";
            }
        }

        protected override bool CanHandleFileCopy
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The same listing navigation flag is passed to both the base view and the new view model.
        /// </summary>
        public FillDetailView(bool _showListingNavigation = false) : base(_showListingNavigation)
        {
            base.DataContext = new RenlaVio.v2.ViewModels.Detail.FillDetailViewModel(_showListingNavigation);
            fillService = new FillService();
            // Closes the view once a save completes.
            base.CloseOnSave = true;
        }

        /// <summary>
        /// Appends a local file as an attachment, using the full path for both the file name and
        /// the download path.
        /// </summary>
        protected override void AddFile(string path)
        {
            // FileInfo.Length throws if the path does not name an existing file, so nothing is
            // added in that case.
            FileInfo fileInfo = new FileInfo(path);
            // The attachment list is created on first use, so a record with no files accepts its
            // first attachment.
            if (Object.files == null)
            {
                Object.files = new List<Prilatix.Attachment>();
            }
            Object.files.Add(new Prilatix.Attachment()
            {
                filename = path,
                downloadPath = path,
                filesize = fileInfo.Length
            });
        }

        /// <summary>
        /// Disposes the primary, secondary and internal fill sections built in InitTabs.
        /// </summary>
        protected override void DisposeTabs()
        {
            ((Eto.Widget)primaryTab).Dispose();
            ((Eto.Widget)secondaryTab).Dispose();
            ((Eto.Widget)internalFillTab).Dispose();
        }

        /// <summary>
        /// Opens a copy of the current fill through the navigation service, so changes made there
        /// do not touch this view's object; does nothing when no object is loaded.
        /// </summary>
        protected override void FullscreenButton_MouseUp(object sender, MouseEventArgs e)
        {
            if (Object != null)
            {
                navigationService.OpenObject<Prilatix.BaseFill>(CopyObject<Prilatix.BaseFill>(Object), true);
            }
        }

        /// <summary>
        /// Builds the tab pages, adds them to the primary tab control and binds each to the view
        /// model; the order of Pages.Add is the order the tabs appear.
        /// </summary>
        protected override void InitTabs()
        {
            primaryTab = new RenlaVio.v2.Controls.Detail.FormSection()
            {
                Text = Language.Translate("req_request_general"),
                Image = ResourcesManager.GetImage("ico-star")
            };
            secondaryTab = new RenlaVio.v2.Controls.Detail.FormSection()
            {
                Text = Language.Translate("custom_properties"),
                Image = ResourcesManager.GetImage("menu-advanced")
            };
            historyTab = new RenlaVio.v2.Controls.Detail.HistoryTab("fill")
            {
                Renderer = new RequestHistoryRenderer(),
                SupportSecondaryTab = false
            };
            // The history tab follows the view model's object one-way, so loading a new object
            // refreshes its history.
            historyTab.BindDataContext<RenlaVio.v2.Controls.Detail.HistoryTab, RenlaVio.v2.ViewModels.Detail.FillDetailViewModel, IDatabaseObject>((RenlaVio.v2.Controls.Detail.HistoryTab c) => c.Object, (RenlaVio.v2.ViewModels.Detail.FillDetailViewModel m) => m.Object, DualBindingMode.OneWay, null, null);
            internalFillTab = new ListSection()
            {
                Text = Language.Translate("req_internal_fulfillments_section"),
                Image = ResourcesManager.GetImage("s16.menu_fulfilment1"),
                CreateTitle = Language.Translate("main_add_ff"),
                CanCreateRecord = Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Create, false),
                SupportSecondaryTab = false
            };
            attachmentsTab = new RenlaVio.v2.Controls.Detail.AttachmentsTab(false);
            attachmentsTab.BindDataContext<RenlaVio.v2.Controls.Detail.AttachmentsTab, RenlaVio.v2.ViewModels.Detail.FillDetailViewModel, IDatabaseObject>((RenlaVio.v2.Controls.Detail.AttachmentsTab c) => c.Object, (RenlaVio.v2.ViewModels.Detail.FillDetailViewModel m) => m.Object, DualBindingMode.OneWay, null, null);
            primaryTabControl.Pages.Add(primaryTab);
            primaryTabControl.Pages.Add(secondaryTab);
            primaryTabControl.Pages.Add(internalFillTab);
            primaryTabControl.Pages.Add(attachmentsTab);
            primaryTabControl.Pages.Add(historyTab);
            // The general tab is selected first, whatever tab was active before.
            primaryTabControl.SelectedPage = primaryTab;
            // The form sections take their field managers from the view model; the secondary
            // binding uses the view model property name SecondaryTabManger as spelled.
            primaryTab.BindDataContext<RenlaVio.v2.Controls.Detail.FormSection, RenlaVio.v2.ViewModels.Detail.FillDetailViewModel, ObjectBaseManager>((RenlaVio.v2.Controls.Detail.FormSection c) => c.Manager, (RenlaVio.v2.ViewModels.Detail.FillDetailViewModel m) => m.PrimaryTabManager, DualBindingMode.OneWay, null, null);
            primaryTab.BindDataContext<RenlaVio.v2.Controls.Detail.FormSection, RenlaVio.v2.ViewModels.Detail.FillDetailViewModel, bool>((RenlaVio.v2.Controls.Detail.FormSection c) => c.IsLoading, (RenlaVio.v2.ViewModels.Detail.FillDetailViewModel m) => m.IsLoading, DualBindingMode.OneWay, false, false);
            secondaryTab.BindDataContext<RenlaVio.v2.Controls.Detail.FormSection, RenlaVio.v2.ViewModels.Detail.FillDetailViewModel, ObjectBaseManager>((RenlaVio.v2.Controls.Detail.FormSection c) => c.Manager, (RenlaVio.v2.ViewModels.Detail.FillDetailViewModel m) => m.SecondaryTabManger, DualBindingMode.OneWay, null, null);
            secondaryTab.BindDataContext<RenlaVio.v2.Controls.Detail.FormSection, RenlaVio.v2.ViewModels.Detail.FillDetailViewModel, bool>((RenlaVio.v2.Controls.Detail.FormSection c) => c.IsLoading, (RenlaVio.v2.ViewModels.Detail.FillDetailViewModel m) => m.IsLoading, DualBindingMode.OneWay, false, false);
            // The custom properties tab shows only while the view model reports the advanced tab
            // as visible.
            secondaryTab.BindDataContext<RenlaVio.v2.Controls.Detail.FormSection, RenlaVio.v2.ViewModels.Detail.FillDetailViewModel, bool>((RenlaVio.v2.Controls.Detail.FormSection c) => c.Visible, (RenlaVio.v2.ViewModels.Detail.FillDetailViewModel m) => m.IsAdvancedTabVisible, DualBindingMode.OneWay, false, false);
            internalFillTab.BindDataContext<RenlaVio.v2.Controls.Detail.ListSection, RenlaVio.v2.ViewModels.Detail.FillDetailViewModel, FilterCollection<IListItem>>((RenlaVio.v2.Controls.Detail.ListSection c) => c.Items, (RenlaVio.v2.ViewModels.Detail.FillDetailViewModel m) => m.InternalFills, DualBindingMode.OneWay, null, null);
            internalFillTab.BindDataContext<RenlaVio.v2.Controls.Detail.ListSection, RenlaVio.v2.ViewModels.Detail.FillDetailViewModel, int>((RenlaVio.v2.Controls.Detail.ListSection c) => c.Count, (RenlaVio.v2.ViewModels.Detail.FillDetailViewModel m) => m.InternalFillCount, DualBindingMode.OneWay, 0, 0);
            // Items, count and visibility of the internal fill list all follow the view model, so
            // the tab hides itself when IsInternalFillListVisible is false.
            internalFillTab.BindDataContext<RenlaVio.v2.Controls.Detail.ListSection, RenlaVio.v2.ViewModels.Detail.FillDetailViewModel, bool>((RenlaVio.v2.Controls.Detail.ListSection c) => c.Visible, (RenlaVio.v2.ViewModels.Detail.FillDetailViewModel m) => m.IsInternalFillListVisible, DualBindingMode.OneWay, false, false);
            title.BindDataContext<Eto.Forms.TextBox, RenlaVio.v2.ViewModels.Detail.FillDetailViewModel, string>((Eto.Forms.TextBox c) => c.Text, (RenlaVio.v2.ViewModels.Detail.FillDetailViewModel m) => m.Title, DualBindingMode.OneWay, null, null);
        }

        /// <summary>
        /// Replaces the bottom panel with a 35 pixel high transparent row of buttons aligned to the
        /// right.
        /// </summary>
        protected override void InitBottomToolbar()
        {
            bottomPanel = new DynamicLayout()
            {
                BackgroundColor = Colors.Transparent,
                Height = 35
            };
            completeButton = new RoundedImageButton(4, false)
            {
                Image = ResourcesManager.GetImage("s16.menu_request2"),
                Text = Language.Translate("save_and_complete_request"),
                BackgroundColor = PrilatixColors.NotificationBoxSuccess,
                TextColor = Colors.White,
                Height = 25,
                Padding = new Padding(4, 2, 8, 2),
                BoldHighlighted = false,
                Cursor = Cursors.Pointer
            };
            completeButton.ImageBorder.Padding = new Padding(1);
            // Bound against the base DetailViewModel, so the button is disabled while any base
            // operation keeps the model busy.
            completeButton.BindDataContext<RoundedImageButton, RenlaVio.v2.ViewModels.Detail.DetailViewModel, bool>((RoundedImageButton c) => c.Disabled, (RenlaVio.v2.ViewModels.Detail.DetailViewModel m) => m.IsBusy, DualBindingMode.OneWay, false, false);
            // Two-way, so a visibility change on the button is also written back to CanComplete.
            completeButton.BindDataContext<RoundedImageButton, RenlaVio.v2.ViewModels.Detail.FillDetailViewModel, bool>((RoundedImageButton c) => c.Visible, (RenlaVio.v2.ViewModels.Detail.FillDetailViewModel m) => m.CanComplete, DualBindingMode.TwoWay, false, false);
            completeButton.Margin(0, 0, 50, 0);
            bottomPanel.BeginVertical(new Padding(10, 0, 50, 0), new Size(5, 0), null, null);
            bottomPanel.BeginHorizontal(null);
            // The expanding space pushes the buttons that follow to the right edge.
            bottomPanel.AddSpace(true, false);
            // The complete button is placed only when fast solve is configured (non-null),
            // enabled, and readable under the ACL; otherwise it is built and bound but never
            // shown. The null check must come first, or reading enabled would throw.
            if (PrilatixApp.Config.GlobalSettings.request.fastSolveRequest != null && PrilatixApp.Config.GlobalSettings.request.fastSolveRequest.enabled && Acl.Access(Acl.Modules.request_fastsolverequest, Acl.Action.Read, false))
            {
                bottomPanel.AddCentered(completeButton, null, null, new bool?(false), new bool?(false), false, true);
            }
            // The refresh button is wrapped in a panel sized to the button before it is centered,
            // unlike the other buttons, which are added directly.
            bottomPanel.AddCentered(new Panel()
            {
                Content = refreshButton2,
                Size = refreshButton2.Size
            }, null, null, new bool?(false), new bool?(false), false, true);
            bottomPanel.AddCentered(saveButton2, null, null, new bool?(false), new bool?(false), false, true);
            bottomPanel.AddCentered(cancelButton2, null, null, new bool?(false), new bool?(false), false, true);
            bottomPanel.AddCentered(deleteButton2, null, null, new bool?(false), new bool?(false), false, true);
            bottomPanel.EndHorizontal();
            bottomPanel.EndVertical();
        }

        /// <summary>
        /// Handlers are attached before the base load runs; OnUnLoad removes the same pair.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            internalFillTab.AddClicked += new EventHandler(InternalFillTab_AddClicked);
            completeButton.Clicked += new EventHandler(CompleteButton_Clicked);
            base.OnLoad(e);
        }

        /// <summary>
        /// When fast solve notifications are on, a context menu asks whether to block or allow
        /// notifications; otherwise the request is completed with notifications blocked.
        /// </summary>
        private void CompleteButton_Clicked(object sender, EventArgs e)
        {
            if (PrilatixApp.Config.GlobalSettings.request.fastSolveRequest.notify)
            {
                ContextMenu contextMenu = new ContextMenu()
                {
                    Items =
                    {
                         new Eto.Forms.Command(new EventHandler<EventArgs>((object se2, EventArgs e2) =>
                         {
                             // Block notification passes true; allow notification passes false.
                             CompleteRequest(true);
                             return;
                         }))
                        {
                            MenuText = Language.Translate("block_notification")
                        },
                         new Eto.Forms.Command(new EventHandler<EventArgs>((object se2, EventArgs e2) =>
                         {
                             CompleteRequest(false);
                             return;
                         }))
                        {
                            MenuText = Language.Translate("allow_notification")
                        }
                    }
                };
                // The menu opens at the clicked control; completion happens only when an item is
                // chosen.
                contextMenu.Show(sender as Control);
                return;
            }
            CompleteRequest(true);
        }

        /// <summary>
        /// Recomputes secondary tab visibility when SecondaryTabAvailable changes: visible only if
        /// available and at least one page exists, so an empty tab control stays hidden.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == "SecondaryTabAvailable")
            {
                secondaryTabControl.Visible = (!base.SecondaryTabAvailable ? false : secondaryTabControl.Pages.Count > 0);
            }
        }

        /// <summary>
        /// Asks the attachments tab to reload from the current object after attachments change.
        /// </summary>
        protected override void OnRefreshAttachments()
        {
            attachmentsTab.OnObjectChanged();
        }

        /// <summary>
        /// Both tabs share one visibility handler; OnRemoveStrongHandlers must detach the same two
        /// subscriptions.
        /// </summary>
        protected override void OnRegisterStrongHandler()
        {
            internalFillTab.VisibleChanged += new EventHandler(TabVisibleChanged);
            historyTab.VisibleChanged += new EventHandler(TabVisibleChanged);
        }

        protected override void OnRemoveStrongHandlers()
        {
            // A new delegate for the same target and method compares equal, so these lines remove
            // the handlers added earlier.
            internalFillTab.VisibleChanged -= new EventHandler(TabVisibleChanged);
            historyTab.VisibleChanged -= new EventHandler(TabVisibleChanged);
        }

        protected override void OnUnLoad(EventArgs e)
        {
            internalFillTab.AddClicked -= new EventHandler(InternalFillTab_AddClicked);
            completeButton.Clicked -= new EventHandler(CompleteButton_Clicked);
            base.OnUnLoad(e);
        }

        /// <summary>
        /// Creates an internal fill linked to this fill's id and company, then opens it; nothing
        /// opens if the service returns null.
        /// </summary>
        private async void InternalFillTab_AddClicked(object sender, EventArgs e)
        {
            BaseFill copyObject = await fillService.CreateInternal(FillLink.Company, Object.id, Object.company_id, 0);
            if (copyObject != null)
            {
                // Opens modally per the list section's OpenModal setting, or modally by default
                // when the sender is not a ListSection.
                await navigationService.OpenObject<BaseFill>(copyObject, (sender as ListSection)?.OpenModal ?? true);
            }
        }

        /// <summary>
        /// Binds the toolbar quick fields only for a BaseFillManager; other managers leave them
        /// untouched.
        /// </summary>
        protected override void BindQuickFields(ObjectBaseManager value)
        {
            if (value as BaseFillManager != null)
            {
                // The subtitle shows the description view's data one-way and is disabled, so it
                // cannot be edited here; the binding is kept in TempBindings so UnbindQuickFields
                // can remove it.
                subTitle.TempBindings.Add(subTitle.Bind<RenlaVio.v2.Controls.TextBox, IView, object>((RenlaVio.v2.Controls.TextBox c) => c.Text, (value as BaseFillManager).Description.View, (IView m) => m.Data, DualBindingMode.OneWay));
                subTitle.Enabled = false;
                customerField?.Bind((value as BaseFillManager).Customer);
                linkValueField?.Bind((value as BaseFillManager).LinkValue);
                linkTypeField?.Bind((value as BaseFillManager).LinkType);
            }
        }

        /// <summary>
        /// Reverses BindQuickFields: each temporary subtitle binding is detached and removed from
        /// the control's bindings.
        /// </summary>
        protected override void UnbindQuickFields()
        {
            foreach (IBinding tempBinding in subTitle.TempBindings)
            {
                tempBinding.Unbind();
                subTitle.Bindings.Remove(tempBinding);
            }
            // Cleared after the loop, because removing items from TempBindings while iterating it
            // would throw.
            subTitle.TempBindings.Clear();
            customerField?.UnbindField();
            linkValueField?.UnbindField();
            linkTypeField?.UnbindField();
        }

        /// <summary>
        /// Completes the request behind this fill: it saves first and stops if the save fails, then
        /// calls FastComplete and shows any returned message for 5000 ms in the error or success
        /// colour. Does nothing if the data context is not a FillDetailViewModel.
        /// </summary>
        private async void CompleteRequest(bool blockNotify)
        {
            object dataContext = base.DataContext;
            RenlaVio.v2.ViewModels.Detail.FillDetailViewModel viewModel = dataContext as RenlaVio.v2.ViewModels.Detail.FillDetailViewModel;
            if (viewModel != null)
            {
                // Completion runs only on a saved record, so unsaved edits are never lost or
                // skipped by the completion.
                if (!(await SaveToServer(true)))
                {
                    return;
                }
                RenlaVio.v2.Services.SaveReponse<Prilatix.Request> prilatixResponse = await viewModel.FastComplete(viewModel.Request, blockNotify);
                if (!prilatixResponse.Success)
                {
                    // A failure with an empty message shows no notification.
                    if (!string.IsNullOrEmpty(prilatixResponse.Message))
                    {
                        await notificationBox.ShowMessage(prilatixResponse.Message, PrilatixColors.NotificationBoxError, Colors.White, 5000, true);
                    }
                }
                else if (!string.IsNullOrEmpty(prilatixResponse.Message))
                {
                    await notificationBox.ShowMessage(prilatixResponse.Message, PrilatixColors.NotificationBoxSuccess, Colors.White, 5000, true);
                }
            }
        }
    }
}
