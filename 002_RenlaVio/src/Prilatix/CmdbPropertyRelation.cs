/*
 * Data record linking a base property to a property, with position, required and multivalue flags,
 * a value limit and a visibility condition string.
 */
namespace Prilatix
{
	public class CmdbPropertyRelation: IDatabaseObject
	{
		public int baseproperty_id { get; set; }
		[SQLite.PrimaryKey]
		public int id { get; set; }
		public bool multivalue { get; set; }
		public int multivalue_limit { get; set; }
		public int position { get; set; }
		public int property_id { get; set; }
		public bool required { get; set; }
		public int rights { get; set; }
		public string visibility_condition { get; set; }
	}
}
