// Stands in for Eto.Platform.Wpf (Eto.Forms.WpfHelpers): between Eto controls and WPF elements.
using Eto.Wpf.Forms;
using sw = System.Windows;
using swm = System.Windows.Media;

namespace Eto.Forms
{
	public static class WpfHelpers
	{
		/// <summary>
		/// The WPF element that shows the control. With attach set, the control is loaded first as
		/// a top-level control would be.
		/// </summary>
		public static sw.FrameworkElement ToNative(this Control control, bool attach = false)
		{
			if (control == null)
				return null;
			if (attach && !control.Loaded)
			{
				control.AttachNative();
			}
			return (control.Handler as IWpfFrameworkElement)?.ContainerControl ?? control.ControlObject as sw.FrameworkElement;
		}

		/// <summary>
		/// The Eto control that the element, or the nearest of its visual parents, belongs to.
		/// </summary>
		public static Control ToEto(this sw.FrameworkElement element)
		{
			for (sw.DependencyObject current = element; current != null; current = swm.VisualTreeHelper.GetParent(current))
			{
				if (current is IEtoWpfControl etoControl && etoControl.Handler is Widget.IHandler handler)
					return handler.Widget as Control;
			}
			return null;
		}
	}
}
