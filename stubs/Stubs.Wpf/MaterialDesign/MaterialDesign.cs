// Stands in for MaterialDesignThemes and MaterialDesignColors (HintAssist, Theme, ITheme,
// PaletteHelper, ColorPair): a theme of primary and secondary colours written as brushes into the
// application's resources.
using sw = System.Windows;
using swm = System.Windows.Media;

namespace MaterialDesignColors
{
	public struct ColorPair
	{
		public ColorPair(swm.Color color, swm.Color? foreground)
		{
			Color = color;
			ForegroundColor = foreground;
		}

		public swm.Color Color { get; set; }

		public swm.Color? ForegroundColor { get; set; }
	}
}

namespace MaterialDesignThemes.Wpf
{
	using MaterialDesignColors;

	public static class HintAssist
	{
		public static readonly sw.DependencyProperty HintProperty = sw.DependencyProperty.RegisterAttached(
			"Hint", typeof(object), typeof(HintAssist), new sw.FrameworkPropertyMetadata(null));

		public static void SetHint(sw.DependencyObject element, object value) => element.SetValue(HintProperty, value);

		public static object GetHint(sw.DependencyObject element) => element.GetValue(HintProperty);
	}

	public interface IBaseTheme
	{
		swm.Color MaterialDesignPaper { get; }

		swm.Color MaterialDesignBody { get; }
	}

	public class BaseTheme : IBaseTheme
	{
		public BaseTheme(swm.Color paper, swm.Color body)
		{
			MaterialDesignPaper = paper;
			MaterialDesignBody = body;
		}

		public swm.Color MaterialDesignPaper { get; }

		public swm.Color MaterialDesignBody { get; }
	}

	public interface ITheme
	{
		IBaseTheme Base { get; set; }

		ColorPair PrimaryMid { get; set; }

		ColorPair SecondaryMid { get; set; }
	}

	public class Theme : ITheme
	{
		public static IBaseTheme Light { get; } = new BaseTheme(swm.Colors.White, swm.Color.FromArgb(0xDD, 0, 0, 0));

		public static IBaseTheme Dark { get; } = new BaseTheme(swm.Color.FromRgb(0x30, 0x30, 0x30), swm.Colors.White);

		public static ITheme Create(IBaseTheme baseTheme, swm.Color primary, swm.Color accent) =>
			new Theme { Base = baseTheme, PrimaryMid = new ColorPair(primary, null), SecondaryMid = new ColorPair(accent, null) };

		public IBaseTheme Base { get; set; }

		public ColorPair PrimaryMid { get; set; }

		public ColorPair SecondaryMid { get; set; }
	}

	public static class ThemeExtensions
	{
		public static void SetBaseTheme(this ITheme theme, IBaseTheme baseTheme) => theme.Base = baseTheme;

		public static void SetPrimaryColor(this ITheme theme, swm.Color color) => theme.PrimaryMid = new ColorPair(color, theme.PrimaryMid.ForegroundColor);

		public static void SetSecondaryColor(this ITheme theme, swm.Color color) => theme.SecondaryMid = new ColorPair(color, theme.SecondaryMid.ForegroundColor);
	}

	public class PaletteHelper
	{
		/// <summary>
		/// Writes the theme's colours as the brushes that the styles look up.
		/// </summary>
		public void SetTheme(ITheme theme)
		{
			// Only these six brushes are written here, while MaterialDesign's own helper also sets
			// the light and dark hue brushes and more.
			var resources = sw.Application.Current.Resources;
			resources["MaterialDesignPaper"] = new swm.SolidColorBrush(theme.Base.MaterialDesignPaper);
			resources["MaterialDesignBody"] = new swm.SolidColorBrush(theme.Base.MaterialDesignBody);
			resources["PrimaryHueMidBrush"] = new swm.SolidColorBrush(theme.PrimaryMid.Color);
			// A pair without its own foreground gets the base body colour in this stub;
			// MaterialDesign instead picks a colour that contrasts with the pair's colour.
			resources["PrimaryHueMidForegroundBrush"] = new swm.SolidColorBrush(theme.PrimaryMid.ForegroundColor ?? theme.Base.MaterialDesignBody);
			resources["SecondaryHueMidBrush"] = new swm.SolidColorBrush(theme.SecondaryMid.Color);
			resources["SecondaryHueMidForegroundBrush"] = new swm.SolidColorBrush(theme.SecondaryMid.ForegroundColor ?? theme.Base.MaterialDesignBody);
		}
	}
}
