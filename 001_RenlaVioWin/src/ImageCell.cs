/*
 * Builds a template for a 16 by 16 image centered in its cell, with the image source and the
 * tooltip each taken from a separate binding.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenlaVio.Win
{
	public class ImageCell : FrameworkElementFactory
	{
		public ImageCell(System.Windows.Data.Binding binding, System.Windows.Data.Binding conflictBinding) : base(typeof(Image))
		{
			SetBinding(Image.SourceProperty, binding);
			SetBinding(Image.ToolTipProperty, conflictBinding);
			SetValue(Image.HeightProperty, 16.0d);
			SetValue(Image.WidthProperty, 16.0d);
			SetValue(Image.VerticalAlignmentProperty, VerticalAlignment.Center);
			SetValue(Image.HorizontalAlignmentProperty, HorizontalAlignment.Center);
		}
	}
}
