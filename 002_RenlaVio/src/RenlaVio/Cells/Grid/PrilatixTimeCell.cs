/*
 * Implements a duration grid cell edited as separate hour and minute number boxes and stored as a
 * whole number of seconds. OnCreateCell installs the edit-view factory. Header grids get a filter
 * view wrapping a black/white TimeView and start disabled, while data grids get a plain TimeView.
 * OnEdit loads the form cell's data into the view as seconds and focuses the hour box. OnCommit
 * reads the seconds back and passes them to SaveValue. Splitting into hours and minutes drops any
 * leftover seconds below a minute.
 */
using System;
using Eto.Forms;
using Eto.Drawing;
using TimeSpan = System.TimeSpan;
using Convert = System.Convert;
using TextBox = RenlaVio.v2.Controls.TextBox;
using Prilatix;
using RenlaVio.v2.Controls;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.Cells.Grid
{
    class PrilatixTimeCell : PrilatixGridCell
    {
        /// <summary>
        /// Horizontal layout of hour box, "h" label, minute box and "m" label; the two boxes
        /// stretch and the labels keep their natural width.
        /// </summary>
        public class TimeView : StackLayout
        {
            public TimeView()
            {
                Orientation = Orientation.Horizontal;
                VerticalContentAlignment = VerticalAlignment.Center;
                HorizontalContentAlignment = HorizontalAlignment.Stretch;
                Padding = 1;
                hour = new TextBox
                {
                    CornerRadius = 2,
                    PlaceholderFont = FormHelper.PoppinsRegular8,
                    StaysEditable = true,
                    Padding = 0,
                    TextColor = PrilatixColors.DefaultForeground,
                    ReadOnly = false,
                    Mode = TextBox.InputMode.Number,
                    TextAlignment = TextAlignment.Right,
                    BackgroundColor = PrilatixColors.DefaultBackground,
                    ToolTip = Language.Translate("prilatix_default_hour")
                };
                minute = new TextBox
                {
                    CornerRadius = 2,
                    PlaceholderFont = FormHelper.PoppinsRegular8,
                    StaysEditable = true,
                    Padding = 0,
                    TextColor = PrilatixColors.DefaultForeground,
                    ReadOnly = false,
                    Mode = TextBox.InputMode.Number,
                    TextAlignment = TextAlignment.Right,
                    BackgroundColor = PrilatixColors.DefaultBackground,
                    ToolTip = Language.Translate("prilatix_default_minutes")
                };
                Items.Add(new StackLayoutItem { Control = hour, Expand = true });
                Items.Add(new StackLayoutItem { Control = h = new Label { Text = "h", Font = FormHelper.PoppinsSemiBold, TextColor = Colors.White }, Expand = false });
                Items.Add(new StackLayoutItem { Control = minute, Expand = true });
                Items.Add(new StackLayoutItem { Control = m = new Label { Text = "m", Font = FormHelper.PoppinsSemiBold, TextColor = Colors.White }, Expand = false });
            }

            TextBox hour;
            TextBox minute;
            Label h;
            Label m;
            /// <summary>
            /// Applied only when Enabled toggles; a null color leaves that state's colors
            /// untouched.
            /// </summary>
            public Color? DisabledTextColor { get; set; }
            public Color? EnabledTextColor { get; set; }

            protected override void OnEnabledChanged(EventArgs e)
            {
                base.OnEnabledChanged(e);
                if (EnabledTextColor != null && Enabled)
                {
                    h.TextColor = EnabledTextColor.Value;
                    m.TextColor = EnabledTextColor.Value;
                    hour.TextColor = EnabledTextColor.Value;
                    minute.TextColor = EnabledTextColor.Value;
                    hour.BackgroundColor = PrilatixColors.DefaultBackground;
                    minute.BackgroundColor = PrilatixColors.DefaultBackground;
                }
                // Disabled boxes get a transparent background, so a disabled filter reads as plain
                // text in the header.
                if (DisabledTextColor != null && !Enabled)
                {
                    h.TextColor = DisabledTextColor.Value;
                    m.TextColor = DisabledTextColor.Value;
                    hour.TextColor = DisabledTextColor.Value;
                    minute.TextColor = DisabledTextColor.Value;
                    hour.BackgroundColor = Colors.Transparent;
                    minute.BackgroundColor = Colors.Transparent;
                }
            }

            /// <summary>
            /// Focusing the view moves focus straight to the hour box and makes sure it is
            /// editable.
            /// </summary>
            public override void Focus()
            {
                base.Focus();
                hour.ReadOnly = false;
                hour.Focus();
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                // Tab is consumed here: from the hour box it moves to the minute box, and from
                // anywhere else, including the minute box, back to the hour box.
                if (e.Key == Keys.Tab)
                {
                    e.Handled = true;
                    if (!hour.HasFocus)
                    {
                        hour.ReadOnly = false;
                        hour.Focus();
                    }
                    else
                    {
                        minute.ReadOnly = false;
                        minute.Focus();
                    }
                }
                else
                {
                    base.OnKeyDown(e);
                }
            }

            public int Seconds
            {
                // A blank or non-numeric box counts as 0, and minutes are not capped: "1" h and
                // "30" m give 5400, and "0" h and "90" m also give 5400.
                get
                {
                    int h = 0, m = 0;
                    try { h = Convert.ToInt32(hour.Text); } catch { }
                    try { m = Convert.ToInt32(minute.Text); } catch { }
                    TimeSpan ts = TimeSpan.FromHours(h);
                    ts = ts.Add(TimeSpan.FromMinutes(m));
                    return (int)ts.TotalSeconds;
                }
                set
                {
                    // Example: 5430 gives h = 1 and a remainder of 1830 s, so m = 30; the extra 30
                    // seconds are dropped. The int casts truncate toward zero.
                    TimeSpan ts = TimeSpan.FromSeconds(value);
                    int h = (int)ts.TotalHours;
                    ts = ts.Subtract(TimeSpan.FromHours(h));
                    int m = (int)ts.TotalMinutes;

                    hour.Text = h.ToString();
                    minute.Text = m.ToString();
                }
            }
        }

        protected override Control OnCreateCell(CellEventArgs args)
        {
            var rootView = (CellRootView)base.OnCreateCell(args);
           
            if (args.Grid is HeaderGrid)
            {
                var gridColumn = args.GridColumn as PrilatixGridColumn;
                if (gridColumn != null && gridColumn.ColumnConfig.DisabledInFilter == false)
                {
                    // The header filter view builds its TimeView lazily, with black text while
                    // enabled and white while disabled.
                    rootView.CreateEditView = () => { return new PrilatixFilterView(gridColumn, () => { return new TimeView() { EnabledTextColor = Colors.Black, DisabledTextColor = Colors.White }; }); };
                    rootView.Enabled = false;
                }
            }
            if (args.Grid is PrilatixGrid)
            {
                rootView.CreateEditView = () => { return new TimeView(); };
            }

            return rootView;
        }

        /// <summary>
        /// Returns false unless the grid is a PrilatixGridBase, a PrilatixGridColumn is present,
        /// the root view is enabled and its editor is a TimeView.
        /// </summary>
        protected override async Task<bool> OnCommit(CellEventArgs e)
        {
            if (e.Grid is PrilatixGridBase)
            {
                CellRootView cellRootView = GetControl(e) as CellRootView;
                if (cellRootView != null)
                {
                    PrilatixGridColumn column = e.GridColumn as PrilatixGridColumn;
                    if (column != null)
                    {
                        if (cellRootView.Enabled)
                        {
                            var timeView = cellRootView.EditView as TimeView;
                            if (timeView != null)
                            {
                                // The stored value is the integer seconds from the view, not text.
                                return await SaveValue(e, timeView.Seconds);
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// async void: callers cannot await this; the view is loaded only after
        /// GetFormCellForEditing completes.
        /// </summary>
        protected override async void OnEdit(CellEventArgs e)
        {
            var rootView = GetControl(e) as CellRootView;
            if (rootView != null)
            {
                PrilatixGridColumn targetCol = e.GridColumn as PrilatixGridColumn;
                if (targetCol != null)
                {
                    var prilatixGrid = e.Grid as PrilatixGridBase;
                    if (prilatixGrid != null)
                    {
                        if (rootView != null)
                        {
                            var control = rootView.EditView;
                            TimeView timeView = control as TimeView;
                            if (timeView != null)
                            {
                                var formCell = await GetFormCellForEditing(e);
                                // With no form cell, buffered keystrokes are discarded; otherwise
                                // this cell does not use them, since the view is loaded from the
                                // stored data.
                                if (formCell == null) { prilatixGrid.BufferedText = ""; return; }
                                // Convert.ToInt32 on a null data object yields 0, which shows as
                                // "0" h "0" m.
                                timeView.Seconds = Convert.ToInt32(formCell.View.Data);
                                timeView.Focus();
                            }
                        }
                    }
                }
            }
        }

        protected override void OnSelected(CellEventArgs e)
        {
        }
    }
}
