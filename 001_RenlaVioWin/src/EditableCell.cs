/*
 * Builds a list cell template: a rounded Border holding a focusable PrilatixTextBlock bound to the
 * cell value and to its row object. Columns without an EditField get a fixed gray background.
 * Editable columns bind the background to a change-state binding, and also the foreground unless
 * due-term highlighting is supplied. Pressing Enter and clicking with the left button share one
 * path: the first gesture only focuses the text block. The next one looks up or creates an object
 * manager for the row, asks the column for its edit form cell and, if that cell is enabled and
 * visible, asks the list box to show it.
 */
using Prilatix;
using Eto.Forms;
using Eto.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using WPFBinding = System.Windows.Data.Binding;

namespace RenlaVio.Win
{
	public class EditableCell : FrameworkElementFactory
	{
		/// <summary>
		/// Child factory: every setting made on it applies to the text block inside the Border, not
		/// to the Border itself.
		/// </summary>
		private FrameworkElementFactory textBox = new FrameworkElementFactory(typeof(PrilatixTextBlock));

		public EditableCell(CdeskListBox listBox, WPFBinding binding, WPFBinding prilatixColumnBinding, WPFBinding changedBinding, WPFBinding changedFontBinding, PrilatixColumn prilatixColumn, WPFBinding highlightDueTerms) : base(typeof(Border))
		{
			AppendChild(textBox);

			textBox.SetBinding(TextBlock.TextProperty, binding);
			// Init runs before the optional bindings below, so its fixed black foreground is only
			// a fallback that those bindings replace.
			Init();

			if (highlightDueTerms != null)
			{
				textBox.SetBinding(TextBlock.ForegroundProperty, highlightDueTerms);
			}

			textBox.SetBinding(PrilatixTextBlock.AssignedObjectProperty, prilatixColumnBinding);
			SetValue(Border.CornerRadiusProperty, new CornerRadius(2));

			if (prilatixColumn.EditField == null)
			{
				SetValue(Border.BackgroundProperty, ColorHelper.CellGray.ToWpfBrush());
			}
			else
			{
				
				SetBinding(Border.BackgroundProperty, changedBinding);
				if(highlightDueTerms == null) {
					textBox.SetBinding(TextBlock.ForegroundProperty, changedFontBinding);
				}
				
			}

			// Any key other than Enter just closes the list box popup. Enter on an unfocused cell
			// only focuses it and marks the event handled.
			textBox.AddHandler(
				UIElement.KeyDownEvent,
				new KeyEventHandler((ss, xx) => {
					if (prilatixColumn.EditField != null)
					{
						if (ss is PrilatixTextBlock sender)
						{
							if (xx.Key != Key.Enter)
							{
								listBox.ClosePopup();
								return;
							}
							if (!sender.IsFocused)
							{
								sender.Focus();
								xx.Handled = true;
                                listBox.ClosePopup();
								return;
							}

							var listItem = sender.AssignedObject as IListItem;

							if (listItem != null)
							{
								var key = listItem.Key;
								if (!string.IsNullOrEmpty(prilatixColumn.EditFieldPrefix))
								{
									// Managers are cached per prefix and row; for example, prefix
									// "inv" and key "42" give "inv_42", so the same row can hold
									// separate managers for different edit prefixes.
									key = prilatixColumn.EditFieldPrefix + "_" + listItem.Key;
								}

								if (!listBox.ObjectManagers.ContainsKey(key))
								{
									listBox.ObjectManagers.Add(key, listBox.ColumnsConfig.CreateManagerAction(sender.AssignedObject, prilatixColumn.EditFieldPrefix));
								}
								var formCell = prilatixColumn.EditField.Invoke(listBox.ObjectManagers[key]);

								// A form cell that is disabled or not view-enabled opens nothing,
								// and the manager created above stays cached.
								if (!formCell.IsEnabled || !formCell.ViewEnabled)
								{
									return;
								}
								listBox.ShowEditCell(sender.ToEto(), formCell);
							}
						}
					}
				}),
				false
			);

			textBox.AddHandler(
				UIElement.MouseLeftButtonDownEvent,
				new MouseButtonEventHandler((senderxx, exxx) => {
					if (prilatixColumn.EditField != null)
					{
						if (senderxx is PrilatixTextBlock sender)
						{
							if (!sender.IsFocused)
							{
								listBox.ClosePopup();
								sender.Focus();
								exxx.Handled = true;
								return;
							}
							var listItem = sender.AssignedObject as IListItem;
							
							if (listItem != null)
							{
								var key = listItem.Key;
								if (!string.IsNullOrEmpty(prilatixColumn.EditFieldPrefix))
								{
									key = prilatixColumn.EditFieldPrefix + "_" + listItem.Key;
								}

								if (!listBox.ObjectManagers.ContainsKey(key))
								{
									listBox.ObjectManagers.Add(key, listBox.ColumnsConfig.CreateManagerAction(sender.AssignedObject, prilatixColumn.EditFieldPrefix));
								}
								var formCell = prilatixColumn.EditField.Invoke(listBox.ObjectManagers[key]);

								if (!formCell.IsEnabled || !formCell.ViewEnabled)
								{
									return;
								}
								listBox.ShowEditCell(sender.ToEto(), formCell);
							}
						}
					}
				})
			);
		}

		private void Init()
		{

			textBox.SetValue(TextBlock.PaddingProperty, new Thickness(0, 4, 0, 4));
			textBox.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0, 0, 0)));
			textBox.SetValue(TextBlock.FontSizeProperty, 11 + FormHelper.FontSize);
			textBox.SetValue(TextBlock.MinHeightProperty, 25 + FormHelper.FontSize);
			textBox.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Verdana"));
			textBox.SetValue(TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Left);
			textBox.SetValue(TextBlock.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
			textBox.SetValue(TextBlock.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);

		}
	}
}
