/*
 * Shows a clickable sync status icon with two count badges and a dropdown that lists records not
 * yet synced, with pagination and a save-all action. Status values come in two ways: bindings to a
 * SyncInfoViewModel created in InitLayout, and data-context bindings to a MainViewModel. Each
 * change goes through OnPropertyChanged, which updates the matching icon, label or badge. SetState
 * and SetObjectsIcon combine the error count, the not-synced count and ConnectorsState into one
 * tri-state State. SetCloudIcon then uses State, SyncState, WebSocketState and IsConnected to pick
 * the main toolbar image.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Eto.Forms;
using Eto.Drawing;
using RenlaVio.v2.Controls;
using RenlaVio.v2.ViewModels;
using RenlaVio.v2.Views.ListRow;
using Prilatix;
using RenlaVio.v2.IStyle;

namespace RenlaVio.v2.Views.Listing
{
public class SyncInfoView : DropDownBase
{
    private const int BadgeSize = 20;

    private const int DropDownHeight = 500;

    private const int DropDownWidth = 400;

    private const int IconSize = 12;

    private const int NavBtnSize = 16;

    /// <summary>
    /// Three-valued connector result: null shows the yellow connector icon, and false or true is
    /// combined with IsConnected to choose red or green.
    /// </summary>
    private bool? _connectorsState;

    private string _connectorsStatus;

    private bool _doasEnabled;

    private int _errorCount;

    private bool _exchangeEnabled;

    private bool _isConnected;

    /// <summary>
    /// Backing value for InvalidateGrid; its value is never read back here, since only the change
    /// notification matters.
    /// </summary>
    private bool _invalidate;

    private bool _isLoading;

    private int _notSyncedCount;

    /// <summary>
    /// Combined state written only by SetState: false when there are errors or a connector failure,
    /// null when records are pending or connectors are undetermined, and true otherwise.
    /// </summary>
    private bool? _state;

    private bool _syncState;

    private string _syncStatus;

    private bool _webSocketState;

    private string _webSocketStatus;

    /// <summary>
    /// Shown at the bottom-left of the icon only while offline; see the IsConnected case in
    /// OnPropertyChanged.
    /// </summary>
    private OfflineReffreshButton warningIcon;

    private ImageView connectorsIcon;

    private Label connectorsLbl;

    private DynamicLayout dropDownLayout;

    private Panel errorBorder;

    private Label errorLbl;

    private GridPanel gridPanel;

    private GridView gridView;

    private ImageView imageView;

    private ImageView multiSave;

    private ImageView nextBtn;

    private Label noneLbl;

    private Panel notSyncedBorder;

    private Label notSyncedLbl;

    private ImageView objectsIcon;

    private Label objectsLbl;

    private Label paginationLbl;

    private PixelLayout pixelLayout;

    private ImageView prevBtn;

    private RefreshButton refreshButton;

    private ImageView syncIcon;

    private Label syncLbl;

    private Label offlineLbl;

    private ImageView webSocketIcon;

    private Label webSocketLbl;

    /// <summary>
    /// All the status properties below raise a notification only when the value really changes, so
    /// re-binding the same value does not repaint or recompute anything.
    /// </summary>
    public bool? ConnectorsState
    {
        get { return this._connectorsState; }
        set
        {
            if (this._connectorsState != value)
            {
                this._connectorsState = value;
                this.OnPropertyChanged("ConnectorsState");
            }
        }
    }

    public string ConnectorsStatus
    {
        get { return this._connectorsStatus; }
        set
        {
            if (this._connectorsStatus != value)
            {
                this._connectorsStatus = value;
                this.OnPropertyChanged("ConnectorsStatus");
            }
        }
    }

    public bool DoasEnabled
    {
        get { return this._doasEnabled; }
        set
        {
            if (this._doasEnabled != value)
            {
                this._doasEnabled = value;
                this.OnPropertyChanged("DoasEnabled");
            }
        }
    }

    public int ErrorCount
    {
        get { return this._errorCount; }
        set
        {
            if (this._errorCount != value)
            {
                this._errorCount = value;
                this.OnPropertyChanged("ErrorCount");
            }
        }
    }

    public bool ExchangeEnabled
    {
        get { return this._exchangeEnabled; }
        set
        {
            if (this._exchangeEnabled != value)
            {
                this._exchangeEnabled = value;
                this.OnPropertyChanged("ExchangeEnabled");
            }
        }
    }

    /// <summary>
    /// The notification is raised through Application.Instance.Invoke, so the IsConnected case,
    /// which shows the offline label and warning icon and re-raises the icon states, runs on the UI
    /// thread.
    /// </summary>
    public bool IsConnected
    {
        get { return this._isConnected; }
        set
        {
            if (this._isConnected != value)
            {
                this._isConnected = value;
                Application.Instance.Invoke(() =>
                {
                    this.OnPropertyChanged("IsConnected");
                });
            }
        }
    }

    /// <summary>
    /// There is no equality check, so every assignment, even of the same value, raises
    /// InvalidateGrid and repaints the grid through the UI thread.
    /// </summary>
    public bool InvalidateGrid
    {
        get { return this._invalidate; }
        set
        {
            this._invalidate = value;
            this.OnPropertyChanged("InvalidateGrid");
        }
    }

    /// <summary>
    /// No change check: each assignment swaps the save-all icon for the spinning refresh button (or
    /// back) and disables the whole control while loading. SetState also writes multiSave.Visible,
    /// so whichever of the two runs last decides it.
    /// </summary>
    public bool IsLoading
    {
        get { return this._isLoading; }
        set
        {
            this._isLoading = value;

            this.refreshButton.IsLoading = value;
            this.refreshButton.Visible = value;
            this.multiSave.Visible = !value;

            this.Enabled = !value;
        }
    }

    /// <summary>
    /// Also bound to ViewModel.IsSyncing, like IsLoading, so both write Enabled with the same
    /// value.
    /// </summary>
    public bool IsDisabled
    {
        get { return !this.Enabled; }
        set { this.Enabled = !value; }
    }

    public int NotSyncedCount
    {
        get { return this._notSyncedCount; }
        set
        {
            if (this._notSyncedCount != value)
            {
                this._notSyncedCount = value;
                this.OnPropertyChanged("NotSyncedCount");
            }
        }
    }

    public bool? State
    {
        get { return this._state; }
        set
        {
            if (this._state != value)
            {
                this._state = value;
                this.OnPropertyChanged("State");
            }
        }
    }

    public bool SyncState
    {
        get { return this._syncState; }
        set
        {
            if (this._syncState != value)
            {
                this._syncState = value;
                this.OnPropertyChanged("SyncState");
            }
        }
    }

    public string SyncStatus
    {
        get { return this._syncStatus; }
        set
        {
            if (this._syncStatus != value)
            {
                this._syncStatus = value;
                this.OnPropertyChanged("SyncStatus");
            }
        }
    }

    public bool WebSocketState
    {
        get { return this._webSocketState; }
        set
        {
            if (this._webSocketState != value)
            {
                this._webSocketState = value;
                this.OnPropertyChanged("WebSocketState");
            }
        }
    }

    public string WebSocketStatus
    {
        get { return this._webSocketStatus; }
        set
        {
            if (this._webSocketStatus != value)
            {
                this._webSocketStatus = value;
                this.OnPropertyChanged("WebSocketStatus");
            }
        }
    }

    /// <summary>
    /// The popup is placed against the pixel layout that holds the icon and badges, and its content
    /// is the two-panel grid built in InitDropDownLayout.
    /// </summary>
    protected override Control PlacementTarget => this.pixelLayout;

    protected override Control PopupContent => this.gridPanel;

    private SyncInfoViewModel ViewModel { get; set; }

    public SyncInfoView() { this.ReInit(); }

    /// <summary>
    /// Re-reads the connector flags from the global config, re-translates the labels that already
    /// exist, refreshes the view model and then recomputes State and the objects icon. Calling it
    /// again later re-applies config and language changes.
    /// </summary>
    public async void ReInit()
    {
        // Each flag is true only when every link of the config chain is non-null and the
        // connector's enabled flag is set; a missing node gives false.
        this.ExchangeEnabled = Prilatix.PrilatixApp.Config?.GlobalSettings?.extsys?.connectors?.exchange != null && Prilatix.PrilatixApp.Config.GlobalSettings.extsys.connectors.exchange.enabled;
        this.DoasEnabled = Prilatix.PrilatixApp.Config?.GlobalSettings?.extsys?.connectors?.doas != null && Prilatix.PrilatixApp.Config.GlobalSettings.extsys.connectors.doas.enabled;

        // The labels are null until InitLayout and InitDropDownLayout have created them, so
        // translation is skipped for any that do not exist yet.
        if (this.noneLbl != null)
        {
            this.noneLbl.Text = Prilatix.Language.Translate("prilatix_msg_filterNoItems");
        }

        if (this.objectsLbl != null)
        {
            this.objectsLbl.Text = Prilatix.Language.Translate("not_synced_records");
        }

        await this.ViewModel?.Refresh();

        // SetState runs before SetObjectsIcon; both use the counts just refreshed, and
        // SetObjectsIcon finishes with SetCloudIcon, so the toolbar image reflects the new State.
        this.SetState();
        this.SetObjectsIcon();
    }

    /// <summary>
    /// Builds the dropdown contents from controls created in InitLayout, such as the icons, the
    /// grid, the pagination buttons and the refresh and save buttons, so InitLayout must have run
    /// first or those cells are added empty.
    /// </summary>
    protected override void InitDropDownLayout()
    {
        Panel panel1 = new Panel { Style = "DropDownPanel", BackgroundColor = PrilatixColors.DefaultBackground };
        panel1.Margin(2, 2, 2, 2);

        this.gridPanel = new GridPanel();

        // Setting the layout's DataContext to the SyncInfoViewModel is what feeds the
        // paginationLbl text and gridView DataStore data-context bindings made in InitLayout.
        this.dropDownLayout = new DynamicLayout { DataContext = this.ViewModel, Padding = 10 };

        // initialize
        this.offlineLbl = new Label { Font = FormHelper.PoppinsRegular, TextColor = PrilatixColors.Text2, Text = Prilatix.Language.Translate("prilatix_no_network_connection_lbl"), Visible = !this.IsConnected };
        this.syncLbl = new Label { Font = FormHelper.PoppinsRegular, TextColor = PrilatixColors.Text2 };
        this.webSocketLbl = new Label { Font = FormHelper.PoppinsRegular, TextColor = PrilatixColors.Text2 };
        // The initial visibility follows the config flags, but the IsConnected binding below and
        // the DoasEnabled/ExchangeEnabled case in OnPropertyChanged overwrite it later.
        this.connectorsLbl = new Label { Font = FormHelper.PoppinsRegular, TextColor = PrilatixColors.Text2, Visible = this.ExchangeEnabled || this.DoasEnabled };
        this.objectsLbl = new Label { Font = FormHelper.PoppinsSemiBold, TextColor = PrilatixColors.Text1, Text = Prilatix.Language.Translate("not_synced_records"), };

        // setup bindings
        this.syncLbl.Bind(c => c.Text, this, m => m.SyncStatus);
        this.webSocketLbl.Bind(c => c.Text, this, m => m.WebSocketStatus);
        this.connectorsLbl.Bind(c => c.Text, this, m => m.ConnectorsStatus);
        // All three status labels are hidden while offline; offlineLbl, which shares the first row
        // with syncLbl, is shown instead.
        this.syncLbl.Bind(c => c.Visible, this, m => m.IsConnected);
        this.webSocketLbl.Bind(c => c.Visible, this, m => m.IsConnected);
        this.connectorsLbl.Bind(c => c.Visible, this, m => m.IsConnected);

        // First block: three icon-plus-label rows for sync, web socket and connectors. Only the
        // label column stretches horizontally.
        this.dropDownLayout.BeginVertical(padding: null, spacing: new Size(10, 5));
        var stackLayout = new StackLayout { Orientation = Orientation.Horizontal, Items = { this.offlineLbl, this.syncLbl } };
        this.dropDownLayout.BeginHorizontal();
        this.dropDownLayout.Add(this.syncIcon, false, false);
        this.dropDownLayout.Add(stackLayout, true, false);
        this.dropDownLayout.EndHorizontal();
        this.dropDownLayout.BeginHorizontal();
        this.dropDownLayout.Add(this.webSocketIcon, false, false);
        this.dropDownLayout.Add(this.webSocketLbl, true, false);
        this.dropDownLayout.EndHorizontal();
        this.dropDownLayout.BeginHorizontal();
        this.dropDownLayout.Add(this.connectorsIcon, false, false);
        this.dropDownLayout.Add(this.connectorsLbl, true, false);
        this.dropDownLayout.EndHorizontal();
        this.dropDownLayout.EndVertical();

        // Header row for the record list: the objects icon, the stretching title, then the refresh
        // spinner and save-all icon (only one is visible at a time), and a fixed 33-pixel empty
        // cell on the right.
        this.dropDownLayout.BeginVertical(padding: new Padding(0, 10, 0, 0));
        this.dropDownLayout.BeginHorizontal();
        this.dropDownLayout.Add(this.objectsIcon, false, false);
        this.dropDownLayout.AddCentered(this.objectsLbl, new Padding(10, 0, 0, 0), xscale: true, yscale: false, horizontalCenter: false, verticalCenter: false);
        this.dropDownLayout.Add(this.refreshButton, false, false);
        this.dropDownLayout.Add(this.multiSave, false, false);
        this.dropDownLayout.AddCentered(null, new Padding(0, 0, 33, 0), xscale: false, yscale: false, horizontalCenter: false, verticalCenter: false);
        this.dropDownLayout.EndHorizontal();
        this.dropDownLayout.EndVertical();

        // Grid area, the only block that scales vertically. noneLbl sits centred above the grid
        // and SetState shows it only when State is true after the counts.
        this.dropDownLayout.BeginVertical(new Padding(0, 10, 0, 0), yscale: true);
        this.dropDownLayout.AddCentered(this.noneLbl, xscale: false, yscale: false, horizontalCenter: true, verticalCenter: true);
        this.dropDownLayout.Add(this.gridView, xscale: true, yscale: true);
        this.dropDownLayout.EndVertical();

        this.dropDownLayout.BeginVertical(spacing: new Size(10, 0));
        this.dropDownLayout.BeginHorizontal();
        this.dropDownLayout.Add(this.paginationLbl, true, true);
        this.dropDownLayout.Add(this.prevBtn, false, false);
        this.dropDownLayout.Add(this.nextBtn, false, false);
        this.dropDownLayout.EndHorizontal();
        this.dropDownLayout.EndVertical();

        // The width matches the -400 used for HorizontalOffset below.
        this.dropDownLayout.Width = DropDownWidth;
        this.dropDownLayout.Create();

        // PopupContent returns gridPanel, so both of its panels are filled before the base
        // implementation is called.
        this.gridPanel.Panel1 = panel1;
        this.gridPanel.Panel2 = this.dropDownLayout;

        base.InitDropDownLayout();

        // Right-aligns the 400-wide popup with the control: for a control 60 pixels wide the popup
        // starts 340 pixels to the left of it.
        this.dropDown.HorizontalOffset = -400 + this.Width;
        this.dropDown.VerticalOffset = -2;
        this.dropDown.Height = DropDownHeight;
    }

    /// <summary>
    /// Creates the view model, the toolbar icon with its badges, and the dropdown's inner controls,
    /// and wires the bindings. The view model is created first because every Bind below uses it as
    /// the source.
    /// </summary>
    protected override void InitLayout()
    {
        this.ViewModel = new SyncInfoViewModel();

        // setup bindings
        this.Bind(c => c.InvalidateGrid, this.ViewModel, m => m.Invalidate);
        // The counts arrive from the view model and are turned into badges and state by the
        // ErrorCount and NotSyncedCount cases in OnPropertyChanged.
        this.Bind(c => c.NotSyncedCount, this.ViewModel, m => m.NotSyncedCount);
        this.Bind(c => c.ErrorCount, this.ViewModel, m => m.ErrorCount);
        this.Bind(c => c.IsDropDownOpen, this.ViewModel, m => m.IsDropDownOpen);

        // initialize
        this.pixelLayout = new PixelLayout();
        // Starts with a fixed toolbar image; SetCloudIcon replaces it once the states are known.
        this.imageView = new ImageView { Image = ResourcesManager.GetImage("toolbar_synchro1"), Cursor = Cursors.Pointer, Height = 48 };
        this.errorLbl = new Label { Font = FormHelper.PoppinsSemiBold, TextColor = Colors.White, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
        this.notSyncedLbl = new Label { Font = FormHelper.PoppinsSemiBold, TextColor = Colors.White, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
        // Both badges start hidden and become visible only when their count is above zero.
        this.errorBorder = new Panel { Style = "rounded", BackgroundColor = PrilatixColors.NotificationCountError, Content = this.errorLbl, Size = new Size(BadgeSize, BadgeSize), Visible = false, Tag = 10 };
        this.notSyncedBorder = new Panel { Style = "rounded", BackgroundColor = PrilatixColors.NotificationCountNotSynced, Content = this.notSyncedLbl, Size = new Size(BadgeSize, BadgeSize), Visible = false, Tag = 10 };
        this.noneLbl = new Label { Font = FormHelper.PoppinsItalic, TextColor = PrilatixColors.DefaultForeground, Text = Prilatix.Language.Translate("prilatix_msg_filterNoItems") };
        this.multiSave = new ImageView { Image = ResourcesManager.GetImage("ico-multisave"), ToolTip = Prilatix.Language.Translate("save_all"), Cursor = Cursors.Pointer };
        // refreshButton, multiSave and the pagination buttons are created here but placed in
        // InitDropDownLayout.
        this.refreshButton = new RefreshButton { Size = new Size(BadgeSize, BadgeSize), Visible = false };

        this.warningIcon = new OfflineReffreshButton { IsLoading = false, Size = new Size(NavBtnSize, NavBtnSize) };
        // IsLoading and IsDisabled both follow IsSyncing, so syncing shows the spinner and
        // disables the control at the same time.
        this.Bind(c => c.IsLoading, this.ViewModel, m => m.IsSyncing);
        this.Bind(c => c.IsDisabled, this.ViewModel, m => m.IsSyncing);

        // All overlays are added at 0,0; OnSizeChanged moves them to their real positions once the
        // size is known.
        this.pixelLayout.Add(this.imageView, 0, 0);
        this.pixelLayout.Add(this.errorBorder, 0, 0);
        this.pixelLayout.Add(this.notSyncedBorder, 0, 0);
        this.pixelLayout.Add(this.warningIcon, 0, 0);

        this.syncIcon = new ImageView { Size = new Size(IconSize, IconSize), Image = ResourcesManager.GetImage("isychro-ico-color-red") };
        this.webSocketIcon = new ImageView { Size = new Size(IconSize, IconSize), Image = ResourcesManager.GetImage("isychro-ico-color-red") };
        this.connectorsIcon = new ImageView { Size = new Size(IconSize, IconSize), Visible = this.ExchangeEnabled || this.DoasEnabled };
        this.objectsIcon = new ImageView { Size = new Size(IconSize, IconSize) };

        // BindDataContext
        this.BindDataContext(c => c.IsConnected, (MainViewModel m) => m.IsConnected);
        // These properties come from a MainViewModel expected as this control's data context; each
        // change is handled in OnPropertyChanged.
        this.BindDataContext(c => c.SyncState, (MainViewModel m) => m.SyncState);
        this.BindDataContext(c => c.WebSocketState, (MainViewModel m) => m.WebSocketState);
        this.BindDataContext(c => c.ConnectorsState, (MainViewModel m) => m.ConnectorsState);
        this.BindDataContext(c => c.SyncStatus, (MainViewModel m) => m.SyncStatus); // Text
        this.BindDataContext(c => c.WebSocketStatus, (MainViewModel m) => m.WebSocketStatus); // Text
        this.BindDataContext(c => c.ConnectorsStatus, (MainViewModel m) => m.ConnectorsStatus); // Text

        // grid view
        this.gridView = new GridView { AllowMultipleSelection = false, GridLines = GridLines.None, ShowHeader = false, Style = "SyncInfoView" };
        // A single borderless, non-sortable column whose SyncListRow cell draws each whole row.
        this.gridView.Columns.Add(new GridColumn
        {
            DataCell = new SyncListRow(),
            Editable = false,
            Expand = true,
            AutoSize = false,
            Resizable = false,
            Sortable = false
        });

        // pagination
        this.nextBtn = new ImageView { Image = ResourcesManager.GetImage("ico-arrow-right"), Size = new Size(NavBtnSize, NavBtnSize), Cursor = Cursors.Pointer };
        this.prevBtn = new ImageView { Image = ResourcesManager.GetImage("ico-arrow-left"), Size = new Size(NavBtnSize, NavBtnSize), Cursor = Cursors.Pointer };
        this.paginationLbl = new Label { TextColor = PrilatixColors.DefaultForeground, Font = FormHelper.PoppinsRegular, TextAlignment = TextAlignment.Right };
        // Both bindings use the SyncInfoViewModel that InitDropDownLayout sets as the dropdown
        // layout's data context.
        this.paginationLbl.BindDataContext(c => c.Text, (SyncInfoViewModel m) => m.PaginationString);
        this.gridView.BindDataContext(c => c.DataStore, (SyncInfoViewModel m) => m.DataSet);

        this.Content = this.pixelLayout;
    }

    /// <summary>
    /// The three mouse handlers and the view model handlers attached here are detached again in
    /// OnUnLoad, keeping the pairs balanced across load and unload.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);

        this.prevBtn.MouseUp += this.PrevBtn_MouseUp;
        this.nextBtn.MouseUp += this.NextBtn_MouseUp;
        this.multiSave.MouseUp += this.MultiSave_MouseUp;

        this.ViewModel.RegisterHandlers();
    }

    /// <summary>
    /// Loads the first data once loading has completed, in addition to the refresh done by ReInit.
    /// </summary>
    protected override async void OnLoadComplete(EventArgs e)
    {
        base.OnLoadComplete(e);

        await this.ViewModel.Refresh();
    }

    /// <summary>
    /// Clicking toggles the popup: it opens only when it is closed and CanOpenDropDown allows it,
    /// and in every other case the click closes it. Marking the event handled keeps the click from
    /// going further.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        e.Handled = true;

        if (this.CanOpenDropDown)
        {
            if (!this.IsDropDownOpen)
            {
                this.IsDropDownOpen = true;
                return;
            }
        }

        this.IsDropDownOpen = false;
    }

    /// <summary>
    /// Central reaction to every property notification. Counts update badges and recompute State,
    /// connectivity re-runs the icon cases, and opening the popup repaints the grid. Cases that
    /// touch controls from the count or flag notifications are wrapped in
    /// Application.Instance.Invoke.
    /// </summary>
    protected override async void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        base.OnPropertyChanged(propertyName);

        switch (propertyName)
        {
            // The grid can be null while InitLayout is still setting up bindings, so invalidation
            // is skipped then.
            case "InvalidateGrid":
                {
                    if (this.gridView == null)
                    {
                        return;
                    }

                    Application.Instance.Invoke(this.gridView.Invalidate);

                    break;
                }
            // For example, an ErrorCount of 3 shows "3" in the red badge, makes State false and
            // turns the objects icon red; an ErrorCount of 0 hides the badge.
            case "ErrorCount":
                {
                    Application.Instance.Invoke(() =>
                   {
                       this.errorLbl.Text = this.ErrorCount.ToString();
                       this.errorBorder.Visible = this.ErrorCount > 0;

                       this.SetState();
                       this.SetObjectsIcon();
                   });
                    break;
                }
            case "NotSyncedCount":
                {
                    Application.Instance.Invoke(() =>
                    {
                        this.notSyncedLbl.Text = this.NotSyncedCount.ToString();
                        this.notSyncedBorder.Visible = this.NotSyncedCount > 0;

                        this.SetState();
                        this.SetObjectsIcon();
                    });
                    break;
                }
            // Shows or hides the offline label and warning icon, then re-raises the state and flag
            // notifications so every icon and connector control is recomputed with the new
            // connectivity.
            case "IsConnected":
                {
                    if (this.offlineLbl != null)
                    {
                        this.offlineLbl.Visible = !this.IsConnected;
                    }

                    if (this.warningIcon != null)
                    {
                        this.warningIcon.IsLoading = false;
                        this.warningIcon.Visible = !this.IsConnected;
                    }

                    this.OnPropertyChanged("SyncState");
                    this.OnPropertyChanged("WebSocketState");
                    this.OnPropertyChanged("ConnectorsState");
                    this.OnPropertyChanged("DoasEnabled");
                    this.OnPropertyChanged("ExchangeEnabled");

                    break;
                }
            // Green only when both synced and connected; going offline re-enters here through the
            // IsConnected case and turns the icon red.
            case "SyncState":
                {
                    this.syncIcon.Image = this.SyncState && this.IsConnected ? ResourcesManager.GetImage("isychro-ico-color-green") : ResourcesManager.GetImage("isychro-ico-color-red");

                    this.SetCloudIcon();

                    break;
                }
            case "WebSocketState":
                {
                    this.webSocketIcon.Image = this.WebSocketState && this.IsConnected ? ResourcesManager.GetImage("isychro-ico-color-green") : ResourcesManager.GetImage("isychro-ico-color-red");

                    this.SetCloudIcon();
                    break;
                }
            // Unlike the sync and web socket cases, this also calls SetState, because
            // ConnectorsState is part of the combined State.
            case "ConnectorsState":
                {
                    if (!this.ConnectorsState.HasValue)
                    {
                        this.connectorsIcon.Image = ResourcesManager.GetImage("isychro-ico-color-yellow");
                    }
                    else
                    {
                        this.connectorsIcon.Image = this.ConnectorsState.Value && this.IsConnected ? ResourcesManager.GetImage("isychro-ico-color-green") : ResourcesManager.GetImage("isychro-ico-color-red");
                    }

                    this.SetState();
                    this.SetCloudIcon();

                    break;
                }
            // Connector label and icon are shown only while connected and at least one of the two
            // connectors is enabled.
            case "DoasEnabled":
            case "ExchangeEnabled":
                {
                    Application.Instance.Invoke(() =>
                    {
                        if (this.connectorsLbl != null)
                        {
                            this.connectorsLbl.Visible = this.IsConnected && (this.DoasEnabled || this.ExchangeEnabled);
                        }

                        if (this.connectorsIcon != null)
                        {
                            this.connectorsIcon.Visible = this.IsConnected && (this.DoasEnabled || this.ExchangeEnabled);
                        }
                    });
                    break;
                }

            // Closing needs no work. After opening, the grid is repainted after a 200 ms delay.
            case "IsDropDownOpen":
                {
                    if (!this.IsDropDownOpen)
                    {
                        return;
                    }

                    await Task.Delay(200);

                    Application.Instance.Invoke(this.gridView.Invalidate);
                    break;
                }
        }
    }

    /// <summary>
    /// Lays out the overlays from the current height. With a height of 48, the warning icon goes to
    /// y 30, and the not-synced badge (x 20) and error badge (x 45) go to y 26.
    /// </summary>
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);

        this.pixelLayout.Size = this.Size;
        this.pixelLayout.Center(this.imageView);
        this.pixelLayout.Move(this.warningIcon, 0, this.Height - 18);
        this.pixelLayout.Move(this.notSyncedBorder, BadgeSize, this.Height - 2 - BadgeSize);
        this.pixelLayout.Move(this.errorBorder, 45, this.Height - 2 - BadgeSize);
    }

    /// <summary>
    /// Undoes the view model and mouse handler registrations made in OnLoad.
    /// </summary>
    protected override void OnUnLoad(EventArgs e)
    {
        base.OnUnLoad(e);

        this.ViewModel.RemoveHandlers();

        this.prevBtn.MouseUp -= this.PrevBtn_MouseUp;
        this.nextBtn.MouseUp -= this.NextBtn_MouseUp;
        this.multiSave.MouseUp -= this.MultiSave_MouseUp;
    }

    /// <summary>
    /// Saves all listed records through the view model. While syncing runs, the IsLoading binding
    /// swaps this icon for the spinner.
    /// </summary>
    private async void MultiSave_MouseUp(object sender, MouseEventArgs e)
    {
        await this.ViewModel.MultiSave();
    }

    /// <summary>
    /// Paging is left to the view model, which also supplies the PaginationString shown in
    /// paginationLbl.
    /// </summary>
    private void NextBtn_MouseUp(object sender, MouseEventArgs e)
    {
        this.ViewModel?.NextPage();
    }

    private void PrevBtn_MouseUp(object sender, MouseEventArgs e)
    {
        this.ViewModel?.PrevPage();
    }

    /// <summary>
    /// Picks the toolbar image. Offline gives a fixed image. When online, the twelve checks below
    /// cover each combination of SyncState, WebSocketState and State (true, false or null) once, so
    /// exactly one image is set.
    /// </summary>
    private void SetCloudIcon()
    {
        // offline
        if (!this.IsConnected)
        {
            // Returning here keeps the online combinations from overwriting the offline image.
            this.imageView.Image = ResourcesManager.GetImage("toolbar_synchro7");
            return;
        }

        if (!this.SyncState && !this.WebSocketState && this.State == null)
        {
            this.imageView.Image = ResourcesManager.GetImage("toolbar_synchro11");
        }

        if (!this.SyncState && !this.WebSocketState && this.State != null && this.State.Value == true)
        {
            this.imageView.Image = ResourcesManager.GetImage("toolbar_synchro3");
        }

        if (!this.SyncState && !this.WebSocketState && this.State != null && this.State.Value == false)
        {
            this.imageView.Image = ResourcesManager.GetImage("toolbar_synchro7");
        }

        if (this.SyncState && this.WebSocketState && this.State == null)
        {
            this.imageView.Image = ResourcesManager.GetImage("toolbar_synchro9");
        }

        if (this.SyncState && this.WebSocketState && this.State != null && this.State.Value == true)
        {
            this.imageView.Image = ResourcesManager.GetImage("toolbar_synchro1");
        }

        if (this.SyncState && this.WebSocketState && this.State != null && this.State.Value == false)
        {
            this.imageView.Image = ResourcesManager.GetImage("toolbar_synchro5");
        }

        if (this.SyncState && !this.WebSocketState && this.State == null)
        {
            this.imageView.Image = ResourcesManager.GetImage("toolbar_synchro10");
        }

        if (this.SyncState && !this.WebSocketState && this.State != null && this.State.Value == true)
        {
            this.imageView.Image = ResourcesManager.GetImage("toolbar_synchro2");
        }

        if (this.SyncState && !this.WebSocketState && this.State != null && this.State.Value == false)
        {
            this.imageView.Image = ResourcesManager.GetImage("toolbar_synchro6");
        }

        if (!this.SyncState && this.WebSocketState && this.State == null)
        {
            this.imageView.Image = ResourcesManager.GetImage("toolbar_synchro12");
        }

        if (!this.SyncState && this.WebSocketState && this.State != null && this.State.Value == true)
        {
            this.imageView.Image = ResourcesManager.GetImage("toolbar_synchro4");
        }

        if (!this.SyncState && this.WebSocketState && this.State != null && this.State.Value == false)
        {
            this.imageView.Image = ResourcesManager.GetImage("toolbar_synchro8");
        }
    }

    /// <summary>
    /// Objects icon precedence: any error gives red before pending records give yellow, and only
    /// zero of both gives green. It then refreshes the cloud icon, which depends on State.
    /// </summary>
    private void SetObjectsIcon()
    {
        if (this.ErrorCount > 0)
        {
            this.objectsIcon.Image = ResourcesManager.GetImage("isychro-ico-color-red");
        }
        else if (this.NotSyncedCount > 0)
        {
            this.objectsIcon.Image = ResourcesManager.GetImage("isychro-ico-color-yellow");
        }
        else
        {
            this.objectsIcon.Image = ResourcesManager.GetImage("isychro-ico-color-green");
        }

        this.SetCloudIcon();
    }

    /// <summary>
    /// Computes State in two steps: first from the counts (errors give false, pending gives null,
    /// otherwise true), then combined with ConnectorsState. The State change notification has no
    /// case in OnPropertyChanged, so only SetCloudIcon, called after this, reflects it.
    /// </summary>
    private void SetState()
    {
        // none synced count
        if (this.ErrorCount > 0)
        {
            this.State = false;
        }
        else if (this.NotSyncedCount > 0)
        {
            this.State = null;
        }
        else
        {
            this.State = true;
        }

        // The "no items" label and the save-all icon use the count-only State, before connectors
        // are taken into account, so exactly one of the two is visible.
        this.noneLbl.Visible = this.State == true;
        this.multiSave.Visible = !this.noneLbl.Visible;

        // connectors state
        if (this.ConnectorsState != null && this.State != null)
        {
            // Both known: the result is true only when connectors and records are both fine.
            this.State = this.ConnectorsState.Value && this.State.Value ? true : false;
            return;
        }

        // One side known as false makes the whole state false. For example, ConnectorsState null
        // with State false gives false.
        if ((this.ConnectorsState != null && !this.ConnectorsState.Value) ||
            (this.State != null && !this.State.Value))
        {
            this.State = false;
            return;
        }

        // Reached when nothing is known to be false but something is undetermined. For example,
        // with zero counts (true) and ConnectorsState null, the result is null.
        this.State = null;
    }
}
}
