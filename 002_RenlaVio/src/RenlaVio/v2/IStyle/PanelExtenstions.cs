using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.IStyle {
	/// <summary>
	/// Each extension forwards to the control's Handler only when that handler implements
	/// IPanelStyle (Margin also ICheckBoxStyle); on any other handler the call does nothing. The
	/// chainable ones return the control they were called on.
	/// </summary>
	public static class PanelExtenstions {
		public static T Margin<T>(this T control, int left, int top, int right, int bottom) where T : Control {
			if (control.Handler is IPanelStyle panel) {
				panel.Margin(left, top, right, bottom);
			}
			else if (control.Handler is ICheckBoxStyle checkBox) {
				checkBox.Margin(left, top, right, bottom);
			}
			return control;
		}

		/// <summary>
		/// The default -1 leaves the radius to the handler.
		/// </summary>
		public static T Rounded<T>(this T control, int i = -1) where T : Control {
			var handler = control.Handler as IPanelStyle;
			if (handler != null) {
				handler.Rounded(i);
			}
			return control;
		}

		public static T Rounded<T>(this T control, int leftTop, int rightTop, int bottomLeft, int bottomRight) where T : Control {
			var handler = control.Handler as IPanelStyle;
			if (handler != null) {
				handler.Rounded(leftTop, rightTop, bottomLeft, bottomRight);
			}
			return control;
		}

		public static void SetBorder(this Control control, Color color, int thickness, int radius) {
			var handler = control.Handler as IPanelStyle;
			if (handler != null) {
				handler.SetBorder(color, thickness, radius);
			}
		}

		public static void SetOpacity(this Control control, double value) {
			var handler = control.Handler as IPanelStyle;
			if (handler != null) {
				handler.SetOpacity(value);
			}
		}

		public static void SetMaxHeight(this Control control, int value) {
			var handler = control.Handler as IPanelStyle;
			if (handler != null) {
				handler.SetMaxHeight(value);
			}
		}

		public static void FadeInPanel(this Control control) {
			var handler = control.Handler as IPanelStyle;
			if (handler != null) {
				handler.FadeInPanel();
			}
		}

		public static void DetachFromGrid(this Control control) {
			var handler = control.Handler as IPanelStyle;
			if (handler != null) {
				handler.DetachFromGrid();
			}
		}

		/// <summary>
		/// Focus is not moved when the handler lacks support.
		/// </summary>
		public static void MoveFocus(this Control control, MoveFocus navigation) {
			var handler = control.Handler as IPanelStyle;
			if (handler != null) {
				handler.MoveFocus(navigation);
			}
		}
	}
}
