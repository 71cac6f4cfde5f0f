/*
 * Holds a warehouse stock card that is kept in the local SQLite store and exchanged with the
 * server as JSON. The JSON "name" field is bound to NormalizedName, which stores the text in name
 * and a diacritics-free copy in the indexed name_nd column used for searching. The ShouldSerialize
 * methods drop zero currency and VAT ids and an unset timestamp from request bodies.
 */
using RestSharp;

using System;
using Newtonsoft.Json;
using SQLite;

using Eto.Forms;
using Newtonsoft.Json.Linq;
using ValroRo;

namespace Prilatix
{
    public class WarehouseCard : IDatabaseObject, IOfflineObject
    {
        public bool active { get; set; }
        public int amount { get; set; }
        public DateTime amount_last_updated_at { get; set; }
        [JsonIgnore]
        [SQLite.Ignore]
        public InovaMsg api_msg { get; set; }
        [JsonIgnore]
        public bool auto_sync_failed { get; set; }
        public string code { get; set; }
        public DateTime created_at { get; set; }
        public int created_by { get; set; }
        public DateTime deleted_at { get; set; }
        public int deleted_by { get; set; }
        [JsonIgnore]
        [SQLite.Ignore]
        public int draft_id { get; set; }
        public int enum_currency_id { get; set; }
        public double estimated_unit_price { get; set; }
        [SQLite.PrimaryKey]
        public int id { get; set; }
        [JsonIgnore]
        public Enums.ObjectStatus mobile_sync { get; set; }
        [JsonIgnore]
        public string name { get; set; }
        [JsonIgnore]
        [SQLite.Indexed]
        public string name_nd { get; set; }
        /// <summary>
        /// Both name and name_nd are ignored by Json.NET, so JSON and RestSharp deserialisation go
        /// through this setter, and every name read from the server also refreshes name_nd. SQLite
        /// skips this property and stores the two backing columns instead.
        /// </summary>
        [SQLite.Ignore]
        [JsonProperty("name")]
        [RestSharp.Deserializers.DeserializeAs(Name = "name")]
        public string NormalizedName {
            get { return name; }
            set {
                name_nd = StringUtils.RemoveDiacritics(value);
                name = value;
            }
        }
        public string note { get; set; }
        [JsonIgnore]
        public string original_json { get; set; }
        public string pn { get; set; }
        [JsonIgnore]
        public string post_error { get; set; }
        public int rights { get; set; }
        [JsonIgnore]
        public string server_json { get; set; }
        [SQLite.Ignore]
        public DateTime timestamp_check { get { return UPDATED_AT; } }
        public string unit { get; set; }
        public DateTime updated_at { get; set; }
        [JsonIgnore]
        [SQLite.Ignore]
        public DateTime UPDATED_AT { get { return updated_at; } }
        [JsonIgnore]
        public DateTime updated_at_local { get; set; }
        public int updated_by { get; set; }
        [JsonIgnore]
        [SQLite.Ignore]
        public int UPDATED_BY { get { return updated_by; } }
        public int vat_id { get; set; }
        public int warranty { get; set; }

        public void RemoveChilds()
        {

        }

        public void Save()
        {

        }

        /// <summary>
        /// Zero means no currency and is omitted rather than sent as 0.
        /// </summary>
        public bool ShouldSerializeenum_currency_id() {
            return enum_currency_id != 0;
        }

        /// <summary>
        /// Sent only when updated_at holds a real value; Year 1 is the DateTime default.
        /// </summary>
        public bool ShouldSerializetimestamp_check() {
            return timestamp_check.Year != 1;
        }

        /// <summary>
        /// Zero means no VAT rate and is omitted from the JSON.
        /// </summary>
        public bool ShouldSerializevat_id() {
            return vat_id != 0;
        }

        [JsonIgnore]
        public DateTime created_at_local { get; set; }
    }
}
