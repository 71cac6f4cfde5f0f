/*
 * Registers six named Eto styles that reach into the Xceed DateTimePicker hosted as the child of a
 * PrilatixDateTimePickerHandler's native control and change it. Each style casts that child and
 * does nothing when it is not a DateTimePicker, so applying a style to a handler with some other
 * child has no effect. "open" and "close" drive the calendar popup and "focus" moves keyboard
 * focus. The other three set layout and button options. "focus" can only land when the picker is
 * focusable, which "datetimepicker2" sets.
 */
using Eto;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Xceed.Wpf.Toolkit;

namespace RenlaVio.Win
{
    /// <summary>
    /// Registers the named Eto styles for PrilatixDateTimePickerHandler. Init must run before any
    /// control asks for one of these style names.
    /// </summary>
    public static class DateTimePickerHandlerStyle
    {
        public static void Init()
        {
            // Opening the popup with AutoCloseCalendar off keeps the calendar shown after a date
            // is picked.
            Eto.Style.Add<PrilatixDateTimePickerHandler>("open", (h) =>
            {

                var picker = h.Control.Child as Xceed.Wpf.Toolkit.DateTimePicker;

                if (picker != null)
                {
                    picker.IsOpen = true;
                    picker.AutoCloseCalendar = false;
                }
            });

            Eto.Style.Add<PrilatixDateTimePickerHandler>("close", (h) =>
            {

                var picker = h.Control.Child as Xceed.Wpf.Toolkit.DateTimePicker;

                if (picker != null)
                {
                    // Only hides the popup; if "open" ran earlier, AutoCloseCalendar stays false.
                    picker.IsOpen = false;
                }
            });

            Eto.Style.Add<PrilatixDateTimePickerHandler>("datetimepicker", (h) =>
            {

                var picker = h.Control.Child as Xceed.Wpf.Toolkit.DateTimePicker;

                if (picker != null)
                {
                    picker.VerticalAlignment = VerticalAlignment.Stretch;
                    picker.HorizontalAlignment = HorizontalAlignment.Stretch;

                    picker.TextAlignment = TextAlignment.Left;

                    picker.VerticalContentAlignment = VerticalAlignment.Center;
                    picker.BorderThickness = new Thickness(0);

                    picker.AutoCloseCalendar = false;
                    picker.ShowDropDownButton = true;

                    picker.ShowButtonSpinner = true;
                    // Shows the up/down spinner on the left of the text. The time part of the
                    // popup also gets a working spinner.
                    picker.ButtonSpinnerLocation = Location.Left;

                    picker.TimePickerShowButtonSpinner = true;
                    picker.TimePickerAllowSpin = true;
                }
            });

            Eto.Style.Add<PrilatixDateTimePickerHandler>("datetimepicker2", (h) =>
            {

                var picker = h.Control.Child as Xceed.Wpf.Toolkit.DateTimePicker;

                if (picker != null)
                {
                    picker.VerticalAlignment = VerticalAlignment.Stretch;
                    picker.HorizontalAlignment = HorizontalAlignment.Stretch;

                    picker.TextAlignment = TextAlignment.Left;
                    
                    picker.BorderThickness = new Thickness(0);

                    picker.ShowDropDownButton = false;

                    // Both the Eto host and the inner picker are made focusable so that a later
                    // "focus" style can move keyboard focus into the picker.
                    h.Control.Focusable = true;
                    picker.Focusable = true;
                }
            });
            Eto.Style.Add<PrilatixDateTimePickerHandler>("focus", (h) =>
            {

                var dtp = h.Control.Child as Xceed.Wpf.Toolkit.DateTimePicker;

                if (dtp != null)
                {
                    // Focus returns false without moving focus when the picker is not focusable or
                    // not shown yet; the result is ignored here.
                    dtp.Focus();
                }
            });

            Eto.Style.Add<PrilatixDateTimePickerHandler>("dark", (h) =>
            {

                var picker = h.Control.Child as Xceed.Wpf.Toolkit.DateTimePicker;

                if (picker != null)
                {
                    picker.VerticalAlignment = VerticalAlignment.Stretch;
                    picker.HorizontalAlignment = HorizontalAlignment.Stretch;

                    picker.TextAlignment = TextAlignment.Left;

                    // This variant has no spinner, only the drop-down button.
                    picker.ShowButtonSpinner = false;
                    picker.ShowDropDownButton = true;
                    // With DisplayDefaultValueOnEmptyText off, an empty field stays empty instead
                    // of showing the default value.
                    picker.DisplayDefaultValueOnEmptyText = false;
                }
            });
        }
    }
}
