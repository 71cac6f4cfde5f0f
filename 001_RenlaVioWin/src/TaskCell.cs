/*
 * Converts a row to display values for task list cells. The base class's binding extracts a
 * Prilatix.Task from the row, and the converter parameter picks which field or formatted string to
 * return.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Data;
using Prilatix;
using Eto.Forms;
using WPFBinding = System.Windows.Data.Binding;

namespace RenlaVio.Win
{
	public class TaskCell : ObjectCell
	{
		public TaskCell(Func<IIndirectBinding<object>> binding) : base(binding) { }

		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var dataview = Binding.Invoke().GetValue(value) as Prilatix.Task;

			if (dataview != null)
			{
				var param = parameter as string;
				if (param != null)
				{
					switch (param)
					{
						case "name":
							return dataview.name;
						case "title":
							return Prilatix.StringUtils.HtmlConvert(dataview.description);
						case "header":
							return dataview.num + ": " + dataview.name;
						case "id":
							return dataview.id;
						case "data1":
							return dataview.company_name;
						case "data2":
							return dataview.user_name;
						case "date1":
							// A valid_to in year 1, as in a default DateTime, is shown as the
							// translated full-day label instead of a date.
							if (dataview.valid_to.Year == 1)
							{
								return Prilatix.Language.Translate("task_fullday_lbl");
							}
							else
							{
								return DateTimeHelper.DateWithTime(dataview.valid_to);
							}
						case "date1_color":
							// Only a date outside year 1 that is already earlier than the local
							// current time gets the past-deadline colour, so year-1 dates always
							// get the normal colour.
							if ((dataview.valid_to.Year != 1) && (dataview.valid_to < DateTime.Now))
							{
								return _pastDeadlineColor;
							}
							else
							{
								return _normalColor;
							}
						case "date2":
							return DateTimeHelper.DateWithTime(dataview.valid_from);
						case "date2_color":
							if ((dataview.valid_from.Year != 1) && (dataview.valid_from < DateTime.Now))
							{
								return _pastDeadlineColor;
							}
							else
							{
								return _normalColor;
							}
						case "num":
							return dataview.num;
					}
				}

				// Unknown or non-string parameters, and rows that do not yield a Task, produce
				// null.
				return null;
			}

			return null;
		}

		public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
