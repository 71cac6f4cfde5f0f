// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.Controls.GridHandler, GridViewHandler,
// TreeGridViewHandler, EtoDataGrid): Eto grids on a WPF DataGrid.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using sw = System.Windows;
using swc = System.Windows.Controls;

namespace Eto.Wpf.Forms.Controls
{
	public class EtoDataGrid : swc.DataGrid, IEtoWpfControl
	{
		public IWpfFrameworkElement Handler { get; set; }

		protected override sw.Size MeasureOverride(sw.Size constraint) =>
			Handler?.MeasureOverride(constraint, base.MeasureOverride) ?? base.MeasureOverride(constraint);
	}

	public abstract class GridHandler<TWidget, TCallback> : WpfControl<EtoDataGrid, TWidget, TCallback>, Grid.IHandler
		where TWidget : Grid
		where TCallback : Grid.ICallback
	{
		BorderType border = BorderType.Bezel;
		GridLines gridLines;

		protected GridHandler()
		{
			Control = new EtoDataGrid
			{
				Handler = this,
				AutoGenerateColumns = false,
				CanUserAddRows = false,
				RowHeaderWidth = 0,
				HeadersVisibility = swc.DataGridHeadersVisibility.Column,
				SelectionMode = swc.DataGridSelectionMode.Single,
				GridLinesVisibility = swc.DataGridGridLinesVisibility.None
			};
			Control.SelectionChanged += (sender, e) => Callback.OnSelectionChanged(Widget, EventArgs.Empty);
		}

		protected override void Initialize()
		{
			base.Initialize();
			foreach (var column in Widget.Columns)
				Control.Columns.Add((swc.DataGridColumn)column.ControlObject);
			Widget.Columns.CollectionChanged += Columns_CollectionChanged;
		}

		void Columns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			Control.Columns.Clear();
			foreach (var column in Widget.Columns)
				Control.Columns.Add((swc.DataGridColumn)column.ControlObject);
		}

		protected IEnumerable<object> Items => Control.ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>();

		public virtual bool ShowHeader
		{
			get => Control.HeadersVisibility.HasFlag(swc.DataGridHeadersVisibility.Column);
			set => Control.HeadersVisibility = value ? swc.DataGridHeadersVisibility.Column : swc.DataGridHeadersVisibility.None;
		}

		public virtual int RowHeight
		{
			get => double.IsNaN(Control.RowHeight) ? -1 : (int)Control.RowHeight;
			set => Control.RowHeight = value;
		}

		public virtual bool AllowColumnReordering
		{
			get => Control.CanUserReorderColumns;
			set => Control.CanUserReorderColumns = value;
		}

		public virtual bool AllowMultipleSelection
		{
			get => Control.SelectionMode == swc.DataGridSelectionMode.Extended;
			set => Control.SelectionMode = value ? swc.DataGridSelectionMode.Extended : swc.DataGridSelectionMode.Single;
		}

		public virtual IEnumerable<int> SelectedRows
		{
			get
			{
				var items = Items.ToList();
				return Control.SelectedItems.Cast<object>().Select(i => items.IndexOf(i)).Where(i => i >= 0).ToList();
			}
			set
			{
				var items = Items.ToList();
				Control.SelectedItems.Clear();
				foreach (var row in value ?? Enumerable.Empty<int>())
				{
					if (row >= 0 && row < items.Count)
						Control.SelectedItems.Add(items[row]);
				}
			}
		}

		public virtual GridLines GridLines
		{
			get => gridLines;
			set
			{
				gridLines = value;
				Control.GridLinesVisibility = value == GridLines.Both ? swc.DataGridGridLinesVisibility.All
					: value == GridLines.Horizontal ? swc.DataGridGridLinesVisibility.Horizontal
					: value == GridLines.Vertical ? swc.DataGridGridLinesVisibility.Vertical
					: swc.DataGridGridLinesVisibility.None;
			}
		}

		public virtual BorderType Border
		{
			get => border;
			set
			{
				border = value;
				Control.BorderThickness = new sw.Thickness(value == BorderType.None ? 0 : 1);
			}
		}

