// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.ControlExtensions): helpers on WPF elements.
using sw = System.Windows;

namespace Eto.Wpf.Forms
{
	public static class ControlExtensions
	{
		/// <summary>
		/// The WPF handler of an Eto control, or null when it has none.
		/// </summary>
		public static IWpfFrameworkElement GetWpfFrameworkElement(this Eto.Forms.Control control) => control?.Handler as IWpfFrameworkElement;

		/// <summary>
		/// The outermost WPF element of an Eto control, the one its parent holds.
		/// </summary>
		public static sw.FrameworkElement GetContainerControl(this Eto.Forms.Control control) => control.GetWpfFrameworkElement()?.ContainerControl;

		public static sw.Size GetMaxSize(this sw.FrameworkElement element) => new sw.Size(element.MaxWidth, element.MaxHeight);
	}
}
