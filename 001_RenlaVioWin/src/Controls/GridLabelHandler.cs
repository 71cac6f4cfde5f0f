/*
 * Renders an Eto grid label as a WPF Label that holds a single-line AccessText, which trims with
 * an ellipsis when space runs out. It exposes style methods that switch fonts, colours and borders
 * for selected, edited, read-only and required cell states. The nested Label and AccessText
 * subclasses suppress a tooltip unless the text is actually trimmed.
 */
using Eto.Wpf;
using Eto.Wpf.Forms;
using Eto.Wpf.Forms.Controls;
using Eto.Wpf.Forms.Menu;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenlaVio.v2.Controls;
using RenlaVio.v2;

namespace RenlaVio.Win.Controls
{
	public class GridLabelHandler : WpfControl<System.Windows.Controls.Label, RenlaVio.Controls.GridLabel, Eto.Forms.TextControl.ICallback>, RenlaVio.Controls.GridLabel.IHandler, v2.IStyle.IGridLabelStyle
	{
		public GridLabelHandler()
		{
			// Left-aligned, non-wrapping and ellipsis-trimmed, so long cell text ends in "…"
			// instead of growing the cell.
			accessText = new MyAccessText
			{
				TextWrapping = TextWrapping.NoWrap,
				TextTrimming = TextTrimming.CharacterEllipsis,
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
			};

			Control = new MyLabel()
			{
				Margin = new Thickness(5.0, 2.0, 0, 0),
				Padding = new Thickness(0),
				Content = accessText
			};
		}

		public override Eto.Drawing.Color TextColor
		{
			get { return Control.Foreground.ToEtoColor(); }
			set { Control.Foreground = value.ToWpfBrush(Control.Foreground); }
		}

		public Eto.Drawing.Font Font
		{
			get
			{
				return Control.GetEtoFont();
			}
			set
			{
				// because underline isn't set when you use TextBlock.TextDecorations="Underline" in @gridLabel setter!
				if (value.Underline && accessText == null)
				{
					var txt = Text;
					accessText = new MyAccessText
					{
						TextWrapping = TextWrapping.NoWrap,
						TextTrimming = TextTrimming.None,
						VerticalAlignment = VerticalAlignment.Center,
						HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
					};
					Control.Content = accessText;
					accessText.Text = txt;
				}

				// SetEtoFont calls SetDecorations with the font's decorations, which are then
				// applied to the inner AccessText.
				Control.SetEtoFont(value, this.SetDecorations);
			}
		}

		protected override void SetDecorations(TextDecorationCollection decorations)
		{
			if (accessText != null)
				accessText.TextDecorations = decorations;
		}

		private MyAccessText accessText;



		/// <summary>
		/// Falls back to the label's own string Content when there is no AccessText.
		/// </summary>
		public string Text
		{
			get
			{
				if (accessText != null)
				{
					return accessText.Text;
				}
				return (string)Control.Content;
			}
			set
			{
				if (accessText != null)
				{
					accessText.Text = value;
				}
				else
				{
					Control.Content = value;
				}
			}
		}


		/// <summary>
		/// Measuring with infinite space gives the full untrimmed width. For example, a desired
		/// width of 180 against an actual width of 120 returns true.
		/// </summary>
		public bool IsTextTrimmed()
		{
			accessText.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity)); 
			return accessText.ActualWidth < accessText.DesiredSize.Width;
		}

		public void PlainEditableSingleLine()
		{
			Control.VerticalContentAlignment = VerticalAlignment.Stretch;
			Control.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
		}

		/// <summary>
		/// These style methods set Widget properties rather than Control properties, so changes go
		/// through Eto. Selected cells use white text on the highlight colour, and unselected cells
		/// return to a transparent background.
		/// </summary>
		public void CellSelected()
		{
			Widget.Font = FormHelper.PoppinsSemiBold;
			Widget.TextColor = Eto.Drawing.Colors.White;
			Widget.BackgroundColor = PrilatixColors.HighlightColor;
		}

		public void CellSelectedEdited()
		{
			Widget.Font = FormHelper.PoppinsSemiBold;
			Widget.TextColor = Eto.Drawing.Colors.MediumBlue;
		}

		public void CellUnselected()
		{
			Widget.Font = FormHelper.PoppinsRegular;
			Widget.TextColor = ColorHelper.CdeskDark;
			Widget.BackgroundColor = Eto.Drawing.Colors.Transparent;
		}

		public void CellUnselectedEdited()
		{
			Widget.Font = FormHelper.PoppinsRegular;
			Widget.TextColor = Eto.Drawing.Colors.MediumBlue;
		}

		public void CellHighlightRequired(bool highlight)
		{
			if (highlight)
			{
				// A required cell gets a 2-pixel bottom border only; passing false removes the
				// border but leaves the brush unchanged.
				Control.BorderThickness = new Thickness(0, 0, 0, 2);
				Control.BorderBrush = PrilatixColors.CellRequired.ToWpfBrush();
			}
			else
			{
				Control.BorderThickness = new Thickness(0);
			}
		}

		public void CellSelectedReadonly()
		{
			Widget.Font = FormHelper.PoppinsSemiBold;
			Widget.TextColor = Eto.Drawing.Colors.Gray;
		}

		public void CellRowReadonly()
		{
			Widget.Font = FormHelper.PoppinsSemiBold;
			Widget.TextColor = Eto.Drawing.Colors.SandyBrown;
		}

		public void CellUnselectedReadonly()
		{
			Widget.Font = FormHelper.PoppinsSemiBold;
			Widget.TextColor = Eto.Drawing.Colors.Brown;
		}

		public void SetRightAlignment()
		{
			if (accessText != null)
			{
				accessText.TextAlignment = TextAlignment.Right;
			}
		}

		public class MyLabel : Label
		{
			protected override void OnToolTipOpening(ToolTipEventArgs e)
			{
				// Marks the tooltip as handled, which suppresses it, whenever trimming is enabled
				// but the text currently fits.
				if (Content is AccessText accessText && accessText.TextTrimming != TextTrimming.None)
				{
					e.Handled = !IsTextTrimmed();
				}
			}
			private bool IsTextTrimmed()
			{
				return Content is MyAccessText accessText && accessText.IsTextTrimmed();
			}
		}

		public class MyAccessText : AccessText
		{
			protected override void OnToolTipOpening(ToolTipEventArgs e)
			{
				if (TextTrimming != TextTrimming.None)
				{
					e.Handled = !IsTextTrimmed();
				}
			}
			public bool IsTextTrimmed()
			{
				Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
				return ActualWidth < DesiredSize.Width;
			}
		}
	}
}
