/*
 * Request maps one ticket record three ways: as an SQLite row through the PrimaryKey, Indexed and
 * Ignore attributes, as a JSON payload through Newtonsoft attributes and ShouldSerialize methods,
 * and as a list item through Text and Key. Lists and nested objects are stored as JSON text in
 * *_blob or raw string columns and exposed through [Ignore] properties that parse that text on
 * each read and rewrite it on each assignment. Save reconciles the device list and rebuilds the
 * serialized fields against the stored copy of the same row. Static helpers build SQL conditions
 * for the current user's requests and load devices, offers, last actions and request relations for
 * whole lists in a few queries. They also filter allowed status changes and map statuses to
 * colors. The catalog methods copy default values from a RequestCatalog row onto matching
 * properties by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;


using ValroRo;

using Eto.Drawing;
using Eto.Forms;

using SQLite;
using RestSharp.Deserializers;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using RenlaVio.v2.ViewModels.Listing;
using RenlaVio.v2.ViewModels;
using System.Reflection;

namespace Prilatix
{
    /// <summary>
    /// Members used here but not declared in this class, such as files, Properties, properties,
    /// mobile_sync and UploadFiles, are inherited from BaseFiles. Columns marked JsonIgnore live
    /// only in the local table, members marked Ignore are never stored, and members with both exist
    /// only in memory.
    /// </summary>
    public class Request : BaseFiles, IDatabaseObject, IOfflineObject, ILockable, INotifyObject, IListItem
    {
        #region Status codes
        /// <summary>
        /// The numeric order of these codes matters because code compares them with &lt; and &gt;=.
        /// Anything below STATUS_COMPLETED (80) counts as open in IsWaitingForResponse,
        /// CanComplete, GetAllowedStatus and the literal 80 in MyOpenCondition.
        /// </summary>
        public const int STATUS_RECEIVED = 10;
        public const int STATUS_WAITING_FOR_APPROVAL = 12;
        public const int STATUS_ASSIGNED = 13;
        public const int STATUS_QUOTE = 20;
        public const int STATUS_WAITING_FOR_CUSTOMER = 21;
        public const int STATUS_ORDERED = 25;
        public const int STATUS_START_REALIZATION = 28;
        public const int STATUS_IN_PROGRESS_AS = 29;
        public const int STATUS_IN_PROGRESS = 30;
        public const int STATUS_WAITING_FOR_3RD_PARTY = 31;
        public const int STATUS_PENDING = 34;
        public const int STATUS_TEST_BY_CUSTOMER = 55;
        public const int STATUS_CLAIM = 58;
        public const int STATUS_INCOMPLETED = 60;
        public const int STATUS_COMPLETED_AS = 70;
        public const int STATUS_IMPLEMENTED = 79;
        public const int STATUS_COMPLETED = 80;
        public const int STATUS_REALIZED = 81;
        public const int STATUS_ACCEPTED_COMPLETION = 90;
        public const int STATUS_COMPLETION_WITHOUT_ACCEPTANCE = 91;
        public const int STATUS_REFUSED = 95;
        #endregion

        /// <summary>
        /// Key returns this value as a string, and Fills, InteralFills and the MassLoad queries use
        /// it to find child rows.
        /// </summary>
        [PrimaryKey]
        public int id { get; set; }

        #region Data
        public string type { get; set; }

        /// <summary>
        /// When req_num is greater than 0, Header shows it. When it is 0, Header falls back to
        /// req_year and req_year_num.
        /// </summary>
        [Indexed]
        public int req_num { get; set; }

        /// <summary>
        /// This is the stored column. JSON reads and writes the title through NormalizedReqTitle
        /// under the same "req_title" name, so a title arriving from the server also fills
        /// req_title_nd.
        /// </summary>
        [JsonIgnore]
        public string req_title { get; set; }

        /// <summary>
        /// This is an indexed copy of the title without diacritics. Only the NormalizedReqTitle
        /// setter updates it. The title alias and direct assignments to req_title leave it as it
        /// was.
        /// </summary>
        [JsonIgnore, Indexed]
        public string req_title_nd { get; set; }

        /// <summary>
        /// Ignore keeps this property out of the table. JsonProperty and DeserializeAs bind it to
        /// "req_title" for both Newtonsoft and RestSharp, so server data always passes through this
        /// setter.
        /// </summary>
        [Ignore]
        [JsonProperty("req_title")]
        [RestSharp.Deserializers.DeserializeAs(Name = "req_title")]
        public string NormalizedReqTitle
        {
            get
            {
                return req_title;
            }
            set
            {
                // The searchable copy is computed from the same incoming value before req_title is
                // stored, so the two columns always describe the same title after this setter
                // runs.
                req_title_nd = StringUtils.RemoveDiacritics(value);
                req_title = value;
            }
        }

        [JsonIgnore]
        public string req_text { get; set; }

        [JsonIgnore, Indexed]
        public string req_text_nd { get; set; }

        /// <summary>
        /// This follows the same pattern as NormalizedReqTitle for the text body. It additionally
        /// runs HtmlTextConverter on the JSON value before the setter sees it.
        /// </summary>
        [Ignore]
        [JsonProperty("req_text")]
        [RestSharp.Deserializers.DeserializeAs(Name = "req_text")]
        [JsonConverter(typeof(HtmlTextConverter))]
        public string NormalizedReqText
        {
            get
            {
                return req_text;
            }
            set
            {
                // Only the search copy is built from the StringUtils.HtmlConvert result with
                // leading whitespace trimmed. req_text keeps the value exactly as given, so the
                // two columns can differ in markup and leading spaces.
                var tempText = StringUtils.HtmlConvert(value);
                tempText = tempText.TrimStart();
                req_text_nd = StringUtils.RemoveDiacritics(tempText);
                req_text = value;
            }
        }

        public int id_rc { get; set; }
        public bool rc_main { get; set; }

        /// <summary>
        /// hidden_for_customer and not_for_customer are treated as flags where 1 means set. Both
        /// for_customer and IsInternal report the request as internal when either one equals 1.
        /// </summary>
        public int hidden_for_customer { get; set; }
        public int not_for_customer { get; set; }

        [Indexed]
        public int id_company { get; set; }

        public int place_id { get; set; }
        public int branch_id { get; set; }
        public int req_status { get; set; }
        /// <summary>
        /// This is a read-only alias of req_status. Newtonsoft still writes get-only properties, so
        /// the JSON carries the status under both names.
        /// </summary>
        public int status { get { return req_status; } }

        [Indexed]
        public int id_solver { get; set; }
        /// <summary>
        /// A DateTime left at its default has Year 1, and the code treats that as unset.
        /// IsWaitingForResponse counts a due date as present only when its year is not 1.
        /// </summary>
        [Indexed]
        public DateTime reaction_due_date { get; set; }
        public DateTime assign_due_date { get; set; }
        public DateTime req_as_due_date { get; set; }

        [Indexed]
        public DateTime req_due_date { get; set; }

        public int req_priority { get; set; }
        [Indexed]
        public int insertedby { get; set; }

        public DateTime idatetime { get; set; }

        public int updatedby { get; set; }

        public DateTime udatetime { get; set; }

        public int cat_type_id { get; set; }
        public int cat_area_id { get; set; }
        public int cat_area_2nd_id { get; set; }
        public DateTime reaction_datetime { get; set; }
        public int chat_unanswered_count { get; set; }
        public int reaction_changed_solver { get; set; }
        public string waiting_for_response { get; set; }

        public DateTime req_close_date { get; set; }
        public int close_reason_id { get; set; }
        public int solver_group_id { get; set; }

        /// <summary>
        /// EnteredByConverter turns a string token into null on read, and writes negative numbers
        /// as the string "??".
        /// </summary>
        [JsonConverter(typeof(EnteredByConverter))]
        public int? user_entered_by { get; set; }
        public string entered_by { get; set; }

        /// <summary>
        /// The value is kept as raw text. ShouldSerializeapplicant leaves it out of the JSON when
        /// it is exactly "[]".
        /// </summary>
        [JsonConverter(typeof(JsonConverterObjectToString))]
        public string applicant { get; set; }

        public DateTime calendar_date_start { get; set; }

        public string solution { get; set; }
        public string solver_note { get; set; }

        public int solver_method_id { get; set; }

        public int root_cause_id { get; set; }

        public DateTime desired_date { get; set; }

        public int catalog_id { get; set; }

        public int approval_id { get; set; }

        public int reaction_missed_id_solver { get; set; }

        public string creator { get; set; }
        public double? request_weight { get; set; }
        /// <summary>
        /// Newtonsoft calls a method named ShouldSerialize plus a property name before writing that
        /// property, and skips the property when the method returns false. Here the weight is
        /// written only when it has a value. ShouldSerialize methods affect only output, so
        /// incoming JSON can still set these properties.
        /// </summary>
        public bool ShouldSerializerequest_weight() { return request_weight.HasValue; }

        [Indexed]
        public int req_year { get; set; }
        [Indexed]
        public int req_year_num { get; set; }

        /// <summary>
        /// Because of JsonIgnore and Ignore together, draft_id exists only in memory and is neither
        /// stored nor sent.
        /// </summary>
        [JsonIgnore, Ignore]
        public int draft_id { get; set; }

        /// <summary>
        /// CanComplete and CanAccept pass this value to Acl.Access to check the edit right for this
        /// record.
        /// </summary>
        public int rights { get; set; }

        [JsonIgnore]
        public int completion_action { get; set; }
        [JsonIgnore]
        public int completion_rating { get; set; }
        [JsonIgnore]
        public string completion_note { get; set; }
        /// <summary>
        /// The result is "hidden" when either customer flag equals 1, and "" otherwise. For
        /// example, not_for_customer 1 with hidden_for_customer 0 gives "hidden".
        /// </summary>
        public string for_customer { get { if (hidden_for_customer == 1 || not_for_customer == 1) return "hidden"; return ""; } }

        [JsonIgnore]
        public bool auto_sync_failed { get; set; }

        /// <summary>
        /// The RelatedRequest fields below are stored locally and never sent in JSON.
        /// </summary>
        [JsonIgnore]
        public string RelatedRequestName { get; set; }
        [JsonIgnore]
        public int RelatedRequestId { get; set; }
        [JsonIgnore]
        public string RelatedRequestType { get; set; }

        /// <summary>
        /// UPDATED_AT and UPDATED_BY are read-only aliases of udatetime and updatedby. They are
        /// neither stored nor sent.
        /// </summary>
        [JsonIgnore, Ignore]
        public DateTime UPDATED_AT { get { return udatetime; } }
        [JsonIgnore, Ignore]
        public int UPDATED_BY { get { return updatedby; } }

        /// <summary>
        /// This value is sent in JSON but not stored, and it carries udatetime.
        /// ShouldSerializetimestamp_check drops it while udatetime still has its default Year 1.
        /// </summary>
        [Ignore]
        public DateTime timestamp_check { get { return UPDATED_AT; } }
        public bool ShouldSerializetimestamp_check() { return timestamp_check.Year != 1; }

        [JsonIgnore, Ignore]
        public InovaMsg api_msg { get; set; }

        /// <summary>
        /// The list text is Header plus the title, for example "CDR-152 Printer". The setter
        /// discards its value, so the text always follows Header and req_title.
        /// </summary>
        [JsonIgnore, Ignore]
        public virtual string Text { get { return Header + " " + req_title; } set { } }

        [JsonIgnore, Ignore]
        public string Key { get { return id.ToString(); } }

        /// <summary>
        /// Ignore keeps this out of the table, and ShouldSerializerecordLock keeps it out of the
        /// JSON, so the lock lives only in memory.
        /// </summary>
        [Ignore]
        public RecordLock recordLock { get; set; }

        /// <summary>
        /// The columns from post_error to created_at_local are stored locally only and never sent.
        /// </summary>
        [JsonIgnore]
        public string post_error { get; set; }
        [JsonIgnore]
        public string original_json { get; set; }
        [JsonIgnore]
        public string server_json { get; set; }
        [JsonIgnore]
        public DateTime updated_at_local { get; set; }
        [JsonIgnore]
        public DateTime created_at_local { get; set; }

        [JsonIgnore]
        public int preferential { get; set; }

        [JsonIgnore]
        public int mine { get; set; }
        [JsonIgnore]
        public string localfiles { get; set; }
        public string companyName { get; set; }
        [JsonIgnore]
        public string company_name { get; set; }
        [JsonIgnore]
        public string solver_name { get; set; }
        [JsonIgnore]
        public string solver_name_full { get; set; }
        [JsonIgnore]
        public string solver_group_name { get; set; }
        [JsonIgnore]
        public string created_by_name { get; set; }
        [JsonIgnore]
        public string updated_by_name { get; set; }
        [JsonIgnore]
        public string entered_by_name { get; set; }
        [JsonIgnore]
        public string rc_code { get; set; }
        [JsonIgnore]
        public string rc_title { get; set; }
        [JsonIgnore]
        public int rc_cat_type { get; set; }

        /// <summary>
        /// This column holds supplies_id as JSON text. ShouldSerializesupplies_id blocks output,
        /// but incoming JSON can still fill the list and so this column.
        /// </summary>
        [JsonIgnore]
        public string supplies_id_blob { get; set; }

        [Ignore]
        public List<int> supplies_id
        {
            get
            {
                // Each read parses a new list, so changing the returned list in place, for example
                // with Add, has no effect. The whole list must be assigned back to store a change.
                // An empty column reads as an empty list.
                return string.IsNullOrEmpty(supplies_id_blob) ? new List<int>() : JsonConvert.DeserializeObject<List<int>>(supplies_id_blob);
            }
            set
            {
                supplies_id_blob = JsonConvert.SerializeObject(value);
            }
        }

        [JsonIgnore]
        public string devices_id_blob { get; set; }
        /// <summary>
        /// The setter also rebuilds devices_db. Assigning null stores the text "null", and the
        /// getter then returns null instead of an empty list. Save checks for that null.
        /// </summary>
        [Ignore]
        public List<int> devices_id
        {
            get
            {
                return string.IsNullOrEmpty(devices_id_blob) ? new List<int>() : JsonConvert.DeserializeObject<List<int>>(devices_id_blob);
            }
            set
            {
                devices_id_blob = JsonConvert.SerializeObject(value);
                SetDevicesDb(value);
            }
        }

        /// <summary>
        /// This column holds the full DeviceObject list as JSON. Save and MassLoadRelations rebuild
        /// it from CmdbCi rows for the ids in devices_id.
        /// </summary>
        [JsonIgnore]
        public string devices_blob { get; set; }

        [Ignore]
        public List<DeviceObject> devices
        {
            get
            {
                return string.IsNullOrEmpty(devices_blob) ? new List<DeviceObject>() : JsonConvert.DeserializeObject<List<DeviceObject>>(devices_blob);
            }
            set
            {
                devices_blob = JsonConvert.SerializeObject(value);
            }
        }

        /// <summary>
        /// This is a semicolon-delimited copy of devices_id. For example, [3,7] becomes ";3;7;", so
        /// every id has a semicolon on both sides and a substring test for ";7;" matches 7 but not
        /// 17.
        /// </summary>
        [JsonIgnore]
        public string devices_db { get; set; }

        /// <summary>
        /// When ts is null, the method falls back to parsing devices_id_blob. After a null
        /// assignment that text is "null", which parses to null, and devices_db becomes "".
        /// </summary>
        private void SetDevicesDb(List<int> ts = null)
        {
            if (ts == null)
            {
                ts = JsonConvert.DeserializeObject<List<int>>(devices_id_blob);
            }

            if (ts != null && ts.Count > 0)
            {
                devices_db = ";" + string.Join<int>(";", ts) + ";";
            }
            else
            {
                devices_db = "";
            }
        }

        [Ignore, JsonIgnore]
        public bool CompanyReadonly { get; set; }

        public bool ShouldSerializesdevices() { return SerializeDevices; }
        
        [Ignore, JsonIgnore]
        public bool SerializeDevices { get; set; }

        /// <summary>
        /// supplies_id and devices_id are never written to JSON. The payload carries devices
        /// instead, which Save fills with DeviceObject entries.
        /// </summary>
        public bool ShouldSerializesupplies_id() { return false; }

        public bool ShouldSerializedevices_id() { return false; }

        /// <summary>
        /// Ignore keeps this out of the table. ShouldSerializeblockedNotification sends it only
        /// while SetBlockedNotification is true.
        /// </summary>
        [Ignore]
        public bool blockedNotification { get; set; }

        [Ignore, JsonIgnore]
        public bool SetBlockedNotification { get; set; }

        public bool ShouldSerializeblockedNotification() { return SetBlockedNotification; }

        public int notify_block { get; set; }
        public int notify_customer_block { get; set; }
        public int notify_sms_block { get; set; }

        /// <summary>
        /// This is raw JSON text for the notification settings. NotifyData parses it on demand.
        /// </summary>
        [JsonConverter(typeof(JsonConverterObjectToString))]
        public string notify { get; set; }

        /// <summary>
        /// The first read parses notify into _notify and caches it. Later reads return that same
        /// object even if notify is reassigned directly. An empty notify returns null without
        /// touching the cache.
        /// </summary>
        [Ignore, JsonIgnore]
        public Notify NotifyData
        {
            get
            {
                if (string.IsNullOrEmpty(notify))
                {
                    return null;
                }

                if (_notify == null)
                {
                    _notify = JsonConvert.DeserializeObject<Notify>(notify, new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        Error = delegate (object sender, Newtonsoft.Json.Serialization.ErrorEventArgs e)
                        {
                            // Marking each error handled lets Newtonsoft skip the members it
                            // cannot read instead of throwing, so malformed notify text can still
                            // yield a partly filled object.
                            e.ErrorContext.Handled = true;
                        }
                    });
                }
                return _notify;
            }
            set
            {
                _notify = value;
                // The setter writes the object back to notify with nulls omitted. Save assigns
                // NotifyData to itself so that edits made on the cached object reach notify.
                notify = JsonConvert.SerializeObject(value, new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore,
                });
            }
        }

        [Ignore, JsonIgnore]
        public bool IsWaitingForResponse
        {
            get
            {
                // A request must be open (status below 80) and meet at least one more condition.
                // The conditions are a set reaction due date with no reaction time recorded (Year
                // 1), unanswered chat messages, reaction_changed_solver equal to 1, or
                // waiting_for_response equal to "Y". At status 30 with chat_unanswered_count 2 the
                // result is true. At status 80 it is false whatever the other fields hold.
                if (req_status < STATUS_COMPLETED
                    && ((reaction_datetime.Year == 1 && reaction_due_date.Year != 1)
                        || chat_unanswered_count > 0 || reaction_changed_solver == 1 || waiting_for_response == "Y"))
                {
                    return true;
                }
                return false;
            }
        }

        public string discussionType { get; set; }
        /// <summary>
        /// discussionType, createReceivers and the email and SLA fields below are never written to
        /// JSON. Incoming JSON can still set them.
        /// </summary>
        public bool ShouldSerializediscussionType() { return false; }

        [JsonIgnore]
        public string createReceivers_blob { get; set; }

        [Ignore]
        public List<string> createReceivers
        {
            get
            {
                return string.IsNullOrEmpty(createReceivers_blob) ? new List<string>() : JsonConvert.DeserializeObject<List<string>>(createReceivers_blob);
            }
            set
            {
                createReceivers_blob = JsonConvert.SerializeObject(value);
            }
        }
        public bool ShouldSerializecreateReceivers() { return false; }

        /// <summary>
        /// This column keeps the first serialized form of other_solvers.
        /// ShouldSerializeother_solvers compares the current blob with it to decide whether the
        /// list goes to the server.
        /// </summary>
        [JsonIgnore]
        public string other_solvers_original { get; set; }

        [JsonIgnore]
        public string other_solvers_blob { get; set; }

        [Ignore]
        public List<int> other_solvers
        {
            get
            {
                return string.IsNullOrEmpty(other_solvers_blob) ? new List<int>() : JsonConvert.DeserializeObject<List<int>>(other_solvers_blob);
            }
            set
            {
                // The input list is sorted in place, so the caller's list is reordered as well.
                // Sorting makes [5,2] and [2,5] produce the same text, so reordering alone never
                // counts as a change. A null value throws at Sort.
                value.Sort();
                other_solvers_blob = JsonConvert.SerializeObject(value);
                // Only the first assignment made while the original is blank sets the baseline.
                // For example, a first assignment of [5,2] stores "[2,5]" in both columns. A later
                // assignment of [2,5,9] then differs from the baseline and is sent.
                if (string.IsNullOrWhiteSpace(other_solvers_original))
                {
                    other_solvers_original = other_solvers_blob;
                }
            }
        }

        /// <summary>
        /// The comparison is a plain string comparison of the two JSON texts, so any difference in
        /// content or order counts as a change.
        /// </summary>
        public bool ShouldSerializeother_solvers()
        {
            return other_solvers_original != other_solvers_blob;
        }

        [JsonIgnore]
        public string responsible_person_blob { get; set; }

        [JsonIgnore]
        public string responsible_person_original { get; set; }

        /// <summary>
        /// This follows the same baseline pattern as other_solvers, but the list is not sorted.
        /// Because of that, [2,5] and [5,2] compare as different and the list would be sent.
        /// </summary>
        [Ignore]
        public List<int> responsible_person
        {
            get
            {
                return string.IsNullOrEmpty(responsible_person_blob) ? new List<int>() : JsonConvert.DeserializeObject<List<int>>(responsible_person_blob);
            }
            set
            {
                responsible_person_blob = JsonConvert.SerializeObject(value);
                if (string.IsNullOrWhiteSpace(responsible_person_original))
                {
                    responsible_person_original = responsible_person_blob;
                }
            }
        }

        public bool ShouldSerializeresponsible_person()
        {
            return responsible_person_original != responsible_person_blob;
        }

        /// <summary>
        /// _tags holds the raw JSON of tags. tag_ids holds a JSON list of just the tag ids that
        /// convert to integers.
        /// </summary>
        [JsonIgnore]
        public string _tags { get; set; }
        [JsonIgnore]
        public string tag_ids { get; set; }

        [JsonConverter(typeof(JsonConverterObjectToString))]
        [Ignore]
        public string tags
        {
            get
            {
                return _tags;
            }
            set
            {
                // The raw text is stored before parsing, so tags keeps even text that fails to
                // parse. In that case the catch leaves tag_ids with its earlier value. A null
                // value also fails here and is swallowed.
                _tags = value;
                try
                {

                    // TestTag both filters the tags and rewrites each id as an int. The (int) cast
                    // that follows relies on that rewrite to unbox. For example, ids "3" and "new"
                    // keep 3 and drop "new", giving tag_ids "[3]".
                    var ts = JsonConvert.DeserializeObject<List<Tag.Custom>>(value).Where(arg => TestTag(arg)).Select(arg => (int)arg.id).ToList();
                    tag_ids = JsonConvert.SerializeObject(ts);
                    ts = null;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// This method changes the item it tests: on success item.id holds the Int32 from
        /// Convert.ToInt32 instead of its parsed form. It returns false when conversion throws.
        /// </summary>
        private bool TestTag(Tag.Custom item)
        {
            try
            {
                item.id = Convert.ToInt32(item.id);
                return true;
            }
            catch
            {
                return false;
            }
        }

        [Ignore]
        public List<Tag.Custom> selectedTags
        {
            get
            {
                // Missing or malformed tag text reads as an empty list. Assigning a list goes
                // through the tags setter, so tag_ids is refreshed too.
                if (string.IsNullOrEmpty(tags))
                {
                    return new List<Tag.Custom>();
                }
                else
                {
                    try
                    {
                        return JsonConvert.DeserializeObject<List<Tag.Custom>>(tags);
                    }
                    catch
                    {
                        return new List<Tag.Custom>();
                    }
                }
            }
            set
            {
                tags = JsonConvert.SerializeObject(value);
            }
        }

        /// <summary>
        /// ReqToReqRelations, Offers and LastAction are filled only by the MassLoad methods below.
        /// They are neither stored nor sent, and they stay null until one of those methods runs.
        /// </summary>
        [Ignore, JsonIgnore]
        public List<InovaObject> ReqToReqRelations { get; set; }

        [Ignore, JsonIgnore]
        public List<InovaObject> Offers { get; set; }

        [Ignore, JsonIgnore]
        public LastActions LastAction { get; set; }

        [Ignore, JsonIgnore]
        public bool IsInternal { get { return not_for_customer == 1 || hidden_for_customer == 1; } }

        /// <summary>
        /// Header uses req_num when it is positive, otherwise req_year and req_year_num when the
        /// latter is positive, otherwise nothing. For example, req_num 152 gives "CDR-152", req_num
        /// 0 with req_year 21 and req_year_num 4 gives "CDR-21-4", and both zero give "CDR-".
        /// </summary>
        public string Header
        {
            get
            {
                return "CDR-" + (req_num > 0 ? req_num.ToString() :
                    req_year_num > 0 ? req_year.ToString() + "-" + req_year_num.ToString() : "");
            }
        }

        public string to_email { get; set; }
        public string to_name { get; set; }
        public string from_email { get; set; }
        public string from_name { get; set; }
        public bool ShouldSerializeto_email() { return false; }
        public bool ShouldSerializeto_name() { return false; }
        public bool ShouldSerializefrom_email() { return false; }
        public bool ShouldSerializefrom_name() { return false; }

        /// <summary>
        /// The *_sla fields are never sent. The ShouldSerialize methods for the due dates use them
        /// as the baseline for deciding whether a new request's due dates were changed.
        /// </summary>
        public DateTime reaction_due_date_sla { get; set; }
        public DateTime assign_due_date_sla { get; set; }
        public DateTime req_as_due_date_sla { get; set; }
        public DateTime req_due_date_sla { get; set; }
        public bool ShouldSerializereaction_due_date_sla() { return false; }
        public bool ShouldSerializeassign_due_date_sla() { return false; }
        public bool ShouldSerializereq_as_due_date_sla() { return false; }
        public bool ShouldSerializereq_due_date_sla() { return false; }

        /// <summary>
        /// SetUdatetime is stored but never sent. Save reads it from the stored copy to decide
        /// whether the stored udatetime overrides this one.
        /// </summary>
        public bool SetUdatetime { get; set; }
        public bool ShouldSerializeSetUdatetime() { return false; }

        /// <summary>
        /// Records that already exist on the server always send their due dates. A record with
        /// mobile_sync New sends a due date only when it differs from its SLA value. For example, a
        /// new request whose reaction_due_date equals reaction_due_date_sla omits it.
        /// </summary>
        public bool ShouldSerializereaction_due_date()
        {
            return mobile_sync != Enums.ObjectStatus.New || reaction_due_date_sla != reaction_due_date;
        }

        public bool ShouldSerializeassign_due_date()
        {
            return mobile_sync != Enums.ObjectStatus.New || assign_due_date_sla != assign_due_date;
        }

        public bool ShouldSerializereq_as_due_date()
        {
            return mobile_sync != Enums.ObjectStatus.New || req_as_due_date_sla != req_as_due_date;
        }

        public bool ShouldSerializereq_due_date()
        {
            return mobile_sync != Enums.ObjectStatus.New || req_due_date_sla != req_due_date;
        }

        /// <summary>
        /// The rules below leave out of the JSON any id equal to 0 and any date still at its
        /// default Year 1.
        /// </summary>
        public bool ShouldSerializeudatetime() { return udatetime.Year != 1; }
        public bool ShouldSerializeidatetime() { return idatetime.Year != 1; }
        public bool ShouldSerializeid_company() { return id_company != 0; }
        public bool ShouldSerializeplace_id() { return place_id != 0; }
        public bool ShouldSerializebranch_id() { return branch_id != 0; }
        public bool ShouldSerializeid_solver() { return id_solver != 0; }
        public bool ShouldSerializecat_type_id() { return cat_type_id != 0; }
        public bool ShouldSerializecat_area_id() { return cat_area_id != 0; }
        public bool ShouldSerializecat_area_2nd_id() { return cat_area_2nd_id != 0; }
        public bool ShouldSerializeid_rc() { return id_rc != 0; }
        public bool ShouldSerializecatalog_id() { return catalog_id != 0; }
        public bool ShouldSerializeclose_reason_id() { return close_reason_id != 0; }
        public bool ShouldSerializesolver_group_id() { return solver_group_id != 0; }
        /// <summary>
        /// A null user_entered_by is not equal to 0, so this method allows it through. Only an
        /// explicit 0 is dropped.
        /// </summary>
        public bool ShouldSerializeuser_entered_by() { return user_entered_by != 0; }
        public bool ShouldSerializeinsertedby() { return insertedby != 0; }
        public bool ShouldSerializecalendar_date_start() { return calendar_date_start.Year != 1; }
        public bool ShouldSerializesolver_method_id() { return solver_method_id != 0; }
        public bool ShouldSerializeroot_cause_id() { return root_cause_id != 0; }
        public bool ShouldSerializedesired_date() { return desired_date.Year != 1; }
        public bool ShouldSerializeapproval_id() { return approval_id != 0; }

        /// <summary>
        /// Only null strings are dropped. An empty string is still written.
        /// </summary>
        public bool ShouldSerializesolution() { return solution != null; }
        public bool ShouldSerializeentered_by() { return entered_by != null; }

        public bool ShouldSerializesolver_note() { return solver_note != null; }

        public bool ShouldSerializerecordLock() { return false; }
        public bool ShouldSerializeapplicant()
        {
            // Only the exact text "[]" is dropped. A null applicant is still written.
            return applicant != "[]";
        }

        //OLD API
        [Ignore]
        public string title { get { return req_title; } set { req_title = value; } }
        /// <summary>
        /// The title alias is never written to JSON but can be filled from incoming JSON. It sets
        /// req_title directly, so req_title_nd is not refreshed.
        /// </summary>
        public bool ShouldSerializetitle() { return false; }

        /// <summary>
        /// description maps straight to req_text, so assigning it leaves req_text_nd unchanged.
        /// </summary>
        [Ignore]
        public string description { get { return req_text; } set { req_text = value; } }
        public bool ShouldSerializedescription() { return false; }

        [Ignore]
        public int priority { get { return req_priority; } set { req_priority = value; } }
        public bool ShouldSerializepriority() { return false; }

        [JsonIgnore]
        public bool CanComplete
        {
            // Completion is refused once the status is 80 or higher, and for a record still New
            // that has not reached the server. Otherwise it depends on the edit right in rights.
            get
            {
                if (req_status >= STATUS_COMPLETED || mobile_sync == Enums.ObjectStatus.New)
                    return false;

                return Acl.Access(rights, Acl.Action.Edit, false);
            }
        }

        [JsonIgnore]
        public bool CanAccept
        {
            get
            {
                // Acceptance requires the status to be exactly 80 (STATUS_COMPLETED), the record
                // not to be New, and the edit right. For example, status 81 (STATUS_REALIZED)
                // returns false.
                if (mobile_sync == Enums.ObjectStatus.New || req_status != STATUS_COMPLETED ||
                    Acl.Access(rights, Acl.Action.Edit, false) == false
                    )
                    return false;

                return true;
            }
        }
        #endregion

        /// <summary>
        /// This field is the cache behind NotifyData. It is filled on the first read and replaced
        /// on each assignment.
        /// </summary>
        [JsonIgnore]
        private Notify _notify;

        /// <summary>
        /// CatalogData holds the catalog base parameters with "priority" keys renamed to
        /// "req_priority". Newtonsoft writes public fields by default, so it appears in the JSON,
        /// but sqlite-net maps only properties, so it is not stored.
        /// </summary>
        public JObject CatalogData;

        private List<Fill> _fills;
        public List<Fill> Fills
        {
            get
            {
                // The fills are queried on the first read and cached for the life of this object.
                // Rows added afterwards do not appear until a new instance is loaded.
                if (_fills == null)
                {
                    _fills = PrilatixRepository.Query<Fill>("SELECT * FROM Fill WHERE request_id = ?", id);
                }
                return _fills;
            }
        }

        private List<InteralFill> _interalFill;

        public List<InteralFill> InteralFills
        {
            get
            {
                if (_interalFill == null)
                {
                    // The WHERE on a Fill column drops InteralFill rows without a matching fill,
                    // so the LEFT JOIN behaves like an inner join. The result is cached in the
                    // same way as Fills.
                    _interalFill = PrilatixRepository.Query<InteralFill>("SELECT InteralFill.* FROM InteralFill LEFT JOIN Fill ON Fill.id = InteralFill.fill_id WHERE Fill.request_id=?", id);
                }
                return _interalFill;
            }
        }

        /// <summary>
        /// This prepares the object for writing. It rebuilds devices from devices_id and refreshes
        /// the serialized forms of files, notify, Properties and tags. It also keeps a newer server
        /// timestamp from the stored copy.
        /// </summary>
        public void Save()
        {
            // The stored row with the same id gives the state before this edit. It is null when
            // the request has never been stored.
            var original = PrilatixRepository.GetItem<Request>(id);
            if (original != null && original.devices_id != null)
            {
                var deviceList = new List<DeviceObject>();
                // Devices that were linked before and still exist in CmdbCi are kept in the list.
                // Those no longer in devices_id are flagged deleted. For example, stored [1,2] and
                // current [2,3] give device 1 flagged deleted, device 2, and then device 3 from
                // the next loop.
                foreach (var deviceId in original.devices_id)
                {
                    var device = PrilatixRepository.Query<DeviceObject>("SELECT * FROM CmdbCi WHERE id = ? ", deviceId).FirstOrDefault();
                    if (device != null)
                    {
                        if (!devices_id.Contains(deviceId))
                        {
                            device.deleted = true;
                        }
                        deviceList.Add(device);
                    }
                }

                // Only ids that were not linked before are appended here, so no device appears
                // twice. Ids without a CmdbCi row are skipped.
                foreach (var deviceId in devices_id)
                {
                    var device = PrilatixRepository.Query<DeviceObject>("SELECT * FROM CmdbCi WHERE id = ? ", deviceId).FirstOrDefault();
                    if (device != null && !original.devices_id.Contains(deviceId))
                    {
                        deviceList.Add(device);
                    }
                }
                devices = deviceList;
            }
            else
            {
                var deviceList = new List<DeviceObject>();
                foreach (var deviceId in devices_id)
                {
                    var device = PrilatixRepository.Query<DeviceObject>("SELECT * FROM CmdbCi WHERE id = ? ", deviceId).FirstOrDefault();
                    if (device != null)
                    {
                        deviceList.Add(device);
                        devices = deviceList;
                    }
                }
            }

            UploadFiles();
            ProcessFileBaseProperties();
            // Assigning a property to itself runs its setter. For NotifyData this serializes the
            // cached _notify back into notify, so edits made through the object are kept. files
            // and Properties are passed through their setters the same way.
            files = files;
            NotifyData = NotifyData;
            Properties = Properties;
            // GetInt normalizes every tag id. A valid non-negative id becomes an int, and anything
            // else becomes "??". The reassignment rewrites tags, and TestTag then drops the "??"
            // entries from tag_ids.
            selectedTags = selectedTags.Select(arg => new Tag.Custom { id = GetInt(arg.id), name = arg.name }).ToList();

            // This applies only when the stored copy is flagged SetUdatetime and carries a later
            // udatetime. In that case its timestamp wins, and a status still at 10 (RECEIVED)
            // takes the stored status instead. For example, a local status of 10 against a stored
            // 30 becomes 30. The flag is then cleared on this instance.
            if (original != null && original.SetUdatetime && original.udatetime > udatetime)
            {
                udatetime = original.udatetime;
                if (req_status == STATUS_RECEIVED)
                {
                    req_status = original.req_status;
                }
                SetUdatetime = false;
            }
        }

        public void RemoveChilds()
        {
        }

        /// <summary>
        /// The second-level category area is used when it is set, otherwise the first-level one.
        /// The result is the deviceStatus value from that area's settings, or 0 when it cannot be
        /// found.
        /// </summary>
        public int CheckCI()
        {
            if (cat_area_2nd_id > 0)
            {
                return CheckCI2();
            }
            return CheckCI1();
        }

        private int CheckCI1()
        {
            // The global area list is the default. It is replaced by the company's own list only
            // when the company's catarea_settings JSON sets enumCatAreas.useOwn to 1.
            var catAreas = PrilatixApp.Config.GlobalSettings.request.enumCatAreas;
            var company = PrilatixRepository.GetItem<Company>(id_company);
            if (company != null && !string.IsNullOrEmpty(company.catarea_settings))
            {
                var companyCatAreas = JsonConvert.DeserializeObject<GlobalSettings.Request>(company.catarea_settings).enumCatAreas;
                if (companyCatAreas.useOwn == 1)
                {
                    catAreas = companyCatAreas;
                }
            }

            try
            {
                // ToList()[0] throws when no enum item has this cat_area_id. The catch turns that,
                // and any null or unreadable settings, into 0.
                return JsonConvert.DeserializeObject<GlobalSettings.Request.CatArea.Enums.Item.Settings>(catAreas.enumList.enums.Where(arg => arg.id == cat_area_id).ToList()[0].settings).deviceStatus;
            }
            catch
            {
                return 0;
            }
        }

        private int CheckCI2()
        {
            var catAreas = PrilatixApp.Config.GlobalSettings.request.enumCatAreas2nd;
            var company = PrilatixRepository.GetItem<Company>(id_company);
            if (company != null && !string.IsNullOrEmpty(company.catarea_settings))
            {
                var companySettings = JsonConvert.DeserializeObject<GlobalSettings.Request>(company.catarea_settings);
                // The company list for the second level is chosen by the useOwn flag of the
                // first-level enumCatAreas, the same flag that CheckCI1 reads.
                if (companySettings.enumCatAreas.useOwn == 1)
                {
                    catAreas = companySettings.enumCatAreas2nd;
                }
            }

            try
            {
                return JsonConvert.DeserializeObject<GlobalSettings.Request.CatArea.Enums.Item.Settings>(catAreas.enumList.enums.Where(arg => arg.id == cat_area_2nd_id).ToList()[0].settings).deviceStatus;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// This returns an int for values Convert.ToInt32 accepts that are 0 or more, and "??"
        /// otherwise. For example, "7" gives 7, -3 gives "??", "x" gives "??", and null gives 0
        /// because Convert.ToInt32 maps null to 0.
        /// </summary>
        private object GetInt(object test)
        {
            try
            {
                var value = Convert.ToInt32(test);
                if (value < 0)
                {
                    return "??";
                }
                return value;
            }
            catch
            {
                return "??";
            }
        }

        #region Static accessors
        /// <summary>
        /// Checks create rights for the request kind. On refusal it calls action, for example to
        /// show a message, and returns false. "catalog" is checked against the catalog module, and
        /// every other type against helpdesk. Without an action a refusal only returns false.
        /// </summary>
        public static bool CanCreate(string type, Action action = null)
        {
            if (type == "catalog")
            {
                if (Acl.Access(Acl.Modules.request_reqCatalog, Acl.Action.Create, false) == false)
                {
                    action?.Invoke();
                    return false;
                }
                else
                {
                    return true;
                }

            }

            if (Acl.Access(Acl.Modules.request_helpdesk, Acl.Action.Create, false) == false)
            {
                action?.Invoke();
                return false;
            }

            return true;
        }
        #endregion

        #region public static
        /// <summary>
        /// The condition is built by ORing tests for the current user's id and the ids of that
        /// user's groups. It checks the assigned solver, optionally the solver group of unassigned
        /// requests, and membership in the other_solvers and responsible_person JSON arrays.
        /// </summary>
        public static string MyCondition(string whereCon, bool includeSolverGroups)
        {
            var ids = new List<int>();
            ids.Add(PrilatixApp.Config.User.id);
            ids.AddRange(User.GetUserGroups(PrilatixApp.Config.User.id).Select(arg => arg.id));
            // The ids are joined into an IN list. For example, user 4 with groups 9 and 12 gives
            // "Request.id_solver IN (4,9,12)".
            whereCon = PrilatixRepository.Or(whereCon, "Request.id_solver IN (" + string.Join(",", ids) + ")");
            if (PrilatixApp.Config.GlobalSettings.request.use_solver_group)
            {
                // With solver groups enabled, a request that has no solver (id_solver 0) also
                // matches when its group is one of the user's ids.
                whereCon = PrilatixRepository.Or(whereCon, "(Request.id_solver = 0 AND Request.solver_group_id IN (" + string.Join(",", ids) + "))");
            }

            foreach (var id in ids)
            {
                // These four patterns match the id as a whole element of a compact JSON array: as
                // the only element, as the first, as the last, or in the middle. Id 7 matches
                // "[3,7,9]" through the middle pattern but not "[17,27]". This depends on the
                // setters writing arrays without spaces, which is Newtonsoft's default.
                whereCon = PrilatixRepository.Or(whereCon, "Request.other_solvers_blob LIKE '[" + id + "]'");
                whereCon = PrilatixRepository.Or(whereCon, "Request.other_solvers_blob LIKE '[" + id + ",%'");
                whereCon = PrilatixRepository.Or(whereCon, "Request.other_solvers_blob LIKE '%," + id + "]'");
                whereCon = PrilatixRepository.Or(whereCon, "Request.other_solvers_blob LIKE '%," + id + ",%'");
            }

            foreach (var id in ids)
            {
                whereCon = PrilatixRepository.Or(whereCon, "Request.responsible_person_blob LIKE '[" + id + "]'");
                whereCon = PrilatixRepository.Or(whereCon, "Request.responsible_person_blob LIKE '[" + id + ",%'");
                whereCon = PrilatixRepository.Or(whereCon, "Request.responsible_person_blob LIKE '%," + id + "]'");
                whereCon = PrilatixRepository.Or(whereCon, "Request.responsible_person_blob LIKE '%," + id + ",%'");
            }
            return whereCon;
        }

        public static string MyOpenCondition(string whereCon = "", bool includeSolverGroups = true)
        {
            // The parentheses group the whole OR chain so that the status test below applies to
            // every branch: (mine OR ...) AND status below 80.
            whereCon = "( " + MyCondition(whereCon, includeSolverGroups) + ")";
            // Open states
            whereCon = PrilatixRepository.And(whereCon, "Request.req_status < 80");
            return whereCon;
        }

        public static void MassLoadRelations(List<Request> requests)
        {
            if (requests == null || requests.Count == 0)
            {
                return;
            }

            // All device ids of all requests are collected without duplicates and loaded in one
            // query instead of one query per request.
            var devices = PrilatixRepository.Query<DeviceObject>("SELECT CmdbCi.* FROM CmdbCi WHERE CmdbCi.id IN (" + string.Join(",", requests.SelectMany(arg => arg.devices_id).DistinctBy(arg => arg).ToList()) + ")");

            foreach (var req in requests)
            {
                // Assigning devices also rewrites each request's devices_blob.
                req.devices = devices.Where(arg => req.devices_id != null && req.devices_id.Contains(arg.id)).ToList();
            }
        }

        public static void MassLoadOffers(List<Request> requests)
        {
            if (requests == null || requests.Count == 0)
            {
                return;
            }

            var offers = PrilatixRepository.Query<Offer>("SELECT Offer.* FROM Offer WHERE Offer.request_id IN (" + string.Join(",", requests.Select(arg => arg.id).DistinctBy(arg => arg).ToList()) + ")");

            foreach (var req in requests)
            {
                // Each offer becomes an item whose text is its id and title. For example, offer 12
                // titled "Parts" gives "12: Parts".
                req.Offers = offers.Where(arg => arg.request_id == req.id)
                    .Select(arg => new InovaObject { id = arg.id, value = arg.id + ": " + arg.title }).ToList();
            }
        }

        public static void MassLoadLastActions(List<Request> requests)
        {
            if (requests == null || requests.Count == 0)
            {
                return;
            }

            // Both queries return rows newest first, so FirstOrDefault below picks the latest fill
            // and the latest discussion for each request. Discussions of type 'I' are never
            // considered.
            var discussions = PrilatixRepository.Query<Discussion>("SELECT * FROM Discussion WHERE Discussion.type != 'I' AND Discussion.id_req IN (" + string.Join(",", requests.Select(arg => arg.id).DistinctBy(arg => arg).ToList()) + ") ORDER BY insert_date DESC");

            var fills = PrilatixRepository.Query<Fill>("SELECT * FROM Fill WHERE Fill.request_id IN (" + string.Join(",", requests.Select(arg => arg.id).DistinctBy(arg => arg).ToList()) + ") ORDER BY created_at DESC ");

            foreach (var req in requests)
            {
                var fill = fills.FirstOrDefault(arg => arg.request_id == req.id);
                var discussion = discussions.FirstOrDefault(arg => arg.id_req == req.id);

                LastActions action = null;
                // The later of the two wins. On equal times the discussion is chosen, because the
                // test for the fill is strictly greater. A request with neither gets null.
                if (fill != null && discussion != null)
                {
                    if (fill.created_at > discussion.insert_date)
                    {
                        action = new LastActions { date = fill.created_at, type = LastActions.Type.Fill, detail = fill.description };
                    }
                    else
                    {
                        action = new LastActions { date = discussion.insert_date, type = LastActions.Type.Discussion, detail = discussion.post_text };
                    }
                }
                else if (fill != null)
                {
                    action = new LastActions { date = fill.created_at, type = LastActions.Type.Fill, detail = fill.description };
                }
                else if (discussion != null)
                {
                    action = new LastActions { date = discussion.insert_date, type = LastActions.Type.Discussion, detail = discussion.post_text };
                }
                req.LastAction = action;
            }
        }

        public static void MassLoadReqToReqRelations(List<Request> requests)
        {
            if (requests == null || requests.Count == 0)
            {
                return;
            }

            // Without the read right for the relations tab, or with the feature turned off, the
            // method returns and ReqToReqRelations keeps whatever it held before.
            if (!Acl.Access(Acl.Modules.request_tab_relations, Acl.Action.Read, false)
                || !PrilatixApp.Config.GlobalSettings.request.requestRealationToRequests)
            {
                return;
            }

            // A relation counts only while all three deletion timestamps still equal the DateTime
            // default. It is included when the request appears on either side.
            var rels = PrilatixRepository.Query<RequestToRequestRelations>("SELECT RequestToRequestRelations.* FROM RequestToRequestRelations  WHERE datetime(deleted_at) = datetime('0001-01-01 00:00:00') AND datetime(req_deleted_at) = datetime('0001-01-01 00:00:00')  AND datetime(relation_from_request_deleted_at) = datetime('0001-01-01 00:00:00') AND (RequestToRequestRelations.request_id IN (" + string.Join(",", requests.Select(arg => arg.id).DistinctBy(arg => arg).ToList()) + ") OR  RequestToRequestRelations.related_request_id IN (" + string.Join(",", requests.Select(arg => arg.id).DistinctBy(arg => arg).ToList()) + "))");

            if (rels == null || rels.Count == 0)
            {
                return;
            }

            var ids = rels.Select(arg => arg.related_request_id).ToList();
            ids.AddRange(rels.Select(arg => arg.request_id).ToList());
            ids = ids.Distinct().ToList();

            // Every request on either side of a relation is loaded in one query so that Header and
            // title are available for the labels.
            var reqs = PrilatixRepository.Query<Request>(@"SELECT Request.* FROM Request  WHERE Request.id IN (" + string.Join(",", ids) + ")");

            string _relates_to = Language.Translate("relates_to");
            string _clones = Language.Translate("clones");
            string _cloned_by = Language.Translate("cloned_by");

            // This local function builds the label from the point of view of request_id. For a
            // reverse link it looks up the row stored the other way round and reads
            // opposite_relation_type. For example, a row 5→9 of type "clones" labels 9 "clones - "
            // for request 5, while request 9 gets 5 labelled with that row's opposite type. An
            // unknown type gives no prefix.
            string Parse(int request_id, int related_request_id, bool opposite)
            {
                var item = rels.FirstOrDefault(arg => arg.request_id == request_id && arg.related_request_id == related_request_id);
                if (opposite)
                {
                    item = rels.FirstOrDefault(arg => arg.related_request_id == request_id && arg.request_id == related_request_id);
                }

                if (item == null)
                {
                    return "";
                }

                switch (opposite ? item.opposite_relation_type : item.relation_type)
                {
                    case "relates_to":
                        return _relates_to + " - ";
                    case "clones":
                        return _clones + " - ";
                    case "cloned_by":
                        return _cloned_by + " - ";
                    default:
                        return "";
                }
            }

            foreach (var req in requests)
            {
                try
                {
                    // The list is rebuilt from scratch for each request. An exception inside the
                    // loop is swallowed, leaving that request with the entries added so far.
                    req.ReqToReqRelations = new List<InovaObject>();

                    var reqRels = rels.Where(arg => arg.request_id == req.id).Select(arg => arg.related_request_id);
                    // Each entry reads like "clones - CDR-9: Printer": the label, then the related
                    // request's Header and title.
                    req.ReqToReqRelations.AddRange(reqs.Where(arg => reqRels.Contains(arg.id)).Select(arg => new InovaObject { id = arg.id, value = Parse(req.id, arg.id, false) + arg.Header + ": " + arg.req_title }).ToList());

                    var reqOppositeRels = rels.Where(arg => arg.related_request_id == req.id).Select(arg => arg.request_id);
                    req.ReqToReqRelations.AddRange(reqs.Where(arg => reqOppositeRels.Contains(arg.id)).Select(arg => new InovaObject { id = arg.id, value = Parse(req.id, arg.id, true) + arg.Header + ": " + arg.req_title }).ToList());

                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// This applies the same access checks and relation query as MassLoadReqToReqRelations to
        /// VeltanorReqDiscussion items. Each item ends with a new, empty ReqToReqRelations list.
        /// </summary>
        public static void MassLoadReqToReqRelationsVeltanorReqDiscussion(List<VeltanorReqDiscussion> requests)
        {
            if (requests == null || requests.Count == 0)
            {
                return;
            }

            if (!Acl.Access(Acl.Modules.request_tab_relations, Acl.Action.Read, false)
                || !PrilatixApp.Config.GlobalSettings.request.requestRealationToRequests)
            {
                return;
            }

            List<RequestToRequestRelations> rels = PrilatixRepository.Query<RequestToRequestRelations>("SELECT RequestToRequestRelations.* FROM RequestToRequestRelations  " +
                "WHERE datetime(deleted_at) = datetime('0001-01-01 00:00:00') AND datetime(req_deleted_at) = datetime('0001-01-01 00:00:00') " +
                " AND datetime(relation_from_request_deleted_at) = datetime('0001-01-01 00:00:00') AND (RequestToRequestRelations.request_id IN (" +
                string.Join(",", requests.Select(arg => arg.id).DistinctBy(arg => arg).ToList()) + ") OR  RequestToRequestRelations.related_request_id IN (" + string.Join(",", requests.Select(arg => arg.id).DistinctBy(arg => arg).ToList()) + "))");

            if (rels == null || rels.Count == 0)
            {
                return;
            }

            var ids = rels.Select(arg => arg.related_request_id).ToList();
            ids.AddRange(rels.Select(arg => arg.request_id).ToList());
            ids = ids.Distinct().ToList();

            var reqs = PrilatixRepository.Query<Request>(@"SELECT Request.* FROM Request  WHERE Request.id IN (" + string.Join(",", ids) + ")");

            Dictionary<int, Request> cachedReqs = new Dictionary<int, Request>();

            foreach (var item in reqs)
            {
                // TryAdd keeps the first request seen for each id, so a duplicate id does not
                // throw.
                cachedReqs.TryAdd(item.id, item);
            }

            string _relates_to = Language.Translate("relates_to");
            string _clones = Language.Translate("clones");
            string _cloned_by = Language.Translate("cloned_by");

            var relsByRequestId = new Dictionary<int, List<int>>();
            var relsByRelatedRequestId = new Dictionary<int, List<int>>();

            // Each relation is indexed in both directions: from request_id to its related ids, and
            // from related_request_id back to request_id.
            foreach (var rel in rels)
            {
                if (!relsByRequestId.ContainsKey(rel.request_id))
                    relsByRequestId.Add(rel.request_id, new List<int>());
                relsByRequestId[rel.request_id].Add(rel.related_request_id);

                if (!relsByRelatedRequestId.ContainsKey(rel.related_request_id))
                    relsByRelatedRequestId.Add(rel.related_request_id, new List<int>());
                relsByRelatedRequestId[rel.related_request_id].Add(rel.request_id);
            }

            try
            {
                foreach (var req in requests)
                {
                    try
                    {
                        req.ReqToReqRelations = new List<InovaObject>();
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Starting from lastStatus and type, this returns the subset of statuses offered as the
        /// next status, with status icons set. The current status is always kept.
        /// </summary>
        public static List<InovaObject> GetAllowedStatus(int lastStatus, string type, List<InovaObject> statuses)
        {
            var tempStatuses = new List<InovaObject>();

            foreach (var statusItem in statuses)
            {
                if ((int)statusItem.id == lastStatus)
                {
                    if (!tempStatuses.Contains(statusItem))
                    {
                        tempStatuses.Add(statusItem);
                    }
                }
                else if (lastStatus < STATUS_COMPLETED)
                {
                    // From an open status other than 12 (WAITING_FOR_APPROVAL), any status above
                    // 10 up to 80 is allowed, plus 81. From 12, only the current status is
                    // allowed. For example, from 30 the candidates 10, 12, 13, 80, 81 and 95 leave
                    // 12, 13, 80 and 81, and 12 is removed further down.
                    if (lastStatus != STATUS_WAITING_FOR_APPROVAL && ((int)statusItem.id > STATUS_RECEIVED && (int)statusItem.id <= STATUS_COMPLETED || (int)statusItem.id == STATUS_REALIZED) && !tempStatuses.Contains(statusItem))
                    {
                        tempStatuses.Add(statusItem);
                    }
                }
                else if (lastStatus == STATUS_COMPLETED)
                {
                    // From 80 (COMPLETED), the only other choices are reopening to 30 or accepting
                    // with 90.
                    if (((int)statusItem.id == STATUS_IN_PROGRESS || (int)statusItem.id == STATUS_ACCEPTED_COMPLETION) && !tempStatuses.Contains(statusItem))
                    {
                        tempStatuses.Add(statusItem);
                    }
                }
                else if (lastStatus == STATUS_REALIZED)
                {
                    // From 81 (REALIZED), the only other choices are 30 or 80.
                    if (((int)statusItem.id == STATUS_IN_PROGRESS || (int)statusItem.id == STATUS_COMPLETED) && !tempStatuses.Contains(statusItem))
                    {
                        tempStatuses.Add(statusItem);
                    }
                }
                else if (lastStatus == STATUS_ACCEPTED_COMPLETION && type != "O" && type != "C")
                {
                    // From 90 (ACCEPTED_COMPLETION), reopening to 30 is offered unless type is "O"
                    // or "C". Any status not handled above, such as 95, can move only to itself.
                    foreach (var statItem in statuses)
                    {
                        if ((int)statItem.id == STATUS_IN_PROGRESS && !tempStatuses.Contains(statItem))
                        {
                            tempStatuses.Add(statItem);
                        }
                    }
                }

            }

            // 12 (WAITING_FOR_APPROVAL) is offered only when it is already the current status.
            if (lastStatus != STATUS_WAITING_FOR_APPROVAL)
            {
                var tmp = tempStatuses.FindIndex(arg => (int)arg.id == STATUS_WAITING_FOR_APPROVAL);
                if (tmp >= 0)
                    tempStatuses.RemoveAt(tmp);
            }

            // The result is sorted by code, and then 81 (REALIZED) is moved to the end. For
            // example, 13, 30, 80 and 81 stay in that order, while 81 and 90 would become 90, 81.
            tempStatuses = tempStatuses.OrderBy(arg => (int)arg.id).ToList();

            InovaObject toRemove = null;
            foreach (var item in tempStatuses)
            {
                if ((int)item.id == STATUS_REALIZED)
                {
                    toRemove = item;
                    break;
                }
            }
            if (toRemove != null)
            {
                tempStatuses.Remove(toRemove);
                tempStatuses.Add(toRemove);
            }


            foreach (var item in tempStatuses)
            {
                item.Image = RenlaVio.v2.ControlBoxUtils.CreateStatusIcon(Request.GetStatusColor((int)item.id));
            }

            // OrderByDescending is a stable sort, so statuses whose settings contain the priority
            // flag move to the front and each group keeps the order set above. The test is a text
            // match on "\"priority\": true" with exactly one space, so the same JSON without that
            // space does not count.
            tempStatuses = tempStatuses.OrderByDescending(arg => arg.customFields != null && arg.customFields.ContainsKey("settings") && arg.customFields["settings"].ToString().Contains("\"priority\": true")).ToList();

            return tempStatuses;
        }


        /// <summary>
        /// Nothing happens without a catalog or when CatalogData is already loaded. The quoted
        /// "priority" keys are renamed so that they match the req_priority property name used by
        /// FillDataFromCatalog.
        /// </summary>
        public void LoadCatalogData()
        {
            if (catalog_id == 0)
            {

                return;
            }

            if (this.CatalogData == null)
            {
                var cat = PrilatixRepository.GetItem<RequestCatalog>(this.catalog_id);
                cat.base_params = cat.base_params.Replace("\"priority\"", "\"req_priority\"");
                this.CatalogData = JObject.Parse(cat.base_params);
            }
        }

        /// <summary>
        /// This copies catalog defaults onto this request. The catalog header fields (approval
        /// rule, custom fields, name, description and customer flag) are copied only when
        /// CatalogData has not been loaded yet. If LoadCatalogData ran first, only the base
        /// parameters below are applied.
        /// </summary>
        public void FillDataFromCatalog()
        {
            if (catalog_id == 0)
            {
                return;
            }
            try
            {
                if (this.CatalogData == null)
                {
                    var cat = PrilatixRepository.GetItem<RequestCatalog>(this.catalog_id);
                    cat.base_params = cat.base_params.Replace("\"priority\"", "\"req_priority\"");
                    approval_id = cat.approval_rule_id;
                    Properties = null;
                    properties = cat.custom_fields_mdevice;
                    Properties = Properties;
                    this.CatalogData = JObject.Parse(cat.base_params);
                    if (cat.use_catalog_item_name)
                    {
                        // The name goes through NormalizedReqTitle, so req_title_nd is updated.
                        // The description is assigned straight to req_text, so req_text_nd is not
                        // updated.
                        NormalizedReqTitle = cat.name;
                    }

                    req_text = cat.desc;
                    // The catalog's for_customer value is stored in not_for_customer as it is.
                    not_for_customer = cat.for_customer;
                }

                foreach (var data in this.CatalogData)
                {
                    // Each key names a property of this class, and each value carries the default
                    // value and a prioritize mode. GetProperty matches the exact, case-sensitive
                    // name. Keys without a matching property and entries with a null value are
                    // skipped.
                    var prop = JsonConvert.DeserializeObject<RequestCatalog.BaseParams>(data.Value.ToString());
                    var propertyInfo = this.GetType().GetProperty(data.Key);
                    
                    if (prop.value != null && propertyInfo != null)
                    {
                        if (prop.value is JArray)
                        {
                            try
                            {
                                // Array defaults are converted to List<int>, which fits list
                                // properties such as devices_id or other_solvers. A property of
                                // any other type makes SetValue throw, and only that key is logged
                                // and skipped.
                                propertyInfo.SetValue(this, ((JArray)prop.value).ToObject<List<int>>());
                            }
                            catch (Exception ex)
                            {
                                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, ex.Message, data.Key + "\n\n" + ex, false);

                            }

                        }
                        else
                        {
                            if (data.Key == "id_solver")
                            {
                                // A catalog solver is applied only when solver groups are
                                // disabled. With groups enabled, id_solver keeps its current
                                // value.
                                if (!PrilatixApp.Config.GlobalSettings.request.use_solver_group)
                                {
                                    // The modes "catarea" and "" take the catalog value.
                                    // "loggedPriorCatalog" and "loggedPriorCatarea" assign the
                                    // logged-in user when that user is a solver, and the catalog
                                    // value otherwise. Any other mode sets nothing.
                                    switch (prop.prioritize)
                                    {
                                        case "catarea":
                                        case "":
                                            SetValue(propertyInfo, prop.value);
                                            break;
                                        case "loggedPriorCatalog":
                                            if (PrilatixApp.Config.User.Is_solver)
                                            {
                                                SetValue(propertyInfo, PrilatixApp.Config.User.id);
                                            }
                                            else
                                            {
                                                SetValue(propertyInfo, prop.value);
                                            }
                                            break;
                                        case "loggedPriorCatarea":
                                            if (PrilatixApp.Config.User.Is_solver)
                                            {
                                                SetValue(propertyInfo, PrilatixApp.Config.User.id);
                                            }
                                            else
                                            {
                                                SetValue(propertyInfo, prop.value);
                                            }
                                            break;
                                    }
                                }
                            }
                            else
                            {
                                SetValue(propertyInfo, prop.value);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An unexpected exception stops the whole method. It is logged, and the fields
                // already assigned keep their new values.
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, ex, "", false);
            }
        }

        public static void SyncRequests()
        {
            // Setting row 5 supplies the global settings hash and row 0 the token. When either row
            // is missing or empty, an empty string is sent in its place.
            var globalSettingsHash = PrilatixRepository.GetItem<DbSetting>(5);
            var hash = globalSettingsHash != null ? globalSettingsHash.value : "";
            var token = PrilatixRepository.GetItem<DbSetting>(0);
            var tok = token != null && !string.IsNullOrEmpty(token.value) ? token.value : "";
            // One request asks for page 1 with all items of the req object type. Only a non-empty
            // req list is saved, so a null response or an empty list leaves the local table as it
            // was.
            var res = ApiPortal.Get<ApiPortal.MdeviceSync>("api/mdevice/pg:" + 1 + "/pp:all", tok, "objects=req&globalSettingsHash=" + hash, null, true);
            if (res != null)
            {
                if (res.req != null && res.req.Count > 0)
                    PrilatixRepository.SaveItems(res.req, false);
            }
        }

        /// <summary>
        /// Parse the Statuses values in to a Color value.
        /// </summary>
        /// <returns>The status color.</returns>
        /// <param name="status">Status.</param>
        public static Color GetStatusColor(int status)
        {
            switch (status)
            {
                case STATUS_RECEIVED: return Color.Parse("#0275FC");
                case STATUS_ASSIGNED: return Color.Parse("#0275FC");
                case STATUS_IN_PROGRESS: return Color.Parse("#00C2FF");
                case STATUS_START_REALIZATION: return Color.Parse("#0275FC");
                case 48: return Color.Parse("#00C2FF");
                case 25: return Color.Parse("#0275FC");
                case 15: return Color.Parse("#00C2FF");
                case STATUS_COMPLETED: return Color.Parse("#49BF00");
                case STATUS_REALIZED: return Color.Parse("#58FA55");
                case STATUS_ACCEPTED_COMPLETION: return Color.Parse("#49BF00");
                case STATUS_IN_PROGRESS_AS: return Color.Parse("#00C2FF");
                case STATUS_QUOTE: return Color.Parse("#FFB800");
                case 23: return Color.Parse("#FFA9E2");
                case 32: return Color.Parse("#FF7BD2");
                case 53: return Color.Parse("#00C2FF");
                case STATUS_TEST_BY_CUSTOMER: return Color.Parse("#FFB800");
                case 33: return Color.Parse("#9EB9FF");
                case STATUS_COMPLETED_AS: return Color.Parse("#29FF98");
                case 75: return Color.Parse("#29FF98");
                case STATUS_WAITING_FOR_CUSTOMER: return Color.Parse("#FFB800");
                case STATUS_WAITING_FOR_3RD_PARTY: return Color.Parse("#FF5FC8");
                case STATUS_INCOMPLETED: return Color.Parse("#CCCCCC");
                case STATUS_REFUSED: return Color.Parse("#333333");
                case 65: return Color.Parse("#333333");
                case STATUS_WAITING_FOR_APPROVAL: return Color.Parse("#FFB800");
                case STATUS_PENDING: return Color.Parse("#888888");
                case STATUS_CLAIM: return Color.Parse("#BC00EB");
                case STATUS_COMPLETION_WITHOUT_ACCEPTANCE: return Color.Parse("#49BF00");
                // Any status code not listed above gets the default background color.
                default:
                    return RenlaVio.PrilatixColors.DefaultBackground;
            }
        }
        #endregion

        /// <summary>
        /// This converter is used for user_entered_by. It accepts only int? targets.
        /// </summary>
        public class EnteredByConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(int?);
            }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var loaded = JToken.Load(reader);
                // A string token, for example "??", reads as null. Any other token is read as an
                // int?.
                if (loaded.Type == JTokenType.String) return null;

                return loaded.Value<int?>();
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // A negative id is written as the string "??", which ReadJson turns back into
                // null.
                if (value == null || ((value is int) && (int)value < 0))
                {
                    writer.WriteValue("??");
                    return;
                }
                writer.WriteValue(value);
            }
        }

        public class LastActions
        {
            public string detail { get; set; }
            public Type type { get; set; }
            public DateTime date { get; set; }
            /// <summary>
            /// title is a translated label for the action type. An undefined enum value gives "".
            /// </summary>
            public string title
            {
                get
                {
                    switch (type)
                    {
                        case Type.Discussion: return Language.Translate("req_more_addDiscussion");
                        case Type.Fill: return Language.Translate("req_fulfillments_Fullfilment_lbl");
                    }
                    return "";
                }
            }
            public enum Type
            {
                Discussion,
                Fill,
            }
        }

        #region Aliases
        public class FieldSetSelect
        {
            public int id { get; set; }
            public int number { get; set; }
            public int year { get; set; }
            public int year_number { get; set; }
            public int customer_id { get; set; }
            public string title { get; set; }
            public string company_name { get; set; }
            public int place_id;

            /// <summary>
            /// Unlike Request.Header, this prefix is "CD-" and includes the title. For example,
            /// number 4 gives "CD-4: Printer", year 21 with year_number 3 gives "CD-21-3: Printer",
            /// and both zero give "CD-Printer".
            /// </summary>
            public string Header
            {
                get
                {
                    return "CD-" + (number > 0 ? number.ToString() + ": " + title :
                                year_number > 0 ? year.ToString() + "-" + year_number.ToString() + ": " + title : title);
                }
            }
        }

        public class Applicant
        {
            public string id { get; set; }
            public string name { get; set; }
            public string email { get; set; }
            public bool is_authorizing_officer { get; set; }
            public bool is_operator { get; set; }
            public bool is_solver { get; set; }

            /// <summary>
            /// An applicant whose id is "??" is written with only id and name. Email and the role
            /// flags are left out.
            /// </summary>
            public bool ShouldSerializeemail() { return id != "??"; }
            public bool ShouldSerializeis_authorizing_officer() { return id != "??"; }
            public bool ShouldSerializeis_operator() { return id != "??"; }
            public bool ShouldSerializeis_solver() { return id != "??"; }
        }

        public class RequestCompletion
        {
            public enum CompletionAction
            {
                Accept = 1,
                Deny = 2,
            }

            public string note { get; set; }
            public int rate { get; set; }
            public bool ShouldSerializeid_rate() { return rate == 1; }
        }

        public class RequestTestResult
        {
            public enum TestResult
            {
                Accept = 0,
                Deny = 1,
                Cancel = 2,
            }

            public int notify_block { get; set; }
            public int notify_customer_block { get; set; }
            public int notify_sms_block { get; set; }
            public int requestId { get; set; }
            public int testing_status_id { get; set; }
            public string testing_note { get; set; }
        }

        public class RequestClaimStatus
        {
            public enum Result
            {
                Accept = 0,
                Deny = 1,
            }

            public string note { get; set; }
            /// <summary>
            /// An empty or null note is left out of the JSON.
            /// </summary>
            public bool ShouldSerializenote() { return !string.IsNullOrEmpty(note); }
        }
        #endregion

        /// <summary>
        /// The value is converted with Convert.ChangeType to the property's exact type before it is
        /// assigned. For example, a JSON integer that arrives as a long 5 becomes an int 5. A
        /// failed conversion, for example to a nullable or enum type, is logged and leaves the
        /// property unchanged.
        /// </summary>
        private void SetValue(PropertyInfo propertyInfo, object value)
        {
            try
            {
                propertyInfo.SetValue(this, Convert.ChangeType(value, propertyInfo.PropertyType), null);
            }
            catch (Exception ex)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, ex.Message, value.GetType() + "\n\n" + ex, false);

            }
        }
    }
}
