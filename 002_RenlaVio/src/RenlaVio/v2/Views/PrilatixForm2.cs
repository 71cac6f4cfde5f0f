/*
 * Builds and runs the main window: a pixel layout stacks the toolbar-and-tabs layout with hidden
 * layers for the busy bar, a dimming panel, the image browser, the HTML editor and the offline
 * message, all placed at the origin and resized with the window. The constructor registers the
 * form as the application's main window, starts the tray gRPC client, sets a MainViewModel as data
 * context and subscribes to connection changes before InitLayout builds the controls. Show and
 * hide methods toggle a layer together with the shared dimming panel; the profile, settings, image
 * browser and offline layers also raise HideWebViews. Recreate clears cached configuration parts
 * and rebuilds the toolbar and user details. When the warehouse option is on, a collateral figure
 * is fetched from a web service on a 30-second timer and on hover.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RenlaVio.gRPC;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.Controls.Listing;
using RenlaVio.v2.Views.Listing;
using RenlaVio.v2.Views.Detail;
using RenlaVio.v2.IStyle;
using Eto.Forms;
using Eto.Drawing;
using System.Timers;
using System.Net;
using System.Globalization;

namespace RenlaVio.v2.Views
{
	public class PrilatixForm2 : Form
	{

		#region Events

		public event EventHandler CloseHtmlEditor;

		/// <summary>
		/// Raised with true when the profile, settings, image browser or offline message layer
		/// opens, and with false when it closes.
		/// </summary>
		public event EventHandler<bool> HideWebViews;

		#endregion Events

		#region Properties

		public const int InfoPanelItemHeight=48;

		public Controls.Listing.MainTabControl TabControl => tabBar;

		public StackLayout InfoPanel => infoPanel;

		public int TabCount => tabBar.Pages.Count;

		public ToolBar ToolBar { get; private set; }

		public Panel ToolbarPanel { get; private set; }

		public bool IsOpened { get; set; }

		#endregion Properties

		#region Variables

		/// <summary>
		/// Used as the window icon in the constructor.
		/// </summary>
		public Bitmap FormIcon = ResourcesManager.GetBitmapFromResource("logo-square.png");
		private Padding CreateItemPadding = new Padding(10, 0);
		private Padding InfoPanelPadding = new Padding(20, 0);

		private const int CreateItemBtnWidth=50;
		private const int InfoPanelItemSpacing=20;
		private VeltanorButtonIn veltanorIn;
		private VeltanorButtonOut veltanorOut;
		private Label bevoricollateral;
		private SyncInfoView cloudIcon;
		private Panel createItemBorder;
		private ImageView createItemBtn;
		private StackLayout customToolbar;
		private DynamicLayout dynamicLayout;
		private GridHtmlEditor htmlEditor;
		private ImageBrowserView imageBrowserView;
		private StackLayout infoPanel;
		private MessagesQuickView messageIcon;
		private Panel opacityBorder;
		private NoConnectionView offlineMsg;
		private PixelLayout pixelLayout;
		private ProfileViewPanel profileView;
		private WebProgressBar progressPanel;
		private SettingsViewPanel settingsView;
		private MainTabControl tabBar;
		private ProfileDropdownView userIcon;

		/// <summary>
		/// Created only when the warehouse option is enabled and null otherwise, which is why
		/// SetCollateral and OnUnLoad check it for null.
		/// </summary>
		private Timer collateralTimer;
		private StackLayout collateralLayout;
		#endregion Variables


		#region Functions

		/// <summary>
		/// The DataContext must be set before InitLayout, because the tab bar binding and every
		/// toolbar button read it.
		/// </summary>
		public PrilatixForm2() {
			Title = "CDESK 3";
			Prilatix.DbSetting.DisableWSSync(false);
			PrilatixApplication.IsV2 = true;
			PrilatixApplication.PrilatixInstance.Main = this;
			var client = new GrpcTrayClient();
			PrilatixApplication.PrilatixInstance.TrayClient = client;
			PrilatixApplication.PrilatixInstance.TrayClient.RunWorkerAsync();
			WindowState = WindowState.Maximized;
			Icon = new Icon(1, FormIcon);
			DataContext = new v2.ViewModels.MainViewModel();
			// Reports can come from any thread; SetConnected passes the change to the UI thread.
			Prilatix.InternetAccess.ConnectionChanged += (sender, connected) => SetConnected(connected);
			// Turns off Eto's checks on UI-thread access, so controls touched from background
			// threads are not reported.
			Application.Instance.UIThreadCheckMode = UIThreadCheckMode.None;
			InitLayout();
		}

		/// <summary>
		/// Opens or reuses a detail tab: a page is reused only if it is a MainDetailPage of the
		/// same T and its object has the same id from GetObjectId. Opening the discussion with
		/// id_req 7 twice selects one tab, with its Object replaced by the newer instance. A record
		/// of another type with the same number still gets its own tab.
		/// </summary>
		public void AddPage<T>(T obj) where T : class, IListItem, Prilatix.IDatabaseObject, Prilatix.IOfflineObject, new() {
			var page = tabBar.Pages.FirstOrDefault(arg => (arg is MainDetailPage<T> mainDetailPage) && ((GetObjectId(mainDetailPage.Object)) == (GetObjectId(obj))));
			if (page == null) {
				page = new MainDetailPage<T>(obj);
				tabBar.Pages.Add(page);
			} else {
				if (page is MainDetailPage<T> mainDetail) {
					mainDetail.Object = obj;
				}
			}
			tabBar.SelectedPage = page;
		}

		/// <summary>
		/// List pages are never checked for an existing tab, so adding the same page twice adds it
		/// twice.
		/// </summary>
		public void AddPage(Controls.Listing.MainListPage page) {
			tabBar.Pages.Add(page);
			tabBar.SelectedPage = page;
		}

		public string GetHtmlEditorContent() {
			return htmlEditor.Html; 
		}

		/// <summary>
		/// Invoke runs synchronously on the UI thread, so this and ShowBusy can be called from
		/// worker threads.
		/// </summary>
		public void HideBusy() {
			Application.Instance.Invoke(() => progressPanel.Visible = false);
		}

		/// <summary>
		/// Undoes ShowHtmlEditor and takes the grid that opened the editor out of edit mode,
		/// returning focus to it. CellEventArgs is cleared last because it is read to find that
		/// grid.
		/// </summary>
		public void HideHtmlEditor() {
			dynamicLayout.Enabled = true;
			opacityBorder.Visible = false;
			htmlEditor.Visible = false;
			htmlEditor.Html = null;
			if (htmlEditor.CellEventArgs?.Grid is PrilatixGrid cdeskGrid) {
				cdeskGrid.EditMode = false;
				cdeskGrid.Focus();
			}
			htmlEditor.CellEventArgs = null;
		}

		public void HideProfile() {
			HideWebViews?.Invoke(this, false);
			opacityBorder.Visible = false;
			profileView.Visible = false;
		}

		public void HideSettings() {
			HideWebViews?.Invoke(this, false);
			opacityBorder.Visible = false;
			settingsView.Visible = false;
		}

		/// <summary>
		/// Clears these cached parts of the configuration, then rebuilds the user icon, toolbar and
		/// any panels already created from it. The null checks cover panels not opened yet.
		/// </summary>
		public void Recreate() {
			if (Prilatix.PrilatixApp.Config != null) {
				Prilatix.PrilatixApp.Config.Acl = null;
				Prilatix.PrilatixApp.Config.Connectors = null;
				Prilatix.PrilatixApp.Config.Enums = null;
				Prilatix.PrilatixApp.Config.GlobalSettings = null;
				Prilatix.PrilatixApp.Config.Logos = null;
				Prilatix.PrilatixApp.Config.UserFolders = null;
				Prilatix.PrilatixApp.Config.User = null;
			}
			SetUserIcon();
			InitToolbarItems();
			cloudIcon?.ReInit();
			profileView?.ProfileView?.LoadUser();
			settingsView?.SettingsView?.InitSettings();
			SetClientMode();
		}

		public void ShowBusy() {
			Application.Instance.Invoke(() => progressPanel.Visible = true);
		}

		/// <summary>
		/// Deletes the files, not subfolders, under the application data folder's CDESK
		/// 3/cache/discussion path. Any error, such as a missing folder, is swallowed, so a missing
		/// cache does nothing.
		/// </summary>
		public static void ClearCacheDirectory() {
			try {
				var cachePath = Path.Combine(Path.Combine(Prilatix.PrilatixApp.AppDataPath, "CDESK 3"), "cache", "discussion");
				var files =  Directory.GetFiles(cachePath);
				foreach (var file in files) {
					File.Delete(file);
				}
			} catch { }
		}

		protected override void OnShown(EventArgs e) {
			base.OnShown(e);
			cloudIcon?.ReInit();
		}

		/// <summary>
		/// Places a 500 by 500 editor under the anchor view, moving it left or up where it would
		/// pass the layout's edge. With a 1200-wide layout and a 100-wide view at x 900, 900 + 500
		/// exceeds 1200, so x becomes 900 - 500 + 100 = 500 and the editor's right edge lines up
		/// with the view's.
		/// </summary>
		public void ShowHtmlEditor(Control view, string content, CellEventArgs cellEventArgs) {
			dynamicLayout.Enabled = false;
			opacityBorder.Visible = true;
			opacityBorder.SetOpacity(50d / 100d);
			var height = 500;
			var width = 500;
			var viewLocation = PrilatixApplication.PrilatixInstance.GetPositionInControl(view, pixelLayout);
			var viewX = viewLocation.X;
			var viewY = viewLocation.Y + view.Height;
			if (viewX + width > pixelLayout.Width) {
				viewX = viewLocation.X - width + view.Width;
			}
			if (viewY + height > pixelLayout.Height) {
				// Puts the editor's bottom at the view's top; a view at y 600 gives y 100.
				viewY = viewLocation.Y - height;
			}
			pixelLayout.Move(htmlEditor, viewX, viewY);
			htmlEditor.Visible = true;
			htmlEditor.Height = height;
			htmlEditor.Width = width;
			htmlEditor.CellEventArgs = cellEventArgs;
			htmlEditor.Html = content;
			htmlEditor.Focus();
		}

		/// <summary>
		/// Uses a darker 80 percent dimming than the 50 percent of the other layers, and disables
		/// the main layout until HideImageBrowser runs.
		/// </summary>
		public void ShowImageBrowser(List<Prilatix.Attachment> attachments, Prilatix.Attachment attachment, bool hardDelete, bool canDelete, string title) {
			opacityBorder.SetOpacity(80d / 100d);
			imageBrowserView.Title = title;
			opacityBorder.Visible = true;
			imageBrowserView.Visible = true;
			imageBrowserView.HardDelete = hardDelete;
			imageBrowserView.CanDelete = canDelete;
			imageBrowserView.SelectAttachmnent = attachment;
			imageBrowserView.Attachments = attachments;
			dynamicLayout.Enabled = false;
			HideWebViews?.Invoke(this, true);
		}

		/// <summary>
		/// The panel is built on first use and reused afterwards, placed 30 pixels from the right
		/// edge just under the toolbar panel; OnSizeChanged keeps it at that spot.
		/// </summary>
		public void ShowProfile() {
			if (profileView == null) {
				profileView = new ProfileViewPanel() {
					Width = 480,
					Height = 560
				};
				profileView.ProfileView.CancelClicked += ProfileView_CancelClicked;
				pixelLayout.Add(profileView, pixelLayout.Width - profileView.Width - 30, ToolbarPanel.Height);
			}
			HideWebViews?.Invoke(this, true);
			opacityBorder.SetOpacity(50d / 100d);
			opacityBorder.Visible = true;
			profileView.Visible = true;
		}

		public void ShowSettings() {
			if (settingsView == null) {
				settingsView = new SettingsViewPanel() {
					Width = 480,
					Height = 560
				};
				settingsView.SettingsView.CancelClicked += SettingsView_CancelClicked;
				pixelLayout.Add(settingsView, pixelLayout.Width - settingsView.Width - 30, ToolbarPanel.Height);
			}
			HideWebViews?.Invoke(this, true);
			opacityBorder.SetOpacity(50d / 100d);
			opacityBorder.Visible = true;
			settingsView.Visible = true;
		}

		/// <summary>
		/// Kills the whole process, which also ends the tray client worker and any running tasks.
		/// </summary>
		protected override void OnClosed(EventArgs e) {
			base.OnClosed(e);
			System.Diagnostics.Process.GetCurrentProcess().Kill();
		}
		/// <summary>
		/// Ctrl+W closes the selected tab when it is a MainTabPage, and the key is marked handled
		/// even when no tab closes.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e) {
			if (e.Control && e.Key == Keys.W) {
				var tab = tabBar?.SelectedPage as MainTabPage;
				tab?.Close();
				e.Handled = true;
				return;
			}
			base.OnKeyDown(e);
		}

		protected override void OnLoad(EventArgs e) {
			base.OnLoad(e);
			// Downloads the configuration in the background only when one is already loaded.
			Task.Run(() => {
				if (Prilatix.PrilatixApp.Config != null) {
					Prilatix.Login.DownloadConfig(false, false);
				}
			});
			#region Events

			// Handlers are attached here and removed in OnUnLoad.
			createItemBtn.MouseUp += CreateItemBtn_MouseUp;
			imageBrowserView.CloseClicked += HideImageBrowser;
			imageBrowserView.SizeClicked += ImageBrowserView_SizeClicked;
			#endregion Events
		}

		private void ImageBrowserView_SizeClicked(object sender, EventArgs e) {
			PositionImageBrowser();
		}

		/// <summary>
		/// Sizes every stacked layer to the content so the overlays cover the whole window, and
		/// keeps the profile, settings and image browser panels in place.
		/// </summary>
		protected override void OnSizeChanged(EventArgs e) {
			base.OnSizeChanged(e);
			if (Content != null) {
				opacityBorder.Size = Content.Size;
				dynamicLayout.Size = Content.Size;
				progressPanel.Size = Content.Size;
				offlineMsg.Size = Content.Size;
				pixelLayout.Size = Content.Size;
				if (profileView != null) {
					pixelLayout.Move(profileView, pixelLayout.Width - profileView.Width - 30, ToolbarPanel.Height);
				}
				if (settingsView != null) {
					pixelLayout.Move(settingsView, pixelLayout.Width - settingsView.Width - 30, ToolbarPanel.Height);
				}
				PositionImageBrowser();
			}
		}
		public void ShowOfflineMsg() {
			// The visibility check keeps the message from being queued again while it is already
			// shown; the change itself is posted to the UI thread.
			if (!offlineMsg.Visible) {
				Application.Instance.AsyncInvoke(() => {
					HideWebViews?.Invoke(this, true);
					offlineMsg.Visible = true;
					offlineMsg.UpdateMessage();
				});
			}
		}
		/// <summary>
		/// Shows whether the server can be reached: the state of the view model, and the offline
		/// message while it cannot. The message comes up on a change only, so one closed to
		/// continue offline stays closed until the server has answered again.
		/// </summary>
		public void SetConnected(bool connected) {
			Application.Instance.Invoke(() => {
				// SetClientMode also writes IsConnected at startup, so a later report of that same
				// state changes nothing.
				if (DataContext is v2.ViewModels.MainViewModel viewModel && viewModel.IsConnected != connected) {
					viewModel.IsConnected = connected;
					if (connected) {
						HideOfflineMsg();
					} else {
						ShowOfflineMsg();
					}
				}
			});
		}
		public void HideOfflineMsg() {
			if (offlineMsg.Visible) {
				Application.Instance.AsyncInvoke(() => {
					HideWebViews?.Invoke(this, false);
					offlineMsg.Visible = false;
				});
			}

		}
		
		/// <summary>
		/// In window mode the browser is 200 pixels smaller in each direction and inset by 100:
		/// content of 1400 by 900 gives 1200 by 700 at (100, 100). Full screen uses the full size
		/// at the origin. Math.Max keeps sizes from going negative in a very small window.
		/// </summary>
		private void PositionImageBrowser() {
			var xOffset = imageBrowserView.Fullscreen ? 0 : 200;
			imageBrowserView.Width = Math.Max(0, Content.Width - (xOffset));
			imageBrowserView.Height = Math.Max(0, Content.Height - (xOffset));
			pixelLayout.Move(imageBrowserView, (xOffset / 2), ((xOffset / 2)));
		}

		protected override void OnUnLoad(EventArgs e) {

			#region Events
			createItemBtn.MouseUp -= CreateItemBtn_MouseUp;
			imageBrowserView.CloseClicked -= HideImageBrowser;
			imageBrowserView.SizeClicked -= ImageBrowserView_SizeClicked;
			if (profileView?.ProfileView != null) {
				profileView.ProfileView.CancelClicked -= ProfileView_CancelClicked;
			}
			if (settingsView?.SettingsView != null) {
				settingsView.SettingsView.CancelClicked -= SettingsView_CancelClicked;
			}
			// The timer and collateral layout exist only when the warehouse option built them.
			if (collateralTimer != null) {
				collateralTimer.Elapsed -= CollateralTimer_Elapsed;
			}
			if (collateralLayout != null) {
				collateralLayout.MouseEnter -= CollateralLayout_MouseEnter;
			}
			#endregion Events

			base.OnUnLoad(e);
		}

		private void CreateItemBtn_MouseUp(object sender, MouseEventArgs e) {
			if (DataContext is v2.ViewModels.MainViewModel viewModel) {
				// Opens the create menu just below the bottom-left corner of the create button.
				viewModel.ShowCreateMenu(createItemBorder, new PointF(0, createItemBorder.Size.Height));
			}
		}

		private void HideImageBrowser(object sender, EventArgs e) {
			HideWebViews?.Invoke(this, false);
			imageBrowserView.Visible = false;
			opacityBorder.Visible = false;
			dynamicLayout.Enabled = true;
		}

		/// <summary>
		/// Runs on every InitToolbarItems call, which clears customToolbar first. The controls are
		/// created once, then re-added each time, so Recreate keeps the same instances and
		/// bindings.
		/// </summary>
		private void InitCustomToolbar() {
			if (Prilatix.PrilatixApp.Config.VeltanorWarehouse) {
				if (veltanorIn == null) {
					veltanorIn = new VeltanorButtonIn();
					veltanorIn.BindDataContext(c => c.Visible, (ViewModels.MainViewModel m) => m.CreateVeltanorInVisible, DualBindingMode.OneWay);
				}
				if (veltanorOut == null) {
					veltanorOut = new VeltanorButtonOut();
					veltanorOut.BindDataContext(c => c.Visible, (ViewModels.MainViewModel m) => m.CreateVeltanorOutVisible, DualBindingMode.OneWay);
				}
				if (bevoricollateral == null) {
					bevoricollateral = new Label() {
						Font = FormHelper.PoppinsSemiBold11,
						TextColor = PrilatixColors.DefaultForeground,
					};
				}
				if (collateralTimer == null) {
					// The timer is not started here; the first SetCollateral call starts it
					// through its Stop and Start.
					collateralTimer = new Timer(30000) { AutoReset = true };
					collateralTimer.Elapsed += CollateralTimer_Elapsed;
					Task.Run(() => SetCollateral());
				}
				if (collateralLayout == null) {
					collateralLayout = new StackLayout() {
						Orientation = Orientation.Vertical,
						VerticalContentAlignment = VerticalAlignment.Center,
						Items = {
							new Label() {
								Font = FormHelper.PoppinsSemiBold,
								TextColor = PrilatixColors.DefaultForeground,
								Text = Prilatix.Language.Translate("collateral"),
							},
							bevoricollateral,
						}
					};
					collateralLayout.MouseEnter += CollateralLayout_MouseEnter;
				}
				customToolbar.Items.Add(collateralLayout);
				customToolbar.Items.Add(veltanorIn);
				customToolbar.Items.Add(veltanorOut);
			}
		}

		private void CollateralLayout_MouseEnter(object sender, MouseEventArgs e) {
			Task.Run(() => SetCollateral());
		}

		private void CollateralTimer_Elapsed(object sender, ElapsedEventArgs e) {
			SetCollateral();
		}
		/// <summary>
		/// Runs on thread-pool and timer threads. It fetches the collateral with a 5-second
		/// timeout, strips line feeds and parses the text with the invariant culture. "1234.5\n"
		/// becomes 1234.5 and is shown with two decimals and the euro sign. The label is updated
		/// through AsyncInvoke.
		/// </summary>
		private void SetCollateral() {
			try {
				var responseString = string.Empty;
				var request = (HttpWebRequest)WebRequest.Create("https://warehouse.example/api/collateral?value=true");
				request.Timeout = 5000;
				request.AutomaticDecompression = DecompressionMethods.GZip;
				using (var response = (HttpWebResponse)request.GetResponse()) {
					using (var stream = response.GetResponseStream()) {
						using (var streamReader = new StreamReader(stream)) {
							responseString = streamReader.ReadToEnd();
						}
					}
				}
				if (double.TryParse(responseString.Replace("\n", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out var number)) {
					Application.Instance.AsyncInvoke(() => {
						bevoricollateral.Text = number.ToString("N2") + " €";
					});
				}
			} catch { }
			// Restarting after every fetch, including hover and failed ones, puts the next timed
			// refresh 30 seconds after the latest attempt.
			if (collateralTimer != null) {
				collateralTimer.Stop();
				collateralTimer.Start();
			}
		}

		/// <summary>
		/// Falls back to the primary screen while no main window is registered.
		/// </summary>
		public static Screen CurrentScreen {
			get {
				return PrilatixApplication.PrilatixInstance?.Main != null ? PrilatixApplication.PrilatixInstance.Main.Screen : Screen.PrimaryScreen;
			}
		}
		/// <summary>
		/// Sizes a form to the working area less a tenth of its width and 40 pixels of height,
		/// centred horizontally and 30 pixels below the screen top. A 1920 by 1040 working area
		/// gives 1728 by 1000 at x offset 96.
		/// </summary>
		public static void SetModalOnScreen(Form form) {
			form.ClientSize = new Size((int)(CurrentScreen.WorkingArea.Width - (CurrentScreen.WorkingArea.Width / 10)), (int)(CurrentScreen.WorkingArea.Height - 40));
			form.Location = new Point((int)CurrentScreen.Bounds.X + (int)((CurrentScreen.WorkingArea.Width / 10) / 2), (int)(CurrentScreen.Bounds.Y + 30));
			form.Bounds = new Rectangle(form.Location.X, form.Location.Y, form.ClientSize.Width, form.ClientSize.Height);
			form.Size = new Size((int)(CurrentScreen.WorkingArea.Width - (CurrentScreen.WorkingArea.Width / 10)), (int)(CurrentScreen.WorkingArea.Height - 40));
		}
		private void InitLayout() {
			BackgroundColor = PrilatixColors.DefaultBackground;
			Style = "cdesk";

			ToolBar = new ToolBar() {
				TextAlign = ToolBarTextAlign.Underneath,
				Style = "cdesk",
			};
			// Holds the warehouse controls and is filled by InitCustomToolbar.
			customToolbar = new StackLayout() {
				Orientation = Orientation.Horizontal,
				VerticalContentAlignment = VerticalAlignment.Center,
				Spacing = InfoPanelItemSpacing,
				Padding = InfoPanelPadding,
			};
			messageIcon = new Listing.MessagesQuickView();
			cloudIcon = new Listing.SyncInfoView();
			userIcon = new Listing.ProfileDropdownView();
			SetUserIcon();
			infoPanel = new StackLayout() {
				Orientation = Orientation.Horizontal,
				Spacing = InfoPanelItemSpacing,
				Padding = InfoPanelPadding,
				VerticalContentAlignment = VerticalAlignment.Center,
				Items = {
					new StackLayoutItem(){ Control = messageIcon, VerticalAlignment = VerticalAlignment.Stretch, },
					new StackLayoutItem(){ Control = cloudIcon, VerticalAlignment = VerticalAlignment.Stretch, },
					new StackLayoutItem(){ Control = userIcon, VerticalAlignment = VerticalAlignment.Stretch, },
				}
			};
			createItemBtn = new ImageView() {
				Image = ResourcesManager.GetImage("menu_add"),
				Width = CreateItemBtnWidth,
				Cursor = Cursors.Pointer,
			};
			createItemBorder = new Panel() {
				Padding = CreateItemPadding,
				Content = createItemBtn,
			};
			ToolbarPanel = new Panel();
			tabBar = new Controls.Listing.MainTabControl();
			// The tab bar follows the view model's selected section one way only.
			tabBar.BindDataContext(c => c.SelectedToolbarSection, (v2.ViewModels.MainViewModel m) => m.SelectedToolbarSection, DualBindingMode.OneWay);
			dynamicLayout = new DynamicLayout();
			// The top row holds the create button, the stretching toolbar panel, the warehouse
			// items and the info icons; the row below lets the tab bar take all remaining space.
			dynamicLayout.BeginVertical();
			dynamicLayout.BeginHorizontal();
			dynamicLayout.Add(createItemBorder, false, false);
			dynamicLayout.Add(ToolbarPanel, true, false);
			dynamicLayout.Add(customToolbar, false, false);
			dynamicLayout.Add(infoPanel, false, false);
			dynamicLayout.EndHorizontal();
			dynamicLayout.EndVertical();
			dynamicLayout.BeginVertical(yscale: true, xscale: true);
			dynamicLayout.Add(tabBar, true, true);
			dynamicLayout.EndVertical();
			dynamicLayout.Style = "border";

			pixelLayout = new PixelLayout();
			progressPanel = new WebProgressBar() {
				Visible = false,
			};
			imageBrowserView = new ImageBrowserView() {
				Visible = false,
			};
			opacityBorder = new Panel() {
				Visible = false,
				BackgroundColor = PrilatixColors.DefaultBorder,
			};
			opacityBorder.SetOpacity(80d / 100d);
			htmlEditor = new GridHtmlEditor() {
				Visible = false,
			};
			offlineMsg = new NoConnectionView() {
				Visible = false,
			};
			// Every layer sits at the origin and is sized by OnSizeChanged; only the HTML editor,
			// profile and settings panels are moved elsewhere.
			pixelLayout.Add(dynamicLayout, 0, 0);
			pixelLayout.Add(progressPanel, 0, 0);
			pixelLayout.Add(opacityBorder, 0, 0);
			pixelLayout.Add(imageBrowserView, 0, 0);
			pixelLayout.Add(htmlEditor, 0, 0);
			pixelLayout.Add(offlineMsg, 0, 0);
			Content = new Panel() {
				Content = pixelLayout
			};
			Style = "PrilatixForm2";

			// Runs after all controls exist, because these steps use the toolbars, the view model
			// and the offline message.
			InitToolbarItems();
			SetClientMode();
			ClearCacheDirectory();
		}

		/// <summary>
		/// Awaits a connection check on the UI thread, passes the result to InternetAccess and
		/// shows the offline message if there is none; it never hides it.
		/// </summary>
		private void SetClientMode() {
			Application.Instance.AsyncInvoke(async () => {
				if (DataContext is v2.ViewModels.MainViewModel viewModel) {
					viewModel.IsConnected = await Prilatix.InternetAccess.CheckConnection();
					Prilatix.InternetAccess.SetClientMode(viewModel.IsConnected);
					if (!viewModel.IsConnected) {
						ShowOfflineMsg();
					}
				}
			});
		}

		/// <summary>
		/// Both toolbars are emptied first, so calling this again does not duplicate items. Without
		/// a configuration both stay empty.
		/// </summary>
		private void InitToolbarItems() {
			ToolBar.Items.Clear();
			customToolbar.Items.Clear();
			if (Prilatix.PrilatixApp.Config == null) {
				return;
			}
			InitCustomToolbar();

			// Puts a divider before the first section and after each one, so three sections give
			// four dividers.
			ToolBar.Items.Add(new SeparatorToolItem() { Type = SeparatorToolItemType.Divider, Style = "cdesk" });
			try {
				foreach (var s in Prilatix.MenuManager.Sections) {
					var button = new Controls.Listing.ToolbarButton(s) {
						DataContext = DataContext,
					};
					button.BindDataContext(c => c.SelectedToolbarSection, (v2.ViewModels.MainViewModel m) => m.SelectedToolbarSection, DualBindingMode.OneWay);
					ToolBar.Items.Add(button);
					ToolBar.Items.Add(new SeparatorToolItem() { Type = SeparatorToolItemType.Divider, Style = "cdesk" });
				}
			} catch { }
		}

		private void ProfileView_CancelClicked(object sender, EventArgs e) {
			HideProfile();
		}

		private void SettingsView_CancelClicked(object sender, EventArgs e) {
			HideSettings();
		}

		private void SetUserIcon() {
			// A stored base64 avatar becomes the icon; otherwise the default user image is used.
			if (!string.IsNullOrEmpty(Prilatix.PrilatixApp.Config?.User?.avatarBase64)) {
				userIcon.Image = new Bitmap(Convert.FromBase64String(Prilatix.PrilatixApp.Config.User.avatarBase64));
			} else {
				userIcon.Image = ResourcesManager.GetImage("toolbar_user");
			}
			if (Prilatix.PrilatixApp.Config?.User != null) {
				// Sets the window title to the user's name and server, replacing the fixed title.
				Title = Prilatix.PrilatixApp.Config.User.name + " - " + Prilatix.PrilatixApp.Config.Server;
				userIcon.ToolTip = Prilatix.PrilatixApp.Config.User.name + "\n" + Prilatix.PrilatixApp.Config.Server;
				userIcon.SetWarningVisibility();
			} else {
				userIcon.ToolTip = null;
			}
		}

		/// <summary>
		/// Discussions are matched by id_req and every other type by id, so AddPage finds a
		/// discussion's tab by that field.
		/// </summary>
		internal static int GetObjectId<T>(T obj) where T : class, IListItem, Prilatix.IDatabaseObject, Prilatix.IOfflineObject, new() {
			if (obj is Prilatix.Discussion discussion) {
				return discussion.id_req;
			}
			return ((Prilatix.IDatabaseObject)obj).id;
		}
		#endregion Functions
	}
}
