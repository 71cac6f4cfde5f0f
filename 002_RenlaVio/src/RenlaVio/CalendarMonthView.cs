/*
 * Lays out a month as a grid of Monday-to-Sunday weeks and draws each event as a coloured button
 * inside the day cells. GetDays groups the month's dates by week of year, and ParseWeek places
 * each date under its weekday. CorrectNullDates then fills in the days from neighbouring months so
 * every week has all seven entries, and a five-week result gets a sixth week appended. InitColumns
 * creates one CalendarMonthCell per weekday in the same Monday-first order. Each cell builds event
 * buttons that open the item's detail panel or context menu, faded when the day lies outside the
 * selected month or the event is hidden.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static Prilatix.CalendarManager;

namespace RenlaVio
{
    public class CalendarMonthView : CalendarBaseView
    {
        public override string SectionTitle { get => SelectedDate.ToString("MMMM yyyy"); }

        /// <summary>
        /// Seven weekday columns, Monday first.
        /// </summary>
        protected override int ColumnCount => 7;

        /// <summary>
        /// Six week rows, the size GetDays reaches when it pads a five-week month.
        /// </summary>
        protected override int RowCount => 6;

        

        public CalendarMonthView(DateTime dateTime) : base(dateTime)
        {
        }

        /// <summary>
        /// Virtual so a subclass can supply another cell type; each weekday column gets one cell
        /// that knows its DayOfWeek.
        /// </summary>
        protected virtual CalendarBaseView.CalendarBaseCell CreateCell(CalendarBaseView calendar, DayOfWeek dayOfWeek)
        {
            return new CalendarMonthCell(calendar, dayOfWeek);
        }

    

        protected override List<WeekData> GetDays(int year, int month, int day)
        {
            // Week numbers use the invariant calendar with CalendarWeekRule.FirstDay and Monday as
            // the first day. Every Monday therefore starts a new number, and a month's
            // Monday-to-Sunday days share one group. Example: a month starting on a Wednesday has
            // a first group of Wednesday to Sunday only.
            var calendar = CultureInfo.InvariantCulture.Calendar;
            var firstDayOfWeek = DayOfWeek.Monday;

            // Each group becomes one WeekData. The weeks stay in date order because GroupBy keeps
            // groups in order of first appearance.
            var dates = Enumerable.Range(1, (calendar.GetDaysInMonth(year, month)))
                                         .Select(d =>
                                         {
                                             var date = new DateTime(year, month, d);
                                             var weekNumInYear = calendar.GetWeekOfYear(
                                                  date,
                                                  CalendarWeekRule.FirstDay,
                                                  firstDayOfWeek);

                                             return new WeekData.LinqData { date = date, weekNumInYear = weekNumInYear };
                                         })
                                         .GroupBy(x => x.weekNumInYear)
                                         .Select(x => ParseWeek(x))
                                         .ToList();

            // Only a result of exactly five weeks is padded. The added week runs from the Monday
            // after dates[4]'s Sunday to the Sunday after that. Example: if that Sunday is the
            // 31st, the extra row covers the 1st to the 7th of the next month.
            if (dates.Count == 5)
            {
                DateTime end = dates[4].Sun.DateTime;

                dates.Add(new WeekData() 
                {
                    Mon = new WeekData.Details { DateTime = end.AddDays(1) },
                    Tue = new WeekData.Details { DateTime = end.AddDays(2) },
                    Wed = new WeekData.Details { DateTime = end.AddDays(3) },
                    Thu = new WeekData.Details { DateTime = end.AddDays(4) },
                    Fri = new WeekData.Details { DateTime = end.AddDays(5) },
                    Sat = new WeekData.Details { DateTime = end.AddDays(6) },
                    Sun = new WeekData.Details { DateTime = end.AddDays(7) }
                });
            }

            return dates;
        }

        /// <summary>
        /// The column order matches the Monday-first week numbering in GetDays; none of the columns
        /// can be resized.
        /// </summary>
        protected override void InitColumns()
        {
            Grid.Columns.Add(new GridColumn
            {
                DataCell = CreateCell(this, DayOfWeek.Monday),
                Style = "unified",
                HeaderText = "Mon",
                Editable = false,
                AutoSize = false,
                Resizable = false
            });

            Grid.Columns.Add(new GridColumn
            {
                DataCell = CreateCell(this, DayOfWeek.Tuesday),
                HeaderText = "Tue",
                Style = "unified",
                Editable = false,
                AutoSize = false,
                Resizable = false
            });

            Grid.Columns.Add(new GridColumn
            {
                DataCell = CreateCell(this, DayOfWeek.Wednesday),
                HeaderText = "Wed",
                Style = "unified",
                Editable = false,
                AutoSize = false,
                Resizable = false
            });

            Grid.Columns.Add(new GridColumn
            {
                DataCell = CreateCell(this, DayOfWeek.Thursday),
                HeaderText = "Thu",
                Style = "unified",
                Editable = false,
                AutoSize = false,
                Resizable = false
            });

            Grid.Columns.Add(new GridColumn
            {
                DataCell = CreateCell(this, DayOfWeek.Friday),
                HeaderText = "Fri",
                Style = "unified",
                Editable = false,
                AutoSize = false,
                Resizable = false
            });

            Grid.Columns.Add(new GridColumn
            {
                DataCell = CreateCell(this, DayOfWeek.Saturday),
                HeaderText = "Sat",
                Style = "unified",
                Editable = false,
                AutoSize = false,
                Resizable = false
            });

            Grid.Columns.Add(new GridColumn
            {
                DataCell = CreateCell(this, DayOfWeek.Sunday),
                HeaderText = "Sun",
                Style = "unified",
                Editable = false,
                AutoSize = false,
                Resizable = false
            });
        }

        /// <summary>
        /// Fills each missing weekday from a neighbour. It first tries the following day minus one;
        /// if that neighbour is null, the resulting exception is caught and the preceding day plus
        /// one is tried. Monday instead falls back to Sunday minus six, and Sunday tries Saturday
        /// plus one before Monday plus seven. If both sources are null, the empty inner catch
        /// leaves the slot null for a later pass. Slots are handled Monday to Sunday, so one filled
        /// earlier in a pass can feed a later one.
        /// </summary>
        private void CorrectNullDates(WeekData data)
        {
            if (data.Mon == null)
            {
                try
                {
                    // Example: a week holding only Saturday and Sunday. Monday fails on Tuesday
                    // and becomes Sunday minus 6; Tuesday to Thursday each become the previous day
                    // plus 1; Friday comes from Saturday minus 1, all in one pass.
                    data.Mon = new WeekData.Details { DateTime = data.Tue.DateTime.AddDays(-1) };
                }
                catch
                {
                    try
                    {
                        data.Mon = new WeekData.Details { DateTime = data.Sun.DateTime.AddDays(-6) };
                    }
                    catch
                    {
                    }
                }
            }

            if (data.Tue == null)
            {
                try
                {
                    data.Tue = new WeekData.Details { DateTime = data.Wed.DateTime.AddDays(-1) };
                }
                catch
                {
                    try
                    {
                        data.Tue = new WeekData.Details { DateTime = data.Mon.DateTime.AddDays(1) };
                    }
                    catch
                    {
                    }
                }
            }

            if (data.Wed == null)
            {
                try
                {
                    data.Wed = new WeekData.Details { DateTime = data.Thu.DateTime.AddDays(-1) };
                }
                catch
                {
                    try
                    {
                        data.Wed = new WeekData.Details { DateTime = data.Tue.DateTime.AddDays(1) };
                    }
                    catch
                    {
                    }
                }
            }

            if (data.Thu == null)
            {
                try
                {
                    data.Thu = new WeekData.Details { DateTime = data.Fri.DateTime.AddDays(-1) };
                }
                catch
                {
                    try
                    {
                        data.Thu = new WeekData.Details { DateTime = data.Wed.DateTime.AddDays(1) };
                    }
                    catch
                    {
                    }
                }
            }

            if (data.Fri == null)
            {
                try
                {
                    data.Fri = new WeekData.Details { DateTime = data.Sat.DateTime.AddDays(-1) };
                }
                catch
                {
                    try
                    {
                        data.Fri = new WeekData.Details { DateTime = data.Thu.DateTime.AddDays(1) };
                    }
                    catch
                    {
                    }
                }
            }

            if (data.Sat == null)
            {
                try
                {
                    data.Sat = new WeekData.Details { DateTime = data.Sun.DateTime.AddDays(-1) };
                }
                catch
                {
                    try
                    {
                        data.Sat = new WeekData.Details { DateTime = data.Fri.DateTime.AddDays(1) };
                    }
                    catch
                    {
                    }
                }
            }

            if (data.Sun == null)
            {
                try
                {
                    data.Sun = new WeekData.Details { DateTime = data.Sat.DateTime.AddDays(1) };
                }
                catch
                {
                    try
                    {
                        data.Sun = new WeekData.Details { DateTime = data.Mon.DateTime.AddDays(7) };
                    }
                    catch
                    {
                    }
                }
            }
        }      

        /// <summary>
        /// Places each date of one week group under its weekday, leaving the other slots null.
        /// </summary>
        private WeekData ParseWeek(IGrouping<int, WeekData.LinqData> tests)
        {
            var model = new WeekData();

            foreach (var test in tests)
            {
                switch (test.date.DayOfWeek)
                {
                    case DayOfWeek.Monday: model.Mon = new WeekData.Details { DateTime = test.date }; break;
                    case DayOfWeek.Tuesday: model.Tue = new WeekData.Details { DateTime = test.date }; break;
                    case DayOfWeek.Wednesday: model.Wed = new WeekData.Details { DateTime = test.date }; break;
                    case DayOfWeek.Thursday: model.Thu = new WeekData.Details { DateTime = test.date }; break;
                    case DayOfWeek.Friday: model.Fri = new WeekData.Details { DateTime = test.date }; break;
                    case DayOfWeek.Saturday: model.Sat = new WeekData.Details { DateTime = test.date }; break;
                    case DayOfWeek.Sunday: model.Sun = new WeekData.Details { DateTime = test.date }; break;
                }
            }

            // Repeats CorrectNullDates until all seven slots are set. A second pass happens when a
            // slot's neighbours were both still null on the first, e.g. Monday in a group holding
            // only Wednesday.
            while (!ValidateDates(model))
            {
                CorrectNullDates(model);             
            }
           
           
           
            return model;
        }

        /// <summary>
        /// True only when all seven weekday slots are non-null; the dates themselves are not
        /// compared.
        /// </summary>
        private bool ValidateDates(WeekData data)
        {
            if (data.Mon == null)
            {
                return false;
            }
            if (data.Tue == null)
            {
                return false;
            }
            if (data.Wed == null)
            {
                return false;
            }
            if (data.Thu == null)
            {
                return false;
            }
            if (data.Fri == null)
            {
                return false;
            }
            if (data.Sat == null)
            {
                return false;
            }
            if (data.Sun == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Month-grid cell that draws each event of a day as a button.
        /// </summary>
        public class CalendarMonthCell : CalendarBaseCell
        {
            /// <summary>
            /// Each event button is 19 pixels high, applied in ConfigureEvent; the spacing and the
            /// limit of three events per day are this view's settings for the base cell.
            /// </summary>
            protected override int EventViewHeight => 19;
            protected override int EventViewSpacing => 1;
            protected override int MaxEventsPerDay => 3;

            private NavigationService navigationService = new NavigationService();

            public CalendarMonthCell(CalendarBaseView parent, DayOfWeek dayOfWeek) : base(parent, dayOfWeek)
            {

            }

            /// <summary>
            /// Builds the button for one event shown on currentDay. The prefix and colour follow
            /// the event type; other types keep CdeskDark and no text.
            /// </summary>
            protected override Control ConfigureEvent(CalendarManager.CalendarEvent item, DateTime currentDay)
            {
                Button button = new Button() { Font = FormHelper.SansProRegular };

                Color background = ColorHelper.CdeskDark;
                switch (item.type)
                {
                    case "R": background = ColorHelper.CdeskOrange; button.Text = "R-"+item.num+": " + item.name; break;
                    case "T": background = ColorHelper.DiscussionBlue; button.Text = "T-" + item.num + ": " + item.name; break;
                    case "C": background = ColorHelper.DiscussionGreen; button.Text = "C-" + item.num + ": " + item.name; break;
                }

                // Same dispatch as the day view. Handled is set first, then the alternate button
                // shows the context menu with a callback that refreshes the view, and any other
                // button opens the detail panel modally.
                button.MouseDown += async (sender, e) =>
                {
                    e.Handled = true;

                    switch (item.type)
                    {
                        case "R":
                            if (e.Buttons == MouseButtons.Alternate)
                            {
                                RequestContextMenu.Show(PrilatixRepository.GetItem<Request>(item.id), () => { parent.Refresh(null); }, parent);
                            }
                            else
                            {
                                var panel = new RequestDetailPanel(item.id, "", "");
                                await navigationService.NavigateToObjectModal<Request>(panel);
                            }

                            break;
                        case "T":
                            if (e.Buttons == MouseButtons.Alternate)
                            {
                                TaskContextMenu.Show(PrilatixRepository.GetItem<Prilatix.Task>(item.id), () => { parent.Refresh(null); }, parent);
                            }
                            else
                            {
                                var panel2 = new TaskDetailPanel(item.id, TaskDetailPanel.TaskLink.None);
                                await navigationService.NavigateToObjectModal<Prilatix.Task>(panel2);
                            }
                            break;
                        case "C":
                            if (e.Buttons == MouseButtons.Alternate)
                            {
                                ContractContextMenu.Show(PrilatixRepository.GetItem<Contract>(item.id), () => { parent.Refresh(null); }, parent);
                            }
                            else
                            {
                                var panel3 = new ContractDetailPanel(item.id);
                                await navigationService.NavigateToObjectModal<Contract>(panel3);
                            }
                            break;
                    }
                };

                button.ToolTip = button.Text;
                // Full opacity only when currentDay is in the selected month and the event is not
                // hidden; filler days from neighbouring months and hidden events are drawn at half
                // opacity. Example: the 30th of the previous month shown in the first row gets
                // 0.5.
                background.A = currentDay.Month == parent.SelectedDate.Month && !item.hidden ? 1.0f : 0.5f;

                button.TextColor = ColorHelper.White;
                button.BackgroundColor = background;
                button.Height = EventViewHeight;
                // Same Tag value as the day view's event block.
                button.Tag = 2;
                button.Style = "rounded";

                return button;
            }
        }
    }
}
