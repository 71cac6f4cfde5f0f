/*
 * Turns typed text into a date and time for an Xceed DateTimePicker, trying a fixed list of
 * formats in order and returning the first that parses. A shared handler's TempDate supplies the
 * day when the user types only a time. The application resources supply the control's style. Text
 * that none of the formats accept falls through to the current culture's general parser and then
 * to the base control's own conversion.
 */
using System;
using System.Globalization;

namespace RenlaVio.Win
{
    public class PrilatixDateTimePicker : Xceed.Wpf.Toolkit.DateTimePicker
    {
        /// <summary>
        /// Read on every conversion that gets past the blank-text check, so it must be non-null by
        /// then; the constructor stores it as given.
        /// </summary>
        PrilatixDateTimePickerHandler Handler { get; set; }

        public PrilatixDateTimePicker(PrilatixDateTimePickerHandler handler) : base()
        {
            Handler = handler;
            // The cast to Style yields null if the resource is missing or not a Style, leaving the
            // control without this style.
            this.Style = System.Windows.Application.Current.Resources["DateTimePicker"] as System.Windows.Style;
        }

        protected override DateTime? ConvertTextToValue(string str)
        {
            // Blank or whitespace-only text clears the value rather than falling through to the
            // parsers.
            if (string.IsNullOrWhiteSpace(str))
                return null;

            DateTime temp;

            // Time-only input is accepted only when TempDate holds a real date; year 1 is treated
            // as unset. Example: "14:30" with TempDate 5 March 2024 gives 5 March 2024 14:30:00.
            if (Handler.TempDate != null &&
                Handler.TempDate.Value.Year > 1 &&
                DateTime.TryParseExact(str, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out temp))
                return new DateTime(Handler.TempDate.Value.Year, Handler.TempDate.Value.Month, Handler.TempDate.Value.Day, temp.Hour, temp.Minute, 0);

            if (Handler.TempDate != null &&
                Handler.TempDate.Value.Year > 1 &&
                DateTime.TryParseExact(str, "HH mm", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out temp))
                return new DateTime(Handler.TempDate.Value.Year, Handler.TempDate.Value.Month, Handler.TempDate.Value.Day, temp.Hour, temp.Minute, 0);

            // A lone hour keeps TempDate's day and sets minutes and seconds to zero.
            if (Handler.TempDate != null &&
                Handler.TempDate.Value.Year > 1 &&
                DateTime.TryParseExact(str, "HH", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out temp))
                return new DateTime(Handler.TempDate.Value.Year, Handler.TempDate.Value.Month, Handler.TempDate.Value.Day, temp.Hour, 0, 0);

            // Formats are tried from most to least specific, and the first match wins. The day
            // always comes before the month. Example: "0503202414:30" reads as 5 March 2024 14:30.
            if (DateTime.TryParseExact(str, "ddMMyyyyHH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out temp))
                return temp;

            if (DateTime.TryParseExact(str, "dMyyyyHH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out temp))
                return temp;

            if (DateTime.TryParseExact(str, "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out temp))
                return temp;

            if (DateTime.TryParseExact(str, "d.M.yyyy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out temp))
                return temp;

            if (DateTime.TryParseExact(str, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out temp))
                return temp;

            if (DateTime.TryParseExact(str, "d/M/yyyy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out temp))
                return temp;

            // Formats without a year take the year from the current date.
            if (DateTime.TryParseExact(str, "ddMMHH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out temp))
                return temp;

            if (DateTime.TryParseExact(str, "dMHH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out temp))
                return temp;

            if (DateTime.TryParseExact(str, "dd.MM.HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out temp))
                return temp;

            if (DateTime.TryParseExact(str, "d.M.HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out temp))
                return temp;

            if (DateTime.TryParseExact(str, "dd.MMHH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out temp))
                return temp;

            if (DateTime.TryParseExact(str, "d.MHH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out temp))
                return temp;

            if (DateTime.TryParseExact(str, "dd/MMHH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out temp))
                return temp;

            if (DateTime.TryParseExact(str, "d/MHH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out temp))
                return temp;

            // These date-only forms give midnight on that day.
            if (DateTime.TryParseExact(str, "d M", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out temp))
                return temp;

            if (DateTime.TryParseExact(str, "dd/MM", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out temp))
                return temp;

            if (DateTime.TryParseExact(str, "dd MM", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out temp))
                return temp;

            // This uses the current culture, so the same text can parse differently on machines
            // with different regional settings.
            if (DateTime.TryParse(str, out temp))
                return temp;

            return base.ConvertTextToValue(str);
        }

    }
}
