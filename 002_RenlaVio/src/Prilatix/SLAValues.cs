/*
 * Holds one set of SLA values linked to an SLA through sla_id and scoped by priority_id,
 * cat_type_id and cat_area_id.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations.Schema;
using SQLite;

namespace Prilatix
{
    public class SLAValues : IDatabaseObject
    {
        /// <summary>
        /// assign, close_as, close and response each come as a _type and _value pair; hidden_type
        /// and update_type have no value field.
        /// </summary>
        public int assign_type { get; set; }
        public int assign_value { get; set; }
        public int cat_area_id { get; set; }
        public int cat_type_id { get; set; }
        public int close_as_type { get; set; }
        public int close_as_value { get; set; }
        public int close_type { get; set; }
        public int close_value { get; set; }
        public int hidden_type { get; set; }
        [PrimaryKey]
        public int id { get; set; }
        public int priority_id { get; set; }
        public int response_type { get; set; }
        public int response_value { get; set; }
        public int sla_id { get; set; }
        public int update_type { get; set; }
    }
}
