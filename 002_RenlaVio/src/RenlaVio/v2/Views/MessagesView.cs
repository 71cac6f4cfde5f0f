/*
 * Shows unread push notifications in a list and lets the user open one or mark all of them read.
 * InitLayout builds the title row, an empty-state label and the list box once, from the
 * constructor. Refresh reads the unread list and swaps it into the list box on the UI thread. The
 * list is loaded when the view loads and again on every PushNotification.OnChange until unload.
 * Opening an entry checks that the referenced record exists, marks it read, raises ItemOpened and
 * then asks both the application and the navigation service to show it.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.v2.IStyle;

namespace RenlaVio.v2.Views
{
    /// <summary>
    /// The unread push notifications, newest first. Opening one marks it read and shows the
    /// request or task it refers to; the check icon marks them all read. The list follows
    /// PushNotification.OnChange while the view is loaded.
    /// </summary>
    public class MessagesView : Panel
    {
        /// <summary>
        /// All four controls are created in InitLayout, which the constructor calls, so they exist
        /// before any handler is attached.
        /// </summary>
        private ImageView readAllBtn;
        private ListBox listBox;
        private Label noneLbl;
        private Label titleLbl;

        /// <summary>
        /// Raised after a notification was opened, so a host popup can close.
        /// </summary>
        public event EventHandler ItemOpened;

        public MessagesView()
        {
            InitLayout();
        }

        /// <summary>
        /// Replaces the whole data store rather than updating entries.
        /// </summary>
        public void Refresh()
        {
            // The list is fetched on the calling thread. Invoke then applies it synchronously on
            // the UI thread, so Refresh returns only after the controls have been updated.
            List<PushNotification> items = PushNotification.Unread;
            Application.Instance.Invoke(() =>
            {
                listBox.DataStore = items;
                // With no unread items, the list is hidden, the empty-state label shows, and "read
                // all" is disabled.
                noneLbl.Visible = items.Count == 0;
                listBox.Visible = items.Count > 0;
                readAllBtn.Enabled = items.Count > 0;
            });
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The notification and control handlers live only while the view is loaded, and
            // Refresh runs after subscribing, so the list starts out current.
            PushNotification.OnChange += PushNotification_OnChange;
            // Activation and a primary mouse-up both open the selection. OpenSelected clears the
            // selection first, so a second trigger for the same gesture finds nothing and returns.
            listBox.Activated += ListBox_Activated;
            listBox.MouseUp += ListBox_MouseUp;
            readAllBtn.MouseUp += ReadAllBtn_MouseUp;
            Refresh();
        }

        protected override void OnUnLoad(EventArgs e)
        {
            PushNotification.OnChange -= PushNotification_OnChange;
            listBox.Activated -= ListBox_Activated;
            listBox.MouseUp -= ListBox_MouseUp;
            readAllBtn.MouseUp -= ReadAllBtn_MouseUp;
            base.OnUnLoad(e);
        }

        private void InitLayout()
        {
            BackgroundColor = PrilatixColors.DefaultBackground;

            titleLbl = new Label
            {
                Font = FormHelper.PoppinsSemiBold,
                TextColor = PrilatixColors.Text1,
                VerticalAlignment = VerticalAlignment.Center,
                Text = Language.Translate("prilatix_notifications")
            };
            readAllBtn = new ImageView
            {
                Image = ResourcesManager.GetImage("ico-accept"),
                ToolTip = Language.Translate("prilatix_messages_readAll"),
                Cursor = Cursors.Pointer
            };
            noneLbl = new Label
            {
                Font = FormHelper.PoppinsItalic,
                TextColor = PrilatixColors.DefaultForeground,
                Text = Language.Translate("prilatix_msg_filterNoItems"),
                Visible = false
            };
            listBox = new ListBox
            {
                Style = "MessagesView",
                Font = FormHelper.PoppinsRegular,
                ItemTextBinding = Binding.Delegate((PushNotification p) => ItemText(p)),
                ItemKeyBinding = Binding.Delegate((PushNotification p) => p.Key)
            };

            var layout = new DynamicLayout { Padding = new Padding(10), Spacing = new Size(5, 10) };
            layout.BeginHorizontal();
            layout.Add(titleLbl, true, false);
            layout.Add(readAllBtn, false, false);
            layout.EndHorizontal();
            layout.BeginVertical(yscale: true);
            // The empty-state label sits above the list, centred horizontally; the list takes the
            // remaining space.
            layout.AddCentered(noneLbl, xscale: false, yscale: false, horizontalCenter: true, verticalCenter: false);
            layout.Add(listBox, true, true);
            layout.EndVertical();
            Content = layout;
        }

        private static string ItemText(PushNotification p)
        {
            // The user name takes precedence; the sender name is the fallback.
            var from = string.IsNullOrEmpty(p.user_name) ? p.from_name : p.user_name;
            // Local time in the culture's short date-and-time pattern ("g").
            var line = p.idatetime.ToLocalTime().ToString("g");
            if (!string.IsNullOrEmpty(from))
            {
                // With no sender the third line is just the time; otherwise it reads "sender,
                // time".
                line = from + ", " + line;
            }
            // Each entry is three lines: title, content, then sender and time.
            return p.Title + "\n" + p.Content + "\n" + line;
        }

        private void ListBox_Activated(object sender, EventArgs e)
        {
            OpenSelected();
        }

        private void ListBox_MouseUp(object sender, MouseEventArgs e)
        {
            // Only the primary button opens an entry; other buttons leave the selection as it is.
            if (e.Buttons == MouseButtons.Primary)
            {
                OpenSelected();
            }
        }

        /// <summary>
        /// Requests, notes and chats open their request, tasks their task; a record that is not in
        /// the local database shows a warning instead.
        /// </summary>
        private void OpenSelected()
        {
            // Returns when nothing is selected, including after the selection has been cleared
            // below.
            if (!(listBox.SelectedValue is PushNotification item))
            {
                return;
            }
            // Clearing the selection lets the same entry be clicked again and stops a following
            // trigger from reopening it.
            listBox.SelectedIndex = -1;
            MenuManager.Section section;
            bool exists;
            // Requests, notes and discussions map to the Request section and tasks to the Task
            // section. Any other reference type returns here without marking the notification
            // read.
            switch (item.ref_type)
            {
                case PushNotification.REQUEST:
                case PushNotification.NOTE:
                case PushNotification.DISCUSSION:
                    section = MenuManager.Section.Request;
                    exists = PrilatixRepository.GetItem<Request>(item.ref_id) != null;
                    break;
                case PushNotification.TASK:
                    section = MenuManager.Section.Task;
                    exists = PrilatixRepository.GetItem<Prilatix.Task>(item.ref_id) != null;
                    break;
                default:
                    return;
            }
            // When the record is missing locally, a warning is shown and the notification stays
            // unread.
            if (!exists)
            {
                MessageBox.Show(Language.Translate("prilatix_error_loading_object"), MessageBoxType.Warning);
                return;
            }
            PushNotification.SetRead(item.id, true);
            // Raised before navigation, so a hosting popup closes first.
            ItemOpened?.Invoke(this, EventArgs.Empty);
            // In the tray the record is handed to the window; in the window the navigation opens
            // it in a tab. Each of the two does nothing in the other process.
            PrilatixApplication.PrilatixInstance.OpenPrilatix(section, item.ref_id, null);
            // The returned task is discarded, so this handler does not wait for the module to
            // open.
            _ = new Services.NavigationService().OpenModule(section, item.ref_id);
        }

        private void PushNotification_OnChange(object sender, EventArgs e)
        {
            Refresh();
        }

        private void ReadAllBtn_MouseUp(object sender, MouseEventArgs e)
        {
            // There is no Refresh call here; the list updates only when PushNotification.OnChange
            // fires.
            PushNotification.SetReadAll(true);
        }
    }
}
