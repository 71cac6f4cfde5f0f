using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using ValroRo;
using Newtonsoft.Json;
using RestSharp;
using SQLite;

namespace Prilatix
{
    /// <summary>
    /// Model for RequestCatalog http response.
    /// </summary>
    public class RequestCatalog : IDatabaseObject
    {
        /// <summary>
        /// Levels of who may edit the request; higher numbers allow fewer roles.
        /// </summary>
        public const int EDIT_ADMIN = 5;
        public const int EDIT_ADMIN_OPERATOR_SOLVER = 4;
        public const int EDIT_DISABLED = 3;
        public const int EDIT_ADMIN_OPERATOR = 2;
        public const int EDIT_ALL = 1;
        #region Fields

        public int admin_id { get; set; }

        /// <summary>
        /// Not documented in the file; kept as received from the server.
        /// </summary>
        public bool use_catalog_item_name { get; set; }

        /// <summary>
        /// Rule-id if request needs an aproval before start of solution.
        /// </summary>
        public int approval_rule_id { get; set; }

        /// <summary>
        /// String representation of JSON with parameters:
        ///       value      : value() to be set in browser url.
        ///       restrict   : Restriction for using catalog type and area.
        ///       prioritize : Prioritized set for using catalog type and area.
        ///       update     : What to allow on issue update. 
        ///       insert     : What to allow on issue insert.
        /// </summary>
        public string base_params { get; set; }

        /// <summary>
        /// Id of catalog second area for issue.
        /// </summary>
        public int cat_area_2nd_id { get; set; }

        /// <summary>
        /// Id of catalog first area for issue.
        /// </summary>
        public int cat_area_id { get; set; }

        /// <summary>
        /// Id of catalog type for issue.
        /// </summary>
        public int cat_type_id { get; set; }

        /// <summary>
        /// True if Request is prepared for customers.
        /// </summary>
        public int for_customer { get; set; }

        public DateTime created_at { get; set; }

        public int created_by { get; set; }

        /// <summary>
        /// Converted custom fields into string format according to valid entity.
        /// </summary>
        [JsonConverter(typeof(JsonConverterObjectToString))]
        public string custom_fields_mdevice { get; set; }

        public DateTime deleted_at { get; set; }

        public int deleted_by { get; set; }

        public string desc { get; set; }

        [PrimaryKey]
        public int id { get; set; }

        public string name { get; set; }

        public string note { get; set; }

        public int rights { get; set; }

        public int type_id { get; set; }

        public DateTime updated_at { get; set; }

        public int updated_by { get; set; }
        #endregion
        /// <summary>
        /// Parsed form of base_params.
        /// </summary>
        public class BaseParams
        {
            public List<int> allowed { get; set; }
            /// <summary>
            /// Kept as raw JSON text, so it is not parsed into a typed structure.
            /// </summary>
            [JsonConverter(typeof(JsonConverterObjectToString))]
            public string allowed2nd { get; set; }
            public int insert { get; set; }
            public string prioritize { get; set; }
            public string restrict { get; set; }
            public int update { get; set; }
            public object value { get; set; }
        }
        /// <summary>
        /// Empty strings are meaningful values here: no restriction and prioritization by catalog
        /// both map to "".
        /// </summary>
        public const string CATAREA_RESTRICT_LIMITED = "limited";
        public const string CATAREA_RESTRICT_NONE = "";
        public const string SOLVER_PRIORITIZE_CATALOG = "";
        public const string SOLVER_PRIORITIZE_CATAREA = "catarea";
        public const string SOLVER_PRIORITIZE_LOGGED_PRIOR_CATALOG = "loggedPriorCatalog";
        public const string SOLVER_PRIORITIZE_LOGGED_PRIOR_CATAREA = "loggedPriorCatarea";
    }
}
