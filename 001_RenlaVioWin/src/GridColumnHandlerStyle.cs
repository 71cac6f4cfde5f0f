/*
 * Registers named Eto styles for WPF grid columns: each name maps to an action that runs against
 * the column's native WPF DataGridColumn when a column carries that style name. Three names build
 * fresh WPF Style objects for cells and/or headers: "unified" uses white and dark gray, "noborder"
 * removes cell borders and "dayview" styles only the header. The last two names change only the
 * column's sort direction. Nothing is shared between the actions. Each one allocates new Style and
 * brush objects every time it runs. Init has to run before columns are given these names, because
 * the actions are only looked up when a style is applied.
 */
using Eto.Wpf.Forms.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace RenlaVio.Win
{
    public static class GridColumnHandlerStyle
    {
        public static void Init()
        {
            // "unified" is also registered for grid views in GridViewHandlerStyle, so one style
            // string on a grid and its columns styles both. Here the cells get a dark gray
            // foreground on a white background, and the headers get the inverse colours.
            Eto.Style.Add<GridColumnHandler>("unified", h =>
            {
                Style cellStyle = new Style(typeof(DataGridCell));
                cellStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(255, 255, 255))));
                cellStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(58, 58, 58))));
                cellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
                cellStyle.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.WhiteSmoke));
                // Assigning CellStyle replaces any cell style the column had before; setters are
                // not merged.
                h.Control.CellStyle = cellStyle;
                Style headerStyle = new Style(typeof(DataGridColumnHeader));
                headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(58, 58, 58))));
                headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(255, 255, 255))));
                headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(5)));
                headerStyle.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Gray));
                headerStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));

                // The header style lives on the column, so it overrides the grid-wide
                // ColumnHeaderStyle for this column only.
                h.Control.HeaderStyle = headerStyle;
            });
            // "noborder" sets only the cell style with zero border thickness, leaving any existing
            // header style on the column untouched.
            Eto.Style.Add<GridColumnHandler>("noborder", h =>
            {
                Style cellStyle = new Style(typeof(DataGridCell));
                cellStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(255, 255, 255))));
                cellStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(255, 255, 255))));
                cellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
                h.Control.CellStyle = cellStyle;
            });
            Eto.Style.Add<GridColumnHandler>("dayview", h =>
            {
                Style headerStyle = new Style(typeof(DataGridColumnHeader));
                headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(255, 255, 255))));
                headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(58, 58, 58))));
                headerStyle.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(58, 58, 58))));
                // The Thickness order is left, top, right, bottom, so (0,0,0,1) draws only a
                // one-unit underline beneath the header text.
                headerStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0,0,0,1)));
                headerStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
                headerStyle.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
                headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(5)));

                h.Control.HeaderStyle = headerStyle;
            });
            // In WPF, setting DataGridColumn.SortDirection only shows the sort arrow on the
            // header; it does not reorder the rows. The data has to be sorted separately for the
            // arrow to match.
            Eto.Style.Add<GridColumnHandler>("setAsc", h =>
            {
                h.Control.SortDirection = System.ComponentModel.ListSortDirection.Ascending;
            });
            Eto.Style.Add<GridColumnHandler>("setDesc", h =>
            {
                h.Control.SortDirection = System.ComponentModel.ListSortDirection.Descending;
            });
        }
    }
}
