// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.Controls.GridColumnHandler): an Eto grid column on
// a WPF DataGridTemplateColumn. A cell is drawn when its Eto cell's native object is a WPF
// DataTemplate.
using System;
using Eto.Forms;
using sw = System.Windows;
using swc = System.Windows.Controls;

namespace Eto.Wpf.Forms.Controls
{
	public class GridColumnHandler : WidgetHandler<swc.DataGridTemplateColumn, GridColumn>, GridColumn.IHandler
	{
		Cell dataCell;
		bool autoSize = true;
		bool expand;

		public GridColumnHandler()
		{
			Control = new swc.DataGridTemplateColumn();
		}

		public virtual string HeaderText
		{
			get => Control.Header as string;
			set => Control.Header = value;
		}

		public virtual bool Resizable
		{
			get => Control.CanUserResize;
			set => Control.CanUserResize = value;
		}

		public virtual bool Sortable
		{
			get => Control.CanUserSort;
			set => Control.CanUserSort = value;
		}

		public virtual bool AutoSize
		{
			get => autoSize;
			set
			{
				autoSize = value;
				if (value)
					Control.Width = swc.DataGridLength.Auto;
			}
		}

		public virtual int Width
		{
			get => (int)Control.ActualWidth;
			set
			{
				autoSize = false;
				Control.Width = new swc.DataGridLength(value);
			}
		}

		public virtual Cell DataCell
		{
			get => dataCell;
			set
			{
				dataCell = value;
				Control.CellTemplate = value?.ControlObject as sw.DataTemplate;
			}
		}

		public virtual bool Editable
		{
			get => !Control.IsReadOnly;
			set => Control.IsReadOnly = !value;
		}

		public virtual bool Visible
		{
			get => Control.Visibility == sw.Visibility.Visible;
			set => Control.Visibility = value ? sw.Visibility.Visible : sw.Visibility.Collapsed;
		}

		public virtual bool Expand
		{
			get => expand;
			set
			{
				expand = value;
				if (value)
					Control.Width = new swc.DataGridLength(1, swc.DataGridLengthUnitType.Star);
			}
		}

		/// <summary>
		/// HeaderTextAlignment, HeaderToolTip and CellToolTipBinding are only stored here and
		/// change nothing on screen, whereas Eto applies them to the header and cells.
		/// </summary>
		public virtual TextAlignment HeaderTextAlignment { get; set; }

		public virtual int MinWidth
		{
			get => (int)Control.MinWidth;
			set => Control.MinWidth = value;
		}

		public virtual int MaxWidth
		{
			get => double.IsInfinity(Control.MaxWidth) ? int.MaxValue : (int)Control.MaxWidth;
			set => Control.MaxWidth = value;
		}

		public virtual int DisplayIndex
		{
			get => Control.DisplayIndex;
			set => Control.DisplayIndex = value;
		}

		public virtual string HeaderToolTip { get; set; }

		public virtual IIndirectBinding<string> CellToolTipBinding { get; set; }
	}
}
