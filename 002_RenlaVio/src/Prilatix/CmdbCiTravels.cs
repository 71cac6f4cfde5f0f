/*
 * Holds one travel cost record tied to a CI through ci_id, read from JSON and stored in SQLite
 * keyed by id.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using ValroRo;
using Newtonsoft.Json;
using SQLite;

namespace Prilatix
{
    public class CmdbCiTravels : IDatabaseObject
    {
        public int ci_id { get; set; }
        public DateTime deleted_at { get; set; }
        public int deleted_by { get; set; }
        [PrimaryKey]
        public int id { get; set; }
        public double parking_fee { get; set; }
        public int rights { get; set; }
        /// <summary>
        /// Unlike CmdbBaseProperty.selected this has no Ignore attributes, so it is saved as a
        /// column and sent in JSON.
        /// </summary>
        public bool selected { get; set; }
        public string title { get; set; }
        public double travel_distance { get; set; }
        public double travel_fixed { get; set; }
        public double travel_period { get; set; }
        public DateTime updated_at { get; set; }
        public int updated_by { get; set; }
    }
}
