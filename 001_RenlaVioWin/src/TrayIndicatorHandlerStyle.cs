/*
 * Registers the "tray" style, which sets the tray indicator's text to the configured user's name
 * and falls back to "Login required" when reading that name throws.
 */
using Eto.Wpf.Forms;
using Prilatix;

namespace RenlaVio.Win
{
    public static class TrayIndicatorHandlerStyle
    {
        public static void Init()
        {
            Eto.Style.Add<TrayIndicatorHandler>("tray", h =>
            {
                try
                {
                    h.Control.Text = PrilatixApp.Config.User.name;
                }
                catch
                {
                    h.Control.Text = "Login required";
                }
            });
        }
    }
}