		public virtual bool IsEditing => Control.SelectedCells.Any(c => c.Column?.GetCellContent(c.Item) is swc.TextBox);

		/// <summary>
		/// Only stored: the grid never checks it, so a row can always be deselected, whereas Eto
		/// keeps a row selected when this is false.
		/// </summary>
		public virtual bool AllowEmptySelection { get; set; } = true;

		public virtual void SelectRow(int row)
		{
			var item = Items.ElementAtOrDefault(row);
			if (item != null)
			{
				if (AllowMultipleSelection)
					Control.SelectedItems.Add(item);
				else
					Control.SelectedItem = item;
			}
		}

		public virtual void UnselectRow(int row)
		{
			var item = Items.ElementAtOrDefault(row);
			if (item != null)
				Control.SelectedItems.Remove(item);
		}

		public virtual void SelectAll() => Control.SelectAll();

		public virtual void UnselectAll() => Control.UnselectAll();

		public virtual void BeginEdit(int row, int column)
		{
			var item = Items.ElementAtOrDefault(row);
			if (item == null || column < 0 || column >= Control.Columns.Count)
				return;
			Control.CurrentCell = new swc.DataGridCellInfo(item, Control.Columns[column]);
			Control.BeginEdit();
		}

		public virtual bool CommitEdit() => Control.CommitEdit();

		public virtual bool CancelEdit() => Control.CancelEdit();

		public virtual void ScrollToRow(int row)
		{
			var item = Items.ElementAtOrDefault(row);
			if (item != null)
				Control.ScrollIntoView(item);
		}
	}

	public class GridViewHandler : GridHandler<GridView, GridView.ICallback>, GridView.IHandler
	{
		IEnumerable<object> store;

		public virtual IEnumerable<object> DataStore
		{
			get => store;
			set
			{
				store = value;
				Control.ItemsSource = value is INotifyCollectionChanged || value == null ? value : new ObservableCollection<object>(value);
			}
		}

		public virtual IEnumerable<object> SelectedItems => Control.SelectedItems.Cast<object>().ToList();

		public virtual void ReloadData(IEnumerable<int> rows) => Control.Items.Refresh();

		/// <summary>
		/// Throws here, while Eto returns the cell under the point; GetDragInfo below and the tree
		/// grid's pair throw likewise, where Eto returns the drag information.
		/// </summary>
		public virtual GridCell GetCellAt(PointF location) => throw new NotSupportedException("Hit testing of grid cells is not supported by this handler.");

		public virtual GridViewDragInfo GetDragInfo(DragEventArgs args) => throw new NotSupportedException("Dragging grid rows is not supported by this handler.");
	}

	public class TreeGridViewHandler : GridHandler<TreeGridView, TreeGridView.ICallback>, TreeGridView.IHandler
	{
		ITreeGridStore<ITreeGridItem> store;

		/// <summary>
		/// Shows the top level of the store.
		/// </summary>
		public virtual ITreeGridStore<ITreeGridItem> DataStore
		{
			get => store;
			set
			{
				store = value;
				ReloadData();
			}
		}

		public virtual ITreeGridItem SelectedItem
		{
			get => Control.SelectedItem as ITreeGridItem;
			set => Control.SelectedItem = value;
		}

		public virtual IEnumerable<object> SelectedItems => Control.SelectedItems.Cast<object>().ToList();

		/// <summary>
		/// Lists only the top-level items with no way to expand them, whereas Eto's tree grid shows
		/// the items' children as expandable rows.
		/// </summary>
		public virtual void ReloadData()
		{
			var items = new List<object>();
			if (store != null)
			{
				for (int i = 0; i < store.Count; i++)
					items.Add(store[i]);
			}
			Control.ItemsSource = items;
		}

		public virtual void ReloadItem(ITreeGridItem item, bool reloadChildren) => Control.Items.Refresh();

		public virtual TreeGridCell GetCellAt(PointF location) => throw new NotSupportedException("Hit testing of grid cells is not supported by this handler.");

		public virtual TreeGridViewDragInfo GetDragInfo(DragEventArgs args) => throw new NotSupportedException("Dragging grid rows is not supported by this handler.");
	}
}
