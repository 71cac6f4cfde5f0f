/*
 * Builds and caches the column layout of a discussions grid, where each row is a Discussion and
 * most columns read from the request it belongs to. Create loads the lookup lists (priorities,
 * statuses, types, category areas, solvers, branches and places) once and turns them into
 * id-to-text dictionaries. The column lambdas capture those dictionaries, so they are not reloaded
 * per row. Each column pairs a cell-text selector with its filter, sort and edit settings, and
 * CreateManagerAction supplies the manager object that the EditField lambdas read from. The static
 * Columns property builds the config on first use and keeps it until Dispose clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;

namespace Prilatix
{
	public static class DiscussionColumns
	{
		/// <summary>
		/// Cached config shared by every reader of Columns. The lookup data baked into its lambdas
		/// stays as loaded until Dispose resets this field.
		/// </summary>
		private static ColumnsConfig? _columns;

		/// <summary>
		/// Drops the cached config so the next read of Columns calls Create again and reloads every
		/// lookup list.
		/// </summary>
		public static void Dispose()
		{
			_columns = null;
		}
		/// <summary>
		/// Lazily builds the config on first access and returns the same instance on later reads
		/// until Dispose sets the field back to null.
		/// </summary>
		public static ColumnsConfig Columns
		{
			get
			{
				if(_columns == null)
				{
					_columns = Create();
				}
				return _columns;
			}
		}

		/// <summary>
		/// Creates the columns config for discussions
		/// </summary>
		public static ColumnsConfig Create()
		{
			// CreateManagerAction returns a RequestAdvancedManager when the prefix is "advanced"
			// and a RequestBasicManager for any other prefix. It returns null when the row is not
			// a Discussion or the discussion has no Request. The "advanced" string matches the
			// EditFieldPrefix set on the branch and place columns below.
			ColumnsConfig c = new ColumnsConfig
			{
				SortBy = 17001,
				SortOrder = 17000,
				ColsId = 17002,
				CreateManagerAction = (obj, prefix) => 
				{
					if(obj is Discussion discussion)
					{
						if(discussion.Request != null)
						{
							if(prefix == "advanced")
							{
								return new RequestAdvancedManager(discussion.Request);
							}
							return new RequestBasicManager(discussion.Request);
						}
					}
					return null;
				}
			};
			
			// Every lookup list is fetched once per Create call. The lists are used both as filter
			// data sets and as the source of the dictionaries below.
			List<ValroRo.InovaObject> priorities = EnumManager.RequestPriorities(-1);
			List<ValroRo.InovaObject> statuses = EnumManager.RequestStatuses(-1);
			List<ValroRo.InovaObject> d = EnumManager.RequestTypes(-1);
			// Category areas are keyed by company id. The area columns below read key 0 as the
			// fallback set and as their filter data set.
			Dictionary<int, List<ValroRo.InovaObject>> catAreasAll = EnumManager.RequestCatAreasAllByCompany();
			List<ValroRo.InovaObject> solvers = InovaObjectManager.Solvers(new int[]{});
			// The two GetCmdbCi results feed the branch and place columns respectively.
			List<ValroRo.InovaObject> branches = InovaObjectManager.GetCmdbCi(5);
			List<ValroRo.InovaObject> places = InovaObjectManager.GetCmdbCi(4);

			// DistinctBy keeps the first item for each id, so ToDictionary cannot throw on
			// duplicate ids. For example, two priorities with id 2 leave only the first one's
			// value under key 2.
			Dictionary<object, string> prioritiesDictionary = priorities.DistinctBy(arg => arg.id).ToDictionary(arg => arg.id, arg => arg.value);
			Dictionary<object, string> statusesDictionary = statuses.DistinctBy(arg => arg.id).ToDictionary(arg => arg.id, arg => arg.value);
			Dictionary<object, string> typesDictionary = d.DistinctBy(arg => arg.id).ToDictionary(arg => arg.id, arg => arg.value);
			Dictionary<object, string> solversDictionary = solvers.DistinctBy(arg => arg.id).ToDictionary(arg => arg.id, arg => arg.value);
			Dictionary<object, string> branchessDictionary = branches.DistinctBy(arg => arg.id).ToDictionary(arg => arg.id, arg => arg.value);
			Dictionary<object, string> placesDictionary = places.DistinctBy(arg => arg.id).ToDictionary(arg => arg.id, arg => arg.value);

			// Copies the per-company area lists into nested dictionaries keyed by company id and
			// then area id. Within a company, only the first value seen for a repeated area id is
			// kept.
			Dictionary<object, Dictionary<object, string>> catAreasDictionary = new Dictionary<object, Dictionary<object, string>>();
			foreach(var cats in catAreasAll)
			{
				if(!catAreasDictionary.ContainsKey(cats.Key))
				{
					catAreasDictionary.Add(cats.Key, new Dictionary<object, string>());
				}
				foreach(var item in cats.Value)
				{
					if(!catAreasDictionary[cats.Key].ContainsKey(item.id))
					{
						catAreasDictionary[cats.Key].Add(item.id, item.value);
					}
				}
			}

			// Shared by the priority column's GetImage lambda for as long as this config lives.
			// Each image path is loaded from resources once, and later rows reuse the same Bitmap.
			var iconsCache = new Dictionary<string, Bitmap>();
			// These three labels are translated once here and captured by the type column's
			// selector, so rendering a row does no translation.
			string received = Language.Translate("cdesk_user_folder_recieved");
			string internals = Language.Translate("cdesk_ff_internals");
			string sent = Language.Translate("cdesk_user_folder_sent");
			// Like every selector below, this lambda returns an empty string for objects that are
			// not a Discussion. It also returns an empty string when reading the value throws.
			c.Columns.Add(new TextColumn("insert_date", Language.Translate("cdesk_default_date"), arg => 
			{
				if(arg is Discussion r)
				{
					try
					{
						// A year of 1 means the DateTime was never set (its default value), so the
						// cell is left blank instead of showing that date.
						if(r.insert_date.Year == 1)
						{
							return "";
						}
						return DateTimeHelper.DateWithTime(r.insert_date);
					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				// Date filtering and date data type. Due-term highlighting is explicitly off here,
				// unlike the request due-date columns further down.
				Enabled = true,
				FilterType = FilterType.Date,
				DataType = DataType.Date,
				HighlightDueTerms = false,
				DisabledInFilter = false
			});

			c.Columns.Add(new TextColumn("Discussion.type", Language.Translate("default_type"), arg =>
			{
				if(arg is Discussion r)
				{
					try
					{
						// Maps the one-letter type code: "C" shows the received label, "I" shows
						// the internal label, and any other code, including null, falls to default
						// and shows the sent label.
						switch(r.type)
						{
							case "C":
							return received;
							case "I":
							return internals;
							default:
							return sent;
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
				DisabledInFilter = false
			});

			c.Columns.Add(new TextColumn("user_name", Language.Translate("filter_from"), arg =>
			{
				if (arg is Discussion r)
				{
					try
					{
						return r.user_name;
					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				// The default width of 130 is shared with the recipients, request title and
				// contract title columns.
				DefaultWidth = 130,
				Enabled = true,
				FilterType = FilterType.String,
				DataType = DataType.String,
				DisabledInFilter = false
			});

			c.Columns.Add(new TextColumn("notify_email_to", Language.Translate("cdesk_default_recipients"), arg =>
			{
				if (arg is Discussion n)
				{
					try
					{
						
						// The recipient source depends on the discussion. A positive id_email
						// means notify_email_to holds a JSON array of strings; for example,
						// ["first","second"] becomes "first, second". Otherwise, a negative id
						// takes the Request's createReceivers. In every other case, the text lists
						// only the Notify_email_to_data entries whose type is Notify.EMAIL.
						// Malformed JSON or a null collection throws and shows empty.
						if(n.id_email > 0)
						{
							return string.Join(", ", JsonConvert.DeserializeObject<List<string>>(n.notify_email_to));
						}
						else if(n.id < 0)
						{
							return string.Join(", ", n.Request.createReceivers);
						}
						else
						{
							return string.Join(", ", n.Notify_email_to_data.Where(arg2 => arg2.type == Notify.EMAIL).Select(arg2 => arg2.notify));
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
				DefaultWidth = 130,
				Enabled = true,
				FilterType = FilterType.String,
				DataType = DataType.String
			});

			c.Columns.Add(new TextColumn("post_text", Language.Translate("cdesk_default_post_content"), arg =>
			{
				if (arg is Discussion r)
				{
					try
					{
						// The replacements run in order: double tabs and newline-tab pairs are
						// removed first, then any remaining tab becomes a space, then each double
						// space is collapsed in one pass. For example, "a\t\tb" becomes "ab" and
						// "a\tb" becomes "a b". Text over 160 characters is cut to 160 plus "...",
						// giving 163 characters.
						string d = StringUtils.HtmlConvert(r.post_text);
						d = d.Replace("\t\t", "");
						d = d.Replace("\n\t", "");
						d = d.Replace("\t", " ");
						d = d.Replace("  ", " ");
						d = d.TrimStart();
						if (d.Length > 160)
						{
							return d.Substring(0, 160) + "...";
						}
						return d;
					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				// The tooltip runs the same cleanup as the cell but allows more text. Anything
				// over 405 characters is cut to 400 plus ".....". A 406-character post becomes 405
				// characters, while a 403-character post is shown whole.
				CustomTooltip = arg =>
				{
					if(arg is Discussion r)
					{
						try
						{
							string d = StringUtils.HtmlConvert(r.post_text);
							d = d.Replace("\t\t", "");
							d = d.Replace("\n\t", "");
							d = d.Replace("\t", " ");
							d = d.Replace("  ", " ");
							d = d.TrimStart();
							if(d.Length > 405)
							{
								d = d.Substring(0,400) + ".....";
							}
							return d;
						}
						catch
						{
							return "";
						}
					}
					return "";
				},
				DefaultWidth = 250,
				Highlighted = true,
				Enabled = true,
				FilterType = FilterType.String,
				DataType = DataType.String,
				DisabledInFilter = false
			});

			// The remaining columns are added in one batch. Apart from the customer, sender
			// address and request header columns, every selector here first checks that the
			// discussion has a Request.
			c.Columns.AddRange(new PrilatixColumn[]
				{
					new TextColumn("Company.customer", Language.Translate("customer"), arg => 
					{
						if(arg is Discussion rr)
						{
							try
							{
								return rr.company_name;
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						// For object-query filtering, DataQuery lists, in order: the queried
						// object, the selected columns, the prefix required on the id condition,
						// the prefix used when filtering by typed text, and the ordering. altKey
						// names the id column the filter applies to.
						Enabled = true,
						FilterType =  FilterType.ObjectQuery,
						DataQuery = new string[]
						{
							"Company", //query object name
							"id, name as value", //used columns
							"status='A' and id", //required query prefix
							"status='A' AND name_nd", //used filter prefix
							"ORDER BY name ASC" //order by
						},
						altKey = "Company.id",
						DataType = DataType.Number
					},
					new TextColumn("Request.id", Language.Translate("cdesk_tasks_assign_r"), arg => 
					{
						if(arg is Discussion rr)
						{
							try
							{
								// There is no Request null check in this selector. A missing
								// Request throws inside the try, so the cell shows empty.
								return rr.Request.Header;
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						// The value expression shows "CD-" plus req_num and the title when req_num
						// is positive, and otherwise "CD-" plus year and year number. For example,
						// req_num 42 with title T gives "CD-42: T". The search prefix contains the
						// #searchfor# token in each of its four LIKE patterns.
						IsRightAligned = true,
						Enabled = true,
						FilterType =  FilterType.ObjectQuery,
						DataQuery = new string[]
						{
							"Request", //query object name
							"DISTINCT id, CASE WHEN (req_num > 0) THEN 'CD-' || req_num || ': '|| req_title " + "" +
							" ELSE 'CD-' || req_year || '-' || req_year_num || ': ' || req_title END as value ", //used columns
							"id", //required query prefix
							"(Request.req_num LIKE '%#searchfor#%' OR Request.req_year LIKE '%#searchfor#%' OR Request.req_title_nd LIKE '%#searchfor#%'" + "" +
							" OR Request.req_year_num LIKE '%#searchfor#%')", //used filter prefix
							"ORDER BY idatetime DESC" //order by
						},
						altKey = "Request.id",
						DataType = DataType.Number
					},
					new TextColumn("Request.req_title", Language.Translate("req_request_title_lbl"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								return r.Request.req_title;
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						// EditField returns the matching member of a RequestBasicManager, here
						// Title, and returns null for any other manager or for none. The other
						// request columns follow the same pattern with their own member.
						DefaultWidth = 130,
						Enabled = true,
						FilterType = FilterType.String,
						DataType = DataType.String,
						EditField = (manager) => 
						{ 
							if(manager != null)
							{
								if(manager is RequestBasicManager m)
								{
									return m.Title;
								}
							}
							return null;
						}
					},
					new TextColumn("Request.req_text", Language.Translate("req_request_description_lbl"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								// The request description goes through only HtmlConvert and
								// TrimStart, without the tab cleanup used for post text. It is
								// then cut to 160 characters plus "..." when longer.
								string d = StringUtils.HtmlConvert(r.Request.req_text);
								d = d.TrimStart();
								if (d.Length > 160)
								{
									return d.Substring(0, 160) + "...";
								}
								return d;
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						DefaultWidth = 200,
						Enabled = false,
						FilterType = FilterType.String,
						DataType = DataType.String,
						EditField = (manager) => 
						{ 
							if(manager != null)
							{
								if(manager is RequestBasicManager m)
								{
									return m.Description;
								}
							}
							return null;
						}
					},
					new TextColumn("User.nick", Language.Translate("req_request_solver_lbl"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								return r.Request.solver_name;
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
						DataSet = solvers,
						altKey = "User.id",
						DataType = DataType.Number,
						GetId = (arg) => (arg is Discussion r && r.Request != null) ? r.Request.id_solver : (object)null,
						EditField = (manager) => 
						{ 
							if(manager != null)
							{
								if(manager is RequestBasicManager m)
								{
									return m.Solver;
								}
							}
							return null;
						}
					},
					new TextColumn("user_email", Language.Translate("sender_address"), arg => 
					{
						if(arg is Discussion r)
						{
							try
							{
								return r.user_email;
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
						FilterType = FilterType.String,
						DataType = DataType.String
					},
					new TextColumn("Request.req_priority", Language.Translate("req_request_priority_lbl"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								// The priority dictionary lookup throws KeyNotFoundException for
								// an unknown id, which the catch turns into an empty cell.
								return prioritiesDictionary[r.Request.priority];
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						DefaultWidth = 75,
						Enabled = true,
						FilterType = FilterType.Object,
						DataSet = priorities,
						DataType = DataType.Number,
						GetId = (arg) => (arg is Discussion r && r.Request != null) ? r.Request.req_priority : (object)null,
						EditField = (manager) => 
						{ 
							if(manager != null)
							{
								if(manager is RequestBasicManager m)
								{
									return m.Priority;
								}
							}
							return null;
						},
						GetImage = (arg) => 
						{ 
							if(arg is Discussion r && r.Request != null)
							{
								// Finds the priority item whose id matches the request's
								// req_priority. An image appears only when that item has a
								// non-empty ImagePath; otherwise GetImage returns null.
								var val = priorities.FirstOrDefault(a => (int)a.id == r.Request.req_priority);
								if(val != null && !string.IsNullOrEmpty(val.ImagePath))
								{
									// A cache hit returns the Bitmap loaded earlier. On a miss,
									// the bitmap is loaded from resources and stored under its
									// path before being returned.
									if(iconsCache.TryGetValue(val.ImagePath, out Bitmap cachedimg))
									{
										return cachedimg;
									}
									else
									{
										var img = Bitmap.FromResource(val.ImagePath);
										iconsCache.Add(val.ImagePath, img);
										return img;
									}
								}
							}
							return null;
						}
					},
					new TextColumn("Request.req_status", Language.Translate("req_request_status_lbl"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								// A status of 0 is shown as blank without a lookup. Any other id
								// not in the dictionary throws and also ends up blank.
								if (r.Request.req_status == 0)
								{
									return "";
								}
								return statusesDictionary[r.Request.req_status];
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
						GetId = (arg) => (arg is Discussion r && r.Request != null) ? r.Request.req_status : (object)null,
						EditField = (manager) => 
						{ 
							if(manager != null)
							{
								if(manager is RequestBasicManager m)
								{
									return m.Status;
								}
							}
							return null;
						},
						GetImage = (arg) => 
						{
							if(arg is Discussion r && r.Request != null)
							{
								// The status image comes straight from the matching status item's
								// Image, or null if no item matches. ShowImageWithText makes the
								// cell display it next to the text.
								return statuses.FirstOrDefault(a => (int)a.id == r.Request.req_status)?.Image;
							}
							
							return null;
						},
						ShowImageWithText = true
					},
					new TextColumn("Request.cat_type_id", Language.Translate("req_advanced_data_type_lbl"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								if (r.Request.cat_type_id == 0)
								{
									return "";
								}
								return typesDictionary[r.Request.cat_type_id];
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						Enabled = false,
						FilterType = FilterType.Object,
						DataSet = d,
						DataType = DataType.Number,
						GetId = (arg) => (arg is Discussion r && r.Request != null) ? r.Request.cat_type_id : (object)null,
						EditField = (manager) => 
						{ 
							if(manager != null)
							{
								if(manager is RequestBasicManager m)
								{
									return m.Type;
								}
							}
							return null;
						}
					},
					new TextColumn("Request.cat_area_id", Language.Translate("req_advanced_data_serviceArea_lbl"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								if (r.Request.cat_area_id == 0)
								{
									return "";
								}
								// TryGetValue leaves the out value null when the company has no
								// entry, so the code falls back to the key-0 area set. For
								// example, a request of company 7 with no own areas is looked up
								// in set 0. An area id absent from the chosen set throws and shows
								// empty.
								Dictionary<object, string> catAreaDictionary = null;
								catAreasDictionary.TryGetValue(r.Request.id_company, out catAreaDictionary);
								if(catAreaDictionary == null)
								{
									catAreaDictionary = catAreasDictionary[0];
								}
								return catAreaDictionary[r.Request.cat_area_id];
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						Enabled = false,
						FilterType = FilterType.Object,
						DataSet = catAreasAll[0],
						DataType = DataType.Number,
						GetId = (arg) => (arg is Discussion r && r.Request != null) ? r.Request.cat_area_id : (object)null,
						EditField = (manager) => 
						{ 
							if(manager != null)
							{
								if(manager is RequestBasicManager m)
								{
									return m.CatArea;
								}
							}
							return null;
						}
					},
					new TextColumn("Request.cat_area_2nd_id", Language.Translate("req_advanced_data_serviceArea_2nd"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								if (r.Request.cat_area_2nd_id == 0)
								{
									return "";
								}
								// This uses the same company lookup with the key-0 fallback as the
								// primary area column, applied to the second area id.
								Dictionary<object, string> catAreaDictionary = null;
								catAreasDictionary.TryGetValue(r.Request.id_company, out catAreaDictionary);
								if(catAreaDictionary == null)
								{
									catAreaDictionary = catAreasDictionary[0];
								}
								return catAreaDictionary[r.Request.cat_area_2nd_id];
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						Enabled = false,
						FilterType = FilterType.Object,
						DataSet = catAreasAll[0],
						DataType = DataType.Number,
						GetId = (arg) => (arg is Discussion r && r.Request != null) ? r.Request.cat_area_2nd_id : (object)null,
						EditField = (manager) => 
						{ 
							if(manager != null)
							{
								if(manager is RequestBasicManager m)
								{
									return m.CatArea2nd;
								}
							}
							return null;
						}
					},
					new TextColumn("Request.reaction_due_date", Language.Translate("req_request_responseTime_lbl"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								if(r.Request.reaction_due_date.Year == 1)
								{
									return "";
								}
								return DateTimeHelper.DateWithTime(r.Request.reaction_due_date);
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						// The request due-date columns set HighlightDueTerms. Each reads its own
						// date field and shows blank for a year-1 default.
						Enabled = true,
						FilterType = FilterType.Date,
						DataType = DataType.Date,
						HighlightDueTerms = true,
						EditField = (manager) => 
						{ 
							if(manager != null)
							{
								if(manager is RequestBasicManager m)
								{
									return m.Response;
								}
							}
							return null;
						}
					},
					new TextColumn("Request.req_due_date", Language.Translate("req_request_completionTime_lbl"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								if(r.Request.req_due_date.Year == 1)
								{
									return "";
								}
								return DateTimeHelper.DateWithTime(r.Request.req_due_date);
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
						EditField = (manager) => 
						{ 
							if(manager != null)
							{
								if(manager is RequestBasicManager m)
								{
									return m.Completion;
								}
							}
							return null;
						}
					},
					new TextColumn("Request.assign_due_date", Language.Translate("req_request_assignTime_lbl"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								if(r.Request.assign_due_date.Year == 1)
								{
									return "";
								}
								return DateTimeHelper.DateWithTime(r.Request.assign_due_date);
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						Enabled = false,
						FilterType = FilterType.Date,
						DataType = DataType.Date,
						HighlightDueTerms = true,
						EditField = (manager) => 
						{ 
							if(manager != null)
							{
								if(manager is RequestBasicManager m)
								{
									return m.Assign;
								}
							}
							return null;
						}
					},
					new TextColumn("Request.req_as_due_date", Language.Translate("req_request_closeAsTime_lbl"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								if(r.Request.req_as_due_date.Year == 1)
								{
									return "";
								}
								return DateTimeHelper.DateWithTime(r.Request.req_as_due_date);
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						Enabled = false,
						FilterType = FilterType.Date,
						DataType = DataType.Date,
						HighlightDueTerms = true,
						EditField = (manager) => 
						{ 
							if(manager != null)
							{
								if(manager is RequestBasicManager m)
								{
									return m.AltSolution;
								}
							}
							return null;
						}
					},
					new TextColumn("(SELECT sum(Fill.duration) FROM Fill WHERE request_id = Request.id)", Language.Translate("req_fulfillments_section"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								// Starts from 0, so a request with an empty Fills list still
								// produces a formatted zero duration rather than a blank cell.
								double ss = 0;
								foreach(Fill f in r.Request.Fills)
								{
									ss += f.duration;
								}
								return BaseFill.CalcDuration(TimeSpan.FromSeconds(ss));
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						// Sorting is disabled on this computed column, along with the filter and
						// ACL flags. The internal-fill column that follows sets the same flags
						// except DisableSort.
						Enabled = false,
						DisabledInFilter = true,
						DisabledByAcl = true,
						FilterType = FilterType.String,
						DataType = DataType.String,
						DisableSort = true
					},
					new TextColumn("(SELECT sum(InteralFill.duration) FROM InteralFill JOIN Fill ON Fill.id = InteralFill.fill_id WHERE Fill.request_id = Request.id)", Language.Translate("req_fulfillments_internalFulfillments_lbl"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								double ss = 0;
								// Sums the durations of the request's InteralFills in seconds, the
								// same way as the fill total above. Its key is a subquery joining
								// InteralFill to Fill through fill_id.
								foreach(InteralFill f in r.Request.InteralFills)
								{
									ss += f.duration;
								}
								return BaseFill.CalcDuration(TimeSpan.FromSeconds(ss));
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						Enabled = false,
						DisabledInFilter = true,
						DisabledByAcl = true,
						FilterType = FilterType.String,
						DataType = DataType.String
					},
					new TextColumn("Request.branch_id", Language.Translate("task_branch_lbl"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								// Branch and place ids of 0 show blank. Their EditFieldPrefix of
								// "advanced" makes CreateManagerAction hand back a
								// RequestAdvancedManager for these columns.
								if(r.Request.branch_id == 0)
								{
									return "";
								}
								return branchessDictionary[r.Request.branch_id];
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						Enabled = false,
						FilterType = FilterType.Object,
						DataSet = branches,
						DataType = DataType.Number,
						EditFieldPrefix = "advanced",
						GetId = (arg) => (arg is Discussion r && r.Request != null) ? r.Request.branch_id : (object)null,
						EditField = (manager) => 
						{ 
							if(manager != null)
							{
								if(manager is RequestBasicManager m)
								{
									return m.Branches;
								}
							}
							return null;
						}
					},
					new TextColumn("Request.place_id", Language.Translate("task_place_lbl"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								if(r.Request.place_id == 0)
								{
									return "";
								}
								return placesDictionary[r.Request.place_id];
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						Enabled = false,
						FilterType = FilterType.Object,
						DataSet = places,
						DataType = DataType.Number,
						EditFieldPrefix = "advanced",
						GetId = (arg) => (arg is Discussion r && r.Request != null) ? r.Request.place_id : (object)null,
						EditField = (manager) => 
						{ 
							if(manager != null)
							{
								if(manager is RequestBasicManager m)
								{
									return m.Places;
								}
							}
							return null;
						}
					},
					new TextColumn("Request.creator", Language.Translate("cdesk_default_created_by"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								return r.Request.creator;
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						Enabled = false,
						FilterType = FilterType.String,
						DataType = DataType.String
					},
					new TextColumn("UpdatedByUser.nick", Language.Translate("updatedby_lbl"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								return r.Request.updated_by_name;
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						Enabled = false,
						DisabledInFilter = true,
						DisabledByAcl = true,
						FilterType = FilterType.String,
						DataType = DataType.String
					},
					new TextColumn("Request.idatetime", Language.Translate("cdesk_default_created_at"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								if(r.Request.idatetime.Year == 1)
								{
									return "";
								}
								return DateTimeHelper.DateWithTime(r.Request.idatetime);
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						Enabled = false,
						FilterType = FilterType.Date,
						DataType = DataType.Date
					},
					new TextColumn("Request.udatetime", Language.Translate("cm_watch_last_updated"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								if(r.Request.udatetime.Year == 1)
								{
									return "";
								}
								return DateTimeHelper.DateWithTime(r.Request.udatetime);
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						Enabled = false,
						DisabledInFilter = true,
						DisabledByAcl = true,
						FilterType = FilterType.Date,
						DataType = DataType.Date
					},
					new TextColumn("Request.applicant", Language.Translate("cdesk_req_applicant"), arg => 
					{
						// The applicant is stored as JSON and deserialized into Request.Applicant
						// to show only its name. Null or empty text is skipped before parsing, and
						// malformed JSON is caught and shows empty.
						if(arg is Discussion r && r.Request != null && !string.IsNullOrEmpty(r.Request.applicant))
						{
							try
							{
								return JsonConvert.DeserializeObject<Request.Applicant>(r.Request.applicant).name;
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						Enabled = false,
						DisabledInFilter = true,
						DisabledByAcl = true,
						FilterType = FilterType.String,
						DataType = DataType.String,
						EditField = (manager) => 
						{ 
							if(manager != null)
							{
								if(manager is RequestBasicManager m)
								{
									return m.Applicant;
								}
							}
							return null;
						}
					},
					new TextColumn("EnteredBy.nick", Language.Translate("cdesk_userEnteredBy"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								return r.Request.entered_by_name;
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						Enabled = false,
						DisabledInFilter = true,
						FilterType = FilterType.String,
						DataType = DataType.String,
						GetId = (arg) => (arg is Discussion r && r.Request != null) ? r.Request.user_entered_by : (object)null,
						EditField = (manager) => 
						{ 
							if(manager != null)
							{
								if(manager is RequestBasicManager m)
								{
									return m.UserEnteredBy;
								}
							}
							return null;
						}
					},
					new TextColumn("Request.desired_date", Language.Translate("cdesk_req_desiredTime"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								if(r.Request.desired_date.Year == 1)
								{
									return "";
								}
								return DateTimeHelper.DateWithTime(r.Request.desired_date);
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						Enabled = false,
						FilterType = FilterType.Date,
						DataType = DataType.Date,
						HighlightDueTerms = true,
						EditField = (manager) => 
						{ 
							if(manager != null)
							{
								if(manager is RequestBasicManager m)
								{
									return m.DesiredTime;
								}
							}
							return null;
						}
					},
					new TextColumn("FillsOtherTime", Language.Translate("req_fulfillments_realTime_lbl"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								// Sums other_time instead of duration across the request's Fills,
								// then formats it the same way. The key "FillsOtherTime" is a
								// plain identifier rather than a column or subquery.
								double ss = 0;
								foreach(Fill f in r.Request.Fills)
								{
									ss += f.other_time;
								}
								return BaseFill.CalcDuration(TimeSpan.FromSeconds(ss));
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						Enabled = false,
						DisabledByAcl = true,
						FilterType = FilterType.String,
						DataType = DataType.String,
						DisableSort = true
					},
					new TextColumn("Request.other_solvers_blob", Language.Translate("req_request_assistantSolver_lbl").Replace(":", "").ToLower(), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								// Builds a space-separated list of assistant solver names, each
								// followed by a space. An id missing from the solver list adds the
								// translated unknown label instead. For example, ids [3, 9] where
								// only 3 is known give "A " followed by the unknown label and a
								// trailing space.
								string s = "";
								foreach(int item in r.Request.other_solvers)
								{
									var val = solvers.Find(arg2 => (int)arg2.id == item);
									if(val != null)
									{
										s = s + val.value + " ";
									}
									else
									{
										s = s + Language.Translate("cm_updates_unknown") + " ";
									}
								}
								return s;
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						Enabled = false,
						DisabledByAcl = true,
						DisabledInFilter = true,
						FilterType = FilterType.Object,
						DataSet = solvers,
						altKey = "User.id",
						DataType = DataType.Number,
						DisableSort = true,
						EditField = (manager) => 
						{ 
							if(manager != null)
							{
								if(manager is RequestBasicManager m)
								{
									return m.AssistantSolver;
								}
							}
							return null;
						}
					},
					new TextColumn("Contract.rc_code", Language.Translate("deal") + "-" + Language.Translate("cdesk_default_number"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								return r.Request.rc_code;
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						DefaultWidth = 75,
						DisabledInFilter = true,
						Enabled = false,
						FilterType = FilterType.Number,
						DataType = DataType.Number
					},
					new TextColumn("Contract.rc_title", Language.Translate("deal") + "-" + Language.Translate("req_request_title_lbl"), arg => 
					{
						if(arg is Discussion r && r.Request != null)
						{
							try
							{
								return r.Request.rc_title;
							}
							catch
							{
								return "";
							}
						}
						return "";
					}, true)
					{
						DefaultWidth = 130,
						DisabledInFilter = true,
						Enabled = false,
						FilterType = FilterType.String,
						DataType = DataType.String
					}
				}
				);
			// The caller receives the fully populated config. The Columns property stores it as
			// the shared cached instance.
			return c;
		}
	}
}
