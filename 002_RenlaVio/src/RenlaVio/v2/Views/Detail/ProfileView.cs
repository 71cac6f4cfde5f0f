/*
 * Builds a profile panel that shows the current user's avatar, name and server, hosts an editable
 * profile form section, and offers save, close and logout actions. InitLayout creates every
 * control from the constructor, OnLoad attaches the event handlers and OnUnLoad detaches the same
 * set, so those two lists must stay paired. Once loading completes, LoadUser fetches the stored
 * user, fills the header and initialises the ProfileManager and form section on a worker task.
 * Saving sends the user through the user service, shows the returned message and reloads, and a
 * one-shot timer clears the message two seconds later.
 */
using Prilatix;
using RenlaVio.Controls;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.Services;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Timers;
using Colors = Eto.Drawing.Colors;
using Color = Eto.Drawing.Color;

namespace RenlaVio.v2.Views.Detail
{
    public class ProfileView : DynamicLayout
    {
        /// <summary>
        /// Height of the logout button in the header; the save and close buttons set their own
        /// height of 25.
        /// </summary>
        private const int SegmentBtnHeight = 30;
        private ImageView avaterView;
        private Panel border;
        private RoundedImageButton cancelButton;
        private GridPanel gridPanel;
        private RoundedImageButton logoutlButton;
        private Label nameLbl;
        private ImageView closeIcon;
        private ProfileManager profileManager;
        private FormSection profileSection;
        private Label responseLbl;
        private RoundedImageButton saveButton;
        private Label serverLbl;
        private StackLayout stackLayout;
        private TabControl tabControl;
        private Prilatix.User user;

        private IUserService userService;
        /// <summary>
        /// With AutoReset false the timer raises Elapsed once, 2000 ms after each Start, which is
        /// what clears the save result message.
        /// </summary>
        private System.Timers.Timer messageTimer = new System.Timers.Timer(2000) { AutoReset = false };

        /// <summary>
        /// Raised by the close button and the close icon after a reload of the user has been
        /// started, so the host can dismiss the view.
        /// </summary>
        public event EventHandler CancelClicked;

        public ProfileView()
        {
            userService = new UserService();
            InitLayout();
        }

        /// <summary>
        /// Needs a configured user and a repository entry with the same id; if either is missing it
        /// returns before the loading flag or any label changes.
        /// </summary>
        public async Task LoadUser()
        {
            if (PrilatixApp.Config?.User == null) return;
            user = PrilatixRepository.GetItem<Prilatix.User>(PrilatixApp.Config.User.id);
            if (user == null) return;
            profileSection.IsLoading = true;
            // A non-empty base64 avatar string is decoded into a bitmap; a null or empty one falls
            // back to the toolbar user image.
            if (!string.IsNullOrEmpty(PrilatixApp.Config?.User?.avatarBase64))
                avaterView.Image = new Bitmap(Convert.FromBase64String(PrilatixApp.Config.User.avatarBase64));
            else avaterView.Image = ResourcesManager.GetImage("toolbar_user");
            nameLbl.Text = PrilatixApp.Config.User.name;
            serverLbl.Text = PrilatixApp.Config.Server;

            // SetUser, BulkInit and ResetHasChanged run in this order before the section
            // initialises, so the form is built from the freshly loaded values with the change
            // flag cleared, all off the UI thread.
            await Task.Run(async () =>
            {
                profileManager.SetUser(user);
                profileManager.BulkInit();
                profileManager.ResetHasChanged();

                await profileSection.Init();
            });

            // Every cell in every group is made view-enabled only after initialisation finishes; a
            // null Cells collection is skipped and the loading flag is still cleared.
            if (profileManager.Cells != null)
            {
                foreach (var cells in profileManager.Cells)
                {
                    foreach (var c in cells.Value)
                    {
                        c.ViewEnabled = true;
                    }
                }
            }
            profileSection.IsLoading = false;
        }

        /// <summary>
        /// profileManager is created in InitLayout from the constructor, so it is already set when
        /// its Name view handler is attached here.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            messageTimer.Elapsed += MessageTimer_Elapsed;
            profileManager.Name.View.ValueChanged += NameChanged;
            saveButton.Clicked += SaveButton_Clicked;
            cancelButton.Clicked += CancelButton_Clicked;
            logoutlButton.Clicked += LogoutlButton_Clicked;
            closeIcon.MouseUp += CancelButton_Clicked;
        }

