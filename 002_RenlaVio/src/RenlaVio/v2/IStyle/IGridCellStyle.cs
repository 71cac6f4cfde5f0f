/*
 * Grid cell style that sets the cell text.
 */
namespace RenlaVio.v2.IStyle
{
    public interface IGridCellStyle
    {
        void SetCellText(string text);
    }
}
