/*
 * Defines the work order record kept in the local SQLite database and exchanged with the API as
 * JSON, together with its status rules. Status lists come from EnumManager.WorkOrderStatus with a
 * translated fallback. GetAllowedStatus narrows that list to the moves permitted from a current
 * status, and GetStatusName resolves one id through a per-user cache. Name and description pass
 * through normalizing properties that also fill indexed diacritic-free columns. Save reruns those
 * setters and sets the status of a new record, and the ShouldSerialize methods drop unset ids from
 * outgoing JSON.
 */
using Eto.Forms;
using ValroRo;
using Newtonsoft.Json;
using RestSharp.Deserializers;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix {
	/// <summary>
	/// Wrapper holding a list of DeviceObject entries in objectRelations.
	/// </summary>
	public class WorkOrderDevices {
		public List<DeviceObject> objectRelations {
			get;
			set;
		}
	}

	public class WorkOrder : BaseFiles, IDatabaseObject, IOfflineObject, IListItem {

		/// <summary>
		/// Maps a user id to the status list read from EnumManager.WorkOrderStatus(true).
		/// GetStatusName adds an entry the first time it meets a user id and reuses it afterwards,
		/// even when the stored list is empty.
		/// </summary>
		private static Dictionary<int, List<InovaObject>> statusCache = new Dictionary<int, List<InovaObject>>();

		#region API Data Propertyies
		/// <summary>
		/// Core DB id (only valid per installation
		/// </summary>
		[PrimaryKey]
		public int id { get; set; }

		/// <summary>
		/// WO administrator (person)
		/// </summary>
		public int admin_id { get; set; }

		/// <summary>
		/// Number od WO (provides by catalog and requst)
		/// </summary>
		public int number { get; set; }

		/// <summary>
		/// Catalog id
		/// </summary>
		public int work_order_catalog_id { get; set; }


		/// <summary>
		/// Request id
		/// </summary>
		public int request_id { get; set; }

		/// <summary>
		/// Status
		/// </summary>
		public int status_id { get; set; }

		/// <summary>
		/// Person who enter the WO
		/// </summary>
		public int entered_by { get; set; }

		/// <summary>
		/// Person who resolving the WO
		/// </summary>
		public int solver_id { get; set; }
		public int solver_id_prev_value { get; set; }

		/// <summary>
		/// Person group who resolving the WO arent solver_group
		/// </summary>
		public int solver_group_id { get; set; }
		public int approval_id { get; set; }

		/// <summary>
		/// Title
		/// </summary>
		[JsonIgnore]
		public string name { get; set; }

		/// <summary>
		/// Description
		/// </summary>
		[JsonIgnore]
		public string description { get; set; }

		/// <summary>
		/// Solver comment
		/// </summary>
		public string solver_comment { get; set; }

		/// <summary>
		/// Person who asked about the WO created - can be a person, email, phone number.
		/// </summary>
		[JsonConverter(typeof(JsonConverterObjectToString))]
		public string applicant { get; set; }

		/// <summary>
		/// End (date and time) of resolve a WO
		/// </summary>
		public DateTime assign_due_date { get; set; }

		/// <summary>
		/// Date and time when WO was assigned to solver
		/// </summary>
		public DateTime assigned_at { get; set; }

		/// <summary>
		/// End (date and time) of resolve a WO
		/// </summary>
		public DateTime due_date { get; set; }

		/// <summary>
		/// Date and time when WO was resolved
		/// </summary>
		public DateTime resolved_at { get; set; }

		/// <summary>
		/// Date of creation.
		/// </summary>
		public DateTime created_at { get; set; }

		/// <summary>
		/// Person having created the item
		/// </summary>
		public int created_by { get; set; }

		/// <summary>
		///Date of modification
		/// </summary>
		public DateTime updated_at { get; set; }

		/// <summary>
		/// Person having updated the item
		/// </summary>
		public int updated_by { get; set; }

		/// <summary>
		/// Date of delete
		/// </summary>
		public DateTime deleted_at { get; set; }

		/// <summary>
		/// Person having deleted the item
		/// </summary>
		public int deleted_by { get; set; }


		/// <summary>
		/// ((BOOL!)) Preferential by master store
		/// </summary>
		[JsonIgnore]
		public int preferential {
			get;
			set;
		}

		/// <summary>
		/// Current user rights
		/// </summary>
		public int rights { get; set; }
		#endregion

		#region API UpSync
		[JsonIgnore]
		[Ignore]
		public DateTime UPDATED_AT => updated_at;

		[JsonIgnore]
		[Ignore]
		public int UPDATED_BY => updated_by;
		#endregion

		#region GUI Helpers
		[JsonIgnore]
		[Ignore]
		public string Text {
			get { return name; }
			set { }
		}

		[JsonIgnore]
		[Ignore]
		public string Key => id.ToString();

		#endregion

		#region Offline Propertyies (db only)
		/// <summary>
		/// Timestamp when syncing to API when record was already updated in local db
		/// </summary>
		[JsonIgnore]
		public DateTime updated_at_local { get; set; }

		[JsonIgnore]
		public DateTime created_at_local { get; set; }

		/// <summary>
		/// Post Ignore (circular referenc) error from the API
		/// </summary>
		[JsonIgnore]
		public string post_error { get; set; }

		[JsonIgnore]
		public string original_json {
			get;
			set;
		}

		[JsonIgnore]
		public string server_json {
			get;
			set;
		}

		/// <summary>
		/// Partial Sync
		/// </summary>
		[JsonIgnore]
		public bool auto_sync_failed {
			get;
			set;
		}

		[IndexedAttribute]
		[JsonIgnore]
		public string name_nd { get; set; }

		/// <summary>
		/// Because name is JsonIgnore, both Newtonsoft.Json and RestSharp's DeserializeAs map the
		/// "name" key here, so every deserialized name also fills the indexed name_nd with
		/// diacritics removed. Assigning name directly leaves name_nd stale until Save runs. Ignore
		/// keeps this property out of the SQLite table, which stores name and name_nd.
		/// </summary>
		[DeserializeAs(Name = "name")]
		[Ignore]
		[JsonProperty("name")]
		public string NormalizedName {
			get { return name; }
			set {
				name_nd = StringUtils.RemoveDiacritics(value);
				name = value;
			}
		}

		[IndexedAttribute]
		[JsonIgnore]
		public string description_nd { get; set; }

		/// <summary>
		/// Same mapping as NormalizedName for the "description" key, keeping description_nd in step
		/// with description.
		/// </summary>
		[DeserializeAs(Name = "description")]
		[Ignore]
		[JsonProperty("description")]
		public string NormalizedDescription {
			get { return description; }
			set {
				description_nd = StringUtils.RemoveDiacritics(value);
				description = value;
			}
		}
		#endregion

		#region API Joins
		[JsonIgnore]
		public string company_name { get; set; }

		[JsonIgnore]
		public string solver_name { get; set; }

		[JsonIgnore]
		public string created_by_name { get; set; }

		[JsonIgnore]
		public string updated_by_name { get; set; }

		[JsonIgnore]
		public string entered_by_name { get; set; }
		#endregion

		#region API messages

		[JsonIgnore]
		[Ignore]
		public int draft_id { get; set; }

		[JsonIgnore]
		[Ignore]
		/// <summary>
		/// transfered msg from API
		/// </summary>
		public InovaMsg api_msg { get; set; }
		#endregion

		[Ignore]
		public DateTime timestamp_check => UPDATED_AT;

		#region Permissions
		/// <summary>
		/// Returns false only when the request exists locally, the enabledByReqTypes setting parses
		/// to a non-empty map of type id strings to flags, and no key with flag 1 equals the
		/// request's cat_type_id as text. With {"3":1,"4":0}, cat_type_id 3 gives true and 4 gives
		/// false, and a map of all zeros blocks every type. A missing request, an empty map or any
		/// exception yields true.
		/// </summary>
		public static bool CanCreateFromRequest(int requestId)
        {
			try
			{
				var req = PrilatixRepository.GetItem<Request>(requestId);
				if (req != null)
				{
					var enabledType = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, int>>(PrilatixApp.Config.GlobalSettings.workorder.enabledByReqTypes);
					var enabled = enabledType.ToList();
					if(enabled!=null && enabled.Count > 0){
						var hasType = enabled.Where(arg => arg.Value == 1).Select(arg => arg.Key).FirstOrDefault(arg => arg == req.cat_type_id.ToString());
						if (hasType == null)
							return false;
                    }
				}
			}
			catch
			{
			}
			return true;
		}
		#endregion

		#region Statutes
		public const int STATUS_NEW = 0;
		public const int STATUS_CREATED = 1;
		public const int STATUS_ASSIGNED = 2;
		public const int STATUS_WAITING_FOR_APPROVAL = 3;
		public const int STATUS_REJECTED = 4;
		public const int STATUS_SOLVING = 5;
		public const int STATUS_WAITING_FOR_CUSTOMER = 6;
		public const int STATUS_WAITING_FOR_SUPPLIER = 7;
		public const int STATUS_FINISHED = 8;
		public const int STATUS_CANCELED = 9;

		/// <summary>
		/// With the default -1 every status is returned; otherwise only the codes allowed from
		/// current, plus current itself, in the order of the source list. From ASSIGNED, SOLVING or
		/// either waiting status, those four plus FINISHED and CANCELED are allowed, so current 5
		/// yields 2, 5, 6, 7, 8, 9. FINISHED or CANCELED can only return to SOLVING, so 8 yields 5
		/// and 8. CREATED yields only itself, and any other negative value yields an empty list.
		/// </summary>
		public static List<InovaObject> GetAllowedStatus(int current = -1) {
			var statutes = new List<InovaObject>();
			var all = EnumManager.WorkOrderStatus(true);
			List<int> codes = new List<int>();
			
			// When the enum manager returns nothing, this translated built-in list is used, and
			// its order, not the numeric order, decides the order of the result.
			if (all.Count == 0) {
				all = new List<InovaObject> {
					new InovaObject {
						id = STATUS_NEW,
						value = Language.Translate("wo_status_new")
					},
					new InovaObject {
						id = STATUS_ASSIGNED,
						value = Language.Translate("wo_status_assigned")
					},
					new InovaObject {
						id = STATUS_SOLVING,
						value = Language.Translate("wo_status_solving")
					},
					new InovaObject {
						id = STATUS_WAITING_FOR_CUSTOMER,
						value = Language.Translate("wo_status_w_customer")
					},
					new InovaObject {
						id = STATUS_WAITING_FOR_SUPPLIER,
						value = Language.Translate("wo_status_w_supplier")
					},
					new InovaObject {
						id = STATUS_FINISHED,
						value = Language.Translate("wo_status_finnished")
					},
					new InovaObject {
						id = STATUS_CANCELED,
						value = Language.Translate("offer_canceled")
					},
					new InovaObject {
						id = STATUS_WAITING_FOR_APPROVAL,
						value = Language.Translate("wo_status_w_approval")

					},
					new InovaObject {
						id = STATUS_CREATED,
						value = Language.Translate("wo_status_created")
					},
					new InovaObject {
						id = STATUS_REJECTED,
						value = Language.Translate("wo_status_rejected")
					}
				};
			}

			switch (current) {
				case STATUS_ASSIGNED:
				case STATUS_SOLVING:
				case STATUS_WAITING_FOR_CUSTOMER:
				case STATUS_WAITING_FOR_SUPPLIER:
					codes = new List<int> {
						STATUS_ASSIGNED, STATUS_SOLVING, STATUS_WAITING_FOR_CUSTOMER, STATUS_WAITING_FOR_SUPPLIER, STATUS_FINISHED, STATUS_CANCELED
					};
					break;
				case STATUS_FINISHED:
				case STATUS_CANCELED:
					codes = new List<int> {
						STATUS_SOLVING
					};
					break;
			}

			if (current >= 0) {
				codes.Add(current);
			}

			codes = codes.Distinct().ToList();

			foreach (var stat in all) {
				if (current != -1) {
					if (codes.Contains((int)stat.id))
						statutes.Add(stat);
				} else {
					statutes.Add(stat);
				}

			}
			return statutes;
		}

		

		/// <summary>
		/// Statuses with a constant are translated from fixed keys. Any other id, such as a custom
		/// status 12, is looked up in the current user's cached server list, comparing only entries
		/// whose id is an int, and "?" is returned when none matches.
		/// </summary>
		public static string GetStatusName(int status) {
			switch (status) {
				case STATUS_NEW:
					return Language.Translate("wo_status_new");
				case STATUS_CREATED:
					return Language.Translate("wo_status_created");

				case STATUS_ASSIGNED:
					return Language.Translate("wo_status_assigned");

				case STATUS_WAITING_FOR_APPROVAL:
					return Language.Translate("wo_status_w_approval");

				case STATUS_SOLVING:
					return Language.Translate("wo_status_solving");

				case STATUS_WAITING_FOR_CUSTOMER:
					return Language.Translate("wo_status_w_customer");

				case STATUS_WAITING_FOR_SUPPLIER:
					return Language.Translate("wo_status_w_supplier");

				case STATUS_FINISHED:
					return Language.Translate("wo_status_finnished");

				case STATUS_CANCELED:
					return Language.Translate("offer_canceled");
				default:

					if (!statusCache.ContainsKey(PrilatixApp.Config.User.id)) {
						statusCache.Add(PrilatixApp.Config.User.id, EnumManager.WorkOrderStatus(true));
					}

					if (statusCache.TryGetValue(PrilatixApp.Config.User.id, out List<InovaObject> statutes)) {
						var stat = statutes?.FirstOrDefault(arg => arg.id is int m && m == status);
						if (stat != null)
							return stat.value;
					}
						
					return "?";
			}
		}
		#endregion

		#region Mode Priority
		public const int MODE_PRIORITY_UNASSIGNED = 1;
		public const int MODE_PRIORITY_MINE = 2;
		public const int MODE_PRIORITY_OTHERS = 3;
		#endregion

		#region Required patches
		private List<Fill> _fills = null;

		/// <summary>
		/// Queries Fill rows whose work_order_id equals id on first read and keeps the list, so
		/// later inserts or a changed id are not seen by this instance.
		/// </summary>
		public List<Fill> Fills {
			get {
				if (_fills == null) {
					_fills = PrilatixRepository.Query<Fill>("SELECT * FROM Fill WHERE work_order_id = ?", id);
				}

				return _fills;
			}
		}

		//Serialization overrides

		public bool ShouldSerializeadmin_id() {
			// Newtonsoft.Json calls a public ShouldSerialize method named after a property to
			// decide whether to write it; each id check here leaves the field out while it is 0 or
			// negative.
			return admin_id > 0;
		}
		public bool ShouldSerializework_order_catalog_id() {
			return work_order_catalog_id > 0;
		}
		public bool ShouldSerializerequest_id() {
			return request_id > 0;
		}
		public bool ShouldSerializestatus_id() {
            return status_id > 0;
        }

		public bool ShouldSerializeentered_by() {
			return entered_by > 0;
		}
		public bool ShouldSerializesolver_id() {
			return solver_id > 0;
		}
		public bool ShouldSerializesolver_id_prev_value() {
			return solver_id_prev_value > 0;
		}
		public bool ShouldSerializeapproval_id() {
			return approval_id > 0;
		}
		public bool ShouldSerializesolver_group_id() {
			return solver_group_id > 0;
		}
		/// <summary>
		/// Year 1 means timestamp_check, and so updated_at, still holds default(DateTime); the
		/// field is then left out of the JSON.
		/// </summary>
		public bool ShouldSerializetimestamp_check() {
			return !(timestamp_check.Year == 1);
		}
		#endregion

		/// <summary>
		/// New records show an empty header; otherwise number 42 gives "WO-42".
		/// </summary>
		public string Header => mobile_sync != Enums.ObjectStatus.New ? ("WO-" + number) : (""); 

		public void Save() {
			files = files;
			// Rerunning the normalizing setters refreshes name_nd and description_nd for values
			// that were assigned to name or description directly.
			NormalizedDescription = description;
			NormalizedName = name;

			// For a new record the solver decides the status: a group without a solver sets NEW,
			// and any solver sets ASSIGNED, which wins because it is checked last. Group 3 with
			// solver 0 gives 0; with solver 8 it gives 2; with neither set, status_id keeps its
			// value.
			if (mobile_sync == Enums.ObjectStatus.New) {
				if (solver_group_id > 0 && solver_id == 0) {
					status_id = STATUS_NEW; //Not Assigned
                }
				if(solver_id > 0) {
					status_id = STATUS_ASSIGNED;
				}
			}
		}
		public void RemoveChilds() {
		}
	}
}
