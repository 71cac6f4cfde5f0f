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
        public new IHandler Handler => (IHandler)base.Handler;

        public new interface IHandler : Control.IHandler
        {
        }
    }
}
