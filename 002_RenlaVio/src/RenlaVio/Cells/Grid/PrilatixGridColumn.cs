/*
 * Carries a column's configuration and its numeric position for the grid cells. The position
 * starts at the constructor index and can be replaced through SetColumn; the configuration is set
 * only by the constructor and cleared by the finalizer.
 */
using Eto.Drawing;
using Eto.Forms;

using Prilatix;
using ValroRo;

using Polly;

namespace RenlaVio.Cells.Grid
{
    public class PrilatixGridColumn : GridColumn
    {
        public int Column { get; private set; }
        public PrilatixColumn ColumnConfig { get; private set; }

        public PrilatixGridColumn(PrilatixColumn c, int index)
        {
            ColumnConfig = c;
            Column = index;
        }

        public void SetColumn(int index)
        {
            Column = index;
        }

        ~PrilatixGridColumn()
        {
            ColumnConfig = null;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
