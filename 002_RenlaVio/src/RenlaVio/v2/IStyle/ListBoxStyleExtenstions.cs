using Eto.Forms;

namespace RenlaVio.v2.IStyle {
	/// <summary>
	/// Forwards to the list box's Handler only when that handler implements IListBoxStyle.
	/// </summary>
	public static class ListBoxStyleExtenstions {
		public static void FadeScroll(this ListBox listBox, bool value) {
			if (listBox.Handler is IListBoxStyle handler) {
				handler.FadeScroll = value;
			}
		}
	}
}
