using Eto.Forms;

namespace RenlaVio.v2.IStyle {
	/// <summary>
	/// Each extension forwards to the label's Handler only when that handler implements
	/// ILabelStyle, and returns the label so calls can be chained.
	/// </summary>
	public static class LabelStyleExtenstions {
		public static Label FadeInLabel(this Label label) {
			(label.Handler as ILabelStyle)?.FadeInLabel();
			return label;
		}

		public static Label SingleLine(this Label label) {
			(label.Handler as ILabelStyle)?.SingleLine();
			return label;
		}

		public static Label FormFieldCheckBox(this Label label) {
			(label.Handler as ILabelStyle)?.FormFieldCheckBox();
			return label;
		}

		public static Label FormFieldPlaceholder(this Label label) {
			(label.Handler as ILabelStyle)?.FormFieldPlaceholder();
			return label;
		}

		public static Label FormFieldTitle(this Label label) {
			(label.Handler as ILabelStyle)?.FormFieldTitle();
			return label;
		}
	}
}
