/*
 * Grid view style that sets the header height as a double, freezes columns, counts visible rows
 * and scrolls a row to the top.
 */
using Eto.Forms;

namespace RenlaVio.v2.IStyle
{
    public interface IGridViewStyle
    {
        void SetColumnHeaderHeight(double h);

        double GetColumnHeaderHeight();

        void SetFrozenColumnCount(int count);

        int GetVisibleRowCount();

        void ScrollToRowTop(int row);
    }
}
