/*
 * Builds the column definitions used to list, filter and edit tasks, and caches them. Create loads
 * four lookup lists (solvers, types, statuses, places) before defining columns, and the delegates
 * capture them, so they stay fixed until Dispose clears the cache and the next read rebuilds.
 * Columns pair a display delegate reading a Task with, for several of them, a GetId returning the
 * raw id used by object filters and an EditField reading a TaskManager. Every Task is wrapped in a
 * TaskManager regardless of prefix.
 */
using ValroRo;
using System;
using System.Collections.Generic;

namespace Prilatix
{
    public static class TaskColumns
    {

        /// <summary>
        /// Null until the first read of Columns, and again after Dispose.
        /// </summary>
        static ColumnsConfig _columns;

		public static ColumnsConfig Columns{
			get {
				if (_columns == null)
				{
					_columns = Create();

				}
				return _columns;
			}

		}
		/// <summary>
		/// Returns a new configuration on each call without touching the cache.
		/// </summary>
		public static ColumnsConfig Create()
		{

			// The prefix argument is ignored; every Task gets a plain TaskManager and any other
			// object gets null.
			ColumnsConfig columns = new ColumnsConfig
			{
				SortBy = 5001,
				SortOrder = 5000,
				ColsId = 5005,
				CreateManagerAction = (obj, prefix) =>
				{
					if (obj is Task task)
					{
						return new TaskManager(task);
					}
					return null;
				}

			};
			// These lookups are not wrapped in try blocks, so an exception here leaves Create and
			// the Columns getter. The cache stays null, and the next read tries again.
			List<InovaObject> solver = InovaObjectManager.Solvers(new int[] { }, true);
			List<InovaObject> types = EnumManager.TaskTypes();
			List<InovaObject> statuses = EnumManager.TaskStatuses();
			List<InovaObject> places = InovaObjectManager.GetPlacesAll(true);

			// The translated "new" label replaces num for tasks whose mobile_sync is New.
			columns.Columns.Add(new TextColumn("Task.num", Language.Translate("prilatix_default_number"), delegate (object arg) // "TaskId"
			{
				Task obj = arg as Task;
				if (obj != null)
				{
					//pokud se jedna o nove zazname, ktere nemamji priznak defaultOrderId pri zobrazeni sloupce
					//tak se uvede za sloupec identifikace text --Nove--
					if (obj.mobile_sync == Enums.ObjectStatus.New)
					{
						return Language.Translate("prilatix_new_lbl");
					}
					//jinak se vrati standardni identifikace dokumetnu
					try
					{
						return obj.num;
					}
					catch
					{
						return "";
					}
				}
				return "";

			}, true)
			{
				IsRightAligned = true,
				Enabled = true,
				FilterType = FilterType.Number,
				DataType = DataType.Number,
				DefaultWidth = 75
			});

			columns.Columns.Add(new TextColumn("Task.created_at", Language.Translate("prilatix_default_created_at"), delegate (object arg) // "Date"
			{
				Task obj = arg as Task;
				if (obj != null)
				{
					try
					{

						// Year 1 is the year of default(DateTime), so an unset creation date shows
						// as empty rather than as a date in year 1.
						if (obj.created_at.Year == 1)
							return "";
						else
							return DateTimeHelper.DateWithTime(obj.created_at);

					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				Enabled = true,
				FilterType = FilterType.Date,
				DataType = DataType.Date
			});

			// Displays company_name but filters by company id. GetId supplies company_id, and
			// DataQuery gives the table, the selected columns, the id and name where clauses and
			// the ordering for the filter's query.
			columns.Columns.Add(new TextColumn("Company.customer", Language.Translate("prilatix_tasks_assign_c"), delegate (object arg) // "Customer"
			{
				Task obj = arg as Task;
				if (obj != null)
				{
					try
					{
						return obj.company_name;
					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				Enabled = true,
				FilterType = FilterType.ObjectQuery,

				DataQuery = new string[] { "Company", "id, name as value", //query
											"status='A' and id", //where_id
											"status='A' AND name_nd", //where_nd
											"ORDER BY name ASC" ,
				},
				altKey = "Company.id",
				DataType = DataType.Number,
				GetId = delegate (object arg)
				{
					// Returns null for non-Task rows, so those rows have no id for the filter.
					Task obj = arg as Task;
					if (obj != null)
						return obj.company_id;
					else
						return null;
				},
				EditField = (ObjectBaseManager manager) =>
				{
					if (manager != null)
					{
						TaskManager t = manager as TaskManager;
						if (t != null)
						{
							return t.Customer;
						}
					}
					return null;
				}

			});


			columns.Columns.Add(new TextColumn("Task.name", Language.Translate("task_title"), delegate (object arg)
			{
				Task obj = arg as Task;
				if (obj != null)
				{
					try
					{
						return obj.name;
					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				// The title is the only column here marked Highlighted.
				DefaultWidth = 120,
				Enabled = true,
				Highlighted = true,
				FilterType = FilterType.String,
				DataType = DataType.String,
				EditField = (ObjectBaseManager manager) =>
				{
					if (manager != null)
					{
						TaskManager t = manager as TaskManager;
						if (t != null)
						{
							return t.Title;
						}
					}
					return null;
				}
			});


			columns.Columns.Add(new TextColumn("Task.description", Language.Translate("task_text_lbl"), delegate (object arg)
			{
				Task obj = arg as Task;

				if (obj != null)
				{
					try
					{
						// Cleans the converted text: drops double tabs and newline-tab pairs,
						// turns other tabs into spaces and collapses double spaces in one pass.
						// For example, "\t\tHello\tworld" becomes "Hello world", while four spaces
						// become two, not one.
						var htmlDecoded = StringUtils.HtmlConvert(obj.description);
						htmlDecoded = htmlDecoded.Replace("\t\t", "").Replace("\n\t", "").Replace("\t", " ").Replace("  ", " ").TrimStart();
						return htmlDecoded;
					}
					catch
					{
						return "";
					}
				}
				return "";

			}, true)
			{
				// The tooltip repeats the same cleanup, then shortens long text and prefixes the
				// header for synced tasks.
				CustomTooltip = (arg) =>
				{
					if (arg is Task obj)
					{
						try
						{
							var html_decoded = StringUtils.HtmlConvert(obj.description);
							html_decoded = html_decoded.Replace("\t\t", "");
							html_decoded = html_decoded.Replace("\n\t", "");
							html_decoded = html_decoded.Replace("\t", " ");
							html_decoded = html_decoded.Replace("  ", " ");
							html_decoded = html_decoded.TrimStart();

							// Only text longer than 405 characters is cut, to 400 plus ".....". A
							// 406-character text becomes 405 characters, and a 405-character text
							// is left whole.
							if (html_decoded.Length > 405)
								html_decoded = html_decoded.Substring(0, 400) + ".....";

							// Tasks still marked New get no Header line above the description.
							if (obj.mobile_sync == Enums.ObjectStatus.New)
							{
								return html_decoded;
							}
							else
							{
								return obj.Header + "\n" + html_decoded;
							}
						}
						catch
						{
							return "";
						}
					}
					return "";


				},

				DefaultWidth = 150,
				Enabled = true,
				FilterType = FilterType.String,
				DataType = DataType.String
			});


			columns.Columns.Add(new TextColumn("Task.valid_from", Language.Translate("task_date_start_lbl"), delegate (object arg) // "StartDate"
			{
				Task obj = arg as Task;
				if (obj != null)
				{
					try
					{


						// An unset valid_from (year 1) shows as empty, the same rule as for
						// created_at.
						if (obj.valid_from.Year == 1)
							return "";
						else
							return DateTimeHelper.DateWithTime(obj.valid_from);

					}
					catch
					{
						return "";
					}
				}
				return "";

			}, true)
			{
				// Start and end dates both set HighlightDueTerms.
				Enabled = true,
				FilterType = FilterType.Date,
				DataType = DataType.Date,
				HighlightDueTerms = true,
				EditField = (ObjectBaseManager manager) =>
				{
					if (manager != null)
					{
						TaskManager t = manager as TaskManager;
						if (t != null)
						{
							return t.StartDate;
						}
					}
					return null;
				}
			});


			columns.Columns.Add(new TextColumn("Task.valid_to", Language.Translate("task_date_end_lbl"), delegate (object arg) // "TaskDue"--splatnost
			{
				Task obj = arg as Task;
				if (obj != null)
				{
					try
					{


						// An unset valid_to shows as empty.
						if (obj.valid_to.Year == 1)
							return "";
						else
							return DateTimeHelper.DateWithTime(obj.valid_to);

					}
					catch
					{
						return "";
					}
				}
				return "";

			}, true)
			{

				Enabled = true,
				FilterType = FilterType.Date,
				DataType = DataType.Date,
				HighlightDueTerms = true,
				EditField = (ObjectBaseManager manager) =>
				{
					if (manager != null)
					{
						TaskManager t = manager as TaskManager;
						if (t != null)
						{
							return t.EndDate;
						}
					}
					return null;
				}
			});


			// Assigned user
            columns.Columns.Add(new TextColumn("User.nick", Language.Translate("task_solver_lbl"), delegate(object arg) // "User"
            {
                // Displays user_name, but filtering matches solver_id against the preloaded solver
                // list through the "User.id" alternate key.
                Task obj = arg as Task;
                if (obj != null)
                {
                    try
                    {
                        return obj.user_name;
                    }
                    catch
                    {
                        return "";
                    }
                }
                return "";

            }, true)
            {
                Enabled = true,
                FilterType = FilterType.Object,
                DataSet = solver,
                altKey = "User.id",
                DataType = DataType.Number,
                GetId = delegate(object arg)
                {
                    Task obj = arg as Task;
                    if (obj != null)
                        return obj.solver_id;
                    else
                        return null;
                },
                EditField = (ObjectBaseManager manager) =>
                {
                    if (manager != null)
                    {
                        TaskManager t = manager as TaskManager;
                        if (t != null)
                        {
                            return t.Solver;
                        }
                    }
                    return null;
                }

            });


            columns.Columns.Add(new TextColumn("Task.fullday", Language.Translate("task_fullday_lbl"), delegate(object arg)
                {
                    Task obj = arg as Task;
                    if (obj != null)
                    {
                        try
                        {
                            // Anything other than true, including false, shows the translated
                            // "no".
                            return obj.fullday == true ? Language.Translate("yes") : Language.Translate("no");
                        }
                        catch
                        {
                            return "";
                        }
                    }
                    return "";

                }, true)
                {

                    // Hidden by default and excluded from filtering.
                    Enabled = false,
                    DisabledInFilter = true,
                    DefaultWidth = 75,
                    EditField = (ObjectBaseManager manager) =>
                    {
                        if (manager != null)
                        {
                            TaskManager t = manager as TaskManager;
                            if (t != null)
                            {
                                return t.Fullday;
                            }
                        }
                        return null;
                    }
                });


			columns.Columns.Add(new TextColumn("Task.type_id", Language.Translate("task_type_lbl"), delegate (object arg)
			{
				Task obj = arg as Task;
				if (obj != null)
				{
					try
					{
						// Linear search through the preloaded types. No match falls through to the
						// final return "". A null id makes the int cast throw, and the catch
						// returns "".
						foreach (InovaObject state_obj in types)
						{
							if (obj.type_id == (int)state_obj.id)
							{
								return state_obj.value;
							}
						}
					}
					catch
					{
						return "";
					}
				}
				return "";

			}, true)
			{

				Enabled = true,
				FilterType = FilterType.Object,
				DataSet = types,
				DataType = DataType.Number,
				GetId = delegate (object arg)
				{
					Task obj = arg as Task;
					if (obj != null)
						return obj.type_id;
					else
						return null;
				},
				EditField = (ObjectBaseManager manager) =>
				{
					if (manager != null)
					{
						TaskManager t = manager as TaskManager;
						if (t != null)
						{
							return t.Type;
						}
					}
					return null;
				}
			});


			columns.Columns.Add(new TextColumn("Task.status", Language.Translate("task_status_lbl"), delegate (object arg)
			{
				Task obj = arg as Task;
				if (obj != null)
				{
					try
					{
						foreach (InovaObject state_obj in statuses)
						{
							// Same lookup as for type, matching status against the preloaded
							// statuses.
							if (obj.status == (int)state_obj.id)
							{
								return state_obj.value;
							}
						}
					}
					catch
					{
						return "";
					}
				}
				return "";

			}, true)
			{

				Enabled = true,
				FilterType = FilterType.Object,
				DataSet = statuses,
				DataType = DataType.Number,
				GetId = delegate (object arg)
				{
					Task obj = arg as Task;
					if (obj != null)
						return obj.status;
					else
						return null;
				},
				EditField = (ObjectBaseManager manager) =>
				{
					if (manager != null)
					{
						TaskManager t = manager as TaskManager;
						if (t != null)
						{
							return t.Status;
						}
					}
					return null;
				}
			});


			columns.Columns.Add(new TextColumn("Task.place_id", Language.Translate("task_place_lbl"), delegate (object arg)
			{
				Task obj = arg as Task;
				if (obj != null)
				{
					try
					{
						foreach (InovaObject state_obj in places)
						{
							// Same lookup, matching place_id against the preloaded places.
							if (obj.place_id == (int)state_obj.id)
							{
								return state_obj.value;
							}
						}
					}
					catch
					{
						return "";
					}
				}
				return "";

			}, true)
			{
				// The place column starts hidden but remains available as an object filter.
				Enabled = false,
				FilterType = FilterType.Object,
				DataSet = places,
				DataType = DataType.Number,
				GetId = delegate (object arg)
				{
					Task obj = arg as Task;
					if (obj != null)
						return obj.place_id;
					else
						return null;
				},
				EditField = (ObjectBaseManager manager) =>
				{
					if (manager != null)
					{
						TaskManager t = manager as TaskManager;
						if (t != null)
						{
							return t.Places;
						}
					}
					return null;
				}
			});

			return columns;
		}
		/// <summary>
		/// Forces the next read of Columns to run Create again, reloading all four lookup lists.
		/// </summary>
		public static void Dispose(){
			_columns = null;
		}
    }
}
