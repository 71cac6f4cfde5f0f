/*
 * Shows a single date as one tall grid row: a time-axis column followed by one column per event in
 * the day's WeekData.Details. Refresh runs on a background task. It rebuilds the lazily created
 * Day and sends every grid change to the UI thread in order: clear the columns, add new ones, then
 * bind a one-item DataStore. Each event column uses a CalendarDayCell that looks its event up by
 * id in the parent's Day. The cell offsets a coloured block by padding at half a pixel per minute,
 * so the 720-pixel row lines up with CalendarRowHeader's 24 hour labels of 30 pixels each.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace RenlaVio
{
    public class CalendarDayView : CalendarBaseView
    {
        /// <summary>
        /// Backing field for Day; it is null until first read, and Refresh replaces it through
        /// InitDay.
        /// </summary>
        WeekData.Details _day;
        /// <summary>
        /// Creates the details on first access so that ColumnCount and the cells can read Events
        /// before any Refresh has run.
        /// </summary>
        public WeekData.Details Day
        {
            get
            {
                if (_day == null)
                {
                    InitDay();
                }

                return _day;
            }
        }

        public override string SectionTitle { get => SelectedDate.ToString("dd. MMMM yyyy"); }

        /// <summary>
        /// One count per event; the time-axis column that InitColumns adds first is not part of
        /// this value.
        /// </summary>
        protected override int ColumnCount => Day.Events.Count;
       
        /// <summary>
        /// Twenty-four hours, although Refresh binds only a single data row that spans the whole
        /// day.
        /// </summary>
        protected override int RowCount => 24;

        public CalendarDayView(DateTime dateTime) : base(dateTime) 
        {
            // 720 is 24 hours times 30 pixels, the height of each hour label in CalendarRowHeader
            // and of the CalendarDayCell layout, so the one row covers the full day.
            Grid.RowHeight = 720;
            Grid.AllowColumnReordering = true;
        }

        public override void Refresh(Action action = null)
        {
            // The work runs on a thread-pool task, and every touch of Grid goes through
            // Application.Instance.Invoke onto the UI thread. InitDay itself runs on the task.
            // Columns are cleared first, then Day is rebuilt, then new columns are created from
            // it, so the headers follow the new Day.Events.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                Application.Instance.Invoke(() => Grid.Columns.Clear());

                InitDay();

                Eto.Forms.Application.Instance.Invoke(() => InitColumns());

                // A single row holding 0; the cells do not read the row item and find their event
                // by id instead.
                ObservableCollection<object> rowNumbers = new ObservableCollection<object>();
                rowNumbers.Add(0);

                Application.Instance.Invoke(() =>
                {
                    Grid.DataStore = rowNumbers;

                    // The optional callback runs on the UI thread after the new DataStore is in
                    // place.
                    action?.Invoke();

                    Grid.Style = "dayview";
                });
            });
        }

        /// <summary>
        /// Each event column gets its own cell bound to that event's id.
        /// </summary>
        protected CalendarDayCell CreateCell(CalendarDayView calendar, int eventId)
        {
            return new CalendarDayCell(calendar, eventId);
        }

        /// <summary>
        /// The day view has no week rows, so this throws NotSupportedException for any arguments.
        /// </summary>
        protected override List<WeekData> GetDays(int year, int month, int day)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Empty override, so resizing the grid changes nothing in this view.
        /// </summary>
        protected override void GridSizeChanged(object sender, EventArgs e)
        {
        }

        protected override void InitColumns()
        {
            // Fixed 50-pixel time axis holding the hour labels; it is always the first column.
            Grid.Columns.Add(new GridColumn
            {
                DataCell = new CalendarRowHeader(this),
                Style = "unified",
                HeaderText = Language.Translate("datetimedialog_time"),
                Editable = false,
                AutoSize = false,
                Resizable = true,
                Width = 50,            
            });

            foreach (var cal in Day.Events)
            {
                // Types other than R, T and C leave the header empty. Example: type T, num 12 and
                // name Audit give the header T-12: Audit.
                string header = "";

                switch (cal.type)
                {
                    case "R": header = "R-" + cal.num + ": " + cal.name; break;
                    case "T": header = "T-" + cal.num + ": " + cal.name; break;
                    case "C": header = "C-" + cal.num + ": " + cal.name; break;
                }

                GridColumn column = new GridColumn()
                {
                    DataCell = CreateCell(this, cal.id),
                    HeaderText = header,
                    Style = "unified",
                    Editable = false,
                    AutoSize = false,
                    Resizable = true,
                    Width = 150                                       
                };

                Grid.Columns.Add(column);
            }
        }
        protected override void SetContent()
        {
            // Only on Windows is the grid wrapped in a Scrollable that stretches its height but
            // keeps the grid at its own width, so the 150-pixel event columns can extend sideways.
            // Other platforms use the base layout.
            if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Windows)
            {
                Content = new Scrollable()
                {
                    Content = Grid,                                        
                    ExpandContentHeight = true,
                    ExpandContentWidth = false
                }; 
            }
            else 
                base.SetContent();
        }

        private void InitDay()
        {
            // Replaces the day with a new Details whose DateTime is SelectedDate; Events is then
            // read from that object as it stands.
            _day = new WeekData.Details() { DateTime = SelectedDate};
        }

        /// <summary>
        /// Draws one event as a block placed vertically by its start and end time within the
        /// 720-pixel day.
        /// </summary>
        public class CalendarDayCell : CustomCell
        {
            int eventId;
            CalendarDayView parent;
            /// <summary>
            /// Expression-bodied, so every read builds a new layout. 24*30 matches Grid.RowHeight,
            /// and the white background shows above and below the event block.
            /// </summary>
            protected StackLayout StackLayout => new StackLayout() { Orientation = Orientation.Vertical, HorizontalContentAlignment = HorizontalAlignment.Stretch, BackgroundColor = ColorHelper.White, Height = 24*30 };

            private NavigationService navigationService = new NavigationService();

            public CalendarDayCell(CalendarDayView parent, int eventId) 
            {
                this.parent = parent;
                this.eventId = eventId;
            }

            /// <summary>
            /// Rebuilds the layout on each call. It clears the old items, finds the first event in
            /// parent.Day.Events whose id equals eventId, draws it and returns. With no match the
            /// layout stays empty.
            /// </summary>
            protected override void OnConfigureCell(CellEventArgs args, Control control)
            {
                if (control is StackLayout layout)
                {
                    layout.Items.Clear();

                    foreach (var evt in parent.Day.Events)
                    {
                        if (evt.id == eventId)
                        {
                            Label label = new Label { Font = FormHelper.SansProRegular, TextColor = ColorHelper.White, Wrap = WrapMode.None, Style = "whitetext" };
                            Label label2 = new Label { Font = FormHelper.SansProRegular, TextColor = ColorHelper.White, Style = "whitetext" };

                            // CdeskDark and empty label text remain for types other than R, T and
                            // C.
                            Color background = ColorHelper.CdeskDark;
                            switch (evt.type)
                            {
                                case "R": 
                                    background = ColorHelper.CdeskOrange; 
                                    label.Text = "R-" + evt.num + ": " + evt.name;
                                    label2.Text = DateTimeHelper.OnlyTime(evt.start_date);                                    
                                    break;
                                // Tasks show an interval computed for the selected date instead of
                                // the plain start time.
                                case "T": background = ColorHelper.DiscussionBlue; label.Text = "T-" + evt.num + ": " + evt.name; label2.Text = CalendarBaseCell.GetTaskTimeInterval(evt, parent.SelectedDate); break;
                                case "C": background = ColorHelper.DiscussionGreen; label.Text = "C-" + evt.num + ": " + evt.name; label2.Text = DateTimeHelper.OnlyTime(evt.start_date); break;
                            }

                            StackLayout stackLayout = new StackLayout() 
                            { 
                                ToolTip = label.Text + "\n" + label2.Text,
                                BackgroundColor = background, 
                                Style = "calendar", 
                                Orientation = Orientation.Vertical, 
                                Tag = 2, 
                                Items = { label, label2 } 
                            };

                            // Marks the press handled, then dispatches on type. The alternate
                            // button shows the item's context menu, whose callback refreshes this
                            // view; any other button opens the item's detail panel modally.
                            stackLayout.MouseDown += async (sender, e) => 
                            {
                                e.Handled=true;
                                switch (evt.type)
                                {
                                    case "R": 
                                        if (e.Buttons == MouseButtons.Alternate)
                                        {
                                            RequestContextMenu.Show(PrilatixRepository.GetItem<Request>(evt.id), () => { parent.Refresh(null); }, parent);
                                        }
                                        else
                                        {
                                            var panel = new RequestDetailPanel(evt.id, "", "");
                                            await navigationService.NavigateToObjectModal<Request>(panel);
                                        }                                       
                                        break;
                                    case "T":
                                        if (e.Buttons == MouseButtons.Alternate)
                                        {
                                            TaskContextMenu.Show(PrilatixRepository.GetItem<Prilatix.Task>(evt.id), () => { parent.Refresh(null); }, parent);
                                        }
                                        else
                                        {
                                            var panel2 = new TaskDetailPanel(evt.id, TaskDetailPanel.TaskLink.None);
                                            await navigationService.NavigateToObjectModal<Prilatix.Task>(panel2);
                                        }
                                        break;
                                    case "C":
                                        if (e.Buttons == MouseButtons.Alternate)
                                        {
                                            ContractContextMenu.Show(PrilatixRepository.GetItem<Contract>(evt.id), () => { parent.Refresh(null); }, parent);
                                        }
                                        else
                                        {
                                            var panel3 = new ContractDetailPanel(evt.id);
                                            await navigationService.NavigateToObjectModal<Contract>(panel3);
                                        }
                                        break;
                                }
                            };                                                    

                            // Bounds of the selected day used to clip the event: midnight and
                            // 23:59:59.
                            DateTime startDate = new DateTime(parent.SelectedDate.Year, parent.SelectedDate.Month, parent.SelectedDate.Day, 0, 0, 0);
                            DateTime endDate = new DateTime(parent.SelectedDate.Year, parent.SelectedDate.Month, parent.SelectedDate.Day, 23, 59, 59);

                            // Half a pixel per minute maps 1440 minutes onto the 720-pixel cell.
                            // The minutes are truncated to int before the integer halving.
                            // Example: a start at 09:30 is 570 minutes after midnight, giving 285
                            // pixels of top padding; a start at or before midnight gives 0.
                            int startMarginMinutes;
                            if (startDate < evt.start_date)
                            {
                                startMarginMinutes = (int)(evt.start_date - startDate).TotalMinutes / 2;
                            }
                            else
                                startMarginMinutes = 0;


                            // Example: an end at 17:00 leaves 419.98 minutes to 23:59:59, which is
                            // truncated to 419 and halved to 209 pixels. An event ending at or
                            // after 23:59:59 gets 0, so an event running past today fills the rest
                            // of the cell.
                            int endMarginMinutes;
                            if (endDate > evt.end_date)
                            {
                                endMarginMinutes = (int)(endDate - evt.end_date).TotalMinutes / 2;
                            }
                            else
                                endMarginMinutes = 0;

                            layout.Padding = new Padding(0, startMarginMinutes, 0, endMarginMinutes);

                            
                            // Expand makes the block fill the height left between the top and
                            // bottom padding.
                            layout.Items.Add(new StackLayoutItem() { Expand = true, Control = stackLayout });

                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// Returns a new StackLayout from the property for each created cell; OnConfigureCell
            /// fills it.
            /// </summary>
            protected override Control OnCreateCell(CellEventArgs args)
            {
                base.OnCreateCell(args);

                return StackLayout;
            }
        }

        /// <summary>
        /// Time-axis cell: 24 blocks of 30 pixels labelled 00:00 to 23:00 with two-digit hours,
        /// adding up to the 720-pixel row.
        /// </summary>
        public class CalendarRowHeader : CustomCell
        {
            CalendarBaseView parent;
            public CalendarRowHeader(CalendarBaseView parent)
            {
                this.parent = parent;            
            }

            protected override Control OnCreateCell(CellEventArgs args)
            {
                base.OnCreateCell(args);

                StackLayout stackLayout = new StackLayout { Orientation = Orientation.Vertical };

                for (int i = 0; i < 24; i++)
                {
                    StackLayout column = new StackLayout()
                    {
                        Height = 30,
                        Items =
                        {
                             new Label()
                            {
                                Text = i.ToString("D2") + ":00",
                                TextColor = ColorHelper.CdeskDark
                            },
                        }
                    };

                    stackLayout.Items.Add(column);
                }

                return stackLayout;
            }
        }

        /// <summary>
        /// Pairs an hour of the day with a list of calendar events.
        /// </summary>
        public class DayTimeEvent
        {
            public List<CalendarManager.CalendarEvent> Events { get; set; }
            public int Hour { get; set; }
            public DayTimeEvent()
            {

            }
        }
    }
}
