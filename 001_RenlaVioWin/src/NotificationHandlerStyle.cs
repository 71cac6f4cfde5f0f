/*
 * Registers a "unified" Eto style for WPF notification handlers that changes nothing.
 */
namespace RenlaVio.Win
{
    public static class NotificationHandlerStyle
    {
        public static void Init()
        {
            // Handlers given this style name keep their default behaviour.
            Eto.Style.Add<Eto.Wpf.Forms.NotificationHandler>("unified", h =>
            {
                // 空实现
            });
        }
    }
}
