/*
 * Data record attaching a property to a type, with group, position, required, unique and
 * multivalue settings, approval fields and update stamps; unset DateTime fields are
 * DateTime.MinValue.
 */
using System;

namespace Prilatix
{

	public class CmdbTypeProperties: IDatabaseObject
	{
		public bool approve { get; set; }
		public int approve_user_id { get; set; }
		public DateTime deleted_at { get; set; }
		public bool expandable { get; set; }
		[SQLite.PrimaryKey]
		public int id { get; set; }
		public bool multivalue { get; set; }
		public int multivalue_limit { get; set; }
		public int position { get; set; }
		public int property_group_id { get; set; }
		public int property_id { get; set; }
		public bool required { get; set; }
		public int rights { get; set; }
		public int type_id { get; set; }
		public int unique { get; set; }
		public DateTime updated_at { get; set; }
		public int updated_by { get; set; }
	}
}
