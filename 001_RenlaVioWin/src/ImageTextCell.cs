/*
 * Builds a template for a horizontal row holding a bound image followed by bound text, styled by
 * Init with a font size and minimum height scaled by FormHelper.FontSize.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WPFBinding = System.Windows.Data.Binding;

namespace RenlaVio.Win
{
	public class ImageTextCell : FrameworkElementFactory
	{
		private FrameworkElementFactory textBox = new FrameworkElementFactory(typeof(PrilatixTextBlock2));
		/// <summary>
		/// Optional foreground brush. When given, it must be a SolidColorBrush because Init casts
		/// it; when null, Init falls back to black.
		/// </summary>
		private Brush color;

		public ImageTextCell(WPFBinding binding, WPFBinding imgBinding, Brush color = null) : base(typeof(StackPanel))
		{
			this.color = color;
			SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
			textBox.SetBinding(TextBlock.TextProperty, binding);

			var img = new FrameworkElementFactory(typeof(Image));
			img.SetBinding(Image.SourceProperty, imgBinding);
			AppendChild(img);

			AppendChild(textBox);

			Init();
		}

		private void Init()
		{
			textBox.SetValue(TextBlock.PaddingProperty, new Thickness(4, 4, 0, 4));
			// The foreground is set on the StackPanel rather than on the text block, unlike the
			// other settings in Init.
			SetValue(TextBlock.ForegroundProperty, color != null ? (SolidColorBrush)color : new SolidColorBrush(Color.FromRgb(0, 0, 0)));
			textBox.SetValue(TextBlock.FontSizeProperty, 11 + FormHelper.FontSize);
			textBox.SetValue(TextBlock.MinHeightProperty, 25 + FormHelper.FontSize);
			textBox.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Verdana"));
			textBox.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Left);
			textBox.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
			textBox.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
		}
	}
}
