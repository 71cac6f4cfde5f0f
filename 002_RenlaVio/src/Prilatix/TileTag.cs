/*
 * Extends Tag with display fields for tiles. It hides nodes and request_add with members of new
 * types, List<TileTag> and bool, so Tag's static helpers, which read Tag.nodes, do not walk
 * TileTag.nodes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Prilatix
{
	public class TileTag : Tag
	{
		public class Settings
		{
			public string query { get; set; }
			public string type { get; set; }
		}
		public string color_class { get; set; }
		public string desc_long { get; set; }
		public string desc_short { get; set; }
		public bool disabled { get; set; }
		public bool divider { get; set; }
		public string icon { get; set; }
		public List<TileTag> nodes { get; set; }
		[Newtonsoft.Json.JsonIgnore]
		public String parentTitle { get; set; }
		public bool request_add { get; set; }
		/// <summary>
		/// Kept as raw text; the Settings class gives the query and type members for callers to
		/// parse into.
		/// </summary>
		[JsonConverter(typeof(JsonConverterObjectToString))]
		public string settings { get; set; }
		public int sorting { get; set; }
		public string url { get; set; }
		public string value { get; set; }
	}
}
