/*
 * Represents a task record that is stored in a local SQLite table, exchanged with the server as
 * JSON and shown in Eto list controls. The attributes split the fields: JsonIgnore fields stay
 * local, Ignore fields are not stored, and properties such as NormalizedName, other_solvers_id and
 * files translate between a stored column and the JSON form. Lists are kept as JSON text in the
 * table, and MyOpenCondition builds SQL that searches that text directly. File changes pass
 * through the files setter, which refreshes the stored blob and the attachment list, and
 * UploadFiles then writes that blob back to the row.
 */
using ValroRo;
using Newtonsoft.Json;
using RestSharp.Deserializers;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Prilatix
{
    public class Task : IDatabaseObject, IOfflineObject, Eto.Forms.IListItem
    {
        #region Database

        /// <summary>
        /// The closed status used by MyOpenCondition is not one of these constants; it comes from
        /// EnumManager.
        /// </summary>
        public const int STATUS_RECEIVED = 10;
        public const int STATUS_IN_PROGRESS = 20;
        public const int STATUS_COMPLETED = 80;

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
        public int num { get; set; }
        public int solver_id { get; set; }
        public int place_id { get; set; }
        public int type_id { get; set; }
        public int status { get; set; }
        [JsonConverter(typeof(HtmlTextConverter))]
        public string description { get; set; }
        public bool fullday { get; set; }
        [JsonProperty("private")]
        public bool _private { get; set; }
        public int company_id { get; set; }
        public int request_id { get; set; }
        public int contract_id { get; set; }
        public DateTime valid_from { get; set; }
        public DateTime valid_to { get; set; }
        public DateTime created_at { get; set; }
        public int created_by { get; set; }
        public DateTime updated_at { get; set; }
        public int updated_by { get; set; }
        public int rights { get; set; }
        public int link_type { get; set; }
        public int link_company_id { get; set; }
        public string link_company_name { get; set; }
        public string link_name { get; set; }
        [Ignore, JsonIgnore]
        public int draft_id { get; set; }
        /// <summary>
        /// The name field is not written to JSON under its own name. The JSON "name" key goes
        /// through NormalizedName, so deserializing a task fills name_nd as well.
        /// </summary>
        [JsonIgnore]
        public string name { get; set; }
        [Indexed, JsonIgnore]
        public string name_nd { get; set; }
        [Ignore]
        [JsonProperty("name")]
        [DeserializeAs(Name = "name")]
        public string NormalizedName
        {
            get
            {
                return name;
            }
            set
            {
                // Keeps name_nd as the diacritic-free copy used by the indexed search column.
                // Assigning name directly skips this step and leaves name_nd out of step with
                // name.
                name_nd = StringUtils.RemoveDiacritics(value);
                name = value;
            }
        }

        [JsonIgnore]
        public int link { get; set; }

        [JsonIgnore]
        public string other_solvers_blob { get; set; }
        [Ignore]
        [JsonConverter(typeof(NullListConverter))]
        public List<int> other_solvers_id
        {
            // The list is rebuilt from the blob on every read, so adding to the returned list
            // changes nothing; assign a whole list to store it. Newtonsoft writes it without
            // spaces, as "[3,7]", which is the shape the LIKE patterns in MyOpenCondition depend
            // on.
            get
            {
                if (string.IsNullOrEmpty(other_solvers_blob))
                {
                    return new List<int>();
                }
                return JsonConvert.DeserializeObject<List<int>>(other_solvers_blob);
            }
            set
            {
                other_solvers_blob = JsonConvert.SerializeObject(value);
            }
        }


        [JsonIgnore]
        public DateTime created_at_local { get; set; }

        [Ignore]
        public List<string> attachment { get; set; }

        [JsonIgnore]
        public string files_blob { get; set; }

        [JsonIgnore]
        private List<Attachment> _files;
        [Ignore]
        public List<Attachment> files
        {
            // Cached after the first read; an empty blob, the JSON null literal or a blob that fails
            // to parse gives an empty list.
            get
            {
                if (_files == null)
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
                files_blob = JsonConvert.SerializeObject(value, new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Include
                });
                // Entries without a filehash are dropped. Each remaining entry becomes its hash,
                // or, when marked for deletion, a JSON-like string: hash "ab" with delete set
                // gives {hash: "ab", delete: true}.
                attachment = value.Where(arg => !String.IsNullOrEmpty(arg.filehash)).ToList().Select(arg => !arg.delete ? arg.filehash : "{hash: \"" + arg.filehash + "\", delete: true}").ToList();
            }
        }

        [JsonIgnore]
        public bool auto_sync_failed { get; set; }

        [JsonIgnore]
        public Enums.ObjectStatus mobile_sync { get; set; }

        [Ignore, JsonIgnore]
        public DateTime UPDATED_AT { get { return updated_at; } }

        [Ignore, JsonIgnore]
        public int UPDATED_BY { get { return updated_by; } }

        [Ignore, JsonIgnore]
        public InovaMsg api_msg { get; set; }

        [JsonIgnore]
        public string company_name { get; set; }

        [JsonIgnore]
        public string user_name { get; set; }

        [JsonIgnore, Ignore]
        public bool FilterByCompany { get; set; }
        [JsonIgnore, Ignore]
        public bool CompanyReadonly { get; set; }
        [JsonIgnore, Ignore]
        public bool LinkReadonly { get; set; }
        [Ignore, JsonIgnore]
        public bool CanChangeLink
        {
            get
            {
                // True when set explicitly or when the record is still new locally. Setting false
                // cannot turn it off for a new record.
                if (canChangeLink == true) return true;
                if(mobile_sync == Enums.ObjectStatus.New)
                {
                    return true;
                }
                return false;
            }
            set
            {
                canChangeLink = value;
            }
        }
        [JsonIgnore]
        private bool canChangeLink;
        [Ignore]
        public DateTime timestamp_check { get { return UPDATED_AT; } }
        /// <summary>
        /// Newtonsoft leaves timestamp_check out while updated_at is still default(DateTime), whose
        /// year is 1, so a task that has never been updated sends no timestamp.
        /// </summary>
        public bool ShouldSerializetimestamp_check()
        {
            return timestamp_check.Year != 1;
        }

        /// <summary>
        /// The caller's condition is joined with OR, not AND, so it widens the match. The current
        /// user and every group returned by User.GetUserGroups count as solvers.
        /// </summary>
        public static string MyOpenCondition(string whereCon)
        {
            var solvers = new List<int>();
            solvers.Add(PrilatixApp.Config.User.id);
            solvers.AddRange(User.GetUserGroups(PrilatixApp.Config.User.id).Select(arg => arg.id));
            whereCon = PrilatixRepository.Or(whereCon, $"Task.solver_id IN ({String.Join(",", solvers)})");

            // The four patterns match the id as the only, first, last or a middle element of the
            // JSON array. Solver 1 therefore does not match "[12]", while solver 12 matches
            // "[5,12]" through '%,12]'.
            foreach (var solver in solvers)
            {
                whereCon = PrilatixRepository.Or(whereCon, $"Task.other_solvers_blob LIKE '[{solver}]'");
                whereCon = PrilatixRepository.Or(whereCon, $"Task.other_solvers_blob LIKE '[{solver},%'");
                whereCon = PrilatixRepository.Or(whereCon, $"Task.other_solvers_blob LIKE '%,{solver}]'");
                whereCon = PrilatixRepository.Or(whereCon, $"Task.other_solvers_blob LIKE '%,{solver},%'");
            }
            // Wrapping the whole OR chain makes the closed-status check apply to every
            // alternative, since SQL binds AND more tightly than OR.
            whereCon = $"( {whereCon})";

            whereCon = PrilatixRepository.And(whereCon, $"Task.status != {EnumManager.TaskStatusClosedId}");
            return whereCon;
        }
        [Ignore, JsonIgnore]
        public string Text
        {
            get
            {
                // Display text for Eto lists: num 42 with name "Fix" gives "42: Fix", and a task
                // with num 0 shows the name alone. The setter ignores any value assigned to it.
                if (num != 0) return num.ToString() + ": " + name;
                return name;
            }
            set
            {

            }
        }
        /// <summary>
        /// The list key is the id as a string.
        /// </summary>
        [Ignore, JsonIgnore]
        public string Key { get { return id.ToString(); } }
        /// <summary>
        /// Zero means no linked record, so these ids are left out of the JSON instead of being sent
        /// as 0.
        /// </summary>
        public bool ShouldSerializecompany_id()
        {
            return company_id != 0;
        }
        public bool ShouldSerializerequest_id()
        {
            return request_id != 0;
        }
        public bool ShouldSerializecontract_id()
        {
            return contract_id != 0;
        }
        public bool ShouldSerializeplace_id()
        {
            return place_id != 0;
        }
        /***
         * Upload all files and store the files blob in the local db
         */
        public void UploadFiles()
        {
            FileManager.UploadFiles(files);
            // Reassigning runs the files setter again, so files_blob and attachment reflect
            // whatever the upload changed in the entries before the blob is written.
            files = files;
            // Only the files_blob column is updated, in the table named after the runtime type, so
            // a subclass writes to its own table.
            PrilatixRepository.Execute(@"UPDATE " + GetType().Name + " SET files_blob = ? WHERE id = ?", files_blob, id);
        }

        /***
         * Upload all files, then refresh the files blob and attachment list
         */
        public void Save()
        {
            UploadFiles();
            files = files;
        }


        public void RemoveChilds()
        {

        }

        #endregion

        public string Header
        {
            get
            {
                // Tasks that are not locally new show "CDT-" followed by num, for example
                // "CDT-42"; new tasks get an empty header.
                if (mobile_sync != Enums.ObjectStatus.New)
                    return "CDT-" + num.ToString();
                return "";
            }
        }
    }
}
