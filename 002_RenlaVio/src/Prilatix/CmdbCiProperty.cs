/*
 * Holds one property assignment record, read from JSON and stored in SQLite keyed by id; ci_id,
 * property_id and record_id link to other records by number only, with no navigation members.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using ValroRo;
using Newtonsoft.Json;
using SQLite;

namespace Prilatix
{
    public class CmdbCiProperty : IDatabaseObject
    {
        public int ci_id { get; set; }
        public bool custom { get; set; }
        public DateTime deleted_at { get; set; }
        [PrimaryKey]
        public int id { get; set; }
        public int module_id { get; set; }
        public int position { get; set; }
        public int property_id { get; set; }
        public int record_id { get; set; }
        public int rights { get; set; }
        public DateTime updated_at { get; set; }
        public int updated_by { get; set; }
        public bool used { get; set; }
    }
}
