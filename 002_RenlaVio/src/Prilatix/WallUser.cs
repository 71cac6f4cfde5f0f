/*
 * Represents a user's entry on a wall, stored in SQLite and exchanged as JSON, with display text
 * for list controls. Fields marked JsonIgnore, such as the user's name, sync status, failure flag
 * and local timestamps, live only in the database. The derived UPDATED_AT and UPDATED_BY read
 * through to updated_at and updated_by.
 */
using System;
using Eto.Forms;
using Newtonsoft.Json;
using RestSharp;
using SQLite;

namespace Prilatix
{
    public class WallUser : IDatabaseObject, IOfflineObject, IListItem
    {

        [JsonIgnore, Ignore]
        public string Text { get { return user_name; } set { } }

        [JsonIgnore, Ignore]
        public string Key { get { return id.ToString(); } }
        [JsonIgnore]
        public string post_error { get; set; }
        [JsonIgnore]
        public string original_json { get; set; }
        [JsonIgnore]
        public string server_json { get; set; }
        [JsonIgnore]
        public DateTime updated_at_local { get; set; }

        [PrimaryKey]
        public int id { get; set; }
        public int id_wall { get; set; }
        public int id_user { get; set; }
        public string show_at_home { get; set; }
        public bool pinned { get; set; }
        public bool author_recipient { get; set; }
        public DateTime read_date { get; set; }
        public int user_folder { get; set; }
        #region cdesk required fields

        public DateTime created_at { get; set; }
        public int created_by { get; set; }
        public DateTime updated_at { get; set; }
        public int updated_by { get; set; }
        public DateTime deleted_at { get; set; }
        public int deleted_by { get; set; }
        public int rights { get; set; }
        #endregion
        [JsonIgnore]
        public string user_name { get; set; }

        [JsonIgnore, Ignore]
        public int draft_id { get; set; }

        #region offlineInfoDatabase stuff
        [JsonIgnore]
        public bool auto_sync_failed { get; set; }
        [JsonIgnore, Ignore]
        public DateTime UPDATED_AT { get { return updated_at; } }
        [JsonIgnore, Ignore]
        public int UPDATED_BY { get { return updated_by; } }

        /// <summary>
        /// Tracks local sync state in SQLite only; it is not sent to or read from JSON.
        /// </summary>
        [JsonIgnore]
        public Enums.ObjectStatus mobile_sync { get; set; }

        [JsonIgnore, Ignore]
        public ValroRo.InovaMsg api_msg { get; set; }

        /// <summary>
        /// Sent in JSON but not stored, mirroring updated_at.
        /// </summary>
        [Ignore]
        public DateTime timestamp_check { get { return UPDATED_AT; } }

        /// <summary>
        /// A default updated_at (year 1) keeps timestamp_check out of the JSON.
        /// </summary>
        public bool ShouldSerializetimestamp_check() { return !(timestamp_check.Year == 1); }

        [JsonIgnore]
        public DateTime created_at_local { get; set; }
        #endregion
        public void Save()
        {

        }

        public void RemoveChilds()
        {
        }
    }
}
