/*
 * Supplies a company summary cell from its row item. The inherited Binding resolves the Company,
 * and the ConverterParameter names the slot to fill: id, header, title, data1, data2, name, date1,
 * date2, their colors, or num. The title slot shows the legal form's display text, looked up in a
 * dictionary built once from the enum manager. A non-company value or an unknown slot returns
 * null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using Prilatix;
using Eto.Forms;
using ValroRo;

namespace RenlaVio.Win
{
    public class CompanyCell : ObjectCell
    {
        private Dictionary<string, string> _legalForms;
        private Dictionary<string, string> LegalForms
        {
            get
            {
                // Built on first access only. Entries whose id is not a string, or whose id
                // repeats an earlier one, throw in the cast or in Add and are skipped, so the
                // first occurrence wins.
                if(_legalForms == null)
                {
                    List<InovaObject> list = EnumManager.CompanyLegalForms("", false);
                    _legalForms = new Dictionary<string, string>();
                    foreach (InovaObject legal in list)
                    {
                        try
                        {
                            _legalForms.Add((string)legal.id, legal.value);
                        }
                        catch { }
                    }
                }
                return _legalForms;
            }
        }
        public CompanyCell(Func<IIndirectBinding<object>> binding) : base(binding)
        {
        }
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var company = Binding.Invoke().GetValue(value) as Company;
            if (company != null)
            {
                switch (parameter as string)
                {
                    case "id": return company.id;
                    case "header": return company.NormalizedName;
                    case "title":
                        try
                        {
                            // A legal value missing from the dictionary, or null, throws and is
                            // shown as an empty string.
                            return LegalForms[company.legal];
                        }
                        catch 
                        {
                            return "";
                        }
                    case "data1": return company.country;
                    case "data2": return company.zip;
                    case "name":return company.name;
                    case "date1": return company.city;
                    // The color slots always return the inherited normal color, since companies
                    // have no deadlines.
                    case "date1_color": return _normalColor;
                    case "date2": return company.street;
                    case "date2_color": return _normalColor;
                    case "num":return "";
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
