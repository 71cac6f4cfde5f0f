/*
 * Date picker style covering placeholder text, two style presets, opening the calendar, a
 * temporary DateTime and setting text with an append flag.
 */
using System;

namespace RenlaVio.v2.IStyle
{
    public interface IDatetimePickerStyle
    {
        void PlaceholderText(string text);
        void Style1();
        void Style2();
        void OpenCalendar();

        void SetTempDate(DateTime date);

        void SetText(string text, bool append);
    }
}
