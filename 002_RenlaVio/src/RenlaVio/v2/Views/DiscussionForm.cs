/*
 * Hosts a send-discussion view and a discussion browser side by side in a splitter, for one
 * request and one discussion type. The constructor builds the layout and places the form. OnLoad
 * subscribes to the send view's saved, cancel and inited events, and OnUnLoad removes those three
 * handlers. After loading, the discussion list is fetched off the UI thread if the browser has
 * none yet. Saving or cancelling switches to a closing animation style, waits, then closes, and
 * OnClosed disposes both child views.
 */
using System;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Views.Detail;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Views
{
    public class DiscussionForm : Form
    {
        /// <summary>
        /// Raised when the send view reports DiscussionInited; the sender passed on is this form,
        /// not the send view.
        /// </summary>
        public event EventHandler DiscussionInited;

        /// <summary>
        /// Serves both as the minimum width and height in pixels and as the 600 ms wait before
        /// closing after a save or cancel.
        /// </summary>
        const int minimum = 600;

        private Size minimunSize = new Size(minimum, minimum);

        private DiscussionBrowser discussionBrowser;
        private DiscussionType discussionType;
        private Request request;
        private SendDiscussionView sendDiscussionView;
        private Splitter splitter;

        public DiscussionForm(Request _request, DiscussionType _discussionType)
        {
            // Note discussions get the blue notification icon, and every other type gets the green
            // one.
            Bitmap bitmap = _discussionType == DiscussionType.Note ? (Bitmap)ResourcesManager.GetImage("cdesk_notification_blue") : (Bitmap)ResourcesManager.GetImage("cdesk_notification_green");
            Icon = new Icon(1f, bitmap);

            Style = "cdesk";
            MinimumSize = minimunSize;

            request = _request;
            discussionType = _discussionType;

            // This overwrites the "cdesk" style set above, so Style ends as a title bar style
            // chosen by discussion type.
            if (discussionType == DiscussionType.Note)
            {
                Style = "discussionInternalTitleBar";
            }
            else
            {
                Style = "discussionCustomerTitleBar";
            }

            InitLayout();
            SetLocation();
        }

        public void SetValues(string postText, System.Collections.Generic.List<Attachment> attachments, System.Collections.Generic.List<ValroRo.InovaObject> _baseReceivers, System.Collections.Generic.List<ValroRo.InovaObject> _resultReceivers, System.Collections.Generic.List<IListItem> _selectedReceivers)
        {
            sendDiscussionView.SetValues(postText, attachments, _baseReceivers, _resultReceivers, _selectedReceivers);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Both child views are disposed here, which the IsDisposed check in OnShown relies on.
            sendDiscussionView.Dispose();
            discussionBrowser.Dispose();
            base.OnClosed(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Paired with the removals in OnUnLoad; without them, a form loaded again would run
            // each handler twice.
            sendDiscussionView.DiscussionSaved += SendDiscussionView_DiscussionSaved;
            sendDiscussionView.CancelClicked += SendDiscussionView_CancelClicked;
            sendDiscussionView.DiscussionInited += SendDiscussionView_DiscussionInited;

            if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Android)
            {
                Style = "animateDialogOpenFromBottom";
            }
        }

        protected override async void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
            sendDiscussionView.RecipientsSelect.Focus();
            
            //load discussions
            if (discussionBrowser.Discussions == null)
            {
                System.Collections.Generic.List<Prilatix.Discussion> discussions = null;
                await Task.Run(() => { discussions = DiscussionManager.Get(request); });
                discussionBrowser.Discussions = discussions;
            }
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            sendDiscussionView.HtmlEditor.Focus();
            // Matches the send view's height to the splitter; OnSizeChanged repeats this, together
            // with the editor sizing, on every resize.
            sendDiscussionView.Layout.Height = splitter.Height;

            // The editor height is applied and the recipients reloaded after 1.5 seconds. The form
            // may have been closed in that time, hence the disposal check.
            await Task.Delay(1500);

            if(!sendDiscussionView.IsDisposed)
            {
                sendDiscussionView.HtmlEditor.Height = sendDiscussionView.HtmlBorder.Height;
                sendDiscussionView.HtmlEditor.Focus();
                sendDiscussionView.RecipientsSelect.ReloadItems();
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            sendDiscussionView.Layout.Height = splitter.Height;
            sendDiscussionView.HtmlEditor.Height = sendDiscussionView.HtmlBorder.Height;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            sendDiscussionView.DiscussionSaved -= SendDiscussionView_DiscussionSaved;
            sendDiscussionView.CancelClicked -= SendDiscussionView_CancelClicked;
            sendDiscussionView.DiscussionInited -= SendDiscussionView_DiscussionInited;

            base.OnUnLoad(e);
        }

        private void InitLayout()
        {
            Padding = 10;
            BackgroundColor = PrilatixColors.DefaultBackground;

            splitter = new Splitter();
            splitter.Orientation = Orientation.Horizontal;

            sendDiscussionView = new SendDiscussionView();
            sendDiscussionView.ModalBtnHidden = true;

            discussionBrowser = new DiscussionBrowser();

            // The discussion browser in Panel2 is the fixed panel and cannot shrink below 300, so
            // resizing the form mostly changes the send view's width.
            splitter.FixedPanel = SplitterFixedPanel.Panel2;
            splitter.Panel1 = sendDiscussionView;
            splitter.Panel2 = discussionBrowser;
            splitter.Panel2MinimumSize = 300;
            splitter.RelativePosition = ClientSize.Width / 2;

            // Request and DiscType are passed to the send view before the form title is read from
            // its title label.
            sendDiscussionView.Request = request;
            sendDiscussionView.DiscType = discussionType;
            Title = sendDiscussionView.TitleLbl.Text;

            Content = splitter;
        }

        private async void SendDiscussionView_CancelClicked(object sender, EventArgs e)
        {
            // Same sequence as after a save: the closing animation style is applied, and Close
            // runs only after the 600 ms wait.
            Style = "animateDialogCloseToBottom"; 
            await Task.Delay(minimum);
            Close();

        }

        private void SendDiscussionView_DiscussionInited(object sender, EventArgs e)
        {
            DiscussionInited?.Invoke(this, EventArgs.Empty);
        }

        private async void SendDiscussionView_DiscussionSaved(object sender, EventArgs e)
        {
            Style = "animateDialogCloseToBottom";
            await Task.Delay(minimum);
            Close();
        }

        private void SetLocation()
        {
            //place on screen
            PrilatixForm2.SetModalOnScreen(this);
        }
    }
}
