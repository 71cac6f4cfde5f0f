/*
 * Supplies a contract summary cell. The inherited Binding resolves the Contract, and each
 * ConverterParameter slot is mapped to a contract field or a formatted value. Slots with nothing
 * to show return empty strings, and unknown slots or non-contract values return null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Prilatix;
using Eto.Forms;

namespace RenlaVio.Win
{
    public class ContractCell : ObjectCell
    {
        
        public ContractCell(Func<IIndirectBinding<object>> binding) : base(binding)
        {

        }
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var contract = Binding.Invoke().GetValue(value) as Contract;
            if (contract != null)
            {
                switch (parameter as string)
                {
                    case "id":
                        return contract.id;
                    case "header":
                        // Joins number and title; rc_num "17" with rc_title "Service" gives "17:
                        // Service".
                        return contract.rc_num + ": " + contract.rc_title;
                    case "title":
                        return "";
                    case "data1":
                        return contract.company_name;
                    case "data2":
                        return contract.solver_name;
                    case "name":
                        return "";
                    case "date1":
                        // Year 1 means the due date was never set (the DateTime default), so the
                        // slot stays empty instead of showing that placeholder date.
                        if (contract.est_due_date.Year == 1)
                        {
                            return "";
                        }
                        return DateTimeHelper.OnlyDate(contract.est_due_date);
                    // Both date slots show the same estimated due date, date part only.
                    case "date2":
                        if (contract.est_due_date.Year == 1)
                        {
                            return "";
                        }
                        return DateTimeHelper.OnlyDate(contract.est_due_date);
                    case "num":
                        return contract.rc_num;
                    default:
                        return null;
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
