/*
 * Builds the detail view for one Prilatix.Request and wires each control to a
 * RequestDetailViewModel held in DataContext. The overridden DetailView hooks InitTabs,
 * InitToolbar and InitBottomToolbar create the tab sections, the header toolbar and the bottom
 * action bar. They must run before OnLoad, which attaches handlers to controls those hooks create;
 * OnUnLoad detaches the same handlers. InitToolbar builds one of two headers: a standalone one
 * with an editable title box and quick toolbar fields, or a compact one used with listing
 * navigation. The add handlers create related tasks, fulfillments, work orders or request
 * relations through service instances and open them through navigationService. OnPropertyChanged
 * restyles or rearranges controls when IsInternal, Object or SecondaryTabAvailable changes.
 */
using Prilatix;
using static Prilatix.Enums;
using RenlaVio.Controls;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.Dialogs;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Services;
using RenlaVio.v2.ViewModels.Detail;
using RenlaVio.v2.Views.FormField;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Controls_TextBox = RenlaVio.v2.Controls.TextBox;

namespace RenlaVio.v2.Views.Detail
{
    public class RequestDetailView : DetailView
    {
        /// <summary>
        /// Backing field for IsInternal; the constructor binds it to the view model's IsInternal,
        /// so it follows the model.
        /// </summary>
        private bool _isInternal;
        private FormSection advancedTab;
        /// <summary>
        /// The three notification toggles: InitToolbar binds their SelectedValue to AllNotif,
        /// CustomerNotif and SmsNotif on the view model.
        /// </summary>
        private ReqNotifyButton allNotif;
        private ReqAttachmentsTab attachmentsTab;
        private RoundedImageButton completeButton;
        private ReqNotifyButton cusNotif;
        private DiscussionSection discussionTab;
        private IFillService fillService;
        private ListSection fillTab;
        private HistoryTab historyTab;
        /// <summary>
        /// Shown next to the title only while the view model reports the request as internal.
        /// </summary>
        private Label internalLbl;
        private FormSection primaryTab;
        private ListSection reqRelTab;
        private IRequestService requestService;
        private ReqNotifyButton smsNotif;
        /// <summary>
        /// Created only in the listing-navigation header, so it stays null in the standalone
        /// header; SetToolbarIcons checks it before use.
        /// </summary>
        private ImageView statusIcon;
        private ImageView notificationReceivers;
        /// <summary>
        /// subTitle2 and title2 exist only in the standalone header and stay null otherwise, which
        /// is why later code tests subTitle2 for null before touching it.
        /// </summary>
        private Controls_TextBox subTitle2;
        private ITaskService taskService;
        private ListSection taskTab;
        private Eto.Forms.TextBox title2;

        private IWorkOrderService woService;
        private ListSection woTab;
        private ListSection ciTab;

        /// <summary>
        /// Quick toolbar fields, created only in the standalone header. BindQuickFields,
        /// UnbindQuickFields and OnKeyUp use null checks on them so the listing layout works
        /// without them.
        /// </summary>
        private ToolbarDbSelectField customerField;
        private ToolbarSelectField statusField;
        private ToolbarSelectField priorityField;
        private ToolbarSelectField solverGroupField;
        private ToolbarSelectField solverField;
        private ToolbarDatetimeField reactionField;
        private ToolbarDatetimeField completionFromField;
        private ToolbarDatetimeField completionToField;
        /// <summary>
        /// Holds the quick fields in two rows; its visibility follows ToolbarFieldsVisible on the
        /// view model.
        /// </summary>
        private ToolbarLayout toolbarFieldsLayout;

        public override DbSetting.Id ColumnsConfigId => Prilatix.DbSetting.Id.RequestSelectedColumns;

        public override String IconRef => "menu_request1";

        public bool IsInternal
        {
            get { return _isInternal; }
            // Raises a property change only when the value really changes, so the bottom panel is
            // recoloured once per change rather than on every assignment.
            set
            {
                if (_isInternal != value)
                {
                    _isInternal = value;
                    OnPropertyChanged();
                }
            }
        }

        public AttachmentsTab AttachmentsTab => attachmentsTab;

        public new Prilatix.Request Object
        {
            // Re-types base.Object: the getter yields null when the base object is not a
            // Prilatix.Request, so members that dereference it without a check need a request to
            // be loaded.
            get { return base.Object as Prilatix.Request; }
            set { base.Object = value; }
        }

        /// <summary>
        /// Appends the request's Key to a fixed relative path; reading it while Object is null
        /// throws.
        /// </summary>
        public override string WebRef => "?env_hsm=1/#!/cdesk/request/" + Object.Key + "?direct_link=true";

        /// <summary>
        /// Tells the base view that copied files are accepted; each incoming path reaches AddFile.
        /// </summary>
        protected override bool CanHandleFileCopy => true;

        public RequestDetailView(bool _showListingNavigation = false) : base(_showListingNavigation)
        {
            // The view model is created first so that the IsInternal binding below has a
            // DataContext to attach to.
            this.DataContext = new RequestDetailViewModel(_showListingNavigation);
            // Plain service instances, used later by the add handlers to create related records.
            taskService = new TaskService();
            fillService = new FillService();
            woService = new WorkOrderService();
            requestService = new RequestService();

            // Links this view's IsInternal to the view model's IsInternal, so each model change
            // reaches the setter and, through it, OnPropertyChanged.
            this.BindDataContext(
                c => c.IsInternal,
                (RequestDetailViewModel m) => m.IsInternal
            );
        }

        /// <summary>
        /// Records a local file as an attachment on the request. The full path serves as both
        /// filename and download path, and the size comes from FileInfo.Length, which throws
        /// FileNotFoundException when the path does not exist.
        /// </summary>
        protected override void AddFile(string path)
        {
            FileInfo file = new FileInfo(path);
            // The attachment list is created lazily on the first added file, so a request that
            // arrives with a null list still accepts files.
            if (Object.files == null)
            {
                Object.files = new List<Attachment>();
            }
            Object.files.Add(new Attachment
            {
                filename = path,
                downloadPath = path,
                filesize = file.Length
            });
        }

        protected override void DisposeTabs()
        {
            // The quick-field and subtitle bindings are removed first, then the sections built in
            // InitTabs are disposed; the sections are used without null checks, so InitTabs must
            // have run.
            UnbindQuickFields();

            primaryTab.Dispose();
            advancedTab.Dispose();
            discussionTab.Dispose();
            taskTab.Dispose();
            fillTab.Dispose();
            woTab.Dispose();
            reqRelTab.Dispose();
        }

