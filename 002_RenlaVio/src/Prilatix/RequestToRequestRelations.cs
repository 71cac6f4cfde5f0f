using ValroRo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using SQLite;
using Eto.Forms;
using System.Linq;

namespace Prilatix {
	/// <summary>
	/// Link between two requests. The same row is read from either side, and source_req_id says
	/// which request is being viewed.
	/// </summary>
	public class RequestToRequestRelations : IDatabaseObject, IOfflineObject, IListItem {

		public const string RELATION_TYPE_RELATED = "relates_to";
		public const string RELATION_TYPE_CLONES = "clones";
		public const string RELATION_TYPE_CLONED_BY = "cloned_by";

		/// <summary>
		/// Maps each type to how it reads from the other request. "relates_to" is symmetric, and
		/// "clones" and "cloned_by" are each other's reverse.
		/// </summary>
		public static Dictionary<string, string> OPOSITE_RELATION = new Dictionary<string, string> {
			{RELATION_TYPE_RELATED, RELATION_TYPE_RELATED},
			{RELATION_TYPE_CLONES, RELATION_TYPE_CLONED_BY},
			{RELATION_TYPE_CLONED_BY, RELATION_TYPE_CLONES}
		};

		#region GUI Helpers
		[JsonIgnore]
		[Ignore]
		public string Text {
			get { return ReqName; }
			set { }
		}

		[JsonIgnore]
		[Ignore]
		public string Key => source_req_id == request_id ? (related_request_id.ToString()) : (request_id.ToString());
		#endregion

		#region Offline Propertyies (db only)

		/// <summary>
		/// Post Ignore (circular referenc) error from the API
		/// </summary>
		[JsonIgnore]
		public string post_error { get; set; }


		[JsonIgnore]
		public string original_json { get; set; }

		[JsonIgnore]
		public string server_json { get; set; }

		/// <summary>
		/// Timestamp when syncing to API when record was already updated in local db
		/// </summary>
		[JsonIgnore]
		public DateTime updated_at_local { get; set; }
		#endregion

		#region API Data Propertyies

		/// <summary>
		/// Core DB id (only valid per installation
		/// </summary>
		[PrimaryKey]
		public int id { get; set; }

		/// <summary>
		/// Request that relation is related to
		/// </summary>
		public int request_id { get; set; }

		/// <summary>
		/// Request that relation points on
		/// </summary>
		public int related_request_id { get; set; }

		/// <summary>
		/// Key for typea, relation APi returns key and label
		/// </summary>
		public string relation_type { get; set; }

		/// <summary>
		/// opposite Key for typea, relation APi returns key and label
		/// </summary>
		public string opposite_relation_type { get; set; }

		/// <summary>
		/// Date of deletion.
		/// </summary>
		public DateTime deleted_at { get; set; }

		/// <summary>
		///Date of modification
		/// </summary>
		public DateTime updated_at { get; set; }

		/// <summary>
		/// Date of creation.
		/// </summary>
		public DateTime create_at { get; set; }

		/// <summary>
		/// Person having last updated the item
		/// </summary>
		public int updated_by { get; set; }

		/// <summary>
		/// Person having created the item
		/// </summary>
		public int creted_by { get; set; }

		/// <summary>
		/// Person having deleted the item
		/// </summary>
		public int deleted_by { get; set; }


		/// <summary>
		/// Date of deletion.
		/// </summary>
		public DateTime req_deleted_at { get; set; }

		/// <summary>
		/// Date of deletion.
		/// </summary>
		public DateTime relation_from_request_deleted_at { get; set; }

		#endregion

		#region Offline Helpers
		[JsonIgnore]
		public DateTime created_at_local { get; set; }

		#endregion

		#region helpers
		//getterless id original was inverted relation (newly created relation response)
		public int source_req_id { get; set; }

		private string _reqName;

		[JsonIgnore]
		[Ignore]
		public string ReqName { 
			get {
				
				// Without a viewing side the other request cannot be resolved, so the label is
				// empty.
				if (source_req_id == 0)
					return "";

				// The other request may not be synced locally yet. This text is shown as is,
				// without translation.
				if (RelatedRequest == null)
					return "missing in local DB";

				return RelationTypeLang + " - " + RelatedRequest?.Header + ": " + RelatedRequest?.req_title;
			}
		}

		private string relation_type_lang;

		[JsonIgnore]
		[Ignore]
		public string RelationTypeLang { 
			get { 
				if (String.IsNullOrEmpty(relation_type_lang))
					relation_type_lang = Language.Translate(source_req_id == request_id ? relation_type : opposite_relation_type);
				return relation_type_lang;
			} 
		}

		private Request _relatedRequest;

		[JsonIgnore]
		[Ignore]
		public Request RelatedRequest { 
			get 
			{
				if (_relatedRequest == null) {
					// Lazily loads the other request from the local store. A null result is not
					// cached, so each read queries again until the request exists.
					_relatedRequest = PrilatixRepository.GetItem<Request>(source_req_id == request_id ? related_request_id : request_id);
				}

				return _relatedRequest;
			}
			set {
				_relatedRequest = value;
			}
		}

		//Offline
		/// <summary>
		/// Current user rights
		/// </summary>
		public int rights { get; set; }

		/// <summary>
		/// Enum about current item status
		/// </summary>
		public Enums.ObjectStatus mobile_sync {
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

		[JsonIgnore]
		[Ignore]
		public DateTime UPDATED_AT => updated_at;

		[JsonIgnore]
		[Ignore]
		public int UPDATED_BY => updated_by;

		[Ignore]
		public DateTime timestamp_check => UPDATED_AT;

		[JsonIgnore]
		[Ignore]
		public int draft_id { get; set; }
		#endregion

		#region API messages
		[JsonIgnore]
		[Ignore]
		/// <summary>
		/// transfered msg from API
		/// </summary>
		public InovaMsg api_msg { get; set; }
		#endregion

		public void Save() {
			
		}

		public void RemoveChilds() {
			
		}

		public static List<InovaObject> GetTypes() {
			return new List<InovaObject> {
				new InovaObject {
					id = RELATION_TYPE_RELATED,
					value = Language.Translate(RELATION_TYPE_RELATED)

				},
				new InovaObject {
					id = RELATION_TYPE_CLONES,
					value = Language.Translate(RELATION_TYPE_CLONES)

				},
				new InovaObject {
					id = RELATION_TYPE_CLONED_BY,
					value = Language.Translate(RELATION_TYPE_CLONED_BY)

				}
			};

		}

		/// <summary>
		/// Returns the translated label for a relation type key, the same text GetTypes uses.
		/// </summary>
		public static string GetEnumByKey(string key) {
			return Language.Translate(key);
		}
	}
}
