/*
 * Shows one discussion, or the email it came from, as a tabbed detail pane built on DetailView.
 * InitTabs creates the discussion, attachments and email tabs and binds them to a
 * DiscussionDetailViewModel, whose visibility flags decide which tabs appear. InitToolbar adds a
 * link that opens the parent request and a web-link icon. OnLoad and OnUnLoad attach and detach
 * the same four handlers in matching pairs, and TabVisibleChanged moves the selection to the
 * discussion or email tab when it becomes visible. ObjectSaved passes saves of discussions
 * belonging to the shown request to the discussion tab.
 */
using Prilatix;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.Services;
using RenlaVio.v2.ViewModels.Detail;
using Eto.Drawing;
using Eto.Forms;
using System;

namespace RenlaVio.v2.Views.Detail
{
    public class DiscussionDetailView : DetailView
    {
        private DiscussionSection discussionTab;
        private EmailSection emailTab;
        private LinkButton openRequest;
        /// <summary>
        /// Created in the constructor and used only by OpenRequest_Click to reload the request
        /// before it is opened.
        /// </summary>
        private IRequestService requestService = null;
        private ReqAttachmentsTab attachmentsTab;

        public DiscussionDetailView(bool _showListingNavigation = false) : base(_showListingNavigation)
        {
            // The tab and toolbar bindings resolve against this view model, so it has to be set
            // before they are evaluated.
            DataContext = new DiscussionDetailViewModel(_showListingNavigation);
            requestService = new RequestService();
        }

        protected override bool CanHandleFileCopy => false;

        public override Prilatix.DbSetting.Id ColumnsConfigId
        {
            get => Prilatix.DbSetting.Id.DiscussionSelectedCols;
        }

        public override string IconRef => "menu_discussion1";

        public override string WebRef
        {
            get
            {
                // Reads the request bound to the discussion tab, so this needs InitTabs to have
                // run and a Request to be bound.
                return "?env_hsm=1/#!/cdesk/request/" + discussionTab.Request.id + "/discussion?direct_link=true";
            }
        }

        public DiscussionSection DiscussionTab => discussionTab;

        protected override void DisposeTabs()
        {
            discussionTab.Dispose();
            emailTab.Dispose();
        }

        protected override void FullscreenButton_MouseUp(object sender, MouseEventArgs e)
        {
            // Any object that is not a Discussion leaves the fullscreen click with no effect.
            if(Object is Discussion)
            {
                navigationService.OpenObject<Discussion>(Object as Discussion, true);
            }
        }

        protected override void InitToolbar()
        {
            openRequest = new LinkButton
            {
                Text = Prilatix.Language.Translate("req_request_section"),
                TextColor = PrilatixColors.AccentColor
            };
            // The link is hidden whenever the view model reports the discussion as not visible,
            // for example when an email is shown instead.
            openRequest.BindDataContext(c => c.Visible, (DiscussionDetailViewModel m) => m.IsDiscussionVisible);
            toolbarLayout.Spacing = new Size(3, 0);
            toolbarLayout.BeginHorizontal();
            // The padding offsets the link by 10 from the left edge, and xscale false keeps it at
            // its natural width; the scaling space that follows pushes the web-link icon to the
            // right end of the row.
            toolbarLayout.AddCentered(openRequest,new Eto.Drawing.Padding(10,0,0,0),xscale:false);
            toolbarLayout.AddSpace(true);
            webLink = new Panel
            {
                Content = new ImageView { Image = ResourcesManager.GetImage("ico-web-link") },
                Size = controlIconSize,
                BackgroundColor = PrilatixColors.DefaultBorder,
                Style = "rounded",
                Padding = 0,
                Cursor = Cursors.Pointer
            };
            toolbarLayout.Add(webLink, false, false);
            hamburger = new Panel
            {
                Content = new ImageView { Image = ResourcesManager.GetImage("notif-menu-menu") },
                Size = controlIconSize,
                BackgroundColor = PrilatixColors.DefaultBorder,
                Style = "rounded",
                Padding = 0,
                Cursor = Cursors.Pointer
            };
            toolbarLayout.EndHorizontal();
        }

        public override async void RefreshButton_MouseUp(object sender, MouseEventArgs e)
        {
            await (DataContext as DetailViewModel).ReSyncItem(Object);
        }

