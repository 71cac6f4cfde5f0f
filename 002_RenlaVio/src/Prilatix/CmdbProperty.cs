/*
 * Holds one property definition as a SQLite row keyed by id, with the same fields read from and
 * written to JSON through Newtonsoft. Apart from the key and one renamed field, the class carries
 * no behaviour.
 */
using Newtonsoft.Json;
using SQLite;

namespace Prilatix
{
    public class CmdbProperty : IDatabaseObject
    {
        /// <summary>
        /// The JSON name readonly is a C# keyword, so it is mapped onto _readonly here.
        /// </summary>
        [JsonProperty("readonly")]
        public bool _readonly { get; set; }
        public bool approve { get; set; }
        public int approve_user_id { get; set; }
        public bool custom { get; set; }
        public System.DateTime deleted_at { get; set; }
        public string description { get; set; }
        [PrimaryKey]
        public int id { get; set; }
        public int module_id { get; set; }
        public bool multivalue { get; set; }
        public int multivalue_limit { get; set; }
        public string name { get; set; }
        public int position { get; set; }
        public int property_group_id { get; set; }
        public int property_type_id { get; set; }
        public bool required { get; set; }
        public int rights { get; set; }
        public string seeded { get; set; }
        public string slug { get; set; }
        public System.DateTime updated_at { get; set; }
        public int updated_by { get; set; }
    }
}
