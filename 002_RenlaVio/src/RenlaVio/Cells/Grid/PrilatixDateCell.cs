/*
 * Date, time and date-time cell for both the filter header grid and the data grid. OnCreateCell
 * starts from the base cell view and installs an edit-view factory: a filter picker wrapped in
 * PrilatixFilterView for header cells and a plain DateTimePicker for data cells, each set to the
 * mode matching the column's base property type. OnEdit loads the row's form cell and puts its
 * value into the picker, and OnCommit writes the picker's value back through SaveValue. An empty
 * picker is saved as 1 January of year 1, and a loaded date in year 1 shows as an empty picker.
 */
using Prilatix;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.ViewModels.Listing;
using RenlaVio.v2.Views.FormField;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using v2 = RenlaVio.v2;

namespace RenlaVio.Cells.Grid
{
    public class PrilatixDateCell : PrilatixGridCell
    {
        /// <summary>
        /// Saves only when the grid, a cell view whose edit view is a DateTimePicker, and a
        /// PrilatixGridColumn are all present and the cell view is enabled; in every other case
        /// nothing is saved and false is returned.
        /// </summary>
        protected override async Task<bool> OnCommit(CellEventArgs e)
        {
            if (e.Grid is PrilatixGridBase grid)
            {
                if (GetControl(e) is CellRootView rootView)
                {
                    if (rootView.EditView is DateTimePicker editView)
                    {
                        if (e.GridColumn is PrilatixGridColumn gridColumm && rootView.Enabled == true)
                        {
                            // A cleared picker (null) is saved as new DateTime(1, 1, 1); OnEdit
                            // turns any value whose Year is 1 back into an empty picker, so
                            // clearing and reopening goes null → 0001-01-01 → null.
                            return await SaveValue(e, editView.Value != null ? editView.Value : new DateTime(1, 1, 1));
                        }
                       
                    }
                }
            }
            return false;
        }

        protected override Control OnCreateCell(CellEventArgs args)
        {
            // The base builds and caches the view: a CellFilterView for a HeaderGrid, a
            // CellRootView for a PrilatixGrid, and null for other grids, in which case neither
            // branch below runs and null is returned.
            var root = (CellRootView)base.OnCreateCell(args);
            if (args.Grid is HeaderGrid)
            {
                if (args.GridColumn is PrilatixGridColumn column)
                {
                    // Filter cells get a picker wrapped in PrilatixFilterView; columns with
                    // DisabledInFilter set get no edit-view factory here.
                    if(column.ColumnConfig.DisabledInFilter == false)
                    {
                        root.CreateEditView = () =>
                        {
                            return new PrilatixFilterView(column, () =>
                            {
                                var picker = new CellDateTimePicker()
                                {
                                    Mode = DateTimePickerMode.DateTime,
                                    BackgroundColor = Colors.Transparent,
                                    TextColor = Colors.Black,
                                    Value = DateTime.Now,
                                    DisabledTextColor = Colors.White,
                                    EnabledTextColor = Colors.Black,
                                };
                                picker.Style2();
                                // The switch runs after Style2, so the column's base type decides
                                // the final mode; other base types keep the DateTime mode set in
                                // the initializer.
                                switch (column.ColumnConfig.BasePropertyType)
                                {
                                    case v2.Static.EBaseType.DATE:
                                        picker.Mode = DateTimePickerMode.Date;
                                        break;
                                    case v2.Static.EBaseType.TIME:
                                        picker.Mode = DateTimePickerMode.Time;
                                        break;
                                    case v2.Static.EBaseType.DATETIME:
                                        picker.Mode = DateTimePickerMode.DateTime;
                                        break;
                                }
                                // Value is cleared after setup so a new filter picker starts empty
                                // rather than at the current time given in the initializer.
                                picker.Value = null;
                                return picker;
                            });
                        };
                        // The filter view starts disabled; OnBeginEdit later enables it to match
                        // the header grid's EditMode.
                        root.Enabled = false;
                    }
                  
                }
            }
            if (args.Grid is PrilatixGrid prilatixGrid)
            {
                if (args.GridColumn is PrilatixGridColumn column)
                {
                    // Data cells get a plain DateTimePicker rather than CellDateTimePicker, so its
                    // text color does not follow the Enabled state.
                    root.CreateEditView = () =>
                    {
                        var picker = new DateTimePicker()
                        {
                            Mode = DateTimePickerMode.DateTime,
                            BackgroundColor = Colors.Transparent,
                            TextColor = Colors.White,
                        };
                        picker.Style2();
                        switch (column.ColumnConfig.BasePropertyType)
                        {
                            case v2.Static.EBaseType.DATE:
                                picker.Mode = DateTimePickerMode.Date;
                                break;
                            case v2.Static.EBaseType.TIME:
                                picker.Mode = DateTimePickerMode.Time;
                                break;
                            case v2.Static.EBaseType.DATETIME:
                                picker.Mode = DateTimePickerMode.DateTime;
                                break;
                        }
                        return picker;
                    };
                }
            }
            return root;
        }
        protected override async void OnEdit(CellEventArgs e)
        {
            var tempRootView = GetControl(e);
            if (tempRootView is CellRootView rootView)
            {
                if (rootView.EditView is DateTimePicker editView)
                {
                    if (e.GridColumn is PrilatixGridColumn gridColumm)
                    {
                        // GetFormCellForEditing returns null when no form cell is configured; the
                        // picker is then left as it was.
                        var cell = await GetFormCellForEditing(e);
                        if (cell == null)
                            return;

                        var value = cell.FieldValue();
                        // Year 1 marks an unset date (see OnCommit); a value that is not a
                        // DateTime also clears the picker.
                        if (value is DateTime time && time.Year != 1)
                        {
                            // SpecifyKind only relabels the kind as Local; the clock value is not
                            // converted, so 14:30 stays 14:30.
                            var kind = DateTime.SpecifyKind(time, DateTimeKind.Local);
                            editView.Value = kind;
                        }
                        else
                        {
                            editView.Value = null;
                        }
                        // GetFormCellForEditing already hides the loading state; this repeats it
                        // after the value is set and does nothing when Loading is already false.
                        HideCellLoading(rootView);
                       
                        // The 5 ms await hands control back once before focus moves into the
                        // picker.
                        await Task.Delay(5);
                        editView.Focus();
                    }
                }
            }
        }

        /// <summary>
        /// Selecting without editing does nothing for this cell type beyond the type checks.
        /// </summary>
        protected override void OnSelected(CellEventArgs e)
        {
            if (GetControl(e) is CellRootView rootView)
            {
                if (rootView.EditView is DateTimePicker editView)
                {
                    if (e.GridColumn is PrilatixGridColumn gridColumm)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Picker used by filter cells: it swaps TextColor to EnabledTextColor or DisabledTextColor
        /// whenever Enabled changes, and leaves TextColor as is when the matching color is null.
        /// </summary>
        public class CellDateTimePicker : DateTimePicker
        {
            public Color? DisabledTextColor { get; set; }
            public Color? EnabledTextColor { get; set; }
            protected override void OnEnabledChanged(EventArgs e)
            {
                base.OnEnabledChanged(e);
                if (EnabledTextColor != null)
                {
                    if (this.Enabled == true)
                    {
                        this.TextColor = EnabledTextColor.Value;
                    }
                }

                if (DisabledTextColor != null)
                {
                    if (this.Enabled == false)
                    {
                        this.TextColor = DisabledTextColor.Value;
                    }
                }
            }
        }
    }
}
