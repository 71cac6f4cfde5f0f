/*
 * Defines a grid view that lists tasks in seven columns: number, name, start, end, company, solver
 * and link type. Each column has a translated header, shown bold and black on light gray. The grid
 * acts as its own value converter: every column's cell is a TextCell whose binding passes the row
 * to Convert, with a parameter naming the field. Convert pulls a Prilatix.Task out of the row
 * through the binding function given at construction and returns that field as a display value.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using IValueConverter = System.Windows.Data.IValueConverter;
using System.Windows.Media;
using Prilatix;
using Eto.Forms;
using WPFBinding = System.Windows.Data.Binding;

namespace RenlaVio.Win
{
	public class TaskCellLarge : System.Windows.Controls.GridView, IValueConverter
	{
		/// <summary>
		/// Called on every conversion to get the binding that reads the Task from a row. The result
		/// is not cached.
		/// </summary>
		private Func<IIndirectBinding<object>> Binding { get; set; }
		private string lang;

		public TaskCellLarge(Func<IIndirectBinding<object>> binding)
		{
			Binding = binding;
			lang = Language.Get();
			Style style = new Style(typeof(GridViewColumnHeader));

			style.Setters.Add(new Setter(GridViewColumnHeader.BackgroundProperty, new SolidColorBrush(Color.FromRgb(240, 240, 240))));
			style.Setters.Add(new Setter(GridViewColumnHeader.ForegroundProperty, Brushes.Black));
			style.Setters.Add(new Setter(GridViewColumnHeader.FontWeightProperty, FontWeights.Bold));
			this.ColumnHeaderContainerStyle = style;

			var title = new GridViewColumn();
			// The WPF binding has no path, so the whole row object reaches Convert, and the
			// parameter selects the field.
			title.CellTemplate = new DataTemplate()
			{
				VisualTree = new TextCell(
				new WPFBinding()
				{
					Converter = this,
					ConverterParameter = "num",
				}
				)
			};
			title.Header = Language.Translate("prilatix_default_number");
			Columns.Add(title);

			var number = new GridViewColumn();
			number.CellTemplate = new DataTemplate()
			{
				VisualTree = new TextCell(
				new WPFBinding()
				{
					Converter = this,
					ConverterParameter = "name",
				}
				)
			};
			number.Header = Language.Translate("task_title");
			Columns.Add(number);

			var vFrom = new GridViewColumn();
			vFrom.CellTemplate = new DataTemplate()
			{
				VisualTree = new TextCell(
				new WPFBinding()
				{
					Converter = this,
					ConverterParameter = "valid_from",
				}
				)
			};
			vFrom.Header = Language.Translate("task_date_start_lbl");
			Columns.Add(vFrom);

			GridViewColumn vTo = new GridViewColumn();
			vTo.CellTemplate = new DataTemplate()
			{
				VisualTree = new TextCell(
				new WPFBinding()
				{
					Converter = this,
					ConverterParameter = "valid_to",
				}
				)
			};

			vTo.Header = Language.Translate("task_date_end_lbl");
			Columns.Add(vTo);

			var customer = new GridViewColumn();
			customer.CellTemplate = new DataTemplate()
			{
				VisualTree = new TextCell(
				new WPFBinding()
				{
					Converter = this,
					ConverterParameter = "company_name",
				}
				)
			};

			customer.Header = Language.Translate("prilatix_tasks_assign_c");
			Columns.Add(customer);

			var solver = new GridViewColumn();
			solver.CellTemplate = new DataTemplate()
			{
				VisualTree = new TextCell(
				new WPFBinding()
				{
					Converter = this,
					ConverterParameter = "user_name",
				}
				)
			};

			solver.Header = Language.Translate("task_solver_lbl");
			Columns.Add(solver);

			var link = new GridViewColumn();
			link.CellTemplate = new DataTemplate()
			{
				VisualTree = new TextCell(
				new WPFBinding()
				{
					Converter = this,
					ConverterParameter = "link",
				}
				)
			};

			link.Header = Language.Translate("task_link_lbl");
			Columns.Add(link);
		}

		/// <summary>
		/// Field initializers run before the constructor body, so these translated link labels are
		/// ready before any cell is converted.
		/// </summary>
		string nolinl = Language.Translate("prilatix_tasks_assign_x");
		string req = Language.Translate("prilatix_tasks_assign_r");
		string cus = Language.Translate("prilatix_tasks_assign_c");
		string deal = Language.Translate("deal");

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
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
						case "header":
							return dataview.num + ": " + dataview.name;
						case "id":
							return dataview.id;
						case "description":
							return dataview.description;
						case "num":
							return dataview.num;
						case "company_name":
							return dataview.company_name;
						case "user_name":
							return dataview.user_name;
						case "valid_to":
							{
								// Year 1, the year of a default DateTime, is shown as the
								// translated full-day label. valid_from has no such case and is
								// always formatted.
								if (dataview.valid_to.Year == 1)
								{
									return Language.Translate("task_fullday_lbl");
								}

								return DateTimeHelper.DateWithTime(dataview.valid_to);
							}
						case "valid_from":
							{

								return DateTimeHelper.DateWithTime(dataview.valid_from);
							}
						case "link":
							{
								// Link codes 0 to 3 map to the translated labels above; for
								// example, 2 gives the customer label. Any other code breaks out
								// of the switch.
								switch (dataview.link)
								{
									case 0:
										return nolinl;
									case 1:
										return req;
									case 2:
										return cus;
									case 3:
										return deal;
								}
							}
							break;
					}
				}
				// Parameters with no case, and link codes outside 0 to 3, end here as null.
				return null;
			}
			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Cells are display-only, so converting back throws.
			throw new NotImplementedException();
		}
	}
}
