/*
 * One row of a filter panel that edits a single condition: a remove button, a column dropdown, an
 * operand dropdown and a value control that changes with the column's filter type. Choosing a
 * column copies that column's dataset, query, filter type and key into the condition, builds a
 * join for custom property columns, refills the operands and rebuilds the value control. Each edit
 * writes back into Column, Operand, Value, Date or ObjectValue and then calls panel.SetTempFilter.
 * Controls are made lazily by their properties, and Refresh rebuilds the row from the stored
 * state, so that state must be set before Refresh runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prilatix;
using RenlaVio;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
namespace RenlaVio
{
	public class SingleCondtion : BaseCondition
	{
		public string Column { get; set; }
		public string ColumnName { get; set; }
		public string[] DataQuery { get; set; }
		/// <summary>
		/// Rows offered by the pick dialog for Object columns, copied from the chosen column.
		/// </summary>
		public List<InovaObject> Dataset { get; set; }
		public int DataType { get; set; }
		public DateTime Date { get; set; }
		public string ExtraJoin { get; set; }

		/// <summary>
		/// Holds a Prilatix.FilterType value as an int; the switches cast it back to choose the
		/// value control and the pick dialog.
		/// </summary>
		public int FilterType { get; set; }

		public InovaObject ObjectValue { get; set; }
		public string Operand { get; set; }

		public int Section { get; set; }
		/// <summary>
		/// Set once in the constructor; custom property columns put it into their table aliases.
		/// </summary>
		public string Uid { get; private set; }

		/// <summary>
		/// The value as text: dates as "yyyy-MM-dd HH:mm:ss", numbers as digits only, and object
		/// values as the picked item's id.
		/// </summary>
		public string Value { get; set; }

		/// <summary>
		/// Created once and kept, so the same arrow is added again each time SetValueControl
		/// rebuilds an object value field.
		/// </summary>
		protected ImageView ValueDropDown
		{
			get
			{
				if(_valueDropDown == null)
					_valueDropDown = GenerateDropDown();
				return _valueDropDown;
			}
		}

		private DropDown _columnField;
		private DropDown _operandField;
		private ImageView _removeButton;
		private ImageView _valueDropDown;
		private StackLayout _valueField;
		/// <summary>
		/// The column list skips columns marked DisabledInFilter; picking a column resets the
		/// operands and the value control.
		/// </summary>
		private DropDown ColumnField
		{
			get
			{
				if(_columnField == null)
				{
					_columnField = new DropDown
					{
						SelectedKey = this.Column,
						Style = "unified"
					};
					_columnField.Items.AddRange(listPanel.Table.ColumnsConfig.Columns.Where(arg => !arg.DisabledInFilter ));
					_columnField.SelectedKeyChanged += (sender, e) =>
					{
						// The second argument is passed as true; if no column is found, only the
						// filter refresh below runs.
						var column = listPanel.Table.ColumnsConfig.GetColumn(_columnField.SelectedKey, true);
						if(column != null)
						{
							Dataset = column.DataSet;
							DataQuery = column.DataQuery;
							FilterType = (int)column.FilterType;
							Column = column.Key;
							if(column.PropertyId > 0)
							{
								// Prefixes the aliases with this row's Uid; with Uid t_42, a key
								// "bp_7_1.value" becomes "t_42_bp_7_1.value", while " p_" needs a
								// leading space to match.
								Column = column.Key.Replace("bp_", Uid + "_bp_").Replace(" p_", " " + Uid + "_p_");
								// With Uid t_42, PropertyId 7 and BasePropertyId 1, this joins
								// CmdbCiProperty as t_42_p_7_1 on ci_id = CmdbCi.id, then
								// CmdbCiBaseProperty as t_42_bp_7_1 on its ci_property_id =
								// t_42_p_7_1.id. The aliases match the rewritten Column.
								ExtraJoin = " LEFT JOIN CmdbCiProperty " + Uid + "_p_" +
										column.PropertyId + "_" + column.BasePropertyId + " ON   " + Uid + "_p_" +
										column.PropertyId + "_" + column.BasePropertyId + ".ci_id = CmdbCi.id  " +
										"LEFT JOIN CmdbCiBaseProperty  " + Uid + "_bp_" + column.PropertyId + "_" +
										column.BasePropertyId + " ON   " + Uid + "_bp_" + column.PropertyId + "_" +
										column.BasePropertyId + ".ci_property_id =   " + Uid + "_p_" +
										column.PropertyId + "_" + column.BasePropertyId + ".id ";
							}
							var operands = OperandItem.GetOperands(column.FilterType);
							SetValueControl(column.FilterType);
							OperandField.Items.Clear();
							OperandField.Items.AddRange(operands);
							// If the column has no operands, Items[0] throws and the error is
							// swallowed, leaving no operand selected.
							try
							{
								OperandField.SelectedKey = OperandField.Items[0].Key;
							}
							catch
							{ }
						}
						panel.SetTempFilter();
					};
				}
				return _columnField;
			}
		}

		private DropDown OperandField
		{
			get
			{
				if(_operandField == null)
				{
					_operandField = new DropDown
					{
						SelectedKey = this.Operand,
						Style = "unified"
					};
					// Any change of selection, including the one made when a column refills the
					// list, overwrites Operand.
					_operandField.SelectedKeyChanged += (sender, e) =>
					{
						Operand = _operandField.SelectedKey;
						panel.SetTempFilter();
					};
				}
				return _operandField;
			}
		}

		private ImageView RemoveButton
		{
			get
			{
				if(_removeButton == null)
				{
					_removeButton = new ImageView
					{
						BackgroundColor = ColorHelper.White,
						Image = Bitmap.FromResource("RenlaVio.Resources.fa_black.small22.close.png")
					};
					// The row takes itself out of the panel and the filter is rebuilt without it.
					_removeButton.MouseUp += (s, e) =>
					{
						panel.Remove(this);
						panel.SetTempFilter();
					};
					_removeButton.Style = "rounded";
					_removeButton.Style = "grayBorder";
				}
				return _removeButton;
			}
		}

		private StackLayout ValueField
		{
			get
			{
				if(_valueField == null)
				{
					_valueField = new StackLayout
					{
						Orientation = Orientation.Horizontal,
						Padding = new Padding(10, 0),
						HorizontalContentAlignment = HorizontalAlignment.Left,
						VerticalContentAlignment = VerticalAlignment.Center,
						BackgroundColor = ColorHelper.White,
						Style = "rounded",
					};
					_valueField.Style = "border";
					// A click anywhere in the field, including the arrow inside it, opens the pick
					// dialog for object types; other types do nothing there.
					_valueField.MouseUp += (sender, e) =>
					{
						ValueFieldClicked();
					};
				}
				return _valueField;
			}
		}

		public SingleCondtion(MainListPanel listPanel, FilterPanel dialog) : base(listPanel, dialog)
		{
			this.Orientation = Orientation.Horizontal;
			this.VerticalContentAlignment = VerticalAlignment.Stretch;
			this.HorizontalContentAlignment = HorizontalAlignment.Left;
			this.Spacing = 5;
			// Gives "t_" followed by a number from 0 to 9999, so each row gets its own join
			// aliases.
			this.Uid = "t_" + new Random().Next(0, 10000);
		}

		/// <summary>
		/// Picks the first column, which runs the column handler and fills the operands, then the
		/// first operand and the first operator. Each step swallows the error an empty list gives.
		/// </summary>
		public override void InitNew()
		{
			try
			{
				ColumnField.SelectedKey = ColumnField.Items[0].Key;
			}
			catch { }
			try
			{
				OperandField.SelectedKey = OperandField.Items[0].Key;
			}
			catch { }
			try
			{
				OperatorField.SelectedKey = OperatorField.Items[0].Key;
			}
			catch { }
		}

		public override void Refresh()
		{
			this.Items.Clear();
			this.Items.Add(RemoveButton);
			this.Items.Add(new StackLayoutItem
			{
				Control = ColumnField,
				Expand = true
			});
			this.Items.Add(OperandField);
			this.Items.Add(new StackLayoutItem
			{
				Control = ValueField,
				Expand = true
			});

			// Saved first because setting the column key runs its handler, which selects the first
			// operand and so overwrites Operand.
			string operand = this.Operand;
			// Custom property columns hold a row's Uid in their aliases, a stored filter the Uid of the
			// row that saved it; the dropdown key has none.
			ColumnField.SelectedKey = this.Column == null ? null : System.Text.RegularExpressions.Regex.Replace(this.Column, @"t_\d+_(b?p_)", "$1");

			// Restores the saved operand over the first operand that the column handler chose.
			OperandField.SelectedKey = operand;
			OperatorField.SelectedKey = this.LogOperator;
			// Pushes the stored Value, Date or ObjectValue into the value control that the column
			// handler has just rebuilt.
			LoadValueField();
		}

		/// <summary>
		/// Disabled rows ignore the calendar button.
		/// </summary>
		private void DateTimeClicked(DateTimePicker dateTimePicker)
		{
			if(!Enabled)
				return;
			// On Windows the picker's own pop-up is opened by changing its style; setting it empty
			// first makes the "open" style apply even when it was already set.
			if(PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Windows)
			{
				dateTimePicker.Style = "";
				dateTimePicker.Style = "open";
				return;
			}
			// On other platforms a borderless form holding a second picker opens under the field,
			// with its right edge lined up with the field's: x = screen x + field width − calendar
			// width, y = screen y + field height.
			var point = dateTimePicker.LogicalParent.PointToScreen(dateTimePicker.Location);
			var calendar = new DateTimePicker
			{
				Style = "dark",
				Mode = DateTimePickerMode.DateTime,
				Value = dateTimePicker.Value,
				TextColor = ColorHelper.White
			};
			var calendarForm = new Form
			{
				WindowStyle = WindowStyle.None,
				BackgroundColor = ColorHelper.CdeskDark,
				Content = calendar,
				Location = new Point((int)point.X + dateTimePicker.Width - calendar.Width,
							(int)(point.Y + dateTimePicker.Height)),
				Style = "dark"
			};

			// Changes in the pop-up are copied to the field's picker, to Date and to Value, in the
			// same format the field uses.
			calendar.ValueChanged += (sender, e) =>
			{
				dateTimePicker.Value = calendar.Value;
				this.Date = calendar.Value.Value;
				Value = Date.ToString("yyyy-MM-dd HH:mm:ss");
				panel.SetTempFilter();
			};
			calendarForm.Style = "closeOnOutside";
			calendarForm.ShowActivated = true;
			calendarForm.Show();
			// The location is worked out again after Show with the same formula, using the sizes
			// the controls have once shown.
			calendarForm.Location = new Point((int)point.X + dateTimePicker.Width - calendar.Width,
						(int)(point.Y + dateTimePicker.Height));
		}

		/// <summary>
		/// The arrow beside an object value; a click on it reaches the value field, which opens
		/// the dialog that picks the value.
		/// </summary>
		private ImageView GenerateDropDown()
		{
			return new ImageView
			{
				Image = Bitmap.FromResource("RenlaVio.Resources.fa_orange.small.angle-down.png"),
				Size = new Size(16, 16),
			};
		}

		private ImageView GetDateTimeDropDown(DateTimePicker dateTimePicker)
		{
			var dropButton = new ImageView
			{
				Image = Bitmap.FromResource("RenlaVio.Resources.fa_orange.small.calendar.png"),
				Size = new Size(16, 16),
			};
			dropButton.MouseUp += (sender, e) =>
			{
				DateTimeClicked(dateTimePicker);
			};
			return dropButton;
		}

		/// <summary>
		/// Pushes stored state into the current value control and expects SetValueControl to have
		/// put that control first in ValueField; object values show only when ObjectValue is set.
		/// </summary>
		private void InitValueField()
		{
			switch((FilterType)FilterType)
			{
				case Prilatix.FilterType.Date:
					if(ValueField.Items[0].Control is DateTimePicker dateTimeField)
					{
						dateTimeField.Value = Date;
					}
					break;

				case Prilatix.FilterType.String:
					if(ValueField.Items[0].Control is TextBox stringField)
					{
						stringField.Text = Value;
					}
					break;

				case Prilatix.FilterType.Number:
					if(ValueField.Items[0].Control is TextBox numberField)
					{
						numberField.Text = Value;
					}
					break;
				case Prilatix.FilterType.Object:
				case Prilatix.FilterType.ObjectQuery:
				case Prilatix.FilterType.Navigation:
					if(ValueField.Items[0].Control is Label objectField && ObjectValue != null)
					{
						objectField.Text = ObjectValue.value;
					}
					break;
			}
		}

		/// <summary>
		/// Works the same way as InitValueField; Refresh uses this one after it rebuilds the row.
		/// </summary>
		private void LoadValueField()
		{
			switch((FilterType)FilterType)
			{
				case Prilatix.FilterType.Date:
					if(ValueField.Items[0].Control is DateTimePicker dateTimeField)
					{
						dateTimeField.Value = Date;
					}
					break;

				case Prilatix.FilterType.String:
					if(ValueField.Items[0].Control is TextBox stringField)
					{
						stringField.Text = Value;
					}
					break;

				case Prilatix.FilterType.Number:
					if(ValueField.Items[0].Control is TextBox numberField)
					{
						numberField.Text = Value;
					}
					break;
				case Prilatix.FilterType.Object:
				case Prilatix.FilterType.ObjectQuery:
				case Prilatix.FilterType.Navigation:
					if(ValueField.Items[0].Control is Label objectField && ObjectValue != null)
					{
						objectField.Text = ObjectValue.value;
					}
					break;
			}
		}

		/// <summary>
		/// Replaces the value control with one for the given type; any type not listed leaves the
		/// field empty.
		/// </summary>
		private void SetValueControl(FilterType type)
		{
			ValueField.Items.Clear();
			// Padding is cleared for editable controls; object types put the 10-pixel side padding
			// back below.
			ValueField.Padding = new Padding(0, 0);
			switch(type)
			{
				case Prilatix.FilterType.Date:
					var dateTimePicker = new DateTimePicker
					{
						Mode = DateTimePickerMode.DateTime,
						BackgroundColor = ColorHelper.White,
						Style = "datetimepicker"
					};
					// Date reads the picker's nullable value directly, so an empty picker has no
					// value to read.
					dateTimePicker.ValueChanged += (sender, e) =>
					{
						this.Date = dateTimePicker.Value.Value;
						Value = Date.ToString("yyyy-MM-dd HH:mm:ss");
						panel.SetTempFilter();
					};
					// Sets the style empty and then "close", the same reset that DateTimeClicked
					// uses to open the pop-up.
					dateTimePicker.LostFocus += (sender, e) =>
					{
						dateTimePicker.Style = "";
						dateTimePicker.Style = "close";
					};
					ValueField.Items.Add(new StackLayoutItem
					{
						Control = dateTimePicker,
						Expand = true
					});
					ValueField.Items.Add(GetDateTimeDropDown(dateTimePicker));
					break;

				case Prilatix.FilterType.String:
					var tb = new TextBox
					{
						Width = -1,
						MaxLength = 0,
						BackgroundColor = ColorHelper.White
					};
					tb.TextChanged += (sender, e) =>
					{
						Value = tb.Text;
						panel.SetTempFilter();
					};
					ValueField.Items.Add(tb);
					break;

				case Prilatix.FilterType.Number:
					var tb2 = new TextBox
					{
						Width = -1,
						MaxLength = 0,
						BackgroundColor = ColorHelper.White
					};
					tb2.TextChanged += (sender, e) =>
					{
						try
						{
							// Keeps digits only: "12a3" becomes "123", "-5" becomes "5" and "1.5"
							// becomes "15".
							var ints = tb2.Text.Where(c => Char.IsDigit(c)).ToArray();
							this.Value = new String(ints);
						}
						catch
						{
							this.Value = "";
						}
						// Writing the cleaned text back fires TextChanged again, but the text is
						// then only digits, so the second pass yields the same string.
						tb2.Text = this.Value;
						panel.SetTempFilter();
					};
					ValueField.Items.Add(tb2);
					break;
				case Prilatix.FilterType.Object:
				case Prilatix.FilterType.ObjectQuery:
				case Prilatix.FilterType.Navigation:
					ValueField.Padding = new Padding(10, 0);
					ValueField.Items.Add(new StackLayoutItem
					{
						Control = new Label
						{
							Font = FormHelper.SansProRegular,
							TextAlignment = TextAlignment.Left,
							TextColor = ColorHelper.CdeskDark
						},
						Expand = true
					});
					ValueField.Items.Add(ValueDropDown);

					break;
			}
		}

		/// <summary>
		/// For the object types it opens a dialog seeded with the current ObjectValue: Object lists
		/// Dataset, while ObjectQuery and Navigation use DataQuery.
		/// </summary>
		private void ValueFieldClicked()
		{
			DialogTokenBase dialog = null;
			switch((FilterType)FilterType)
			{
				case Prilatix.FilterType.Object:
					if(dialog == null)
					{
						dialog = new DialogToken(ValueField, this.Dataset,
							new List<InovaObject> { this.ObjectValue },
							false, false, false);
						dialog.SavePressed += (sender, e) =>
						{
							try
							{
								// The sender is the picked list; its first item becomes
								// ObjectValue, the label's text and, through its id, Value. An
								// empty list or another sender type clears Value.
								var token = ((List<InovaObject>)sender)[0];
								if(ValueField.Items[0].Control is Label label)
								{
									this.ObjectValue = token;
									label.Text = token.value;
									Value = token.id.ToString();
								}
							}
							catch
							{ Value = ""; }
							panel.SetTempFilter();
						};
						// The arrow points up while the dialog is open.
						ValueDropDown.Image = Bitmap.FromResource("RenlaVio.Resources.fa_orange.small.angle-up.png");
						dialog.Show();
						// On close the arrow turns back down and the dialog is disposed.
						dialog.Closed += (sender, e) =>
						{
							ValueDropDown.Image = Bitmap.FromResource("RenlaVio.Resources.fa_orange.small.angle-down.png");
							dialog.Dispose();
							dialog = null;
						};
					}
					break;
				case Prilatix.FilterType.ObjectQuery:
				case Prilatix.FilterType.Navigation:
					if(dialog == null)
					{
						// Same flow as the Object case, but the items come from the column's query
						// text instead of a fixed dataset.
						dialog = new DialogQueryToken(ValueField, DataQuery, new List<InovaObject> { this.ObjectValue },
							false, false, false);
						dialog.SavePressed += (sender, e) =>
						{
							try
							{
								var token = ((List<InovaObject>)sender)[0];
								if(ValueField.Items[0].Control is Label label)
								{
									this.ObjectValue = token;
									label.Text = token.value;
									Value = token.id.ToString();
								}
							}
							catch
							{ Value = ""; }
							panel.SetTempFilter();
						};
						ValueDropDown.Image = Bitmap.FromResource("RenlaVio.Resources.fa_orange.small.angle-up.png");
						dialog.Show();
						dialog.Closed += (sender, e) =>
						{
							ValueDropDown.Image = Bitmap.FromResource("RenlaVio.Resources.fa_orange.small.angle-down.png");
							dialog.Dispose();
							dialog = null;
						};
					}
					break;
			}
		}
	}
}
