/*
 * Panel handler that adds nothing to Eto's WPF PanelHandler.
 */
using Eto.Wpf.Forms.Controls;


namespace RenlaVio.Win
{
    public class PrilatixPanelHandler : PanelHandler
    {
        public PrilatixPanelHandler()
        {
        }
    }
}
