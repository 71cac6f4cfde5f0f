/*
 * Renders the calendar as one Monday-to-Sunday week by reusing the month view with a single row of
 * seven columns. The title and the day data both find the week the same way: they shift
 * SelectedDate back to the Monday of its week, and ParseWeek fills the one row with seven
 * consecutive dates. Each day column is a CalendarWeekCell. Its ConfigureEvent turns a calendar
 * event into a coloured block with a title and a time. A click on the block opens a context menu
 * or a modal detail panel, depending on the mouse button.
 */
using System;
using System.Collections.Generic;
using Prilatix;
using static Prilatix.CalendarManager;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    public class CalendarWeekView : CalendarMonthView
    {
        public override string SectionTitle
        {
            get
            {
                // Maps DayOfWeek so Monday is 0 and Sunday is 6. A Sunday gives (0 + 6) % 7 = 6,
                // so start steps back six days to the preceding Monday; a Monday gives 0 and stays
                // put.
                var dayOfWeek = ((int)SelectedDate.DayOfWeek + 6) % 7;
                var start     = SelectedDate.AddDays(-dayOfWeek);
                var end       = start.AddDays(6);
                // Only the day numbers of the first and last day are shown. Month and year come
                // from SelectedDate, so a week that spans two months is labelled with the selected
                // day's month.
                return start.ToString("dd.") + " - " + end.ToString("dd.") + " " + SelectedDate.ToString("MMMM yyyy");
            }
        }

        /// <summary>
        /// Seven columns and one row turn the inherited grid into a single week strip, matching the
        /// one-element list that GetDays returns.
        /// </summary>
        protected override int ColumnCount => 7;

        protected override int RowCount => 1;

        public CalendarWeekView(DateTime dateTime)
         : base(dateTime)
        {
        }

        /// <summary>
        /// Used in place of the month cell, so every column draws its events with the week-cell
        /// settings and the ConfigureEvent below.
        /// </summary>
        protected override CalendarBaseView.CalendarBaseCell CreateCell(CalendarBaseView calendar, DayOfWeek dayOfWeek)
        {
            return new CalendarWeekCell(calendar, dayOfWeek);
        }

        /// <summary>
        /// The year, month and day arguments are not read. The week is always computed from
        /// SelectedDate with the same Monday shift as SectionTitle, so the title and the cells
        /// cover the same seven days.
        /// </summary>
        protected override List<CalendarBaseView.WeekData> GetDays(int year, int month, int day)
        {
            var dayOfWeek = ((int)SelectedDate.DayOfWeek + 6) % 7;
            var start     = SelectedDate.AddDays(-dayOfWeek);

            return new List<CalendarBaseView.WeekData> { ParseWeek(start) };
        }

        /// <summary>
        /// Builds the view's one row by giving each weekday slot start plus i days; with start on a
        /// Monday, i = 0 is that Monday and i = 6 the following Sunday. The Mon value set in the
        /// initializer is replaced by case 0.
        /// </summary>
        CalendarBaseView.WeekData ParseWeek(DateTime start)
        {
            var weekData = new CalendarBaseView.WeekData
                           {
                               Mon = new CalendarBaseView.WeekData.Details { DateTime = start }
                           };

            for (int i = 0; i < 7; i++)
            {
                switch (i)
                {
                    case 0:
                        weekData.Mon = new CalendarBaseView.WeekData.Details { DateTime = start.AddDays(i) };
                        break;
                    case 1:
                        weekData.Tue = new CalendarBaseView.WeekData.Details { DateTime = start.AddDays(i) };
                        break;
                    case 2:
                        weekData.Wed = new CalendarBaseView.WeekData.Details { DateTime = start.AddDays(i) };
                        break;
                    case 3:
                        weekData.Thu = new CalendarBaseView.WeekData.Details { DateTime = start.AddDays(i) };
                        break;
                    case 4:
                        weekData.Fri = new CalendarBaseView.WeekData.Details { DateTime = start.AddDays(i) };
                        break;
                    case 5:
                        weekData.Sat = new CalendarBaseView.WeekData.Details { DateTime = start.AddDays(i) };
                        break;
                    case 6:
                        weekData.Sun = new CalendarBaseView.WeekData.Details { DateTime = start.AddDays(i) };
                        break;
                }
            }

            return weekData;
        }

        /// <summary>
        /// Day column cell whose size settings and ConfigureEvent decide how each event is drawn in
        /// the week strip.
        /// </summary>
        public class CalendarWeekCell : CalendarBaseView.CalendarBaseCell
        {
            /// <summary>
            /// -1 is Eto's automatic size, so each event block's height follows its two labels;
            /// ConfigureEvent assigns this value to the block.
            /// </summary>
            protected override int EventViewHeight => -1;

            protected override int EventViewSpacing => 2;

            protected override int MaxEventsPerDay => 15;

            /// <summary>
            /// Each cell owns its own NavigationService, which it uses to open detail panels
            /// modally from event clicks.
            /// </summary>
            NavigationService navigationService = new NavigationService();

            public CalendarWeekCell(CalendarBaseView parent, DayOfWeek dayOfWeek)
             : base(parent, dayOfWeek)
            {
            }

            /// <summary>
            /// Builds one event block: a vertical stack with a single-line title label and a time
            /// label, on a colour chosen by event type. Types R, T and C each get their own colour
            /// and prefix. Any other type keeps the dark default colour and leaves both labels
            /// empty.
            /// </summary>
            protected override Control ConfigureEvent(CalendarEvent item, DateTime currentDay)
            {
                StackLayout stackLayout = new StackLayout
                                          {
                                              Orientation = Orientation.Vertical,
                                              Padding     = new Padding(5, 2)
                                          };

                Label eventTitle = new Label
                                   {
                                       Style = "whitetext",
                                       Font  = FormHelper.SansProRegular,
                                       Wrap  = WrapMode.None
                                   };

                Label eventTime = new Label
                                  {
                                      Style = "whitetext",
                                      Font  = FormHelper.SansProRegular
                                  };

                Color eventColor = ColorHelper.CdeskDark;

                switch (item.type)
                {
                    case "R":
                        eventColor     = ColorHelper.CdeskOrange;
                        // The title is the type letter, the item number and the name; for example,
                        // number 12 named Backup gives "R-12: Backup".
                        eventTitle.Text = "R-" + item.num + ": " + item.name;
                        eventTime.Text  = item.start_date.OnlyTime();
                        break;
                    case "T":
                        eventColor     = ColorHelper.DiscussionBlue;
                        eventTitle.Text = "T-" + item.num + ": " + item.name;
                        // Tasks show an interval computed against currentDay instead of a single
                        // start time.
                        eventTime.Text  = GetTaskTimeInterval(item, currentDay);
                        break;
                    case "C":
                        eventColor     = ColorHelper.DiscussionGreen;
                        eventTitle.Text = "C-" + item.num + ": " + item.name;
                        eventTime.Text  = item.start_date.OnlyTime();
                        break;
                }

                // Titles do not wrap and may be cut off in a narrow column, so the tooltip carries
                // the full text.
                stackLayout.ToolTip = eventTitle.Text;
                stackLayout.MouseDown += async (sender, e) =>
                                         {
                                             // Marks the mouse press as handled so it is not
                                             // processed further.
                                             e.Handled = true;

                                             switch (item.type)
                                             {
                                                 case "R":
                                                     // A right (alternate) click loads the full request
                                                     // from the repository and shows its context menu,
                                                     // passing a callback that refreshes the parent
                                                     // calendar. Any other button opens the request's
                                                     // detail panel as an awaited modal.
                                                     if (e.Buttons == MouseButtons.Alternate)
                                                     {
                                                         var request = PrilatixRepository.GetItem<Prilatix.Request>(item.id);
                                                         RequestContextMenu.Show(request, new Action(() => parent.Refresh()), parent);
                                                     }
                                                     else
                                                     {
                                                         var panel = new RequestDetailPanel(item.id);
                                                         await navigationService.NavigateToObjectModal(panel);
                                                     }

                                                     break;
                                                 // Tasks and contracts follow the same pattern, each
                                                 // with its own type, context menu and detail panel.
                                                 case "T":
                                                     if (e.Buttons == MouseButtons.Alternate)
                                                     {
                                                         var task = PrilatixRepository.GetItem<Prilatix.Task>(item.id);
                                                         TaskContextMenu.Show(task, new Action(() => parent.Refresh()), parent);
                                                     }
                                                     else
                                                     {
                                                         var panel = new TaskDetailPanel(item.id);
                                                         await navigationService.NavigateToObjectModal(panel);
                                                     }

                                                     break;
                                                 case "C":
                                                     if (e.Buttons == MouseButtons.Alternate)
                                                     {
                                                         var contract = PrilatixRepository.GetItem<Prilatix.Contract>(item.id);
                                                         ContractContextMenu.Show(contract, new Action(() => parent.Refresh()), parent);
                                                     }
                                                     else
                                                     {
                                                         var panel = new ContractDetailPanel(item.id);
                                                         await navigationService.NavigateToObjectModal(panel);
                                                     }

                                                     break;
                                             }
                                         };

                // Color is a struct, so the alpha is set on this local copy before it is assigned.
                // Hidden items are drawn at half opacity.
                eventColor.A = item.hidden ? 0.5f : 1f;
                stackLayout.BackgroundColor = eventColor;

                eventTitle.TextColor = ColorHelper.White;
                eventTime.TextColor  = ColorHelper.White;

                stackLayout.Height = EventViewHeight;
                stackLayout.Tag    = 2;
                stackLayout.Style  = "calendar";

                // The title goes above the time because the stack is vertical and lays out items
                // in insertion order.
                stackLayout.Items.Add(eventTitle);
                stackLayout.Items.Add(eventTime);

                return stackLayout;
            }
        }
    }
}