        protected override void FullscreenButton_MouseUp(object sender, MouseEventArgs e)
        {
            // Does nothing while no request is loaded; otherwise it passes the result of
            // CopyObject, not the shown instance, to OpenObject with true.
            if (Object != null)
            {
                navigationService.OpenObject(this.CopyObject<Prilatix.Request>(Object), true);
            }
        }

        /// <summary>
        /// Builds the bottom row: an expanding space first pushes the optional complete button and
        /// the refresh, save, delete and cancel buttons to the right.
        /// </summary>
        protected override void InitBottomToolbar()
        {
            bottomPanel = new DynamicLayout()
            {
                BackgroundColor = Colors.Transparent,
                Height = 35,
            };

            completeButton = new RoundedImageButton(4, false)
            {
                Image = ResourcesManager.GetImage("s16.menu_request2"),
                Text = Language.Translate("complete"),
                BackgroundColor = PrilatixColors.NotificationBoxSuccess,
                TextColor = Colors.White,
                Height = 25,
                Padding = new Padding(4, 2, 8, 2),
                BoldHighlighted = false,
                Cursor = Cursors.Pointer
            };
            completeButton.ImageBorder.Padding = 1;
            // Disabled follows IsBusy, so the button cannot start a second completion while the
            // model is busy; visibility follows CanComplete one way only.
            completeButton.BindDataContext(c => c.Disabled, (DetailViewModel m) => m.IsBusy);
            completeButton.BindDataContext(c => c.Visible, (RequestDetailViewModel m) => m.CanComplete, DualBindingMode.OneWay);
            completeButton.Margin(0, 0, 50, 0);

            bottomPanel.BeginVertical(new Padding(10, 0, 50, 0), new Size(5, 0));
            bottomPanel.BeginHorizontal();
            bottomPanel.AddSpace(true, false);

            // The complete button is placed only when fast-solve is configured and enabled
            // globally and the user may read the fast-solve module; otherwise it is created and
            // bound but not placed in the layout. The null test comes first so that enabled is
            // never read from a missing setting.
            if (PrilatixApp.Config.GlobalSettings.request.fastSolveRequest != null && PrilatixApp.Config.GlobalSettings.request.fastSolveRequest.enabled && Acl.Access(Acl.Modules.request_fastsolverequest, Acl.Action.Read, false))
            {
                bottomPanel.AddCentered(completeButton, null, null, false, false, false, true);
            }
            // refreshButton2 is wrapped in a Panel sized to the button itself.
            bottomPanel.AddCentered(new Panel() { Content = refreshButton2, Size = refreshButton2.Size }, null, null, false, false, false, true);
            bottomPanel.AddCentered(saveButton2, null, null, false, false, false, true);
            bottomPanel.AddCentered(deleteButton2, null, null, false, false, false, true);
            bottomPanel.AddCentered(cancelButton2, null, null, false, false, false, true);

            bottomPanel.EndHorizontal();
            bottomPanel.EndVertical();
        }

        /// <summary>
        /// Creates every tab section and adds it to primaryTabControl in display order, then binds
        /// each one to the view model: Items and Count for the list sections, Visible for those
        /// that can hide, and Manager and IsLoading for the two form sections.
        /// </summary>
        protected override void InitTabs()
        {
            title.BindDataContext(c => c.Text, (RequestDetailViewModel m) => m.Title);

            primaryTab = new FormSection()
            {
                Text = Language.Translate("req_request_general"),
                Image = ResourcesManager.GetImage("ico-star")
            };

            advancedTab = new FormSection()
            {
                Text = Language.Translate("custom_properties"),
                Image = ResourcesManager.GetImage("menu-advanced")
            };

            discussionTab = new DiscussionSection(true)
            {
                Text = Language.Translate("req_discussion_section"),
                Image = ResourcesManager.GetImage("s16.menu_discussion1")
            };


            // The history tab is given a request-specific renderer, and its Object follows the
            // view model's Object.
            historyTab = new HistoryTab("request")
            {
                Renderer = new Prilatix.Managers.RequestHistoryRenderer()
            };
            historyTab.BindDataContext(c => c.Object, (RequestDetailViewModel m) => m.Object);

            attachmentsTab = new ReqAttachmentsTab(false);
            attachmentsTab.BindDataContext(c => c.Object, (RequestDetailViewModel m) => m.Object);
            // The attachments tab shares IsRelatedDiscssionEnabled with the discussion tab's
            // ShowRelatedDiscussion checkbox bound below, so toggling one affects both.
            attachmentsTab.BindDataContext(c => c.IsRelatedDiscssionEnabled, (RequestDetailViewModel m) => m.IsRelatedDiscssionEnabled);

            taskTab = new ListSection()
            {
                Text = Language.Translate("cdesk_task_lbl"),
                Image = ResourcesManager.GetImage("s16.menu_task1"),
                CreateTitle = Language.Translate("req_task_add_lbl"),
                CanCreateRecord = Acl.Access(Acl.Modules.task_record, Acl.Action.Create, false)
            };

            fillTab = new ListSection()
            {
                Text = Language.Translate("req_fulfillments_section"),
                Image = ResourcesManager.GetImage("s16.menu_fulfilment1"),
                CreateTitle = Language.Translate("main_add_ff"),
                CanCreateRecord = Acl.Access(Acl.Modules.fulfillment_record, Acl.Action.Create, false) || Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Create, false)
            };

            woTab = new ListSection()
            {
                Text = Language.Translate("cdesk_work_orders_lbl"),
                Image = ResourcesManager.GetImage("s16.menu_work1"),
                CreateTitle = Language.Translate("cdesk_add_wo"),
                CanCreateRecord = Acl.Access(Acl.Modules.request_workorder_record, Acl.Action.Create, false)
            };

            reqRelTab = new ListSection()
            {
                Text = Language.Translate("request_to_request_relations"),
                Image = ResourcesManager.GetImage("s16.menu_request1"),
                CanCreateRecord = true,
                SupportSecondaryTab = false
            };

            ciTab = new ListSection()
            {
                Text = Language.Translate("req_section_object"),
                Image = ResourcesManager.GetImage("s16.menu_cmdb1"),
                CanCreateRecord = false,
                SupportSecondaryTab = true
            };

