/*
 * Registers a "dark" Eto calendar style that paints the WPF Calendar dark grey (58, 58, 58) with
 * white text.
 */
using Eto.Wpf.Forms.Controls;
using System.Windows.Media;

namespace RenlaVio.Win
{
    public static class CalendarHandlerStyle
    {
        public static void Init()
        {
            Eto.Style.Add<CalendarHandler>("dark",
                h =>
                {
                    h.Control.Background = new SolidColorBrush(Color.FromRgb(58, 58, 58));
                    h.Control.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                    // Day buttons get a separate style with a white Foreground setter; assigning
                    // it replaces any day-button style the calendar had.
                    System.Windows.Style style = new System.Windows.Style(typeof(System.Windows.Controls.Primitives.CalendarDayButton));
                    style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Button.ForegroundProperty, new SolidColorBrush(Color.FromRgb(255, 255, 255))));
                    h.Control.CalendarDayButtonStyle = style;
                });
        }
    }
}
