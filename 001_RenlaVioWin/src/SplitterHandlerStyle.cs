/*
 * Registers splitter styles that record the width of, recolour, restyle, lock or unlock the WPF
 * Grid behind an Eto Splitter, plus one slider style. The lambdas that reach the GridSplitter take
 * Children[1] and do nothing when that child is not a GridSplitter.
 */
using Eto.Forms;
using Eto.Wpf.Forms;
using Eto.Wpf.Forms.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Grid = System.Windows.Controls.Grid;

namespace RenlaVio.Win
{
    static public class SplitterHandlerStyle
    {
        static public void Init()
        {
            Eto.Style.Add<SplitterHandler>("getWidth", handler =>
            {
                // Stores the grid's rendered width in the Eto widget's Tag as an int.
                // Convert.ToInt32 rounds to the nearest even number on ties, so 240.6 becomes 241
                // and 240.5 becomes 240. ActualWidth is 0 until the grid has been laid out.
                handler.Widget.Tag = Convert.ToInt32(((Grid)handler.Control).ActualWidth);
            });

            Eto.Style.Add<SplitterHandler>("color", handler =>
            {
                var ctrl = handler.Control;
                ctrl.Background = Brushes.Red;
            });
            Eto.Style.Add<SplitterHandler>("prilatix", handler =>
            {
                // Indexing Children[1] requires the grid to hold at least two children.
                var ctrl = (handler.Control.Children[1] as System.Windows.Controls.GridSplitter);
                if (ctrl != null)
                {
                    ctrl.Style = System.Windows.Application.Current.Resources["GridSplitter"] as System.Windows.Style;
                    // With ShowsPreview true, the panes resize only when the drag ends, not
                    // continuously during it.
                    ctrl.ShowsPreview = true;
                }
            });
            Eto.Style.Add<SplitterHandler>("disabled", handler =>
            {
                var ctrl = (handler.Control.Children[1] as System.Windows.Controls.GridSplitter);
                if (ctrl != null)
                {
                    ctrl.IsEnabled = false;
                }
            });
            Eto.Style.Add<SplitterHandler>("enabled", handler =>
            {
                var ctrl = (handler.Control.Children[1] as System.Windows.Controls.GridSplitter);
                if (ctrl != null)
                {
                    ctrl.IsEnabled = true;
                }
            });
            Eto.Style.Add<SliderHandler>("prilatix", handler =>
            {
                // Sliders get the prilatix style here too, so calling this Init also registers it
                // for SliderHandler.
                var ctrl = (handler.Control as System.Windows.Controls.Slider);
               
                ctrl.Style = System.Windows.Application.Current.Resources["Slider"] as System.Windows.Style;
                // A local value outranks style setters in WPF, so ticks stay hidden whatever the
                // Slider resource sets.
                ctrl.TickPlacement = System.Windows.Controls.Primitives.TickPlacement.None;
            });
        }
    }
}
