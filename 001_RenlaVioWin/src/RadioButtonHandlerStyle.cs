/*
 * Registers the unified radio button style, which paints the underlying WPF RadioButton white
 * whenever an Eto widget's Style names it.
 */
using Eto;
using Eto.Forms;
using Eto.Wpf.Forms;
using System.Windows;
using Eto.Wpf.Forms.Controls;
using System.Windows.Controls;
using Eto.Wpf;
using System.Windows.Media;

namespace RenlaVio.Win
{

    static public class RadioButtonHandlerStyle
    {
        static public void Init()
        {
            Eto.Style.Add<RadioButtonHandler>("unified", handler =>
            {
                var ctrl = handler.Control;
                ctrl.Background = Brushes.White;
            });
        }
    }
}
