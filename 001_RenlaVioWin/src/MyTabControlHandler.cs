using Eto.Wpf.Forms.Controls;

namespace RenlaVio.Win
{
    /// <summary>
    /// Tab control handler registered for every Eto tab control; the tab styles of
    /// TabPageHandlerStyle apply to it through its base type.
    /// </summary>
    public class MyTabControlHandler : TabControlHandler
    {
    }
}
