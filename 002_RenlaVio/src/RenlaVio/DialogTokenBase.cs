/*
 * Implements an abstract pop-up form for picking a set of InovaObject "tokens" below or above a
 * parent control. Subclasses fill ValuesSearch and the Table from PerformSearch and ScrolledToEnd,
 * and a row activation turns the matching ValuesSearch entry into a token through AddToken.
 * AddToken keeps the Tokens list and the label rows in TokenLayout in step, enforcing the
 * duplicate and single-token rules. SetLocation decides whether the form opens above the parent,
 * which also fixes the order of the search box, list and buttons when Layout is first built. On
 * close, the chosen tokens are handed to SavePressed.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using Eto.Drawing;
using ValroRo;
using System.Linq;

namespace RenlaVio
{
	public abstract class DialogTokenBase : Eto.Forms.Form
	{
		/// <summary>
		/// Called with the search text when Enter is pressed and the text is not blank; its return
		/// value goes straight to AddToken.
		/// </summary>
		public Func<string, InovaObject> AddNewRecord { get; set; }
		private bool _supportNewRecords = false;
		/// <summary>
		/// Setting true subscribes the Enter handler that uses NewRecordAction, and setting false
		/// unsubscribes it; any exception from the subscription is swallowed.
		/// </summary>
		public bool SupportNewRecords
		{
			get
			{
				return _supportNewRecords;
			}
			set
			{
				_supportNewRecords = value;
				if (value) {
					try {
						AutoCompleteTextView.KeyUp += AutoCompleteTextView_KeyUp;
					} catch {
					}
				} else {
					try {
						AutoCompleteTextView.KeyUp -= AutoCompleteTextView_KeyUp;
					} catch {
					}
				}
			}
		}

		public System.Func<string, InovaObject> NewRecordAction { get; set; }

		/// <summary>
		/// Only runs while SupportNewRecords is true, and a null result from NewRecordAction adds
		/// nothing.
		/// </summary>
		private void AutoCompleteTextView_KeyUp(object sender, Eto.Forms.KeyEventArgs e)
		{
			if (e.Key == Keys.Enter && NewRecordAction != null) {
				var newRecord = NewRecordAction.Invoke(AutoCompleteTextView.Text);
				if (newRecord != null) {
					AddToken(newRecord);
				}
			}
		}

		protected bool allowDuplicates, allowMultipleTokens;
		protected bool hasPositiveButton;
		private List<InovaObject> _tokens = null;
		/// <summary>
		/// Set by SetLocation when the form would run past the bottom of the screen, and never
		/// cleared here; it is read once, when Layout is first built.
		/// </summary>
		private bool reverse = false;
		protected Control parentView = null;

		public EventHandler SavePressed { get; set; }
		/// <summary>
		/// Created lazily, so readers never see null unless null is assigned through the setter.
		/// </summary>
		public List<InovaObject> Tokens
		{
			get
			{
				return _tokens == null ? _tokens = new List<InovaObject>() : _tokens;
			}
			set
			{
				_tokens = value;
			}
		}
		private List<InovaObject> _valuesSearch = null;
		/// <summary>
		/// Indexed by the table's SelectedIndex in ItemClicked, so its order must match the rows
		/// shown in Table.
		/// </summary>
		public List<InovaObject> ValuesSearch
		{
			get
			{
				return _valuesSearch == null ? _valuesSearch = new List<InovaObject>() : _valuesSearch;
			}
			set
			{
				_valuesSearch = value;
			}
		}

		private StackLayout _filterLayout;
		protected StackLayout FilterLayout
		{
			get
			{
				if (_filterLayout == null) {
					_filterLayout = new Eto.Forms.StackLayout {
						Height = 30,
						Orientation = Eto.Forms.Orientation.Horizontal,
					};
				}
				return _filterLayout;
			}
		}

		private Eto.Forms.StackLayout _tokenLayout;
		protected Eto.Forms.StackLayout TokenLayout
		{
			get
			{
				if (_tokenLayout == null) {
					_tokenLayout = new Eto.Forms.StackLayout {
						Orientation = Eto.Forms.Orientation.Vertical,
						HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Left,
						VerticalContentAlignment = Eto.Forms.VerticalAlignment.Center,
						BackgroundColor = ColorHelper.White,
						Spacing = 5,
					};
				}
				return _tokenLayout;
			}
		}

		private StackLayout _buttons;
		/// <summary>
		/// The Close button is always present, and Save is added only when hasPositiveButton is
		/// set. These buttons are only placed in Layout when hasPositiveButton is true.
		/// </summary>
		private StackLayout Buttons
		{
			get
			{
				if (_buttons == null) {
					_buttons = new Eto.Forms.StackLayout {
						HorizontalContentAlignment = HorizontalAlignment.Right,
						VerticalContentAlignment = VerticalAlignment.Center,
						Orientation = Orientation.Horizontal,
						Items = {
							new Eto.Forms.Button((sender, e) => Close()){
								Text = Prilatix.Language.Translate("prilatix_default_close"),
								Font = FormHelper.SansProRegular,
								TextColor = ColorHelper.CdeskDark,
							},
						},
					};
					if (hasPositiveButton) {
						_buttons.Items.Add(new Eto.Forms.Button((sender, e) => Save())
							{
								Text = Prilatix.Language.Translate("save"),
								Font = FormHelper.SansProRegular,								
								TextColor = ColorHelper.CdeskDark,
							}
						);
						
					}
					if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac) {
						_buttons.Padding = new Padding(0, 10, 5, 10);
					}
				}
				return _buttons;
			}
		}
		
		private Eto.Forms.SearchBox _autoCompleteTextView = null;
		protected Eto.Forms.SearchBox AutoCompleteTextView
		{
			get
			{
				if (_autoCompleteTextView == null) {
					_autoCompleteTextView = new Eto.Forms.SearchBox {
						BackgroundColor = ColorHelper.White,
						Font = FormHelper.CellHintFont,
						PlaceholderText = Prilatix.Language.Translate("prilatix_default_search_lbl") + "...",
					};
					// Switches between the hint and value fonts depending on whether there is
					// text, then runs the subclass search on every change, including a change to
					// empty text.
					_autoCompleteTextView.TextChanged += delegate {
						_autoCompleteTextView.Font = string.IsNullOrEmpty(_autoCompleteTextView.Text)
						? FormHelper.CellHintFont
						: FormHelper.CellValueFont;
						PerformSearch();
					};
					// This Enter handler is always attached, separately from the one controlled by
					// SupportNewRecords. If both callbacks are set, one Enter key press can add
					// two tokens.
					_autoCompleteTextView.KeyUp += delegate(object sender, KeyEventArgs e) {
						if (e.Key == Keys.Enter && AddNewRecord != null && !string.IsNullOrWhiteSpace(_autoCompleteTextView.Text)) {
							AddToken(AddNewRecord(_autoCompleteTextView.Text));
						}
					};

				}
				return _autoCompleteTextView;
			}
		}

		protected abstract void PerformSearch();

		private StackLayout _layout = null;
		protected StackLayout Layout
		{
			get
			{
				if (_layout == null) {
					_layout = new Eto.Forms.StackLayout {
						Orientation = Eto.Forms.Orientation.Vertical,
						HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Stretch,
						VerticalContentAlignment = Eto.Forms.VerticalAlignment.Stretch,
						Spacing = 5,
					};
					// When reversed, the form sits above the parent, so the items are stacked
					// bottom-up with the search box next to the parent.
					if (reverse) {
						if (hasPositiveButton) {
							_layout.Items.Add(new StackLayoutItem {
								Control = Buttons,
								Expand = false,
								HorizontalAlignment = HorizontalAlignment.Right,
								VerticalAlignment = VerticalAlignment.Stretch,
							});
						}
						_layout.Items.Add(new StackLayoutItem {
							Control = Table,
							Expand = true,
							HorizontalAlignment = HorizontalAlignment.Stretch,
							VerticalAlignment = VerticalAlignment.Stretch,
						});
						_layout.Items.Add(AutoCompleteTextView);
						_layout.Items.Add(FilterLayout);
						_layout.Padding = new Padding(5, 10, 5, 5);
					} else {
						_layout.Items.Add(FilterLayout);
						_layout.Items.Add(AutoCompleteTextView);
						_layout.Items.Add(new StackLayoutItem {
							Control = Table,
							Expand = true,
							HorizontalAlignment = HorizontalAlignment.Stretch,
							VerticalAlignment = VerticalAlignment.Stretch,
						});
						if (hasPositiveButton) {
							_layout.Items.Add(new StackLayoutItem {
								Control = Buttons,
								Expand = false,
								HorizontalAlignment = HorizontalAlignment.Right,
								VerticalAlignment = VerticalAlignment.Stretch,
							});
						}
						_layout.Padding = new Padding(5, 5, 5, 10);
					}

				}
				return _layout;
			}
		}

		protected virtual int DialogHeight
		{
			get
			{
				return 200;
			}
		}

		/// <summary>
		/// InitView runs before the initial tokens are added, so Layout and Table exist first;
		/// TokenLayout only shows labels once it has a parent.
		/// </summary>
		protected DialogTokenBase(Control parentView, List<InovaObject> selectedObjects, bool allowMultipleTokens = true, bool allowDuplicates = false, bool hasPositiveButton = false)
		{
			this.parentView = parentView;
			this.allowDuplicates = allowDuplicates;
			this.allowMultipleTokens = allowMultipleTokens;
			this.hasPositiveButton = hasPositiveButton;
			this.BackgroundColor = ColorHelper.White;
			Style = "light";
			Style = "closeOnOutside";
			// Stops the owning window from moving while this pop-up is open; OnClosed sets it back
			// to movable.
			parentView.ParentWindow.Style = "movableFalse";
			InitView();
			foreach (var item in selectedObjects) {
				AddToken(item);
			}
			this.KeyUp += delegate(object sender, KeyEventArgs e) {
				if (Keys.Escape == e.Key) {
					this.Close();
				}
			};
		}

		/// <summary>
		/// Adds an item to Tokens and, if TokenLayout is on screen, adds a clickable label for it.
		/// With duplicates disallowed, an item that Tokens.Contains already reports is ignored.
		/// </summary>
		public void AddToken(InovaObject item)
		{
			if (!allowDuplicates && Tokens.Contains(item)) {
				return;
			}
			// In single-token mode, the list is replaced by a new one rather than cleared, so a
			// list obtained earlier from Tokens keeps its old contents.
			if (!allowMultipleTokens) {
				Tokens = new List<InovaObject>();
				TokenLayout.Items.Clear();
			}
			FillQueryUserProperties(item);
			Tokens.Add(item);
			// Without a parent, the item is only recorded in Tokens and gets no label.
			if (TokenLayout.Parent != null) {
				var token = new Eto.Forms.Label {
					Text = item.value,
					TextColor = ColorHelper.Black,
					ID = item.id.ToString(),
					Font = FormHelper.CellValueFont,
					TextAlignment = TextAlignment.Left,
				};
				// Clicking a label removes the token unless customFields holds a true "locked"
				// value; a missing or non-bool value throws, is caught, and removal goes ahead.
				token.MouseUp += delegate(object sender, MouseEventArgs e) {
					try {
						if ((bool)item.customFields["locked"]) {
							// no token remove if locked
							return;
						}
					} catch {
					}
					Tokens.Remove(item);
					int i = 0;
					// Finds the label by the ID taken from item.id, so if two labels share an id,
					// the first one is removed.
					foreach (var child in TokenLayout.Items) {
						if (child.Control.ID == token.ID) {
							TokenLayout.Items.RemoveAt(i);
							return;
						}
						i++;
					}
				};
				TokenLayout.Items.Add(token);
			}
		}

		protected virtual void FillQueryUserProperties(InovaObject item)
		{
			
		}

		protected void InitView()
		{
			// Width is the larger of the parent control and its logical parent, minus the padding
			// of a StackLayout parent. Example: widths 300 and 400 with 10 horizontal padding give
			// 390.
			int width = parentView.Width;
			if (parentView.LogicalParent != null) {
				width = Math.Max(width, parentView.LogicalParent.Width);
				StackLayout parent = parentView.Parent as StackLayout;
				if (parent != null) {
					width -= parent.Padding.Horizontal;
				}
			}
			ClientSize = new Size(width, DialogHeight);
			// SetLocation must run before Layout is first read so that the reverse flag is already
			// decided when the layout order is fixed.
			SetLocation();
			this.Content = Layout;
		}

		protected override void OnClosed(EventArgs e)
		{
			try  { parentView.ParentWindow.Style = "movableTrue";} catch { }
			// Tokens is passed as the sender, so the handler receives the final selection even
			// when the form was closed without Save.
			if (SavePressed != null) {
				SavePressed.Invoke(Tokens, new EventArgs());
			}
			base.OnClosed(e);
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			SetLocation();
		}

		protected void SetLocation()
		{
			// Opens the form below the parent by default, or above it when its top plus
			// DialogHeight reaches the working-area height. Example: with a 900 px working area, a
			// parent at Y 750 and a height of 200, 950 is at least 900, so the form goes to 750
			// minus the form height.
			float maxHeight = Screen.PrimaryScreen.WorkingArea.Height;
			int parentHeight = parentView.Height;
			if (parentView.Parent != null) {
				parentHeight = Math.Max(parentHeight, parentView.Parent.Height);
			}

			var screenLoc = parentView.LogicalParent.PointToScreen(parentView.Location);

			if ((int)screenLoc.Y + DialogHeight >= maxHeight) {
				reverse = true;
			}
			this.Location = new Point(	(int)screenLoc.X, 
				reverse ? (int)screenLoc.Y - this.Height : (int)screenLoc.Y + parentHeight);
		}

		protected virtual void Save()
		{
			
		}

		private CdeskListBox _table = null;

		protected CdeskListBox Table
		{
			get
			{
				if (_table == null) {
					_table = new CdeskListBox();
					_table.OnScrolledToEnd += delegate {
						ScrolledToEnd();
					};
					_table.Activated += delegate {
						ItemClicked();
					};
					// On Mac, a double click also adds the selected row, in addition to the
					// Activated event.
					if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac) {
						_table.MouseDoubleClick += _table_SelectedKeyChanged;
					}
				}
				return _table;
			}
			set
			{
				_table = value;
			}
		}
		private void _table_SelectedKeyChanged(object sender, EventArgs e)
		{
			ItemClicked();
		}
		
		protected abstract void ScrolledToEnd();

		protected virtual void ItemClicked()
		{
		
			// Rows with an empty SelectedKey are ignored; otherwise the ValuesSearch entry at the
			// same index becomes a token.
			if (string.IsNullOrEmpty(_table.SelectedKey)) {
				return;
			}
			AddToken(ValuesSearch[_table.SelectedIndex]);
		}
	}
}
