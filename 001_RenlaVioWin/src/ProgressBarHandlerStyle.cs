/*
 * Registers three named Eto styles for progress bars. Each lambda runs on the WPF ProgressBar
 * behind an Eto ProgressBar whose Style names it. The two Material styles read the running WPF
 * application's resources, so they need Application.Current to exist.
 */
using Eto;
using Eto.Forms;
using Eto.Wpf.Forms;
using System.Windows;
using Eto.Wpf.Forms.Controls;
using Eto.Wpf;

namespace RenlaVio.Win
{
    
    static public class ProgressBarHandlerStyle
    {
        static public void Init()
        {
            Eto.Style.Add<ProgressBarHandler>("unified", handler =>
            {
                var ctrl = handler.Control;
                ctrl.Foreground = ColorHelper.CdeskOrange.ToWpfBrush();
                ctrl.BorderThickness = new Thickness(0);              
            });
            Eto.Style.Add<ProgressBarHandler>("MaterialCircularProgressBar", handler =>
            {
                var ctrl = handler.Control;
                // If the resource is not a Style, the as cast gives null and the bar keeps WPF's
                // default look.
                ctrl.Style = System.Windows.Application.Current.Resources["MaterialCircularProgressBar"] as System.Windows.Style;
            });
            Eto.Style.Add<ProgressBarHandler>("MaterialDesignLinearProgressBar", handler =>
            {
                var ctrl = handler.Control;
                ctrl.Style = System.Windows.Application.Current.Resources["MaterialDesignLinearProgressBar"] as System.Windows.Style;
                // The WPF value is reset before the Eto widget switches to indeterminate, so no
                // leftover progress shows.
                ctrl.Value = 0;
                handler.Widget.Indeterminate = true;
            });
        }
    }
}
