/*
 * Maps an Announcement, read from the row through the inherited Binding, to a display value chosen
 * by a string key in the converter parameter; only one-way conversion is supported.
 */
using Prilatix;
using System;
using Eto.Wpf.Forms;

namespace RenlaVio.Win
{
    public class AnnoCell : ObjectCell
    {
        public AnnoCell(Func<Eto.Forms.IIndirectBinding<object>> binding) : base(binding) { }
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var op = Binding.Invoke().GetValue(value) as Announcement;
            if (op != null)
            {
                var param = parameter as string;
                if (param != null)
                {
                    switch (param)
                    {
                        case "id": return op.id;
                        case "header": return op.title;
                        case "title": return Prilatix.StringUtils.HtmlConvert(op.description);
                        case "data1": return "";
                        case "data2": return op.user_name;
                        case "name": return op.title;
                        // A year of 1 is what a default DateTime holds, so an unset start or end
                        // date shows as an empty string instead of a formatted date.
                        case "date1": return op.start_date.Year == 1 ? "" : DateTimeHelper.DateWithTime(op.start_date);
                        case "date2": return op.end_date.Year == 1 ? "" : DateTimeHelper.DateWithTime(op.end_date);
                    }
                }
            }
            // Reached for rows that are not an Announcement, for missing or non-string parameters
            // and for unknown keys.
            return null;
        }
        public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
