/*
 * Describes one property definition that is read from JSON with Newtonsoft and stored as a SQLite
 * row keyed by id; apart from the two attributed members, JSON keys match the property names.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using ValroRo;
using Newtonsoft.Json;
using SQLite;

namespace Prilatix
{
    public class CmdbBaseProperty : IDatabaseObject
    {
        /// <summary>
        /// readonly is a C# keyword, so the JSON key "readonly" is mapped onto _readonly.
        /// </summary>
        [JsonProperty("readonly")]
        public bool _readonly { get; set; }
        public string apipath_custom { get; set; }
        public int apipath_id { get; set; }
        public int? rights { get; set; }
        public string apipath_params { get; set; }
        public int basetype_id { get; set; }
        public bool custom { get; set; }
        public int customenum_id { get; set; }
        public DateTime deleted_at { get; set; }
        public string description { get; set; }
        [PrimaryKey]
        public int id { get; set; }
        public int module_id { get; set; }
        public string name { get; set; }
        public int property_type_id { get; set; }
        public string seeded { get; set; }
        /// <summary>
        /// Excluded from both the table and JSON, so it lives only on the in-memory object and is
        /// false again after a reload.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public bool selected { get; set; }
        public string slug { get; set; }
        public DateTime updated_at { get; set; }
        public int updated_by { get; set; }
    }
}
