using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Grpc.Core;
using ValroRo;
using Newtonsoft.Json;
using RestSharp;
using SQLite;

namespace Prilatix {
	public class Offer : IDatabaseObject, IOfflineObject, IListItem {
		#region Statutes
		public const int STATUS_IN_PREPARATION = 1;
		public const int STATUS_TO_VERIFICATION = 2;
		public const int STATUS_VERIFIED = 3;
		public const int STATUS_TO_APPROVE = 4;
		public const int STATUS_APPROVED = 5;
		public const int STATUS_DENIED = 6;
		public const int STATUS_PARTIALLY_APPROVED_PARTIALLY_DENIED = 7;
		public const int STATUS_PROCESSED = 8;
		public const int STATUS_CANCELLED = 9;
		public const int STATUS_ITEM_ACCEPTATION = 10;

		/// <summary>
		/// Builds the translated status list used for pickers. STATUS_ITEM_ACCEPTATION (10) has no
		/// entry here, so a record in that status finds no label in this list.
		/// </summary>
		public static List<InovaObject> GetStatutes() {
			return new List<InovaObject> {
				new InovaObject {
					id = STATUS_IN_PREPARATION,
					value = Language.Translate("offer_in_preparation")
				},
				new InovaObject {
					id = STATUS_TO_VERIFICATION,
					value = Language.Translate("offer_to_verification")
				},
				new InovaObject {
					id = STATUS_VERIFIED,
					value = Language.Translate("offer_verified")
				},
				new InovaObject {
					id = STATUS_TO_APPROVE,
					value = Language.Translate("offer_to_approve")
				},
				new InovaObject {
					id = STATUS_APPROVED,
					value = Language.Translate("offer_approved")
				},
				new InovaObject {
					id = STATUS_DENIED,
					value = Language.Translate("offer_denied")
				},
				new InovaObject {
					id = STATUS_PARTIALLY_APPROVED_PARTIALLY_DENIED,
					value = Language.Translate("offer_partially_approved")
				},
				new InovaObject {
					id = STATUS_PROCESSED,
					value = Language.Translate("offer_processed")
				},
				new InovaObject {
					id = STATUS_CANCELLED,
					value = Language.Translate("offer_canceled")
				}
			};
		}

		#endregion

		#region Verification codes
		/// <summary>
		/// Approval depth codes. They share the values 1 and 2 with VERIFIED and PARTIALY_VERIFIED,
		/// so the meaning of a stored number depends on which field holds it.
		/// </summary>
		public const int ONE_LEVEL_AFFIRMANCE = 1;
		public const int TWO_LEVEL_AFFIRMANCE = 2;
		public const int CANCELED = 0;
		public const int VERIFIED = 1;
		public const int PARTIALY_VERIFIED = 2;

		/// <summary>
		/// Translated verification results. CANCELED is 0, so an int field that was never set reads
		/// as cancelled when looked up in this list.
		/// </summary>
		public static List<InovaObject> GetVerifyCodes() {
			return new List<InovaObject> {
				new InovaObject {
					id = CANCELED,
					value = Language.Translate("offer_verify_canceled")
				},
				new InovaObject {
					id = VERIFIED,
					value = Language.Translate("offer_verify_verified")
				},
				new InovaObject {
					id = PARTIALY_VERIFIED,
					value = Language.Translate("offer_verify_partially_verified")
				}
			};
		}
		#endregion

		#region GUI helpers
		[JsonIgnore]
		[Ignore]
		public string Text {
			// List label in the form "id: title", for example "42: Printer toner". A null title
			// gives "42: ".
			get { return id + ": " + title; }
			// The setter is empty because the list item interface requires one and the label is
			// always derived.
			set { }
		}

		[JsonIgnore]
		[Ignore]
		public string Key => id.ToString();
		#endregion

		#region API Data Propertyies

		/// <summary>
		/// Core DB id (only valid per installation
		/// </summary>
		[PrimaryKey]
		public int id { get; set; }

		/// <summary>
		/// Offer’s alignement 
		/// </summary>
		public string code { get; set; }

		/// <summary>
		/// Offer title
		/// </summary>
		public string title { get; set; }

		public int company_id { get; set; }
		public int responsible_person_id { get; set; }
		public int contract_id { get; set; }

		/// <summary>
		/// Request being resolved with the offer.(CDR or CDI)
		/// </summary>
		public int request_id { get; set; }

		/// <summary>
		/// offer’s status
		/// </summary>
		public int offer_status { get; set; }

		/// <summary>
		/// Date of the last update of the offers’s status
		/// </summary>
		public DateTime offer_status_changed_at { get; set; }

		public DateTime date_valid_to { get; set; }

		/// <summary>
		/// Estimated date for the completion of the item.
		/// </summary>
		public DateTime estimated_date_due { get; set; }

