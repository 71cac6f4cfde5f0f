using Eto.Forms;

namespace RenlaVio.v2.IStyle {
	/// <summary>
	/// Forwards to the grid's Handler only when that handler implements IGridViewStyle.
	/// </summary>
	public static class GridViewStyleExtenstions {
		public static void SetFrozenColumnCount(this GridView grid, int count) {
			(grid.Handler as IGridViewStyle)?.SetFrozenColumnCount(count);
		}
	}
}
