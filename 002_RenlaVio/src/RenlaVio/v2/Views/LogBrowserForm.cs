/*
 * Shows a window that lists log entries from a MainLogManager. It offers a source filter (Http,
 * Local, all), a debounced search box and previous/next paging. Every change goes through Refresh:
 * the first load, a segment switch, a search or a page move. Refresh reads the inputs on the UI
 * thread, runs the manager's search on a worker thread, then fills the bound list and the
 * from/to/total label back on the UI thread. A single-slot semaphore lets only one refresh run at
 * a time, so overlapping requests queue instead of interleaving their results. Segment and search
 * changes reset the offset to zero, and paging moves it by the manager's limit within the total.
 */
namespace RenlaVio.v2.Views
{
  using System;
  using System.Linq;
  using System.Threading.Tasks;
  using Eto.Drawing;
  using Eto.Forms;
  using Controls;
  using Listing;
  using RenlaVio.v2.IStyle;
  using Timer = System.Timers.Timer;
  using Prilatix;
  using Task = System.Threading.Tasks.Task;
  using SearchBox = RenlaVio.v2.Controls.SearchBox;

  public class LogBrowserForm : Form
  {
    private const int IconSize = 20;
    private const int SearchBoxHeight = 35;
    private const int SegmentBtnHeight = 30;
    private ToggleButton allBtn;
    /// <summary>
    /// Data store of the list box; Refresh changes it only inside a UI-thread invoke.
    /// </summary>
    private FilterCollection<PrilatixLog> Items = new FilterCollection<PrilatixLog>();
    private DynamicLayout dynamicLayout;
    private ToggleButton httpBtn;
    private ImageView icon;
    private ListBox listBox;
    private ToggleButton localBtn;
    private MainLogManager manager;
    private MainGridView.NavButton nextBtn;
    private Label noMsgLbl;
    private Label paginationLbl;
    private MainGridView.NavButton prevBtn;
    private SearchBox searchBox;
    private Timer searchTimer;
    private SegmentedControl segmentedControl;
    private ProgressBar spinner;
    private Label spinnerLbl;
    private Panel spinnerPanel;
    private Label title;
    private Size ProgressBarSize = new Size(20, 20);
    /// <summary>
    /// Single slot, so refreshes run strictly one after another.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim refreshLock = new System.Threading.SemaphoreSlim(1, 1);
    private int FromRecords { get; set; }

    /// <summary>
    /// Write-only; shows the spinner and its label while a refresh is in progress.
    /// </summary>
    private bool Loading
    {
      set
      {
        spinner.Enabled = value;
        spinner.Visible = value;
        spinnerLbl.Visible = value;
      }
    }

    private int ToRecords { get; set; }
    private int TotalRecords { get; set; }

