// Stands in for Eto.Platform.Wpf (Eto.Wpf.Drawing.FontFamilyHandler): an Eto font family on a WPF
// FontFamily.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Drawing;
using swm = System.Windows.Media;

namespace Eto.Wpf.Drawing
{
	public class FontFamilyHandler : WidgetHandler<FontFamily>, FontFamily.IHandler
	{
		public swm.FontFamily Control { get; private set; }

		public FontFamilyHandler()
		{
		}

		public FontFamilyHandler(swm.FontFamily wpfFamily)
		{
			Control = wpfFamily;
		}

		public virtual void Create(string familyName) => Control = new swm.FontFamily(familyName);

		public virtual void CreateFromFiles(IEnumerable<string> fileNames)
		{
			var file = fileNames.First();
			var folder = new Uri(Path.GetFullPath(Path.GetDirectoryName(file)) + Path.DirectorySeparatorChar);
			Control = swm.Fonts.GetFontFamilies(folder).FirstOrDefault() ?? throw new ArgumentException("No font family was found in " + file);
		}

		public virtual void CreateFromStreams(IEnumerable<Stream> streams) =>
			throw new NotSupportedException("Font families from streams are not supported by this handler.");

		public virtual string Name => Control?.Source;

		public virtual string LocalizedName => Control?.FamilyNames.Values.FirstOrDefault() ?? Name;

		/// <summary>
		/// Eto's WPF handler returns a FontTypeface for each typeface of the WPF family, but this
		/// stub throws NotSupportedException, so anything that enumerates Typefaces here fails.
		/// </summary>
		public virtual IEnumerable<FontTypeface> Typefaces =>
			throw new NotSupportedException("Typefaces are not supported by this handler.");
	}

	public class SolidBrushHandler : SolidBrush.IHandler
	{
		public object Create(Color color) => new swm.SolidColorBrush(color.ToWpf());

		public Color GetColor(SolidBrush widget) => ((swm.SolidColorBrush)widget.ControlObject).Color.ToEto();

		public void SetColor(SolidBrush widget, Color color) => ((swm.SolidColorBrush)widget.ControlObject).Color = color.ToWpf();
	}
}
