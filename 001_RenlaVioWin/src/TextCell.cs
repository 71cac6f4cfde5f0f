/*
 * Builds text cell templates in three forms. The first is bound through an Eto indirect binding,
 * with the cell itself as converter. The other two are bound to WPF bindings that also feed the
 * tooltip and can add due-term foreground and bold weight bindings. Init applies shared styling,
 * with text wrapping capped at a 30 pixel height.
 */
using RenlaVio.Win;
using Eto.Wpf.Forms;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using WPFBinding = System.Windows.Data.Binding;

namespace RenlaVio.Win
{
	public class TextCell : FrameworkElementFactory, IValueConverter
	{
		private Func<Eto.Forms.IIndirectBinding<string>> Binding { get; set; }
		private Brush color;
		private PrilatixListBoxHandler prilatixListBoxHandler;
		private int index;

		public TextCell(Func<Eto.Forms.IIndirectBinding<string>> binding) : base(typeof(TextBlock))
		{
			Binding = binding;
			this.SetBinding(TextBlock.TextProperty, new WPFBinding() { Converter = this });
			Init();
		}

		public TextCell(WPFBinding binding, WPFBinding highlightDueTerms = null, WPFBinding boldBinding = null) : base(typeof(PrilatixTextBlock))
		{

			SetBinding(TextBlock.TextProperty, binding);
			SetBinding(TextBlock.ToolTipProperty, binding);

			Init();

			if (highlightDueTerms != null)
			{
				SetBinding(TextBlock.ForegroundProperty, highlightDueTerms);
			}
			if (boldBinding != null)
			{
				SetBinding(Control.FontWeightProperty, boldBinding);
			}
		}

		public TextCell(WPFBinding binding, WPFBinding highlightDueTerms, WPFBinding boldBinding, Brush color, PrilatixListBoxHandler prilatixListBoxHandler, int index) : base(typeof(PrilatixTextBlock2))
		{
			// Color is assigned before Init because Init reads it to pick the foreground. The
			// other constructors leave it null, which gives black.
			this.color = color;
			this.index = index;
			SetBinding(TextBlock.TextProperty, binding);
			SetBinding(TextBlock.ToolTipProperty, binding);

			Init();

			if (highlightDueTerms != null)
			{
				SetBinding(TextBlock.ForegroundProperty, highlightDueTerms);
			}
			if (boldBinding != null)
			{
				SetBinding(Control.FontWeightProperty, boldBinding);
			}

		}

		private void Init()
		{
			SetValue(TextBlock.PaddingProperty, new Thickness(0, 4, 0, 4));
			SetValue(TextBlock.ForegroundProperty, color != null ? (SolidColorBrush)color : new SolidColorBrush(Color.FromRgb(0, 0, 0)));
			// Sizes scale with FormHelper.FontSize; for example, a value of 2 gives a font size of
			// 13 and a minimum height of 27.
			SetValue(TextBlock.FontSizeProperty, 11 + FormHelper.FontSize);
			SetValue(TextBlock.MinHeightProperty, 25 + FormHelper.FontSize);
			SetValue(TextBlock.FontFamilyProperty, new FontFamily("Verdana"));
			SetValue(Control.BorderThicknessProperty, new Thickness(0));
			SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Left);
			SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
			SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
			SetValue(TextBlock.TextWrappingProperty, TextWrapping.WrapWithOverflow);
			SetValue(TextBlock.MaxHeightProperty, 30.0d);
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Without a binding function, the cell shows an empty string instead of calling Invoke
			// on null.
			if (Binding == null)
			{
				return "";
			}

			// The binding function is invoked on every conversion and reads the string from the
			// row object passed in.
			return Binding.Invoke().GetValue(value);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

	public class LargeTextCell : TextCell
	{
		public LargeTextCell(Func<Eto.Forms.IIndirectBinding<string>> binding) : base(binding)
		{
			// Runs after the base constructor's Init, so this larger size replaces the default
			// font size.
			SetValue(TextBlock.FontSizeProperty, 15.0d + FormHelper.FontSize);
		}
	}
}
