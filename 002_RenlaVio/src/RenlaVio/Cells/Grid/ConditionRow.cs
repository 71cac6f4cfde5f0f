/*
 * Builds one filter condition as a horizontal row: an optional AND/OR operator label, an operand
 * label that opens a menu, a caption label, and a value editor supplied by a factory. Picking an
 * operand decides whether the editor or the caption is shown. A shown editor gets focus; a hidden
 * one triggers a refresh of the enclosing filter view. Value reads and writes through whichever
 * editor type the factory returned. Enabled drives the row colours through TestColor and
 * TextColor, and the grid's buffered typed text is moved into the editor shortly after
 * construction.
 */
using Prilatix;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using static Prilatix.CustomProperty;

namespace RenlaVio.Cells.Grid
{
	public class ConditionRow : StackLayout, INotifyPropertyChanged
	{
		Color testColor = Colors.White;
		Color textColor = Colors.White;
		OperandItem _operand;
		OperatorItem _operator;
		Action deleteAction;
		/// <summary>
		/// Starts false, so a new row is disabled until it is clicked or Enabled is set.
		/// </summary>
		bool enabled;
		Label label;
		bool operandDisabled;
		ContextMenu operandDropDown;
		List<OperandItem> operands;
		Label operandView;
		bool operatorDisabled;
		ContextMenu operatorDropDown;
		Label operatorView;
		/// <summary>
		/// Reentrancy guard for the select editor's item events; since UpdateFilter is async void,
		/// it is only held across the part of UpdateFilter that runs before its first await.
		/// </summary>
		bool updating;
		Control valueView;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Set by the delete menu command just before deleteAction runs.
		/// </summary>
		public bool Deleted { get; set; }

		public bool Enabled
		{
			get => enabled;
			set
			{
				if (enabled != value)
				{
					enabled = value;

					OnPropertyChanged(nameof(Enabled));
					OnEnabledChanged(EventArgs.Empty);
				}
			}
		}

		public bool HandleSelect { get; set; }

		/// <summary>
		/// During Init valueView is still null, so the first assignment from operands[0] only
		/// updates the icon label and tooltip.
		/// </summary>
		public OperandItem Operand
		{
			get => _operand;
			set
			{
				_operand = value;

				operandView.Text = value.GetTextIcon();
				operandView.ToolTip = value.Text;

				if (valueView != null)
				{
					// IsNull and IsNotNull take no value, so for them the editor is hidden and the
					// caption shows the operand text instead.
					valueView.Visible =
						value.operand != Prilatix.Operand.IsNull &&
						value.operand != Prilatix.Operand.IsNotNull;
					label.Visible = !valueView.Visible;
					label.Text = value.Text;

					// A visible editor awaits input and gets focus; with no value to type, the
					// filter is refreshed at once.
					if (valueView.Visible)
						RequestFocus();
					else
						UpdateFilter();
				}
			}
		}

		public OperatorItem Operator
		{
			get => _operator;
			set
			{
				// On a row built without the operator label, assignments are ignored and Operator
				// stays null.
				if (operatorView != null)
				{
					_operator = value;

					operatorView.Text = value.GetTextIcon();
					operatorView.ToolTip = value.Text;
				}
			}
		}

		public Color TestColor
		{
			get => testColor;
			set
			{
				if (testColor != value)
				{
					testColor = value;

					OnPropertyChanged(nameof(TestColor));
				}
			}
		}
		public Color TextColor
		{
			get => textColor;
			set
			{
				if (textColor != value)
				{
					textColor = value;

					OnPropertyChanged(nameof(TextColor));
				}
			}
		}

