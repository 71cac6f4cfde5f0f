/*
 * Data record for a billing line tied to a contract and a parent, with an int primary key,
 * quantity, title, type code and archive and deletion stamps; unset DateTime fields hold
 * DateTime.MinValue.
 */
using System;
using Newtonsoft.Json;

namespace Prilatix
{
	public class BillingItem : IDatabaseObject
	{
		/// <summary>
		/// Named type codes; they are not consecutive, since flat is 10 rather than 2.
		/// </summary>
		public const int FLAT = 10;
		public const int HOURLY = 0;
		public const int UNIT = 1;

		public DateTime archived_at { get; set; }
		public int archived_by { get; set; }
		public int contract_id { get; set; }
		public int parent_id { get; set; }
		public int rma { get; set; }
		public DateTime deleted_at { get; set; }
		public int deleted_by { get; set; }
		public bool global { get; set; }
		[SQLite.PrimaryKey]
		public int id { get; set; }
		public bool permanent { get; set; }
		public double quantity { get; set; }
		public int rights { get; set; }
		public bool selected { get; set; }
		public string title { get; set; }
		public int type { get; set; }
	}
}
