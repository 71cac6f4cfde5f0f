/*
 * Loads, links and stores fulfillment fee records, general ones in the Fill table and internal
 * ones in the InteralFill table, through PrilatixRepository, and maps them to JSON. The static
 * Get*Fills methods run one query per kind, each gated by module settings and read rights, and the
 * *WithChilds methods combine them along the contract, request and task chain. Several list
 * properties keep JSON text in a stored blob column and parse it back on read, and Save and
 * UploadFiles write each list back by assigning it to itself. The instance helpers resolve the
 * linked contract, label and company from assign_id. GenerateReport totals times, distances and
 * fees over a grouped set of fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SQLite;
using Unosquare.Labs.EmbedIO.Constants;
using System.Xml.Serialization;
using RestSharp.Deserializers;
using ValroRo;

namespace Prilatix
{
    //FULFILLMENT FEES
    public class BaseFill : BaseProperties, IDatabaseObject, IOfflineObject, Eto.Forms.IListItem
    {
        #region CustomFlag
        /// <summary>
        /// type filter for the Get*Fills methods: 1 reads only the Fill table, 2 reads only
        /// InteralFill, and 0 reads both.
        /// </summary>
        public const int TYPE_INVOICE = 1;
        public const int TYPE_INTERNAL = 2;
        /// <summary>
        /// The ASSIGN_* values are stored in assign_id and pick which link column applies:
        /// company_id, contract_id, request_id, work_order_id or task_id.
        /// </summary>
        [JsonIgnore]
        public const int ASSIGN_COMPANY = 1;
        [JsonIgnore]
        public const int ASSIGN_CONTRACT = 2;
        [JsonIgnore]
        public const int ASSIGN_REQUEST = 3;
        [JsonIgnore]
        public const int ASSIGN_WORK_ORDER = 4;
        [JsonIgnore]
        public const int ASSIGN_TASK = 5;

        /// <summary>
        /// Assignments to Text are discarded; the value is always rebuilt from num and description,
        /// e.g. num 12 with description "Repair" gives "12: Repair".
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public string Text
        {
            get { return num + ": " + description; }
            set { }
        }

        /// <summary>
        /// The record id as a string, read-only.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public string Key 
        { 
            get { return id.ToString(); }
        }

        /// <summary>
        /// Has no body, so a call does nothing.
        /// </summary>
        public virtual void RemoveChilds()
        {
            //no childs
        }

        #endregion
        #region PROP_OFFLINE
        /// <summary>
        /// Local-only offline fields: JsonIgnore keeps them out of the API payload, but they have
        /// no Ignore attribute and so stay table columns.
        /// </summary>
        [JsonIgnore]
        public string post_error { set; get; }

        [JsonIgnore]
        public string original_json { get; set; }

        [JsonIgnore]
        public string server_json { get; set; }

        [JsonIgnore]
        public DateTime updated_at_local { get; set; }

        [JsonIgnore]
        public DateTime created_at_local { get; set; }
        #endregion

        /// <summary>
        /// Builds an empty record; every property keeps its default until set or filled from a
        /// query row.
        /// </summary>
        public BaseFill() : base()
        {
        }

        /// <summary>
        /// Returns fills linked to the contract itself plus those of each request whose id_rc
        /// equals contractId, including the requests' task fills.
        /// </summary>
        public static List<BaseFill> GetContractFillsWithChilds(int contractId, int type = 0)
        {
            // This list comes back new from GetContractFills, so the AddRange calls below can grow
            // it.
            var items = GetContractFills(contractId, type);
            // Only the Request rows are needed here, to walk into each request's fills.
            string query = "SELECT DISTINCT Request.* FROM Request WHERE Request.id_rc = ? ";
            var requests = PrilatixRepository.Query<Request>(query, contractId);
            foreach (var request in requests)
            {
                items.AddRange(GetRequestFillsWithChilds(request.id, type));
            }
            // A fill can be reached by more than one path, so duplicates are removed by id alone;
            // the first item met with a given id is kept.
            return items.DistinctBy(arg => arg.id).ToList();
        }

        /// <summary>
        /// Returns a request's own fills and, when the task module is on, the fills of every Task
        /// whose request_id equals requestId.
        /// </summary>
        public static List<BaseFill> GetRequestFillsWithChilds(int requestId, int type = 0)
        {
            var items = GetRequestFills(requestId, type);

            // If the task settings are null or the module is off, only GetRequestFills is used.
            if (PrilatixApp.Config.GlobalSettings.task != null && PrilatixApp.Config.GlobalSettings.task.enabled == true)
            {
                string query = "SELECT DISTINCT Task.* FROM Task WHERE Task.request_id = ? ";
                var tasks = PrilatixRepository.Query<Task>(query, requestId);
                foreach (var task in tasks)
                {
                    // Each task runs its own queries, so a request with N tasks costs N extra
                    // round trips.
                    var fillsT = GetTaskFills(task.id, type);
                    if (fillsT != null && fillsT.Count > 0)
                        items.AddRange(fillsT);
                }
            }

            // Same dedup as in GetContractFillsWithChilds: by id, first one wins.
            return items.DistinctBy(arg => arg.id).ToList();
        }

        /// <summary>
        /// Returns the fills whose assign_id is ASSIGN_TASK for the given task, the general and
        /// internal ones each added only when their module is on and the user has read rights.
        /// </summary>
        public static List<BaseFill> GetTaskFills(int taskId, int type = 0)
        {
            var fillItems = new List<BaseFill>();
            // fill is read without a null check, unlike fill._internal below, so
            // GlobalSettings.fill must be set.
            if (PrilatixApp.Config.GlobalSettings.fill.enabled && Acl.Access(Acl.Modules.fulfillment_record_general, Acl.Action.Read, false))
            {
                // For each general fill the query sums the duration of its internal fills into
                // internalsDuration; GROUP BY Fill.id keeps one row per fill despite the LEFT
                // JOIN.
                if (type == 0 || type == TYPE_INVOICE)
                    fillItems.AddRange(PrilatixRepository.Query<BaseFill>("SELECT Fill.*, Company.name as company_name, SUM(InteralFill.duration) as internalsDuration  FROM Fill LEFT JOIN Company ON Fill.company_id = Company.id LEFT JOIN InteralFill ON InteralFill.fill_id = Fill.id  WHERE Fill.assign_id = ? AND Fill.task_id = ? GROUP BY Fill.id", ASSIGN_TASK, taskId));
            }

            // Internal rows are read from InteralFill under the alias Fill, and the literal '1' as
            // _internal marks them so later code, such as Delete, treats them as internal.
            if (PrilatixApp.Config.GlobalSettings.fill._internal != null && PrilatixApp.Config.GlobalSettings.fill._internal.enabled && Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Read, false))
            {
                if (type == 0 || type == TYPE_INTERNAL)
                    fillItems.AddRange(PrilatixRepository.Query<BaseFill>("SELECT Fill.*, Company.name as company_name, '1' as _internal FROM InteralFill as Fill LEFT JOIN Company ON Fill.company_id = Company.id WHERE Fill.assign_id = ? AND Fill.task_id = ?", ASSIGN_TASK, taskId));
            }

            // Drops any row whose id is not positive before returning.
            return fillItems.Where(arg => arg.id > 0).ToList();
        }

        /// <summary>
        /// Same as GetTaskFills, but matches ASSIGN_CONTRACT against contract_id.
        /// </summary>
        public static List<BaseFill> GetContractFills(int contractId, int type = 0)
        {
            var fillItems = new List<BaseFill>();
            if (PrilatixApp.Config.GlobalSettings.fill.enabled && Acl.Access(Acl.Modules.fulfillment_record_general, Acl.Action.Read, false))
            {
                if (type == 0 || type == TYPE_INVOICE)
                    fillItems.AddRange(PrilatixRepository.Query<BaseFill>("SELECT Fill.*, Company.name as company_name, SUM(InteralFill.duration) as internalsDuration FROM Fill LEFT JOIN Company ON Fill.company_id = Company.id LEFT JOIN InteralFill ON InteralFill.fill_id = Fill.id  WHERE Fill.assign_id = ? AND Fill.contract_id = ? GROUP BY Fill.id", ASSIGN_CONTRACT, contractId));
            }

            if (PrilatixApp.Config.GlobalSettings.fill._internal != null && PrilatixApp.Config.GlobalSettings.fill._internal.enabled && Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Read, false))
            {
                if (type == 0 || type == TYPE_INTERNAL)
                    fillItems.AddRange(PrilatixRepository.Query<BaseFill>("SELECT Fill.*, Company.name as company_name, '1' as _internal FROM InteralFill as Fill LEFT JOIN Company ON Fill.company_id = Company.id WHERE Fill.assign_id = ? AND Fill.contract_id = ?", ASSIGN_CONTRACT, contractId));
            }

            return fillItems.Where(arg => arg.id > 0).ToList();
        }
        /// <summary>
        /// Same as GetTaskFills, but matches ASSIGN_WORK_ORDER against work_order_id.
        /// </summary>
        public static List<BaseFill> GetWorkOrderFills(int workOrderId, int type = 0)
        {
            var fillItems = new List<BaseFill>();
            if (PrilatixApp.Config.GlobalSettings.fill.enabled && Acl.Access(Acl.Modules.fulfillment_record_general, Acl.Action.Read, false))
            {
                if (type == 0 || type == TYPE_INVOICE)
                    fillItems.AddRange(PrilatixRepository.Query<BaseFill>("SELECT Fill.*, Company.name as company_name, SUM(InteralFill.duration) as internalsDuration FROM Fill LEFT JOIN Company ON Fill.company_id = Company.id LEFT JOIN InteralFill ON InteralFill.fill_id = Fill.id WHERE Fill.assign_id = ? AND Fill.work_order_id = ? GROUP BY Fill.id", ASSIGN_WORK_ORDER, workOrderId));
            }

            if (PrilatixApp.Config.GlobalSettings.fill._internal != null && PrilatixApp.Config.GlobalSettings.fill._internal.enabled && Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Read, false))
            {
                if (type == 0 || type == TYPE_INTERNAL)
                    fillItems.AddRange(PrilatixRepository.Query<BaseFill>("SELECT Fill.*, Company.name as company_name, '1' as _internal FROM InteralFill as Fill LEFT JOIN Company ON Fill.company_id = Company.id WHERE Fill.assign_id = ? AND Fill.work_order_id = ?", ASSIGN_WORK_ORDER, workOrderId));
            }

            return fillItems.Where(arg => arg.id > 0).ToList();
        }

        /// <summary>
        /// Returns fills assigned to the request and, when the work order module is on, also fills
        /// assigned to a work order that belongs to it.
        /// </summary>
        public static List<BaseFill> GetRequestFills(int requestId, int type = 0)
        {
            var fillItems = new List<BaseFill>();
            // Example: with work orders on and requestId 7, a fill with assign_id 4 and
            // work_order_id 12 is returned when WorkOrder 12 has request_id 7.
            if (PrilatixApp.Config.GlobalSettings.workorder != null && PrilatixApp.Config.GlobalSettings.workorder.enabled == true)
            {
                if (PrilatixApp.Config.GlobalSettings.fill.enabled && Acl.Access(Acl.Modules.fulfillment_record_general, Acl.Action.Read, false))
                {
                    // The OR clause adds the work order fills; the WorkOrder LEFT JOIN leaves
                    // WorkOrder.request_id null for other rows, so they match only through the
                    // first clause.
                    if (type == 0 || type == TYPE_INVOICE)
                        fillItems.AddRange(PrilatixRepository.Query<BaseFill>("SELECT Fill.*, Company.name as company_name, SUM(InteralFill.duration) as internalsDuration FROM Fill LEFT JOIN Company ON Fill.company_id = Company.id LEFT JOIN InteralFill ON InteralFill.fill_id = Fill.id LEFT JOIN WorkOrder ON WorkOrder.id = Fill.work_order_id WHERE (Fill.assign_id = ? AND Fill.request_id = ?) OR (Fill.assign_id = ? AND WorkOrder.request_id = ?) GROUP BY Fill.id", ASSIGN_REQUEST, requestId, ASSIGN_WORK_ORDER, requestId));
                }
                if (PrilatixApp.Config.GlobalSettings.fill._internal != null && PrilatixApp.Config.GlobalSettings.fill._internal.enabled && Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Read, false))
                {
                    if (type == 0 || type == TYPE_INTERNAL)
                        fillItems.AddRange(PrilatixRepository.Query<BaseFill>("SELECT Fill.*, Company.name as company_name, '1' as _internal FROM InteralFill as Fill LEFT JOIN Company ON Fill.company_id = Company.id LEFT JOIN WorkOrder ON WorkOrder.id = Fill.work_order_id WHERE (Fill.assign_id = ? AND Fill.request_id = ?) OR (Fill.assign_id = ? AND WorkOrder.request_id = ?)", ASSIGN_REQUEST, requestId, ASSIGN_WORK_ORDER, requestId));
                }
            }
            else
            {
                // With work orders off, only fills with assign_id ASSIGN_REQUEST and a matching
                // request_id are read.
                if (PrilatixApp.Config.GlobalSettings.fill.enabled && Acl.Access(Acl.Modules.fulfillment_record_general, Acl.Action.Read, false))
                {
                    if (type == 0 || type == TYPE_INVOICE)
                        fillItems.AddRange(PrilatixRepository.Query<BaseFill>("SELECT Fill.*, Company.name as company_name, SUM(InteralFill.duration) as internalsDuration FROM Fill LEFT JOIN Company ON Fill.company_id = Company.id LEFT JOIN InteralFill ON InteralFill.fill_id = Fill.id WHERE Fill.assign_id = ? AND Fill.request_id = ? GROUP BY Fill.id", ASSIGN_REQUEST, requestId));
                }

                if (PrilatixApp.Config.GlobalSettings.fill._internal != null && PrilatixApp.Config.GlobalSettings.fill._internal.enabled && Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Read, false))
                {
                    if (type == 0 || type == TYPE_INTERNAL)
                        fillItems.AddRange(PrilatixRepository.Query<BaseFill>("SELECT Fill.*, Company.name as company_name, '1' as _internal FROM InteralFill as Fill LEFT JOIN Company ON Fill.company_id = Company.id WHERE Fill.assign_id = ? AND Fill.request_id = ?", ASSIGN_REQUEST, requestId));
                }
            }

            return fillItems.Where(arg => arg.id > 0).ToList();
        }

        /// <summary>
        /// Loads all not-deleted documents for the given fills in one query, then counts them per
        /// fill.
        /// </summary>
        public static void MassLoadDocumentCount(List<Fill> fills)
        {
            // A deleted_at equal to DateTime's minimum value counts as not deleted; ids are joined
            // into the IN list.
            var docList = PrilatixRepository.Query<UsedMaterialDocument>("SELECT id, fill_id FROM UsedMaterialDocument WHERE fill_id IN (" + String.Join(",", fills.Select(arg => arg.id).ToList()) + ")  and datetime(deleted_at) = datetime('0001-01-01 00:00:00')");
            // Counts are added to documentCount without resetting it first, so a second call on
            // the same objects doubles them. Example: fills 3 and 5 with documents for fill 3, 3
            // and 5 end at 2 and 1.
            foreach (var fill in fills)
            {
                foreach (var doc in docList)
                {
                    if (fill.id == doc.fill_id)
                        fill.documentCount++;
                }
            }
        }

        /// <summary>
        /// Cache behind MatDocuments; stays null until the first read.
        /// </summary>
        private List<UsedMaterialDocument> _matDocuments;

        [JsonIgnore]
        [Ignore]
        public List<UsedMaterialDocument> MatDocuments 
        { 
            // The first read queries the not-deleted documents of this fill; later reads return
            // the cached list until the setter replaces it.
            get
            {
                if (_matDocuments == null)
                    _matDocuments = PrilatixRepository.Query<UsedMaterialDocument>("SELECT * FROM UsedMaterialDocument WHERE fill_id = ? and datetime(deleted_at) = datetime('0001-01-01 00:00:00')", id);
                return _matDocuments;
            }
            set
            {
                _matDocuments = value;
            }
        }

        /// <summary>
        /// Reading archives and assigning it back runs the setter, which serializes the list into
        /// _archives_blob.
        /// </summary>
        public void SaveArchive()
        {
            archives = archives;
        }
        /// <summary>
        /// Order: files are uploaded and written first, then BaseProperties processing, then the
        /// self-assignments below rewrite each derived blob or column from its current value.
        /// </summary>
        public virtual void Save()
        {
            // UploadFiles also writes files_blob to the table straight away.
            UploadFiles();

            ProcessFileBaseProperties();

            //change timestamp
            Properties = Properties;

            //change blob
            files = files;

            //change flags
            NormalizedDescription = description;
        }

        /// <summary>
        /// Uploads the attachments, re-serializes them, and writes files_blob to the table named
        /// after the runtime type, so a Fill updates Fill and an InteralFill updates InteralFill.
        /// </summary>
        public void UploadFiles()
        {
            FileManager.UploadFiles(files, Properties);
            // The self-assignment runs the files setter, which rewrites files_blob and attachment
            // from the current list.
            files = files;
            // Only files_blob and the row matching id are touched; other columns keep their stored
            // values.
            PrilatixRepository.Execute("UPDATE " + GetType().Name + " SET files_blob = ? WHERE id = ?", files_blob, id);
        }

        /// <summary>
        /// Primary key used by the repository lookups and by the dedup, filters and deletes in this
        /// class.
        /// </summary>
        [PrimaryKey]
        public Int32 id { get; set; }

        public Int32 admin_id { get; set; }
        public Int32 num { get; set; }
        public Int32 assign_id { get; set; }

        /// <summary>
        /// Raised by the request_id setter with the new value.
        /// </summary>
        public event EventHandler<int> RequestChanged;
        public Int32 company_id { get; set; }
        public Int32 contract_id { get; set; }

        private int _request_id = 0;
        /// <summary>
        /// Fires RequestChanged only when the value actually changes; setting the same id again
        /// raises nothing.
        /// </summary>
        public Int32 request_id
        {
            get => _request_id;
            set
            {
                if (!_request_id.Equals(value))
                {
                    _request_id = value;
                    RequestChanged?.Invoke(this, value);
                }
            }
        }
        public Int32 task_id { get; set; }
        public Int32 work_order_id { get; set; }
        public Int32 solver_id { get; set; }

        public System.DateTime valid_from { get; set; }
        public System.DateTime valid_to { get; set; }
        public bool simple_use { get; set; }
        /// <summary>
        /// Length in seconds; DurationVal formats it through CalcDuration.
        /// </summary>
        public Int64 duration { get; set; }
        public double quantity { get; set; }
        public Int32 place_id { get; set; }
        public Int32 billing_item_id { get; set; }
        public Int32 billing_travel_id { get; set; }
        public Boolean travel { get; set; }
        public double travel_period { get; set; }
        public double travel_distance { get; set; }
        public double travel_fixed { get; set; }
        public double parking_fee { get; set; }
        public String private_description { get; set; }
        public Int32 invoice_id { get; set; }

        public DateTime created_at { get; set; }
        public Int32 created_by { get; set; }
        public DateTime updated_at { get; set; }
        public Int32 updated_by { get; set; }
        public DateTime deleted_at { get; set; }
        public Int32 deleted_by { get; set; }

        public Int64 other_time { get; set; }
        public string used_material { get; set; }
        public Int32 place_travel_id { get; set; }
        public Boolean rma { get; set; }
        /// <summary>
        /// Read from the JSON name "internal"; ShouldSerialize_internal returning false means
        /// Newtonsoft never writes it back out.
        /// </summary>
        [JsonProperty("internal")]
        public Boolean _internal { get; set; }
        public Boolean ShouldSerialize_internal() { return false; }

        #region localprops

        /// <summary>
        /// The Ignore plus JsonIgnore pairs in this region mark values kept only in memory, neither
        /// stored in a column nor sent in JSON.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public int draft_id { get; set; }

        [JsonIgnore]
        [Ignore]
        public InovaMsg api_msg { get; set; }

        [JsonIgnore]
        [Ignore]
        public int billing_item_type { get; set; }

        /// <summary>
        /// For Mobile app. ACL calculation.
        /// </summary>
        public int rights { get; set; }

        [JsonIgnore]
        public bool auto_sync_failed { get; set; }
        #endregion

        /// <summary>
        /// Sync state of the record; New lets CanChangeLink return true and allows solvers_id to be
        /// sent.
        /// </summary>
        [JsonIgnore]
        public Enums.ObjectStatus mobile_sync { set; get; }

        #region timestamp
        [JsonIgnore]
        [Ignore]
        public DateTime UPDATED_AT { get { return updated_at; } }

        [JsonIgnore]
        [Ignore]
        public int UPDATED_BY { get { return updated_by; } }

        /// <summary>
        /// Sends updated_at under this name; ShouldSerializetimestamp_check leaves it out while
        /// updated_at is still the default with year 1.
        /// </summary>
        [Ignore]
        public DateTime timestamp_check
        {
            get
            {
                return UPDATED_AT;
            }
        }
        public bool ShouldSerializetimestamp_check() { return timestamp_check.Year != 1; }

        #endregion
        #region FLAGGED_FIELDS
        //normalized field workaround here

        [JsonIgnore]
        public string description { get; set; }

        /// <summary>
        /// JSON "description" is read and written through this property, since description itself
        /// is JsonIgnore.
        /// </summary>
        [Ignore]
        [JsonProperty("description")]
        [DeserializeAs(Name = "description")]
        public string NormalizedDescription
        {
            get
            {
                return this.description;
            }
            set
            {
                // Stores a copy without diacritics in the indexed description_nd column, so
                // searches on it match with or without accents.
                this.description_nd = StringUtils.RemoveDiacritics(value);
                this.description = value;
            }
        }
        /// <summary>
        /// Kept in step only by the NormalizedDescription setter; assigning description directly
        /// leaves it unchanged.
        /// </summary>
        [IndexedAttribute]
        [JsonIgnore]
        public string description_nd { get; set; }
        [JsonIgnore]
        public string company_name { set; get; }
        [JsonIgnore]
        public string solver_name { set; get; }

        [JsonIgnore]
        public int documentCount { set; get; }
        [JsonIgnore]
        public Int64 internalsDuration { set; get; }
        [JsonIgnore]
        public int internalsCount { set; get; }
        /// <summary>
        /// Sent only when non-zero.
        /// </summary>
        public Int32 fill_id { get; set; }
        public bool ShouldSerializefill_id() { return fill_id != 0; }

        /// <summary>
        /// For Server
        /// </summary>
        [Ignore]
        public List<int> solvers_id { get; set; }
        /// <summary>
        /// The solver list is sent only for a record still marked New and only when it has at least
        /// one entry.
        /// </summary>
        public bool ShouldSerializesolvers_id() { return solvers_id != null && solvers_id.Count > 0 && mobile_sync == Enums.ObjectStatus.New; }

        #endregion
        #region files_attachment

        [JsonIgnore]
        public string localfiles { get; set; } //only for direct serialize

        /// <summary>
        /// JSON copies of the attachments that have a filehash, rebuilt each time the files setter
        /// runs.
        /// </summary>
        [Ignore]
        public List<string> attachment { get; set; }

        /// <summary>
        /// Stored JSON text of files; the files getter parses it once and caches the result.
        /// </summary>
        [JsonIgnore]
        public string files_blob { get; set; }

        /// <summary>
        /// The getter caches the parsed list, so later changes to files_blob are not seen while
        /// _files is set.
        /// </summary>
        [Ignore]
        public List<Attachment> files
        {
            get
            {
                if (_files == null)
                {
                    try
                    {
                        // An empty blob or the JSON null literal makes DeserializeObject return
                        // null, which becomes an empty list too.
                        _files = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Attachment>>(files_blob) ?? new List<Attachment>();
                    }
                    catch
                    {
                        // Text that cannot be parsed also gives an empty list, so reads never
                        // return null.
                        _files = new List<Attachment>();
                    }
                }
                return _files;
            }
            set
            {
                // The setter needs a non-null list, because attachment is built from it below.
                _files = value;
                // NullValueHandling.Include writes null members explicitly into the stored text.
                files_blob = Newtonsoft.Json.JsonConvert.SerializeObject(value, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Include });

                // Attachments without a filehash are left out of attachment but kept in
                // files_blob.
                attachment = value.Where(arg => !String.IsNullOrEmpty(arg.filehash)).ToList().Select(arg => Newtonsoft.Json.JsonConvert.SerializeObject(arg)).ToList();
            }
        }

        [JsonIgnore]
        private List<Attachment> _files;
        #endregion
        #region assign_data

        [JsonIgnore]
        public string assign_value { set; get; }

        #endregion
        #region archive
        /// <summary>
        /// Stored JSON text behind archives; SaveArchive refreshes it from the current list.
        /// </summary>
        [JsonIgnore]
        public string _archives_blob { get; set; }
        /// <summary>
        /// Cached like files; the setter rewrites _archives_blob on every assignment.
        /// </summary>
        [Ignore]
        public List<Attachment.Archive> archives
        {
            get
            {
                if (_archives == null)
                {
                    try
                    {
                        // If this yields null, _archives stays null, the getter returns null and
                        // the parse is tried again on the next read.
                        _archives = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Attachment.Archive>>(_archives_blob);
                    }
                    catch
                    {
                        // Text that fails to parse gives an empty list instead.
                        _archives = new List<Attachment.Archive>();
                    }
                }
                return _archives;
            }
            set
            {
                _archives = value;
                _archives_blob = Newtonsoft.Json.JsonConvert.SerializeObject(value, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Include });
            }
        }

        private List<Attachment.Archive> _archives;

        #endregion
        #region device_data
        /// <summary>
        /// Holds the first non-blank value that the devices_id setter wrote, kept as the starting
        /// state of the list.
        /// </summary>
        [JsonIgnore]
        public string devices_id_blob_original { set; get; }

        [JsonIgnore]
        public string devices_id_blob { get; set; }

        /// <summary>
        /// Not cached: each read parses a new list, so changes to the returned list persist only
        /// when it is assigned back.
        /// </summary>
        [Ignore]
        public List<int> devices_id
        {
            // An empty or null blob reads as an empty list.
            get
            {
                if (String.IsNullOrEmpty(devices_id_blob))
                    return new List<int>();

                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<int>>(devices_id_blob);
            }
            set
            {
                devices_id_blob = Newtonsoft.Json.JsonConvert.SerializeObject(value);
                // Only the first set is recorded. Example: setting [1,2] and then [3] leaves
                // devices_id_blob "[3]" and devices_id_blob_original "[1,2]".
                if (String.IsNullOrWhiteSpace(devices_id_blob_original))
                    devices_id_blob_original = devices_id_blob;
            }
        }

        [JsonIgnore]
        public string devices_blob { get; set; }
        /// <summary>
        /// Like devices_id: parsed fresh on each read, empty when the blob is empty, and written
        /// back only by assigning the property.
        /// </summary>
        [Ignore]
        public List<DeviceObject> devices
        {
            get
            {
                if (String.IsNullOrEmpty(devices_blob))
                    return new List<DeviceObject>();

                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<DeviceObject>>(devices_blob);
            }
            set
            {
                devices_blob = Newtonsoft.Json.JsonConvert.SerializeObject(value);
            }
        }
        #endregion
        #region ekasa

        /// <summary>
        /// Finds the contract the record belongs to by following its link, and returns 0 when the
        /// link is to a company, a lookup fails or the type is unknown.
        /// </summary>
        public int GetContractIdByLink()
        {
            switch (this.assign_id)
            {
                case ASSIGN_COMPANY:
                    return 0;
                case ASSIGN_CONTRACT:
                    return contract_id;
                case ASSIGN_REQUEST:
                    // A request's contract is its id_rc.
                    var request = PrilatixRepository.GetItem<Request>(request_id);
                    if (request != null)
                        return request.id_rc;
                    return 0;
                // A work order has no contract column, so the chain goes from work order to
                // request to id_rc.
                case ASSIGN_WORK_ORDER:
                    {
                        var fi = PrilatixRepository.GetItem<WorkOrder>(work_order_id);
                        if (fi != null)
                        {
                            var ri = PrilatixRepository.GetItem<Request>(fi.request_id);
                            if (ri != null)
                                return ri.id_rc;
                        }
                        return 0;
                    }
                // A task's own contract_id wins; otherwise its request's id_rc is used, and a task
                // with neither gives 0.
                case ASSIGN_TASK:
                    {
                        var ti = PrilatixRepository.GetItem<Task>(task_id);
                        if (ti != null)
                        {
                            if (ti.contract_id > 0)
                                return ti.contract_id;
                            else if (ti.request_id > 0)
                            {
                                var ri = PrilatixRepository.GetItem<Request>(ti.request_id);
                                if (ri != null)
                                    return ri.id_rc;
                            }
                        }
                        return 0;
                    }
                default:
                    return 0;
            }
        }
        #endregion
        [JsonIgnore]
        [Ignore]
        public bool SerializeDevices { set; get; }

        public bool ShouldSerializesdevices() { return SerializeDevices; }

        /// <summary>
        /// Both ids are sent only when non-zero, through their ShouldSerialize methods below.
        /// </summary>
        public int billing_jaltavo_id { set; get; }
        public int jaltavo_vyk_id { set; get; }

        [JsonConverter(typeof(JsonConverterObjectToString))]
        public string billing_jaltavo { set; get; }

        public bool ShouldSerializebilling_jaltavo_id() { return billing_jaltavo_id != 0; }
        public bool ShouldSerializejaltavo_vyk_id() { return jaltavo_vyk_id != 0; }
        /// <summary>
        /// billing_jaltavo is never sent; it is only read, and the converter turns the incoming
        /// object into a string.
        /// </summary>
        public bool ShouldSerializebilling_jaltavo() { return false; }

        [JsonIgnore]
        [Ignore]
        public System.String GroupByDate { set; get; }
        [JsonIgnore]
        [Ignore]
        public System.String GroupByInternals { set; get; }
        [JsonIgnore]
        [Ignore]
        public System.String GroupByTransport { set; get; }
        [JsonIgnore]
        [Ignore]
        public System.String GroupByParking { set; get; }
        [JsonIgnore]
        [Ignore]
        public System.String GroupByInvoices { set; get; }

        [JsonIgnore]
        [Ignore]
        public bool LinkReadonly { set; get; }

        /// <summary>
        /// Settable override; a record still marked New may always change its link, whatever was
        /// set.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public bool CanChangeLink
        {
            get
            {
                if (canChangeLink)
                    return true;

                if (mobile_sync == Enums.ObjectStatus.New)
                    return true;

                return false;
            }
            set
            {
                canChangeLink = value;
            }
        }
        [JsonIgnore]
        private bool canChangeLink;

        [JsonIgnore]
        [Ignore]
        public bool CompanyReadonly { set; get; }

        /// <summary>
        /// Link, billing and place ids are sent only when non-zero, so a 0 id is left out of the
        /// JSON instead of sent as 0.
        /// </summary>
        public bool ShouldSerializework_order_id() { return work_order_id != 0; }
        public bool ShouldSerializecontract_id() { return contract_id != 0; }
        public bool ShouldSerializecompany_id() { return company_id != 0; }
        public bool ShouldSerializerequest_id() { return request_id != 0; }
        public bool ShouldSerializetask_id() { return task_id != 0; }

        public bool ShouldSerializebilling_item_id() { return billing_item_id != 0; }
        public bool ShouldSerializebilling_travel_id() { return billing_travel_id != 0; }

        public bool ShouldSerializeplace_id() { return place_id != 0; }
        public bool ShouldSerializeplace_travel_id() { return place_travel_id != 0; }

        /// <summary>
        /// Translated label for this record's link type; an unknown assign_id throws, while the
        /// static overload returns an empty string.
        /// </summary>
        public string GetAssignTypeLbl()
        {
            switch (this.assign_id)
            {
                case ASSIGN_COMPANY: return Language.Translate("customer");
                case ASSIGN_CONTRACT: return Language.Translate("deal");
                case ASSIGN_REQUEST: return Language.Translate("prilatix_tasks_assign_r");
                case ASSIGN_WORK_ORDER: return Language.Translate("prilatix_work_order");
                case ASSIGN_TASK: return Language.Translate("req_task_section");
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Display text of the linked object, e.g. a work order with number 8 and name "Install"
        /// gives "WO-8: Install".
        /// </summary>
        public string GetAssignTypeVal()
        {
            switch (this.assign_id)
            {
                // Uses company_name as loaded by the queries above, with no lookup.
                case ASSIGN_COMPANY:
                    return this.company_name;
                case ASSIGN_CONTRACT:
                    var contract = PrilatixRepository.GetItem<Contract>(contract_id);
                    // A link whose target row is missing locally shows as an empty string rather
                    // than failing.
                    if (contract == null)
                        return "";
                    return "CDD-" + contract.rc_num + ": " + contract.rc_title;
                case ASSIGN_REQUEST:
                    var request = PrilatixRepository.GetItem<Request>(this.request_id);
                    if (request == null)
                        return "";
                    return request.Header + ": " + request.req_title;
                case ASSIGN_WORK_ORDER:
                    var wo = PrilatixRepository.GetItem<WorkOrder>(work_order_id);
                    if (wo == null)
                        return "";
                    return "WO-" + wo.number + ": " + wo.name;
                case ASSIGN_TASK:
                    var task = PrilatixRepository.GetItem<Task>(task_id);
                    if (task == null)
                        return "";
                    return "CDT-" + task.num + ": " + task.name;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Formats duration as seconds; a zero duration gives an empty string.
        /// </summary>
        public string DurationVal { 
            get
            {
                return Prilatix.BaseFill.CalcDuration(TimeSpan.FromSeconds(duration));
            }
        }

        /// <summary>
        /// Unlike DurationVal, a zero total shows as "0".
        /// </summary>
        public string InternalsDurationVal { 
            get
            {
                if (internalsDuration == 0)
                    return "0";
                return Prilatix.BaseFill.CalcDuration(TimeSpan.FromSeconds(internalsDuration));
            }
        }
        /// <summary>
        /// Writes only the non-zero days, hours and minutes, each followed by a space, and drops
        /// seconds. Example: 93784 seconds is 1 day, 2 h, 3 min, 4 s and gives "1d 2h 3m ". Under a
        /// minute gives "".
        /// </summary>
        public static string CalcDuration(TimeSpan time)
        {
            string lbl = "";
            if (time.Days > 0)
                lbl += time.Days + "d ";
            if (time.Hours > 0)
                lbl += time.Hours + "h ";
            if (time.Minutes > 0)
                lbl += time.Minutes + "m ";
            return lbl;
        }

        /// <summary>
        /// Builds the summary rows for a set of fills grouped under string keys: earliest start,
        /// latest end, total time, distance, travel period, fixed fee, parking and, if allowed, the
        /// count of used material entries.
        /// </summary>
        public static List<InovaObject> GenerateReport(Dictionary<string, List<BaseFill>> data)
        {
            // Year 1 marks the bounds as still unset, and later rows show "-" while they stay so.
            DateTime ff = new DateTime(1, 1, 1);
            DateTime tf = new DateTime(1, 1, 1);
            int daysf = 0;
            int hoursf = 0;
            int minutesf = 0;
            double distancef = 0;
            double hoursfp = 0;
            double feef = 0;
            double parkingf = 0;
            int usedMaterialDocEntryCount = 0;
            string foundCurr = "";

            // Currency list that the company currency or the default currency is matched against.
            var currlist = EnumManager.CompanyExtCurr;


            // Each group runs one count query on material document entries linked to its fills,
            // and the counts are added up.
            foreach (var day in data)
            {
                //for reports
                usedMaterialDocEntryCount += PrilatixRepository.Query<UsedMaterialDocumentEntry>("SELECT DISTINCT UsedMaterialDocumentEntry.id FROM UsedMaterialDocumentEntry "
                        + "JOIN UsedMaterialDocument ON UsedMaterialDocument.id = UsedMaterialDocumentEntry.usedmaterial_doc_id WHERE UsedMaterialDocument.fill_id IN (" + String.Join(",", day.Value.Select(arg => arg.id)) + ")").Count;
                foreach (var item in day.Value)
                {
                    // The currency is taken from the first fill with a company whose currency code
                    // appears in the list; once found it is not looked up again.
                    if (String.IsNullOrEmpty(foundCurr) && item.company_id > 0)
                    {
                        var company = PrilatixRepository.GetItem<Company>(item.company_id);
                        if (company != null)
                        {
                            try
                            {
                                // First throws when no entry matches; the empty catch leaves
                                // foundCurr empty so the next company, or the default below, is
                                // tried.
                                foundCurr = currlist.Where(arg => (String)arg.id == company.company_ext_curr).First().value;
                            }
                            catch
                            {
                            }
                        }
                    }

                    // ff takes the first valid_from seen and then any earlier one; tf takes the
                    // latest valid_to.
                    if (item.valid_from < ff || ff.Year == 1)
                        ff = item.valid_from;

                    if (item.valid_to > tf)
                        tf = item.valid_to;

                    // Days, hours and minutes of each span are summed separately. Example: spans
                    // of 1h 30m and 2h 15m add to 3h and 45m, shown as "3h 45m ".
                    TimeSpan diff = item.valid_to - item.valid_from;
                    daysf += diff.Days;
                    hoursf += diff.Hours;
                    minutesf += diff.Minutes;

                    distancef += item.travel_distance;

                    hoursfp += item.travel_period;
                    feef += item.travel_fixed;
                    parkingf += item.parking_fee;
                }
            }
            var durationf = "";
            if (daysf > 0)
                durationf += daysf + "d ";
            if (hoursf > 0)
                durationf += hoursf + "h ";
            if (minutesf > 0)
                durationf += minutesf + "m ";

            // If no fill gave a currency, the billing default currency is looked up the same way;
            // failing that, amounts show with no unit.
            if (String.IsNullOrEmpty(foundCurr))
            {
                try
                {
                    foundCurr = currlist.Where(arg => (String)arg.id == PrilatixApp.Config.GlobalSettings.billing.currencyDefault).First().value;
                }
                catch
                { }
            }

            // Row ids are translated labels and values are display text; totals are printed with
            // their units.
            var reportHeader = new List<InovaObject>
            {
                new InovaObject() { id = Language.Translate("ffs_from"), value = ff.Year == 1 ? "-" : DateTimeHelper.DateWithTime(ff) },
                new InovaObject() { id = Language.Translate("ffs_to"), value = tf.Year == 1 ? "-" : DateTimeHelper.DateWithTime(tf) },
                new InovaObject() { id = Language.Translate("ffs_time"), value = String.IsNullOrEmpty(durationf) ? "-" : durationf },
                new InovaObject() { id = Language.Translate("ffs_total_distance"), value = distancef + " km" },
                new InovaObject() { id = Language.Translate("ffs_total_period"), value = hoursfp + " h" },
                new InovaObject() { id = Language.Translate("ffs_total_fee"), value = feef + " " + foundCurr },
                new InovaObject() { id = Language.Translate("ffs_total_parking"), value = parkingf + " " + foundCurr },
            };

            // The material row is added only when material documents and the warehouse module are
            // on and the user may read warehouse documents.
            if (PrilatixApp.Config.GlobalSettings.fill != null && PrilatixApp.Config.GlobalSettings.fill.usedMaterialDocs
                && PrilatixApp.Config.GlobalSettings.warehouse != null && PrilatixApp.Config.GlobalSettings.warehouse.enabled
                && Acl.Access(Acl.Modules.warehouse_warehouseDocument_record, Acl.Action.Read, false))
                reportHeader.Add(new InovaObject() { id = Language.Translate("ffs_total_material"), value = usedMaterialDocEntryCount + "" });
            return reportHeader;
        }
        /// <summary>
        /// Link types offered for selection; the labels are translated once, when the class is
        /// first initialized.
        /// </summary>
        public static List<InovaObject> LinkTypes = new List<InovaObject>{
            new InovaObject { id = ASSIGN_COMPANY, value = Language.Translate("customer") },
            new InovaObject { id = ASSIGN_CONTRACT, value = Language.Translate("deal")},
            new InovaObject { id = ASSIGN_REQUEST, value = Language.Translate("prilatix_tasks_assign_r") },
            new InovaObject { id = ASSIGN_WORK_ORDER, value = Language.Translate("prilatix_work_order") },
            new InovaObject { id = ASSIGN_TASK, value = Language.Translate("req_task_section") },
        };

        /// <summary>
        /// Same labels as the instance method, but an unknown value gives an empty string instead
        /// of throwing.
        /// </summary>
        public static string GetAssignTypeLbl(int assign_id)
        {
            switch (assign_id)
            {
                case ASSIGN_COMPANY: return Language.Translate("customer");
                case ASSIGN_CONTRACT: return Language.Translate("deal");
                case ASSIGN_REQUEST: return Language.Translate("prilatix_tasks_assign_r");
                case ASSIGN_WORK_ORDER: return Language.Translate("prilatix_work_order");
                case ASSIGN_TASK: return Language.Translate("req_task_section");
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns five SQL fragments for a link-type lookup: source with joins, selected id and
        /// display value, an expression ending in the id column, a search condition with the
        /// #searchfor# placeholder, and the ORDER BY clause.
        /// </summary>
        public static string[] GetDataSet(int assing_id)
        {
            switch (assing_id)
            {
                // Contracts are listed as "num: title (customer)", newest number first.
                case ASSIGN_CONTRACT:
                    return new string[]
                            {
                                   "Contract JOIN Company ON Contract.id_company = Company.id",
                                   "DISTINCT Contract.id, Contract.rc_num || ': ' || Contract.rc_title || ' (' || Company.customer || ')' as value",
                                   "Contract.id",
                                   "Contract.rc_num LIKE '%#searchfor#%' OR Contract.rc_title_nd LIKE '%#searchfor#%' OR Company.customer LIKE '%#searchfor#%' OR Company.name LIKE '%#searchfor#%'",
                                   "ORDER BY Contract.rc_num DESC",
                            };
                // Requests with req_num set show "CD-num"; others show "CD-year-yearnum". The test
                // column holds the same number, or year and yearnum joined as digits, and is cast
                // to INTEGER for sorting. Only requests with req_status below 80 are offered.
                case ASSIGN_REQUEST:
                    return new string[]
                            {
                                   $"Request JOIN Company ON Request.id_company = Company.id",
                                   $"DISTINCT Request.id, CASE WHEN (Request.req_num > 0) THEN 'CD-' || Request.req_num || ': ' || Request.req_title || ' (' || Company.customer || ')' ELSE 'CD-' || Request.req_year || '-' || Request.req_year_num || ': ' || Request.req_title || ' (' || Company.customer || ')' END  as value, CASE WHEN (Request.req_num > 0) THEN  Request.req_num ELSE Request.req_year || Request.req_year_num END as test ",
                                   $"Request.req_status < 80 AND Request.id",
                                   $"Request.req_status < 80 AND (Request.req_num LIKE '%#searchfor#%' OR Request.req_year_num LIKE '%#searchfor#%' OR Request.req_title_nd LIKE '%#searchfor#%' OR Company.customer LIKE '%#searchfor#%' OR Company.name LIKE '%#searchfor#%')",
                                   $"ORDER BY CAST(test as INTEGER) DESC",
                            };
                // Tasks whose status equals MainTaskManager.ClosedTaskId are left out.
                case ASSIGN_TASK:
                    return new string[]
                            {
                                   $"Task JOIN Company ON Task.company_id = Company.id",
                                   $"DISTINCT Task.id, Task.num || ': ' || Task.name || ' (' || Company.customer || ')' as value",
                                   $"Task.status != {MainTaskManager.ClosedTaskId} AND Task.id",
                                   $"Task.status != {MainTaskManager.ClosedTaskId} AND (Task.num LIKE '%#searchfor#%' OR Task.name_nd LIKE '%#searchfor#%' OR Company.customer LIKE '%#searchfor#%' OR Company.name LIKE '%#searchfor#%')",
                                   $"ORDER BY Task.num DESC",
                            };
                // Work orders reach their company through their request.
                case ASSIGN_WORK_ORDER:
                    return new string[]
                            {
                                   "WorkOrder" + $" LEFT JOIN Request ON Request.id = WorkOrder.request_id " + "JOIN Company ON Request.id_company = Company.id",
                                   "DISTINCT WorkOrder" + $".id, WorkOrder.number || ': ' || WorkOrder.name || ' (' || Company.customer || ')' as value",
                                   "WorkOrder.id",
                                   "WorkOrder.number LIKE '%#searchfor#%' OR WorkOrder.name_nd LIKE '%#searchfor#%' OR Company.customer LIKE '%#searchfor#%' OR Company.name LIKE '%#searchfor#%'",
                                   "ORDER BY WorkOrder.number DESC",
                            };
                // Any other value, ASSIGN_COMPANY included, lists companies with status 'A' by
                // name.
                default:
                    return new string[]
                            {
                                   "Company" ,
                                   "DISTINCT id, name as value",
                                   $"status='A' and id",
                                   $"status='A' AND name_nd",
                                   $"ORDER BY name ASC",
                            };
            }
        }

        /// <summary>
        /// Returns the company that owns the selected object, found by the object's type.
        /// </summary>
        private static int ExtractCompanyId(int assing_id, InovaObject item)
        {
            int id = 0;
            try
            {
                // item.id is unboxed as int; any other boxed type or null lands in the catch and
                // gives 0.
                id = (int)item.id;
            }
            catch
            {
                return 0;
            }
            switch (assing_id)
            {
                case ASSIGN_CONTRACT:
                    Contract c = PrilatixRepository.GetItem<Contract>(id);
                    if (c != null)
                        return c.id_company;
                    return 0;
                case ASSIGN_REQUEST:
                    Request r = PrilatixRepository.GetItem<Request>(id);
                    if (r != null)
                        return r.id_company;
                    return 0;
                case ASSIGN_TASK:
                    Task t = PrilatixRepository.GetItem<Task>(id);
                    if (t != null)
                        return t.company_id;
                    return 0;
                case ASSIGN_WORK_ORDER:
                    WorkOrder w = PrilatixRepository.GetItem<WorkOrder>(id);
                    if (w != null)
                    {
                        Request r2 = PrilatixRepository.GetItem<Request>(w.request_id);
                        if (r2 != null)
                            return r2.id_company;
                    }
                    return 0;
                default:
                    // For a company link the selected id already is the company id.
                    return id;
            }
        }

        /// <summary>
        /// Deletes the record on the server on a pool thread, then removes the local row; the task
        /// result is the error text.
        /// </summary>
        public System.Threading.Tasks.Task<string> Delete()
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                // Internal fills, by type or by the _internal flag, use the internal endpoint,
                // with the record id appended.
                string req_error = ApiPortal.DeleteObject<bool>((this is InteralFill || _internal ? "api/fill/internal/" : "api/fill/") + this.id, this, null).Msg.GetErr();
                // The local row is removed only when the server reports no error, so a failed call
                // leaves the record in place.
                if (string.IsNullOrEmpty(req_error))
                {
                    if (this is InteralFill || _internal)
                        PrilatixRepository.DeleteItem<InteralFill>(this.id);
                    else
                        PrilatixRepository.DeleteItem<Fill>(this.id);
                }
                // Null or empty means success.
                return req_error;
            });
        }

        /// <summary>
        /// Holds the fields of a billing task entry, kept apart from the record's own columns.
        /// </summary>
        public class BillingJaltavoTask
        {
            public int idupol { get; set; }
            public int id_company { get; set; }
            public string fskratka { get; set; }
            public string text_task { get; set; }
            public bool flag_contract { get; set; }
            public string title_formatted { get; set; }
        }

        /// <summary>
        /// Pairs an item id with a notification section.
        /// </summary>
        public class PostData
        {
            public int itemID { get; set; }
            public Notify.Section notify { get; set; }
        }
    }
}
