/*
 * A token-select cell whose choices come from a query described by DataSet, a string array holding
 * table, selected fields, filter, search, sort and an optional key column. LoadApiSelect hands
 * that array to an ApiSelectQuery control. LoadValues turns the ids stored in Data into display
 * items by querying PrilatixRepository. When the user changes the selection, Data is recomputed
 * and ValueChanged fires with either the selected items or Data.
 */
using Eto.Forms;
using ValroRo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenlaVio
{
    public class CellQueryToken : CellTokenBase
    {
        public CellQueryToken(Panel context, StackLayout parent, bool allowMultipleTokens = true) : base(context, parent, allowMultipleTokens)
        {
        }

        public CellQueryToken(bool allowMultipleTokens = true) : base(allowMultipleTokens)
        {
        }

        public override object Data { get; set; }

        public override object DataSet
        {
            get
            {
                return _dataSet;
            }
            set
            {
                try
                {
                    // Needs at least five entries. A failed cast or a short array falls to the
                    // catch and leaves an empty array. Fields assigned before the failure keep
                    // their values: with 3 entries, table, selectedFields and filter are set, and
                    // then index 3 throws. A null value also ends in the catch, because indexing
                    // null throws.
                    _dataSet = (string[])value;
                    table = _dataSet[0];
                    selectedFields = _dataSet[1];
                    filter = _dataSet[2];
                    search = _dataSet[3];
                    sort = _dataSet[4];
                    // The key is read only when the length is exactly 6, so a 7-entry array leaves
                    // key unchanged.
                    if (_dataSet.Length == 6)
                    {
                        key = _dataSet[5];
                    }
                }
                catch
                {
                    _dataSet = new string[] { };
                }
            }
        }

        public override ApiSelectBase ValueView
        {
            get
            {
                if (_value == null)
                {
                    _value = new ApiSelectQuery(false)
                    {
                        AllowMultipleTokens = AllowMultipleTokens
                    };
                    // Data is refreshed from the control's selection through GetValues before the
                    // event fires, so listeners that read Data see the new value.
                    _value.ValueChanged += (sender, e) =>
                    {
                        Data = GetValues(true);
                        // ReturnFullObject chooses the payload: the selected items themselves, or
                        // the plain value in Data.
                        if (ReturnFullObject)
                        {
                            ValueChanged?.Invoke(this, new Prilatix.EventArgs.Object(_value.SelectedItems));
                        }
                        else
                        {
                            ValueChanged?.Invoke(this, new Prilatix.EventArgs.Object(Data));
                        }
                    };
                }
                return _value;
            }
        }

        /// <summary>
        /// Passes the whole DataSet array to the control as its query parameters, then initialises
        /// the control. The array must be set before this runs.
        /// </summary>
        protected override void LoadApiSelect()
        {
            if (bulkMode) return;
            (ValueView as ApiSelectQuery).DbParams = (string[])DataSet;
            (ValueView as ApiSelectQuery).Init();
        }

        protected override void LoadValues()
        {
            if (bulkMode) return;
            // The selection is cleared first, so every early return below leaves the control with
            // nothing selected.
            ValueView.SelectedItems = new List<InovaObject>();

            if (Data == null)
            {
                return;
            }

            if (_dataSet == null || _dataSet.Length == 0)
            {
                return;
            }

            // The lookup column is key when it is set, and filter otherwise.
            if (AllowMultipleTokens)
            {
                // In multi-token mode Data must be a List<int>, and its ids are joined into an IN
                // list. For example, Data [4, 7] with key "id" gives "WHERE id IN (4,7)".
                var items = Prilatix.PrilatixRepository.Query<Prilatix.ObjectId>("SELECT " + selectedFields + " FROM " + table + " WHERE " + (string.IsNullOrEmpty(key) ? filter : key) + " IN (" + string.Join(",", ((List<int>)Data)) + ")").Select(arg => new InovaObject()
                {
                    id = arg.id,
                    value = arg.value
                }).ToList();
                ValueView.SelectedItems = items;
            }
            else
            {
                // In single-token mode Data is passed as the query's bound parameter.
                var items = Prilatix.PrilatixRepository.Query<Prilatix.ObjectId>("SELECT " + selectedFields + " FROM " + table + " WHERE " + (string.IsNullOrEmpty(key) ? filter : key) + " = ? ", Data).Select(arg => new InovaObject()
                {
                    id = arg.id,
                    value = arg.value
                }).ToList();
                // Only the first matching row is added, even if the query returns several.
                if (items != null && items.Count > 0)
                {
                    ValueView.SelectedItems.Add(items.First());
                }
            }
        }

        /// <summary>
        /// Null until DataSet is first assigned. LoadValues treats null and empty the same way.
        /// </summary>
        private string[] _dataSet;

        private string filter;

        /// <summary>
        /// Optional column that replaces filter in the WHERE clause of LoadValues.
        /// </summary>
        private string key;

        private string search;

        private string selectedFields;
        private string sort;

        private string table;
    }
}
