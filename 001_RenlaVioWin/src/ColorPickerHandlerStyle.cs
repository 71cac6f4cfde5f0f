/*
 * Registers a colour picker style that strips the Xceed picker down to a single palette of the
 * app's filter colours, with no drop-down button, tabs, header text, recent colours or standard
 * colours.
 */
using Prilatix;
using Eto.Wpf;
using Eto.Wpf.Forms.Controls;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;

namespace RenlaVio.Win
{
    internal static class ColorPickerHandlerStyle
    {
        public static void Init()
        {
            Eto.Style.Add<ColorPickerHandler>("EditFilterDropDownButton",
                h =>
                {
                    h.Control.ShowDropDownButton = false;
                    h.Control.ShowRecentColors = false;
                    h.Control.ShowTabHeaders = false;
                    h.Control.AvailableColorsHeader = "";
                    h.Control.ShowStandardColors = false;
                    h.Control.Style = System.Windows.Application.Current.Resources["ColePickerFilterStyle"] as System.Windows.Style;
                    // Clearing first removes the default palette. The new items are then added in
                    // FilterColors' enumeration order, with each key as the item name and the
                    // value converted to a WPF colour.
                    h.Control.AvailableColors.Clear();
                    foreach (var kv in ColorHelper.FilterColors)
                    {
                        h.Control.AvailableColors.Add(new Xceed.Wpf.Toolkit.ColorItem(kv.Value.ToWpf(), kv.Key));
                    }
                });
        }
    }
}
