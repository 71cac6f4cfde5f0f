/*
 * Builds and caches the grid column layout for contracts. Create first gathers every lookup
 * source: status, phase and type lists, solvers, and contacts of types other than "C" as
 * coordinator options. It then adds columns that read a Contract for display and, where editable,
 * a property of ContractManager. CreateManagerAction returns a ContractAdvancedManager for the
 * "advanced" prefix and a ContractManager otherwise, although every EditField here casts to
 * ContractManager. Several columns start disabled, and global settings read once at build time can
 * hide the phase and type columns. Columns builds lazily; Dispose clears the cache so a rebuild
 * picks up new data and settings.
 */
using static Prilatix.Enums;
using ValroRo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{
	public class ContractColumns
	{
		/// <summary>
		/// Cached layout shared by all callers until Dispose sets it back to null.
		/// </summary>
		static ColumnsConfig _columns;
		public static void Dispose()
		{
			_columns = null;
		}
		public static ColumnsConfig Columns
		{
			get
			{
				if (_columns == null)
				{
					_columns = Create();
				}
				return _columns;
			}
		}
		/// <summary>
		/// Builds a new layout on every call, reading the enum lists, solvers, contacts and
		/// PrilatixApp.Config at that moment. PrilatixApp.Config must already be set, because the
		/// phase and type columns read its GlobalSettings.
		/// </summary>
		public static ColumnsConfig Create()
		{
			var result = new ColumnsConfig
			{
				SortBy = 4001,
				SortOrder = 4000,
				ColsId = 4005,
				CreateManagerAction = (obj, prefix) =>
				{
					var item = obj as Contract;
					if (item != null)
					{
						if (prefix == "advanced")
						{
							return new ContractAdvancedManager(item);
						}
						else
						{
							return new ContractManager(item);
						}
					}
					return null;
				}
			};

			// These lists are captured by the lookup and filter lambdas below, so they stay as
			// loaded here until the next rebuild.
			var statuses = EnumManager.ContractStatuses(-1, false);
			var phases = EnumManager.ContractPhases(-1, false);
			var types = EnumManager.ContractTypes(-1, false);
			var solvers = InovaObjectManager.Solvers(new int[0], true);

			// Contacts whose type is not "C" become the coordinator filter options; the value is
			// bound as a query parameter, not spliced into the SQL text.
			var coordinators = PrilatixRepository.Query<Contact>("SELECT * FROM Contact WHERE "
	+ " type != ? ", "C");

			List<InovaObject> contactsCoordinators = new List<InovaObject>();


			// A null or empty result still gives an empty list, so the coordinator column always
			// gets a non-null DataSet.
			if (coordinators == null || coordinators.Count == 0)
			{
				contactsCoordinators = new List<InovaObject>();
			}
			else
			{
				// Each contact becomes an InovaObject with its id and fullname as value, the same
				// id/value shape the other lookup lists expose.
				contactsCoordinators = coordinators.Select(arg => new InovaObject()
				{
					id = arg.id,
					value = arg.fullname
				}).ToList();
			}


			result.Columns.Add(new TextColumn("Contract.rc_num", Language.Translate("prilatix_default_number"), arg =>
			{
				var item = arg as Contract;
				if (item != null)
				{
					// A contract whose mobile_sync is New shows the translated new label in place
					// of rc_num.
					if (item.mobile_sync == ObjectStatus.New)
					{
						return Language.Translate("prilatix_new_lbl");
					}
					try
					{
						return item.rc_num;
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
				DefaultWidth = 75,
				Enabled = true,
				FilterType = FilterType.Number,
				DataType = DataType.Number,
				AltTitle = Language.Translate("prilatix_contract_num")
			});

			result.Columns.Add(new TextColumn("Contract.insert_date", Language.Translate("prilatix_default_created_at"), arg =>
			{
				var item = arg as Contract;
				if (item != null)
				{
					// Year 1 is the default DateTime value, treated as unset and shown blank.
					if (item.insert_date.Year == 1)
					{
						return "";
					}
					try
					{
						return DateTimeHelper.DateWithTime(item.insert_date);
					}catch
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

			result.Columns.Add(new TextColumn("Contract.rc_code", Language.Translate("deal_code"), arg =>
			{
				var item = arg as Contract;
				if (item != null)
				{
					try
					{
						return item.rc_code;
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
				FilterType = FilterType.String,
				DataType = DataType.String,
				AltTitle = Language.Translate("deal_code"),
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as ContractManager;
						if (item != null)
						{
							return item.Code;
						}
					}
					return null;
				}
			});

			result.Columns.Add(new TextColumn("Contract.rc_title", Language.Translate("deal_title"), arg =>
			{
				var item = arg as Contract;
				if (item != null)
				{
					try
					{
						return item.rc_title;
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
				Highlighted = true,
				Enabled = true,
				FilterType = FilterType.String,
				DataType = DataType.String,
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as ContractManager;
						if (item != null)
						{
							return item.Title;
						}
					}
					return null;
				}
			});

			result.Columns.Add(new TextColumn("Company.customer", Language.Translate("customer"), arg =>
			{
				var item = arg as Contract;
				if (item != null)
				{
					try
					{
						return item.company_name;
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
				DataQuery = new string[] { "Company", "id, name as value", "status=\'A\' and id", "status=\'A\' AND name_nd", "ORDER BY name ASC" },
				altKey = "Company.id",
				DataType = DataType.Number,
				GetId = arg =>
				{
					var item = arg as Contract;
					if (item != null)
					{
						// GetId returns id_company so filtering compares company ids while the
						// cell shows company_name.
						return item.id_company;
					}
					return null;
				},
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as ContractManager;
						if (item != null)
						{
							return item.Customer;
						}
					}
					return null;
				}
			});

			result.Columns.Add(new TextColumn("Contact.fullname", Language.Translate("rc_coordinator"), arg =>
			{
				var item = arg as Contract;
				if (item != null)
				{
					try
					{
						// The cell shows cooordinator_name, but the filter runs against the
						// coordinator contact list keyed by Contact.id. The column has no GetId or
						// EditField and starts disabled.
						return item.cooordinator_name;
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
				Enabled = false,
				FilterType = FilterType.Object,
				DataSet = contactsCoordinators,
				altKey = "Contact.id",
				DataType = DataType.Number
			});

			result.Columns.Add(new TextColumn("Contract.rc_status_id",
												Language.Translate("case_status_lbl"), arg =>
			{
				var item = arg as Contract;
				if (item != null)
				{
					try
					{
						// For example, rc_status_id 3 returns the value of the status whose id is
						// 3; no match falls through to the empty string below.
						foreach (var contractStatus in statuses)
						{
							if (item.rc_status_id == (int)contractStatus.id)
							{
								return contractStatus.value;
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
				DataType = DataType.Number,
				DataSet = statuses,
				AltTitle = Language.Translate("prilatix_contract_status"),
				GetId = arg =>
				{
					var item = arg as Contract;
					if (item != null)
					{
						return item.rc_status_id;
					}
					return null;
				},
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as ContractManager;
						if (item != null)
						{
							return item.Status;
						}
					}
					return null;
				}
			});

			result.Columns.Add(new TextColumn("Contract.rc_phase_id",
												Language.Translate("rc_phase"), arg =>
			{
				var item = arg as Contract;
				if (item != null)
				{
					try
					{
						foreach (var contractPhase in phases)
						{
							if (item.rc_phase_id == (int)contractPhase.id)
							{
								return contractPhase.value;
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
				DisabledByAcl = (bool)(PrilatixApp.Config.GlobalSettings.contract.phases == null || PrilatixApp.Config.GlobalSettings.contract.phases.enabled == false),
				FilterType = FilterType.Object,
				DataType = DataType.Number,
				DataSet = phases,
				GetId = arg =>
				{
					var item = arg as Contract;
					if (item != null)
					{
						return item.rc_phase_id;
					}
					return null;
				},
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as ContractManager;
						if (item != null)
						{
							return item.Phases;
						}
					}
					return null;
				}
			});

			result.Columns.Add(new TextColumn("Contract.cat_type_id",
	Language.Translate("default_type"), arg =>
			{
				var item = arg as Contract;
				if (item != null)
				{
					try
					{
						foreach (var duration in types)
						{
							if (item.cat_type_id == (int)duration.id)
							{
								return duration.value;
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
				DisabledByAcl = (bool)(PrilatixApp.Config.GlobalSettings.contract.types == null || PrilatixApp.Config.GlobalSettings.contract.types.status == 0),
				FilterType = FilterType.Object,
				DataType = DataType.Number,
				DataSet = types,
				GetId = arg =>
			   {
				   var item = arg as Contract;
				   if (item != null)
				   {
					   return item.cat_type_id;
				   }
				   return null;
			   },
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as ContractManager;
						if (item != null)
						{
							return item.Type;
						}
					}
					return null;
				}
			});


			result.Columns.Add(new TextColumn("User.nick",
	Language.Translate("rc_leader"), arg =>
			{
				var item = arg as Contract;
				if (item != null)
				{
					try
					{
						return item.solver_name;
					}
					catch
					{
						return "";
					}
				}
				return "";
			}, true)
			{
				// Leader filter uses the solvers list keyed by User.id, with GetId returning
				// id_leader, while the cell shows solver_name.
				Enabled = true,
				FilterType = FilterType.Object,
				DataSet = solvers,
				altKey = "User.id",
				DataType = DataType.Number,
				GetId = arg =>
					{
						var item = arg as Contract;
						if (item != null)
						{
							return item.id_leader;
						}
						return null;
					},
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as ContractManager;
						if (item != null)
						{
							return item.Leader;
						}
					}
					return null;
				}
			});

			// This and the three date columns after it share one pattern. An unset Year-1 date
			// shows blank, and any other date goes through DateWithTime. Each starts disabled and
			// edits a different ContractManager property.
			result.Columns.Add(new TextColumn("Contract.est_opening_date",
	Language.Translate("rc_est_start"), arg =>
			{
				var item = arg as Contract;
				if (item != null)
				{
					if (item.est_opening_date.Year == 1)
					{
						return "";
					}
					try
					{
						return DateTimeHelper.DateWithTime(item.est_opening_date);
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
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as ContractManager;
						if (item != null)
						{
							return item.ExpectedStart;
						}
					}
					return null;
				}
			});

			result.Columns.Add(new TextColumn("Contract.est_due_date",
	Language.Translate("rc_est_end"), arg =>
	   {
		   var item = arg as Contract;
		   if (item != null)
		   {
			   if (item.est_due_date.Year == 1)
			   {
				   return "";
			   }
			   try
			   {
				   return DateTimeHelper.DateWithTime(item.est_due_date);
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
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as ContractManager;
						if (item != null)
						{
							return item.ExptectedEnd;
						}
					}
					return null;
				}
			});

			result.Columns.Add(new TextColumn("Contract.opening_date",
				Language.Translate("rc_commencement"), arg =>
				{
					var item = arg as Contract;
					if (item != null)
					{
						if (item.opening_date.Year == 1)
						{
							return "";
						}
						try
						{
							return DateTimeHelper.DateWithTime(item.opening_date);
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
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as ContractManager;
						if (item != null)
						{
							return item.Commencement;
						}
					}
					return null;
				}
			});

			result.Columns.Add(new TextColumn("Contract.due_date",
												Language.Translate("case_rc_due_date_lbl"), arg =>
				{
					var item = arg as Contract;
					if (item != null)
					{
						if (item.due_date.Year == 1)
						{
							return "";
						}
						try
						{
							return DateTimeHelper.DateWithTime(item.due_date);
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
				EditField = manager =>
				{
					if (manager != null)
					{
						var item = manager as ContractManager;
						if (item != null)
						{
							return item.Deadline;
						}
					}
					return null;
				}
			});
			// Read-only computed column: no GetId or EditField, and it starts disabled.
			result.Columns.Add(new TextColumn("Fills", Language.Translate("req_fulfillments_section"),
					arg =>
					{
						var item = arg as Contract;
						if (item != null)
						{
							try
							{
								// Sums the duration values, which are fed to TimeSpan.FromSeconds
								// as seconds, and formats the total. For example, fills of 1800
								// and 3600 give 5400 s, a TimeSpan of 1:30:00, which
								// BaseFill.CalcDuration formats. No fills gives TimeSpan.Zero, and
								// a null list throws inside the try and shows blank.
								double totalSecs = 0;
								foreach (var fill in item.Fills)
								{
									totalSecs += fill.duration;
								}
								return BaseFill.CalcDuration(TimeSpan.FromSeconds(totalSecs));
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
				DataType = DataType.String,
			});

			result.Columns.Add(new TextColumn("InternalFills",
	Language.Translate("req_fulfillments_internalFulfillments_lbl"), arg =>
			{
				var item = arg as Contract;
				if (item != null)
				{
					try
					{
						// Same total over InteralFills; unlike the Fills column, this one starts
						// enabled.
						double totalSecs = 0;
						foreach (var fill in item.InteralFills)
						{
							totalSecs += fill.duration;
						}
						return BaseFill.CalcDuration(TimeSpan.FromSeconds(totalSecs));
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
				DataType = DataType.String,
			});

			return result;
		}
	}
}
