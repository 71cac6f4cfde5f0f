using Eto;
using Eto.Forms;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// Busy indicator laid over the main window's content while a section loads. The platform
    /// handler draws it.
    /// </summary>
    [Handler(typeof(IHandler))]
    public class WebProgressBar : Control
    {
        public new interface IHandler : Control.IHandler
        {
        }
    }
}
