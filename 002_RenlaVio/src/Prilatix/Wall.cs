/*
 * Models a wall post that is stored locally through SQLite, exchanged as JSON and shown in Eto
 * lists by title. Attachments live in files_blob as JSON and are decoded lazily into files. Every
 * assignment to files re-encodes the blob and rebuilds the attachment hash list. UploadFiles and
 * Save pass files to FileManager and then write the refreshed blob back to the row.
 */
using HtmlAgilityPack;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{
    public class Wall : IDatabaseObject, IOfflineObject, Eto.Forms.IListItem
    {
        [JsonIgnore, SQLite.Ignore]
        public string Text { get => title; set { } }
        [JsonIgnore, SQLite.Ignore]
        public string Key { get => id.ToString(); }
        /// <summary>
        /// JsonIgnore members stay local: they can be stored in SQLite but are never read from or
        /// written to JSON.
        /// </summary>
        [JsonIgnore]
        public string post_error { get; set; }
        [JsonIgnore]
        public string original_json { get; set; }
        [JsonIgnore]
        public string server_json { get; set; }
        [JsonIgnore]
        public DateTime updated_at_local { get; set; }

        [SQLite.PrimaryKey]
        public int id { get; set; }
        public int id_maint_user { get; set; }
        public int id_company { get; set; }
        public string type { get; set; }
        public string category { get; set; }
        public int category_id { get; set; }
        public string title { get; set; }

        [JsonConverter(typeof(HtmlTextConverter))]
        public string text { get; set; }
        public string html { get; set; }
        public string note { get; set; }
        public string author { get; set; }
        public string email { get; set; }
        public int attachment_count { get; set; }
        public string automatic { get; set; }
        public int rule_id { get; set; }
        public int msg_id { get; set; }
        public int insertedby { get; set; }
        public DateTime insert_date { get; set; }
        public int updatedby { get; set; }
        public DateTime update_date { get; set; }
        public DateTime deleted_at { get; set; }
        public int deleted_by { get; set; }
        [JsonIgnore, SQLite.Ignore]
        public bool selectedInList { get; set; }
        [SQLite.Ignore]
        public List<WallUser> wall_users { get; set; }

        [JsonIgnore, SQLite.Ignore]
        public int draft_id { set; get; }
        [JsonIgnore, SQLite.Ignore]
        public ValroRo.InovaMsg api_msg { get; set; }
        [JsonIgnore]
        public DateTime created_at_local { get; set; }

        /// <summary>
        /// New local posts are sent without an id; any other sync status includes it.
        /// </summary>
        public bool ShouldSerializeid()
        {
            return this.mobile_sync != Enums.ObjectStatus.New;
        }

        /// <summary>
        /// These ShouldSerialize methods only block output. wall_users, deleted_by, deleted_at,
        /// updatedby, insert data, attachment_count and html are still read from incoming JSON but
        /// never written. wall_users is also not stored locally.
        /// </summary>
        public bool ShouldSerializewall_users()
        {
            return false;
        }

        public bool ShouldSerializedeleted_by()
        {
            return false;
        }

        public bool ShouldSerializedeleted_at()
        {
            return false;
        }

        public bool ShouldSerializeupdatedby()
        {
            return false;
        }

        public bool ShouldSerializeinsert_date()
        {
            return false;
        }

        public bool ShouldSerializeinsertedby()
        {
            return false;
        }

        public bool ShouldSerializeattachment_count()
        {
            return false;
        }

        public bool ShouldSerializehtml()
        {
            return false;
        }
        [JsonIgnore]
        public string user_name { get; set;  }
        [JsonIgnore]
        public bool auto_sync_failed { get; set; }
        [JsonIgnore]
        public Enums.ObjectStatus mobile_sync { get; set; }
        [JsonIgnore, SQLite.Ignore]
        public DateTime UPDATED_AT => update_date ;
        [JsonIgnore, SQLite.Ignore]
        public int UPDATED_BY => updatedby;
        /// <summary>
        /// Mirrors update_date and is not stored. ShouldSerializetimestamp_check leaves it out of
        /// JSON while update_date is still the default DateTime with Year 1.
        /// </summary>
        [SQLite.Ignore]
        public DateTime timestamp_check => UPDATED_AT ;

        public bool ShouldSerializetimestamp_check()
        {
            return this.timestamp_check.Year != 1;
        }
        public int rights { get; set; }

        [JsonIgnore]
        public string recipients_blob { get; set; }
        /// <summary>
        /// Each read deserializes a new list from recipients_blob, so adding to the returned list
        /// changes nothing until the list is assigned back. An empty blob gives an empty list.
        /// </summary>
        [SQLite.Ignore]
        public List<int> recipients { get {
                if (String.IsNullOrEmpty(recipients_blob)) return new List<int>();
                return JsonConvert.DeserializeObject<List<int>>(recipients_blob);
            } set {
                this.recipients_blob = JsonConvert.SerializeObject(value);
            } }

        [JsonIgnore]
        public string localfiles { get; set; }
        [SQLite.Ignore]
        public List<string> attachment { get; set; }

        [JsonIgnore]
        public string files_blob { get; set; }

        [JsonIgnore]
        private List<Attachment> _files;
        [SQLite.Ignore]
        public List<Attachment> files { get {
                // The list is decoded once and cached. If decoding throws or yields null, an empty
                // list is cached instead.
                if(_files == null)
                {
                    try
                    {
                        _files = JsonConvert.DeserializeObject<List<Attachment>>(files_blob) ?? new List<Attachment>();
                    }
                    catch
                    {
                        _files = new List<Attachment>();
                    }                 
                }
                return _files;
            }
            set
            {
                _files = value;
                this.files_blob = JsonConvert.SerializeObject(value, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Include });
                // Files without a filehash are skipped. A file with hash h flagged delete becomes
                // the string {hash: "h", delete: true}, and any other becomes plain h. For
                // example, h1, h2 with delete and one unhashed file give [h1, {hash: "h2", delete:
                // true}].
                this.attachment = value.Where(arg => !String.IsNullOrEmpty(arg.filehash)).ToList().Select(arg =>
                {
                    if (arg.delete) return "{hash: \"" + arg.filehash + "\", delete: true}";
                    return arg.filehash;
                }).ToList();
            }
        }

        public void UploadFiles()
        {
            Prilatix.FileManager.UploadFiles(files, null);
            // Assigning the list back to itself re-runs the setter, which rebuilds files_blob and
            // attachment from the list as it stands after the upload.
            this.files = files;
            // Only files_blob is written, by id, to the table named after the runtime type.
            Prilatix.PrilatixRepository.Execute("UPDATE " + this.GetType().Name + " SET files_blob = ? WHERE id = ?", this.files_blob, this.id);
        }
        public void Save()
        {
            // Uploads and persists files_blob first, then assigns files again so that files_blob
            // and attachment are rebuilt on the object.
            UploadFiles();
            this.files = files;
        }
        public void RemoveChilds() { }
    }
}
