using Eto.Drawing;
using Eto.Forms;

using Prilatix;
using ValroRo;

using Polly;

namespace RenlaVio.Cells.Grid
{
    /// <summary>
    /// Pairs a column's settings object with its current position, so cells can find the
    /// configuration for the column they render.
    /// </summary>
    public class CdeskGridColumn : GridColumn
    {
        public int Column { get; private set; }
        public CdeskColumn ColumnConfig { get; private set; }

        public CdeskGridColumn(CdeskColumn c, int index)
        {
            ColumnConfig = c;
            Column = index;
        }

        /// <summary>
        /// Only the position changes; the settings object stays the same when columns are
        /// reordered.
        /// </summary>
        public void SetColumn(int index)
        {
            Column = index;
        }

        ~CdeskGridColumn()
        {
            ColumnConfig = null;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
