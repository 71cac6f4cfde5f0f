/*
 * Wraps one cell factory as the single column of a GridView and sizes that column to the available
 * width. Each constructor passes its arguments unchanged to Init.
 */
using System.Windows;
using System.Windows.Controls;


namespace RenlaVio.Win
{
    public class ObjectCellView : GridView
    {
        GridViewColumn column;
  
        public ObjectCellView(ObjectCell cell, double w)
        {
            Init(cell, w);
        }

        public ObjectCellView(PushCell cell, double w)
        {
            Init(cell, w);
        }
        public ObjectCellView(TextCell cell, double w)
        {
            Init(cell, w);
        }

        public ObjectCellView(UserSelectCell cell, double w)
        {
            Init(cell, w);
        }

        private void Init(FrameworkElementFactory cell, double w)
        {
            // Create Columns
            column = new GridViewColumn { CellTemplate = new DataTemplate { VisualTree = cell} };

            this.Columns.Add(column);

            SizeToFit(w);
        }

        /// <summary>
        /// Leaves room for a vertical scrollbar. For example, w = 300 with a 17-pixel scrollbar
        /// gives the column 283. If the result is zero or less, the column keeps its previous
        /// width.
        /// </summary>
        public void SizeToFit(double w)
        {
            w = w - SystemParameters.VerticalScrollBarWidth;
            if (w > 0)
            {
                column.Width = w;
            }
        }
    }
}
