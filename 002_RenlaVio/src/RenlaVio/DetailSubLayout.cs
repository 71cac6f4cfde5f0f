/*
 * An abstract stack-layout item that builds a detail pane: a horizontal tab strip inside a
 * scroller, a title label, an orange-and-grey rule, a subtitle, and an expanding content area that
 * starts out holding a loading label and spinner. Each control is created lazily by its getter and
 * cached in a field. The constructor sets InternalLayout as the item's control, so building that
 * tree runs the other getters in the order they appear there. Subclasses supply Layout, the count
 * text, loading and refreshing. ClearContent, ShowContent and HideContent change what is shown,
 * and Dispose detaches the tree and the loading controls.
 */
using System;
using RestSharp;
using Eto.Forms;
using Eto.Drawing;

using RenlaVio;
namespace RenlaVio
{
    public abstract class DetailSubLayout : StackLayoutItem
    {
		public DetailSubLayout.TabMode TabPosition;
		private StackLayout _contentPanel;
		private StackLayout _internalLayout;
		private ProgressBar _progress;
		private StackLayout _progressBar;
		private Spinner _spinner;
		private Label _spinnerMsg;
		private Label _subTitle;
		private StackLayout _tabLayout;
		private Label _title;
		private StackLayout _titleLayout;
		private const int TabHeight = 60;
		protected bool first = true;
		private Color TabLayoutBackground = ColorHelper.White;

		public abstract Control Layout { get; }

		public string ID
		{
			get;
			protected set;
		}
		public StackLayout InternalLayout
		{
			get
			{
				// Caches this in a local because the builder lambda below sets its field.
				DetailSubLayout detailSubLayout = this;
				if (detailSubLayout._internalLayout == null)
				{
					// Eto's Invoke runs the builder on the UI thread and waits for it, so the
					// field is already set when the return below reads it.
					Application.Instance.Invoke(() =>
					{
						detailSubLayout._internalLayout = new StackLayout
						{
							Orientation = Orientation.Vertical,
							HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Stretch,
							VerticalContentAlignment = Eto.Forms.VerticalAlignment.Stretch,
							Items = {
						new Scrollable{Content = Tablayout, Style="unified",Padding=new Padding(0,10), Border = BorderType.None },
						new Panel{Content=TitleView, Padding = new Padding(10,0,10,0) },TitleLayout,new Panel{Content=SubTitle, Padding = new Padding(10,0,10,0) }, new StackLayoutItem{Control = ContentPanel,Expand=true,VerticalAlignment = Eto.Forms.VerticalAlignment.Stretch}
					}
						};
					});

				}
				
				return detailSubLayout._internalLayout;
			}
		}
		public Label SubTitle
		{
			get
			{
				DetailSubLayout detailSubLayout = this;
				if (detailSubLayout._subTitle == null)
				{
					// With a height of zero the subtitle takes no vertical space when it is
					// created.
					detailSubLayout._subTitle = new Label()
					{
						Font = FormHelper.CellHeaderFont,
						TextColor = ColorHelper.CdeskDark,
						Height = 0
					};
				}
				return detailSubLayout._subTitle;
			}
		}
		public Button TabButton
		{
			get;
			set;
		}

		public StackLayout Tablayout
		{
			get
			{
				if (_tabLayout == null)
				{
					// Its background comes from the TabLayoutBackground field, which is white
					// unless changed before the first call.
					_tabLayout = new StackLayout
					{
						Orientation = Orientation.Horizontal,
						HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Left,
						VerticalContentAlignment = Eto.Forms.VerticalAlignment.Center,
						Spacing = 3,
						Padding = new Padding(7, 5, 0, 5),
						BackgroundColor = TabLayoutBackground,

					};
				}
				return _tabLayout;
			}
		}
		
		public string Title
		{
			get;
			protected set;
		}
		public Label TitleView
		{
			get
			{
				DetailSubLayout detailSubLayout = this;
				if (detailSubLayout._title == null)
				{
					// Text is copied from Title only once, when the label is built, so Title must
					// already be set by then.
					detailSubLayout._title = new Label()
					{
						TextAlignment = TextAlignment.Left,
						VerticalAlignment = Eto.Forms.VerticalAlignment.Top,
						Font = FormHelper.CellBigHeaderFont,
						TextColor = ColorHelper.Black,
						Wrap = WrapMode.Word,
						Text = Title
					};
				}
				return detailSubLayout._title;
			}
		}