        protected override void InitTabs()
        {
            discussionTab = new DiscussionSection(false)
            {
                Text = Prilatix.Language.Translate("req_discussion_section"),
                Image = ResourcesManager.GetImage("s16.menu_discussion1"),
                SupportSecondaryTab = false
            };

            emailTab = new EmailSection
            {
                Text = Prilatix.Language.Translate("sent_message"),
                Image = ResourcesManager.GetImage("s16.menu_discussion1")
            };
            discussionTab.BindDataContext(c => c.Request, (DiscussionDetailViewModel m) => m.Request);
            discussionTab.BindDataContext(c => c.HighlightedDiscussionId, (DiscussionDetailViewModel m) => m.DiscussionId);
            discussionTab.BindDataContext(c => c.Visible, (DiscussionDetailViewModel m) => m.IsDiscussionVisible);
            // The attachments tab below follows the same IsRelatedDiscssionEnabled flag, so both
            // tabs reflect one related-discussion setting held by the view model.
            discussionTab.ShowRelatedDiscussion.BindDataContext(c => c.Checked, (DiscussionDetailViewModel m) => m.IsRelatedDiscssionEnabled);

            attachmentsTab = new ReqAttachmentsTab(true);
            attachmentsTab.BindDataContext(c => c.Object, (DiscussionDetailViewModel m) => m.Object);
            attachmentsTab.BindDataContext(c => c.IsRelatedDiscssionEnabled, (DiscussionDetailViewModel m) => m.IsRelatedDiscssionEnabled);
            attachmentsTab.BindDataContext(c => c.Visible, (DiscussionDetailViewModel m) => m.IsDiscussionVisible);

            emailTab.BindDataContext(c => c.Email, (DiscussionDetailViewModel m) => m.Email);
            emailTab.BindDataContext(c => c.Visible, (DiscussionDetailViewModel m) => m.IsEmailVisible);

            // The pages are ordered discussion, attachments, email, and the discussion page is
            // selected first.
            primaryTabControl.Pages.Add(discussionTab);
            primaryTabControl.Pages.Add(attachmentsTab);
            primaryTabControl.Pages.Add(emailTab);
            primaryTabControl.SelectedPage = discussionTab;

            title.BindDataContext(c => c.Text, (RequestDetailViewModel m) => m.Title);
            subTitle.BindDataContext(c => c.Text, (RequestDetailViewModel m) => m.SubTitle);
        }

        protected override void ObjectSaved(object sender, ObjectSavedEventArgs e)
        {
            base.ObjectSaved(sender, e);
            // Saves are ignored until a request is bound. Example: a saved Discussion with id_req
            // 42 while the shown request has id 42 triggers DiscussionSavedLocal, while one with
            // id_req 7 is ignored.
            if (discussionTab.Request != null)
            {
                if(e.Object is Discussion)
                {
                    Discussion obj = e.Object as Discussion;
                    if (obj.id_req == discussionTab.Request.id)
                    {
                        // Running the refresh through Application.Instance.Invoke makes the tab
                        // update on the UI thread, whatever thread raised the save event.
                        Application.Instance.Invoke(discussionTab.DiscussionSavedLocal);
                    }
                }
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // Handlers are attached on load and removed in OnUnLoad, so each load and unload cycle
            // adds and removes exactly one subscription per event.
            discussionTab.VisibleChanged += TabVisibleChanged;
            emailTab.VisibleChanged += TabVisibleChanged;
            attachmentsTab.VisibleChanged += TabVisibleChanged;
            openRequest.Click += OpenRequest_Click;
            base.OnLoad(e);
        }

        async void OpenRequest_Click(object sender, EventArgs e)
        {
            var obj = Object;
            Discussion discusion = obj as Discussion;
            if(discusion != null && discusion.Request != null)
            {
                // Fetches the request again by id from the repository instead of using the
                // discussion's Request, then reloads it from the local database; if the repository
                // returns null, nothing is opened.
                var request = PrilatixRepository.GetItem<Request>(discusion.Request.id);
                if (request != null)
                {
                    request = await requestService.ReloadFromLocalDB(request);
                    // The request passed on is the reloaded instance assigned above.
                    navigationService.OpenObject(request, true);
                }
            }
        }

        protected override void OnUnLoad(EventArgs e)
        {
            discussionTab.VisibleChanged -= TabVisibleChanged;
            emailTab.VisibleChanged -= TabVisibleChanged;
            attachmentsTab.VisibleChanged -= TabVisibleChanged;
            openRequest.Click -= OpenRequest_Click;
            base.OnUnLoad(e);
        }

        protected override void SetToolbarIcons()
        {
            Application.Instance.AsyncInvoke(() => {
                var disc = Object as Discussion;
                // The web link shows only for a discussion with no email (id_email zero or
                // negative). Email-backed discussions and other objects hide it. AsyncInvoke
                // queues the change on the UI thread.
                if (disc != null && disc.id_email <= 0)
                {
                        webLink.Visible = true;
                }
                else
                {
                    webLink.Visible = false;
                }
            });
        }

        protected override void TabVisibleChanged(object sender, EventArgs e)
        {
            base.TabVisibleChanged(sender, e);
            // Visibility changes on the attachments tab go only to the base handler and never
            // change the selected page.
            if(sender == discussionTab && discussionTab.Visible)
            {
                primaryTabControl.SelectedPage = discussionTab;
            }
            if (sender == emailTab && emailTab.Visible)
            {
                primaryTabControl.SelectedPage = emailTab;
            }
        }

        protected override void BindQuickFields(ObjectBaseManager value)
        {
            // Quick-field binding here only disables the subtitle, and UnbindQuickFields has
            // nothing to undo.
            subTitle.Enabled = false;
        }

        protected override void UnbindQuickFields()
        {
            return;
        }
    }
}