		/// <summary>
		/// Maps the editor type to a value: seconds for a time view, text for a text area, the
		/// selection value for a select, and the picker value for a date picker; any other editor
		/// yields null.
		/// </summary>
		public object Value
		{
			get
			{
				if (valueView is PrilatixTimeCell.TimeView timeView)
				{
					return timeView.Seconds;
				}
				else if (valueView is PrilatixTextCell.GridTextArea textBox)
				{
					return textBox.Text;
				}
				else if (valueView is ApiSelectBase2 apiSelect)
				{
					// With HandleSelect on, pending input in the select is handled and the control
					// is rebuilt before its value is read.
					if (HandleSelect)
					{
						apiSelect.Handle();
						apiSelect.Recreate();
					}
					return apiSelect.Value;
				}
				else if (valueView is DateTimePicker datetimePicker)
				{
					return datetimePicker.Value;
				}
				return null;
			}
			set
			{
				if (valueView is PrilatixTimeCell.TimeView timeView)
				{
					// Values that cannot be converted fall back to zero: "90" gives 90, "abc"
					// gives 0.
					int seconds = 0;

					try
					{
						seconds = Convert.ToInt32(value);
					}
					catch { }

					timeView.Seconds = seconds;
				}

				if (valueView is PrilatixTextCell.GridTextArea textBox)
				{
					textBox.Text = (value == null ? "" : value.ToString());
				}

				if (valueView is ApiSelectBase2 apiSelect)
				{
					if (value == null)
					{
						apiSelect.Clear();
					}
					else
					{
						apiSelect.Value = value;
						apiSelect.Recreate();
					}
				}

				if (valueView is DateTimePicker datetimePicker)
				{
					// Null clears the picker, a DateTime is set directly, and a string is parsed;
					// an unparsable string leaves the picker unchanged.
					if (value == null)
					{
						datetimePicker.Value = null;
					}
					if (value is DateTime datetime)
					{
						datetimePicker.Value = datetime;
					}
					if (value is string str && DateTime.TryParse(str, out DateTime date))
					{
						datetimePicker.Value = date;
					}
				}
			}
		}

		/// <summary>
		/// OnEnabledChanged is called explicitly because the Enabled setter only fires on a change,
		/// and the initial false state would otherwise never apply its colours.
		/// </summary>
		public ConditionRow(List<OperandItem> operands, Func<Control> createView, Action deleteAction, bool showOperator)
		{
			Init(operands, createView, deleteAction, showOperator);

			OnEnabledChanged(EventArgs.Empty);
		}

		void ApiSelect_ItemAdded(object sender, EventArgs e)
		{
			if (!updating)
			{
				updating = true;

				UpdateFilter();

				updating = false;
			}
		}

		void ApiSelect_ItemRemoved(object sender, EventArgs e)
		{
			if (!updating)
			{
				updating = true;

				UpdateFilter();

				updating = false;
			}
		}

