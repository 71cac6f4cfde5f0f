/*
 * Builds a WPF CheckBox template for a list column whose checked state and Tag are bound per row,
 * and sends every check or uncheck to a callback supplied by the caller. The constructor wires the
 * two bindings, then Init sets fixed styling and attaches one handler to both routed events; the
 * IValueConverter methods convert one way only.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Prilatix;

namespace RenlaVio.Win
{
    public class CheckBoxCell : FrameworkElementFactory, IValueConverter
    {
        Func<Eto.Forms.IIndirectBinding<string>> Binding { get; set; }

        public CheckBoxCell(Binding binding, Binding idBinding, Action<CheckBox> action) : base(typeof(CheckBox))
        {
            SetBinding(CheckBox.IsCheckedProperty, binding);
            // Tag carries the idBinding value, so the callback receives a CheckBox from which the
            // row's identifier can be read.
            SetBinding(FrameworkElement.TagProperty, idBinding);
            Init(action);
        }

        void Init(Action<CheckBox> action)
        {
            SetValue(TextBlock.PaddingProperty, new Thickness(0, 4, 0, 4));
            SetValue(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0, 0, 0)));
            SetValue(Control.FontSizeProperty, (Double)12);
            SetValue(Control.BorderThicknessProperty, new Thickness(0));
            SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            
            // One handler serves both Checked and Unchecked, so the callback has to inspect the
            // CheckBox state to tell them apart; any exception it throws is caught and dropped
            // here.
            RoutedEventHandler click = new RoutedEventHandler((object sender2, RoutedEventArgs e2) =>
            {
                try
                {
                    if (action != null)
                    {
                        CheckBox chk = sender2 as CheckBox;
                        if (chk != null)
                        {
                            action.Invoke(chk);
                        }
                    }
                }
                catch { }
            });
            AddHandler(ToggleButton.CheckedEvent, click);
            AddHandler(ToggleButton.UncheckedEvent, click);
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns an empty string when no Binding has been set.
            return Binding != null ? Binding.Invoke().GetValue(value) : "";
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
