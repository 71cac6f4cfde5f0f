/*
 * Registers named Eto styles for check boxes that set colours, spacing and alignment, or apply
 * styles from the application resources. "searchBoxFilter" applies only when the check box's
 * direct parent is a SearchBoxView. It also writes that view's icons and colours into shared
 * application resources before assigning the SearchFilterCheckBox style.
 */
using Eto.Wpf;
using Eto.Wpf.Forms.Controls;
using System.Windows.Media;
using System.Windows;
using MaterialDesignThemes.Wpf;
using System.Windows.Media.TextFormatting;
using Prilatix;
using RenlaVio.v2.Views.Listing;
using System.Windows.Controls;

namespace RenlaVio.Win
{
    public static class CheckBoxHandlerStyle
    {
        public static void Init()
        {
            Eto.Style.Add<CheckBoxHandler>("list",
                h =>
                {
                    h.Control.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                }
            );
            Eto.Style.Add<CheckBoxHandler>("RadioFilterCheckItem",
               h =>
               {
                   h.Control.Margin = new Thickness(5);
                   h.Control.MinHeight = 20;
               }
            );

            Eto.Style.Add<CheckBoxHandler>("center",
              h =>
              {
                  h.Control.HorizontalAlignment = HorizontalAlignment.Center;
              }
           );
            Eto.Style.Add<CheckBoxHandler>("reqVisibility",
              h =>
              {
                  // Under WPF value precedence, this locally set Foreground still wins over any
                  // foreground setter in the style assigned on the next line.
                  h.Control.Foreground = PrilatixColors.DefaultForeground.ToWpfBrush();
                  h.Control.Style = Application.Current.Resources["MaterialDesignUserForegroundCheckBox"] as System.Windows.Style;
              }
           );
            Eto.Style.Add<CheckBoxHandler>("searchBoxFilter",
               h =>
               {
                   // If the check box has no parent yet when the style is applied, or its parent
                   // is another type, the cast gives null and nothing changes.
                   SearchBoxView searchBoxView = h.Widget.Parent as SearchBoxView;
                   if (searchBoxView != null)
                   {
                       // These keys live in the application-wide dictionary, so each later search
                       // box overwrites the icons and brushes the previous one wrote.
                       Application.Current.Resources["SearchFilterCheckBoxBitmaSource1"] = searchBoxView.Icon1.ToWpf();
                       Application.Current.Resources["SearchFilterCheckBoxBitmaSource2"] = searchBoxView.Icon2.ToWpf();
                       Application.Current.Resources["SearchFilterCheckBoxOffBrush"] = PrilatixColors.SearchBoxFilterBackground.ToWpfBrush();
                       Application.Current.Resources["SearchFilterCheckBoxOnBrush"] = PrilatixColors.AccentColor.ToWpfBrush();
                       Application.Current.Resources["SearchFilterCheckBoxThumbBrush"] = PrilatixColors.ListingBackground.ToWpfBrush();
                       h.Control.Style = Application.Current.Resources["SearchFilterCheckBox"] as System.Windows.Style;
                   }
               }
            );
        }
    }
}
