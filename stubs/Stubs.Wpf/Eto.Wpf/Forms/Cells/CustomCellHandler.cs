// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.Cells.CustomCellHandler): the handler of Eto
// custom cells and the WPF containers that hold a custom cell's control.
using Eto.Forms;
using swc = System.Windows.Controls;

namespace Eto.Wpf.Forms.Cells
{
	public class CustomCellHandler : WidgetHandler<object, CustomCell>, CustomCell.IHandler
	{
		/// <summary>
		/// The border that holds the control of one custom cell.
		/// </summary>
		public class EtoBorder : swc.Border
		{
		}

		/// <summary>
		/// A column whose cells lay out their controls in a grid.
		/// </summary>
		public class TestColumn : swc.DataGridTemplateColumn
		{
			public class CellBorder : swc.Grid
			{
			}
		}
	}
}
