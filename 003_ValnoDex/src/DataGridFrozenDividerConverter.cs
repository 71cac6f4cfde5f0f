/*
 * Decides whether a DataGrid cell sits in the last frozen column. Convert takes the cell from the
 * second bound value, finds its owning DataGrid through GetParent, then compares the column's
 * display index with the frozen count.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ValnoDex
{
    /// <summary>
    /// It is used to show the divider at DataGridCell.
    /// </summary>
    internal class DataGridFrozenDividerConverter : IMultiValueConverter
    {
        public object Convert( object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            if( values[1] is DataGridCell dataGridCell )
            {
                var dataGrid = GetParent<DataGrid>( dataGridCell );
                // With two frozen columns, only DisplayIndex 1 gives true; with none frozen the
                // target is -1, which no column matches.
                if( dataGrid != null )
                    return dataGrid.FrozenColumnCount - 1 == dataGridCell.Column.DisplayIndex;
            }
            return false;
        }

        public object[] ConvertBack( object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture )
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Climbs VisualTreeHelper parents until a T turns up, or returns null once the root has
        /// been passed.
        /// </summary>
        private T GetParent<T>( DependencyObject d ) where T : class
        {
            while( d != null && d is not T )
                d = VisualTreeHelper.GetParent( d );
            return d as T;
        }
    }
}