		public int currency_id { get; set; }
		public string first_description { get; set; }
		public string second_description { get; set; }

		/// <summary>
		/// Summary item price
		/// </summary>
		public double price_total { get; set; }

		/// <summary>
		/// Verified total price
		/// </summary>
		public double verified_price_total { get; set; }

		/// <summary>
		/// Summary item price with VAT
		/// </summary>
		public double price_total_with_vat { get; set; }

		/// <summary>
		/// Verified total price wiht VAT
		/// </summary>
		public double verified_price_total_with_vat { get; set; }

		/// <summary>
		/// Offer verified from MAster
		/// </summary>
		public bool verified { get; set; }


		/// <summary>
		/// Date of verification.
		/// </summary>
		public DateTime verified_at { get; set; }

		/// <summary>
		/// Person having verified the offer
		/// </summary>
		public int verified_by { get; set; }

		/// <summary>
		/// Date of approval.
		/// </summary>
		public DateTime approved_at { get; set; }

		/// <summary>
		/// Person having approved the offer
		/// </summary>
		public int approved_by { get; set; }

		/// <summary>
		/// Approved by external person - through web portal
		/// </summary>
		public string approved_by_external { get; set; }



		/// <summary>
		/// Drafting blocked warehouses autocomplete
		/// </summary>
		public int notify_block { get; set; }

		/// <summary>
		/// Drafting blocked warehouses autocomplete
		/// </summary>
		public int notify_customer_block { get; set; }


		/// <summary>
		/// Date of creation.
		/// </summary>
		public DateTime created_at { get; set; }

		/// <summary>
		/// Person having created the item
		/// </summary>
		public int created_by { get; set; }


		/// <summary>
		/// Date of modification.
		/// </summary>
		public DateTime updated_at { get; set; }
		/// <summary>
		/// Read-only aliases expose the audit fields under the names used by the offline sync
		/// interface.
		/// </summary>
		public DateTime UPDATED_AT => updated_at;

		/// <summary>
		/// Person having last updated the item
		/// </summary>
		public int updated_by { get; set; }
		public int UPDATED_BY => updated_by;

		/// <summary>
		/// Date of deletion
		/// </summary>
		public DateTime deleted_at { get; set; }

		/// <summary>
		/// Person having deleted the item
		/// </summary>
		public int deleted_by { get; set; }

		/// <summary>
		/// Current user rights
		/// </summary>
		public int rights { get; set; }
		#endregion

		#region Offline Propertyies (db only)
		/// <summary>
		/// Enum about current item status
		/// </summary>
		public Enums.ObjectStatus mobile_sync { get; set; }

		/// <summary>
		/// Partial synced
		/// </summary>
		public bool auto_sync_failed { get; set; }

		/// <summary>
		/// Timestamp to check if sync already performed
		/// </summary>
		public DateTime timestamp_check => updated_at;

		/// <summary>
		/// Timestamp when syncing to API when record was already updated in local db
		/// </summary>
		public DateTime updated_at_local { get; set; }

		/// <summary>
		/// memory of original object without trigger
		/// </summary>
		public int draft_id { get; set; }

		/// <summary>
		/// Kept out of the local table, so an API message only lasts as long as the object in
		/// memory.
		/// </summary>
		[Ignore]
		/// <summary>
		/// transfered msg from API
		/// </summary>
		public InovaMsg api_msg { get; set; }

		/// <summary>
		/// Original values before edit
		/// </summary>
		public string original_json { get; set; }
		/// <summary>
		/// Values on server before edit
		/// </summary>
		public string server_json { get; set; }

		/// <summary>
		/// Post Ignore (circular referenc) error from the API
		/// </summary>
		public string post_error { get; set; }
		#endregion

		#region Offline Helpers
		/// <summary>
		/// Kept out of the JSON payload, so the local creation time is never sent to the server.
		/// </summary>
		[JsonIgnore]
		public DateTime created_at_local { get; set; }
		#endregion
		//Computed fields on API not mapped
		#region Joins

		/// <summary>
		/// Supplier company name
		/// </summary>
		public string company_name { get; set; }

		/// <summary>
		/// Contract manager name (in goodsdesk - line manager)
		/// </summary>
		public string leader_name { get; set; }

		/// <summary>
		/// Referenced request
		/// </summary>
		public string request_name { get; set; }

		/// <summary>
		/// Framework contract title
		/// </summary>
		public string contract_name { get; set; }

		//Audit fields
		public string creator_name { get; set; }
		public string updater_name { get; set; }
		public string approver_name { get; set; }
		#endregion
	
		/// <summary>
		/// The interface requires these members. Offer has no child records to remove and no
		/// derived fields to refresh before storing.
		/// </summary>
		public void RemoveChilds() {
		}
	
		public void Save() {
		}
	}
}