		void Init(List<OperandItem> operands, Func<Control> createView, Action deleteAction, bool showOperator)
		{
			this.operands = operands;
			this.deleteAction = deleteAction;

			Orientation = Orientation.Horizontal;
			VerticalContentAlignment = VerticalAlignment.Stretch;

			// The row background follows TestColor one way, so OnEnabledChanged recolours the row.
			this.Bind(c => c.BackgroundColor, this, m => m.TestColor, DualBindingMode.OneWay);

			this.Rounded(2);

			this.Margin(2, 2, 2, 2);

			this.SetBorder(Colors.Gray, 1, 2);

			if (showOperator)
			{
				operatorView = new Label() { Width = 25, TextColor = Colors.White, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
				operatorView.MouseUp += OperatorView_MouseUp;
				Operator = new OperatorItem(Prilatix.Operator.OR, "OR");

				this.Items.Add(new Panel { Content = operatorView, BackgroundColor = ColorHelper.CdeskDark, Cursor = Cursors.Pointer });
			}

			operandView = new Label() { Width = 25, Height = 25, TextColor = Colors.White, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
			operandView.MouseUp += OperandView_MouseUp;
			// Requires a non-empty operand list; the first entry is the initial operand.
			Operand = operands[0];

			var operandViewPanel = new Panel { Content = operandView, BackgroundColor = ColorHelper.DiscussionBlue, Cursor = Cursors.Pointer };
			operandViewPanel.Rounded(0, 2, 0, 2);
			operandViewPanel.Margin(0, 0, 3, 0);

			this.Items.Add(operandViewPanel);

			label = new Label { Visible = false, VerticalAlignment = VerticalAlignment.Center };
			label.Bind(c => c.TextColor, this, m => m.TextColor, DualBindingMode.OneWay);
			this.Items.Add(new StackLayoutItem { VerticalAlignment = VerticalAlignment.Center, Control = label });

			valueView = createView();
			// The editor is enabled only while the row is enabled.
			valueView.Bind(c => c.Enabled, this, m => m.Enabled, DualBindingMode.OneWay);
			valueView.Height = 25;
			this.Items.Add(new StackLayoutItem { Control = valueView, Expand = true });

			// Runs on the UI thread after a 50 ms delay and only for an enabled row. ClearText
			// runs before SetBufferedText, so when the grid holds buffered text it replaces the
			// editor's text instead of being prepended to it.
			Application.Instance.Invoke<Task>(async () =>
			{
				await Task.Delay(50);

				if (Enabled)
				{
					ClearText();

					valueView?.Focus();

					SetBufferedText();
				}
			});
		}

		private string GetBufferdText(PropertyDataType type, string text)
		{
			// Int keeps digits only: "-1.5a" becomes "15".
			if (type == PropertyDataType.Int)
			{
				return Regex.Replace(text, "[^0-9]", "");
			}
			return text;
		}
		/// <summary>
		/// Moves the grid's BufferedText into the editor with the caret at the end, then empties
		/// the buffer so it is applied once. For example, a buffer of "4" and an empty text area
		/// give "4"; for an Int text area, a buffer of "a1" gives "1".
		/// </summary>
		public void SetBufferedText()
		{
			var filter = valueView.FindParent<CellFilterView>();

			if (filter?.Grid != null && !string.IsNullOrEmpty(filter.Grid.BufferedText))
			{
				if (filter?.Grid != null && valueView is PrilatixTextCell.GridTextArea textarea)
				{
					textarea.Text = GetBufferdText(textarea.PropertyDataType, filter.Grid.BufferedText + textarea.Text);
					textarea.CaretIndex = textarea.Text.Length;
				}

				if (filter?.Grid != null && valueView is PrilatixDateCell.CellDateTimePicker dateTimePick)
				{
					dateTimePick.SetText(filter.Grid.BufferedText, true);
				}

				if (filter?.Grid != null && valueView is ApiSelectQuery2 selectQuery)
				{
					selectQuery.Text = filter.Grid.BufferedText + selectQuery.Text;
					selectQuery.CaretIndex = selectQuery.Text.Length;
				}

				if (filter?.Grid != null && valueView is ApiSelectItem2 selectitem)
				{
					selectitem.Text = filter.Grid.BufferedText + selectitem.Text;
					selectitem.CaretIndex = selectitem.Text.Length;
				}

				filter.Grid.BufferedText = "";
			}
		}

		/// <summary>
		/// Acts only when the grid has buffered text, so editors otherwise keep their contents.
		/// </summary>
		public void ClearText()
		{
			var filter = valueView.FindParent<CellFilterView>();

			if (filter?.Grid != null && !string.IsNullOrEmpty(filter.Grid.BufferedText))
			{
				if (filter?.Grid != null && valueView is PrilatixTextCell.GridTextArea textarea)
				{
					textarea.Text = "";
				}

				if (filter?.Grid != null && valueView is PrilatixDateCell.CellDateTimePicker dateTimePick)
				{
					dateTimePick.SetText("", false);
				}

				if (filter?.Grid != null && valueView is ApiSelectQuery2 selectQuery)
				{
					selectQuery.Text = "";
				}

				if (filter?.Grid != null && valueView is ApiSelectItem2 selectitem)
				{
					selectitem.Text = "";
				}
			}
		}

		/// <summary>
		/// Clicks on the operand label are ignored for 250 ms after its menu closes.
		/// </summary>
		async void OperandDropDown_Closed(object sender, EventArgs e)
		{
			operandDisabled = true;

			await Task.Delay(250);

			operandDisabled = false;
		}

		void OperandView_MouseUp(object sender, MouseEventArgs e)
		{
			e.Handled = true;

			if (operandDisabled)
				return;

			var rootView = FindParent<CellRootView>();

			// Tells the header grid that a context menu is open.
			if (rootView != null && rootView.Grid is HeaderGrid grid)
				grid.ContextMenuVisible = true;

			if (operandDropDown == null)
			{
				operandDropDown = new ContextMenu();
				operandDropDown.Closing += OperandDropDown_Closed;
			}

			// The menu is rebuilt on every open from the current operands, followed by a separator
			// and a delete command.
			operandDropDown.Items.Clear();

			operandDropDown.Items.AddRange(operands.Select(arg => new Command((s, g) =>
			{
				Operand = arg;
			})
			{
				MenuText = arg.GetTextIcon() + "\t" + arg.Text
			}));

			operandDropDown.Items.Add(new SeparatorMenuItem());

			operandDropDown.Items.Add(new Command((s, g) =>
			{
				// The value is cleared before deleteAction runs.
				Deleted = true;
				Value = null;

				deleteAction?.Invoke();
			})
			{
				MenuText = Language.Translate("server_conflict_deleteBtn_lbl")
			});

			// Opens the menu just below the operand label.
			operandDropDown.Show(operandView, new Eto.Drawing.PointF(operandView.Location.X, operandView.Location.Y + operandView.Height));
		}

		async void OperatorDropDown_Closed(object sender, EventArgs e)
		{
			operatorDisabled = true;

			await Task.Delay(250);

			operatorDisabled = false;
		}

		void OperatorView_MouseUp(object sender, MouseEventArgs e)
		{
			e.Handled = true;

			if (operatorDisabled)
				return;

			var rootView = FindParent<CellRootView>();

			if (rootView != null && rootView.Grid is HeaderGrid grid)
				grid.ContextMenuVisible = true;

			if (operatorDropDown == null)
			{
				operatorDropDown = new ContextMenu();
				operatorDropDown.Closing += OperatorDropDown_Closed;
			}

			operatorDropDown.Items.Clear();

			// The operator choices are fixed to AND and OR.
			var operatorDefine = new List<OperatorItem>
			{
				new OperatorItem(Prilatix.Operator.AND, "AND"),
				new OperatorItem(Prilatix.Operator.OR, "OR")
			};

			operatorDropDown.Items.AddRange(operatorDefine.Select(arg => new Command((s, h) =>
			{
				Operator = arg;
			})
			{
				MenuText = arg.GetTextIcon() + "\t" + arg.Text
			}));

			operatorDefine = null;

			operatorDropDown.Show(operatorView, new Eto.Drawing.PointF(operatorView.Location.X, operatorView.Location.Y + operatorView.Height));
		}
		async void UpdateFilter()
		{
			// Does nothing unless the direct parent is a PrilatixFilterView. Focus returns to the
			// editor only after the refresh completes.
			if (Parent is PrilatixFilterView filterView)
			{
				filterView.Update();

				await filterView.Refresh();

				RequestFocus();
			}
		}

		#region override

		/// <summary>
		/// Unhooks the label click handlers and drops references to views, menus, items and the
		/// delete callback before the base dispose.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			operandView.MouseUp -= OperandView_MouseUp;

			if (operatorView != null)
			{
				operatorView.MouseUp -= OperatorView_MouseUp;
			}

			operandView = null;
			operatorView = null;
			valueView = null;
			operandDropDown = null;
			operatorDropDown = null;
			_operand = null;
			_operator = null;
			operands = null;
			deleteAction = null;

			base.Dispose(disposing);
		}

		/// <summary>
		/// Enabled rows get a white background and black caption text; disabled rows get a
		/// transparent background and white text.
		/// </summary>
		protected override void OnEnabledChanged(EventArgs e)
		{
			base.OnEnabledChanged(e);

			if (Enabled)
			{
				TestColor = Colors.White;
				TextColor = Colors.Black;
				return;
			}

			TestColor = Colors.Transparent;
			TextColor = Colors.White;
		}

		/// <summary>
		/// Item events are subscribed on load and removed in OnUnLoad. Clicking the caption label
		/// also opens the operand menu.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			if (valueView is ApiSelectBase2 apiSelect)
			{
				apiSelect.ItemAdded += ApiSelect_ItemAdded;
				apiSelect.ItemRemoved += ApiSelect_ItemRemoved;
			}

			label.MouseUp += OperandView_MouseUp;
		}

