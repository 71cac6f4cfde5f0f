using ValroRo;
using Newtonsoft.Json;
using System;
using static Prilatix.Enums;

namespace Prilatix
{
    /// <summary>
    /// Record that can be edited offline and synced later; several members hold only local state.
    /// </summary>
    public interface IOfflineObject
    {
        int rights { get; set; }

        /// <summary>
        ///  local offline mode sync status
        /// </summary>
        [JsonIgnore]
        ObjectStatus mobile_sync { get; set; }

        /// <summary>
        ///  failed to sync again after restart of app
        /// </summary>
        [JsonIgnore]
        bool auto_sync_failed { get; set; }

        /// <summary>
        /// Kept out of both SQLite and JSON, so it is never persisted or sent.
        /// </summary>
        [SQLite.Ignore]
        [JsonIgnore]
        DateTime UPDATED_AT { get; }

        [SQLite.Ignore]
        [JsonIgnore]
        int UPDATED_BY { get; }

        /// <summary>
        /// used in bulk queries as timestamp 
        /// </summary>
        [SQLite.Ignore]
        DateTime timestamp_check { get; }

        /// <summary>
        /// timestamps to check changes locally
        /// </summary>
        [SQLite.Ignore]
        [JsonIgnore]

        DateTime updated_at_local { get; set; }

        /// <summary>
        /// Local creation time, kept out of SQLite and JSON like updated_at_local.
        /// </summary>
        [SQLite.Ignore]
        [JsonIgnore]

        DateTime created_at_local { get; set; }

        /// <summary>
        /// store to local sqlite db as completed
        /// </summary>
        void Save();

        /// <summary>
        /// new id after new item moved temp_id to id
        /// </summary>
        [SQLite.Ignore]
        [JsonIgnore]

        int draft_id { get; set; }

        /// <summary>
        /// used locally for moving items to inovatask queue
        /// </summary>
        [SQLite.Ignore]
        [JsonIgnore]

        InovaMsg api_msg { get; set; }

        /// <summary>
        /// original json used for restoring to original state
        /// </summary>
        [SQLite.Ignore]
        [JsonIgnore]

        string original_json { get; set; }

        /// <summary>
        /// used for hidden fields to see the original json sent from server
        /// </summary>
        [SQLite.Ignore]
        [JsonIgnore]

        string server_json { get; set; }

        /// <summary>
        /// used for displaying server error
        /// </summary>
        [SQLite.Ignore]
        [JsonIgnore]

        string post_error { get; set; }

        /// <summary>
        /// Drops child collections held by the record.
        /// </summary>
        void RemoveChilds();
    }
}
