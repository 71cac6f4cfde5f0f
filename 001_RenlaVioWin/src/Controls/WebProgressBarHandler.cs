/*
 * Supplies the WPF control behind the shared WebProgressBar: an indeterminate, borderless bar 4
 * units high.
 */
using System.Windows;
using System.Windows.Controls;
using Eto.Wpf.Forms;
using RenlaVio.v2.Controls;

namespace RenlaVio.Win.Controls
{
    /// <summary>
    /// Thin running bar that shows while a page loads.
    /// </summary>
    public class WebProgressBarHandler : WpfControl<ProgressBar, WebProgressBar, Eto.Forms.Control.ICallback>, WebProgressBar.IHandler
    {
        public WebProgressBarHandler()
        {
            // When there is no WPF Application or no "MaterialDesignLinearProgressBar" resource,
            // Style is null and the default progress bar look applies.
            Control = new ProgressBar
            {
                IsIndeterminate = true,
                Height = 4,
                BorderThickness = new Thickness(0),
                Style = Application.Current?.Resources["MaterialDesignLinearProgressBar"] as Style
            };
        }
    }
}
