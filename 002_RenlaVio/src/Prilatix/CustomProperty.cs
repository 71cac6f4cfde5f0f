/*
 * Describes one custom property and its typed base properties, and evaluates each base property's
 * visibility rule against the values of its sibling fields. AppendBaseProps loads the base
 * properties from the local SQLite CMDB tables. The visibility JSON in each loaded row is parsed
 * into a Query tree as soon as it is assigned. CheckCondition then maps sibling ids to their
 * values and walks that tree through the two CheckConditionGroup overloads. For relation fields,
 * GetQuery builds offline SQL fragments, GetApiDataSet fetches option lists from the remote API,
 * and GetPrependItem and GetCustomEnum turn selected ids into id-to-name maps from local tables.
 */
using ValroRo;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Prilatix
{
    /// <summary>
    /// Holds one property definition; the static members below load, query and evaluate the
    /// BaseProperty, Query and Value shapes nested in it.
    /// </summary>
    public class CustomProperty
    {
        /// <summary>
        /// Base type ids; a BaseProperty carries one of them in type_id, which AppendBaseProps
        /// copies from CmdbBaseProperty.basetype_id.
        /// </summary>
        public const int BOOLEAN = 1;
        public const int TRISTATE = 2;
        public const int INT = 3;
        public const int DECIMAL = 4;
        public const int DATE = 5;
        public const int TIME = 6;
        public const int DATETIME = 7;
        public const int TEXT = 8;
        public const int VARCHAR = 9;
        public const int RELATION = 10;
        public const int FILE = 11;
        public const int IP_RANGE = 12;
        public const int CUSTOM_ENUM = 13;
        public const int COUNTER = 14;
        public const int IP = 15;
        public const int HYPERLINK = 16;
        public const int ELOQUENT_RELATION = 17;
        public const int FORMATTED_TEXT = 18;
        public const int SIGNATURE = 19;
        public const int TWO_DECIMAL_NUMBERS = 20;

        /// <summary>
        /// The base types of CMDB properties (CmdbBaseProperty.basetype_id), named as the CMDB
        /// names them.
        /// </summary>
        public enum PropertyTypes
        {
            /// <summary>
            /// Several member names differ from the constants they reuse: TRISTATE is Char, TIME is
            /// Date_Gmt, RELATION is API and FORMATTED_TEXT is Text_Rtf, while IP_RANGE, COUNTER,
            /// IP and the later ids have no member here.
            /// </summary>
            Bool = BOOLEAN,
            Char = TRISTATE,
            Integer = INT,
            Decimal = DECIMAL,
            Date = DATE,
            Date_Gmt = TIME,
            DateTime = DATETIME,
            Text = TEXT,
            Varchar = VARCHAR,
            API = RELATION,
            File = FILE,
            CustomEnum = CUSTOM_ENUM,
            Text_Rtf = FORMATTED_TEXT
        }

        /// <summary>
        /// Values of apipath_id. Only user (1), company (13), CI (14) and contact (15) get offline
        /// handling in GetQuery, GetPrependItem, IsOfflineApi and ParseApiPathId.
        /// </summary>
        public const int IDX_CMDB_CI = 14;
        public const int IDX_COMPANY = 13;
        public const int IDX_COMPUTER_LIFE_CYCLE_STATUS = 11;
        public const int IDX_COMPUTER_MANAGED_STATUS = 12;
        public const int IDX_COMPUTER_STATUS = 10;
        public const int IDX_CONTACT = 15;
        public const int IDX_CONTRACT_CENTRE = 9;
        public const int IDX_CONTRACT_COMPLIANCE = 5;
        public const int IDX_CONTRACT_COVERAGE = 7;
        public const int IDX_CONTRACT_CUSTOM_TYPE = 6;
        public const int IDX_CONTRACT_INVOICING_MONTH = 8;
        public const int IDX_COUNTRY_LIST = 4;
        public const int IDX_TODO_LIST = 2;
        public const int IDX_UNIT_LIST = 3;
        public const int IDX_USER = 1;

        public bool approve { get; set; }
        public int? approve_user_id { get; set; }
        /// <summary>
        /// AppendBaseProps fills this list and hands the same list instance to the single Value it
        /// creates, so changes made through either one are seen by both.
        /// </summary>
        public List<BaseProperty> baseproperties { get; set; }
        public bool custom { get; set; }
        public int id { get; set; }
        public bool multivalue { get; set; }
        public int? multivalue_limit { get; set; }
        public string name { get; set; }
        public int position { get; set; }
        public int? property_group_id { get; set; }
        public bool required { get; set; }
        /// <summary>
        /// Each entry pairs an id with its own base property list; AppendBaseProps seeds a single
        /// entry whose id is null.
        /// </summary>
        public List<Value> values { get; set; } 
        public int? tab_id { get; set; }

        /// <summary>
        /// One typed field of a property, filled either from SQLite rows in AppendBaseProps or from
        /// JSON; value holds the current input that CheckCondition compares and may clear.
        /// </summary>
        public class BaseProperty
        {
            public string apipath { get; set; }

            public string apipath_custom { get; set; }

            public int apipath_id { get; set; }

            [JsonIgnore]
            public string ApiPath
            {
                // A non-empty custom path takes precedence over the stock one; with neither set
                // the result is an empty string rather than null.
                get
                {
                    if (!String.IsNullOrEmpty(this.apipath_custom))
                        return this.apipath_custom;
                    if (!String.IsNullOrEmpty(this.apipath))
                        return this.apipath;
                    return "";

                }
            }

            [JsonConverter(typeof(JsonConverterObjectToString))]
            public string apipath_params { get; set; }

            public string bigListFilter { get; set; }

            public int customenum_id { get; set; }

            public List<Attachment> file_list { get; set; }

            public bool fullList { get; set; }

            public int id { get; set; }

            public int? tab_id { get; set; }

            public int? rights { get; set; }

            /// <summary>
            /// Marked for neither JSON nor SQLite mapping, so it is never serialized and has no
            /// table column.
            /// </summary>
            [JsonIgnore()]
            [Ignore()]
            public List<InovaObject> LoadedDataSet { get; set; }            

            public object localPrependItem { get; set; }

            public bool? multivalue { get; set; }

            public int? multivalue_limit { get; set; }

            public string name { get; set; }

            public bool required { get; set; }

            public Attachment signature_data { get; set; }

            public string StrinValue { get; set; }

            public int type_id { get; set; }

            public object value { get; set; }

            public bool CanRead
            {
                get
                {
                    // A null rights value means no restriction, so read access is granted;
                    // otherwise Acl decides from the stored rights.
                    if (rights == null)
                        return true;
                    return Acl.Access(rights.Value, Acl.Action.Read, true);
                }
            }

            public bool CanEdit
            {
                get
                {
                    // Same rule as CanRead, checked for the Edit action.
                    if (rights == null)
                        return true;
                    return Acl.Access(rights.Value, Acl.Action.Edit, true);
                }
            }

            #region visibility

            private string _visibility;

            [JsonIgnore]
            public string visibility
            {
                get { return _visibility; }
                // The setter is how the SQLite row fills visibility_condition, because
                // AppendBaseProps selects the column under the alias visibility.
                set
                {
                    _visibility = value;
                    // Assigning null keeps any condition parsed earlier instead of clearing it;
                    // malformed JSON makes the Json.NET call throw out of the setter.
                    if (value != null)
                    {
                        visibility_condition = JsonConvert.DeserializeObject<VisibilitCondition>(value, new JsonSerializerSettings { DateFormatString = "yyyy-MM-ddTHH:mm:sszzz", NullValueHandling = NullValueHandling.Include });
                    }
                }
            }
            /// <summary>
            /// Root of the rule tree that CheckCondition evaluates; a null value, or a null query
            /// inside it, means the field is always shown.
            /// </summary>
            public VisibilitCondition visibility_condition { get; set; }

            #endregion visibility

            public class IpRange
            {
                public string from { get; set; }

                public string to { get; set; }
            }
        }

        /// <summary>
        /// DataType in query condition
        /// </summary>
        public enum PropertyDataType
        {
            None = 0,
            Text = 1,
            Date = 2,
            Int = 3,
            Decimal = 4,
            Bool = 5
        }


        /// <summary>
        /// Reply of api/mdevice/apipath/{id}, which GetApiDataSet reads to find the real list path
        /// and its parameters.
        /// </summary>
        internal class ApiPathResult
        {
            /// <summary>
            /// {"params":{"where_id":"1"},"path":"customer"}
            /// </summary>
            [JsonProperty("params")]
            [JsonConverter(typeof(JsonConverterObjectToString))]
            public string _params { get; set; }

            public int module_id { get; set; }

            public string path { get; set; }
        }

        public static CustomProperty AppendBaseProps(CustomProperty item)
        {
            // DISTINCT drops duplicate joined rows. Aliasing basetype_id to type_id and
            // visibility_condition to visibility lets SQLite fill those properties, which triggers
            // the visibility parse. Only base properties whose deleted_at still equals the minimum
            // DateTime are kept, in the relation's position order.
            var newBaseProperties = PrilatixRepository.Query<CustomProperty.BaseProperty>("SELECT "
                       + " DISTINCT  CmdbBaseProperty.*, "
                           + " CmdbBaseProperty.basetype_id as type_id, "
                           + " CmdbPropertyRelation.visibility_condition as visibility "
                       + " FROM "
                       + " CmdbPropertyRelation "
                       + " JOIN CmdbProperty on CmdbPropertyRelation.property_id = CmdbProperty.id"
                       + " JOIN CmdbBaseProperty on CmdbPropertyRelation.baseproperty_id = CmdbBaseProperty.id"
                       + " WHERE CmdbPropertyRelation.property_id = ? "
                       + " AND  datetime(CmdbBaseProperty.deleted_at) = datetime('0001-01-01 00:00:00') "
                       + " ORDER BY CmdbPropertyRelation.position ASC ", item.id);
            // Both baseproperties and values are replaced rather than merged, so any earlier
            // entries on item are dropped.
            item.baseproperties = newBaseProperties;
            item.values = new List<CustomProperty.Value>();
            // The single seeded entry has a null id and shares the freshly loaded list.
            item.values.Add(new CustomProperty.Value {id = null, baseproperties = item.baseproperties });

            return item;
        }


        /// <summary>
        /// vrne dataset iz api/path
        /// </summary>
        /// <param name="apipath_id"></param>
        /// <param name="apipath"></param>
        /// <param name="apipath_params"></param>
        /// <returns></returns>
        public static List<InovaObject> GetApiDataSet(int apipath_id, string apipath, string apipath_params)
        {
            // The list always starts with an empty entry with id 0, so callers get at least one
            // row even when nothing loads.
            List<InovaObject> r = new List<InovaObject>();
            r.Add(new InovaObject { id = 0, value = "" });
            // A stored path is queried directly. Without one, the path is first looked up by
            // apipath_id.
            if (!String.IsNullOrEmpty(apipath))
            {
                // API_PATH with value is Off-line available
                try
                {
                    // Each CustomEnumVal becomes an InovaObject with its id and name. The query
                    // string comes from getApiParams, for example {"where_id":"1"} yields
                    // where_id=1.
                    List<InovaObject> newApiData = ApiPortal.GetList<CustomEnumVal>("api/" + apipath, "", getApiParams(apipath_params)).Select(p => new InovaObject { id = p.id, value = p.name }).ToList();
                    r.AddRange(newApiData);
                }
                catch
                {

                }

            }
            else
            {
                // not Off-line available API_PATHS
                ApiPathResult api_path = ApiPortal.Get<ApiPathResult>("api/mdevice/apipath/" + apipath_id, "", "");
                // A null reply adds nothing. Exceptions in this branch are not caught and reach
                // the caller.
                if (api_path != null)
                {
                    List<InovaObject> newApiData = ApiPortal.GetList<CustomEnumVal>("api/" + api_path.path, "", getApiParams(api_path._params)).Select(p => new InovaObject { id = p.id, value = p.name }).ToList();
                    r.AddRange(newApiData);
                }
            }

            return r;
        }



        /// <summary>
        /// returns iobject of data prependItem used in deserialisation of data from API response
        /// </summary>
        /// <param name="value"></param>
        /// <param name="apipath_id"></param>
        /// <returns></returns>
        public static Dictionary<int, string> GetPrependItem(IEnumerable value, int apipath_id)
        {

            // Chooses the table and display column for the path id; contacts are labelled by
            // last_name, and any id other than the four listed returns null.
            switch (apipath_id)
            {
                case IDX_COMPANY:
                    return GetCustomerPrepend(value, "Company", "name");
                case IDX_CMDB_CI:
                    return GetCustomerPrepend(value, "CmdbCi", "name");
                case IDX_CONTACT:
                    return GetCustomerPrepend(value, "Contact", "last_name");
                case IDX_USER:
                    return GetCustomerPrepend(value, "User", "name");
                default:
                    return null;
            }


        }

        /// <summary>
        /// Looks up names for the selected custom enum value ids within one enum and returns an
        /// id-to-name map. Only ids present in CustomEnumVal for that enum_id appear in it.
        /// </summary>
        public static Dictionary<int, string> GetCustomEnum(IEnumerable value, int customEnumId)
        {
            string ids = "";
            object[] idArgs = new object[0];
            // Only IList<int> (arrays included) or IList<object> are read; any other collection,
            // or an empty list, leaves ids empty and the method returns null.
            if (value is IList<int> intid)
            {
                ids = string.Join(",", intid);
                idArgs = intid.Cast<object>().ToArray();
            }
            if (value is IList<object> objectid)
            {
                ids = string.Join(",", objectid);
                idArgs = objectid.ToArray();
            }
            if (!String.IsNullOrEmpty(ids))
            {
                // One "?" per id keeps the ids as bound parameters. For [3, 5] the SQL ends in "ID
                // in (?,?)" and the arguments are customEnumId, 3, 5.
                string placeholders = string.Join(",", idArgs.Select(p => "?"));
                List<ObjectId> newarr = PrilatixRepository.Query<ObjectId>("SELECT id, name as value FROM CustomEnumVal WHERE enum_id = ? AND ID in (" + placeholders + ")", new object[] { customEnumId }.Concat(idArgs).ToArray())?.ToList();
                if (newarr == null)
                    return null;

                return newarr.ToDictionary(arg => arg.id, arg => arg.value);
            }

            return null;
        }



        /// <summary>
        /// Gets Offline Delected API path query
        /// </summary>
        /// <param name="apipath_id"></param>
        /// <param name="apipath"></param>
        /// <param name="apipath_params"></param>
        /// <param name="basePropId"></param>
        /// <returns></returns>
        public static string[] GetQuery(int apipath_id, string apipath, string apipath_params, int basePropId = 0)
        {
            // A positive basePropId overrides the three arguments with the stored CmdbBaseProperty
            // values, provided that row exists.
            if (basePropId > 0)
            {
                CmdbBaseProperty item = PrilatixRepository.GetItem<CmdbBaseProperty>(basePropId);
                if (item != null)
                {
                    apipath_id = item.apipath_id;
                    // Only the custom path is taken from the row; when it is null the path becomes
                    // "", which matches none of the offline patterns below and gives null.
                    apipath = item.apipath_custom ?? "";
                    apipath_params = item.apipath_params;
                }
            }

            Dictionary<string, string> parsedParams = null;
            if (!string.IsNullOrEmpty(apipath_params))
            {
                // Parameters must be a flat JSON object of strings; invalid JSON throws out of
                // this method.
                parsedParams = JsonConvert.DeserializeObject<Dictionary<string, string>>(apipath_params);
            }

            // A non-null result has five parts: FROM clause, SELECT list, an id filter prefix, a
            // name filter prefix and ORDER BY. The two prefixes end in a bare column, so the
            // caller completes them with a comparison. Null means the path has no offline query.
            switch (apipath_id)
            {
                case IDX_CMDB_CI:
                    // Any parameter at all rules out the offline query for CI lists, since the
                    // local tables cannot apply it.
                    if (parsedParams != null && parsedParams.Count > 0)
                        return null;

                    if (apipath.ToLower() == "cmdb/ci")
                    {
                        return new string[] { "CmdbCi", "CmdbCi.id, CmdbCi.name as value", "CmdbCi.id", "CmdbCi.name", "ORDER BY name ASC" };
                    }
                    else if (apipath.ToLower().StartsWith("cmdb/type") && apipath.ToLower().EndsWith("/ci"))
                    {
                        // For "cmdb/type/server/ci" the slug becomes "server". Single quotes are
                        // doubled so the slug stays inside the SQL literal it is pasted into.
                        string slug = apipath.Replace("cmdb/type/", "");
                        slug = slug.Replace("/ci", "").Replace("'", "''");

                        return new string[] { "CmdbCi LEFT JOIN CmdbType ON CmdbCi.type_id = CmdbType.id", "CmdbCi.id, CmdbCi.name as value", "CmdbType.slug='" + slug + "' and CmdbCi.id", "CmdbType.slug='" + slug + "' and CmdbCi.name", "ORDER BY CmdbCi.name ASC" };
                    }
                    else if (apipath.ToLower().StartsWith("cmdb/maingroup") && apipath.ToLower().EndsWith("/ci"))
                    {
                        // Same slug extraction as above, filtered through the CI main group
                        // instead of the type.
                        string slug = apipath.Replace("cmdb/maingroup/", "");
                        slug = slug.Replace("/ci", "").Replace("'", "''");

                        return new string[] { "CmdbCi LEFT JOIN CmdbMaingroup ON CmdbMaingroup.id = CmdbCi.maingroup_id", "CmdbCi.id, CmdbCi.name as value", "CmdbMaingroup.slug='" + slug + "' and CmdbCi.id", "CmdbMaingroup.slug='" + slug + "' and CmdbCi.name", "ORDER BY CmdbCi.name ASC" };
                    }
                    else
                        return null;

                case IDX_COMPANY:

                    if (apipath.ToLower() == "customer")
                    {
                        // The only parameter handled offline is a lone company-type. Its slug
                        // selects tags, and companies are matched through their tags_db text.
                        if (parsedParams != null && parsedParams.ContainsKey("company-type") && parsedParams.Count == 1)
                        {
                            List<Tag> newTags = PrilatixRepository.Query<Tag>("SELECT * FROM TAG WHERE slug = ?", parsedParams["company-type"]);
                            // A null tag result gives null; an empty list falls through to the
                            // parameter check below.
                            if (newTags == null)
                                return null;

                            string whereTag = "";

                            foreach (var item in newTags)
                            {
                                // Each tag adds a LIKE test for ";id;" inside tags_db, combined
                                // through PrilatixRepository.Or. For tag ids 4 and 9 that is one
                                // test for ";4;" and one for ";9;".
                                whereTag = PrilatixRepository.Or(whereTag, "tags_db LIKE '%;" + item.id + ";%'");
                            }

                            // When no tag matched, the lone company-type parameter still counts,
                            // so the check below returns null.
                            if (!String.IsNullOrEmpty(whereTag))
                            {
                                whereTag = " (" + whereTag + ")";
                                // Only active companies (status 'A') are listed. The name filter
                                // targets name_nd rather than name.
                                return new string[] { "Company", "id, name as value", "status='A' and " + whereTag + " and id", "status='A' and " + whereTag + " AND name_nd", "ORDER BY name ASC" };
                            }
                        }
                        if (parsedParams != null && parsedParams.Count > 0)
                            return null;
                        else
                            return new string[] { "Company", "id, name as value", "status='A' and id", "status='A' AND name_nd", "ORDER BY name ASC" };

                    }
                    else
                        return null;

                case IDX_CONTACT:
                    // Contacts, like users and CIs, are only offline when no parameter is given.
                    if (parsedParams != null && parsedParams.Count > 0)
                        return null;

                    if (apipath.ToLower() == "contact")
                    {
                        return new string[] { "Contact", "id, fullname as value", "id", "fullname_nd", "ORDER BY name ASC" };
                    }
                    else
                        return null;

                case IDX_USER:
                    if (parsedParams != null && parsedParams.Count > 0)
                        return null;

                    if (apipath.ToLower() == "user")
                    {
                        return new string[] { "User", "id, name as value", "status='A' and id", "status='A' AND name_nd", "ORDER BY name ASC" };
                    }
                    else
                        return null;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns whether currentObject should be shown, given the current values of all fields in
        /// objects.
        /// </summary>
        public static bool CheckCondition(BaseProperty currentObject, List<BaseProperty> objects)
        {
            bool showobj = true;
            if (currentObject.visibility_condition != null && currentObject.visibility_condition.query != null)
            {
                Dictionary<int, object> valueMap = new Dictionary<int, object>();
                // Builds an id-to-value map for the rule's col lookups. When ids repeat, the first
                // field with that id supplies the value.
                foreach (var item in objects)
                {
                    if (!valueMap.ContainsKey(item.id))
                        valueMap.Add(item.id, item.value);
                }

                // A hidden field has its value cleared, so a hidden input does not keep a stale
                // value.
                showobj = CustomProperty.CheckConditionGroup(currentObject.visibility_condition.query, valueMap);
                if (!showobj)
                    currentObject.value = null;
            }
            return showobj;

        }

        /// <summary>
        /// Evaluates one node. A group node delegates to its child list, and a leaf compares the
        /// value of field col with q using operator c. The result starts as true, so an unknown
        /// operator gives true, and so does any exception caught in a branch, for example a missing
        /// col key.
        /// </summary>
        public static bool CheckConditionGroup(Query condition, Dictionary<int, object> valueMap)
        {
            bool showobj = true;

            // A group with o "AND" or "OR" evaluates its child list. Any other o returns true
            // without looking at the children.
            if (condition.group)
            {
                switch (condition.o)
                {
                    case "AND":
                        if (showobj)
                            showobj = CheckConditionGroup(condition.query, valueMap);
                        else
                            showobj = false;
                        break;
                    case "OR":
                        if (showobj)
                            showobj = CheckConditionGroup(condition.query, valueMap);
                        else
                            showobj = true;
                        break;
                    default:
                        break;
                }
                return showobj;
            }

            // The ordering operators go through ParseInt, so numbers compare numerically and dates
            // compare by tick count.
            switch (condition.c)
            {
                case ">":
                    try
                    {
                        // A null col or an id absent from valueMap throws. The error is logged and
                        // the field stays visible.
                        showobj = ParseInt(valueMap[condition.col.Value]) > ParseInt(condition.q);
                    }
                    catch (Exception ex)
                    {
                        PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ex, "", false);
                    }
                    break;
                case ">=":
                    try
                    {
                        showobj = ParseInt(valueMap[condition.col.Value]) >= ParseInt(condition.q);
                    }
                    catch (Exception ex)
                    {
                        PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ex, "", false);
                    }
                    break;
                case "<":
                    try
                    {
                        showobj = ParseInt(valueMap[condition.col.Value]) < ParseInt(condition.q);
                    }
                    catch (Exception ex)
                    {
                        PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ex, "", false);
                    }
                    break;
                case "<=":
                    try
                    {
                        showobj = ParseInt(valueMap[condition.col.Value]) <= ParseInt(condition.q);
                    }
                    catch (Exception ex)
                    {
                        PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ex, "", false);
                    }
                    break;
                case "IS":
                case "=":
                    try
                    {
                        // A multi-value field arrives as a list, and equality then holds if any
                        // element equals q. For [2, 7] against q 7 the result is true.
                        var arr = valueMap[condition.col.Value] as IList;
                        if (arr != null)
                        {
                            showobj = false;
                            foreach (var item in arr)
                            {
                                showobj = ParseInt(item) == ParseInt(condition.q);
                                if (showobj)
                                    break;
                            }
                        }
                        else
                            showobj = ParseInt(valueMap[condition.col.Value]) == ParseInt(condition.q);
                    }
                    catch (Exception ex)
                    {
                        PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ex, "", false);
                    }
                    break;
                case "!=":
                case "ISNOT":
                    try
                    {
                        // For a list, a single element equal to q hides the field. An empty list
                        // keeps the initial true.
                        var arr = valueMap[condition.col.Value] as IList;
                        if (arr != null)
                        {
                            foreach (var item in arr)
                            {
                                if (ParseInt(item) == ParseInt(condition.q))
                                {
                                    showobj = false; break;
                                }
                            }
                        }
                        else
                            showobj = ParseInt(valueMap[condition.col.Value]) != ParseInt(condition.q);
                    }
                    catch (Exception ex)
                    {
                        PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ex, "", false);
                    }
                    break;
                case "CONTAINS":
                    try
                    {
                        // Only string values against a string q are tested, using case-sensitive
                        // ordinal Contains; any other pair counts as not containing.
                        if (valueMap[condition.col.Value] is string strValue && condition.q is string strQuery)
                            showobj = strValue.Contains(strQuery);
                        else
                            showobj = false;
                    }
                    catch (Exception ex)
                    {
                        PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ex, "", false);
                    }
                    break;
                case "CONTAINSNOT":
                    try
                    {
                        // The inverse of CONTAINS. Any pair that is not two strings counts as not
                        // containing, so the field is shown.
                        if (valueMap[condition.col.Value] is string strValue && condition.q is string strQuery)
                            showobj = !strValue.Contains(strQuery);
                        else
                            showobj = true;
                    }
                    catch (Exception ex)
                    {
                        PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ex, "", false);
                    }
                    break;
                case "BETWEEN":
                    try
                    {
                        // q must be a list whose first two items are the inclusive bounds. A value
                        // of 5 against [1, 10] gives true.
                        showobj = Convert.ToInt32(valueMap[condition.col.Value]) >= Convert.ToInt32(((IList)condition.q)[0]) && Convert.ToInt32(valueMap[condition.col.Value]) <= Convert.ToInt32(((IList)condition.q)[1]);
                    }
                    catch (Exception ex)
                    {

                        PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ex, "", false);
                    }
                    break;
                case "YES":
                    try
                    {
                        var objects = valueMap[condition.col.Value];
                        // Only a real bool can satisfy YES; null or any other type gives false.
                        if (objects is bool bValue)
                            showobj = bValue;
                        else
                            showobj = false;
                    }
                    catch (Exception ex)
                    {
                        PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ex, "", false);
                    }
                    break;
                case "NO":
                    try
                    {
                        var objects = valueMap[condition.col.Value];
                        // A non-bool value counts as NO, so the field is shown.
                        if (objects is bool bValue)
                            showobj = !bValue;
                        else
                            showobj = true;
                    }
                    catch (Exception ex)
                    {
                        PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ex, "", false);
                    }
                    break;
                case "NULL":
                    try
                    {
                        // Uses IsNull's broad notion of empty, which also treats 0, false and a
                        // minimum DateTime as null.
                        if (IsNull(valueMap[condition.col.Value]))
                            showobj = true;
                        else
                            showobj = false;
                    }
                    catch (Exception ex)
                    {
                        PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ex, "", false);
                    }
                    break;
                case "ISNOTNULL":
                    try
                    {
                        if (!IsNull(valueMap[condition.col.Value]))
                            showobj = true;
                        else
                            showobj = false;
                    }
                    catch (Exception ex)
                    {
                        PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType?.ToString() + "/" + MethodBase.GetCurrentMethod().Name, ex, "", false);
                    }
                    break;
                default:
                    break;
            }
            return showobj;

        }

        /// <summary>
        /// Folds the child conditions strictly left to right, without operator precedence. Each
        /// child's o says how it joins the running result, which starts as true.
        /// </summary>
        public static bool CheckConditionGroup(List<Query> condition, Dictionary<int, object> valueMap)
        {
            bool showobj = true;


            foreach (var subcondition in condition)
            {
                switch (subcondition.o)
                {
                    case "AND":
                        // An AND child is only evaluated while the running result is true; once
                        // false it stays false.
                        if (showobj)
                            showobj = CheckConditionGroup(subcondition, valueMap);

                        else
                            showobj = false;
                        break;
                    case "OR":
                        // An OR child is only evaluated while the running result is false. Because
                        // the result starts true, a leading OR child is skipped. For [A AND =
                        // false, B OR = true] the result goes true, false, true.
                        if (!showobj)
                            showobj = CheckConditionGroup(subcondition, valueMap);
                        else
                            showobj = true;
                        break;
                    // Children whose o is neither AND nor OR are ignored; an empty list gives
                    // true.
                    default:
                        break;
                }
            }

            return showobj;

        }

        /// <summary>
        /// provera da li je api path podrzan u offline modu
        /// </summary>
        /// <param name="apipath_custom"></param>
        /// <param name="apipath_id"></param>
        /// <returns></returns>
        public static bool IsOfflineApi(string apipath_custom, int apipath_id)
        {
            // With no path id, the answer depends on the custom path patterns below; when none of
            // them match, the id checks that follow all fail and the result is false.
            if (apipath_id == 0)
            {
                if (String.IsNullOrEmpty(apipath_custom))
                    return false;

                if (Regex.IsMatch(apipath_custom, "/^customer(\\/.*)?$/"))
                    return true;
                if (Regex.IsMatch(apipath_custom, "/^cmdb\\/(.*\\/)?ci$/"))
                    return true;
                if (Regex.IsMatch(apipath_custom, "/^user(\\/.*)?$/"))
                    return true;
                if (Regex.IsMatch(apipath_custom, "'/^contact(\\/.*)?$/"))
                    return true;
            }

            // Any of the four supported path ids is offline without looking at the custom path.
            if (apipath_id == IDX_USER)
                return true;
            if (apipath_id == IDX_COMPANY)
                return true;
            if (apipath_id == IDX_CONTACT)
                return true;
            if (apipath_id == IDX_CMDB_CI)
                return true;

            return false;
        }


        /// <summary>
        /// Infers the path id from a custom path: "customer" or "customer/..." gives 13, "cmdb/ci"
        /// or "cmdb/type/server/ci" gives 14, then user and contact. Matching is case-sensitive and
        /// the first hit wins; no match, null or empty gives 0.
        /// </summary>
        public static int ParseApiPathId(string apipath_custom)
        {

            if (!String.IsNullOrEmpty(apipath_custom))
            {
                if (Regex.IsMatch(apipath_custom, "^customer(\\/.*)?$"))
                    return IDX_COMPANY;
                if (Regex.IsMatch(apipath_custom, "^cmdb\\/(.*\\/)?ci$"))
                    return IDX_CMDB_CI;
                if (Regex.IsMatch(apipath_custom, "^user(\\/.*)?$"))
                    return IDX_USER;
                if (Regex.IsMatch(apipath_custom, "^contact(\\/.*)?$"))
                    return IDX_CONTACT;
            }

            return 0;
        }

        #region private methods

        /// <summary>
        /// Turns a JSON object of strings into a query string, for example {"a":"1","b":"2"}
        /// becomes a=1&amp;b=2. Null or empty input and any parse failure, including a JSON null
        /// that makes the loop throw, give an empty string.
        /// </summary>
        static string getApiParams(string par)
        {
            string q = "";
            try
            {
                if (!string.IsNullOrEmpty(par))
                {
                    var result = JsonConvert.DeserializeObject<Dictionary<string, string>>(par);
                    foreach (var r in result)
                    {
                        q += string.IsNullOrEmpty(q) ? r.Key + "=" + r.Value : "&" + r.Key + "=" + r.Value;

                    }
                }
            }
            catch
            {
                q = "";
            }
            return q;
        }


        /// <summary>
        /// Same id extraction as GetCustomEnum, but reads the given table and label column and has
        /// no enum filter. Table and column come only from the constants in GetPrependItem.
        /// </summary>
        private static Dictionary<int, string> GetCustomerPrepend(IEnumerable value, string table, string col)
        {
            string ids = "";
            object[] idArgs = new object[0];
            if (value is IList<int> intid)
            {
                ids = string.Join(",", intid);
                idArgs = intid.Cast<object>().ToArray();
            }
            if (value is IList<object> objectid)
            {
                ids = string.Join(",", objectid);
                idArgs = objectid.ToArray();
            }
            if (!String.IsNullOrEmpty(ids))
            {
                string placeholders = string.Join(",", idArgs.Select(p => "?"));
                // The Query result is converted to a dictionary without a null check, unlike
                // GetCustomEnum.
                return PrilatixRepository.Query<ObjectId>("Select id, " + col + " as value FROM " + table + " where ID in (" + placeholders + ")", idArgs).ToDictionary(arg => arg.id, arg => arg.value);
            }
            return null;
        }

        /// <summary>
        /// test da li je null, pusza ga da pristupu svakoj klasi i svakom tipu
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private static bool IsNull(object obj)
        {
            // Tries the conversions in turn and returns at the first that succeeds.
            if (obj == null)
                return true;
            try
            {
                // Anything convertible to int counts as null when it is 0. That includes false,
                // the string "0" and 0.4, which rounds to 0.
                return Convert.ToInt32(obj) == 0;
            }
            catch
            {

            }
            try
            {
                // Reached when int conversion throws, for example for a DateTime or a non-numeric
                // string. A DateTime counts as null only when it is the minimum value, with year
                // 1.
                return Convert.ToDateTime(obj).Year == 1;
            }
            catch
            {

            }
            try
            {
                // Last check: an empty string is null, while a list, even an empty one, is not,
                // since its text is its type name.
                return String.IsNullOrEmpty(Convert.ToString(obj));
            }
            catch
            {

            }

            return true;
        }

        /// <summary>
        /// pretvori int iz objekta, pusza ga da pristupu svakoj klasi i svakom tipu
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private static long ParseInt(object obj)
        {
            // Maps a value to a comparable long: null gives 0, then int conversion, then date
            // ticks, then direct casts.
            if (obj == null)
                return 0;
            try
            {
                // Convert.ToInt32 rounds fractional values, so 2.6 becomes 3, and bools become 0
                // or 1.
                return Convert.ToInt32(obj);
            }
            catch
            {

            }
            try
            {
                // A value that is not numeric but parses as a date becomes its tick count, so
                // dates compare chronologically with the ordering operators.
                return Convert.ToDateTime(obj).Ticks;
            }
            catch
            {

            }
            if (obj is int intValue)
                return intValue;
            if (obj is DateTime dateValue)
                return dateValue.Ticks;
            // A double outside int range fails both conversions above and is truncated here
            // instead.
            if (obj is double doubleValue)
                return (long)doubleValue;
            if (obj is float floatValue)
                return (long)floatValue;
            // A string that is neither a number nor a date throws again here, and the exception
            // reaches the caller's catch.
            if (obj is string stringValue)
                return Convert.ToInt32(stringValue);

            return 0;
        }

        #endregion private methods

        /// <summary>
        /// Wraps the root Query parsed from a base property's visibility JSON.
        /// </summary>
        public class VisibilitCondition
        {
            public Query query { get; set; }
        }

        /// <summary>
        /// One node of the visibility rule tree: either a leaf comparing field col with q, or a
        /// group (group true) whose children are in query.
        /// </summary>
        public class Query
        {
            /// <summary>
            /// Comparison operator, one of the cases handled in CheckConditionGroup, such as
            /// "&gt;", "=", "CONTAINS", "BETWEEN" or "NULL".
            /// </summary>
            public string c { get; set; }
            /// <summary>
            /// ID of property in first query
            /// </summary>
            public int? col { get; set; }

            public bool group { get; set; }

            /// <summary>
            /// AND, OR
            /// </summary>
            public string o { get; set; }
            /// <summary>
            /// The value compared against. For BETWEEN it is a two-item list of bounds.
            /// </summary>
            public object q { get; set; }
            /// <summary>
            /// Child conditions, read only when group is true.
            /// </summary>
            public List<Query> query { get; set; }
        }

        /// <summary>
        /// One value entry of a property: its own base property list plus an id, which is null for
        /// the entry AppendBaseProps seeds.
        /// </summary>
        public class Value
        {
            public List<BaseProperty> baseproperties { get; set; }
            public int? id { get; set; }
        }

    }




}