		/// <summary>
		/// The first click on a disabled row only enables it and is consumed; later unhandled
		/// clicks focus the editor.
		/// </summary>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);

			if (!Enabled)
			{
				Enabled = true;

				e.Handled = true;
			}

			if (e.Handled)
				return;

			RequestFocus();
		}

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		protected override void OnUnLoad(EventArgs e)
		{
			// Mirrors OnLoad, and also detaches the menu Closing handlers for any menus that were
			// created.
			if (valueView is ApiSelectBase2 apiSelect)
			{
				apiSelect.ItemAdded -= ApiSelect_ItemAdded;
				apiSelect.ItemRemoved -= ApiSelect_ItemRemoved;
			}

			label.MouseUp -= OperandView_MouseUp;

			if (operatorDropDown != null)
			{
				operatorDropDown.Closing -= OperatorDropDown_Closed;
			}

			if (operandDropDown != null)
			{
				operandDropDown.Closing -= OperandDropDown_Closed;
			}

			base.OnUnLoad(e);
		}
		#endregion
		/// <summary>
		/// Select editors use their own RequestFocus; other editors get plain Focus, and nothing
		/// happens after Dispose has nulled the view.
		/// </summary>
		public void RequestFocus()
		{
			if (valueView is ApiSelectBase2 apiSelect)
			{
				apiSelect.RequestFocus();
				return;
			}
			valueView?.Focus();
		}
	}
}
