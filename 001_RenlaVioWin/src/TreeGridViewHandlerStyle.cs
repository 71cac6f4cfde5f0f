/*
 * Registers two Eto styles for tree grid views backed by a WPF DataGrid. "unified" builds cell and
 * column header styles in code: a white background, dark grey text and no borders, with an orange
 * fill and white text for selected cells through a property trigger. It also hides the headers.
 * "columns" gives every column already in the grid an equal share of the width.
 */
using Eto.Wpf.Forms;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using Eto.Wpf.Forms.Controls;
using Thickness = System.Windows.Thickness;
using Eto.Wpf.CustomControls;
using Prilatix;
using Brushes = System.Windows.Media.Brushes;
using Eto.Wpf;
using Eto.Forms;

namespace RenlaVio.Win
{
    public static class TreeGridViewHandlerStyle
    {
		public static void Init()
        {
			Eto.Style.Add<TreeGridViewHandler>("unified", h =>
			{
				System.Windows.Style s = new System.Windows.Style(typeof(DataGridCell));
				s.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255))));
				// Foreground uses the same dark grey as the header text, so unselected cell text
				// shows on the white background.
				s.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(58, 58, 58))));
				s.Setters.Add(new Setter(System.Windows.Controls.Control.BorderThicknessProperty, new Thickness(0)));
				s.Setters.Add(new Setter(System.Windows.Controls.Control.BorderBrushProperty, Brushes.WhiteSmoke));
				// The trigger overrides the cell setters only while IsSelected is true, so
				// clearing the selection brings back the white background and grey text.
				System.Windows.Trigger t = new System.Windows.Trigger();
				t.Property = DataGridCell.IsSelectedProperty;
				t.Value = true;
				t.Setters.Add(new Setter { Property = System.Windows.Controls.Control.BackgroundProperty, Value = new SolidColorBrush(ColorHelper.CdeskOrange.ToWpf()) });
				t.Setters.Add(new Setter { Property = System.Windows.Controls.Control.ForegroundProperty, Value = new SolidColorBrush(ColorHelper.White.ToWpf()) });
				s.Triggers.Add(t);
				h.Control.CellStyle = s;
				System.Windows.Style s2 = new System.Windows.Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
				s2.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255))));
				s2.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(58, 58, 58))));
				s2.Setters.Add(new Setter(System.Windows.Controls.Control.PaddingProperty, new Thickness(5)));
				s2.Setters.Add(new Setter(System.Windows.Controls.Control.BorderBrushProperty, Brushes.Gray));
				s2.Setters.Add(new Setter(System.Windows.Controls.Control.BorderThicknessProperty, new Thickness(0)));
				h.Control.ColumnHeaderStyle = s2;

				h.Control.RowBackground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
				// The headers are hidden here, so the header style above shows only if
				// HeadersVisibility is later set back.
				h.Control.HeadersVisibility = DataGridHeadersVisibility.None;
			});
			Eto.Style.Add<TreeGridViewHandler>("columns", h =>
			{
				foreach(DataGridColumn column in h.Control.Columns)
                {
					// A star width of 1 gives each column an equal share, so with four columns
					// each takes a quarter of the grid's width. Columns added after this style
					// runs keep their own widths.
					column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                }
			});
		}
    }
}
