/*
 * Registers the "unified" drop-down style. Each time it is applied, it builds a new WPF Style for
 * ComboBoxItem and sets it as the combo box's ItemContainerStyle, so every item in that list gets
 * it. Items are drawn white with the CdeskDark foreground, a thin WhiteSmoke border and padding.
 * Triggers switch to the CdeskOrange background with white text while an item is selected,
 * highlighted or under the mouse.
 */
using Eto;
using Eto.Wpf;
using Eto.Wpf.Forms.Controls;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Xceed.Wpf.Toolkit;

namespace RenlaVio.Win
{
    public static class DropDownHandlerStyle
    {
        public static void Init()
        {
            Eto.Style.Add<DropDownHandler>("unified", (h) =>
            {

                var dropdownStyle = new System.Windows.Style(typeof(ComboBoxItem));

                dropdownStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255))));
                dropdownStyle.Setters.Add(new Setter(Control.ForegroundProperty, ColorHelper.CdeskDark.ToWpfBrush()));

                dropdownStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
                dropdownStyle.Setters.Add(new Setter(Control.BorderBrushProperty, System.Windows.Media.Brushes.WhiteSmoke));
                // Padding order is left, top, right, bottom: 10 on the sides and 5 above and
                // below.
                dropdownStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 5, 10, 5)));


                // ComboBoxItem derives from ListBoxItem, so ListBoxItem.IsSelectedProperty is the
                // selection flag of each item.
                Trigger selectedTrigger = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
                selectedTrigger.Setters.Add(new Setter { Property = Control.BackgroundProperty, Value = ColorHelper.CdeskOrange.ToWpfBrush() });
                selectedTrigger.Setters.Add(new Setter { Property = Control.ForegroundProperty, Value = ColorHelper.White.ToWpfBrush() });

                Trigger highlightedTrigger = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
                highlightedTrigger.Setters.Add(new Setter { Property = Control.BackgroundProperty, Value = ColorHelper.CdeskOrange.ToWpfBrush() });
                highlightedTrigger.Setters.Add(new Setter { Property = Control.ForegroundProperty, Value = ColorHelper.White.ToWpfBrush() });

                Trigger mouseOverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                mouseOverTrigger.Setters.Add(new Setter { Property = Control.BackgroundProperty, Value = ColorHelper.CdeskOrange.ToWpfBrush() });
                mouseOverTrigger.Setters.Add(new Setter { Property = Control.ForegroundProperty, Value = ColorHelper.White.ToWpfBrush() });





                // All three triggers set the same two values, so their order does not change the
                // result when several are true at once.
                dropdownStyle.Triggers.Add(selectedTrigger);
                dropdownStyle.Triggers.Add(highlightedTrigger);
                dropdownStyle.Triggers.Add(mouseOverTrigger);

                // Replaces any item container style the combo box already had.
                h.Control.ItemContainerStyle = dropdownStyle;
            });
        }
    }
}
