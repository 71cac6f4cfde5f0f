/*
 * A discussion post on a request, stored as a SQLite row, sent to the server as JSON and shown as
 * a list item. The raw HTML text, a copy without diacritics, notification recipients and
 * attachments are kept in string columns, and ignored properties convert them to and from lists.
 * MassLoadRequests and MassLoadRead fill the unstored Request link and the unread flag for a
 * batch; MassLoadRead reads d.Request, so it needs MassLoadRequests to run first. UploadSync posts
 * rows marked New, deletes them locally on success and otherwise flags them so later runs skip
 * them.
 */
using Eto.Forms;
using Newtonsoft.Json;
using RestSharp.Deserializers;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{
    public class Discussion : IDatabaseObject, IOfflineObject, IListItem
    {
        /// <summary>
        /// Cache for the files property, filled from files_blob on first read and replaced on every
        /// assignment.
        /// </summary>
        [JsonIgnore]
        private List<Attachment> _files;

        [JsonIgnore]
        [Ignore]
        public string Text
        {
            get
            {
                // With a loaded Request the list shows the request header and title; otherwise it
                // shows the post converted from HTML. The empty setter discards assigned values.
                if (Request != null)
                    return Request.Header + ": " + Request.req_title;
                else
                    return StringUtils.HtmlConvert(post_text);
            }
            set
            {
            }
        }

        [JsonIgnore]
        [Ignore]
        public string Key { get => id_req.ToString() + "_" + id.ToString(); }

        [JsonIgnore]
        public DateTime created_at_local { get; set; }

        [JsonIgnore]
        public string post_error { get; set; }

        [JsonIgnore]
        public string original_json { get; set; }

        [JsonIgnore]
        public string server_json { get; set; }

        [JsonIgnore]
        public DateTime updated_at_local { get; set; }

        public Notify.Section send_to;

        public void Save()
        {
            UploadFiles();
            // Assigning the list to itself runs the files setter, which rewrites files_blob and
            // attachment from the current items.
            files = files;                  // generate attachments
        }

        [PrimaryKey]
        public int id { get; set; }

        // Id požadavku
        public int id_req { get; set; }

        // If email id
        public int id_email { get; set; }

        // Category
        public string category { get; set; }

        public string type { get; set; }
        public string user_name { get; set; }

        public string user_email { get; set; }

        public string user_email_to { get; set; }

        // Obsahuje i HTML
        [JsonIgnore]
        public string post_text { get; set; }

        /// <summary>
        /// Indexed copy of the post with HTML converted, leading whitespace trimmed and diacritics
        /// removed; only the NormalizedPostText setter fills it.
        /// </summary>
        [Indexed]
        [JsonIgnore]
        public string post_text_nd { get; set; }

        /// <summary>
        /// Carries the JSON field "post_text". Reading it returns the raw HTML, and setting it
        /// stores the raw value and also refreshes post_text_nd.
        /// </summary>
        [Ignore]
        [JsonProperty("post_text")]
        [DeserializeAs(Name = "post_text")]
        [JsonConverter(typeof(HtmlTextConverter))]
        public string NormalizedPostText
        {
            get
            {
                return post_text;
            }
            set
            {
                string norm = StringUtils.HtmlConvert(value);
                norm = norm.TrimStart();
                post_text_nd = StringUtils.RemoveDiacritics(norm);
                post_text = value;
            }
        }           // NormalizedPostText

        public int updatedby { get; set; }

        public DateTime update_date { get; set; }
        public int insertedby { get; set; }

        [Indexed]
        public DateTime insert_date { get; set; }

        // Status záznamu, typ
        public string status { get; set; }

        // Nutná práva pro zobrazení
        public int rights { get; set; }

        // Nepřečtené zprávav
        [JsonIgnore]
        [Ignore]
        public bool unread { get; set; }

        public int requestId
        {
            get
            {
                return id_req;
            }
        }

        public string pin { get; set; }

        /// <summary>
        /// Json.NET calls ShouldSerialize&lt;name&gt; to decide whether to write pin. Any exception
        /// while reading the config setting counts as 0, so pin is then left out.
        /// </summary>
        public bool ShouldSerializepin()
        {
            int signByPin = 0;
            try
            {
                signByPin = PrilatixApp.Config.GlobalSettings.user.email_sign_by_pin;
            }
            catch
            {
                signByPin = 0;
            }
            return signByPin != 0;
        }

        // Rekurzivní chyba, pokud se to chce posílat na server
        [Ignore]
        [JsonIgnore]
        public Request Request { get; set; }

        /// <summary>
        /// Loads every referenced request in one query, with the solver's nick from a left join on
        /// User. Each discussion gets the first request whose id matches; one without a match keeps
        /// its current Request.
        /// </summary>
        public static void MassLoadRequests(List<Discussion> discussions)
        {
            string ids = string.Join(",", (from arg in discussions select arg.id_req).ToList());

            List<Request> requests = PrilatixRepository.Query<Request>("SELECT Request.*, User.nick as solver_name FROM Request LEFT JOIN User ON Request.id_solver = User.id" +
                                                                    $" WHERE Request.id IN ({ids})");
            foreach (Discussion d in discussions)
            {
                foreach (Request r in requests)
                    if (d.id_req == r.id)
                    {
                        d.Request = r;
                        break;
                    }
            }
        }

        /// <summary>
        /// Marks a discussion unread when it is among the newest posts of its request, counting
        /// Request.chat_unanswered_count of them.
        /// </summary>
        public static void MassLoadRead(List<Discussion> discussions)
        {
            string ids = string.Join(",", (from arg in discussions select arg.id_req).ToList());

            // Ids of all stored posts for these requests, newest first, so the position in each
            // list is the age rank.
            List<Discussion> reads = PrilatixRepository.Query<Discussion>("SELECT id, id_req FROM Discussion WHERE id_req IN (" + ids + ") ORDER BY insert_date DESC");
            // Maps id_req to post ids in newest-first order.
            Dictionary<int, List<int>> temp = new Dictionary<int, List<int>>();
            foreach (Discussion d in reads)
            {
                if (!temp.ContainsKey(d.id_req))
                    temp.Add(d.id_req, new List<int>() { d.id });
                else
                    temp[d.id_req].Add(d.id);
            }
            foreach (Discussion d in discussions)
            {
                int index = -1;
                // A negative-id post on a request with req_status 10 and no stored posts is unread
                // outright.
                if (d.id < 0 && d.Request != null && d.Request.req_status == 10)
                    if (!temp.ContainsKey(d.id_req) || temp[d.id_req].Count == 0)
                    {
                        d.unread = true;
                        continue;
                    }
                try
                {
                    // Example: list [9, 7, 4] with chat_unanswered_count 2 gives index 0 and 1 for
                    // posts 9 and 7, so they are unread, and post 4 at index 2 is not. A missing
                    // key or null Request throws, and the catch leaves unread unchanged.
                    index = temp[d.id_req].IndexOf(d.id);
                    d.unread = index >= 0 && index < d.Request.chat_unanswered_count;
                }
                catch
                {
                }
            }
        }           // MassLoadRead

        [JsonIgnore]
        [Ignore]
        public int draft_id { get; set; }

        /// <summary>
        /// Text is exposed as customer_text only for status "1"; otherwise this is empty.
        /// </summary>
        [Ignore]
        public string customer_text {
            get
            {
                if (status == "1")
                    return post_text;
                else
                    return "";
            }
        }

        [Ignore]
        public string technote_text
        {
            get
            {
                // Text is exposed as technote_text only for status "2".
                if (status == "2")
                    return post_text;
                else
                    return "";
            }
        }

        [JsonIgnore]
        public bool auto_sync_failed { get; set; }                      // Nepouzivat jinde nez v UploadSync*

        [JsonIgnore]
        public Enums.ObjectStatus mobile_sync { get; set; }             // Status synchronizace s serverem

        [JsonIgnore]
        [Ignore]
        public DateTime UPDATED_AT { get => update_date; }

        [JsonIgnore]
        [Ignore]
        public int UPDATED_BY { get => updatedby; }

        [JsonIgnore]
        public string company_name { get; set; }

        [JsonIgnore]
        [Ignore]
        public ValroRo.InovaMsg api_msg { get; set; }


        [Ignore]
        public DateTime timestamp_check {
            get
            {
                return UPDATED_AT;
            }
        }

        public bool ShouldSerializetimestamp_check()
        {
            // Year 1 is the default DateTime, so a post without update_date omits timestamp_check
            // from the JSON.
            return timestamp_check.Year != 1;
        }

        public string notify_email_bcc { get; set; }
        [Ignore]
        public List<Notify.Item> Notify_email_bcc_data
        {
            get
            {
                // Each read builds a new list from the JSON column, so edits to it are kept only
                // when the list is assigned back. Malformed JSON here throws.
                if (string.IsNullOrEmpty(notify_email_bcc))
                    return new List<Notify.Item>();
                else
                    return JsonConvert.DeserializeObject<List<Notify.Item>>(notify_email_bcc);
            }
            set
            {
                notify_email_bcc = JsonConvert.SerializeObject(value, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Include });
            }
        }

        public string notify_email_to { get; set; }
        [Ignore]
        public List<Notify.Item> Notify_email_to_data
        {
            get
            {
                // Unlike the bcc list, malformed JSON here yields an empty list.
                if (string.IsNullOrEmpty(notify_email_to))
                    return new List<Notify.Item>();
                try
                {
                    return JsonConvert.DeserializeObject<List<Notify.Item>>(notify_email_to, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Include });
                }
                catch (Exception)
                {
                    return new List<Notify.Item>();
                }
            }
            set
            {
                notify_email_to = JsonConvert.SerializeObject(value, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Include });
            }
        }

        [Ignore]
        public Notify.Section technote_to
        {
            get
            {
                // send_to reaches the JSON as technote_to only for status "2", and as customer_to
                // only for status "1".
                if (status == "2")
                    return send_to;
                else
                    return null;
            }
        }

        [Ignore]
        public Notify.Section customer_to
        {
            get
            {
                if (status == "1")
                    return send_to;
                else
                    return null;
            }
        }

        [JsonIgnore]
        public string localfiles { get; set; }

        [Ignore]
        public List<string> attachment { get; set; }

        [JsonIgnore]
        public string files_blob { get; set; }

        [Ignore]
        public List<Attachment> files
        {
            get
            {
                // An empty blob is stored as "[]", so the first read gives an empty list, not
                // null.
                if (string.IsNullOrEmpty(files_blob))
                    files_blob = "[]";

                if (_files == null)
                    _files = JsonConvert.DeserializeObject<List<Attachment>>(files_blob);

                return _files;
            }
            set
            {
                _files = value;
                files_blob = JsonConvert.SerializeObject(value, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Include });
                // Only files with a hash go to attachment: a kept file adds its hash, and a file
                // marked delete with hash "ab" adds {hash: "ab", delete: true}.
                attachment = (from arg in (from arg in value select arg).ToList()
                              where !string.IsNullOrEmpty(arg.filehash)
                              select !arg.delete ? arg.filehash : "{hash: \"" + arg.filehash + "\", delete: true}").ToList();
            }
        }

        public void UploadFiles()
        {
            // Reassigning afterwards re-serializes the list, picking up changes the upload made to
            // its items.
            FileManager.UploadFiles(files);
            files = files;
            // Only the files_blob column of this row is written; the table name comes from the
            // runtime type.
            PrilatixRepository.Execute("UPDATE " + GetType().Name + " SET files_blob = ? WHERE id = ?", files_blob, id);
        }

        public void RemoveChilds()
        {

        }

        public static void UploadSync()
        {
            object[] args = { Enums.ObjectStatus.Edited, Enums.ObjectStatus.New, false };
            // Rows flagged auto_sync_failed are left out, so a failed post is not retried here.
            var objects = PrilatixRepository.Query<Discussion>("SELECT * FROM " + nameof(Discussion) + " WHERE (mobile_sync = ? OR mobile_sync = ?) " +
                                                         " AND auto_sync_failed = ? ", args).ToList();
            ApiPortal.ApiResponse<object> api = null;

            foreach (var obj in objects)
            {
                api = null;

                if (obj.mobile_sync == Enums.ObjectStatus.New)
                    api = ApiPortal.PostObject<object>("api/request/" + obj.id_req + "/discussion", obj);

                // A call counts as successful only when the response has no error entries.
                if (api != null && (api.Msg.error == null || api.Msg.error.Count == 0))
                {
                    if (obj.mobile_sync == Enums.ObjectStatus.New)
                        PrilatixRepository.DeleteItem<Discussion>(obj.id);
                    else
                    {
                        obj.mobile_sync = Enums.ObjectStatus.Unmodified;
                        PrilatixRepository.SaveItem(obj, false, true);
                    }
                }
                else
                {
                    // The flag is saved so later UploadSync queries skip this row.
                    obj.auto_sync_failed = true;
                    PrilatixRepository.SaveItem(obj, false, true);
                }

            }

        }           // UploadSync
    }
}
