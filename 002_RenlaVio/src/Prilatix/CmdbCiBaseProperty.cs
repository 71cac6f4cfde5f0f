/*
 * Stores one property value of a CI as a SQLite row. Attachments are kept as JSON text in
 * files_blob, and fileList parses that text on first use and caches the list. FindCI searches
 * CmdbCi rows by matching their property values, id, name or description. SyncCmdbCiBaseProperty
 * downloads base properties, CI properties and CIs in one call and saves each kind into its own
 * table.
 */
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{
	public class CmdbCiBaseProperty : IDatabaseObject
	{
        /// <summary>
        /// Cache for fileList. Null means files_blob has not been parsed yet.
        /// </summary>
        [JsonIgnore]
        private List<Attachment> _filesList;
		public int baseproperty_id { get; set; }
		[JsonIgnore]
		public int ci_id { get; set; }
		public int ci_property_id { get; set; }
		public DateTime deleted_at { get; set; }
        /// <summary>
        /// Not stored as a column; files_blob is the stored form.
        /// </summary>
        [SQLite.Ignore]
        public List<Attachment> fileList
        {
            get
            {
                // The blob is parsed only once per instance, so later direct changes to files_blob
                // are not seen here. Assign fileList to keep the two in step.
                if (this._filesList == null)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(this.files_blob))
                        {
                            this._filesList = new List<Attachment>();
                        }
                        else
                        {
                            this._filesList = JsonConvert.DeserializeObject<List<Attachment>>(this.files_blob);
                        }
                    }
                    catch
                    {
                        // A malformed blob gives an empty list instead of an exception.
                        this._filesList = new List<Attachment>();
                    }
                }
                return this._filesList;
            }
            set
            {
                this._filesList = value;
                // The setter writes the JSON text back so the next save stores the new list.
                this.files_blob = JsonConvert.SerializeObject((object)value, new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Include
                });
            }
        }

        [JsonIgnore]
        public String files_blob { get; set; }
        [PrimaryKey]
		public int id { get; set; }
		[JsonIgnore]
		public int property_id { get; set; }
		
		public int rights { get; set; }
		public int? base_prop_rights { get; set; }
		
		public String type_of { get; set; }
		public DateTime updated_at { get; set; }
		public int updated_by { get; set; }
		public bool value_bool { get; set; }
		public DateTime value_datetime { get; set; }
		public double? value_decimal { get; set; }
		public String value_char { get; set; }
		public int? value_int { get; set; }
		public string value_text { get; set; }

		public static List<CmdbCi> FindCI(String searchFor)
		{
			// Replace removes every "URL:" in the text, not only the leading one. For example,
			// "URL:abc" becomes "abc".
			if (searchFor.StartsWith("URL:"))
			{
				searchFor = searchFor.Replace("URL:", "");
			}
			List<int> allowed = new List<int>();
			// Setting 15006 holds a JSON list of baseproperty ids that value matches may use. If
			// the setting is missing, it is created with an empty list.
			DbSetting setting = PrilatixRepository.GetItem<DbSetting>(15006);
			if (setting == null)
			{
				setting = new DbSetting();
				setting.id = 15006;
				setting.value = JsonConvert.SerializeObject(allowed);
				PrilatixRepository.SaveItem<DbSetting>(setting);
			}
			if (!string.IsNullOrEmpty(setting.value))
			{
				try
				{
					// Unparsable text leaves the empty list, which means no id filter.
					allowed = JsonConvert.DeserializeObject<List<int>>(setting.value);
				}
				catch { }
			}
			String query2 = "";
			if (allowed.Count > 0)
			{
				// For example, allowed [3,7] gives " AND CmdbCiBaseProperty.baseproperty_id IN
				// (3,7) ".
				query2 = " AND CmdbCiBaseProperty.baseproperty_id IN (" + String.Join(",", allowed) + ") ";
			}

			// The id filter applies only to value matches. The id, name and description matches
			// bypass it. The LEFT JOINs let CIs without properties match on those fields, and
			// DISTINCT drops the duplicates that several matching property rows would produce.
			return PrilatixRepository.Query<CmdbCi>("SELECT DISTINCT CmdbCi.* FROM CmdbCi "
			+ "LEFT JOIN CmdbCiProperty ON CmdbCi.id = CmdbCiProperty.ci_id "
			+ "LEFT JOIN CmdbCiBaseProperty ON CmdbCiProperty.id = CmdbCiBaseProperty.ci_property_id "
			+ " WHERE ((value_char = ? OR value_decimal = ? OR value_int = ? OR value_text = ?) " + query2 + ") OR CmdbCi.id = ? OR CmdbCi.name = ? OR CmdbCi.description = ? ", searchFor, searchFor, searchFor, searchFor, searchFor, searchFor, searchFor);
		}

		public static void SyncCmdbCiBaseProperty()
		{
			// Setting 5 holds the global settings hash and setting 0 holds the user token. Either
			// becomes an empty string when it is absent.
			DbSetting globalHashSetting = PrilatixRepository.GetItem<DbSetting>(5);
			String globalHash = globalHashSetting != null ? globalHashSetting.value : "";
			DbSetting token = PrilatixRepository.GetItem<DbSetting>(0);
			String userToken = token != null && !String.IsNullOrEmpty(token.value) ? token.value : "";

			// Page 1 with pp:all asks for every object in a single request.
			ApiPortal.MdeviceSync mdevice = ApiPortal.Get<ApiPortal.MdeviceSync>("api/mdevice/pg:" + 1.ToString() + "/pp:all",
				userToken, "objects=ci_base_prop,ci_prop,ci" + "&globalSettingsHash=" + globalHash);
			// Each list is saved only when it is non-empty, so an empty response leaves the stored
			// rows as they are.
			if (mdevice.ci_base_prop != null && mdevice.ci_base_prop.Count > 0)
			{
				PrilatixRepository.SaveItems<CmdbCiBaseProperty>(mdevice.ci_base_prop, false);
			}
			if (mdevice.ci_prop != null && mdevice.ci_prop.Count > 0)
			{
				PrilatixRepository.SaveItems<CmdbCiProperty>(mdevice.ci_prop, false);
			}
			if (mdevice.ci != null && mdevice.ci.Count > 0)
			{
				PrilatixRepository.SaveItems<CmdbCi>(mdevice.ci, false);
			}
		}
	}
}