            // The page order here is the tab order the user sees; the general form section is
            // selected first.
            primaryTabControl.Pages.Add(primaryTab);
            primaryTabControl.Pages.Add(advancedTab);
            primaryTabControl.Pages.Add(taskTab);
            primaryTabControl.Pages.Add(fillTab);
            primaryTabControl.Pages.Add(woTab);
            primaryTabControl.Pages.Add(reqRelTab);
            primaryTabControl.Pages.Add(ciTab);
            primaryTabControl.Pages.Add(discussionTab);
            primaryTabControl.Pages.Add(attachmentsTab);
            primaryTabControl.Pages.Add(historyTab);

            primaryTabControl.SelectedPage = primaryTab;

            primaryTab.BindDataContext(c => c.Manager, (RequestDetailViewModel m) => m.PrimaryTabManager);
            primaryTab.BindDataContext(c => c.IsLoading, (RequestDetailViewModel m) => m.IsLoading);
            // The second form section gets its own manager from SecondaryTabManger and can be
            // hidden through IsAdvancedTabVisible.
            advancedTab.BindDataContext(c => c.Manager, (RequestDetailViewModel m) => m.SecondaryTabManger);
            advancedTab.BindDataContext(c => c.IsLoading, (RequestDetailViewModel m) => m.IsLoading);
            advancedTab.BindDataContext(c => c.Visible, (RequestDetailViewModel m) => m.IsAdvancedTabVisible);
            ciTab.BindDataContext(c => c.Items, (RequestDetailViewModel m) => m.ReqToCiRelations);
            taskTab.BindDataContext(c => c.Items, (RequestDetailViewModel m) => m.Tasks);
            fillTab.BindDataContext(c => c.Items, (RequestDetailViewModel m) => m.Fills);
            woTab.BindDataContext(c => c.Items, (RequestDetailViewModel m) => m.WorkOrders);
            reqRelTab.BindDataContext(c => c.Items, (RequestDetailViewModel m) => m.ReqToReqRelations);
            // Counts are bound two-way with 0 as the fallback value for both control and context,
            // so a missing view model shows zero instead of an empty badge.
            taskTab.BindDataContext(c => c.Count, (RequestDetailViewModel m) => m.TaskCount, DualBindingMode.TwoWay, 0, 0);
            fillTab.BindDataContext(c => c.Count, (RequestDetailViewModel m) => m.FillCount, DualBindingMode.TwoWay, 0, 0);
            woTab.BindDataContext(c => c.Count, (RequestDetailViewModel m) => m.WoCount, DualBindingMode.TwoWay, 0, 0);
            reqRelTab.BindDataContext(c => c.Count, (RequestDetailViewModel m) => m.ReqRelCount, DualBindingMode.TwoWay, 0, 0);
            ciTab.BindDataContext(c => c.Count, (RequestDetailViewModel m) => m.CiCount, DualBindingMode.TwoWay, 0, 0);
            ciTab.BindDataContext(c => c.Visible, (RequestDetailViewModel m) => m.IsCiListVisible);
            taskTab.BindDataContext(c => c.Visible, (RequestDetailViewModel m) => m.IsTaskListVisible);
            fillTab.BindDataContext(c => c.Visible, (RequestDetailViewModel m) => m.IsFillListVisible);
            woTab.BindDataContext(c => c.Visible, (RequestDetailViewModel m) => m.IsWorkOrderListVisible);
            reqRelTab.BindDataContext(c => c.Visible, (RequestDetailViewModel m) => m.IsReqRelationListVisible);
            discussionTab.BindDataContext(c => c.Visible, (RequestDetailViewModel m) => m.IsDiscssionVisible);
            // The checkbox inside the discussion tab writes straight into the view model flag that
            // the attachments tab also reads.
            discussionTab.ShowRelatedDiscussion.BindDataContext(c => c.Checked, (RequestDetailViewModel m) => m.IsRelatedDiscssionEnabled);

            discussionTab.BindDataContext(c => c.Request, (RequestDetailViewModel m) => m.Object);
        }

