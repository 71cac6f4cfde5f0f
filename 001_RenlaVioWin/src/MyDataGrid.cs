/*
 * A WPF data grid that skips its own layout work while the owning grid reloads its data set. Both
 * overrides reach the grid through the Eto handler. When the handler is a PrilatixGridView whose
 * widget is a PrilatixGrid with IsDataSetReloading set, measure and arrange return the offered
 * size untouched; otherwise they defer to the base grid.
 */
using Eto.Forms;
using Eto.Wpf.Forms;
using Eto.Wpf.Forms.Controls;
using System.Windows;
using System.Windows.Controls;

namespace RenlaVio.Win
{
    public class MeasureCache
    {
        public Size Parent { get; set; }
        public Size Child { get; set; }
        public Point Location { get; set; }
    }

    public class MyDataGrid : EtoDataGrid
    {
        protected override Size MeasureOverride(Size constraint)
        {
            // Any other handler or widget type, or a null handler, falls through to the normal
            // base measure.
            PrilatixGridView? handler = Handler as PrilatixGridView;
            if (handler != null)
            {
                PrilatixGrid? grid = handler.Widget as PrilatixGrid;
                if (grid != null && grid.IsDataSetReloading == true
                    && !double.IsInfinity(constraint.Width) && !double.IsInfinity(constraint.Height))
                {
                    // While the data set reloads, report the offered size without measuring
                    // children, so each reload step avoids a full measure pass; an infinite
                    // constraint falls through to a full measure instead.
                    return constraint;
                }
            }
            Size size = base.MeasureOverride(constraint);
            return size;
        }


        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            PrilatixGridView? handler = Handler as PrilatixGridView;
            if (handler != null)
            {
                PrilatixGrid? grid = handler.Widget as PrilatixGrid;
                // Unlike measure, there is no infinity check here: during a reload the bounds come
                // back as given and children are not arranged in this pass.
                if (grid != null && grid.IsDataSetReloading == true)
                {
                    return arrangeBounds;
                }
            }

            // Outside a reload the base grid arranges its content normally.
            Size size = base.ArrangeOverride(arrangeBounds);
            return size;
        }
    }
}
