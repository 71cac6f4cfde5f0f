using Eto.Forms;
using System.Collections.Generic;

namespace RenlaVio.Cells.Grid
{
    /// <summary>
    /// Custom cell that keeps the control it creates for each cell identifier, so a cell that the
    /// grid asks for again reuses its control, and edit events can find the control of their cell.
    /// </summary>
    public abstract class CdeskCacheCell : CustomCell
    {
        protected Dictionary<string, Control> ControlCache { get; } = new Dictionary<string, Control>();

        protected Control GetCachedControl(CellEventArgs args)
        {
            ControlCache.TryGetValue(OnGetIdentifier(args), out Control control);
            return control;
        }

        protected void CacheControl(CellEventArgs args, Control control)
        {
            ControlCache[OnGetIdentifier(args)] = control;
        }

        /// <summary>
        /// The control the platform passes with the event, or else the cached one of the cell.
        /// </summary>
        protected Control GetControl(CellEventArgs args)
        {
            return args.Control ?? GetCachedControl(args);
        }
    }
}