        /// <summary>
        /// Builds the header. With listing navigation off, it hides the base title and subtitle,
        /// builds the standalone header with quick fields and returns early; otherwise it builds
        /// the compact listing header below.
        /// </summary>
        protected override void InitToolbar()
        {
            allNotif = new ReqNotifyButton("notif-menu-users")
            {
                Cursor = Cursors.Pointer
            };
            cusNotif = new ReqNotifyButton("notif-menu-customer")
            {
                Cursor = Cursors.Pointer
            };
            smsNotif = new ReqNotifyButton("notif-menu-sms")
            {
                Cursor = Cursors.Pointer
            };

            // Clickable image that opens the notification receivers dialog; its MouseUp handler is
            // attached in OnLoad.
            notificationReceivers = new ImageView()
            {
                Image = ResourcesManager.GetImage("notif-menu-msg"),
                Cursor = Cursors.Pointer,
                ToolTip = Language.Translate("edit_notification_receivers")
            };

            allNotif.BindDataContext(c => c.SelectedValue, (RequestDetailViewModel m) => m.AllNotif);
            cusNotif.BindDataContext(c => c.SelectedValue, (RequestDetailViewModel m) => m.CustomerNotif);
            smsNotif.BindDataContext(c => c.SelectedValue, (RequestDetailViewModel m) => m.SmsNotif);
            // Only the customer and SMS toggles follow IsNotifEnabled; the all-users toggle stays
            // enabled.
            cusNotif.BindDataContext(c => c.Enabled, (RequestDetailViewModel m) => m.IsNotifEnabled);
            smsNotif.BindDataContext(c => c.Enabled, (RequestDetailViewModel m) => m.IsNotifEnabled);

            internalLbl = new Label()
            {
                Font = FormHelper.PoppinsSemiBold11,
                TextColor = PrilatixColors.RequestInternalText,
                Text = $"({Language.Translate("req_advanced_data_internal_lbl").ToLower()})",
                VerticalAlignment = VerticalAlignment.Center
            };
            internalLbl.BindDataContext(c => c.Visible, (RequestDetailViewModel m) => m.IsInternal);

            if (!isListingNavigation)
            {
                title.Visible = false;
                subTitle.Visible = false;

                // Read-only title box that selects all its text on focus, so the title can be
                // copied but not edited.
                title2 = new Eto.Forms.TextBox()
                {
                    Font = FormHelper.PoppinsRegular11,
                    TextColor = PrilatixColors.DefaultForeground,
                    ReadOnly = true,
                    AutoSelectMode = AutoSelectMode.Always,
                    Width = 200,
                };
                title2.Style = "MaterialDesignTextBoxBase";
                title2.SetPlainEditableStyle();

                subTitle2 = new Controls_TextBox()
                {
                    Font = FormHelper.PoppinsSemiBold11,
                    TextColor = PrilatixColors.Text1,
                    Height = 30,
                    CornerRadius = 4,
                };
                subTitle2.EnabledBackgroudnColor = PrilatixColors.HighlightColor;
                // Bound through the base DetailViewModel type, since Title is read from there.
                title2.BindDataContext(c => c.Text, (DetailViewModel m) => m.Title);

                var receiversPanel = new Panel() { Content = notificationReceivers, Size = controlIconSize, Padding = 4 };
                receiversPanel.SetBorder(PrilatixColors.DefaultBorder, 1, 3);

                // webLink and hamburger are base-class fields; both layouts assign them, each with
                // its own styling.
                webLink = new Panel
                {
                    Content = new ImageView { Image = ResourcesManager.GetImage("ico-web-link") },
                    Size = controlIconSize,
                    BackgroundColor = PrilatixColors.DefaultBorder,
                    Style = "rounded",
                    Padding = 0,
                    Cursor = Cursors.Pointer
                };

                hamburger = new Panel
                {
                    Content = new ImageView { Image = ResourcesManager.GetImage("notif-menu-menu") },
                    Size = controlIconSize,
                    BackgroundColor = PrilatixColors.DefaultBorder,
                    Style = "rounded",
                    Padding = 0,
                    Cursor = Cursors.Pointer
                };

                // The subtitle box expands to take the free width, and the icons after it keep
                // their natural size.
                var rightToolbar = new StackLayout()
                {
                    Spacing = 3,
                    Padding = new Padding(15, 0, 0, 0),
                    Orientation = Orientation.Horizontal,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    VerticalContentAlignment = VerticalAlignment.Top,
                    Items =
                    {
                        new StackLayoutItem() { Control = subTitle2, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center, Expand = true },
                        new StackLayoutItem() { Control = internalLbl, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center },
                        webLink,
                        receiversPanel,
                        allNotif,
                        cusNotif,
                        smsNotif,
                        hamburger
                    }
                };

                toolbarLayout.Spacing = new Size(3, 0);
                toolbarLayout.BeginVertical();
                toolbarLayout.BeginHorizontal();
                toolbarLayout.Add(title2, false, false);
                toolbarLayout.Add(rightToolbar, true, false);
                toolbarLayout.EndHorizontal();
                toolbarLayout.EndVertical();

                // Only the controls are created here; they are linked to the request's data in
                // BindQuickFields once a manager exists.
                customerField = new ToolbarDbSelectField()
                {
                    Icon = ResourcesManager.GetImage("ico-customer")
                };

                statusField = new ToolbarSelectField()
                {

                };

                priorityField = new ToolbarSelectField()
                {

                };

                solverGroupField = new ToolbarSelectField()
                {
                    Icon = ResourcesManager.GetImage("ico-users-form")
                };

                solverField = new ToolbarSelectField()
                {
                    Icon = ResourcesManager.GetImage("ico-solver")
                };

                reactionField = new ToolbarDatetimeField()
                {
                    Icon = ResourcesManager.GetImage("ico-date-response")
                };

                completionFromField = new ToolbarDatetimeField()
                {
                    Icon = ResourcesManager.GetImage("ico-date-from")
                };

                completionToField = new ToolbarDatetimeField()
                {
                    Icon = ResourcesManager.GetImage("ico-date-to")
                };

                // Starts hidden, and after that the bound ToolbarFieldsVisible value decides
                // whether it shows.
                toolbarFieldsLayout = new ToolbarLayout()
                {
                    Visible = false
                };

                toolbarFieldsLayout.FadeInPanel();
                toolbarFieldsLayout.BindDataContext(c => c.Visible, (RequestDetailViewModel m) => m.ToolbarFieldsVisible);

                // Two rows in one vertical section share columns, so cells of the second row line
                // up under the first.
                toolbarFieldsLayout.BeginVertical(new Padding(0, 5, 0, 0), new Size(5, 5));

                toolbarFieldsLayout.BeginHorizontal();
                toolbarFieldsLayout.Add(customerField, false, true);
                toolbarFieldsLayout.Add(statusField, false, true);
                // The third cell shows the solver-group field when the user may read solver group
                // and solver groups are in use; otherwise the solver field takes it. Example: with
                // use_solver_group false, row one reads customer, status, solver, reaction and a
                // completion field, and row two adds no solver.
                toolbarFieldsLayout.Add(Acl.Access(Acl.Modules.request_fields_solverGroupId, Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.request.use_solver_group ? solverGroupField : solverField, false, true);
                toolbarFieldsLayout.Add(reactionField, false, true);
                // When a start date is configured with a status above 0, completion-from takes row
                // one and completion-to moves to row two; otherwise only completion-to appears, in
                // row one.
                toolbarFieldsLayout.Add(PrilatixApp.Config.GlobalSettings.request.calendar_date_start != null && (int)PrilatixApp.Config.GlobalSettings.request.calendar_date_start.status > 0 ? completionFromField : completionToField, false, true);
                toolbarFieldsLayout.AddSpace(true, true);
                toolbarFieldsLayout.EndHorizontal();

                toolbarFieldsLayout.BeginHorizontal();
                // Leading space under customer, so priority sits under status, the solver under
                // solver group and completion-to under completion-from.
                toolbarFieldsLayout.AddSpace(false, true);
                toolbarFieldsLayout.Add(priorityField, false, true);
                // Null leaves the cell empty when the solver already occupies row one.
                toolbarFieldsLayout.Add(Acl.Access(Acl.Modules.request_fields_solverGroupId, Acl.Action.Read, false) && PrilatixApp.Config.GlobalSettings.request.use_solver_group ? solverField : null, false, true);
                toolbarFieldsLayout.AddSpace(false, true);
                toolbarFieldsLayout.Add(PrilatixApp.Config.GlobalSettings.request.calendar_date_start != null && (int)PrilatixApp.Config.GlobalSettings.request.calendar_date_start.status > 0 ? completionToField : null, false, true);
                toolbarFieldsLayout.AddSpace(true, false);
                toolbarFieldsLayout.EndHorizontal();

                toolbarFieldsLayout.EndVertical();

                // The quick fields are appended as a second vertical section under the title row.
                toolbarLayout.BeginVertical();
                toolbarLayout.Add(toolbarFieldsLayout, true, true);
                toolbarLayout.EndVertical();

                // Returns so that the compact listing header below is not built as well.
                return;
            }

            // Listing header: a small status icon next to the title, filled in by SetToolbarIcons.
            statusIcon = new ImageView()
            {
                Size = new Size(20, 20)
            };
            titleIconPanel.Content = statusIcon;
            // A width of -1 lets Eto size the title automatically.
            title.Width = -1;

            toolbarLayout.Spacing = new Size(3, 0);
            toolbarLayout.BeginHorizontal();
            toolbarLayout.Add(internalLbl, false, false);
            // The expanding space pushes the link, receivers and notification controls to the
            // right edge.
            toolbarLayout.AddSpace(true, null);
            toolbarLayout.Add(webLink = new Panel
            {
                Content = new ImageView { Image = ResourcesManager.GetImage("ico-web-link") },
                Size = controlIconSize,
                Cursor = Cursors.Pointer
            }, false, false);
            var notificationReceiversPanel = new Panel() { Content = notificationReceivers, Size = controlIconSize, Padding = 4 };
            notificationReceiversPanel.SetBorder(PrilatixColors.DefaultBorder, 1, 3);
            toolbarLayout.Add(notificationReceiversPanel, false, false);
            toolbarLayout.Add(allNotif, false, false);
            toolbarLayout.Add(cusNotif, false, false);
            toolbarLayout.Add(smsNotif, false, false);
            toolbarLayout.Add(hamburger = new Panel
            {
                Content = new ImageView { Image = ResourcesManager.GetImage("notif-menu-menu") },
                Size = controlIconSize,
                Cursor = Cursors.Pointer
            }, false, false);
            toolbarLayout.EndHorizontal();
        }

        protected override void OnLoad(EventArgs e)
        {
            // Handlers are attached here and removed in OnUnLoad, so they only live while the view
            // is loaded; the NotificationManager event is reached through the type, and if it were
            // left attached it would keep this view referenced.
            taskTab.AddClicked += TaskTab_AddClicked;
            fillTab.AddClicked += FillTab_AddClicked;
            woTab.AddClicked += WoTab_AddClicked;
            reqRelTab.AddClicked += ReqRelTab_AddClicked;
            completeButton.Clicked += CompleteButton_Clicked;
            notificationReceivers.MouseUp += NotificationReceivers_MouseUp;
            Prilatix.NotificationManager.RequestCompletionInvoked += requestCompletionInvoked;
            base.OnLoad(e);
        }

        /// <summary>
        /// Offline, it shows an information message and stops. Online, it opens the receivers
        /// dialog under the clicked image with its right edge aligned to the image's: a 300-wide
        /// dialog over a 20-wide icon is offset by -280 horizontally and by the image height
        /// vertically.
        /// </summary>
        private void NotificationReceivers_MouseUp(object sender, MouseEventArgs e)
        {
            if (!InternetAccess.HasInternetAccess)
            {
                MessageBox.Show(Language.Translate("cdesk_notification_offline_msg"), MessageBoxType.Information);
                return;
            }

            if (sender is ImageView img)
            {
                var dialog = new RequestNotificationReceiversDialog(Object);
                dialog.ShowRelativeTo(img, new Point(-(dialog.ClientSize.Width - img.Width), img.Height));
            }
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The base handler runs first, so base reactions have happened before the
            // request-specific ones below.
            base.OnPropertyChanged(propertyName);

            if (propertyName == nameof(SecondaryTabAvailable))
            {
                // When secondary tab availability changes, these sections go to AddTab with true,
                // and the discussion tab gets an extra true argument. The secondary tab control is
                // then shown only if secondary tabs are available and at least one page ended up
                // on it.
                AddTab(discussionTab, true, true);
                AddTab(woTab, true);
                AddTab(taskTab, true);
                AddTab(fillTab, true);
                AddTab(ciTab, true);
                AddTab(historyTab, true);

                secondaryTabControl.Visible = SecondaryTabAvailable && secondaryTabControl.Pages.Count > 0;
            }
            else if (propertyName == nameof(IsInternal))
            {
                // Internal requests tint the bottom bar; any other request gets a transparent bar.
                bottomPanel.BackgroundColor = IsInternal ? PrilatixColors.RequestInternal : Colors.Transparent;
            }
            else if (propertyName == nameof(Object))
            {
                // The restyling runs on the UI thread through Application.Instance.Invoke, so it
                // also works when Object is set from another thread.
                Application.Instance.Invoke(() =>
                {
                    // A request whose mobile_sync is New gets field-like colours and a border on
                    // its subtitle boxes; any other request, or none, gets transparent ones so the
                    // subtitle reads like a heading.
                    if (Object != null && Object.mobile_sync == ObjectStatus.New)
                    {
                        subTitle.DisabledBackgroundColor = PrilatixColors.FieldBackground;
                        subTitle.BackgroundColor = PrilatixColors.FieldBackground;
                        subTitle.DefaultBorderColor = PrilatixColors.FieldBorder;

                        if (subTitle2 != null)
                        {
                            subTitle2.DisabledBackgroundColor = PrilatixColors.FieldBackground;
                            subTitle2.BackgroundColor = PrilatixColors.FieldBackground;
                            subTitle2.DefaultBorderColor = PrilatixColors.FieldBorder;
                        }
                    }
                    else
                    {
                        subTitle.DisabledBackgroundColor = Colors.Transparent;
                        subTitle.BackgroundColor = Colors.Transparent;
                        subTitle.DefaultBorderColor = Colors.Transparent;

                        if (subTitle2 != null)
                        {
                            subTitle2.DisabledBackgroundColor = Colors.Transparent;
                            subTitle2.BackgroundColor = Colors.Transparent;
                            subTitle2.DefaultBorderColor = Colors.Transparent;
                        }
                    }

                    // Applies the border colour just chosen; subTitle2 is skipped when it does not
                    // exist.
                    subTitle.SetDefaultBorder();
                    subTitle2?.SetDefaultBorder();
                });
            }
        }

        protected override void OnRefreshAttachments()
        {
            // The attachments tab is refreshed first, then the primary manager is handed the same
            // object again with false, so both show the current file list.
            attachmentsTab.OnObjectChanged();

            primaryTab?.Manager?.SetObject(Object, false);
        }

        public void PickFile()
        {
            // The file picked through the attachments tab is followed by the same refresh as any
            // other attachment change.
            attachmentsTab.PickFile();
            OnRefreshAttachments();
        }

        /// <summary>
        /// Every section whose visibility can change reports to the same TabVisibleChanged handler;
        /// OnRemoveStrongHandlers detaches the same set.
        /// </summary>
        protected override void OnRegisterStrongHandler()
        {
            taskTab.VisibleChanged += TabVisibleChanged;
            fillTab.VisibleChanged += TabVisibleChanged;
            woTab.VisibleChanged += TabVisibleChanged;
            discussionTab.VisibleChanged += TabVisibleChanged;
            reqRelTab.VisibleChanged += TabVisibleChanged;
            historyTab.VisibleChanged += TabVisibleChanged;
            advancedTab.VisibleChanged += TabVisibleChanged;
            ciTab.VisibleChanged += TabVisibleChanged;
        }

        protected override void OnRemoveStrongHandlers()
        {
            taskTab.VisibleChanged -= TabVisibleChanged;
            advancedTab.VisibleChanged -= TabVisibleChanged;
            fillTab.VisibleChanged -= TabVisibleChanged;
            woTab.VisibleChanged -= TabVisibleChanged;
            discussionTab.VisibleChanged -= TabVisibleChanged;
            reqRelTab.VisibleChanged -= TabVisibleChanged;
            historyTab.VisibleChanged -= TabVisibleChanged;
            ciTab.VisibleChanged -= TabVisibleChanged;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            // Mirrors OnLoad handler for handler, including the NotificationManager event.
            taskTab.AddClicked -= TaskTab_AddClicked;
            fillTab.AddClicked -= FillTab_AddClicked;
            woTab.AddClicked -= WoTab_AddClicked;
            reqRelTab.AddClicked -= ReqRelTab_AddClicked;
            completeButton.Clicked -= CompleteButton_Clicked;
            notificationReceivers.MouseUp -= NotificationReceivers_MouseUp;

            Prilatix.NotificationManager.RequestCompletionInvoked -= requestCompletionInvoked;
            base.OnUnLoad(e);
        }

        /// <summary>
        /// Offers saving with notifications blocked only for a request whose mobile_sync is not New
        /// and whose three block flags add up to 0. Example: flags 0, 1 and 0 sum to 1, so the item
        /// is omitted.
        /// </summary>
        protected override void AddCustomHamburgerActions(ContextMenu menu)
        {
            if (Object.mobile_sync != ObjectStatus.New && (Object.notify_block + Object.notify_customer_block + Object.notify_sms_block) == 0)
            {
                // The command sets AllNotif to 1 on the view model before saving, so the save
                // sends that value; it then calls SaveToServer with true.
                var cmd = new Eto.Forms.Command(async (s, e) => {
                    if (DataContext is RequestDetailViewModel m)
                    {
                        m.AllNotif = 1;
                    }

                    await SaveToServer(true);
                })
                {
                    MenuText = Language.Translate("save_notify_blocked"),
                    Image = ResourcesManager.GetImage("ico-save-gray")
                };
                menu.Items.Add(cmd);
            }
        }

        protected override void SetToolbarIcons()
        {
            base.SetToolbarIcons();

            // The hosting window gets a blue title bar when the request is marked not_for_customer
            // or hidden_for_customer equal to 1, and the default bar otherwise.
            if (ParentWindow is DetailForm f && Object != null)
            {
                if (Object.not_for_customer == 1 || Object.hidden_for_customer == 1)
                {
                    f.Style = "blueTitleBar";
                }
                else
                {
                    f.Style = "defaultTitleBar";
                }
            }

            // Only the listing header has a status icon. The entry is the first status whose id is
            // an int equal to req_status: for req_status 3 the entry with id 3 is chosen, and
            // entries with non-int ids are skipped. With no match the icon and tooltip are
            // cleared.
            if (statusIcon != null && Object != null)
            {
                InovaObject obj = null;
                if (Object != null)
                    obj = Prilatix.EnumManager.RequestStatuses(Object.req_status).FirstOrDefault(arg => arg.id is int && (int)arg.id == Object.req_status);

                if (obj != null)
                {
                    statusIcon.Image = obj.Image;
                    statusIcon.ToolTip = obj.Text;
                }
                else
                {
                    statusIcon.Image = null;
                    statusIcon.ToolTip = null;
                }
            }
        }

        /// <summary>
        /// Acts only for a RequestBasicManager. Each quick field is bound to the matching manager
        /// field; subtitle bindings are stored in TempBindings so UnbindQuickFields can remove
        /// exactly these when the manager changes.
        /// </summary>
        protected override void BindQuickFields(ObjectBaseManager manager)
        {
            if (manager is RequestBasicManager requestManager)
            {
                customerField?.Bind(requestManager.Customer);
                statusField?.Bind(requestManager.Status);
                priorityField?.Bind(requestManager.Priority);
                solverGroupField?.Bind(requestManager.SolverGroup);
                solverField?.Bind(requestManager.Solver);
                reactionField?.Bind(requestManager.Response);
                completionFromField?.Bind(requestManager.CompletionFrom);
                completionToField?.Bind(requestManager.Completion);
                subTitle.TempBindings.Add(subTitle.Bind(c => c.Text, requestManager.Title.View, m => m.Data));
                subTitle.TempBindings.Add(subTitle.Bind(c => c.Enabled, requestManager.Title, m => m.ViewEnabled));
                if (subTitle2 != null)
                {
                    subTitle2.TempBindings.Add(subTitle2.Bind(c => c.Text, requestManager.Title.View, m => m.Data));
                    subTitle2.TempBindings.Add(subTitle2.Bind(c => c.Enabled, requestManager.Title, m => m.ViewEnabled));
                }

                // Focus flows one way, from the header text box into the field, so the field sees
                // when its value is being edited in the header.
                if (requestManager.Title.View is FieldBase fb)
                {
                    if (subTitle2 != null)
                        subTitle2.TempBindings.Add(subTitle2.Bind(c => c.ValueHasFocus, fb, m => m.ValueHasFocus, DualBindingMode.OneWayToSource));

                    subTitle.TempBindings.Add(subTitle.Bind(c => c.ValueHasFocus, fb, m => m.ValueHasFocus, DualBindingMode.OneWayToSource));
                }

                // For a request whose mobile_sync is New, the header title box is focused for
                // immediate typing, subTitle2 first when it exists.
                if (Object.mobile_sync == ObjectStatus.New)
                {
                    if (subTitle2 != null)
                        subTitle2.Focus();
                    else
                        subTitle.Focus();
                }
            }
        }

        public void CompleteButton_Clicked(object sender, EventArgs e)
        {
            // Runs the view model's fast completion and shows its message for 5000 ms: in the
            // error colour on failure, in the success colour otherwise; an empty message shows
            // nothing in either case.
            async void execQuickComplete(bool blockNotify)
            {
                if (DataContext is RequestDetailViewModel vm)
                {
                    var result = await vm.FastComplete(Object, blockNotify);

                    if (!result.Success)
                    {
                        if (!string.IsNullOrEmpty(result.Message))
                        {
                            await notificationBox.ShowMessage(result.Message, PrilatixColors.NotificationBoxError, Colors.White, 5000);
                        }
                    }
                    else if (!string.IsNullOrEmpty(result.Message))
                    {
                        await notificationBox.ShowMessage(result.Message, PrilatixColors.NotificationBoxSuccess, Colors.White, 5000);
                    }
                }
            }

            // When fast-solve notification is on and this request's notify_block is 0, a menu at
            // the button lets the user block or allow notifications; otherwise completion runs at
            // once with notifications blocked.
            if (PrilatixApp.Config.GlobalSettings.request.fastSolveRequest.notify && Object.notify_block == 0)
            {
                new ContextMenu
                {
                    Items =
                    {
                        new Eto.Forms.Command((se2, e2) => execQuickComplete(true)){ MenuText = Language.Translate("block_notification") },
                        new Eto.Forms.Command((se2, e2) => execQuickComplete(false)){ MenuText = Language.Translate("allow_notification") },
                    }
                }.Show(sender as Control);
            }
            else
            {
                execQuickComplete(true);
            }
        }

        public void FillTab_AddClicked(object sender, EventArgs e)
        {
            // Internal fulfillments count as disabled when the fill settings or their internal
            // part are missing.
            var hasInternal = PrilatixApp.Config.GlobalSettings.fill != null && PrilatixApp.Config.GlobalSettings.fill._internal != null ? PrilatixApp.Config.GlobalSettings.fill._internal.enabled : false;

            var ctxMenu = new ContextMenu();

            if (Acl.Access(Acl.Modules.fulfillment_record_general, Acl.Action.Create, false))
            {
                var addFf = new Eto.Forms.Command(async (s, e) =>
                {
                    // Creates a fulfillment through CreateInvoice, linked to this request and its
                    // company; when null comes back, nothing is opened.
                    var fill = await fillService.CreateInvoice(FillLink.Request, Object.id_company, Object.id);

                    // Opens modally when the list section asks for it, and modally by default when
                    // the sender is not a ListSection.
                    if (fill != null) await navigationService.OpenObject(fill, sender is ListSection m ? m.OpenModal : true);

                })
                {
                    MenuText = Language.Translate("req_fulfillments_listControladd_lbl")
                };
                ctxMenu.Items.Add(addFf);
            }

            // The internal option needs both the create permission and internal fulfillments
            // enabled in settings.
            if (Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Create, false) && hasInternal)
            {
                var addint = new Eto.Forms.Command(async (s, e) =>
                {
                    var ffInternal = await fillService.CreateInternal(FillLink.Request, 0, Object.id_company, Object.id);

                    if (ffInternal != null) await navigationService.OpenObject(ffInternal, sender is ListSection m ? m.OpenModal : true);
                })
                {
                    MenuText = Language.Translate("req_fulfillments_internalListControladd_lbl")
                };
                ctxMenu.Items.Add(addint);
            }

            // One option runs at once without a menu; two show a menu at the sender; with none the
            // click does nothing.
            if (ctxMenu.Items.Count == 1)
            {
                ctxMenu.Items[0].Command.Execute(null);
            }
            else if (ctxMenu.Items.Count > 1)
            {
                ctxMenu.Show(sender as Control);
            }
        }

