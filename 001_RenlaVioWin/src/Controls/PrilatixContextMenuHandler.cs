/*
 * Adds no behaviour of its own, since Initialize only runs the base context menu handler's setup.
 */
using Eto.Forms;
using Eto.Wpf.Forms.Menu;


namespace RenlaVio.Win.Controls
{
    public class PrilatixContextMenuHandler : ContextMenuHandler
    {
        protected override void Initialize()
        {
            base.Initialize();
        }
    }
}
