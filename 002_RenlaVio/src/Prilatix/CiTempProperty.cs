/*
 * Extends CmdbCiBaseProperty with a flat set of baseprop_, prop_ and ciprop_ fields. The id
 * primary key, the files_blob/fileList pair and the FindCI and sync helpers are all inherited. The
 * added fields are plain data that no code here reads.
 */
namespace Prilatix
{
	/// <summary>
	/// The new fields become extra columns and JSON members next to the inherited ones.
	/// </summary>
	public class CiTempProperty : CmdbCiBaseProperty
	{


		public string baseprop_apipath_custom { get; set; }
		public int baseprop_apipath_id { get; set; } 
		public string baseprop_apipath_params { get; set; }
		public int baseprop_customenum_id { get; set; }
		public bool baseprop_multivalue { get; set; }
		public int baseprop_multivalue_limit { get; set; }
		public string baseprop_name { get; set; }
		public bool baseprop_required { get; set; }
		public int basetype_id { get; set; }
		public bool ciprop_custom { get; set; }
		public int ciprop_id { get; set; }
		public int position { get; set; }
		public bool prop_approve { get; set; }
		public int prop_approve_user_id { get; set; }
		public bool prop_multivalue { get; set; }
		public int prop_multivalue_limit { get; set; }
		public string prop_name { get; set; }
		public int prop_property_type_id { get; set; }
		public bool prop_required { get; set; }
		public int type_id { get; set; }
		public string visibility_condition { get; set; }
	}
}