        public void ReqRelTab_AddClicked(object sender, EventArgs e)
        {
            // Relations are not added to a request whose mobile_sync is New; the handler returns
            // without a menu.
            if (Object.mobile_sync == ObjectStatus.New)
            {
                return;
            }

            var ctxMenu = new ContextMenu();

            if (Acl.Access(Acl.Modules.request_record, Acl.Action.Create, false))
            {
                var addBlank = new Eto.Forms.Command(async (s, e) =>
                {
                    // A blank new request is prefilled with a relates_to link to this request's id
                    // and header before it opens.
                    var request = await requestService.Create();

                    if (request != null)
                    {
                        request.RelatedRequestId = Object.id;
                        request.RelatedRequestName = Object.Header;
                        request.RelatedRequestType = "relates_to";
                        await navigationService.OpenObject(request, sender is ListSection m ? m.OpenModal : true);
                    }
                })
                {
                    MenuText = Language.Translate("cdesk_default_add"),
                };
                ctxMenu.Items.Add(addBlank);
            }

            if (Acl.Access(Acl.Modules.request_reqCatalog, Acl.Action.Create, false))
            {
                // The catalog form gets the same relates_to prefill and is shown non-modally.
                var addCatalog = new Eto.Forms.Command((s, e) =>
                {
                    var catalog = new RequestCatalogForm()
                    {
                        RelatedRequestId = Object.id,
                        RelatedRequestName = Object.Header,
                        RelatedRequestType = "relates_to"
                    };
                    catalog.Show();
                })
                {
                    MenuText = Language.Translate("add_from_catalog"),
                };
                ctxMenu.Items.Add(addCatalog);
            }


            // Linking an existing request is added unconditionally, so the menu holds one to three
            // items and is never empty.
            var addExisting = new Eto.Forms.Command((s, e) => {

                var dialog = new LinkRequestDialog(Object.id);
                // For a MinimizedAddIcon sender the dialog is shifted left by its own width, so it
                // opens to the left of the icon; for other senders it opens directly below,
                // left-aligned.
                if ((sender as Control) is MinimizedAddIcon)
                {
                    dialog.ShowRelativeTo(sender as Control, new Point(-dialog.Width, (int)(sender as Control).Height));
                }
                else
                {
                    dialog.ShowRelativeTo(sender as Control, new Point(0, (int)(sender as Control).Height));
                }
            })
            {
                MenuText = Language.Translate("select_request"),
            };
            ctxMenu.Items.Add(addExisting);

            // A single item means only the existing-request option is allowed, and it runs
            // directly.
            if (ctxMenu.Items.Count == 1)
            {
                ctxMenu.Items[0].Command.Execute(null);
            }
            else if (ctxMenu.Items.Count > 1)
            {
                ctxMenu.Show(sender as Control);
            }
        }

