/*
 * Represents a contract kept in the local SQLite store and exchanged as JSON, with display text
 * for list controls, local sync bookkeeping and lazily loaded child fills. JSON and SQLite see
 * different shapes: the title arrives through NormalizedRcTitle, which also fills a diacritic-free
 * indexed copy, while display names and local timestamps live only in the database. Save uploads
 * files before processing file-based properties and reassigning the two fields. Fills and
 * InteralFills each query once per instance on first read and keep that list afterwards.
 */
using System;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Deserializers;
using System.Collections.Generic;
using SQLite;
using ValroRo;
using Eto.Forms;

namespace Prilatix
{
    public class Contract : BaseFiles, IDatabaseObject, IOfflineObject, IListItem
    {
        private List<Fill> _fills;
        private List<InteralFill> _interalFill;

        [JsonIgnore, Ignore]
        public string Text { get { return rc_num + ": " + rc_title; } set { } }

        [JsonIgnore, Ignore]
        public string Key { get { return id.ToString(); } }

        #region offlineInfoDatabase stuff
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

        public void Save()
        {
            UploadFiles();
            ProcessFileBaseProperties();
            // update json field in offlineDatabase
            this.files = this.files;
            this.Properties = this.Properties;
        }

        public void RemoveChilds()
        {
        }
        #endregion

        [PrimaryKey]
        public int id { get; set; }
        public int id_rc { get; set; }
        public int id_company { get; set; }
        public int insertedby { get; set; }
        public DateTime insert_date { get; set; }
        public int updatedby { get; set; }
        public DateTime update_date { get; set; }
        public string rc_code { get; set; }
        public int id_leader { get; set; }
        public int coordinator_contact_id { get; set; }
        public DateTime est_opening_date { get; set; }
        public DateTime opening_date { get; set; }
        public DateTime est_due_date { get; set; }
        public DateTime due_date { get; set; }
        public int rc_status_id { get; set; }
        public int rc_phase_id { get; set; }
        public int rc_num { get; set; }
        
        
        public int cat_type_id { get; set; }
        
        [JsonIgnore, Ignore]
        public int draft_id { get; set; }


        [JsonIgnore]
        public string rc_title { get; set; }
        [Indexed, JsonIgnore]
        public string rc_title_nd { get; set; }

        /// <summary>
        /// Ignored by SQLite but named rc_title for Newtonsoft and RestSharp, so incoming titles
        /// pass through this setter while the database keeps rc_title and rc_title_nd.
        /// </summary>
        [Ignore, JsonProperty("rc_title"), DeserializeAs(Name = "rc_title")]
        public string NormalizedRcTitle
        {
            get => rc_title;
            set
            {
                // The stripped copy is set first, so rc_title_nd stays in step with any title that
                // comes through this property.
                this.rc_title_nd = StringUtils.RemoveDiacritics(value);
                this.rc_title = value;
            }
        }
        public int rights { get; set; }

        [JsonIgnore]
        public string company_name { get; set; }
        [JsonIgnore]
        public string solver_name { get; set; }
        [JsonIgnore]
        public string cooordinator_name { get; set; }
        
        
        [JsonIgnore]
        public bool auto_sync_failed { get; set; }
        
        [JsonIgnore, Ignore]
        public DateTime UPDATED_AT { get { return update_date; } }
        [JsonIgnore, Ignore]
        public int UPDATED_BY { get { return updatedby; } }


        [Ignore]
        public DateTime timestamp_check { get { return UPDATED_AT; } }

        /// <summary>
        /// Newtonsoft calls this by name; Year 1 means the default DateTime, so an unset
        /// update_date leaves timestamp_check out of the JSON.
        /// </summary>
        public bool ShouldSerializetimestamp_check() { return !(timestamp_check.Year == 1); }

        [JsonIgnore, Ignore]
        public InovaMsg api_msg { get; set; }

        #region ShouldSerialize
        /// <summary>
        /// Each of these drops its id from the JSON when it is zero, so unset references are not
        /// sent.
        /// </summary>
        public bool ShouldSerializecoordinator_contact_id() { return coordinator_contact_id != default(int); }
        public bool ShouldSerializerc_phase_id() { return rc_phase_id != default(int); }
        public bool ShouldSerializerc_status_id() { return rc_status_id != default(int); }
        public bool ShouldSerializecat_type_id() { return cat_type_id != default(int); }
        #endregion

        public List<Fill> Fills
        {
            get
            {
                if (_fills == null)
                {
                    // Loaded on first read and cached; rows added later for this id are not seen
                    // until a new instance is made.
                    _fills = PrilatixRepository.Query<Fill>("SELECT * FROM Fill WHERE contract_id = ?", new object[] { id });
                }
                return _fills;
            }
        }
        public List<InteralFill> InteralFills
        {
            get
            {
                if (_interalFill == null)
                {
                    // Internal fills reach the contract only through their Fill row; the WHERE on
                    // Fill.contract_id drops any internal fill whose fill_id matches no Fill.
                    _interalFill = PrilatixRepository.Query<InteralFill>("SELECT InteralFill.* FROM InteralFill LEFT JOIN Fill ON Fill.id = InteralFill.fill_id WHERE Fill.contract_id=?", new object[] { id });
                }
                return _interalFill;
            }
        }
        
        public class FieldSetSelect
        {
            public int id { get; set; }
            public int rc_num { get; set; }
            public int id_company { get; set; }
            public string rc_title { get; set; }
            public string company_name { get; set; }

            /// <summary>
            /// Same format as Contract.Text.
            /// </summary>
            public string Header { get { return rc_num + ": " + rc_title; } }
        }
    }
}
