/*
 * Holds one history entry from the server, which can carry nested entries in list, and shows it as
 * a list item. Text uses Renderer when one is set. Otherwise a group entry shows its creation time
 * and creator name, and a plain entry parses detail into Detail to show the field name with its
 * old and new value. detail is kept as raw text through JsonConverterObjectToString and parsed
 * only when Text is read.
 */
using Prilatix.Managers;
using Newtonsoft.Json;
using RestSharp.Deserializers;
using SQLite;
using System;
using System.Collections.Generic;

namespace Prilatix
{
	public class History : Eto.Forms.IListItem
	{
		[Ignore, JsonIgnore]
		public string Text{
			get{
               if (Renderer != null)
				{
					return Renderer.Render(this);
				}
				String res = "";
				// Group entries show the same text as GroupText.
				if (this.IsGroup)
				{
					res += DateTimeHelper.DateWithTime(this.created.at) + ", " + this.created._name;

				}
				else{
					try {
						// Every read of Text parses detail again, because no parsed result is
						// cached.
						Detail dss = Newtonsoft.Json.JsonConvert.DeserializeObject<Detail>(this.detail);
						res += dss.name + "\n" + Language.Translate("prilatix_req_oldValue") + ": \"" + dss.old_value + "\"\n" + Language.Translate("prilatix_req_newValue") + ": \"" + dss.new_value + "\"";
					}catch{
						// Any exception, including one from a null detail or from JSON that parses
						// to null, ends in this fixed text.
						return "eroor";
					}
				}
				return res;
			}
			set{
				
			}
		}
		/// <summary>
		/// Key is the raw detail text, so entries with equal detail share a key.
		/// </summary>
		[Ignore, JsonIgnore]
		public string Key{
			get{
				return detail;
			}
		}
		public bool IsGroup { get; set; }
		public string GroupText
		{
			get {
				return DateTimeHelper.DateWithTime(created.at) + ", " + created._name;
			}
		}
		[JsonIgnore]
		public HistoryRenderer Renderer{ get; set; }
		public Created created { get; set; }
		public Operation operation { get; set; }
		[JsonConverter(typeof(JsonConverterObjectToString))]
		public string detail { get; set; }
		public List<History> list { get; set; }
		public class Created
		{
			public DateTime at { get; set; }
			public int by { get; set; }
			/// <summary>
			/// Maps the JSON member "name".
			/// </summary>
			[JsonProperty(PropertyName = "name")]
			public string _name { get; set; }
		}
		public class Operation
		{
			public int code { get; set; }
			public string name { get; set; }
		}

		public class Detail
		{
			public string name { get; set; }
			/// <summary>
			/// Converted to strings so values of any JSON type can be shown as text.
			/// </summary>
			[JsonConverter(typeof(JsonConverterObjectToString))]
			public string old_value { get; set; }
			[JsonConverter(typeof(JsonConverterObjectToString))]
			public string new_value { get; set; }
			public List<string> added { get; set; }
			public List<string> deleted { get; set; }

		}
	}
}
