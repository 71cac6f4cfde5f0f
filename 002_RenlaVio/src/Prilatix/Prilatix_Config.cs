/*
 * Declares plain data shapes for lookup lists and configuration read from JSON, plus the Enums row
 * type, which is also stored in SQLite under its id primary key. Enums carries one display name
 * per language and picks one through Lang. Its nested Config class holds the typed lists of a
 * configuration payload.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite;

namespace Prilatix
{
    public class CloseReasons
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// Country ids are strings, unlike the int ids of CloseReasons and IdIntName.
    /// </summary>
    public class Country
    {
        public string id { get; set; }
        public string iso2 { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// Adds char_code and symbol to the id and name inherited from IdIntName.
    /// </summary>
    public class Currency : IdIntName
    {
        public string char_code { get; set; }
        public string symbol { get; set; }
    }

    public partial class Enums : IDatabaseObject
    {
        public int action_code { get; set; }
        public int admin_id { get; set; }
        public int delete { get; set; }
        public int edit { get; set; }
        public int enum_name_id { get; set; }
        public string char_code { get; set; }
        [PrimaryKey]
        public int id { get; set; }
        public int in_use { get; set; }
        [JsonIgnore]
        public string Lang
        {
            get
            {
                // For "en", "sk", "cz" and "hu", a null or empty language column falls back to
                // name, and "cz" reads lang_cs. Any other code returns lang_en as is, with no
                // fallback to name, so the result can be null.
                switch (Language.Get())
                {
                    case "en":
                        return string.IsNullOrEmpty(this.lang_en) ? this.name : this.lang_en;
                  
                    case "sk":
                        return string.IsNullOrEmpty(lang_sk) ? this.name : this.lang_sk;

                    case "cz":
                        return string.IsNullOrEmpty(this.lang_cs) ? this.name : this.lang_cs;

                    case "hu":
                        return string.IsNullOrEmpty(this.lang_hu) ? this.name : this.lang_hu;

                    default:
                        return this.lang_en;
                }
            }
        }
        public string lang_cs { get; set; }
        public string lang_en { get; set; }
        public string lang_hu { get; set; }
        public string lang_sk { get; set; }
        public string name { get; set; }
        public int order { get; set; }
        public int parent_id { get; set; }
        [JsonConverter(typeof(JsonConverterObjectToString))]
        public string settings { get; set; }
        public string short_name { get; set; }
        public int sort { get; set; }

        public const int ANNOUNCEMENT_CATEGORIES = 42;
        public const int ANNOUNCEMENT_TYPES = 43;
        public const int BILLING_UNITS = 50;
        public const int CI_STATUSES = 45;
        public const int COMPANY_LEGAL = 10;
        public const int CONTRACT_PHASES = 7;
        public const int CONTRACT_STATUSES = 6;
        public const int CONTRACT_TYPES = 100;
        public const int REQUEST_CAT = 14;
        public const int REQUEST_CLOSE_REASONS = 33;
        public const int REQUEST_PRIORITY = 2;
        public const int REQUEST_ROOT_CAUSE = 41;
        public const int REQUEST_SOLVER_METHODS = 36;
        public const int REQUEST_STATUS = 1;
        public const int REQUEST_TYPE = 13;
        public const int TASK_STATUSES = 22;
        public const int TASK_TYPES = 17;
        public const int WALL_CATEGORY = 25;
        public const int WALL_TYPE = 24;
        public const int WORK_ORDER_STATUSES = 44;
        /// <summary>
        /// Stored as ints: Unmodified 0, Edited 1, New 2, Deleted 3. PrilatixRepository compares
        /// mobile_sync with 2 in Where and with New in DeleteRestricted, so locally created rows
        /// survive those filters.
        /// </summary>
        public enum ObjectStatus : int { Unmodified = 0, Edited, New, Deleted }

        /// <summary>
        /// Mirrors a configuration JSON payload. Each property is a list deserialized by name, and
        /// none of these types carries SQLite attributes.
        /// </summary>
        public class Config
        {
            public List<IdTextName> accounting_language { get; set; }
            public List<IdIntName> billing_maturity { get; set; }
            public List<IdIntName> billing_taxable { get; set; }
            public List<CloseReasons> close_reasons { get; set; }
            public List<IdTextName> company_ext_curr { get; set; }
            public List<Country> countries { get; set; }
            public List<Currency> currency { get; set; }
            public List<KeyValue> for_customers { get; set; }
            public List<Position> positions { get; set; }
            public List<KeyValue> type { get; set; }
            public List<VatId> vat_id { get; set; }
        }
    }

    public class IdIntName
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    public class IdTextName
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// Holds a key with a base value plus one value per language, matching the language columns of
    /// Enums.
    /// </summary>
    public class KeyValue
    {
        public string key { get; set; }
        public string value { get; set; }
        public string value_cs { get; set; }
        public string value_en { get; set; }
        public string value_hu { get; set; }
        public string value_sk { get; set; }
    }

    public class Position
    {
        public string name { get; set; }
    }

    public class RootCause
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// Adds a numeric value to the id and name inherited from IdIntName.
    /// </summary>
    public class VatId : IdIntName
    {
        public double value { get; set; }
    }

}
