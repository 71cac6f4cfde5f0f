/*
 * Holds a link between a request and another record (request_id, supply_id, device_id, type and
 * return counts), stored in SQLite and mapped from JSON, and shown in lists through Text and Key.
 * Text shows Header, a request label built from the request number fields. MassLoadRequest fills
 * the non-stored Request property for a whole batch of links with one query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Newtonsoft.Json;
using SQLite;

namespace Prilatix
{
    public class RequestToCIRelations : IDatabaseObject, IListItem
    {
        #region GUI Helpers
        [JsonIgnore]
        [Ignore]
        public string Text
        {
            get { return Header; }
            set { }
        }

        [JsonIgnore]
        [Ignore]
        public string Key => id.ToString();
        #endregion

        #region API Data Propertyies
        public int amount { get; set; }
        public int amount_return { get; set; }
        public int amount_return_invalid { get; set; }

        /// <summary>
        /// Date of creation
        /// </summary>
        public DateTime create_at { get; set; }

        /// <summary>
        /// Person having created the item
        /// </summary>
        public int created_by { get; set; }

        /// <summary>
        /// Date of delete
        /// </summary>
        public DateTime deleted_at { get; set; }
        /// <summary>
        /// Person having deleted the item
        /// </summary>
        public int deleted_by { get; set; }
        public int device_id { get; set; }
        /// <summary>
        /// Uses req_num if set, else req_year and req_year_num joined by a hyphen, else nothing:
        /// req_num 12 gives "CDR-12"; req_num 0, req_year 20, req_year_num 5 gives "CDR-20-5"; all
        /// zero gives "CDR-".
        /// </summary>
        public string Header => "CDR-" + (req_num > 0 ? req_num.ToString() : req_year_num > 0 ? req_year + "-" + req_year_num : "");

        /// <summary>
        /// Core DB id (only valid per installation
        /// </summary>
        [PrimaryKey]
        public int id { get; set; }
        public DateTime req_deleted_at { get; set; }
        /// <summary>
        /// Request number
        /// </summary>
        public int req_num { get; set; }
        public string req_title { get; set; }
        public int req_year { get; set; }
        public int req_year_num { get; set; }
        [JsonIgnore]
        [Ignore]
        public Request Request { get; set; }
        public int request_id { get; set; }
        public int supply_id { get; set; }
        public int type { get; set; }

        /// <summary>
        ///Date of modification
        /// </summary>
        public DateTime updated_at { get; set; }

        /// <summary>
        /// Person having updated the item
        /// </summary>
        public int updated_by { get; set; }
        #endregion

        /// <summary>
        /// Reads every referenced Request in one query by putting the request_id values into an IN
        /// list, joining Company to add its name under the alias company_name. Each loaded Request
        /// goes only to the first relation with a matching request_id. Other relations sharing that
        /// id, and relations whose request is not found, keep their current Request.
        /// </summary>
        public static void MassLoadRequest(List<RequestToCIRelations> relations)
        {
            using (var enumerator = PrilatixRepository.Query<Request>("SELECT Request.*, Company.name as company_name FROM Request LEFT JOIN Company ON Request.id_company = Company.id WHERE Request.id IN (" + string.Join(",", relations.Select(arg => arg.request_id)) + ")").GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    var item = enumerator.Current;
                    var index = relations.FirstOrDefault(arg => arg.request_id == item.id);
                    if (index != null)
                    {
                        index.Request = item;
                    }
                }
            }
        }
    }
}