        /// <summary>
        /// Receives completion events for any request and acts only when the id matches the one
        /// shown. The view is disabled while AcceptDenyCompletion runs. The Key saved beforehand is
        /// compared afterwards, so the message appears only if the view still shows the same
        /// request; after navigation to another request the result is dropped silently.
        /// </summary>
        private async void requestCompletionInvoked(object sender, RequestBasicManager.RequestCompletionArgs args)
        {
            if (args.Request.id == Object.id)
            {
                if (DataContext is RequestDetailViewModel m)
                {
                    var key = Object?.Key;

                    Enabled = false;
                    var result = await m.AcceptDenyCompletion(args);
                    Enabled = true;

                    if (!result.Success)
                    {
                        if (!string.IsNullOrEmpty(result.Message))
                        {
                            if (key == Object?.Key)
                            {
                                await notificationBox.ShowMessage(result.Message, PrilatixColors.NotificationBoxError, Colors.White, 5000);
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(result.Message))
                    {
                        if (key == Object?.Key)
                        {
                            await notificationBox.ShowMessage(result.Message, PrilatixColors.NotificationBoxSuccess, Colors.White, 5000);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts a discussion entry of type Discussion for the shown request; a null Object does
        /// nothing.
        /// </summary>
        private void SendDiscussionButton_MouseUp(object sender, MouseEventArgs e)
        {
            if (Object is Prilatix.Request r)
            {
                navigationService.AddDiscussion(r, DiscussionType.Discussion);
            }
        }

        /// <summary>
        /// Same as above but with type Note.
        /// </summary>
        private void SendNoteButton_MouseUp(object sender, MouseEventArgs e)
        {
            if (Object is Prilatix.Request r)
            {
                navigationService.AddDiscussion(r, DiscussionType.Note);
            }
        }

        /// <summary>
        /// Creates a task linked to this request; a null result opens nothing, and the modal choice
        /// follows the sender as in the other add handlers.
        /// </summary>
        public async void TaskTab_AddClicked(object sender, EventArgs e)
        {
            var task = await taskService.Create(TaskLink.Request, Object.id);
            if (task != null) await navigationService.OpenObject(task, sender is ListSection m ? m.OpenModal : true);

        }

        /// <summary>
        /// Reverses BindQuickFields. Each field is unbound, then each temporary subtitle binding is
        /// unbound and removed from the control's Bindings. TempBindings is cleared only after the
        /// loop, not while it is being enumerated.
        /// </summary>
        protected override void UnbindQuickFields()
        {
            customerField?.UnbindField();
            statusField?.UnbindField();
            priorityField?.UnbindField();
            solverGroupField?.UnbindField();
            solverField?.UnbindField();
            reactionField?.UnbindField();
            completionFromField?.UnbindField();
            completionToField?.UnbindField();

            foreach (var b in subTitle.TempBindings)
            {
                b.Unbind();
                subTitle.Bindings.Remove(b);
            }

            subTitle.TempBindings.Clear();

            if (subTitle2 != null)
            {
                foreach (var b in subTitle2.TempBindings)
                {
                    b.Unbind();
                    subTitle2.Bindings.Remove(b);
                }

                subTitle2.TempBindings.Clear();
            }
        }

        /// <summary>
        /// Creates a work order for this request's id and opens it unless the service returned
        /// null.
        /// </summary>
        public async void WoTab_AddClicked(object sender, EventArgs e)
        {
            var workorder = await woService.Create(Object.id);

            if (workorder != null) await navigationService.OpenObject(workorder, sender is ListSection m ? m.OpenModal : true);
        }

        /// <summary>
        /// Ctrl shortcuts, handled only while the parent window has focus: Ctrl+T opens the status
        /// picker, Ctrl+A the solver picker and Ctrl+E the fast completion. Without the header
        /// quick field, the dropdown of the matching form field in the primary tab opens, but only
        /// when that field is enabled and visible. Handled keys do not reach the base; all others
        /// do.
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (ParentWindow.HasFocus && e.Control)
            {
                if (e.Key == Keys.T)
                {
                    if (statusField != null)
                    {
                        statusField.Open();
                    }
                    else
                    {
                        if (primaryTab?.Manager is RequestBasicManager rbm && rbm.Status.View is SelectField field && field.Enabled && field.Visible)
                        {
                            field.SelectBox.IsDropDownOpen = true;
                        }
                    }

                    e.Handled = true;
                }
                else if (e.Key == Keys.A)
                {
                    if (solverField != null)
                    {
                        solverField.Open();
                    }
                    else
                    {
                        if (primaryTab?.Manager is RequestBasicManager rbm && rbm.Solver.View is SelectField field && field.Enabled && field.Visible)
                        {
                            field.SelectBox.IsDropDownOpen = true;
                        }
                    }

                    e.Handled = true;
                }
                else if (e.Key == Keys.E)
                {
                    // Goes through the same path as a click, including the block or allow menu,
                    // but only while completion is allowed and the model is not busy; the key is
                    // consumed either way.
                    if (DataContext is RequestDetailViewModel m && m.CanComplete && !m.IsBusy)
                    {
                        CompleteButton_Clicked(completeButton, EventArgs.Empty);
                    }

                    e.Handled = true;
                }
                else
                {
                    base.OnKeyUp(e);
                }
            }
            else
            {
                base.OnKeyUp(e);
            }
        }
    }
}
