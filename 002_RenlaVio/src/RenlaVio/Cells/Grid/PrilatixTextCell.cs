/*
 * Implements a grid text cell whose editor is a text area that filters keystrokes by data type and
 * autocompletes from values committed earlier. OnCreateCell installs an edit-view factory. Header
 * grids get a filter view around a filter-styled text box and start disabled, while data grids get
 * a plain text box and gather suggestions for string-filtered columns. OnEdit fills the editor
 * from the grid's buffered keystrokes or the cell label, then attaches the column's suggestion
 * list. OnCommit normalizes numeric text, appends it to that list through CellTextChanged, and
 * saves it. The column config and an open editor share the same list object.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Linq;
using System.Collections.Generic;
using Eto.Forms;
using Eto.Drawing;
using Prilatix;
using static Prilatix.CustomProperty;
using System.Globalization;

namespace RenlaVio.Cells.Grid
{
    public class PrilatixTextCell : PrilatixGridCell
    {
        /// <summary>
        /// Text area used as the cell editor; keystroke filtering depends on PropertyDataType, and
        /// completion depends on Suggestions and searchEnabled.
        /// </summary>
        public class GridTextArea : TextArea
        {
            /// <summary>
            /// The two colors are applied only when Enabled toggles; leaving one null keeps the
            /// current TextColor for that state.
            /// </summary>
            public Color? DisabledTextColor { get; set; }
            public Color? EnabledTextColor { get; set; }
            public PropertyDataType PropertyDataType { get; set; }
            /// <summary>
            /// Completion candidates; set by OnEdit and reset to null on focus loss, so completion
            /// runs only during an edit.
            /// </summary>
            public List<string> Suggestions { get; set; }
            private int lastIndex = -1;
            /// <summary>
            /// Cleared by Backspace/Delete so the text change caused by deleting does not
            /// re-complete the shorter prefix; any other key sets it again.
            /// </summary>
            private bool searchEnabled = true;
            private string searchQuery = "";

            public GridTextArea()
            {
                Style = "plainEditableCell";
                Font = PrilatixApplication.IsV2 ? FormHelper.PoppinsRegular : FormHelper.SansProRegular;
                TextColor = Colors.White;
            }

            protected override void OnEnabledChanged(EventArgs e)
            {
                base.OnEnabledChanged(e);
                if (EnabledTextColor != null && Enabled) { TextColor = (Color)EnabledTextColor; }
                if (DisabledTextColor != null && !Enabled) { TextColor = (Color)DisabledTextColor; }
            }

            protected override void OnGotFocus(EventArgs e)
            {
                base.OnGotFocus(e);
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                base.OnKeyDown(e);

                // Only the deletion keys suppress completion; every other key, including arrows,
                // turns it back on.
                if (e.Key == Keys.Backspace || e.Key == Keys.Delete)
                {
                    if (!string.IsNullOrEmpty(SelectedText))
                    {
                        Text.Remove(Text.IndexOf(SelectedText));
                    }
                    searchEnabled = false;
                }
                else
                {
                    searchEnabled = true;
                }

                // Each typed character is tested on its own, so for Int anything but a digit is
                // swallowed; non-character keys such as arrows pass because IsChar is false.
                if (PropertyDataType == PropertyDataType.Int && e.IsChar)
                {
                    Regex r = new Regex(@"^[0-9]+");
                    var val = e.KeyChar.ToString();
                    e.Handled = !r.IsMatch(val);
                }

                if (PropertyDataType == PropertyDataType.Decimal && e.IsChar)
                {
                    // Decimal admits '.', ',' or a digit, so "3,5" can be typed; OnCommit turns
                    // the comma into a dot.
                    Regex r = new Regex(@"^[.]|^[,]|^[0-9]+");
                    var val = e.KeyChar.ToString();
                    e.Handled = !r.IsMatch(val);
                }
            }

            protected override void OnLostFocus(EventArgs e)
            {
                base.OnLostFocus(e);
                Suggestions = null;
            }

            protected override void OnTextChanged(EventArgs e)
            {
                base.OnTextChanged(e);
                if (Suggestions != null && Text.Length > 0 && searchEnabled)
                {
                    // LastOrDefault favors the most recently appended value. Example: with
                    // ["apple", "applet"] and typed "app", the text becomes "applet". The
                    // StartsWith match is case-sensitive.
                    string match = Suggestions.LastOrDefault(arg => (!string.IsNullOrEmpty(arg) && arg.StartsWith(Text)));
                    if (!string.IsNullOrEmpty(match))
                    {
                        // The completed tail after the typed prefix is selected (from 3 in the
                        // example), so the next typed character replaces it.
                        var start = Text.Length;
                        Text = match;
                        Selection = Eto.Forms.Range.FromLength(start, Text.Length);
                    }
                    else { this.lastIndex = -1; }
                }
            }
        }

        protected override void CellTextChanged(CellEventArgs e, string str)
        {
            // Empty text is never recorded as a suggestion.
            if (string.IsNullOrEmpty(str)) { return; }

            var column = (e.GridColumn as PrilatixGridColumn);
            if (column != null)
            {
                if (column.ColumnConfig.Suggestions == null) { column.ColumnConfig.Suggestions = new List<string>(); }
                // No de-duplication: a repeated value is appended again and becomes the newest
                // match for completion.
                column.ColumnConfig.Suggestions.Add(str);
            }
        }

        /// <summary>
        /// Returns false unless the grid is a PrilatixGridBase, the root view is enabled, the
        /// column is a PrilatixGridColumn and the editor is a TextArea.
        /// </summary>
        protected override async Task<bool> OnCommit(CellEventArgs e)
        {
            if (e.Grid is PrilatixGridBase)
            {
                CellRootView cellRootView = GetControl(e) as CellRootView;
                if (cellRootView != null)
                {
                    PrilatixGridColumn column = e.GridColumn as PrilatixGridColumn;
                    if (column != null && cellRootView.Enabled)
                    {
                        var textBox = cellRootView.EditView as TextArea;
                        if (textBox != null)
                        {
                            switch (column.ColumnConfig.BasePropertyDataType)
                            {
                                case PropertyDataType.Int:
                                    // Unparsable or out-of-range text such as "12a" or "" throws
                                    // and is caught, which blanks the cell; "007" becomes "7".
                                    try { textBox.Text = Convert.ToInt32(textBox.Text).ToString(); }
                                    catch { textBox.Text = ""; }
                                    break;
                                case PropertyDataType.Decimal:
                                    try
                                    {
                                        // Commas become dots before an invariant-culture parse, so
                                        // "3,5" parses to 3.5, while "1,234.5" becomes "1.234.5"
                                        // and fails, which blanks the cell. The result is printed
                                        // in the current culture.
                                        var doubleStr = textBox.Text.Replace(',', '.');
                                        textBox.Text = double.Parse(doubleStr, NumberStyles.Any, CultureInfo.InvariantCulture).ToString();
                                    }
                                    catch { textBox.Text = ""; }
                                    break;
                            }
                            // Records the normalized text, so completion later offers the saved
                            // form rather than what was typed.
                            CellTextChanged(e, textBox.Text);
                            return await SaveValue(e, textBox.Text);
                        }
                    }
                }
            }
            return false;
        }

        protected override Control OnCreateCell(CellEventArgs args)
        {
            var rootView = (CellRootView)base.OnCreateCell(args);
            if (args.Grid is HeaderGrid)
            {
                var gridColumn = args.GridColumn as PrilatixGridColumn;
                if (gridColumn != null && gridColumn.ColumnConfig.DisabledInFilter == false)
                {
                    // The filter view gets a factory for its text box rather than a built box, so
                    // the box is created lazily.
                    rootView.CreateEditView = () => { return new PrilatixFilterView(gridColumn, () => { return CreateFilterTextBox(args); }); };
                    rootView.Enabled = false;
                }
            }
            if (args.Grid is PrilatixGrid)
            {
                rootView.CreateEditView = () => { return CreateTextBox(args); };
                var gridColumn = args.GridColumn as PrilatixGridColumn;
                if (gridColumn != null && gridColumn.ColumnConfig.FilterType == FilterType.String)
                {
                    // Only data grids with a string filter collect committed values for
                    // completion.
                    rootView.GatherSuggestions = true;
                }
            }
            return rootView;
        }

        /// <summary>
        /// async void: callers cannot await this; the text box is filled only after
        /// GetFormCellForEditing completes.
        /// </summary>
        protected override async void OnEdit(CellEventArgs e)
        {
            Control control = GetControl(e);
            var rootView = control as CellRootView;
            if (rootView != null)
            {
                var gridColumn = e.GridColumn as PrilatixGridColumn;
                if (gridColumn != null)
                {
                    var prilatixGrid = e.Grid as PrilatixGridBase;
                    if (prilatixGrid != null)
                    {
                        control = rootView.EditView;
                        GridTextArea textBox = control as GridTextArea;
                        if (textBox != null)
                        {
                            var formCell = await GetFormCellForEditing(e);
                            // With no form cell to edit, the buffered keystrokes are discarded and
                            // the editor is left unfilled.
                            if (formCell == null) { prilatixGrid.BufferedText = ""; return; }

                            if (!string.IsNullOrEmpty(prilatixGrid.BufferedText))
                            {
                                // Emptying the current list keeps the buffered keystrokes from
                                // being expanded by OnTextChanged as they are assigned.
                                textBox.Suggestions?.Clear();
                                textBox.Text = prilatixGrid.BufferedText;
                            }
                            else
                            {
                                // Without buffered input the existing value is shown fully
                                // selected, so typing replaces it.
                                textBox.Text = rootView.Label.Text;
                                textBox.SelectAll();
                            }
                            // Buffered input is consumed by one edit.
                            prilatixGrid.BufferedText = "";

                            if (gridColumn.ColumnConfig.FilterType == FilterType.String)
                            {
                                // Attached after the text is filled in, so filling in does not
                                // trigger completion against this list.
                                textBox.Suggestions = gridColumn.ColumnConfig.Suggestions;
                            }
                            textBox.Focus();
                        }
                    }
                }
            }
        }

        protected override void OnSelected(CellEventArgs e)
        {
        }

        /// <summary>
        /// Filter box: black text while enabled and white while disabled, with the filter style.
        /// </summary>
        Control CreateFilterTextBox(CellEventArgs args)
        {
            GridTextArea textBox = CreateTextBox(args);
            textBox.EnabledTextColor = Colors.Black;
            textBox.DisabledTextColor = Colors.White;
            textBox.TextColor = Colors.Black;
            textBox.Font = PrilatixApplication.IsV2 ? FormHelper.PoppinsRegular : FormHelper.SansProRegular;
            textBox.Style = "gridFilter";
            return textBox;
        }

        /// <summary>
        /// If the column is not a PrilatixGridColumn, PropertyDataType keeps its default value.
        /// </summary>
        GridTextArea CreateTextBox(CellEventArgs args)
        {
            GridTextArea textBox = new GridTextArea();
            var gridColumn = args.GridColumn as PrilatixGridColumn;
            if (gridColumn != null)
            {
                // A number filter on a column without a base data type is edited as Int, so only
                // digits can be typed.
                if (gridColumn.ColumnConfig.FilterType == FilterType.Number && gridColumn.ColumnConfig.BasePropertyDataType == PropertyDataType.None)
                { textBox.PropertyDataType = PropertyDataType.Int; }
                else textBox.PropertyDataType = gridColumn.ColumnConfig.BasePropertyDataType;
            }
            return textBox;
        }
    }
}
