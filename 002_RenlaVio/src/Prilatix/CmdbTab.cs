/*
 * SQLite row for a tab that belongs to a cmdb type through cmdb_type_id, keyed by id, holding its
 * title, order, rights and the time and user of its last update.
 */
using Grpc.Core;
using Newtonsoft.Json;
using SQLite;
using System;

namespace Prilatix
{
    public class CmdbTab : IDatabaseObject
    {
        [PrimaryKey]
        public int id { get; set; }

        public string title { get; set; }

        public int cmdb_type_id { get; set; }

        public int order { get; set; }

        public int rights { get; set; }

        public DateTime updated_at { get; set; }

        public int updated_by { get; set; }
    }
}
