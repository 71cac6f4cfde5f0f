/*
 * Dialog for editing who is notified about a request, in three sections (email, customer
 * discussion, technote) picked by a segmented control. The constructor builds the layout with a
 * spinner in the content slot and starts an async load. That load fetches the server's notify list
 * and the company's users off the UI thread. Loaded items, filtered by GetExceptDeleted, become
 * each section's auto list on request.NotifyData, which is changed in place. When the three
 * NotifyPanels exist, dataLoaded is set and the selected section's panel replaces the spinner;
 * segment changes before then are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using static Prilatix.Enums;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Dialogs
{
    public class RequestNotificationReceiversDialog : TransparentDialog
    {
        private ImageView closeBtn;

        private Panel content;
        private NotifyPanel customer;

        /// <summary>
        /// Stays false until LoadData has built all three panels, so early segment clicks can't
        /// place a null panel in content.
        /// </summary>
        private bool dataLoaded;
        private NotifyPanel email;
        private GridPanel gridPanel;
        private ImageView icon;

        private DynamicLayout layout;
        private ProgressBar progressBar;

        /// <summary>
        /// Selectable users shared by all three section panels; the list is empty when the request
        /// has no company.
        /// </summary>
        private List<SearchItem> receivers;

        private Request request;

        private SegmentedControl segmentedControl;

        private NotifyPanel technote;

        // イベントハンドラ

        private void CloseBtn_MouseUp(object sender, MouseEventArgs e)
        {
            Close();
        }

        private void SegmentedControl_SelectedIndexChanged(object sender, int e)
        {
            if (!dataLoaded)
            {
                return;
            }

            // Indexes follow the button order in InitLayout: 0 email, 1 customer, 2 technote; any
            // other value leaves content unchanged.
            switch (e)
            {
                case 0:
                    content.Content = email;
                    email.Refresh();
                    break;
                case 1:
                    content.Content = customer;
                    customer.Refresh();
                    break;
                case 2:
                    content.Content = technote;
                    technote.Refresh();
                    break;
            }
        }

        /// <summary>
        /// Server notify list from the last load; after the load it is never null, because missing
        /// data falls back to empty lists.
        /// </summary>
        private NotifyList data; private Label titleLbl;

        public RequestNotificationReceiversDialog(Request request)
        {
            this.request = request;

            this.Title = Language.Translate("edit_notification_receivers") + " " + request.Header;
            Icon = new Icon(1F, (Bitmap)ResourcesManager.GetImage("notif-menu-menu"));
            this.CloseOnDeactivated = true;
            this.ClientSize = new Size(800, 800);
            // InitLayout also starts LoadData, so the request must already be stored before this
            // call.
            InitLayout();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Handlers are attached on load and detached on unload, so they are only wired while
            // the dialog is loaded.
            segmentedControl.SelectedIndexChanged += SegmentedControl_SelectedIndexChanged;
            closeBtn.MouseUp += CloseBtn_MouseUp;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            closeBtn.MouseUp -= CloseBtn_MouseUp;
            segmentedControl.SelectedIndexChanged -= SegmentedControl_SelectedIndexChanged;
            base.OnUnLoad(e);
        }

        /// <summary>
        /// Builds one section's auto list. It keeps items that are not blocked and whose type is
        /// neither 2 nor 4, then drops those whose id and type both match an entry in deleted. For
        /// example, all = {id 5 type 1, id 6 type 2, id 7 type 1} with deleted = {id 7 type 1}
        /// yields only id 5.
        /// </summary>
        private List<Notify.Item> GetExceptDeleted(List<Notify.Item> all, List<Notify.Item> deleted)
        {
            List<Notify.Item> res = new List<Notify.Item>();
            foreach (var item in all)
            {
                if (!item.blocked && item.type != 2 && item.type != 4)
                {
                    // A null deleted list removes nothing, and an entry with the same id but a
                    // different type does not remove the item.
                    if (deleted == null ||
                        deleted.FirstOrDefault(arg => arg.id == item.id && arg.type == item.type) == null)
                    {
                        res.Add(item);
                    }
                }
            }

            return res;
        }

        // レイアウトの初期化
        private void InitLayout()
        {
            layout = new DynamicLayout();
            layout.Padding = new Padding(15, 20, 10, 20);

            layout.BackgroundColor = PrilatixColors.DefaultBackground;

            icon = new ImageView { Image = ResourcesManager.GetImage("notif-menu-msg"), Size = new Size(24, 24) };
            closeBtn = new ImageView { Image = ResourcesManager.GetImage("ico-close"), Size = new Size(24, 24), Cursor = Cursors.Pointer };
            this.titleLbl = new Label()
            {
                Text = Language.Translate("edit_notification_receivers") + " " + request.Header,
                Font = FormHelper.PoppinsRegular11,
                TextColor = PrilatixColors.DefaultForeground
            };


            // Spinner shown in the content slot until the load finishes and a section panel is
            // swapped in.
            progressBar = new ProgressBar { Indeterminate = true, Style = "MaterialCircularProgressBar", MaxValue = 100, Visible = true, Size = new Size(30, 30) };

            ToggleButton btn1 = new ToggleButton { Height = 30, Text = Language.Translate("request_notify") };
            ToggleButton btn2 = new ToggleButton { Height = 30, Text = Language.Translate("req_discussion_section") };
            ToggleButton btn3 = new ToggleButton { Height = 30, Text = Language.Translate("prilatix_note_for_assignee") };

            segmentedControl = new SegmentedControl(new ToggleButton[] { btn1, btn2, btn3 });
            // The email section shows first, because LoadData replays whatever segment is selected
            // when data arrives.
            segmentedControl.SelectedSegment = 0;
            segmentedControl.Margin(0, 0, 0, 10);


            layout.BeginVertical();
            layout.BeginHorizontal();
            layout.AddCentered(icon, new Padding(0, 0, 10, 0), null, false, false, false);
            layout.AddCentered(titleLbl, null, null, true, false, false);
            layout.AddCentered(closeBtn, new Padding(10, 0, 0, 0), null, false, false, false);
            layout.EndHorizontal();
            layout.EndVertical();

            layout.BeginVertical(new Padding(0, 5, 0, 0));
            layout.Add(new Panel { BackgroundColor = PrilatixColors.DefaultBorder, Height = 1 }, true, false);
            layout.EndVertical();

            layout.BeginVertical(new Padding(0, 10, 0, 0));
            layout.Add(segmentedControl, true, false);
            // content is assigned inline here; it is the single slot whose Content the segment
            // handler swaps.
            layout.Add(content = new Panel { Content = progressBar }, true, true);
            layout.EndVertical();

            // Panel1 gets a styled background panel and Panel2 the layout, both with the same
            // 2,1,2,2 margins.
            gridPanel = new GridPanel();
            var panel = new Panel { BackgroundColor = PrilatixColors.DefaultBackground, Style = "DropDownPanel" };
            panel.Rounded(8);
            panel.Margin(2, 1, 2, 2);
            layout.Margin(2, 1, 2, 2);
            layout.Rounded(8);
            gridPanel.Panel1 = panel;
            gridPanel.Panel2 = layout;

            Content = gridPanel;

            // Called last because the code after LoadData's await uses segmentedControl and
            // content, which must exist by then.
            LoadData();
        }

        // データのロード
        private async void LoadData()
        {
            // The API calls run on a worker thread, and the code after the await resumes on the
            // caller's synchronization context, so the panels are created on the UI thread.
            await Task.Run(() =>
            {
                // A request still marked New posts to id 0 instead of its own id, with the request
                // itself as the body. For example, a synced request with id 42 posts to
                // api/request/42/notify.
                data = ApiPortal.PostObject<NotifyList>("api/request/" + (request.mobile_sync != ObjectStatus.New ? request.id : 0) + "/notify", request).Data;
                // A missing response becomes empty lists, so GetExceptDeleted always gets a
                // non-null list to iterate.
                if (data == null)
                {
                    data = new NotifyList()
                    {
                        customer = new List<Notify.Item>(),
                        email = new List<Notify.Item>(),
                        technote = new List<Notify.Item>()
                    };
                }

                // New NotifyData gets empty lists in every section, so the deleted lookups and
                // auto assignments below never meet a null section.
                if (request.NotifyData == null)
                {
                    request.NotifyData = new Notify()
                    {
                        customer = new Notify.Section()
                        {
                            auto = new List<Notify.Item>(),
                            deleted = new List<Notify.Item>(),
                            manual = new List<Notify.Item>()
                        },
                        email = new Notify.Section()
                        {
                            auto = new List<Notify.Item>(),
                            deleted = new List<Notify.Item>(),
                            manual = new List<Notify.Item>()
                        },
                        technote = new Notify.Section()
                        {
                            auto = new List<Notify.Item>(),
                            deleted = new List<Notify.Item>(),
                            manual = new List<Notify.Item>()
                        }
                    };
                }

                // Each load overwrites auto from server data; the manual and deleted lists keep
                // their current contents.
                request.NotifyData.email.auto = GetExceptDeleted(data.email, request.NotifyData.email.deleted);
                request.NotifyData.customer.auto = GetExceptDeleted(data.customer, request.NotifyData.customer.deleted);
                request.NotifyData.technote.auto = GetExceptDeleted(data.technote, request.NotifyData.technote.deleted);

                // A company id of 0 or less skips the user query entirely.
                if (request.id_company > 0)
                {
                    receivers = ApiPortal.GetList<SearchItem>("api/customer/" + request.id_company + "/notifyusers/pp:all?fields=id,name&fieldset=selectbox");
                }
                else
                {
                    receivers = new List<SearchItem>();
                }
            });

            // Each panel gets its own Notify.Section on the request, so edits land directly in
            // request.NotifyData.
            email = new NotifyPanel(
                         request.NotifyData.email,
                         receivers);

            customer = new NotifyPanel(
                    request.NotifyData.customer,
                    receivers);
            technote = new NotifyPanel(
                    request.NotifyData.technote,
                    receivers);

            dataLoaded = true;
            // Replays the current segment now that dataLoaded is true, which replaces the spinner
            // with the matching panel.
            SegmentedControl_SelectedIndexChanged(this, segmentedControl.SelectedSegment);
        }
    }
}
