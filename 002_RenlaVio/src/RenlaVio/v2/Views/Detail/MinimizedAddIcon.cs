using Eto.Forms;

namespace RenlaVio.v2.Views.Detail
{
    /// <summary>
    /// Add icon of a record's side bar. The side bar stands at the right edge, so what it opens
    /// is shown to the left of the icon.
    /// </summary>
    public class MinimizedAddIcon : ImageView
    {
    }
}
