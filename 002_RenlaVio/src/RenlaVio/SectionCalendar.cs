/*
 * Shows a calendar page that switches between day, week and month views of one shared
 * SelectedDate. A radio list picks the mode, and its change handler swaps the third item of the
 * inner stack layout to the matching view and then calls Refresh. Refresh copies SelectedDate into
 * all three views but reloads only the visible one. The arrow, Today and date-picker buttons move
 * SelectedDate and then call Refresh too. Most child controls are built lazily by their properties
 * on first access, and a month reload shows a spinner overlay that the view's completion callback
 * hides again.
 */
using System;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    public class SectionCalendar : Panel
    {
        private StackLayoutItem _calendarLayoutItem;
        private CalendarDayView _dayView;
        private StackLayout _layout;
        private Label _listingTitle;
        private CalendarMonthView _monthView;
        private Button _pickDateButton;
        private PixelLayout _pixelLayout;
        private RadioButtonList _radioGroup;
        private StackLayout _root;
        private Spinner _spinner;
        private Label _spinnerMsg;
        private StackLayout _tabLayout;
        private StackLayout _titleLayout;
        private CalendarWeekView _weekView;

        /// <summary>
        /// SelectedDate must be set before Content = Root, because building Root reaches MonthView,
        /// which takes SelectedDate in its constructor. The closing Refresh creates the day and
        /// week views. Because the radio list starts on "month", it also sets the title from the
        /// month view.
        /// </summary>
        public SectionCalendar()
        {
            BackgroundColor = ColorHelper.White;
            SelectedDate = DateTime.Now;
            Content = Root;
            Refresh();
        }

        public string TabIconPath => "RenlaVio.Resources.fa_black.small.calendar.png";

        /// <summary>
        /// Slot that holds whichever view is active. It is the third item of Layout, and the radio
        /// handler removes it and adds it back after changing its Control. It starts on MonthView
        /// to match the radio list's initial key.
        /// </summary>
        protected StackLayoutItem CalendarLayoutItem
        {
            get
            {
                if (_calendarLayoutItem == null)
                    _calendarLayoutItem = new StackLayoutItem
                    {
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Control = MonthView,
                        Expand = true
                    };

                return _calendarLayoutItem;
            }
        }

        /// <summary>
        /// Vertical stack under the title: tab bar, spinner overlay, then the expanding calendar
        /// item. The order matters because the radio handler removes index 2 on the assumption that
        /// it holds the calendar item.
        /// </summary>
        protected StackLayout Layout
        {
            get
            {
                if (_layout == null)
                    _layout = new StackLayout
                    {
                        Orientation = Orientation.Vertical,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Stretch,
                        Padding = new Padding(10),
                        Spacing = 5,
                        BackgroundColor = ColorHelper.CdeskDark,
                        Items =
                        {
                            TabLayout, PixelLayout, CalendarLayoutItem
                        }
                    };

                return _layout;
            }
        }

        /// <summary>
        /// The translated text set here is only the first value; each Refresh replaces it with the
        /// active view's SectionTitle.
        /// </summary>
        protected Label ListingTitle
        {
            get
            {
                if (_listingTitle == null)
                    _listingTitle = new Label
                    {
                        BackgroundColor = ColorHelper.CdeskOrange,
                        TextColor = ColorHelper.White,
                        Font = FormHelper.SectionTitleFont,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextAlignment = TextAlignment.Left,
                        Style = "whitetext",
                        Text = Language.Translate("req_calendar_section")
                    };

                return _listingTitle;
            }
        }

        /// <summary>
        /// Top-level content: the fixed-height title strip above Layout, which takes all remaining
        /// height.
        /// </summary>
        protected StackLayout Root
        {
            get
            {
                if (_root == null)
                    _root = new StackLayout
                    {
                        Orientation = Orientation.Vertical,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        BackgroundColor = ColorHelper.CdeskDark,
                        Items =
                        {
                            TitleLayout,
                            new StackLayoutItem {Control = Layout, Expand = true}
                        }
                    };

                return _root;
            }
        }

        /// <summary>
        /// Tab bar: the mode radio list is centred in an expanding cell. It is followed by a
        /// right-aligned strip of back, Today, separator, pick-date and forward buttons, with 20
        /// pixels of right padding.
        /// </summary>
        protected StackLayout TabLayout
        {
            get
            {
                if (_tabLayout == null)
                    _tabLayout = new StackLayout
                    {
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        Orientation = Orientation.Horizontal,
                        Items =
                        {
                            new StackLayoutItem
                            {
                                Control = new StackLayout
                                {
                                    VerticalContentAlignment = VerticalAlignment.Center,
                                    HorizontalContentAlignment = HorizontalAlignment.Center,
                                    Items = {RadioGroup}
                                },
                                Expand = true
                            },
                            new StackLayout
                            {
                                Orientation = Orientation.Horizontal,
                                VerticalContentAlignment = VerticalAlignment.Center,
                                HorizontalContentAlignment = HorizontalAlignment.Right,
                                Spacing = 10,
                                Padding = new Padding(0, 0, 20, 0),
                                Items =
                                {
                                    new Button((sender, e) => LeftArrowClicked())
                                    {
                                        Image = Bitmap.FromResource("RenlaVio.Resources.fa.small.arrow-left.png"),
                                        ImagePosition = ButtonImagePosition.Overlay,
                                        BackgroundColor = ColorHelper.CdeskDark,
                                        Tag = 2,
                                        Style = "rounded",
                                        Height = 25
                                    },
                                    new Button((sender, e) => TodayClicked())
                                    {
                                        Text = Language.Translate("prilatix_default_today"),
                                        TextColor = ColorHelper.White,
                                        BackgroundColor = ColorHelper.CdeskDark,
                                        Tag = 2,
                                        Style = "rounded",
                                        Height = 25
                                    },
                                    new Panel
                                    {
                                        BackgroundColor = ColorHelper.White,
                                        Height = 25,
                                        Width = 1
                                    },
                                    PickDateButton,
                                    new Button((sender, e) => RightArrowClicked())
                                    {
                                        Image = Bitmap.FromResource("RenlaVio.Resources.fa.small.arrow-right.png"),
                                        ImagePosition = ButtonImagePosition.Overlay,
                                        BackgroundColor = ColorHelper.CdeskDark,
                                        Tag = 2,
                                        Style = "rounded",
                                        Height = 25
                                    }
                                }
                            }
                        }
                    };

                return _tabLayout;
            }
        }

        /// <summary>
        /// Created with the date that is current at first access, which is the constructor's
        /// Refresh; later dates arrive through Refresh assigning SelectedDate.
        /// </summary>
        private CalendarDayView DayView
        {
            get
            {
                if (_dayView == null)
                    _dayView = new CalendarDayView(SelectedDate);

                return _dayView;
            }
        }

        /// <summary>
        /// When a day is picked in the month grid, the callback stores that date and sets the radio
        /// key to "day". The key change fires the radio handler, which swaps in DayView and
        /// refreshes it with the new date.
        /// </summary>
        private CalendarMonthView MonthView
        {
            get
            {
                if (_monthView == null)
                    _monthView = new CalendarMonthView(SelectedDate)
                    {
                        SwitchToDayView = obj =>
                        {
                            SelectedDate = obj;
                            RadioGroup.SelectedKey = "day";
                        }
                    };

                return _monthView;
            }
        }

        private Button PickDateButton
        {
            get
            {
                if (_pickDateButton == null)
                    _pickDateButton = new Button((sender, e) => PickDate())
                    {
                        Text = Language.Translate("prilatix_default_date"),
                        TextColor = ColorHelper.White,
                        BackgroundColor = ColorHelper.CdeskDark,
                        Tag = 2,
                        Style = "rounded",
                        Height = 25
                    };

                return _pickDateButton;
            }
        }

        /// <summary>
        /// Overlay for the loading spinner, sized to the main form when first built. The spinner's
        /// x is half the form width minus 50, which centres its 100-pixel box. For a 1200 by 800
        /// form the spinner sits at (550, 250) and the message at (550, 230). PrilatixForm.Main
        /// must already exist when this is first read.
        /// </summary>
        private PixelLayout PixelLayout
        {
            get
            {
                if (_pixelLayout == null)
                {
                    _pixelLayout = new PixelLayout {Size = PrilatixForm.Main.Size};
                    _pixelLayout.Add(Spinner, PrilatixForm.Main.Size.Width / 2 - 50,PrilatixForm.Main.Size.Height / 2 - 150);
                    _pixelLayout.Add(SpinnerMsg, PrilatixForm.Main.Size.Width / 2 - 50,PrilatixForm.Main.Size.Height / 2 - 170);
                }

                return _pixelLayout;
            }
        }

        private RadioButtonList RadioGroup
        {
            get
            {
                if (_radioGroup == null)
                {
                    _radioGroup = new RadioButtonList
                    {
                        Spacing = new Size(20, 5),
                        TextColor = ColorHelper.White
                    };
                    _radioGroup.Items.Add(Language.Translate("prilatix_default_day"), "day");
                    _radioGroup.Items.Add(Language.Translate("prilatix_default_week"), "week");
                    _radioGroup.Items.Add(Language.Translate("prilatix_default_month"), "month");
                    // The initial key is set before the handler below is attached, so this default
                    // does not trigger a view swap while Layout is still being built.
                    _radioGroup.SelectedKey = "month";
                    _radioGroup.SelectedKeyChanged += (sender, e) =>
                    {
                        // Index 2 is CalendarLayoutItem; it is removed, given its new Control and
                        // added back at the end. A key outside the three cases leaves the previous
                        // control in place.
                        Layout.Items.RemoveAt(2);
                        switch (_radioGroup.SelectedKey)
                        {
                            case "day":
                                CalendarLayoutItem.Control = DayView;
                                break;
                            case "week":
                                CalendarLayoutItem.Control = WeekView;
                                break;
                            case "month":
                                CalendarLayoutItem.Control = MonthView;
                                break;
                        }

                        Layout.Items.Add(CalendarLayoutItem);
                        // Refresh runs after the swap so the newly shown view gets the current
                        // date and title.
                        Refresh();
                    };
                }

                return _radioGroup;
            }
        }

        /// <summary>
        /// The single date that all three views follow. The arrows move it by a day, a week or a
        /// month depending on the mode.
        /// </summary>
        private DateTime SelectedDate { get; set; }

        private Spinner Spinner
        {
            get
            {
                if (_spinner == null)
                {
                    _spinner = new Spinner {Size = new Size(100, 100), Enabled = true, Style = "unified"};
                }

                return _spinner;
            }
        }

        private Label SpinnerMsg
        {
            get
            {
                if (_spinnerMsg == null)
                {
                    _spinnerMsg = new Label
                    {
                        Font = FormHelper.SansProRegular, 
                        Text = "Loading",
                        TextColor = ColorHelper.White,
                        Size = new Size(100, 100),
                        TextAlignment = TextAlignment.Center,
                        Enabled = true
                    };
                }

                return _spinnerMsg;
            }
        }

        /// <summary>
        /// Title strip holding ListingTitle, kept at 30 pixels high with 20 pixels of padding on
        /// each side.
        /// </summary>
        private StackLayout TitleLayout
        {
            get
            {
                if (_titleLayout == null)
                    _titleLayout = new StackLayout
                    {
                        Orientation = Orientation.Vertical,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Stretch,
                        MinimumSize = new Size(1, 30),
                        Height = 30,
                        Padding = new Padding(20, 0, 20, 0),
                        BackgroundColor = ColorHelper.CdeskOrange,
                        Items = {new StackLayoutItem {Control = ListingTitle, Expand = true}}
                    };

                return _titleLayout;
            }
        }

        /// <summary>
        /// Same jump to the day view as the callback in MonthView: store the date, then switch the
        /// radio key.
        /// </summary>
        private CalendarWeekView WeekView
        {
            get
            {
                if (_weekView == null)
                    _weekView = new CalendarWeekView(SelectedDate)
                    {
                        SwitchToDayView = obj =>
                        {
                            SelectedDate = obj;
                            RadioGroup.SelectedKey = "day";
                        }
                    };

                return _weekView;
            }
        }

        /// <summary>
        /// Does nothing unless the spinner is visible, so repeated calls have no further effect.
        /// Collapsing PixelLayout to 0 by 0 gives its space back to the calendar below it. Any
        /// exception thrown while changing the controls is swallowed.
        /// </summary>
        protected void HideProgressBar()
        {
            try
            {
                if (Spinner.Visible)
                {
                    PixelLayout.Size = new Size(0, 0);
                    Spinner.Visible = false;
                    SpinnerMsg.Visible = false;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Acts only when the spinner is hidden. The overlay takes MonthView's size because Refresh
        /// calls this only in month mode. Exceptions are swallowed, as in HideProgressBar.
        /// </summary>
        protected void ShowProgressBar()
        {
            try
            {
                if (Spinner.Visible == false)
                {
                    PixelLayout.Size = MonthView.Size;
                    Spinner.Visible = true;
                    SpinnerMsg.Visible = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Steps back by one unit of the active mode. AddMonths keeps the day number where it can
        /// and clamps it otherwise, so 31 March goes back to 28 or 29 February.
        /// </summary>
        private void LeftArrowClicked()
        {
            switch (RadioGroup.SelectedKey)
            {
                case "day":
                    SelectedDate = SelectedDate.AddDays(-1);
                    break;
                case "week":
                    SelectedDate = SelectedDate.AddDays(-7);
                    break;
                case "month":
                    SelectedDate = SelectedDate.AddMonths(-1);
                    break;
            }

            Refresh();
        }

        /// <summary>
        /// Opens a borderless form holding a date picker just below the pick-date button. The
        /// button's location is converted to screen coordinates through its parent, and the
        /// button's height is added to Y. Show opens the form without blocking, so this method
        /// returns at once.
        /// </summary>
        private void PickDate()
        {
            var pos = PickDateButton.LogicalParent.PointToScreen(PickDateButton.Location);
            var calendar = new DateTimePicker
            {
                Mode = DateTimePickerMode.Date,
                Value = SelectedDate,
                TextColor = ColorHelper.White,
                Style = "dark"
            };
            var dialog = new Form
            {
                WindowStyle = WindowStyle.None,
                BackgroundColor = ColorHelper.CdeskDark,
                Content = calendar,
                Location = new Point((int)pos.X, (int)(pos.Y + PickDateButton.Height)),
                Style = "dark"
            };

            // Picking a date stores it, or keeps the current date if the value is null. It then
            // refreshes the active view and closes the form.
            calendar.ValueChanged += (sender, e) =>
            {
                SelectedDate = calendar.Value ?? SelectedDate;
                Refresh();

                dialog.Close();
            };
            
            dialog.Style = "closeOnOutside";
            dialog.ShowActivated = true;

            dialog.Show();
        }

        /// <summary>
        /// All three views get the date, so a later mode switch already shows it, but only the
        /// active view reloads. Only the month reload shows the spinner, and HideProgressBar is
        /// passed as its completion callback. An unknown key changes nothing beyond the views'
        /// dates.
        /// </summary>
        private void Refresh()
        {
            DayView.SelectedDate = SelectedDate;
            MonthView.SelectedDate = SelectedDate;
            WeekView.SelectedDate = SelectedDate;

            switch (RadioGroup.SelectedKey)
            {
                case "day":
                    ListingTitle.Text = DayView.SectionTitle;
                    DayView.Refresh();
                    break;
                case "week":
                    ListingTitle.Text = WeekView.SectionTitle;
                    WeekView.Refresh();
                    break;
                case "month":
                    ShowProgressBar();
                    ListingTitle.Text = MonthView.SectionTitle;
                    MonthView.Refresh(() => HideProgressBar());
                    break;
            }
        }

        /// <summary>
        /// Mirror of LeftArrowClicked: one day, seven days or one calendar month forward. For
        /// example, 31 January moves to the last day of February.
        /// </summary>
        private void RightArrowClicked()
        {
            switch (RadioGroup.SelectedKey)
            {
                case "day":
                    SelectedDate = SelectedDate.AddDays(1);
                    break;
                case "week":
                    SelectedDate = SelectedDate.AddDays(7);
                    break;
                case "month":
                    SelectedDate = SelectedDate.AddMonths(1);
                    break;
            }

            Refresh();
        }

        /// <summary>
        /// Resets to the current date and time but keeps the selected mode.
        /// </summary>
        private void TodayClicked()
        {
            SelectedDate = DateTime.Now;
            Refresh();
        }
    }
}
