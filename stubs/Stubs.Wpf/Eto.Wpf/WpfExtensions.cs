// Stands in for Eto.Platform.Wpf (Eto.Wpf.WpfExtensions): Eto values applied to WPF controls.
using Eto.Drawing;
using sw = System.Windows;
using swc = System.Windows.Controls;
using swm = System.Windows.Media;

namespace Eto.Wpf
{
	public static class WpfExtensions
	{
		/// <summary>
		/// Applies an Eto font to a WPF control: family, size (points to device-independent
		/// units), weight and style. A null font leaves the control's font as it is.
		/// </summary>
		public static void SetEtoFont(this swc.Control control, Font font, System.Action<sw.TextDecorationCollection> setDecorations = null)
		{
			if (font == null)
				return;
			if (setDecorations != null)
			{
				var decorations = new sw.TextDecorationCollection();
				if (font.Underline)
					decorations.Add(sw.TextDecorations.Underline);
				if (font.Strikethrough)
					decorations.Add(sw.TextDecorations.Strikethrough);
				setDecorations(decorations);
			}
			control.FontFamily = new swm.FontFamily(font.FamilyName);
			control.FontSize = font.Size * 96.0 / 72.0;
			control.FontWeight = font.Bold ? sw.FontWeights.Bold : sw.FontWeights.Normal;
			control.FontStyle = font.Italic ? sw.FontStyles.Italic : sw.FontStyles.Normal;
		}

		/// <summary>
		/// The Eto font that a WPF control draws with: family, size (device-independent units to
		/// points), bold and italic.
		/// </summary>
		public static Font GetEtoFont(this swc.Control control)
		{
			var style = FontStyle.None;
			if (control.FontWeight.ToOpenTypeWeight() >= sw.FontWeights.Bold.ToOpenTypeWeight())
				style |= FontStyle.Bold;
			if (control.FontStyle == sw.FontStyles.Italic || control.FontStyle == sw.FontStyles.Oblique)
				style |= FontStyle.Italic;
			return new Font(control.FontFamily.Source, (float)(control.FontSize * 72.0 / 96.0), style);
		}

	}
}
