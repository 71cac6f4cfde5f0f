/*
 * Describes the global settings tree as plain classes that Newtonsoft.Json fills from a JSON
 * object, with one property per module such as request, fill, cmdb or workorder. Small shared
 * shapes (Enabled, EnabledInt, Status, StatusEnabled) carry the flags that many sections reuse,
 * and several sections inherit enabled and required from Enabled. A few fields are kept as raw
 * JSON text through JsonConverterObjectToString and are read only by helper methods that parse
 * that text on demand. These cover allowed device types per main group, users per solver group and
 * per-request-type values. Nested classes named System, Task, User and Type hide those names
 * anywhere inside GlobalSettings.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Prilatix
{
    /// <summary>
    /// Every section is a reference property, so a section missing from the JSON stays null and
    /// callers must check before reading its flags.
    /// </summary>
    public class GlobalSettings
    {
        public Announcement announcement { get; set; }
        public Billing billing { get; set; }
        public Cmdb cmdb { get; set; }
        public Contract contract { get; set; }
        public Extsys extsys { get; set; }
        public Fill fill { get; set; }
        public Enabled msgprocessing { get; set; }
        public Request request { get; set; }
        public Enabled scoreboard { get; set; }
        public System system { get; set; }
        public Task task { get; set; }
        public User user { get; set; }
        public Wall wall { get; set; }
        public Enabled warehouse { get; set; }
        public WorkOrder workorder { get; set; }
        public Enabled offer { get; set; }

        /// <summary>
        /// Inherits enabled and required and adds two integer-valued flags, since EnabledInt holds
        /// enabled as an int rather than a bool.
        /// </summary>
        public class Announcement : Enabled
        {
            public EnabledInt enumAnnouncementCategoryStatus { get; set; }
            public EnabledInt enumAnnouncementTypeStatus { get; set; }
        }

        public class Billing
        {
            public string currencyDefault { get; set; }
            public string vatDefault { get; set; }
        }

        public class Categories
        {
            public bool branches_enabled { get; set; }
            public bool devices_enabled { get; set; }
            public bool general_enabled { get; set; }
            public bool it_enabled { get; set; }
            public bool persons_enabled { get; set; }
            public bool places_enabled { get; set; }
        }

        public class Cmdb
        {
            public Enabled automaticCiLoad { get; set; }
            public CmdbCatergory category { get; set; }
            public string CiList_title { get; set; }
            public string CiTypes_title { get; set; }
            public string CMDB_title { get; set; }
            public string MainGroup_title { get; set; }
            public Enabled mainGroupCiTypeFiltering { get; set; }
            public Enabled serviceMaintenance { get; set; }
        }
        
        public class CmdbCatergory
        {
            /// <summary>
            /// Only the JSON key "4" of the category object is bound, to places. Other keys in that
            /// object are ignored by the default Newtonsoft settings.
            /// </summary>
            [JsonProperty("4")]
            public Places places { get; set; }

            public class Places
            {
                public Enabled autoCreate { get; set; }
                public bool warranty { get; set; }
            }
        }

        public class Connectors
        {
            public DesktopCMDBConnector desktop_cmdb { get; set; }
            public Enabled doas { get; set; }
            public Enabled exchange { get; set; }
            public Enabled jaltavo { get; set; }
            public Enabled service_sheets { get; set; }
            public ServiceReportConnector servicereport { get; set; }
            public Enabled solvetro { get; set; }
            public Enabled warranty { get; set; }
            public NetgrifConnectors netgrif { get; set; }
        }

        public class Contract : Enabled
        {
            public bool codeAutomatic { get; set; }
            public Device device { get; set; }
            public bool implementation { get; set; }
            public Enabled phases { get; set; }
            public Status types { get; set; }
        }

        /// <summary>
        /// Adds the list of configured connectors to the shared enabled/required flags. Each
        /// connector's settings say where it is used.
        /// </summary>
        public class NetgrifConnectors: Enabled{

            public List<NetgrifConnector> items { get; set; }

            public class NetgrifConnector {                
                public int id { get; set; }
                public string name { get; set; }
                public Settings settings { get; set; }
                public class Settings {
                    public PlaceOfUsage place_of_usage { get; set; }
                    /// <summary>
                    /// The numbers match the integers in the JSON. RequestAndFill (3) equals
                    /// Request (1) combined with Fill (2) bitwise, but the enum has no Flags
                    /// attribute, so each value is compared as a whole.
                    /// </summary>
                    public enum PlaceOfUsage{
                        Request = 1,
                        Fill = 2,
                        RequestAndFill = 3
                    }
                }
            }
        }

        public class DesktopCMDBConnector : Enabled
        {
            public Settings settings { get; set; }
            public int total { get; set; }

            public class Settings
            {
                public bool ciDiscussions { get; set; }
                public List<string> linkToReqProperties { get; set; }
                public bool warehouse_status { get; set; }
                /// <summary>
                /// Nullable, so an absent or null JSON value stays null instead of becoming 0.
                /// </summary>
                public int? minimum_attachment_size { get; set; }
                public string external_url { get; set; }
            }
        }

        public class Device : Enabled
        {
            public List<int> maingroup { get; set; }
            /// <summary>
            /// Held as JSON text, an object that maps keys of the form "parent_&lt;maingroup
            /// id&gt;" to lists of type ids, and parsed by the two methods below.
            /// </summary>
            [JsonConverter(typeof(JsonConverterObjectToString))]
            public string maingroup_types { get; set; }
            /// <summary>
            /// Merges the type lists of all main groups. Null lists are dropped and duplicates
            /// removed. For example, {"parent_1":[3,5],"parent_2":[5,7]} gives [3,5,7]. A null
            /// string, a JSON null or malformed text throws inside the try and yields an empty
            /// list.
            /// </summary>
            public List<int> GetAllowedTypes()
            {
                try
                {
                    return JsonConvert.DeserializeObject<Dictionary<string, List<int>>>(maingroup_types)
                       .Where(x => x.Value != null).SelectMany(x => x.Value).Distinct().ToList() ?? new List<int>();
                }
                catch
                {
                    return new List<int>();
                }
            }
            /// <summary>
            /// Looks up a single main group by building the key "parent_" plus the id. For example,
            /// id 2 reads "parent_2" and gives [5,7]. An absent key or bad text ends in the catch
            /// and returns null, not an empty list.
            /// </summary>
            public List<int> GetAllowedTypesByMaingroup(int maingroupId)
            {
                try
                {
                    return JObject.Parse(maingroup_types).GetValue("parent_" + maingroupId).Values<int>().ToList();
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Base for most sections. enabled switches a feature on, and required makes its field
        /// mandatory.
        /// </summary>
        public class Enabled
        {
            public bool enabled { get; set; }
            public bool required { get; set; }
        }
        /// <summary>
        /// Not derived from Enabled. It pairs enabled with notify instead of required.
        /// </summary>
        public class FastSolveRequest
        {
            public bool enabled { get; set; }
            public bool notify { get; set; }
        }

        public class EnabledInt
        {
            public int enabled { get; set; }
        }
        public class Extsys
        {
            public Connectors connectors { get; set; }
        }
        public class Fill : Enabled
        {
            /// <summary>
            /// internal is a C# keyword, so the property is named _internal and bound to the JSON
            /// key "internal" by JsonProperty.
            /// </summary>
            [JsonProperty("internal")]
            public Enabled _internal { get; set; }
            public Enabled requestSolverGroup { get; set; }
            public bool rma { get; set; }
            public Enabled taskFill { get; set; }
            public bool usedMaterial { get; set; }
            public bool usedMaterialDocs { get; set; }
            public int notice_creating_in_past_after {get; set;}
            public Enabled travel { get; set; }
            public EnabledInt place { get; set; }
            public bool simplifiedEntering { get; set; }
            public bool simplifiedEnteringTime { get; set; }
        }
        public class Request : Enabled
        {
            public StatusEnabled applicant { get; set; }
            public Enabled asDueDate { get; set; }
            public Enabled assignDueDate { get; set; }
            public int automatic_change_status_received_after_fill_discussion { get; set; }
            public Enabled branch { get; set; }
            public Enabled calc { get; set; }
            public Status calendar_date_start { get; set; }
            public Catalog catalog { get; set; }
            public Enabled close_reason { get; set; }
            public bool description_edit { get; set; }
            /// <summary>
            /// The values of EnabledByReqType fields differ per request type, and their reqTypes
            /// text is flattened by the ReqTypes property below.
            /// </summary>
            public EnabledByReqType desiredDate { get; set; }
            public Device device { get; set; }
            public Enabled dueDate { get; set; }
            public bool edit_before_assignment { get; set; }
            public CatArea enumCatAreas { get; set; }
            public CatArea enumCatAreas2nd { get; set; }
            public Status enumCatTypes { get; set; }
            public Enabled chat { get; set; }
            public string implicit_visibility { get; set; }
            public EnabledByReqType officialEnd { get; set; }
            public EnabledByReqType officialStart { get; set; }
            public Status otherSolvers { get; set; }
            public Enabled place { get; set; }
            public Enabled quote { get; set; }
            public Enabled reactionDueDate { get; set; }
            public Enabled reactionMissed { get; set; }
            public bool requestNumberResetByYear { get; set; }
            public bool requestRealationToRequests { get; set; }
            public Status responsiblePerson { get; set; }
            public EnabledByReqType root_cause { get; set; }
            public EnabledByReqType scheduledEnd { get; set; }
            public EnabledByReqType scheduledStart { get; set; }
            public Enabled solution { get; set; }
            public EnabledByReqType solver_method { get; set; }
            public Enabled solver_note { get; set; }
            public Enabled supply { get; set; }
            /// <summary>
            /// Refers to the nested Request.Type class below, not System.Type.
            /// </summary>
            public Type type { get; set; }
            public bool use_solver_group { get; set; }
            public Status userEnteredBy { get; set; }
            public Status enteredBy { get; set; }
            public FastSolveRequest fastSolveRequest { get; set; }
            public bool request_weight { get; set; }
            public bool automatic_select_contract { get; set; }

            public class Catalog : Enabled
            {
                public bool approval_enabled { get; set; }
                public bool cut_request_catalog_tree { get; set; }
                public bool organize_by_category { get; set; }
                public bool use_catalog_item_name { get; set; }
            }

            /// <summary>
            /// Adds to status its own list of enumeration items and an integer useOwn value.
            /// </summary>
            public class CatArea : Status
            {
                public Enums enumList { get; set; }
                public int useOwn { get; set; }
                public class Enums
                {
                    public bool add { get; set; }
                    public List<Item> enums { get; set; }
                    public class Item
                    {
                        public int id { get; set; }
                        public string name { get; set; }
                        public int? order { get; set; }

                        /// <summary>
                        /// Kept as JSON text. The nested Settings class describes the object it
                        /// holds, and the text is not parsed in this class.
                        /// </summary>
                        [JsonConverter(typeof(JsonConverterObjectToString))]
                        public string settings { get; set; }
                        public class Settings
                        {
                            [JsonProperty("default")]
                            public bool _default { get; set; }
                            [JsonIgnore]
                            public bool custom
                            {
                                // The result depends on the signed-in user, so
                                // PrilatixApp.Config.User must be set before this is read.
                                // Operators and solvers read operatorSolverCustom, and every other
                                // user reads customerEasyclickCustom. The empty setter discards
                                // assignments, and JsonIgnore keeps the value out of JSON.
                                get => Prilatix.PrilatixApp.Config.User.Is_operator || Prilatix.PrilatixApp.Config.User.Is_solver ? operatorSolverCustom : customerEasyclickCustom;
                                set { }
                            }
                            public SolverGroupSettings customerEasyclick { get; set; }
                            public bool customerEasyclickCustom { get; set; }
                            public int deviceStatus { get; set; }
                            [JsonConverter(typeof(JsonConverterObjectToString))]
                            public string maingroup_types { get; set; }
                            public List<int> maingroups { get; set; }
                            public SolverGroupSettings operatorSolver { get; set; }
                            public bool operatorSolverCustom { get; set; }
                            public List<Recipient> recipients { get; set; }
                            public Selected sameforAllUser { get; set; }
                            public SolverGroupSettings sameforAllUserSettings { get; set; }
                            public UserType solvers_c { get; set; }
                            public UserType solvers_t { get; set; }
                            public string uid { get; set; }
                            
                            /// <summary>
                            /// Named values for deviceStatus, from 0 to 3.
                            /// </summary>
                            public const int DeviceStatusGlobalSettings = 0;
                            public const int DeviceStatusOptional = 1;
                            public const int DeviceStatusRequired = 2;
                            public const int DeviceStatusDisabled = 3;
                            /// <summary>
                            /// Same merge as Device.GetAllowedTypes, applied to this item's own
                            /// maingroup_types. Bad or null text gives an empty list.
                            /// </summary>
                            public List<int> GetAllowedTypes()
                            {
                                try
                                {
                                    return JsonConvert.DeserializeObject<Dictionary<string, List<int>>>(maingroup_types)
                                        .Where(x => x.Value != null).SelectMany(x => x.Value).Distinct().ToList() ?? new List<int>();
                                }
                                catch
                                {
                                    return new List<int>();
                                }
                            }
                            /// <summary>
                            /// Unlike Device.GetAllowedTypesByMaingroup, an absent
                            /// "parent_&lt;id&gt;" key or unparsable text returns an empty list
                            /// here, not null.
                            /// </summary>
                            public List<int> GetAllowedTypesByMaingroup(int maingroupId)
                            {
                                try
                                {
                                    return JObject.Parse(maingroup_types).GetValue("parent_" + maingroupId).Values<int>().ToList();
                                }
                                catch
                                {
                                    return new List<int>();
                                }
                            }
                            public class Recipient
                            {
                                public int id { get; set; }
                                public string type { get; set; }
                            }
                            public class Selected
                            {
                                public bool selected { get; set; }
                            }
                            public class SolverGroupSettings
                            {
                                public bool custom { get; set; }
                                public List<int> groupLimit { get; set; }
                                public int? solver_group_id { get; set; }
                                public int? solver_id { get; set; }
                                public UserType solvers_all { get; set; }

                                /// <summary>
                                /// JSON text mapping a solver group id, written as a string key, to
                                /// a list of user ids.
                                /// </summary>
                                [JsonConverter(typeof(JsonConverterObjectToString))]
                                public string userLimit { get; set; }
                                /// <summary>
                                /// Looks the group up by its decimal text. For example, groupId 12
                                /// reads key "12", and a value of [4,9] gives [4,9]. An absent key,
                                /// a null string or bad JSON returns null.
                                /// </summary>
                                public List<int> GetUsersBuGroup(int groupId)
                                {
                                    try
                                    {
                                        return JObject.Parse(userLimit).GetValue(groupId.ToString()).Values<int>().ToList();
                                    }
                                    catch
                                    {
                                        return null;
                                    }
                                }
                            }
                            /// <summary>
                            /// Inside Settings, User means this id-only class, so the UserType
                            /// lists hold these and not GlobalSettings.User.
                            /// </summary>
                            public class User
                            {
                                public int id { get; set; }
                            }
                            public class UserType
                            {
                                public List<User> group { get; set; }
                                public List<User> group_technician { get; set; }
                                public int? solver_id { get; set; }
                                public List<User> technician { get; set; }
                                public int total { get; set; }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Adds nothing to status. The nested Settings only describes a per-type settings
            /// object.
            /// </summary>
            public class CatType : Status
            {
                public class Settings
                {
                    [JsonProperty("default")]
                    public bool _default { get; set; }
                    public string color { get; set; }
                    public bool group_customer { get; set; }
                    public bool group_operator { get; set; }
                    public bool rma { get; set; }
                    public bool task { get; set; }
                }
            }
            public class EnabledByReqType
            {
                /// <summary>
                /// Cache for ReqTypes. It is built once from reqTypes and not rebuilt if reqTypes
                /// later changes.
                /// </summary>
                [JsonIgnore] private Dictionary<string, int> _reqTypes;       
                public int custom { get; set; }
                public int enabled { get; set; }

                [JsonConverter(typeof(JsonConverterObjectToString))]
                public string reqTypes { get; set; }

                [JsonIgnore]
                public Dictionary<string, int> ReqTypes
                {
                    // On the first read, every property at any depth of reqTypes becomes an entry
                    // keyed by its JSON path. Object and array values are turned into null before
                    // conversion, and Convert.ToInt32 maps null to 0. For example,
                    // {"a":1,"b":{"c":"2"}} gives a=1, b=0, b.c=2. JObject.Parse sits outside the
                    // try, so reqTypes must hold a JSON object or the getter throws.
                    get
                    {
                        if (_reqTypes == null)
                        {
                            _reqTypes = new Dictionary<string, int>();
                            foreach (var item in JObject.Parse(reqTypes).Descendants().OfType<JProperty>().Select(p =>
                                    new KeyValuePair<string, object>(p.Path, (p.Value.Type != JTokenType.Object && p.Value.Type != JTokenType.Array) ? p.Value : null)))
                            {
                                try
                                {
                                    // global:: is needed because the nested GlobalSettings.System
                                    // class hides the System namespace here.
                                    var val = global::System.Convert.ToInt32(item.Value);
                                    _reqTypes.Add(item.Key, val);
                                }
                                catch {}
                            }
                        }
                        return _reqTypes;
                    }
                }
            }
            public class Type
            {
                public bool claim { get; set; }
                public bool helpdesk { get; set; }
                public bool order { get; set; }
                public bool project { get; set; }
            }
        }      
        /// <summary>
        /// Adds to the shared flags two fulfillment switches and a total count.
        /// </summary>
        public class ServiceReportConnector : Enabled
        {
            public bool fulfillment_billing { get; set; }
            public bool fulfillment_internal { get; set; }
            public int total { get; set; }
        }
        public class Status
        {
            public int status { get; set; }
        }
        /// <summary>
        /// Same shape as Status but with an extra integer enabled.
        /// </summary>
        public class StatusEnabled
        {
            public int enabled { get; set; }
            public int status { get; set; }
        }
        /// <summary>
        /// Both members are bools, unlike Status, whose status is an int.
        /// </summary>
        public class StatusBool
        {
            public bool required { get; set; }
            public bool status { get; set; }
        }
        /// <summary>
        /// Because of this name, System inside GlobalSettings means this class, and the framework
        /// namespace must be reached through global::System.
        /// </summary>
        public class System
        {
            public Language language { get; set; }
            public Categories categories { get; set; }
        }
        /// <summary>
        /// Language preferences as integer ids: a sort order, the enabled set and a single default.
        /// </summary>
        public class Language
        {
            public List<int> languagesSorting { get; set; }
            public List<int> languagesEnabled { get; set; }
            public int languageDefault { get; set; }
        }
        public class Task : Enabled
        {
            public Enabled place { get; set; }
            public Status type { get; set; }
        }
        /// <summary>
        /// Inside GlobalSettings, User means this class of user-related switches, except within
        /// CatArea Settings, which has its own User.
        /// </summary>
        public class User
        {
            public bool authorized_person { get; set; }
            public bool calendar2 { get; set; }
            public int email_sign_by_pin { get; set; }
            public bool froalaeditor { get; set; }
            public bool zoom_out { get; set; }
        }
        public class Wall : Enabled
        {
            public Status category { get; set; }
            public Status type { get; set; }
        }

        public class WorkOrder : Enabled
        {
            /// <summary>
            /// Per-request-type values kept as raw JSON text. This class has no parser for it.
            /// </summary>
            [JsonConverter(typeof(JsonConverterObjectToString))]
            public string enabledByReqTypes { get; set; }
            public bool use_solver_group { get; set; }
        }
    }
}