    public LogBrowserForm()
    {
      this.Style = "prilatix";
      this.BackgroundColor = PrilatixColors.DefaultBackground;
      this.Title = Language.Translate("prilatix_log_browser");
      this.ClientSize = new Size(800, 600);

      manager = new MainLogManager();
      // One-shot 250 ms timer. Each keystroke restarts it, so a search runs only after typing
      // pauses for 250 ms.
      searchTimer = new Timer(250) { AutoReset = false };
      InitLayout();
    }

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);
      // Handlers are attached here and detached in OnUnLoad.
      segmentedControl.SelectedIndexChanged += SegmentedControl_SelectedIndexChanged;
      searchBox.TextBox.TextChanged += TextBox_TextChanged;
      searchTimer.Elapsed += SearchTimer_Elapsed;
      nextBtn.MouseUp += NextBtn_MouseUp;
      prevBtn.MouseUp += PrevBtn_MouseUp;
    }

    /// <summary>
    /// The first load runs after the load completes, when all controls exist.
    /// </summary>
    protected override async void OnLoadComplete(EventArgs e)
    {
      base.OnLoadComplete(e);
      await Refresh();
    }

    protected override void OnUnLoad(EventArgs e)
    {
      segmentedControl.SelectedIndexChanged -= SegmentedControl_SelectedIndexChanged;
      searchBox.TextBox.TextChanged -= TextBox_TextChanged;
      searchTimer.Elapsed -= SearchTimer_Elapsed;
      nextBtn.MouseUp -= NextBtn_MouseUp;
      prevBtn.MouseUp -= PrevBtn_MouseUp;
      base.OnUnLoad(e);
    }

    private void InitLayout()
    {
      dynamicLayout = new DynamicLayout
      {
        Padding = new Padding(IconSize, IconSize, 10, 5),
        BackgroundColor = PrilatixColors.DefaultBackground
      };

      listBox = new ListBox
      {
        Style = "LogView",
        DataStore = Items
      };
      listBox.FadeScroll(true);

      icon = new ImageView { Image = ResourcesManager.GetImage("ico-settings") };

      title = new Label
      {
        Font = FormHelper.PoppinsSemiBold11,
        TextColor = PrilatixColors.DefaultForeground,
        Text = Language.Translate("prilatix_log_browser"),
        Size = new Size(20, 20)
      };

      noMsgLbl = new Label
      {
        Font = FormHelper.PoppinsItalic,
        TextColor = PrilatixColors.DefaultForeground,
        VerticalAlignment = VerticalAlignment.Center,
        TextAlignment = TextAlignment.Center,
        Text = Language.Translate("prilatix_msg_filterNoItems")
      };

      searchBox = new SearchBox
      {
        Height = SearchBoxHeight
      };
      searchBox.TextBox.PlaceholderText=Language.Translate("prilatix_default_search_lbl");
      dynamicLayout.BeginVertical(null, new Size(IconSize,0));
      dynamicLayout.BeginHorizontal();
      dynamicLayout.Add(icon,false,true);
      dynamicLayout.Add(title,true,true);
      dynamicLayout.EndHorizontal();
      dynamicLayout.EndVertical();

      dynamicLayout.BeginVertical(new Padding(0,10));
      dynamicLayout.Add(new Panel()
      {
        BackgroundColor = PrilatixColors.SegmentedButtonBorder,
        Height = 1
      }, true, false);
      dynamicLayout.EndVertical();
      
      httpBtn = new ToggleButton
      {
        Height = SegmentBtnHeight,
        Text = "Http"
      };
      localBtn = new ToggleButton
      {
        Height = SegmentBtnHeight,
        Text = "Local"
      };
      allBtn = new ToggleButton
      {
        Height = SegmentBtnHeight,
        Text = Language.Translate("prilatix_all_lbl")
      };
      segmentedControl = new SegmentedControl(new ToggleButton[] { httpBtn, localBtn, allBtn });
      // Set before the handlers are attached in OnLoad, so this initial selection does not trigger
      // a refresh; the first refresh comes from OnLoadComplete.
      segmentedControl.SelectedSegment = 0;
      
      dynamicLayout.BeginVertical();
      dynamicLayout.Add(segmentedControl, true, true);
      dynamicLayout.EndVertical();

      dynamicLayout.BeginVertical(new Padding(0, 10));
      dynamicLayout.Add(searchBox, true, true);
      dynamicLayout.EndVertical();

      // The empty-result label and the list share the expanding section; Refresh shows the label
      // only when there are no items.
      dynamicLayout.BeginVertical(new Padding(0, 10), null, true, true);
      dynamicLayout.Add(noMsgLbl, true, false);
      dynamicLayout.Add(listBox, true, true);
      dynamicLayout.EndVertical();

      nextBtn = new MainGridView.NavButton { Image = ResourcesManager.GetImage("ico-arrow-right3") };

      prevBtn = new MainGridView.NavButton { Image = ResourcesManager.GetImage("ico-arrow-left3") };
      paginationLbl = new Label
      {
        Font = FormHelper.PoppinsRegular11,
        TextColor = PrilatixColors.Text1,
        VerticalAlignment = VerticalAlignment.Center
      };

      spinner = new ProgressBar
      {
        Indeterminate = true,
        Style = "MaterialCircularProgressBar",
        Size = ProgressBarSize
      };
      spinner.Value = 0;

      spinnerPanel = new Panel
      {
        Content = spinner,
        BackgroundColor = Colors.Transparent,
        Size = ProgressBarSize
      };

      spinnerLbl = new Label
      {
        Font = FormHelper.PoppinsItalic,
        TextColor = PrilatixColors.PlaceholderForeground,
        VerticalAlignment = VerticalAlignment.Center,
        Text = Language.Translate("prilatix_loading_lbl")
      };

      // The leading expanding space pushes the loading text, pagination label, spinner and
      // navigation buttons to the right edge.
      dynamicLayout.BeginVertical(null, new Size(5,0));
      dynamicLayout.BeginHorizontal();
      dynamicLayout.AddSpace(true);
      dynamicLayout.Add(spinnerLbl, false, false);
      dynamicLayout.Add(paginationLbl, false, false);
      dynamicLayout.Add(spinnerPanel, false, true);
      dynamicLayout.Add(prevBtn, false, false);
      dynamicLayout.Add(nextBtn, false, false);
      dynamicLayout.EndHorizontal();
      dynamicLayout.EndVertical();

      Content = dynamicLayout;
    }

    private async void NextBtn_MouseUp(object sender, EventArgs e)
    {
      // Paging does nothing unless the manager uses a limit.
      if (manager != null && manager.UseLimit)
      {
        // Example: offset 0, limit 50, total 120 steps to 50 and then 100; from 100, the next
        // offset of 150 is not below 120, so the page stays.
        var toOffset = manager.LimitOffset + manager.limit;
        if (toOffset < TotalRecords)
        {
          manager.LimitOffset = toOffset;
          await Refresh();
        }
      }
    }

    private async void PrevBtn_MouseUp(object sender, EventArgs e)
    {
      if (manager != null && manager.UseLimit)
      {
        // Example: offset 50 with limit 50 goes back to 0; from 0, the offset of -50 is rejected.
        var toOffset = manager.LimitOffset - manager.limit;
        if (toOffset >= 0)
        {
          manager.LimitOffset = toOffset;
          await Refresh();
        }
      }
    }

    private Task Refresh()
    {
      // Runs on a worker thread and waits for the lock, so concurrent calls queue in turn.
      return Task.Run(async () =>
      {
        await refreshLock.WaitAsync();
        try
        {
        var searchFor = "";
        var segment = 0;
        // The search text and segment are captured on the UI thread, together with turning the
        // spinner on, before the worker uses them.
        await Application.Instance.InvokeAsync(() =>
        {
          Loading = true;
          searchFor = searchBox.TextBox.Text;
          segment = segmentedControl.SelectedSegment;
        });
        await Task.Delay(500);
        manager.Refresh();
        // segmentedControl.SelectedSegment is read inside the UI invoke above.
        TotalRecords = manager.PerformSearch(searchFor, segment, false, false);
        // The from value shows the zero-based offset as it is.
        FromRecords = manager.LimitOffset;
        // Capped at the total. Example: offset 100, limit 50, total 120 gives 120 rather than 150.
        ToRecords = Math.Min(manager.LimitOffset + manager.limit, TotalRecords);
        
        manager.SetSearchResult(searchFor);
        var items = manager.SearchItems;
        // A synchronous invoke keeps the lock held until the list and label are updated, so the
        // next refresh cannot begin before these results are shown.
        Application.Instance.Invoke(() =>
        {
          Items.Clear();
          // Null or empty results leave the list empty, which makes the no-items label visible.
          if (items != null && items.Count > 0)
            Items.AddRange(items);
          noMsgLbl.Visible = Items.Count == 0;
          paginationLbl.Text = Language.Translate("prilatix_default_from") + ": " + FromRecords + "   " +
                               Language.Translate("prilatix_default_to") + ": " + ToRecords + "   " +
                               Language.Translate("prilatix_default_total") + ": " + TotalRecords;
          Loading = false;
        });
        }
        finally
        {
          // Released in finally so that a failing search does not block every later refresh.
          refreshLock.Release();
        }
      });
    }

    private async void SearchTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
      // The timer fires on a thread-pool thread; Refresh handles the UI access itself. The offset
      // is reset so a new search starts at the first page.
      manager.LimitOffset = 0;
      await Refresh();
    }

    private async void SegmentedControl_SelectedIndexChanged(object sender, int e)
    {
      // A different source starts again from the first page.
      manager.LimitOffset = 0;
      await Refresh();
    }

    private void TextBox_TextChanged(object sender, EventArgs e)
    {
      // Stopping before starting restarts the full 250 ms countdown on each change.
      searchTimer.Stop();
      searchTimer.Start();
    }
  }
}
