/*
 * Announcement record that is stored in the local SQLite table, exchanged with the server as JSON
 * and shown in lists through Text and Key. The attributes sort the members into three groups.
 * Members marked [Ignore] are computed and never stored. Members marked [JsonIgnore] are local
 * sync bookkeeping kept out of payloads. The ShouldSerialize methods, which Newtonsoft.Json calls
 * by naming convention, drop fields from the JSON when they hold no real value.
 */
using static Prilatix.ApiPortal;
using ValroRo;
using Newtonsoft.Json;
using SQLite;
using System;
using Eto.Forms;

namespace Prilatix
{
    public class Announcement : IDatabaseObject, IOfflineObject, IListItem
    {



        /// <summary>
        /// The list caption is the title; assigning Text is accepted but discarded, so renames must
        /// go through title.
        /// </summary>
        [JsonIgnore] [Ignore]
        public string Text
        {
            get { return this.title; }
            set { }
        }

        [JsonIgnore][Ignore]
        public string Key { get => this.id.ToString(); }    
        
        [JsonIgnore]
        public string post_error { get; set; }
        [JsonIgnore]
        public DateTime updated_at_local { get; set; }
        [JsonIgnore]
        public DateTime created_at_local { get; set; }

        [PrimaryKey]
        
        public int id { get; set; }
        public string title { get; set; }

        [JsonConverter(typeof(HtmlTextConverter))] 
        public string description { get; set; }

        public int admin_id { get; set; }
        public int author_id { get; set; }
        public int type_id { get; set; }
        public int category_id { get; set; }
        public bool pinned { get; set; }
        public DateTime start_date { get; set; }
        public DateTime end_date { get; set; }
        public DateTime created_at { get; set; }
        public int created_by { get; set; }
        public DateTime updated_at { get; set; }
        public int updated_by { get; set; }
        public DateTime deleted_at { get; set; }
        public int deleted_by { get; set; }
        [JsonIgnore]
        public string user_name { get; set; }


        [JsonIgnore] public bool auto_sync_failed { get; set; }

        [JsonIgnore] public Enums.ObjectStatus mobile_sync { get; set; }

        [JsonIgnore] [Ignore]
        public DateTime UPDATED_AT { get { return updated_at; } }
        [JsonIgnore] [Ignore]
        public int UPDATED_BY { get { return created_by; } }
        [Ignore]
        public DateTime timestamp_check { get { return this.UPDATED_AT; } }

        /// <summary>
        /// A DateTime left at its default has Year 1 (0001-01-01), so an updated_at that was never
        /// set keeps timestamp_check out of the JSON.
        /// </summary>
        public bool ShouldSerializetimestamp_check()
        {
            return !(this.timestamp_check.Year == 1);
        }
        public int rights { get; set; }
        
        [JsonIgnore]
        [Ignore]
        public int draft_id { get; set; }

        [JsonIgnore][Ignore]
        public InovaMsg api_msg { get; set; }
        [JsonIgnore]
        public string original_json { get; set; }
        [JsonIgnore]
        public string server_json { get; set; }

        public void Save() { }

        public void RemoveChilds() { }

        /// <summary>
        /// Objects still marked New have no server id yet, so id is left out of the payload.
        /// </summary>
        public bool ShouldSerializeid()
        {
            return !(this.mobile_sync == Enums.ObjectStatus.New);
        }
        /// <summary>
        /// Zero means no type is chosen; this method and the next one omit such ids rather than
        /// sending 0.
        /// </summary>
        public bool ShouldSerializetype_id()
        {
            return (type_id != 0);
        }
        public bool ShouldSerializecategory_id()
        {
            return (category_id != 0);
        }
    }
}
