/*
 * Supplies a discussion summary cell. The inherited Binding resolves the Discussion, and each
 * ConverterParameter slot is mapped to a field. The post text is HTML-converted for the title and
 * name, and the insert date is split into a date part and a time part. Slots without a case,
 * including num, and non-discussion values return null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Prilatix;
using Eto.Forms;

namespace RenlaVio.Win
{
    public class DiscussionCell : ObjectCell
    {
        public DiscussionCell(Func<IIndirectBinding<object>> binding): base(binding)
        {
        }
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var discussion = Binding.Invoke().GetValue(value) as Discussion;
            if (discussion != null)
            {
                switch (parameter as string)
                {
                    case "id": return discussion.id;
                    // A discussion without a parent request shows an empty header.
                    case "header": if(discussion.Request == null)
                        {
                            return "";
                        }
                        return discussion.Request.Header;
                    case "title": return  StringUtils.HtmlConvert(discussion.post_text).TrimStart();
                    case "data1": return discussion.company_name;
                    case "data2":return discussion.user_name;
                    // The null-conditional TrimStart lets a null conversion result come back as
                    // null.
                    case "name": string t = StringUtils.HtmlConvert(discussion.post_text); t = t?.TrimStart(); return t as string;
                    case "date1": 
                        // Year 1 marks an unset insert date (the DateTime default), shown as
                        // empty.
                        if(discussion.insert_date.Year == 1)
                        {
                            return "";
                        }
                        return DateTimeHelper.OnlyDate(discussion.insert_date);
                    case "date2":
                        if (discussion.insert_date.Year == 1)
                        {
                            return "";
                        }
                        // date2 shows only the time of the same insert date whose date part fills
                        // date1.
                        return DateTimeHelper.OnlyTime(discussion.insert_date);
                }
            }
            return null;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
