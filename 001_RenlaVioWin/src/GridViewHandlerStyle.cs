/*
 * Registers named Eto styles for WPF DataGrid-based grid views, configuring h.Control, the native
 * DataGrid, when a grid carries one of these names. Most names pull row, cell and header styles by
 * key from Application.Current.Resources. An entry that is absent or not a Style leaves the
 * property set to null, which falls back to the DataGrid default. Some names depend on the widget
 * or handler type: "unified" adds changes for PrilatixGrid and HeaderGrid widgets, and the hook
 * names act only on a PrilatixGridView handler. Because the styles are applied by name, one grid
 * can be restyled later by switching names, for example between the two BulkEdit names.
 */
using Eto.Wpf.Forms.Controls;
using RenlaVio.Win.Controls;
using System.Windows.Controls;
using System.Windows;
using WinControls = System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;

namespace RenlaVio.Win
{
    public static class GridViewHandlerStyle
    {
        /// <summary>
        /// One light gray brush instance is shared by every grid that uses "unified" or "unified2".
        /// </summary>
        static SolidColorBrush color = new SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 240, 240));
        public static void Init()
        {
            Eto.Style.Add<GridViewHandler>("unified", h =>
            {
                // With two alternation indices, every second row takes the shared light gray brush
                // and the others keep the row style's background.
                h.Control.AlternationCount = 2;
                h.Control.AlternatingRowBackground = color;
                h.Control.ColumnHeaderStyle = System.Windows.Application.Current.Resources["HeaderStyle"] as System.Windows.Style;
                h.Control.RowStyle = System.Windows.Application.Current.Resources["SelectedRowStyle2"] as Style;
                h.Control.CellStyle = System.Windows.Application.Current.Resources["CellNoBorder"] as Style;

                h.Control.CanUserResizeColumns = true;
                h.Control.VerticalGridLinesBrush = System.Windows.Media.Brushes.Gray;
                h.Control.BorderThickness = new Thickness(0);
                // Besides the shared settings, a PrilatixGrid widget shows no row or column
                // headers at all.
                if (h.Widget is PrilatixGrid)
                {
                    h.Control.HeadersVisibility = DataGridHeadersVisibility.None;
                }
                // A HeaderGrid widget is pinned to the top with zero padding and margin, and its
                // horizontal scroll bar is hidden.
                if (h.Widget is HeaderGrid)
                {
                    h.Control.Padding = new Thickness(0);
                    h.Control.Margin = new Thickness(0);
                    h.Control.VerticalAlignment = VerticalAlignment.Top;
                    h.Control.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
                    h.Control.VerticalContentAlignment = VerticalAlignment.Top;
                }
            });
            Eto.Style.Add<GridViewHandler>("unified2", h => {
                h.Control.AlternationCount = 2;
                h.Control.AlternatingRowBackground = color;
                h.Control.ColumnHeaderStyle = System.Windows.Application.Current.Resources["HeaderStyle"] as System.Windows.Style;
                h.Control.RowStyle = System.Windows.Application.Current.Resources["SelectedRowStyle"] as Style;
                h.Control.CellStyle = System.Windows.Application.Current.Resources["SelectedCellStyle2"] as Style;

                h.Control.VerticalGridLinesBrush = System.Windows.Media.Brushes.Gray;

            });

            // Unlike "unified" and "unified2", this style sets no alternating row background and
            // uses the second header style resource.
            Eto.Style.Add<GridViewHandler>("unified3", h => {

                h.Control.ColumnHeaderStyle = System.Windows.Application.Current.Resources["HeaderStyle2"] as Style;
                h.Control.RowStyle = System.Windows.Application.Current.Resources["SelectedRowStyle3"] as Style;
                h.Control.CellStyle = System.Windows.Application.Current.Resources["SelectedCellStyle3"] as Style;

                h.Control.VerticalGridLinesBrush = System.Windows.Media.Brushes.Gray;
                h.Control.BorderThickness = new Thickness(0);
                h.Control.Padding = new Thickness(5,0,5,0);

            });

            Eto.Style.Add<GridViewHandler>("ListSection", h => {
                h.Control.RowStyle = System.Windows.Application.Current.Resources["SelectedRowStyle"] as Style;

                h.Control.CellStyle = System.Windows.Application.Current.Resources["ListSectionCellStyle"] as Style;

                h.Control.VerticalGridLinesBrush = System.Windows.Media.Brushes.Transparent;
                h.Control.BorderThickness = new Thickness(0);
                h.Control.Padding = new Thickness(20, 10, 20, 10);
                // Row virtualization creates row containers only for visible rows, which keeps
                // long lists cheap to scroll.
                h.Control.EnableRowVirtualization = true;
            });
            Eto.Style.Add<GridViewHandler>("SyncInfoView", h => {
                // Virtualization is turned off here, so a container is built for every row instead
                // of only the visible ones.
                h.Control.EnableRowVirtualization = false;
                h.Control.RowStyle = System.Windows.Application.Current.Resources["SelectedRowStyle"] as Style;

                h.Control.CellStyle = System.Windows.Application.Current.Resources["ListSectionCellStyle"] as Style;

                h.Control.VerticalGridLinesBrush = System.Windows.Media.Brushes.Transparent;
                h.Control.BorderThickness = new Thickness(0);

              

                // The fading scroll bar style is applied to the grid's inner ScrollViewer, not the
                // grid. When no ScrollViewer is returned, this step is skipped and the grid keeps
                // its default scrolling look.
                var tst = PrilatixGridView.GetScrollViewer(h.Control);
                if (tst != null) {
                    tst.Style = System.Windows.Application.Current.Resources["FadeScrollBar"] as Style;
                    // The fade edge thickness of 30 is an attached value set on that same
                    // ScrollViewer.
                    tst.SetValue(ScrollViewerExtensions.FadedEdgeThicknessProperty,30.0);
                }
            });

            // Only the cell style changes here, so the row style stays as it was before.
            Eto.Style.Add<GridViewHandler>("BulkEditTrue", h =>
            {
                h.Control.CellStyle = System.Windows.Application.Current.Resources["CellBorder"] as Style;
            });
            // These row and cell resources are the same ones "unified" uses, so switching from
            // "BulkEditTrue" to this name restores the unified look.
            Eto.Style.Add<GridViewHandler>("BulkEditFalse", h =>
            {
                h.Control.RowStyle = System.Windows.Application.Current.Resources["SelectedRowStyle2"] as Style;
                h.Control.CellStyle = System.Windows.Application.Current.Resources["CellNoBorder"] as Style;
            });

            // These three names act only when the handler is a PrilatixGridView; any other handler
            // ignores them.
            Eto.Style.Add<GridViewHandler>("hookColumndWidthChange", h =>
            {
                if(h is PrilatixGridView prilatixGridView)
                {
                    prilatixGridView.HookWidthListener();
                }
            });
            Eto.Style.Add<GridViewHandler>("unHookColumndWidthChange", h =>
            {
                if (h is PrilatixGridView prilatixGridView)
                {
                    prilatixGridView.UnHookWidthListener();
                }
            });

            // Calls Unhook, which is a separate method from the width listener calls above, on the
            // PrilatixGridView handler.
            Eto.Style.Add<GridViewHandler>("unhook", h =>
            {
                if (h is PrilatixGridView prilatixGridView)
                {
                    prilatixGridView.Unhook();
                }
            });
        }
    }
}
