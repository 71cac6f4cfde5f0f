/*
 * Maps log entries to the text and colour values that a list cell shows. Convert takes the row's
 * PrilatixLog through the base class's Binding accessor and answers per ConverterParameter key.
 * The message becomes the header, text becomes the title, and the timestamp is split into a date
 * cell and a time cell.
 */
using System;
using Prilatix;

namespace RenlaVio.Win
{
    public class LogCell : ObjectCell
    {
        public LogCell(Func<Eto.Forms.IIndirectBinding<object>> binding) : base(binding)
        {
        }

        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A row that is not a PrilatixLog, or a key not listed below, returns null rather than
            // the empty string.
            var log = Binding.Invoke().GetValue(value) as PrilatixLog;
            if (log != null)
            {
                switch (parameter as string)
                {
                    case "id":
                        return log.id;

                    case "header":
                        return log.message;

                    case "title":
                        return log.text;

                    case "data1":
                        return "";

                    case "data2":
                        return "";

                    case "name":
                        return "";

                    case "date1":
                        // Year 1 is the year of a default DateTime, so a log with an unset time
                        // shows blank date and time cells.
                        if (log.time.Year != 1)
                        {
                            return DateTimeHelper.OnlyDate(log.time);
                        }

                        return "";

                    case "date2":
                        if (log.time.Year != 1)
                        {
                            return DateTimeHelper.OnlyTime(log.time);
                        }

                        return "";

                    case "date1_color":
                        return _normalColor;

                    case "date2_color":
                        return _normalColor;
                }
            }

            return null;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