		protected StackLayout ContentPanel
		{
			get
			{
				if (_contentPanel == null)
				{

					// Starts out holding only the loading stack, so the pane shows the message and
					// spinner until subclasses change the items.
					_contentPanel = new StackLayout
					{
						Orientation = Orientation.Vertical,
						HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Stretch,
						VerticalContentAlignment = Eto.Forms.VerticalAlignment.Stretch,
						Items = { ProgressBar }
					};
				}
				return _contentPanel;
			}
		}
		protected StackLayout ProgressBar
		{
			get
			{
				if (_progressBar == null)
				{

					_progressBar = new StackLayout
					{
						VerticalContentAlignment = Eto.Forms.VerticalAlignment.Center,
						HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Stretch,
						Orientation = Orientation.Vertical,
						Items = { SpinnerMsg, Spinner }
					};
				}
				return _progressBar;
			}
		}
		private ProgressBar Progress
		{
			get
			{
				DetailSubLayout detailSubLayout = this;
				if (detailSubLayout._progress == null)
				{
					detailSubLayout._progress = new ProgressBar()
					{
						ID = "progressbar",
						Indeterminate = true,
						Style = "unified",
						Value = 8,
						MinValue = 0,
						MaxValue = 10,
						Height = 2,
						Enabled = true
					};
				}
				return detailSubLayout._progress;
			}
		}
		private Spinner Spinner
		{
			get
			{
				if (_spinner == null)
				{
					_spinner = new Spinner
					{
						Size = new Size(100, 20),
						Enabled = true
					};
				}
				return _spinner;
			}
		}
		private Label SpinnerMsg
		{
			get
			{
				DetailSubLayout detailSubLayout = this;
				if (detailSubLayout._spinnerMsg == null)
				{
					detailSubLayout._spinnerMsg = new Label()
					{
						Text = "Loading",
						TextColor = ColorHelper.WelvaVik_HintColor,
						Width = 100,
						TextAlignment = TextAlignment.Center

					};
				}
				return detailSubLayout._spinnerMsg;
			}
		}
		private StackLayout TitleLayout
		{
			get
			{
				if (_titleLayout == null)
				{
					_titleLayout = new StackLayout
					{
						Orientation = Orientation.Horizontal,
						Padding = new Padding(10, 5, 5, 5),
						HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Stretch
					};
					// Reading TitleLayout here goes back into this getter, which returns the field
					// just assigned, so a second layout is never built.
					TitleLayout.Items.Add(new Panel()
					{
						BackgroundColor = ColorHelper.CdeskOrange,
						Height = 2,
						Width = 150,
					});
					// The grey panel's width of -1 with Expand makes it fill whatever width the
					// fixed 150-pixel orange segment leaves.
					TitleLayout.Items.Add(new StackLayoutItem
					{
						Control = new Panel()
						{
							BackgroundColor = ColorHelper.WelvaVik_BorderColor,
							Height = 2,
							Width = -1
						},
						Expand = true
					});
				}
				return _titleLayout;
			}
		}

		protected DetailSubLayout(string title)
        {
			// Title is set before InternalLayout is built, because TitleView reads Title when the
			// label is created.
			Title = title;
			Expand = true;
			HorizontalAlignment = Eto.Forms.HorizontalAlignment.Stretch;
			VerticalAlignment = Eto.Forms.VerticalAlignment.Stretch;
			Control = InternalLayout;

			// Each instance gets a fresh GUID string as its ID.
			ID = Guid.NewGuid().ToString();
		}
		public void ClearContent()
		{
			
			// This also removes the loading stack; the cached _progressBar is not put back by the
			// getter later.
			ContentPanel.Items.Clear();
		}

		/// <summary>
		/// Virtual so subclasses can release their own controls as well. The loading controls are
		/// detached and their fields cleared, so a later getter call would build new ones.
		/// </summary>
		public virtual void Dispose()
		{
			FormHelper.DetachAndDispose(InternalLayout, false);

			if (_progressBar != null && !_progressBar.IsDisposed)
			{
				_progressBar.Detach();
				_progressBar = null;
			}
			if (_spinnerMsg != null && !_spinnerMsg.IsDisposed)
			{
				_spinnerMsg.Detach();
				_spinnerMsg = null;
			}
			if (_spinner != null && !_spinner.IsDisposed)
			{
				_spinner.Detach();
				_spinner = null;
			}
			if (_progress != null && !_progress.IsDisposed)
			{
				_progress.Detach();
				_progress = null;
			}
		}
		
		public void HideContent()
		{
			// Only CellSubLayout instances are affected; for any other subclass this does nothing.
			if (this is CellSubLayout)
			{
				Layout.Detach();
			}
		}


		public void InitObject()
		{
			
		}

		public void RemoveProgressBar()
		{
			// On Mac this returns at once and the title rule is left as it is.
			if (PrilatixApplication.PrilatixInstance.GetPlatform == Platform.Mac)
			{
				return;
			}
			// Replaces all current items with the same orange and grey panels that TitleLayout
			// first creates.
			TitleLayout.Items.Clear();
			TitleLayout.Items.Add(new Panel()
			{
				BackgroundColor = ColorHelper.CdeskOrange,
				Height = 2,
				Width = 150
			});
			TitleLayout.Items.Add(new StackLayoutItem
			{
				Control = new Panel()
				{
					BackgroundColor = ColorHelper.WelvaVik_BorderColor,
					Height = 2,
					Width = -1
				},
				Expand = true
			});
		}

		public void ShowContent()
		{
			CellSubLayout cse = this as CellSubLayout;
			if (cse != null) {
				// Puts the subclass's Layout into that scroll view, the reverse of HideContent.
				cse.ScrollView.Content = Layout;
			}
		}
		protected void SetTabTitle()
        {
			try
			{
				// For example, a Title of "Notes" with GetCount returning " (3)" gives "Notes
				// (3)". Changing the style to an empty string first means setting "rounded" is
				// always a change from the current value. Any exception, including one from an
				// unset TabButton, is caught and ignored.
				TabButton.Text = Title + GetCount();
				TabButton.Style = "";
				TabButton.Style = "rounded";
			}
			catch { 
				
			}
		}
		public enum TabMode
		{
			Auto,
			Left,
			Right,
		}
		/// <summary>
		/// Its result is added directly to Title in the tab text, so it should include any
		/// separator it needs.
		/// </summary>
		public abstract string GetCount();
		public abstract void LoadContent();
		public abstract void Refresh();
	}
}