        /// <summary>
        /// Loading starts only after the layout has finished loading, so the labels and form
        /// section that LoadUser fills already exist.
        /// </summary>
        protected override async void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
            await LoadUser();
        }

        /// <summary>
        /// Detaches exactly the handlers added in OnLoad, so repeated load and unload cycles do not
        /// stack duplicate subscriptions.
        /// </summary>
        protected override void OnUnLoad(EventArgs e)
        {
            messageTimer.Elapsed -= MessageTimer_Elapsed;
            profileManager.Name.View.ValueChanged -= NameChanged;
            saveButton.Clicked -= SaveButton_Clicked;
            cancelButton.Clicked -= CancelButton_Clicked;
            logoutlButton.Clicked -= LogoutlButton_Clicked;
            closeIcon.MouseUp -= CancelButton_Clicked;
            base.OnUnLoad(e);
        }

        /// <summary>
        /// Shared by the close button and the close icon's MouseUp. Reloading the user resets the
        /// form to the stored values; the reload is not awaited, so CancelClicked fires before it
        /// finishes.
        /// </summary>
        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            LoadUser();
            CancelClicked?.Invoke(sender, e);
        }

        private void InitLayout()
        {
            Padding = new Padding(20, 10, 20, 0);

            // If Translate returns the key "logout" unchanged, a fixed literal label is shown
            // instead of the key.
            logoutlButton = new RoundedImageButton(4)
            {
                Image = ResourcesManager.GetImage("ico-power-off"),
                Text = Language.Translate("logout") == "logout" ? "Odhlásiť" : Language.Translate("logout"),
                BackgroundColor = PrilatixColors.AccentColor,
                TextColor = Colors.White,
                Height = SegmentBtnHeight,
                Padding = new Padding(4, 2, 8, 2),
                BoldHighlighted = false,
                Cursor = Cursors.Pointer,
            };
            logoutlButton.ImageBorder.Padding = new Padding(4);
            closeIcon = new ImageView() { Image = ResourcesManager.GetImage("ico-button-close"), Cursor = Cursors.Pointer, Size = new Size(12, 12) };

            gridPanel = new GridPanel();
            avaterView = new ImageView();
            border = new Panel()
            {
                BackgroundColor = PrilatixColors.DefaultBackground,

            };
            border.Style = "DropDownPanel";
            responseLbl = new Label()
            {
                Font = FormHelper.PoppinsSemiBold,
                TextColor = PrilatixColors.Text1,
            };
            nameLbl = new Label()
            {
                Font = FormHelper.PoppinsSemiBold,
                TextColor = PrilatixColors.Text1,
            };
            serverLbl = new Label()
            {
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.Text2,
            };
            // Header row: avatar, then an expanding column with the name above the server, then
            // the logout button at the right.
            stackLayout = new StackLayout()
            {
                Orientation = Orientation.Horizontal,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = new Padding(5, 5, 5, 15),
                Items =
                {
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Padding = new Padding(0, 0, 20, 0),

                        Items = { avaterView, new StackLayoutItem(){Control = new StackLayout()
                        {
                            Orientation = Orientation.Vertical,
                        Items = { nameLbl, serverLbl }}, Expand=true }, logoutlButton
                    }
                }}
            };

            gridPanel.Panel1 = border;
            gridPanel.Panel2 = stackLayout;

            tabControl = new TabControl
            {
                Style = "prilatix",
                BackgroundColor = PrilatixColors.DefaultBackground
            };

            // The form section starts hidden and is bound to a ProfileManager built with null; the
            // real user is supplied later by LoadUser through SetUser.
            tabControl.Pages.Add(profileSection = new FormSection()
            {
                Visible = false,
            });
            profileManager = new ProfileManager(null);
            profileSection.Manager = profileManager;

            saveButton = new RoundedImageButton(4)
            {
                Image = ResourcesManager.GetImage("ico-button-save"),
                Text = Language.Translate("save"),
                BackgroundColor = PrilatixColors.AccentColor,
                TextColor = Colors.White,
                Height = 25,
                Padding = new Padding(4, 2, 8, 2),
                BoldHighlighted = false,
                Cursor = Cursors.Pointer
            };
            saveButton.ImageBorder.Padding = new Padding(4);

            cancelButton = new RoundedImageButton(4)
            {
                Image = ResourcesManager.GetImage("ico-button-close"),
                Text = Language.Translate("prilatix_default_close"),
                BackgroundColor = PrilatixColors.ButtonBackground1,
                TextColor = PrilatixColors.DefaultForeground,
                Height = 25,
                Padding = new Padding(4, 2, 8, 2),
                BoldHighlighted = false,
                Cursor = Cursors.Pointer
            };
            cancelButton.ImageBorder.Padding = new Padding(4);

            // Rows from top to bottom: the close icon pushed right by an expanding space, the
            // header grid, the tab control filling the remaining width and height, and a footer
            // with the response label left and save and close right.
            BeginVertical(new Padding(0, 0, 0, 10));
            BeginHorizontal();
            AddSpace(true);
            Add(closeIcon);
            EndHorizontal();
            EndVertical();
            BeginVertical(new Padding(0, 0, 0, 10));
            Add(gridPanel);
            EndVertical();
            BeginVertical(new Padding(0, 0, 0, 2), xscale: true, yscale: true);
            Add(tabControl, true, true);
            EndVertical();
            BeginVertical(new Padding(0, 0, 0, 15), new Size(10, 0));
            BeginHorizontal();
            Add(responseLbl, false, false);
            AddSpace(true);
            Add(saveButton, false, false);
            Add(cancelButton, false, false);
            EndHorizontal();
            EndVertical();
        }

        /// <summary>
        /// With a tray present, its log-off command runs only when the form client's logout returns
        /// true; without a tray the client logs out and the application quits once that call
        /// completes.
        /// </summary>
        private async void LogoutlButton_Clicked(object sender, EventArgs e)
        {
            if (PrilatixApplication.PrilatixInstance.Tray != null)
            {
                if (await PrilatixApplication.PrilatixInstance.Tray.FormClient.Logout())
                {
                    PrilatixApplication.PrilatixInstance.Tray.LogOff.Execute();
                }
            }
            else
            {
                await PrilatixApplication.PrilatixInstance.TrayClient.Logout();
                Application.Instance.Quit();
            }
        }

        /// <summary>
        /// Elapsed runs on a timer thread, so the label reset is marshalled to the UI thread
        /// through Application.Invoke.
        /// </summary>
        private void MessageTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Application.Instance.Invoke(() =>
            {
                responseLbl.Text = "";
                responseLbl.TextColor = PrilatixColors.Text1;
            });
        }

        /// <summary>
        /// Keeps the header name in step with edits to the form's name field; payloads that are not
        /// strings are ignored.
        /// </summary>
        private void NameChanged(object sender, Prilatix.EventArgs.Object e)
        {
            if (e.Data is string s) nameLbl.Text = s;
        }

        /// <summary>
        /// Returns at once if no user has been loaded. On success the message turns
        /// success-coloured and the user is reloaded without awaiting; on failure it turns
        /// error-coloured. Either way the returned message is shown.
        /// </summary>
        private async void SaveButton_Clicked(object sender, EventArgs e)
        {
            if (user == null) return;
            profileSection.IsLoading = true;
            var r = await userService.SaveProfile(user);
            if (r.Success)
            {
                responseLbl.TextColor = PrilatixColors.NotificationBoxSuccess;

                LoadUser();
            }
            else responseLbl.TextColor = PrilatixColors.NotificationBoxError;
            responseLbl.Text = r.Message;
            // Stopping before Start restarts the countdown, so a message from a quick second save
            // still stays for the full two seconds.
            messageTimer.Stop();
            messageTimer.Start();
            profileSection.IsLoading = false;
        }

        /// <summary>
        /// Selects the tab at the given index and shows the save button only for index 0.
        /// </summary>
        private void SegmentedControl_SelectedIndexChanged(object sender, int e)
        {
            tabControl.SelectedIndex = e;
            saveButton.Visible = e == 0;
        }
    }
}
