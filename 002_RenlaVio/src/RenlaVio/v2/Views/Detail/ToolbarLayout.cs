using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Views.Detail
{
    /// <summary>
    /// Rows of quick fields in the toolbar of a detail view, with their own padding and spacing.
    /// </summary>
    public class ToolbarLayout : DynamicLayout
    {
        public ToolbarLayout()
        {
            BackgroundColor = Colors.Transparent;
        }
    }
}
