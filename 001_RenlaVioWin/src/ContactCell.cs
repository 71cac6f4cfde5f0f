/*
 * Supplies a contact summary cell. The inherited Binding resolves the Contact, and each
 * ConverterParameter slot is mapped to one contact field; a non-contact value or an unknown slot
 * returns null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Prilatix;
using Eto.Forms;

namespace RenlaVio.Win
{
    public class ContactCell : ObjectCell
    {
        public ContactCell(Func<IIndirectBinding<object>> binding) : base(binding)
        {
        }
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var contact = Binding.Invoke().GetValue(value) as Contact;
            if (contact != null)
            {
                switch (parameter as string)
                {
                    case "id": return contact.id;
                    // The full name fills both the header and the name slot, and the company name
                    // serves as the title.
                    case "header": return contact.fullname;
                    case "title": return contact.company_name;
                    case "data1": return contact.country;
                    case "data2": return contact.zip;
                    case "name": return contact.fullname;
                    case "date1": return contact.city;
                    // Contacts carry no deadline, so both color slots always return the inherited
                    // normal color.
                    case "date1_color": return _normalColor;
                    case "date2": return contact.street;
                    case "date2_color": return _normalColor;
                    case "num": return "";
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
