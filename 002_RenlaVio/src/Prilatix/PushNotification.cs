/*
 * Locally stored push notifications with their read state, plus static queries that count, list,
 * mark and prune them, and display text picked per language. Each notification refers to an item
 * through ref_type, which is one of the four constants, and ref_id. The SetRead methods and
 * DeleteRestricted raise the static OnChange event after changing rows, with a null sender and
 * empty args, so views can reload. Display properties prefer the server's single title or content
 * and fall back to the field for the language from Language.Get(), with English as the default.
 */
using ValroRo;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Reflection;
using Eto.Forms;

namespace Prilatix
{
    public class PushNotification : IDatabaseObject, IListItem
    {

        /// <summary>
        /// Shared by all instances and subscribers; it is a public field, so any code can also
        /// replace or clear it.
        /// </summary>
        public static EventHandler OnChange;
        /// <summary>
        /// Values stored in ref_type and passed to the ref_type-based queries.
        /// </summary>
        public const string REQUEST = "req_api";
        public const string NOTE = "note_api";
        public const string DISCUSSION = "chat_api";
        public const string TASK = "task_api";

        /* Database object */

        [PrimaryKey]
        public int id { get; set; }

        public string ref_type { get; set; }
        public int ref_id { get; set; }
        public int insertedby { get; set; }
        public DateTime idatetime { get; set; }
        public string notify_to { get; set; }
        public string notify_to_desktop { get; set; }
        public int id_company { get; set; }
        public string title { get; set; }
        public string content { get; set; }
        public string title_en { get; set; }
        public string content_en { get; set; }
        public string title_sk { get; set; }
        public string content_sk { get; set; }
        public string title_cz { get; set; }
        public string content_cz { get; set; }
        public string from_name { get; set; }
        public string from_email { get; set; }

        /// <summary>
        /// Kept in the local table but not sent or read as JSON, like read, company_name and
        /// user_name.
        /// </summary>
        [JsonIgnore]
        public bool notified { get; set; }

        [JsonIgnore] 
        [Ignore]
        public string Text {
            get { return this.Title; }
            set { }
        }

        [JsonIgnore]
        [Ignore]
        public string Key { get => id.ToString(); }

        /// <summary>
        /// The inverse of read, which is the flag the queries filter on.
        /// </summary>
        public bool IsUnread {get{return !read;}}
        [JsonIgnore]
        public bool read { get; set; }
        [JsonIgnore]
        public string company_name { get; set; }
        [JsonIgnore]
        public string user_name { get; set; }

        /// <summary>
        /// The update has no WHERE clause, so any nonempty table gives a positive count, and
        /// OnChange fires even when nothing was unread.
        /// </summary>
        public static void SetReadAll(bool read = true) {
            var m = PrilatixRepository.Execute("UPDATE PushNotification SET read = ? ", read);
            if(m > 0)
                OnChange?.Invoke(null, new System.EventArgs());

            UpdateCount();
        }

        public static void SetRead(int id, bool read) {
            // The read != ? test limits the count to rows that actually change, so marking an
            // already-read item as read again raises no event.
            var m = PrilatixRepository.Execute("UPDATE PushNotification SET read = ? WHERE id = ? and read != ? ", read, id, read);
            if(m > 0)
                 OnChange?.Invoke(null, new System.EventArgs());

            UpdateCount();
        }

        public static void SetRead(string ref_type, int ref_id, bool read) {
            // Marks every notification about one item, for example all "task_api" rows with ref_id
            // 12.
            var m = PrilatixRepository.Execute("UPDATE PushNotification SET read = ? WHERE ref_type = ? AND ref_id = ? and read != ? ", read, ref_type, ref_id,read);
            if(m > 0)
                 OnChange?.Invoke(null, new System.EventArgs());
            
            UpdateCount();
        }

        static void UpdateCount()
        {
        }

