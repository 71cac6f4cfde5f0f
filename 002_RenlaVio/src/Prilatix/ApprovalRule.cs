/*
 * Holds one approval rule as a SQLite row keyed by id, with who/when columns for creation, update
 * and deletion. The constants give named values for the category_id, request_restrict and type
 * codes. No code here checks that the stored fields use those values.
 */
using SQLite;
using System;

namespace Prilatix
{
	public class ApprovalRule : IDatabaseObject
	{
		public int admin_id { get; set; }
		public int category_id { get; set; }
		public DateTime created_at { get; set; }
		public int created_by { get; set; }
		public int days_from { get; set; }
		public int days_to { get; set; }
		public string daysoff_positions { get; set; }
		public int daysoff_rule { get; set; }
		public string daysoff_types { get; set; }
		public string daysoff_users { get; set; }
		public DateTime deleted_at { get; set; }
		public int deleted_by { get; set; }
		public string desc { get; set; }
		[PrimaryKey]
		public int id { get; set; }
		public string name { get; set; }
		public int num { get; set; }
		public int request_restrict { get; set; }
		public int required_num { get; set; }
		public int rights { get; set; }
		public int type { get; set; }
		public DateTime updated_at { get; set; }
		public int updated_by { get; set; }
		/// <summary>
		/// Category codes for category_id. The request restriction pair and the type pair below are
		/// used the same way for request_restrict and type.
		/// </summary>
		public const int CATEGORY_DAYSOFF = 2;
		public const int CATEGORY_DEFAULT = 1;
		public const int CATEGORY_REQUEST_CUSTOMER = 3;
		public const int CATEGORY_REQUEST_DYNAMIC = 4;
		public const int REQUEST_RESTRICT_SOFT = 2;
		public const int REQUEST_RESTRICT_STRICT = 1;
		public const int TYPE_PARALLEL = 2;
		public const int TYPE_SERIAL = 1;
	}
}
