/*
 * Previews a discussion inside a two-tab panel: the first tab renders the conversation as HTML in
 * a web view, and the second shows the linked request. InitAsync sets the title from the request,
 * or from the linked email when there is no request. It then builds the list of posts, renders it,
 * and scrolls to the selected post. When a request exists the request tab is shown and filled only
 * if it is the current tab. Otherwise the tab is filled later, when the user switches to it. Event
 * handlers are attached in OnLoad and detached in OnUnLoad, so repeated loads do not stack
 * subscriptions.
 */
using Prilatix;
using RenlaVio.Controls;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Preview
{
    public class DiscussionPreview : PreviewPanel<Discussion>
    {
        public const int RootLayoutSpacing = 5;
        public const int RoundedBtnRadius = 5;
        public const int ToolBarBottomSpacing = 5;

        private RoundedImageButton closeBtn;
        private List<Discussion> discussions;
        private Email email;
        private RequestPreviewPanel requestPreviewPanel;
        private TabPage requestTab;
        private TabControl tabControl;
        private StackLayout toolbarBottomLayout;
        private SimpleWebView2 webView;
        public override event EventHandler<Discussion> ObjectSaved;

        public override async Task InitAsync(Discussion obj, CancellationToken cancelToken)
        {
            try
            {
                // The linked token is used for every later cancellation check in this method.
                var linkedCts = await HandleToken(cancelToken);

                Object = obj;

                if (Object.Request != null)
                {
                    titleLbl1.Text = Object.Request.Header + ": ";
                    titleLbl2.Text = Object.Request.req_title;
                    // Clears any email kept from a previously shown discussion, since this one
                    // belongs to a request.
                    this.email = null;
                }
                else
                {
                    email = PrilatixRepository.GetItem<Email>(Object.id_email);
                    titleLbl1.Text = Language.Translate("sent_message") + ": ";
                    titleLbl2.Text = email != null ? email.subject : "";
                }

                var html = "";
                if (Object.Request != null)
                {
                    discussions = DiscussionManager.Get(Object.Request.id);
                    // Adds the request's own text as an extra "info" post with id -1, so the
                    // rendered thread includes the opening request alongside the stored replies.
                    discussions.Add(new Discussion
                    {
                        type = "info",
                        id = -1,
                        post_text = Object.Request.req_text,
                        insertedby = Object.Request.insertedby,
                        insert_date = Object.Request.idatetime,
                        notify_email_to = string.Join(", ", Object.Request.createReceivers)
                    });
                    requestTab.Visible = true;
                    // Fills the request tab only when it is already selected; if the web view tab
                    // is current, this does nothing.
                    await InitSelectedPage(linkedCts.Token);   
                }
                else
                {
                    // Forces the discussion tab because the request tab is about to be hidden and
                    // has nothing to show.
                    tabControl.SelectedIndex = 0;
                    requestTab.Visible = false;
                    discussions = new List<Discussion> { Object };
                }

                // A post id of 0 is passed when the discussion has no positive id, meaning no post
                // is singled out.
                html = RequestDiscussionManager.GenerateDiscussionHtml(discussions, Object.id > 0 ? Object.id : 0, true);

                linkedCts.Token.ThrowIfCancellationRequested();
                webView.LoadHtml(html);

                if (Object.id > 0)
                {
                    // Waits a fixed 500 ms after LoadHtml before calling the page's scrollTo
                    // function with the post id; the token is checked again so a cancelled load
                    // does not scroll.
                    await Task.Delay(500);
                    linkedCts.Token.ThrowIfCancellationRequested();
                    webView.ExecuteScript("scrollTo", Object.id);
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Builds the controls once: tab index 0 holds the web view and index 1 the request panel,
        /// matching the cases in InitSelectedPage.
        /// </summary>
        protected override void InitControls()
        {
            tabControl = new TabControl
            {
                Style = "preview"
            };

            requestPreviewPanel = new RequestPreviewPanel();
            webView = new SimpleWebView2();
            webView.Login();

            tabControl.Pages.Add(new TabPage
            {
                Content = webView,
                Text = Language.Translate("req_request_discussion"),
                Style = "preview"
            });
            tabControl.Pages.Add(requestTab = new TabPage
            {
                Content = requestPreviewPanel,
                Text = Language.Translate("task_request_lbl"),
                Style = "preview"
            });

            previewContent.Content = tabControl;

            closeBtn = new RoundedImageButton(RoundedBtnRadius, false)
            {
                BackgroundColor = PrilatixColors.ToolbarButtonBackground,
                TextColor = PrilatixColors.Text1,
                Image = ResourcesManager.GetImage("button-ico-close"),
                Text = Language.Translate("cdesk_default_close")
            };
            toolbarBottom.Content = toolbarBottomLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Height = 30,
                Items =
                {
                    closeBtn
                },
                Spacing = RootLayoutSpacing,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Subscribing here and removing in OnUnLoad keeps exactly one handler attached per
            // load.
            tabControl.SelectedIndexChanged += TabControl_SelectedIndexChanged;
            closeBtn.Clicked += CloseBtnClicked;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            tabControl.SelectedIndexChanged -= TabControl_SelectedIndexChanged;
            closeBtn.Clicked -= CloseBtnClicked;
            base.OnUnLoad(e);
        }

        private void CloseBtnClicked(object sender, EventArgs e)
        {
            Close();
        }

        private async Task InitSelectedPage(CancellationToken cancelToken)
        {
            var selectedIndex = tabControl.SelectedIndex;

            // Only index 1 needs work, loading the request preview on demand; index 0 and any
            // other index do nothing because the web view is filled by InitAsync.
            switch (selectedIndex)
            {
                default:
                case 0:
                    break;
                case 1:
                    if (Object.Request != null)
                        await requestPreviewPanel.InitAsync(Object.Request, cancelToken);
                    break;
            }
        }

        private async void TabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Passes a token from a new source that nothing cancels, so a tab switch load cannot
            // be stopped by a later InitAsync.
            await InitSelectedPage(new CancellationTokenSource().Token);
        }
    }
}
