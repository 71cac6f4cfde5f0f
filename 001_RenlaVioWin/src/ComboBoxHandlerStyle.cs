/*
 * Registers combo box styles that remove the border or apply the flat and Material Design
 * floating-hint styles from the application resources. The floating-hint style takes its hint text
 * from the widget's Tag.
 */
using Eto.Wpf.Forms.Controls;
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenlaVio.Win
{
    public static class ComboBoxHandlerStyle
    {
        public static void Init()
        {
            Eto.Style.Add<ComboBoxHandler>("spinner",
                h =>
                {
                    h.Control.BorderThickness = new Thickness(0);
                }
            );
            Eto.Style.Add<ComboBoxHandler>("apiselect",
                h =>
                {
                    h.Control.Style = Application.Current.Resources["ComboBoxFlatStyle"] as System.Windows.Style;
                }
            );
            Eto.Style.Add<ComboBoxHandler>("gridFilter",
               h =>
               {
                   h.Control.Style = Application.Current.Resources["ComboBoxFlatStyle"] as System.Windows.Style;
               }
           );
            Eto.Style.Add<DropDownHandler>("MaterialDesignFloatingHintComboBox",
               h =>
               {
                   h.Control.Style = Application.Current.Resources["MaterialDesignFloatingHintComboBox"] as System.Windows.Style;
                   // Set after the style, so this local transparent border brush overrides the
                   // style's own border colour.
                   h.Control.BorderBrush = System.Windows.Media.Brushes.Transparent;
                   // Only a string Tag becomes the hint; a null or non-string Tag leaves the hint
                   // unset.
                   string tag = h.Widget.Tag as string;
                   if (tag != null)
                   {
                       HintAssist.SetHint(h.Control, tag);
                   }
               }
           );
        }
    }
}
