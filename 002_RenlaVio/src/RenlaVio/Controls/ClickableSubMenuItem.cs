/*
 * Button menu item whose platform handler is reached as IHandler.
 */
using Eto;
using Eto.Forms;

namespace RenlaVio.Controls
{
    [Handler(typeof(IHandler))]
    public partial class ClickableSubMenuItem : ButtonMenuItem
    {
        private IHandler Handler => (IHandler)base.Handler;
    }
}
