namespace RenlaVio.Wpf
{
    /// <summary>
    /// The tray indicator handler of the tray process; the "tray" style names it by its base type.
    /// </summary>
    public class TrayIndicator : Eto.Wpf.Forms.TrayIndicatorHandler
    {
    }
}
