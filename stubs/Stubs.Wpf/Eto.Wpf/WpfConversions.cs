// Stands in for Eto.Platform.Wpf (Eto.Wpf.WpfConversions): conversions between Eto and WPF values.
using System;
using System.IO;
using Eto.Drawing;
using Eto.Forms;
using sw = System.Windows;
using swi = System.Windows.Input;
using swm = System.Windows.Media;
using swmi = System.Windows.Media.Imaging;

namespace Eto.Wpf
{
	public static class WpfConversions
	{
		public static swm.Color ToWpf(this Color value) =>
			swm.Color.FromArgb((byte)(value.A * 255), (byte)(value.R * 255), (byte)(value.G * 255), (byte)(value.B * 255));

		public static Color ToEto(this swm.Color value) =>
			Color.FromArgb(value.R, value.G, value.B, value.A);

		public static swm.Brush ToWpfBrush(this Color value, swm.Brush brush = null)
		{
			if (brush is swm.SolidColorBrush solid && !solid.IsFrozen)
			{
				solid.Color = value.ToWpf();
				return solid;
			}
			return new swm.SolidColorBrush(value.ToWpf());
		}

		public static Color ToEtoColor(this swm.Brush brush) =>
			brush is swm.SolidColorBrush solid ? solid.Color.ToEto() : Colors.Transparent;

		public static swm.Brush ToWpf(this Brush brush)
		{
			switch (brush)
			{
				case null: return null;
				case SolidBrush solid: return new swm.SolidColorBrush(solid.Color.ToWpf());
				default: return brush.ControlObject as swm.Brush;
			}
		}

		public static sw.Thickness ToWpf(this Padding value) => new sw.Thickness(value.Left, value.Top, value.Right, value.Bottom);

		public static Padding ToEto(this sw.Thickness value) => new Padding((int)value.Left, (int)value.Top, (int)value.Right, (int)value.Bottom);

		public static Size ToEtoSize(this sw.Size value) =>
			new Size(double.IsInfinity(value.Width) ? int.MaxValue : (int)value.Width, double.IsInfinity(value.Height) ? int.MaxValue : (int)value.Height);

		public static sw.Point ToWpf(this PointF value) => new sw.Point(value.X, value.Y);

		public static PointF ToEto(this sw.Point value) => new PointF((float)value.X, (float)value.Y);

		/// <summary>
		/// The image's native object when it is a WPF image source; otherwise the image is encoded
		/// to PNG and decoded by WPF.
		/// </summary>
		public static swm.ImageSource ToWpf(this Image image, float? scale = null, Size? fittingSize = null)
		{
			// In this stub the scale and fittingSize arguments are ignored, whereas the library
			// picks the image variant closest to that scale and size.
			if (image == null)
				return null;
			if (image.ControlObject is swm.ImageSource source)
				return source;
			if (image is Bitmap bitmap)
			{
				var stream = new MemoryStream();
				bitmap.Save(stream, ImageFormat.Png);
				stream.Position = 0;
				var result = new swmi.BitmapImage();
				result.BeginInit();
				result.CacheOption = swmi.BitmapCacheOption.OnLoad;
				result.StreamSource = stream;
				result.EndInit();
				result.Freeze();
				return result;
			}
			return null;
		}

		public static Image ToEto(this System.Drawing.Icon icon)
		{
			using (var bitmap = icon.ToBitmap())
			{
				var stream = new MemoryStream();
				bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
				stream.Position = 0;
				return new Bitmap(stream);
			}
		}

		public static MouseButtons ToEto(this swi.MouseButton button)
		{
			switch (button)
			{
				case swi.MouseButton.Left: return MouseButtons.Primary;
				case swi.MouseButton.Right: return MouseButtons.Alternate;
				case swi.MouseButton.Middle: return MouseButtons.Middle;
				default: return MouseButtons.None;
			}
		}

		public static MouseButtons ToEtoButtons(this swi.MouseEventArgs e)
		{
			var buttons = MouseButtons.None;
			if (e.LeftButton == swi.MouseButtonState.Pressed) buttons |= MouseButtons.Primary;
			if (e.RightButton == swi.MouseButtonState.Pressed) buttons |= MouseButtons.Alternate;
			if (e.MiddleButton == swi.MouseButtonState.Pressed) buttons |= MouseButtons.Middle;
			return buttons;
		}

		public static Keys ToEtoModifiers() =>
			((swi.Keyboard.Modifiers & swi.ModifierKeys.Shift) != 0 ? Keys.Shift : Keys.None)
			| ((swi.Keyboard.Modifiers & swi.ModifierKeys.Control) != 0 ? Keys.Control : Keys.None)
			| ((swi.Keyboard.Modifiers & swi.ModifierKeys.Alt) != 0 ? Keys.Alt : Keys.None);

		public static MouseEventArgs ToEto(this swi.MouseButtonEventArgs e, sw.IInputElement control) =>
			new MouseEventArgs(e.ChangedButton.ToEto(), ToEtoModifiers(), e.GetPosition(control).ToEto());

		public static MouseEventArgs ToEto(this swi.MouseEventArgs e, sw.IInputElement control) =>
			new MouseEventArgs(e.ToEtoButtons(), ToEtoModifiers(), e.GetPosition(control).ToEto());
	}
}
