using Eto;
using Eto.Forms;
using Prilatix;
using RenlaVio.v2.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenlaVio
{
    /// <summary>
    /// List of records drawn in one of the cell styles: plain text, a record card, or the columns
    /// of a column setup that can be sorted by header and edited in place.
    /// </summary>
    [Handler(typeof(ICdeskHandler))]
    public class CdeskListBox : ListBox
    {
        private Popup editPopup;

        new ICdeskHandler Handler => (ICdeskHandler)base.Handler;

        public event EventHandler OnScrolledToEnd;

        public event EventHandler<Prilatix.EventArgs.ID> OnRightClick;

        public CellStyle CellStyle { get; set; }

        public ColumnsConfig ColumnsConfig { get; set; }

        public DbSetting SortBy { get; set; }

        public DbSetting SortOrder { get; set; }

        public bool BulkEdit { get; set; }

        /// <summary>
        /// The row that had the keyboard highlight before the last selection change.
        /// </summary>
        public int KeyboardSelectedFocusIndex { get; set; } = -1;

        /// <summary>
        /// Binds the record cells to the row object itself.
        /// </summary>
        public IIndirectBinding<object> ItemObjectBinding { get; set; } = new DelegateBinding<object, object>(arg => arg);

        /// <summary>
        /// The managers of the rows whose cells were edited, by row key.
        /// </summary>
        public Dictionary<string, ObjectBaseManager> ObjectManagers { get; } = new Dictionary<string, ObjectBaseManager>();

        /// <summary>
        /// Draws the rows in the given style. With selectionChangedOnArrows the arrow keys select
        /// a row at once, as in a drop-down; otherwise a row is selected by a click.
        /// </summary>
        public void ChangeCellStyle(CellStyle cellStyle, bool selectionChangedOnArrows)
        {
            CellStyle = cellStyle;
            Handler.SelectionChangedOnArrows = selectionChangedOnArrows;
            Handler.ChangeStyle(cellStyle);
        }

        public void ScrolledToEnd()
        {
            OnScrolledToEnd?.Invoke(this, EventArgs.Empty);
        }

        public void RightClick(int index)
        {
            OnRightClick?.Invoke(this, new Prilatix.EventArgs.ID(index));
        }

        /// <summary>
        /// Orders the rows by the column and direction stored in SortBy and SortOrder.
        /// </summary>
        public void RefreshDataSet()
        {
            var column = SortBy == null ? null : ColumnsConfig?.GetColumn(SortBy.value, true);
            if (column?.GetData == null)
                return;
            var comparer = Comparer<object>.Create(CompareValues);
            var rows = SortOrder?.value == "desc"
                ? Items.OrderByDescending(arg => column.GetData(arg), comparer).ToList()
                : Items.OrderBy(arg => column.GetData(arg), comparer).ToList();
            Items.Clear();
            Items.AddRange(rows);
        }

        private static int CompareValues(object a, object b)
        {
            if (a == null || b == null)
                return a == null ? (b == null ? 0 : -1) : 1;
            if (a.GetType() == b.GetType() && a is IComparable comparable)
                return comparable.CompareTo(b);
            return string.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCulture);
        }

        /// <summary>
        /// Opens the field of a cell under the cell, to edit its value in place.
        /// </summary>
        public void ShowEditCell(Control relativeTo, FormCell formCell)
        {
            ClosePopup();
            var view = formCell?.View == null ? null : FormHelper.ViewControl(formCell.View);
            if (view == null)
                return;
            editPopup = new Popup
            {
                Content = view,
                PlacementTarget = relativeTo
            };
            formCell.Reload();
            editPopup.IsOpen = true;
        }

        public void ClosePopup()
        {
            if (editPopup == null)
                return;
            editPopup.IsOpen = false;
            editPopup.Content = null;
            editPopup = null;
        }

        /// <summary>
        /// The platform part of the list.
        /// </summary>
        public interface ICdeskHandler : ListBox.IHandler
        {
            bool SelectionChangedOnArrows { get; set; }

            void ChangeStyle(CellStyle cellStyle);
        }
    }
}
