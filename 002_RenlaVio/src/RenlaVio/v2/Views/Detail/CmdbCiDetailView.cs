/*
 * Shows a single CMDB configuration item as a detail view whose data comes from a
 * CmdbCiDetailViewModel set as DataContext in the constructor. InitTabs builds the general form,
 * discussion, attachments, requests and history tabs and binds them one-way to that view model,
 * while InitToolbar builds the print, web-link and hamburger icon panels. The print panel's
 * MouseUp handler is attached in OnLoad and detached in OnUnLoad. printBtn is assigned only in
 * InitToolbar, so InitToolbar must run before OnLoad. Quick-field bindings on the subtitle are
 * collected in TempBindings so UnbindQuickFields can undo exactly those before the next manager is
 * bound.
 */
using System;
using Prilatix;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.ViewModels.Detail;
using RenlaVio.v2.Views.FormField;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Views.Detail
{
    public class CmdbCiDetailView : DetailView
    {
        private HistoryTab historyTab;
        private FormSection primaryTab;
        private Panel printBtn;
        private ListSection reqTab;
        private CiAttachmentsTab ciAttachmentsTab;
        private DiscussionSection discussionTab;

        public override Prilatix.DbSetting.Id ColumnsConfigId => DbSetting.Id.CmdbCiSelectedCols;

        public override string IconRef => "menu_cmdb1";

        /// <summary>
        /// Typed view of the base object; the "as" cast yields null when the base holds something
        /// other than a CmdbCi.
        /// </summary>
        public Prilatix.CmdbCi Object
        {
            get => base.Object as Prilatix.CmdbCi;
            set => base.Object = value;
        }

        /// <summary>
        /// Builds a relative link from the main group id, type id, category API code and key, in
        /// that order. It reads Object without a null check, so it needs a loaded item.
        /// </summary>
        public override string WebRef => "?env_hsm=1/#!/cmdb/ci/" + Object.maingroup_id + "/" + Object.type_id + "/" + Object.CmdbCategory.GetApiCode() + "/" + Object.Key + "?direct_link=true";

        protected override bool CanHandleFileCopy => false;

        public CmdbCiDetailView(bool _showListingNavigation = false) : base(_showListingNavigation)
        {
            // The view model gets the same listing-navigation flag as the base view; every
            // BindDataContext call in InitTabs resolves against this instance.
            DataContext = new CmdbCiDetailViewModel(_showListingNavigation);
        }

        protected override void DisposeTabs()
        {
            primaryTab.Dispose();
        }

        protected override void FullscreenButton_MouseUp(object sender, MouseEventArgs e)
        {
            // Skips the fullscreen action when no item is loaded; otherwise it opens a copy of the
            // item rather than the instance this view holds.
            if (Object != null)
            {
                _ = navigationService.OpenObject(this.CopyObject(Object), true);
            }
        }

        protected override void InitTabs()
        {
            primaryTab = new FormSection
            {
                Text = Prilatix.Language.Translate("req_request_general"),
                Image = ResourcesManager.GetImage("ico-star")
            };
            historyTab = new HistoryTab("cmdb/ci")
            {
                Renderer = new Prilatix.Managers.CmdbHistoryRenderer()
            };
            // All bindings here are OneWay, so the tabs only reflect view-model changes and never
            // write back into it.
            _ = historyTab.BindDataContext((HistoryTab c) => c.Object, (CmdbCiDetailViewModel m) => m.Object, DualBindingMode.OneWay);
            _ = primaryTab.BindDataContext((FormSection c) => c.Manager, (CmdbCiDetailViewModel m) => m.PrimaryTabManager, DualBindingMode.OneWay);
            _ = primaryTab.BindDataContext((FormSection c) => c.IsLoading, (CmdbCiDetailViewModel m) => m.IsLoading, DualBindingMode.OneWay);
            _ = title.BindDataContext((TextBox c) => c.Text, (CmdbCiDetailViewModel m) => m.Title, DualBindingMode.OneWay);
            ciAttachmentsTab = new CiAttachmentsTab();
            _ = ciAttachmentsTab.BindDataContext((CiAttachmentsTab c) => c.Object, (CmdbCiDetailViewModel m) => m.Object, DualBindingMode.OneWay);
            reqTab = new ListSection
            {
                Text = Prilatix.Language.Translate("prilatix_request_lbl"),
                Image = ResourcesManager.GetImage("s16.menu_request1"),
                CanCreateRecord = false,
                SupportSecondaryTab = false
            };
            // The request tab's rows, badge count and visibility each follow their own view-model
            // property, so hiding the tab does not clear its items.
            _ = reqTab.BindDataContext((ListSection c) => c.Items, (CmdbCiDetailViewModel m) => m.ReqToCiRelations, DualBindingMode.OneWay);
            _ = reqTab.BindDataContext((ListSection c) => c.Count, (CmdbCiDetailViewModel m) => m.ReqCount, DualBindingMode.OneWay);
            _ = reqTab.BindDataContext((ListSection c) => c.Visible, (CmdbCiDetailViewModel m) => m.IsReqVisible, DualBindingMode.OneWay);
            discussionTab = new DiscussionSection(true)
            {
                Title = Prilatix.Language.Translate("first_req_discussion"),
                Text = Prilatix.Language.Translate("first_req_discussion"),
                Image = ResourcesManager.GetImage("s16.menu_discussion1")
            };
            _ = discussionTab.BindDataContext((DiscussionSection c) => c.Visible, (CmdbCiDetailViewModel m) => m.IsDiscssionVisible, DualBindingMode.OneWay);
            _ = discussionTab.BindDataContext((DiscussionSection c) => c.Ci, (CmdbCiDetailViewModel m) => m.Object, DualBindingMode.OneWay);
            // Insertion order sets the tab order: general, discussion, attachments, requests,
            // history; the general form is then selected.
            primaryTabControl.Pages.Add(primaryTab);
            primaryTabControl.Pages.Add(discussionTab);
            primaryTabControl.Pages.Add(ciAttachmentsTab);
            primaryTabControl.Pages.Add(reqTab);
            primaryTabControl.Pages.Add(historyTab);
            primaryTabControl.SelectedPage = primaryTab;
        }

        protected override void OnRefreshAttachments()
        {
            ciAttachmentsTab.OnObjectChanged();
            // The null-conditionals skip the form reload when the tabs have not been built or no
            // manager is bound yet.
            primaryTab?.Manager?.SetObject(Object);
        }

        protected override void InitToolbar()
        {
            toolbarLayout.Spacing = new Size(3, 0);
            toolbarLayout.BeginHorizontal();
            // The expanding space pushes the refresh button and the three icon panels to the right
            // edge.
            toolbarLayout.AddSpace(true);
            toolbarLayout.AddCentered(refreshButton, null, null, false, false, false, true);
            DynamicLayout dynamicLayout = toolbarLayout;
            Panel panel = (printBtn = new Panel());
            panel.ToolTip = Prilatix.Language.Translate("print");
            panel.Content = new ImageView
            {
                Image = ResourcesManager.GetImage("ico-print")
            };
            panel.Size = controlIconSize;
            panel.BackgroundColor = PrilatixColors.DefaultBorder;
            panel.Style = "rounded";
            panel.Padding = 0;
            panel.Cursor = Cursors.Pointer;
            dynamicLayout.Add(panel, false, false);
            DynamicLayout dynamicLayout2 = toolbarLayout;
            // webLink and hamburger are assigned here rather than declared in this class, so the
            // base view can use the panels created by this toolbar.
            Panel panel2 = (webLink = new Panel());
            panel2.Content = new ImageView
            {
                Image = ResourcesManager.GetImage("ico-web-link")
            };
            panel2.Size = controlIconSize;
            panel2.BackgroundColor = PrilatixColors.DefaultBorder;
            panel2.Style = "rounded";
            panel2.Padding = 0;
            panel2.Cursor = Cursors.Pointer;
            dynamicLayout2.Add(panel2, false, false);
            DynamicLayout dynamicLayout3 = toolbarLayout;
            Panel panel3 = (hamburger = new Panel());
            panel3.Content = new ImageView
            {
                Image = ResourcesManager.GetImage("notif-menu-menu")
            };
            panel3.Size = controlIconSize;
            panel3.BackgroundColor = PrilatixColors.DefaultBorder;
            panel3.Style = "rounded";
            panel3.Padding = 0;
            panel3.Cursor = Cursors.Pointer;
            dynamicLayout3.Add(panel3, false, false);
            toolbarLayout.EndHorizontal();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Each load adds exactly one handler and each unload removes it, so repeated
            // load/unload cycles never stack duplicate print handlers.
            printBtn.MouseUp += PrintBtn_MouseUp;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            printBtn.MouseUp -= PrintBtn_MouseUp;
            base.OnUnLoad(e);
        }

        protected override void OnRegisterStrongHandler()
        {
            // Visibility changes of these three tabs go to the base TabVisibleChanged;
            // OnRemoveStrongHandlers must detach the same three to keep the pairs balanced.
            historyTab.VisibleChanged += TabVisibleChanged;
            reqTab.VisibleChanged += TabVisibleChanged;
            discussionTab.VisibleChanged += TabVisibleChanged;
        }

        protected override void OnRemoveStrongHandlers()
        {
            historyTab.VisibleChanged -= TabVisibleChanged;
            reqTab.VisibleChanged -= TabVisibleChanged;
            discussionTab.VisibleChanged -= TabVisibleChanged;
        }

        private void PrintBtn_MouseUp(object sender, MouseEventArgs e)
        {
            // Opens a separate 1024x768 window showing the server's print page for this item; the
            // window's own toolbar button prints whatever the web view has loaded.
            Form form = new Form
            {
                ClientSize = new Size(1024, 768),
                Style = "prilatix"
            };
            SimpleWebView simpleWebView = new SimpleWebView();
            // The URL joins the server protocol and address, the category API code and the item
            // id, so Object must be non-null when the button is clicked.
            simpleWebView.NavigateTo(Connection.GetServerProtocol(PrilatixApp.Config.Server) + "/api/cmdb/ci" + Object.CmdbCategory.GetApiCode() + "/printdetail/" + Object.id);
            form.ToolBar = new ToolBar
            {
                Style = "prilatix"
            };
            form.ToolBar.Items.Add(new ButtonToolItem
            {
                Command = new Eto.Forms.Command(delegate
                {
                    simpleWebView.Print();
                }),
                Text = Prilatix.Language.Translate("print"),
                Image = ResourcesManager.GetImage("ico-print"),
                Style = "prilatix"
            });
            form.Content = simpleWebView;
            form.Show();
        }

        protected override void BindQuickFields(ObjectBaseManager value)
        {
            // Only a CmdbCiManager exposes the Title cell; for any other manager type no
            // quick-field bindings are made.
            if (value is CmdbCiManager cmdbCiManager)
            {
                subTitle.TempBindings.Add(subTitle.Bind<RenlaVio.v2.Controls.TextBox, FormCell.IView, object>(c => c.Text, cmdbCiManager.Title.View, m => m.Data, DualBindingMode.OneWay));
                // The subtitle is enabled only while the Title cell reports ViewEnabled.
                subTitle.TempBindings.Add(subTitle.Bind<RenlaVio.v2.Controls.TextBox, FormCell, bool>(c => c.Enabled, cmdbCiManager.Title, m => m.ViewEnabled, DualBindingMode.OneWay));
                if (cmdbCiManager.Title.View is FieldBase fieldBase)
                {
                    // OneWayToSource pushes the subtitle's focus state into the field, so the
                    // field knows when the user is editing through the subtitle.
                    subTitle.TempBindings.Add(subTitle.Bind<RenlaVio.v2.Controls.TextBox, FieldBase, bool>(c => c.ValueHasFocus, fieldBase, m => m.ValueHasFocus, DualBindingMode.OneWayToSource));
                }
            }
        }

        protected override void UnbindQuickFields()
        {
            // Each temporary binding is unbound and also dropped from the control's general
            // Bindings. The list is then cleared, so a second call finds nothing to undo.
            foreach (IBinding tempBinding in subTitle.TempBindings)
            {
                tempBinding.Unbind();
                _ = subTitle.Bindings.Remove(tempBinding);
            }
            subTitle.TempBindings.Clear();
        }

        protected override void AddCustomHamburgerActions(ContextMenu menu)
        {
            ButtonMenuItem buttonMenuItem = new ButtonMenuItem
            {
                Text = Prilatix.Language.Translate("add_property")
            };
            // Adds one submenu entry per available property, labelled with its name; each
            // command's closure captures its own loop variable.
            foreach (CustomProperty availableCmdbProperty in Object.AvailableCmdbProperties)
            {
                _ = buttonMenuItem.Items.Add(new Eto.Forms.Command(delegate
                {
                    CustomProperty.AppendBaseProps(availableCmdbProperty);
                    // The property list is created on first use, so items loaded without
                    // properties can still receive one.
                    if (Object.Properties == null)
                    {
                        Object.Properties = new System.Collections.Generic.List<CustomProperty>();
                    }
                    // Nothing here checks for an existing entry, so choosing the same property
                    // twice appends it twice.
                    Object.Properties.Add(availableCmdbProperty);
                    // Reloading the form manager with the item makes the newly added property
                    // appear in the general tab.
                    primaryTab.Manager.SetObject(Object);
                })
                {
                    MenuText = availableCmdbProperty.name
                });
            }
            menu.Items.Add(buttonMenuItem);
        }
    }
}
