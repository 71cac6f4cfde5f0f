/*
 * Describes a record lock as returned by the server, tied to a record_id and table_id. A static
 * call releases a lock by its id.
 */
using System;
using System.Collections.Generic;
using Prilatix;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SQLite;

namespace Prilatix
{
    public class RecordLock
    {
        public bool active { get; set; }
        public DateTime created_at { get; set; }
        public int created_by { get; set; }
        public DateTime deleted_at { get; set; }
        public int deleted_by { get; set; }
        public int id { get; set; }
        public string message { get; set; }
        public bool my_lock { get; set; }
        public int record_id { get; set; }
        public int table_id { get; set; }
        public DateTime updated_at { get; set; }
        public int user_id { get; set; }
        public string user_name { get; set; }


        /// <summary>
        /// Posts an empty body to the unlock route with the lock id appended to the path; the bool
        /// result is discarded.
        /// </summary>
        public static void UnlockRecord(int lockId)
        {
            Prilatix.ApiPortal.Post<bool>("api/core/lock/unlock/" + lockId, new Dictionary<string, object>());
        }
    }
}
