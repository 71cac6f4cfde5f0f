// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.ControlExtensions): helpers on WPF elements.
using Eto.Drawing;
using sw = System.Windows;
using swc = System.Windows.Controls;
using swm = System.Windows.Media;

namespace Eto.Wpf.Forms
{
	public static class ControlExtensions
	{
		/// <summary>
		/// Applies an Eto font to a WPF control: family, size (points to device-independent
		/// units), weight and style. A null font leaves the control's font as it is.
		/// </summary>
		public static void SetEtoFont(this swc.Control control, Font font)
		{
			if (font == null)
				return;
			control.FontFamily = new swm.FontFamily(font.FamilyName);
			control.FontSize = font.Size * 96.0 / 72.0;
			control.FontWeight = font.Bold ? sw.FontWeights.Bold : sw.FontWeights.Normal;
			control.FontStyle = font.Italic ? sw.FontStyles.Italic : sw.FontStyles.Normal;
		}

		/// <summary>
		/// The WPF handler of an Eto control, or null when it has none.
		/// </summary>
		public static IWpfFrameworkElement GetWpfFrameworkElement(this Eto.Forms.Control control) => control?.Handler as IWpfFrameworkElement;

		public static sw.Size GetMaxSize(this sw.FrameworkElement element) => new sw.Size(element.MaxWidth, element.MaxHeight);
	}
}
