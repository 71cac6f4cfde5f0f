/*
 * Shows one grid column's quick filter as a horizontal row of condition rows, followed by an add
 * panel that appends a new empty condition. The rows start from the column config's saved
 * QuickFilterRecords. Save and Update rebuild that list from the rows' current values and drop
 * rows whose value counts as empty. Refresh then serializes the list and pushes it to the header
 * grid only when the text changed, so Save or Update must run before Refresh. The Enabled property
 * controls the add panel's look and makes sure an editable row exists whenever the view is
 * enabled.
 */
using Prilatix;
using RenlaVio.Controls;
using RenlaVio.v2;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;
using Grpc.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Cells.Grid
{
    public class PrilatixFilterView : StackLayout, INotifyPropertyChanged
    {
        private bool enabled;
        private Panel addBtn;
        private PrilatixGridColumn prilatixGridColumn;
        private Func<Control> createView;
        private List<OperandItem> operands;
        public event PropertyChangedEventHandler PropertyChanged;
        public PrilatixGridColumn PrilatixGridColumn => prilatixGridColumn;
        public bool Enabled
        {
            get => enabled;
            set
            {
                if (enabled != value)
                {
                    enabled = value;
                    OnPropertyChanged();
                    OnEnabledChanged(EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// Builds the operand list once from the column's filter type, adds the add panel,
        /// recreates one row per saved record, then applies the initial Enabled state.
        /// </summary>
        public PrilatixFilterView(PrilatixGridColumn prilatixGridColumn,Func<Control> createView)
        {
            this.prilatixGridColumn = prilatixGridColumn;
            this.createView = createView;
            Padding = new Padding(2, 0,0,0);
            Spacing = 3;
            // An ObjectQuery filter without a DataQuery has nothing to look values up in, so it
            // falls back to plain string operands.
            var filterType = (prilatixGridColumn.ColumnConfig.FilterType == FilterType.ObjectQuery && prilatixGridColumn.ColumnConfig.DataQuery==null) ? FilterType.String : prilatixGridColumn.ColumnConfig.FilterType;
            operands = OperandItem.GetOperands(filterType);
            Orientation = Orientation.Horizontal;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            addBtn = new Panel { Height = 25 };
            addBtn.Rounded(2);
            addBtn.Margin(2, 2, 2, 2);
            addBtn.MouseUp += AddBtn_MouseUp;
            // The add panel follows this view's Enabled property through the binding, so disabling
            // the view also disables adding rows.
            addBtn.Bind(c => c.Enabled, this, m => m.Enabled);
            Items.Add(new StackLayoutItem { Control = addBtn, HorizontalAlignment = Eto.Forms.HorizontalAlignment.Stretch });
            if (prilatixGridColumn.ColumnConfig.QuickFilterRecords!=null && prilatixGridColumn.ColumnConfig.QuickFilterRecords.Count>0)
            {
                foreach (var row in prilatixGridColumn.ColumnConfig.QuickFilterRecords)
                {
                    AddRecord(row);
                }
            }
            // Enabled starts as false, so this call only sets up the add panel: visible and
            // transparent when there are no saved records, hidden otherwise.
            OnEnabledChanged(EventArgs.Empty);
        }
        /// <summary>
        /// Throws away unsaved edits by clearing every item, recreating rows from the saved records
        /// and putting the add panel back after them.
        /// </summary>
        public void Cancel()
        {
            Items?.Clear();
            if (prilatixGridColumn.ColumnConfig.QuickFilterRecords != null && prilatixGridColumn.ColumnConfig.QuickFilterRecords.Count > 0)
            {
                foreach (var row in prilatixGridColumn.ColumnConfig.QuickFilterRecords)
                {
                    AddRecord(row);
                }
            }
            Items.Add(new StackLayoutItem { Control = addBtn, HorizontalAlignment = Eto.Forms.HorizontalAlignment.Stretch });
        }
        /// <summary>
        /// Rebuilds QuickFilterRecords from the rows and removes rows with empty values from the
        /// layout; only the rows kept in the list are added back, followed by the add panel.
        /// </summary>
        public void Save()
        {
            prilatixGridColumn.ColumnConfig.QuickFilterRecords = new List<GridColumnFilterRecord>();
            var items = new List<Control>();
            foreach (var item in Items)
            {
                var row = item.Control as ConditionRow;
                if (row != null)
                {
                    // HandleSelect stays true while the row's value is read and is reset on each
                    // path that keeps or disposes the row.
                    row.Detach();
                    row.HandleSelect = true;
                    var value = row.Value;
                    // IsNull and IsNotNull take no value, so such a row is stored with a null
                    // value unless it was marked deleted.
                    bool isNullOperand = row.Operand.operand == Operand.IsNull || row.Operand.operand == Operand.IsNotNull;
                    if (!row.Deleted && isNullOperand)
                    {
                        items.Add(row);
                        prilatixGridColumn.ColumnConfig.QuickFilterRecords.Add(new GridColumnFilterRecord { Operand = row.Operand, Value = null, Operator = row.Operator });
                        continue;
                    }
                    // For Time filters an int of 0 means no time was entered, so the row is
                    // skipped and not kept.
                    if (value is int && prilatixGridColumn.ColumnConfig.FilterType == FilterType.Time)
                    {
                        int val = (int)value;
                        if (val == 0)
                        {
                            continue;
                        }
                        items.Add(row);
                        prilatixGridColumn.ColumnConfig.QuickFilterRecords.Add(new GridColumnFilterRecord { Operand = row.Operand, Value = val, Operator = row.Operator });
                        row.HandleSelect = false;
                        continue;
                    }
                    // Any non-empty string is kept; for Decimal columns a comma is changed to a
                    // dot, so "3,5" is stored as "3.5" and also written back to the row.
                    if(value is string strValue && !string.IsNullOrEmpty(strValue))
                    {
                        if(prilatixGridColumn.ColumnConfig.BasePropertyDataType==CustomProperty.PropertyDataType.Decimal)
                        {
                            row.Value = value = strValue.Replace(',','.');
                        }
                        items.Add(row);
                        prilatixGridColumn.ColumnConfig.QuickFilterRecords.Add(new GridColumnFilterRecord { Operand = row.Operand, Value = value, Operator = row.Operator });
                        row.HandleSelect = false;
                        continue;
                    }

                    // Zero usually means no selection, but for these two keys 0 is a real value
                    // and is kept; for example, a priority of 0 is saved, while 0 on another key
                    // drops the row.
                    if (value is int val2 && (val2 > 0 || prilatixGridColumn.ColumnConfig.key == "Request.req_priority" || prilatixGridColumn.ColumnConfig.key == "RequestToCIRelations.request_id"))
                    {
                        items.Add(row);
                        prilatixGridColumn.ColumnConfig.QuickFilterRecords.Add(new GridColumnFilterRecord { Operand = row.Operand, Value = value, Operator = row.Operator });
                        row.HandleSelect = false;
                        continue;
                    } 
                    else if(value is DateTime && ((DateTime)value).Year!=1)
                    {
                        items.Add(row);
                        prilatixGridColumn.ColumnConfig.QuickFilterRecords.Add(new GridColumnFilterRecord { Operand = row.Operand, Value = (DateTime)value, Operator = row.Operator });
                        row.HandleSelect = false;
                        continue;
                    }
                    // Reached only when no rule above accepted the value, so the row is disposed
                    // and not added back.
                    row.Dispose();
                    row.HandleSelect = false;
                }
            }
            Items?.Clear();
            foreach (Control item in items)
            {
                Items.Add(item);
            }
            Items.Add(new StackLayoutItem { Control = addBtn, HorizontalAlignment = Eto.Forms.HorizontalAlignment.Stretch });
            items = null;
        }
        /// <summary>
        /// Recomputes QuickFilterRecords with the same value rules as Save but leaves the rows and
        /// layout untouched; it does not check Deleted and has no special zero rule for Time, so a
        /// Time int of 0 is dropped by the int rule.
        /// </summary>
        public void Update()
        {
            prilatixGridColumn.ColumnConfig.QuickFilterRecords = new List<GridColumnFilterRecord>();
            foreach (var item in Items)
            {
                var row = item.Control as ConditionRow;
                if (row != null)
                {
                    var value = row.Value;
                    if(row.Operand.operand==Operand.IsNull || row.Operand.operand == Operand.IsNotNull)
                    {
                        prilatixGridColumn.ColumnConfig.QuickFilterRecords.Add(new GridColumnFilterRecord { Operand = row.Operand, Value = null, Operator = row.Operator });
                        continue;
                    }
                    if(value is string strValue && !string.IsNullOrEmpty(strValue))
                    {
                        if (prilatixGridColumn.ColumnConfig.BasePropertyDataType == CustomProperty.PropertyDataType.Decimal)
                        {
                            row.Value = value = strValue.Replace(',', '.');
                        }
                        prilatixGridColumn.ColumnConfig.QuickFilterRecords.Add(new GridColumnFilterRecord { Operand = row.Operand, Value = value, Operator = row.Operator });
                        continue;
                    }
                    if (value is int val2 && (val2 > 0 || prilatixGridColumn.ColumnConfig.key=="Request.req_priority" || prilatixGridColumn.ColumnConfig.key=="RequestToCIRelations.request_id"))
                    {
                        prilatixGridColumn.ColumnConfig.QuickFilterRecords.Add(new GridColumnFilterRecord { Operand = row.Operand, Value = value, Operator = row.Operator });
                        continue;
                    }

                    if (value is DateTime && ((DateTime)value).Year != 1)
                    {
                        prilatixGridColumn.ColumnConfig.QuickFilterRecords.Add(new GridColumnFilterRecord { Operand = row.Operand, Value = (DateTime)value, Operator = row.Operator });
                        continue;
                    }
                }
            }
        }
        /// <summary>
        /// When enabled, a view with no records gets one empty row to type into; otherwise the last
        /// condition row gets ClearText followed by SetBufferedText. When disabled, the add panel
        /// stays visible only if no records exist.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            if(Enabled && (prilatixGridColumn.ColumnConfig.QuickFilterRecords==null || prilatixGridColumn.ColumnConfig.QuickFilterRecords.Count==0))
            {
                AddRecord(null);
            }
            else if(Enabled)
            {
                var row=Items.LastOrDefault(arg => arg.Control is ConditionRow)?.Control as ConditionRow;
                if(row != null)
                {
                    row.ClearText();
                    row.SetBufferedText();
                }
            }
            if(!Enabled)
            {
                addBtn.Visible = prilatixGridColumn.ColumnConfig.QuickFilterRecords == null || prilatixGridColumn.ColumnConfig.QuickFilterRecords.Count == 0;
                addBtn.BackgroundColor = Colors.Transparent;

            }
            else
            {
                addBtn.Visible = true;
                addBtn.BackgroundColor = Colors.White;
            }
        }
        /// <summary>
        /// Enter is marked handled here and never reaches the base handler.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Keys.Enter)
            {
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Marking the event handled keeps the click from spreading past the panel before the new
        /// empty row is added.
        /// </summary>
        private void AddBtn_MouseUp(object sender, MouseEventArgs e)
        {
            e.Handled = true;
            AddRecord(null);
        }
        /// <summary>
        /// Creates a condition row, fills it from the record if one is given, and places it before
        /// the add panel when the panel is already in this layout, otherwise at the end.
        /// </summary>
        private void AddRecord(GridColumnFilterRecord record)
        {
            // The callback passed to the row saves, then refreshes the grid filter, and disables
            // the view when no records remain. Refresh is started here but not awaited.
            var row = new ConditionRow(operands,createView,()=> 
            {
                Save();
                if(prilatixGridColumn.ColumnConfig.QuickFilterRecords?.Count==0)
                {
                    Refresh();
                    Enabled = false;
                }
                else
                {
                    Refresh();
                }
            },Items.Any(arg=>arg.Control is ConditionRow));
            row.Bind(c => c.Enabled, this, m => m.Enabled);
            if (record != null)
            {
                row.Value = record.Value;
                row.Operand = record.Operand;
                row.Operator = record.Operator;
            }
            if (addBtn.Parent != this)
            {
                Items.Add(row);
            }
            else
            {
                Items.Insert(Items.Count - 1, row);
            }
        }
        /// <summary>
        /// Acts only when the parent is a CellFilterView whose grid is a HeaderGrid. It compares
        /// the serialized filter text with the stored one and calls UpdateFilter only when they
        /// differ.
        /// </summary>
        public async Task Refresh()
        {
            if(Parent is CellFilterView filerView)
            {
                if(filerView.Grid is HeaderGrid headerGrid)
                {
                    var value = PrilatixGridColumn.ColumnConfig.SerializeQuickFilter();
                    // A null QuickFilter is set to an empty string first, so it compares as
                    // unchanged against an empty serialized filter.
                    if(PrilatixGridColumn.ColumnConfig.QuickFilter==null)
                    {
                        PrilatixGridColumn.ColumnConfig.QuickFilter = "";
                    }
                    if (value.Item1 != PrilatixGridColumn.ColumnConfig.QuickFilter)
                    {
                        PrilatixGridColumn.ColumnConfig.QuickFilter = value.Item1;
                        // The extra join from the serializer is stored together with the filter
                        // text, so both change at the same time.
                        PrilatixGridColumn.ColumnConfig.QuickFilterExtraJoin = value.Item2;
                        await headerGrid.UpdateFilter();
                    }
                }
            }
        }
    }
}
