/*
 * Provides WPF list support for Eto: a converter reads each item's index through an Eto indirect
 * binding and returns an even/odd flag, and a ListView subclass sends layout measuring through its
 * attached Eto handler.
 */
using Eto.Forms;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using IValueConverter = System.Windows.Data.IValueConverter;

namespace RenlaVio.Win
{
    public class IndexBindig : IValueConverter
    {
        Func<IIndirectBinding<int>> Binding { get; set; }
        public IndexBindig(Func<IIndirectBinding<int>> binding)
        {
            this.Binding = binding;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The factory runs on every conversion; index 4 gives true, 3 gives false.
            var index = Binding().GetValue(value);
            if (index % 2 == 0)
                return true;
            else
                return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The converter is one-way only.
            throw new NotSupportedException();
        }
    }
    public class EtoListView : ListView, Eto.Wpf.Forms.IEtoWpfControl
    {
        public Eto.Wpf.Forms.IWpfFrameworkElement Handler { get; set; }

        protected override Size MeasureOverride(Size constraint)
        {
            // With no handler set, measuring uses plain ListView behavior; otherwise the handler
            // decides and may call the base method through the callback.
            return this.Handler?.MeasureOverride(constraint, size => base.MeasureOverride(size)) ?? base.MeasureOverride(constraint);
        }
    }
}
