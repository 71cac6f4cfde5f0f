/*
 * Draws a calendar as a grid in which each row is a week and each of seven cells is one day,
 * listing that day's requests, tasks and contracts. Subclasses supply the columns, the row and
 * column counts, and GetDays, which builds the weeks around SelectedDate. Refresh computes those
 * weeks on a background task and hands them to the grid on the UI thread. Each cell of type
 * CalendarBaseCell reads its weekday's Details, whose events load when its date is set or first
 * read. Cells show either each event or a single summary button, and clicks go back to the view
 * through SwitchToDayView and a refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    public abstract class CalendarBaseView : Panel
    {
        private GridView _grid;

        /// <summary>
        /// InitColumns and SetContent run here, inside the base constructor and before any derived
        /// constructor body. Their overrides must therefore not depend on fields that the derived
        /// constructor sets.
        /// </summary>
        protected CalendarBaseView(DateTime dateTime)
        {
            SelectedDate = dateTime;
            BackgroundColor = ColorHelper.White;
            InitColumns();
            SetContent();
        }

        public abstract string SectionTitle { get; }
        protected abstract int ColumnCount { get; }
        protected abstract int RowCount { get; }

        public DateTime SelectedDate { get; set; }
        public Action<DateTime> SwitchToDayView { get; set; }

        protected GridView Grid
        {
            get
            {
                // Created once. Mac gets visible grid lines. The SizeChanged hook keeps cells
                // sized to fill the grid whenever it is resized.
                if (_grid == null)
                {
                    _grid = new GridView
                    {
                        AllowColumnReordering = false,
                        AllowMultipleSelection = false,
                        GridLines = GridLines.None,
                        BackgroundColor = ColorHelper.White,
                        Border = BorderType.None,
                        Style = "unified"
                    };
                    if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac)
                    {
                        _grid.GridLines = GridLines.Both;
                    }

                    _grid.SizeChanged += GridSizeChanged;
                }

                return _grid;
            }
        }

        protected List<WeekData> Weeks { get; set; }

        public virtual void Refresh(Action action = null)
        {
            // The weeks are built off the UI thread. If GetDays assigns Details.DateTime, each
            // assignment also loads that day's events here. Only the grid update and the callback
            // are marshalled back to the UI thread.
            Task.Factory.StartNew(() =>
            {

                Weeks = GetDays(SelectedDate.Year, SelectedDate.Month, SelectedDate.Day);
                var observable = new ObservableCollection<WeekData>();
                foreach (var w in Weeks)
                {
                    observable.Add(w);
                }
                Application.Instance.Invoke(() =>
                {
                    Grid.DataStore = observable;
                    // The optional callback runs after the new data is in place, so it sees the
                    // refreshed grid.
                    action?.Invoke();
                    Grid.Style = "unified";
                });
            });
        }

        protected abstract List<WeekData> GetDays(int year, int month, int day);
        protected abstract void InitColumns();

        protected virtual void GridSizeChanged(object sender, EventArgs e)
        {
            var minusWidth = 3;
            if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac)
            {
                minusWidth = 35;
            }
            // Eto sizes are integers, so the division truncates, and the *2 and /2 cancel out. For
            // example, a width of 705 minus 3 is 702, 702 / 7 columns is 100, times 2 is 200, and
            // halved gives 100. ColumnCount must not be zero.
            var newValue = Convert.ToInt32(Math.Floor((double)((_grid.Width - minusWidth) / ColumnCount * 2)) / 2);
            foreach (var column in _grid.Columns)
            {
                // A computed width of 1 or less (a grid not yet laid out) falls back to 10.
                column.Width = newValue > 1 ? newValue : 10;
            }

            var minusHeight = 3;
            if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac)
            {
                minusHeight = 35;
            }
            // Rows get the same treatment as columns: (Height - margin) / RowCount, with a
            // fallback of 10. RowCount must not be zero.
            var newHeight = Convert.ToInt32(Math.Floor((double)((_grid.Height - minusHeight) / RowCount * 2)) / 2);
            _grid.RowHeight = newHeight > 1 ? newHeight : 10;
        }

        protected virtual void SetContent()
        {
            Content = Grid;
        }

        public class WeekData
        {
            public Details Fri { get; set; }
            public Details Mon { get; set; }
            public Details Sat { get; set; }
            public Details Sun { get; set; }
            public Details Thu { get; set; }
            public Details Tue { get; set; }
            public Details Wed { get; set; }
            public class Details
            {
                /// <summary>
                /// The date of one calendar day, and its cached events.
                /// </summary>
                private DateTime _dateTime;
                private List<CalendarManager.CalendarEvent> _events;

                public DateTime DateTime
                {
                    get { return _dateTime; }
                    set
                    {
                        // Each time a date is assigned, the day's events are reloaded at once,
                        // replacing any earlier list.
                        _dateTime = value;
                        Events = LoadEvents(value);
                    }
                }

                public List<CalendarManager.CalendarEvent> Events
                {
                    get
                    {
                        // Loads lazily if no date was ever assigned. In that case it uses the
                        // default DateTime.
                        if (_events == null)
                        {
                            _events = LoadEvents(DateTime);
                        }

                        return _events;
                    }
                    set { _events = value; }
                }

                /// <summary>
                /// Gathers the day's requests, tasks and contracts from CalendarManager into one
                /// list sorted by start time. A null or empty source is skipped, so a day with
                /// nothing returns an empty list rather than null.
                /// </summary>
                public List<CalendarManager.CalendarEvent> LoadEvents(DateTime date)
                {
                    var events = new List<CalendarManager.CalendarEvent>();
                    var requests = CalendarManager.GetRequests(date.Year, date.Month, date.Day);
                    if (requests != null && requests.Count > 0)
                    {
                        foreach (var item in requests)
                        {
                            // Requests and contracts are shown as one-hour blocks. The end is
                            // rewritten on the returned objects themselves. For example, a 09:00
                            // start gets a 10:00 end.
                            item.end_date = item.start_date.AddHours(1);
                        }
                        events.AddRange(requests);
                    }

                    var orders = CalendarManager.GetTasks(date.Year, date.Month, date.Day);
                    if (orders != null && orders.Count > 0)
                    {
                        events.AddRange(orders);
                    }

                    var contracts = CalendarManager.GetContracts(date.Year, date.Month, date.Day);
                    if (contracts != null && contracts.Count > 0)
                    {
                        foreach (var item in contracts)
                        {
                            item.end_date = item.start_date.AddHours(1);
                        }
                        events.AddRange(contracts);
                    }
                    // OrderBy is stable, so events with the same start keep the order requests,
                    // tasks, contracts.
                    events = events.OrderBy(arg => arg.start_date).ToList();
                    return events;
                }
            }

            public class LinqData
            {
                public DateTime date;
                public int weekNumInYear;
            }
        }

        /// <summary>
        /// A custom grid cell for one weekday. It renders that day's label and events from a
        /// WeekData row and routes clicks back to the parent view.
        /// </summary>
        public abstract class CalendarBaseCell : CustomCell
        {
            protected DayOfWeek dayOfWeek;
            protected CalendarBaseView parent;

            protected CalendarBaseCell(CalendarBaseView parent, DayOfWeek dayOfWeek)
            {
                this.parent = parent;
                this.dayOfWeek = dayOfWeek;
            }

            protected abstract int EventViewHeight { get; }
            protected abstract int EventViewSpacing { get; }
            protected abstract int MaxEventsPerDay { get; }
            /// <summary>
            /// Each access builds a new Label, so read it once into a local before setting Text or
            /// colours.
            /// </summary>
            protected Label Label => new Label
            {
                Font = FormHelper.SansProRegular,
                TextColor = ColorHelper.CdeskDark
            };

            /// <summary>
            /// Also new on every access. Each cell created gets its own stack.
            /// </summary>
            protected StackLayout StackLayout => new StackLayout
            {
                Padding = 5,
                Orientation = Orientation.Vertical,
                Spacing = EventViewSpacing,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                BackgroundColor = ColorHelper.White
            };

            /// <summary>
            /// Formats an event's time span relative to the day dt. Dates are compared only by
            /// DayOfYear. If neither end falls on dt, it returns the full-day text with both full
            /// dates. If only the end is on dt, it returns the full start date and the end time. If
            /// only the start is on dt, it returns the start time and the full end date. Otherwise
            /// it returns just the times. For example, 09:00 to 10:30 on dt gives "09:00 - 10:30".
            /// </summary>
            public static string GetTaskTimeInterval(CalendarManager.CalendarEvent item, DateTime dt)
            {
                string result = "";
                if (!(item.start_date.DayOfYear == dt.DayOfYear ||
                      item.end_date.DayOfYear == dt.DayOfYear))
                {
                    result = Language.Translate("task_fullday_lbl") + "( " + item.start_date.ToString("dd. MMM. HH:mm") + " - " + item.end_date.ToString("dd. MMM. HH:mm") + " )";
                }
                else if (item.start_date.DayOfYear != dt.DayOfYear)
                {
                    result = item.start_date.ToString("dd. MMM. HH:mm") + " - " + item.end_date.Hour.ToString("D2") + ":" + item.end_date.Minute.ToString("D2");
                }
                else if (item.end_date.DayOfYear != dt.DayOfYear)
                {
                    result = item.start_date.Hour.ToString("D2") + ":" + item.start_date.Minute.ToString("D2") + " - " + item.end_date.ToString("dd. MMM. HH:mm");
                }
                else
                {
                    result = item.start_date.Hour.ToString("D2") + ":" + item.start_date.Minute.ToString("D2") + " - " + item.end_date.Hour.ToString("D2") + ":" + item.end_date.Minute.ToString("D2");
                }

                return result;
            }

            protected abstract Control ConfigureEvent(CalendarManager.CalendarEvent item, DateTime currentDay);

            protected virtual void GenerateEvents(StackLayout stackLayout, List<CalendarManager.CalendarEvent> events, DateTime currentDay)
            {
                // More events than MaxEventsPerDay collapse into a single button showing the
                // count. Its tooltip lists every event so nothing is hidden.
                if (events.Count > MaxEventsPerDay)
                {
                    var b = new Button
                    {
                        Font = FormHelper.SansProRegular,
                        BackgroundColor = ColorHelper.CdeskDark,
                        TextColor = ColorHelper.White,
                        Height = EventViewHeight,
                        Tag = 2,
                        Style = "rounded",
                        Text = events.Count + " " + Language.Translate("cdesk_default_events")
                    };

                    foreach (var e in events)
                    {
                        // The tooltip gets one line per event, prefixed by type and number. An
                        // event of any other type adds only an empty line.
                        switch (e.type)
                        {
                            case "R":
                                b.ToolTip += "R-" + e.num + ": " + e.name;
                                break;
                            case "T":
                                b.ToolTip += "T-" + e.num + ": " + e.name;
                                break;
                            case "C":
                                b.ToolTip += "C-" + e.num + ": " + e.name;
                                break;
                        }

                        b.ToolTip += "\n";
                    }

                    // Clicking the summary opens this day in the day view, if the owner set
                    // SwitchToDayView.
                    b.MouseUp += (sender, e) =>
                    {
                        parent.SwitchToDayView?.Invoke(currentDay);
                    };

                    stackLayout.Items.Add(b);
                }
                else
                {
                    // Within the limit, the subclass builds one control per event, kept in
                    // start-time order.
                    foreach (var item in events)
                    {
                        stackLayout.Items.Add(ConfigureEvent(item, currentDay));
                    }
                }
            }

            protected override void OnConfigureCell(CellEventArgs args, Control control)
            {
                if (args.Item is WeekData item)
                {
                    var events = new List<CalendarManager.CalendarEvent>();
                    var date = DateTime.Now;
                    var header = "";
                    // Picks the Details for the weekday this cell column was built for. The date
                    // defaults to now only for an unmatched value.
                    switch (dayOfWeek)
                    {
                        case DayOfWeek.Monday:
                            events = item.Mon.Events;
                            header = item.Mon.DateTime.ToString("dd.");
                            date = item.Mon.DateTime;
                            break;
                        case DayOfWeek.Tuesday:
                            events = item.Tue.Events;
                            header = item.Tue.DateTime.ToString("dd.");
                            date = item.Tue.DateTime;
                            break;
                        case DayOfWeek.Wednesday:
                            events = item.Wed.Events;
                            header = item.Wed.DateTime.ToString("dd.");
                            date = item.Wed.DateTime;
                            break;
                        case DayOfWeek.Thursday:
                            events = item.Thu.Events;
                            header = item.Thu.DateTime.ToString("dd.");
                            date = item.Thu.DateTime;
                            break;
                        case DayOfWeek.Friday:
                            events = item.Fri.Events;
                            header = item.Fri.DateTime.ToString("dd.");
                            date = item.Fri.DateTime;
                            break;
                        case DayOfWeek.Saturday:
                            events = item.Sat.Events;
                            header = item.Sat.DateTime.ToString("dd.");
                            date = item.Sat.DateTime;
                            break;
                        case DayOfWeek.Sunday:
                            events = item.Sun.Events;
                            header = item.Sun.DateTime.ToString("dd.");
                            date = item.Sun.DateTime;
                            break;
                    }

                    if (control is StackLayout stackLayout)
                    {
                        // The date is stored on the control so that the mouse handlers from
                        // OnCreateCell can read it. The items are cleared because the same control
                        // is configured again for other rows.
                        control.Tag = date;
                        stackLayout.Items.Clear();
                        var label = Label;
                        label.Text = header;
                        // In the month view, days outside the selected month are greyed out.
                        if (this is CalendarMonthView.CalendarMonthCell)
                        {
                            label.TextColor = date.Month == parent.SelectedDate.Month ? ColorHelper.CdeskDark : Brushes.LightGrey.Color;
                        }

                        // Today's date is drawn in red. This check runs after the greying, so it
                        // wins when both apply.
                        if (date.Year == DateTime.Now.Year)
                        {
                            if (date.DayOfYear == DateTime.Now.DayOfYear)
                            {
                                label.TextColor = Brushes.Red.Color;
                            }
                        }

                        stackLayout.Items.Add(label);
                        GenerateEvents(stackLayout, events, date);
                    }
                }
            }

            protected override Control OnCreateCell(CellEventArgs args)
            {
                base.OnCreateCell(args);
                // Read once so that the handlers and the returned control share the same stack
                // instance.
                StackLayout _stack = StackLayout;
                _stack.MouseDown += (sender, e) =>
                {
                    // A right click on a configured cell opens the context menu for that date.
                    // After the menu's action, the whole view refreshes.
                    if (e.Buttons == MouseButtons.Alternate)
                    {
                        if (_stack.Tag is DateTime dateTime)
                        {
                            e.Handled = true;
                            CalendarContextMenu.Show(dateTime, () =>
                            {
                                parent.Refresh(null);
                            }, parent);
                        }
                    }
                };

                // A double click switches to the day view for the cell's date. Before
                // OnConfigureCell sets Tag, both handlers do nothing.
                _stack.MouseDoubleClick += (sender, e) =>
                {
                    if (_stack.Tag is DateTime dateTime)
                    {
                        parent.SwitchToDayView?.Invoke(dateTime);
                    }
                };

                return _stack;
            }
        }
    }
}
