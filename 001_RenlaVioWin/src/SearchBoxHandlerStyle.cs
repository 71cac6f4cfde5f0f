/*
 * Registers the unified search box style, which centres the text vertically and paints the WPF
 * control white; FromRgb(255,255,255) yields opaque white because alpha is set to 255.
 */
using Eto;
using Eto.Forms;
using Eto.Wpf.Forms;
using System.Windows;
using Eto.Wpf.Forms.Controls;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;
using System.Windows.Media;

namespace RenlaVio.Win
{
    
    static public class SearchBoxHandlerStyle
    {
        static public void Init()
        {
            Eto.Style.Add<SearchBoxHandler>("unified", handler =>
            {
                var ctrl = handler.Control;                
                ctrl.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                ctrl.Background = new SolidColorBrush(Color.FromRgb(255,255,255));
            });
        }
    }
}
