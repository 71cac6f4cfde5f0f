/*
 * Connects Eto's DateTimePicker to a PrilatixDateTimePicker held in a WPF Border, and adds the
 * IDatetimePickerStyle calls. Value, limits, colours, font and border are read and written on the
 * picker directly. The picker's ValueChanged is forwarded as Eto's value-changed callback. The
 * picker receives this handler when it is constructed. Mode turns into the .NET format string the
 * picker is given.
 */
using System;
using System.Windows.Controls;
using Eto.Forms;
using Eto.Wpf;
using Eto.Wpf.Forms;
using RenlaVio.v2.IStyle;

namespace RenlaVio.Win
{
    /// <summary>
    /// Date and time picker handler: a border holding a PrilatixDateTimePicker, which reads typed
    /// dates day first and applies a bare time to TempDate.
    /// </summary>
    public class PrilatixDateTimePickerHandler : WpfFrameworkElement<Border, DateTimePicker, DateTimePicker.ICallback>, DateTimePicker.IHandler, IDatetimePickerStyle
    {
        readonly PrilatixDateTimePicker picker;
        /// <summary>
        /// Mode and font are kept here so their getters return exactly what was last set.
        /// </summary>
        DateTimePickerMode mode;
        Eto.Drawing.Font font;

        /// <summary>
        /// The date that a time typed alone is applied to.
        /// </summary>
        public DateTime? TempDate { get; set; }

        public PrilatixDateTimePickerHandler()
        {
            picker = new PrilatixDateTimePicker(this);
            // Raises the event for the Eto widget with empty event data, whatever the picker
            // passed.
            picker.ValueChanged += (sender, e) => Callback.OnValueChanged(Widget, EventArgs.Empty);
            Control = new Border { Child = picker };
            // Going through the property rather than the field also sets the format to "d", so a
            // new picker shows dates.
            Mode = DateTimePickerMode.Date;
        }

        public override Eto.Drawing.Color BackgroundColor
        {
            get { return picker.Background.ToEtoColor(); }
            set { picker.Background = value.ToWpfBrush(picker.Background); }
        }

        public DateTime? Value
        {
            get { return picker.Value; }
            set { picker.Value = value; }
        }

        public DateTime MinDate
        {
            // A missing limit reads as DateTime.MinValue or MaxValue, so Eto always gets a date.
            // Setting always stores a concrete limit.
            get { return picker.Minimum ?? DateTime.MinValue; }
            set { picker.Minimum = value; }
        }

        public DateTime MaxDate
        {
            get { return picker.Maximum ?? DateTime.MaxValue; }
            set { picker.Maximum = value; }
        }

        public DateTimePickerMode Mode
        {
            get { return mode; }
            set
            {
                mode = value;
                // Date uses the short date pattern "d" and Time the short time "t". DateTime and
                // any other mode use "g", short date plus short time.
                switch (value)
                {
                    case DateTimePickerMode.Date:
                        picker.FormatString = "d";
                        break;
                    case DateTimePickerMode.Time:
                        picker.FormatString = "t";
                        break;
                    default:
                        picker.FormatString = "g";
                        break;
                }
            }
        }

        public Eto.Drawing.Color TextColor
        {
            get { return picker.Foreground.ToEtoColor(); }
            set { picker.Foreground = value.ToWpfBrush(picker.Foreground); }
        }

        public bool ShowBorder
        {
            // Only the left edge is checked, because the setter writes the same width to all four
            // sides.
            get { return picker.BorderThickness.Left > 0; }
            set { picker.BorderThickness = new System.Windows.Thickness(value ? 1 : 0); }
        }

        public Eto.Drawing.Font Font
        {
            get { return font; }
            set
            {
                font = value;
                picker.SetEtoFont(value);
            }
        }

        public void PlaceholderText(string text)
        {
            picker.Watermark = text;
        }

        /// <summary>
        /// The look of the "datetimepicker" style.
        /// </summary>
        public void Style1()
        {
            Widget.Style = "datetimepicker";
        }

        /// <summary>
        /// The look of the "datetimepicker2" style.
        /// </summary>
        public void Style2()
        {
            Widget.Style = "datetimepicker2";
        }

        public void OpenCalendar()
        {
            picker.IsOpen = true;
        }

        public void SetTempDate(DateTime date)
        {
            TempDate = date;
        }

        public void SetText(string text, bool append)
        {
            // With append, the text goes after what is there: "12." plus "05" gives "12.05". The
            // caret then moves to the end in both cases.
            picker.Text = append ? picker.Text + text : text;
            picker.CaretIndex = picker.Text.Length;
        }
    }
}