        public static int UnreadCount
        {
            get
            {
                try
                {
                    // Count(id) is aliased as id so the single result row maps onto
                    // PushNotification and the count is read from its id; any query error reports
                    // 0.
                    return PrilatixRepository.Query<PushNotification>("SELECT Count(id) as id FROM PushNotification WHERE read = ? ", false)[0].id;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public static List<PushNotification> Unread
        {
            get
            {
                try
                {
                    // LEFT JOINs keep notifications with no matching company or user; those rows
                    // get null company_name and user_name.
                    string join = " LEFT JOIN Company on PushNotification.id_company = Company.id LEFT JOIN USER ON PushNotification.insertedby = User.id ";
                    string selCol = " PushNotification.*, Company.customer as company_name, User.name as user_name ";

                    // Unread rows come newest first; on error an empty list is returned.
                    return PrilatixRepository.Query<PushNotification>("SELECT " + selCol + " FROM PushNotification "+join+" WHERE read = ? ORDER BY idatetime DESC ", false);
                }
                catch (Exception)
                {
                    return new List<PushNotification>();
                }
            }
        }

        public static int ItemUnreadCount(string ref_type, int ref_id)
        {
            try
            {
                return PrilatixRepository.Query<PushNotification>("SELECT Count(id) as id FROM PushNotification WHERE read = ? AND ref_type = ? AND ref_id = ?  ", false, ref_type, ref_id)[0].id;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Deletes rows of one ref_type whose ref_id is not in allowedList. The ids are joined into
        /// the SQL text, so [3, 8] gives NOT IN (3,8). OnChange fires even when no row was deleted,
        /// and errors are logged and rethrown.
        /// </summary>
        public static int DeleteRestricted(List<int> allowedList, string ref_type)
        {
            try
            {
                string command = "DELETE FROM PushNotification WHERE ref_id NOT IN (" + string.Join(",", allowedList) + ") AND ref_type = ?";
                object[] ggg = new object[] { ref_type };
                int res = PrilatixRepository.Execute(command, ggg);
                OnChange?.Invoke(null, new System.EventArgs());
                return res;
            }
            catch (Exception ex)
            {
                PrilatixLogger.Log($"{System.Reflection.MethodBase.GetCurrentMethod().DeclaringType?.ToString()}/{System.Reflection.MethodBase.GetCurrentMethod().Name}", ex);
                throw ex;
            }
        }


        
        /// <summary>
        /// A non-empty content wins, with each backslash-and-n character pair turned into a real
        /// newline. Only the language fallbacks are returned exactly as stored.
        /// </summary>
        [JsonIgnore] [Ignore]
        public  string Content {
            get
            {
                if (!string.IsNullOrEmpty(this.content))
                    return this.content.Replace("\\n", "\n");
                switch (Language.Get())
                {
                    case "en":
                        return this.content_en;
                    case "sk":
                        return this.content_sk;
                    case "cz":
                        return this.content_cz;
                    default:
                        return this.content_en;
                }
            }
        }

        [JsonIgnore] [Ignore]
        public  string Content2{
            get {
                // Makes the same choice as Content, but trims leading and trailing newlines after
                // the conversion.
                if (!string.IsNullOrEmpty(this.content))
                    return this.content.Replace("\\n", "\n").Trim('\n');
                switch (Language.Get())
                {
                    case "en":
                        return this.content_en;
                    case "sk":
                        return this.content_sk;
                    case "cz":
                        return this.content_cz;
                    default:
                        return this.content_en;
                }
            }
        }

        [JsonIgnore] [Ignore]
        public  string Title {

            get {
                // Applies the same rule as Content to the titles; Text returns this value for list
                // display.
                if (!string.IsNullOrEmpty(this.title))
                    return this.title.Replace("\\n", "\n");
                switch (Language.Get())
                {
                    case "en":
                        return this.title_en;
                    case "sk":
                        return this.title_sk;
                    case "cz":
                        return this.title_cz;
                    default:
                        return this.title_en;
                }
            }
        }



        [JsonIgnore] [Ignore]
        public  string Title2 {

            get {
                // Flattens the title to one line: escaped and real newlines both become spaces.
                // Unlike Title, the conversion also applies to the language fields.
                if (!string.IsNullOrEmpty(this.title))
                    return this.title.Replace("\\n", "\n").Replace("\n", " ");
                switch (Language.Get())
                {
                    case "en":
                        return this.title_en.Replace("\\n", "\n").Replace("\n", " ");
                    case "sk":
                        return this.title_sk.Replace("\\n", "\n").Replace("\n", " ");
                    case "cz":
                        return this.title_cz.Replace("\\n", "\n").Replace("\n", " ");
                    default:
                        return this.title_en.Replace("\\n", "\n").Replace("\n", " ");
                }
            }
        }
    }
}
