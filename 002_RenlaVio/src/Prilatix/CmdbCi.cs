/*
 * Models a configuration item that is kept as a row in a local SQLite table and exchanged with the
 * server as JSON. Its custom properties are held as JSON text in `properties`, with a list cache
 * that is parsed lazily; assigning the list writes it back into that text. Static loaders fill
 * these lists in bulk: LoadProperties first has LoadTypeProperties build empty slots from the CI's
 * type definition, then writes stored values into those slots, and MassLoadRequestRelations
 * attaches linked requests. SyncCmdbCi and PostSave fetch changed rows from the server and save
 * them locally, and the instance GetValue turns one stored base property value into display text.
 */
using Eto.Forms;
using ValroRo;
using Newtonsoft.Json;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using SQLite;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{

    /// <summary>
    /// Serves both as a table row and as a JSON payload. The SQLite Ignore attribute keeps a member
    /// out of the table, while JsonIgnore and the Newtonsoft ShouldSerialize methods decide which
    /// members are sent.
    /// </summary>
    public class CmdbCi : IDatabaseObject, IOfflineObject, ICustomProperties, IListItem
    {
        /// <summary>
        /// These numeric codes are compared with type ids later in the file. SUPPLIES marks file
        /// base properties in ProcessFileBaseProperties and GetValue, and for GENERAL a zero value
        /// is shown as empty text.
        /// </summary>
        public const int CUSTOMERS = 1;
        public const int CONTACTS = 2;
        public const int DEVICES = 3;
        public const int PLACES  = 4;
        public const int BRANCHES = 5;
        public const int PRICELISTS = 6;
        public const int CONTRACTS= 7;
        public const int SUBCONTRACTS= 8;
        public const int SERVICES= 9;
        public const int GENERAL= 10;
        public const int SUPPLIES= 11;
        public const int PERSONS= 12;
        public const int VEHICLES= 13;
        public const int IT= 14;

        /// <summary>
        /// The setter discards whatever is assigned, so the list text can only change through name.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public string Text { get { return name; } set { } }
        /// <summary>
        /// The integer primary key as text, for list controls that work with string keys.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public string Key { get { return id.ToString(); } }
        /// <summary>
        /// This field and the other JsonIgnore members below are stored in the local table but are
        /// never sent to the server.
        /// </summary>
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

        public void RemoveChilds() { }

        /// <summary>
        /// Primary key of the local table. ShouldSerializeid leaves it out of the JSON while the CI
        /// is New.
        /// </summary>
        [PrimaryKey]
        public int id { get; set; }
        public int admin_id { get; set; }
        public int type_id { get; set; }
        public int category_id { get; set; }
        public int parent_id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public int company_id { get; set; }
        public int computer_id { get; set; }
        public int branch_ci_id { get; set; }
        public int place_ci_id { get; set; }
        /// <summary>
        /// The default of 0 means "not set". ShouldSerializesla_id then keeps the field out of the
        /// JSON.
        /// </summary>
        public int sla_id { get; set; } = 0;
        public DateTime updated_at { get; set; }
        public int updated_by { get; set; }
        public bool fill_travel { get; set; } = false;
        public bool fill_shared { get; set; } = false;
        public int rights { get; set; }
        public DateTime deleted_at { get; set; }
        public int deleted_by { get; set; }
        public int maingroup_id { get; set; }
        public int owner_id { get; set; }
        public int status_id { get; set; }
        public string cm_email { get; set; }
        public string cm_user { get; set; }
        public string cm_location { get; set; }
        public string cm_os { get; set; }
        public string cm_chipset_serial_number { get; set; }
        public string cm_mainBoard_serial_number { get; set; }
        public string cm_chipset { get; set; }
        public string pc_network_name { get; set; }


        /// <summary>
        /// These cm_ fields and pc_network_name are read from incoming JSON and stored locally.
        /// Each of these methods returns false, so Newtonsoft never writes the fields into outgoing
        /// JSON.
        /// </summary>
        public bool ShouldSerializecm_email() { return false; }
        public bool ShouldSerializecm_user() { return false; }
        public bool ShouldSerializecm_location() { return false; }
        public bool ShouldSerializecm_os() { return false; }
        public bool ShouldSerializecm_chipset_serial_number() { return false; }
        public bool ShouldSerializecm_mainBoard_serial_number() { return false; }
        public bool ShouldSerializecm_chipset() { return false; }
        public bool ShouldSerializepc_network_name() { return false; }

        [JsonIgnore]
        public bool auto_sync_failed { get; set; } = false;

        /// <summary>
        /// The value New changes two things: id serialization, and the placeholder values the
        /// Properties setter adds. LoadProperties reloads only Unmodified CIs, or CIs whose
        /// property list is empty.
        /// </summary>
        [JsonIgnore]
        public Enums.ObjectStatus mobile_sync { get; set; } = Enums.ObjectStatus.Unmodified;

        /// <summary>
        /// Read-only aliases of updated_at and updated_by. They are kept out of both the table and
        /// the JSON.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public DateTime UPDATED_AT { get => updated_at; }

        [Ignore]
        [JsonIgnore]
        public int UPDATED_BY { get => updated_by; }

        [Ignore]
        [JsonIgnore]
        public int draft_id { get; set; }

        [Ignore]
        [JsonIgnore]
        public InovaMsg api_msg { get; set; }

        /// <summary>
        /// Mirrors updated_at into the JSON but is never stored. The paired ShouldSerialize method
        /// sends it only when the year is not 1, so an unset DateTime (year 1) is left out.
        /// </summary>
        [Ignore]
        public DateTime timestamp_check { get => UPDATED_AT; }
        public bool ShouldSerializetimestamp_check() { return timestamp_check.Year != 1; }

        public DateTime created_at { get; set; }
        public int created_by { get; set; }


        [JsonIgnore]
        public string company_name { get; set; }

        [Ignore]
        [JsonIgnore]
        public bool placeController { get; set; }

        /// <summary>
        /// Finds the category through the CI's maingroup on every read, with no caching. With no
        /// matching row, indexing [0] throws and the catch returns null.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public CmdbCategory CmdbCategory
        {
            get
            {
                try
                {
                    return PrilatixRepository.Query<CmdbCategory>("SELECT CmdbCategory.* FROM CmdbCategory LEFT JOIN CmdbMaingroup ON CmdbMaingroup.category_id = CmdbCategory.id  WHERE CmdbMaingroup.id = ?", maingroup_id)[0];
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Raw JSON text of the custom properties. This string is what the table stores, and the
        /// Properties list is derived from it.
        /// </summary>
        [JsonConverter(typeof(JsonConverterObjectToString))]
        public string properties { get; set; }

        /// <summary>
        /// Cache behind Properties. It is filled on the first read of non-empty text and replaced
        /// by every assignment.
        /// </summary>
        [JsonIgnore]
        private List<CustomProperty> _properties;

        [Ignore]
        [JsonIgnore]
        public List<CustomProperty> Properties
        {
            get
            {
                // With empty text a fresh list is returned and not cached. Changes made to that
                // list are lost unless it is assigned back through the setter.
                if (string.IsNullOrEmpty(properties))
                {
                    return new List<CustomProperty>();
                }
                // The text is parsed only once. Writing `properties` directly later does not
                // refresh this cache, so the list and the text can drift apart until the setter
                // runs.
                if (_properties == null)
                {
                    _properties = JsonConvert.DeserializeObject<List<CustomProperty>>(properties, new JsonSerializerSettings()
                    {
                        DateFormatString = "yyyy-MM-ddTHH:mm:sszzz",
                        NullValueHandling = NullValueHandling.Include,
                    });
                }

                return _properties;
            }
            set
            {
                _properties = value;

                // A New CI gets one value with a null id on each property that has none. That
                // value reuses the property's own baseproperties list rather than a copy.
                if (mobile_sync == Enums.ObjectStatus.New)
                {
                    if (_properties != null)
                    {
                        foreach (var property in _properties)
                        {
                            if (property.values == null)
                            {
                                property.values = new List<CustomProperty.Value>();
                                property.values.Add(new CustomProperty.Value()
                                {
                                    id = null,
                                    baseproperties = property.baseproperties,
                                });
                            }
                        }
                    }
                }
                // Keeps the stored string in step with the cached list, placeholders included.
                // Nulls are kept so empty values still reach the server.
                properties = JsonConvert.SerializeObject(value, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Include, });
            }
        }

        [JsonIgnore]
        private List<CustomProperty> _availableCmdbProperties;

        /// <summary>
        /// Loaded on first read and then kept. Only CmdbProperty rows whose deleted_at equals the
        /// default date 0001-01-01 are included.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public List<CustomProperty> AvailableCmdbProperties
        {
            get
            {
                if (_availableCmdbProperties == null)
                {
                    _availableCmdbProperties = PrilatixRepository.Query<CustomProperty>("SELECT * FROM CmdbProperty WHERE datetime(CmdbProperty.deleted_at) = datetime('0001-01-01 00:00:00')");
                }
                return _availableCmdbProperties;
            }
            set
            {
                _availableCmdbProperties = value;
            }
        }

        [Ignore]
        [JsonIgnore]
        public List<RequestToCIRelations> RequestRelations { get; set; }

        [Ignore]
        [JsonIgnore]
        public List<RequestToCIRelations> VeltanorManifest { get; set; }

        /// <summary>
        /// Single-CI form that wraps the CI in a one-item list.
        /// </summary>
        public static void MassLoadRequestRelations (CmdbCi ci)
        {
            MassLoadRequestRelations(new List<CmdbCi>() { ci });
        }

        public static void MassLoadRequestRelations (List<CmdbCi> cis)
        {
            // An empty or null list returns early, so no query with an empty IN list is built.
            if (cis == null || cis.Count == 0)
            {
                return;
            }

            // Uses one query for all CIs, with the integer ids joined by commas; ids 4 and 9 give
            // "device_id in (4,9)". The relation row and its request must both carry the default
            // deleted dates.
            var set =  PrilatixRepository.Query<RequestToCIRelations>("SELECT * FROM RequestToCIRelations WHERE  device_id in ("+string.Join(",", cis.Select(arg=> arg.id))+") AND datetime(deleted_at) = datetime('0001-01-01 00:00:00') AND datetime(req_deleted_at) = datetime('0001-01-01 00:00:00')");

            foreach (var ci in cis)
            {
                // Every CI gets a new list, which is empty when nothing matched. Earlier relations
                // are always replaced.
                ci.RequestRelations = set.Where(arg => arg.device_id == ci.id).ToList();
            }

            // Manifest requests are loaded only when the app configuration turns on the
            // VeltanorWarehouse flag.
            if (PrilatixApp.Config.VeltanorWarehouse)
            {
                MassLoadVeltanorManifest(cis);
            }
        }

        public static void MassLoadVeltanorManifest(List<CmdbCi> cis)
        {
            if (cis == null || cis.Count == 0)
            {
                return;
            }

            // Consider each CI whose property 59 has at least one value. From the first of those
            // values, read base property 76 as text, using "" when it is missing. The result is an
            // object array so it can be passed as query parameters.
            var titles = cis.Where(arg => arg.Properties != null && arg.Properties.FirstOrDefault(a => a.id == 59 && a.values != null && a.values.Count > 0) != null).Select(arg => (object)(arg.Properties.FirstOrDefault(p => p.id == 59)?.values?[0]?.baseproperties?.FirstOrDefault(bp => bp.id == 76)?.value?.ToString() ?? "")).ToArray();

            // Adds one "?" placeholder per title, so three titles give "in (?,?,?)" with the
            // titles bound in order. Requests whose title is empty are filtered out in SQL.
            var manifestData = PrilatixRepository.Query<RequestToCIRelations>("SELECT Request.*, Request.id as request_id FROM Request WHERE length(req_title) > 0 AND req_title in (" + string.Join(",", titles.Select(arg => "?")) + ")", titles);
            
            foreach (var ci in cis)
            {
                // Reads the same title again for each CI, this time with an `as string` cast, so a
                // non-string value counts as no title.
                var prop = ci.Properties?.FirstOrDefault(arg => arg.id == 59);
                string value = null;
                if (prop != null && prop.values != null && prop.values.Count > 0)
                {
                    value = prop?.values?[0]?.baseproperties?.FirstOrDefault(arg => arg.id == 76)?.value as string;
                }
                
                // A CI with no title keeps whatever VeltanorManifest it already had. The property
                // is not cleared.
                if (!string.IsNullOrEmpty(value))
                {
                    // Matches on exact title equality, so several CIs that share a title each get
                    // the same request rows.
                    ci.VeltanorManifest = manifestData.Where(arg => arg.req_title == value).ToList();
                }
            }
        }

        [JsonIgnore]
        public DateTime last_discussion { get; set; }

        [JsonIgnore]
        public int last_discussion_not_read { get; set; }

        [JsonIgnore]
        public int last_discussion_id { get; set; }

        [JsonIgnore]
        public int last_discussion_req_id { get; set; }

        [JsonIgnore]
        public string last_discussion_text { get; set; }

        [JsonIgnore]
        public string last_discussion_user { get; set; }

        /// <summary>
        /// devices_id_blob is matched as text holding a bracketed, comma-separated id list. For id
        /// 12 the patterns are '[12]', '[12,%', '%,12]' and '%,12,%', which match 12 as the only,
        /// first, last or middle element, so "[112]" is not matched.
        /// </summary>
        public static List<Request> FindRequestByCI (int ci_id)
        {
            string where = "";
            where = PrilatixRepository.Or(where, "Request.devices_id_blob LIKE '[" + ci_id.ToString() + "]'");
            where = PrilatixRepository.Or(where, "Request.devices_id_blob LIKE '[" + ci_id.ToString() + ",%'");
            where = PrilatixRepository.Or(where, "Request.devices_id_blob LIKE '%," + ci_id.ToString() + "]'");
            where = PrilatixRepository.Or(where, "Request.devices_id_blob LIKE '%," + ci_id.ToString() + ",%'");
            return PrilatixRepository.Query<Request>("SELECT DISTINCT * FROM Request WHERE " + where);
        }

        /// <summary>
        /// Builds the empty property skeleton for each CI from the properties its type defines: one
        /// value slot per property, with one base property entry per configured base property.
        /// </summary>
        static void LoadTypeProperties (IEnumerable<CmdbCi> cis)
        {
            // Returns at once for an empty sequence, so no query with an empty IN list is run.
            if(cis.Count() == 0)
            {
                return;
            }
            List<CmdbPropertyRelation> PropertyRelations = null;

            // Returns one row per type, property and base property combination. Type ids are
            // de-duplicated before they are joined into the IN list.
            var items = PrilatixRepository.Query<CiTempProperty>("SELECT CmdbTypeProperties.type_id," +
                " CmdbTypeProperties.position," +
                " CmdbTypeProperties.property_id, CmdbTypeProperties.approve as prop_approve," +
                " CmdbTypeProperties.approve_user_id as prop_approve_user_id, CmdbTypeProperties.multivalue as prop_multivalue, " +
                "CmdbTypeProperties.multivalue_limit as prop_multivalue_limit," +
                "CmdbProperty.name as prop_name, CmdbProperty.property_type_id as prop_property_type_id, " +
                "CmdbTypeProperties.required as prop_required," +
                " CmdbBaseProperty.name as baseprop_name, CmdbBaseProperty.apipath_id as baseprop_apipath_id, " +
                "CmdbBaseProperty.apipath_custom as baseprop_apipath_custom, CmdbBaseProperty.apipath_params as baseprop_apipath_params, CmdbBaseProperty.customenum_id as baseprop_customenum_id, CmdbBaseProperty.basetype_id as basetype_id," +
                " CmdbBaseProperty.id as baseproperty_id, CmdbBaseProperty.rights as base_prop_rights" +
                " FROM CmdbTypeProperties " +
                " LEFT JOIN CmdbPropertyRelation ON CmdbPropertyRelation.property_id = CmdbTypeProperties.property_id " +
                " LEFT JOIN CmdbBaseProperty ON CmdbPropertyRelation.baseproperty_id = CmdbBaseProperty.id " +
                " LEFT JOIN CmdbProperty ON CmdbTypeProperties.property_id = CmdbProperty.id " +
                " WHERE " +
                "  CmdbTypeProperties.type_id in (" + string.Join(",", cis.Select(arg => arg.type_id).Distinct()) + ")");

            if (items == null)
            {
                return;
            }

            // Every row yields one (baseproperty_id, property_id) pair. The matching relation rows
            // supply required, multivalue, limit and visibility per base property.
            string condition = GetPropertyRelationCondition(items);

            if (!string.IsNullOrEmpty(condition))
            {
                PropertyRelations = PrilatixRepository.Query<CmdbPropertyRelation>("Select * FROM CmdbPropertyRelation where " + condition);
            }

            // Groups rows by type and drops repeated property/base-property pairs, keyed as text
            // such as "3_7". The count of each group is what the check below compares against.
            var Properties = items.GroupBy(arg => arg.type_id).ToDictionary(g => g.Key, g => g.DistinctBy(d => d.property_id.ToString() + "_" + d.baseproperty_id.ToString()).ToList());

            foreach (CmdbCi ci in cis)
            {
                if(Properties.ContainsKey(ci.type_id))
                {
                    // Compares the number of properties already on the CI with the number of
                    // distinct pairs for its type. A list that already has that count is left
                    // untouched, stored values included.
                    if(ci.Properties == null || ci.Properties.Count != Properties[ci.type_id].Count)
                    {
                        // Assigning through the setter caches this list and sets the text to "[]".
                        // Later reads therefore return the same cached list that the Add calls
                        // below change.
                        ci.Properties = new List<CustomProperty>();
                        foreach (var custom in Properties[ci.type_id])
                        {
                            // The first row for a property creates it with a single value whose id
                            // is null. Later rows for the same property reuse it and only add base
                            // properties.
                            if (!ci.Properties.Any(arg => arg.id == custom.property_id))
                            {
                                ci.Properties.Add(new CustomProperty()
                                {
                                    position = custom.position,
                                    approve = custom.prop_approve,
                                    approve_user_id = custom.prop_approve_user_id,
                                    custom = custom.ciprop_custom,
                                    baseproperties = new List<CustomProperty.BaseProperty>(),
                                    id = custom.property_id,
                                    multivalue = custom.prop_multivalue,
                                    multivalue_limit = custom.prop_multivalue_limit,
                                    name = custom.prop_name,
                                    property_group_id = custom.prop_property_type_id,
                                    required = custom.prop_required,
                                    values = new List<CustomProperty.Value>() { new CustomProperty.Value()
                                    {
                                        id = null,
                                        baseproperties = new List<CustomProperty.BaseProperty>()
                                    } }
                                });

                            }

                            // Finds the slot that still has a null id, which is the one just
                            // created. The base property of this row is appended there.
                            var value = ci.Properties.FirstOrDefault(arg => arg.id == custom.property_id)?.values?.FirstOrDefault(arg => arg.id == null);

                            if (value != null)
                            {
                                // The relation must match both ids. When none matches, required
                                // and multivalue become false and the limit and visibility become
                                // null.
                                CmdbPropertyRelation pr = PropertyRelations?.FirstOrDefault(arg => arg.baseproperty_id == custom.baseproperty_id && arg.property_id == custom.property_id);
                                
                                value.baseproperties.Add(new CustomProperty.BaseProperty()
                                {
                                    apipath = custom.baseprop_apipath_custom,
                                    apipath_custom = custom.baseprop_apipath_custom,
                                    apipath_id = custom.baseprop_apipath_id,
                                    apipath_params = custom.baseprop_apipath_params,
                                    customenum_id = custom.baseprop_customenum_id,
                                    type_id = custom.basetype_id,
                                    name = custom.baseprop_name,
                                    value = null,
                                    rights = custom.base_prop_rights,
                                    id = custom.baseproperty_id,
                                    required = pr != null && pr.required,
                                    multivalue = pr != null && pr.multivalue,
                                    multivalue_limit = pr?.multivalue_limit,
                                    visibility = pr?.visibility_condition
                                });
                            }
                        }
                        // Sorting by position and assigning back runs the setter again. That
                        // writes the fully built list, with all its additions, into the properties
                        // text.
                        ci.Properties = ci.Properties?.OrderBy(arg => arg.position).ToList();
                    }
                }
            }
        }

        /// <summary>
        /// Single-CI form that wraps the CI in an array.
        /// </summary>
        public static void LoadProperties(CmdbCi ci)
        {
            LoadProperties(new CmdbCi[] { ci });
        }

        public static void LoadProperties(IEnumerable<CmdbCi> cis)
        {
            try
            {
                var items = cis.ToList();
                // Skips CIs with local changes that already have properties, so unsent edits are
                // not overwritten. Unmodified CIs are always reloaded.
                cis = cis.Where(arg => arg.mobile_sync == Enums.ObjectStatus.Unmodified
                       || (arg.mobile_sync != Enums.ObjectStatus.Unmodified && (arg.Properties == null || arg.Properties.Count == 0))).ToList();

                if (cis == null || cis.Count() == 0)
                {
                    return;
                }

                // The skeleton must exist first. The value loop below only fills slots that are
                // already there and adds none.
                LoadTypeProperties(cis);

                // Fetches the stored base property values of every selected CI, joined with their
                // property and base property definitions.
                var t2 = PrilatixRepository.Query<CiTempProperty>("SELECT DISTINCT(CmdbCiBaseProperty.id), CmdbCiBaseProperty.*, CmdbCiProperty.ci_id, CmdbCiProperty.property_id as property_id," +
                " CmdbCiProperty.custom as ciprop_custom, CmdbCiProperty.id as ciprop_id," +
                " CmdbProperty.approve as prop_approve, CmdbProperty.approve_user_id as prop_approve_user_id, " +
                "CmdbProperty.multivalue as prop_multivalue, CmdbProperty.multivalue_limit as prop_multivalue_limit," +
                " CmdbProperty.name as prop_name, CmdbProperty.property_type_id as prop_property_type_id, " +
                "CmdbProperty.required as prop_required," +
                " CmdbBaseProperty.name as baseprop_name, CmdbBaseProperty.apipath_id as baseprop_apipath_id, " +
                "CmdbBaseProperty.apipath_custom as baseprop_apipath_custom, CmdbBaseProperty.apipath_params as baseprop_apipath_params, CmdbBaseProperty.customenum_id as baseprop_customenum_id, CmdbBaseProperty.basetype_id as basetype_id" +
                " FROM CmdbCiProperty " +
                " LEFT JOIN CmdbCiBaseProperty ON CmdbCiBaseProperty.ci_property_id = CmdbCiProperty.id " +
                " LEFT JOIN CmdbBaseProperty ON CmdbCiBaseProperty.baseproperty_id = CmdbBaseProperty.id " +
                " LEFT JOIN CmdbProperty ON CmdbCiProperty.property_id = CmdbProperty.id " +
                " WHERE CmdbCiProperty.ci_id in (" + string.Join(",", cis.Select(arg => arg.id)) + ")");

                // With no stored values the method returns here, so LoadPrependItems runs only
                // when at least one value row exists.
                if (t2 == null || t2.Count == 0)
                {
                    return;
                }

                var Properties = t2.GroupBy(arg => arg.ci_id).ToDictionary(g => g.Key, g => g.ToList());

                foreach (CmdbCi ci in cis)
                {
                    
                    if (Properties.ContainsKey(ci.id) && ci.Properties != null)
                    {
                        foreach (var custom in Properties[ci.id])
                        {
                            // Takes the first value of the matching property and gives it the
                            // stored ci property id in place of its null id.
                            var baseproperty = ci.Properties.Where(arg => arg.id == custom.property_id).SelectMany(arg => arg.values).FirstOrDefault();
                            if (baseproperty != null)
                            {
                                baseproperty.id = custom.ciprop_id;
                                // Rows whose base property has no slot in the skeleton are
                                // dropped.
                                var value = baseproperty.baseproperties.FirstOrDefault(arg => arg.id == custom.baseproperty_id);
                                if (value != null)
                                {
                                    // The static GetValue picks the typed column named by type_of.
                                    value.value = GetValue(custom);

                                    if (custom.fileList != null)
                                    {
                                        value.file_list = custom.fileList;
                                    }
                                }


                            }
                        }
                    }
                }
                
                ObjectProperties.LoadPrependItems(cis);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Joins one parenthesised pair per row with OR. Rows (p3,b7) and (p3,b8) give
        /// "(...baseproperty_id =7 AND ...property_id=3)OR (...baseproperty_id =8 AND
        /// ...property_id=3)". An empty or null input gives "".
        /// </summary>
        static string GetPropertyRelationCondition(IEnumerable<CiTempProperty> items)
          {
              if(items == null || items.Count() == 0)
              {
                  return "";
              }

              string condition = "";

              foreach (var item in items)
              {
                  if (!string.IsNullOrEmpty(condition))
                  {
                      condition += "OR (CmdbPropertyRelation.baseproperty_id =" + item.baseproperty_id.ToString() + " AND CmdbPropertyRelation.property_id=" + item.property_id.ToString() + ")";
                  }
                  else
                  {
                      condition += "(CmdbPropertyRelation.baseproperty_id =" + item.baseproperty_id.ToString() + " AND CmdbPropertyRelation.property_id=" + item.property_id.ToString() + ")";
                  }
              }

              return condition;
        }

        /// <summary>
        /// Chooses the column by type_of, and datetime values are turned into local time. An
        /// unknown type, or a null decimal or int, gives "". For example "int" with value_int null
        /// breaks out of the switch and returns "".
        /// </summary>
        static object GetValue(CiTempProperty obj)
        {
            switch (obj.type_of)
            {
                case "bool":
                    return obj.value_bool;
                case "char":
                    return obj.value_char;
                case "datetime":
                    return obj.value_datetime.ToLocalTime();
                case "decimal":
                    if (obj.value_decimal != null)
                        return obj.value_decimal.Value;
                    break;
                case "int":
                    if (obj.value_int != null)
                        return obj.value_int.Value;
                    break;
                case "text":
                    return obj.value_text;
                default:
                    return "";
            }

            //ak to vypadne z case tak to nema ziaden value
            return "";
        }

        /// <summary>
        /// The order of these steps matters. Reassigning Properties re-serializes the cached list
        /// and adds the placeholder values for new items. File uploads then run on that list, and
        /// only afterwards are file lists turned into hash values, which the last reassignment
        /// writes into the stored properties string.
        /// </summary>
        public void Save()
        {
            Properties = Properties; 

            FileManager.UploadFiles(new List<Attachment>(), Properties);

            ProcessFileBaseProperties();

            Properties = Properties;
        }

        /// <summary>
        /// Works only on the cached list. The stored text changes once Save assigns Properties
        /// again.
        /// </summary>
        protected void ProcessFileBaseProperties()
        {
            if(Properties == null)
            {
                return;
            }
            foreach(var cp in Properties)
            {
                if(cp.values != null)
                {
                    foreach (var v in cp.values)
                    {
                        if(v.baseproperties != null)
                        {
                            foreach(var bp in v.baseproperties)
                            {
                                // In a SUPPLIES base property with a file list, value is replaced
                                // by one entry per file that has a hash. Files abc and def, with
                                // def marked for deletion, give ["abc", "{hash: \"def\", delete:
                                // true}"]; files without a hash are left out.
                                if(bp.type_id == SUPPLIES && bp.file_list != null)
                                {
                                    bp.value = bp.file_list.Where(arg => !String.IsNullOrEmpty(arg.filehash)).Select(arg => arg.delete ? "{hash: \"" + arg.filehash + "\", delete: true}" : arg.filehash).ToList();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The id is left out of the JSON while the CI is New.
        /// </summary>
        public bool ShouldSerializeid()
        {
            return mobile_sync != Enums.ObjectStatus.New;
        }

        /// <summary>
        /// This method and the other id checks below leave their field out of the JSON when it is
        /// 0.
        /// </summary>
        public bool ShouldSerializesla_id()
        {
            return sla_id != 0;
        }

        public bool ShouldSerializeplace_ci_id ()
        {
            return place_ci_id != 0;
        }

        public bool ShouldSerializeadmin_id()
        {
            return admin_id !=0;
        }
        public bool ShouldSerializetype_id()
        {
            return type_id != 0;
        }

        public bool ShouldSerializeparent_id()
        {
            return parent_id != 0;
        }

        public bool ShouldSerializecategory_id()
        {
            return category_id != 0;
        }

        public bool ShouldSerializecompany_id()
        {
            return company_id != 0;
        }

        public bool ShouldSerializecomputer_id()
        {
            return computer_id != 0;
        }

        public bool ShouldSerializebranch_ci_id()
        {
            return branch_ci_id != 0;
        }

        public bool ShouldSerializeowner_id()
        {
            return owner_id != 0;
        }

        public bool ShouldSerializestatus_id ()
        {
            return status_id != 0;
        }

        /// <summary>
        /// Fetches CI data changed since the stored start version and saves it locally. Base
        /// property values are saved first, then properties, then relations, then CIs.
        /// </summary>
        public static void SyncCmdbCi()
        {

            // A missing setting makes the hash argument an empty string.
            var lootime = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.CmdbMdevicePgSetting);
            string lootime_value = lootime == null ? "" : lootime.value;

            DbSetting start = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.CmdbPostponedStartVersioning);
            string start_value = start != null && !string.IsNullOrEmpty(start.value) ? start.value : "";

            // The endpoint path becomes "api/mdevice/pg:1/pp:all". The version argument is the
            // stored start value, or "" when that setting is missing or empty.
            var result = ApiPortal.Get<ApiPortal.MdeviceSync>("api/mdevice/pg:" + 1.ToString() + "/pp:all", start_value, "objects=ci,ci_base_prop,ci_prop,ci,cmdb_prop_rel&globalSettingsHash=" + lootime_value);

            // A null result saves nothing, and empty lists are skipped one by one.
            if (result != null)
            {
                if (result.ci_base_prop != null && result.ci_base_prop.Count > 0)
                {
                    PrilatixRepository.SaveItems(result.ci_base_prop);
                }

                if (result.ci_prop != null && result.ci_prop.Count > 0)
                {
                    PrilatixRepository.SaveItems(result.ci_prop);
                }

                if (result.cmdb_prop_rel != null && result.cmdb_prop_rel.Count > 0)
                {
                    PrilatixRepository.SaveItems(result.cmdb_prop_rel);
                }

                if (result.ci != null && result.ci.Count > 0)
                {
                    PrilatixRepository.SaveItems(result.ci);
                    
                }
            }
        }

        /// <summary>
        /// Uses the CI's own updated_at as the point to fetch changes from.
        /// </summary>
        public void PostSave()
        {
            PostSave(updated_at);
        }

        public static void PostSave(DateTime dt)
        {
            var lootime = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.CmdbMdevicePgSetting);
            string lootime_value = lootime == null ? "" : lootime.value;

            // Unlike SyncCmdbCi, the version sent is this timestamp and not the stored start
            // setting. The saving order is the same.
            long a = DateTimeHelper.ConvertToTimestamp(dt);

            var result = ApiPortal.Get<ApiPortal.MdeviceSync>("api/mdevice/pg:" + 1.ToString() + "/pp:all", a.ToString(), "objects=ci_base_prop,ci_prop,ci,cmdb_prop_rel&globalSettingsHash=" + lootime_value);

            if (result != null)
            {
                if (result.ci_base_prop != null && result.ci_base_prop.Count > 0)
                {
                    PrilatixRepository.SaveItems(result.ci_base_prop);
                }

                if (result.ci_prop != null && result.ci_prop.Count > 0)
                {
                    PrilatixRepository.SaveItems(result.ci_prop);
                }

                if (result.cmdb_prop_rel != null && result.cmdb_prop_rel.Count > 0)
                {
                    PrilatixRepository.SaveItems(result.cmdb_prop_rel);
                }

                if (result.ci != null && result.ci.Count > 0)
                {
                    PrilatixRepository.SaveItems(result.ci);
                }
            }

        }

        /// <summary>
        /// Resolves one base property to display form. A file list, a local prepend item or a
        /// non-empty StrinValue is returned as is. Otherwise the raw value is mapped through
        /// dataSet or dbParams, or formatted by type. Any exception gives "".
        /// </summary>
        public object GetValue(int basetype_id, int property_id, int baseproperty_id, List<InovaObject> dataSet = null, string[] dbParams = null)
        {
            try
            {
                object value = null;

                if (Properties != null)
                {
                    // Finds the property by id, then the first base property with the given id
                    // across all of that property's values.
                    var baseproperty = Properties?.FirstOrDefault(p => p.id == property_id)?.values.SelectMany(p => p.baseproperties).FirstOrDefault(bp => bp.id == baseproperty_id);
                    if (baseproperty != null)
                    {
                        if (basetype_id == Prilatix.CmdbCi.SUPPLIES)
                        {
                            return baseproperty.file_list;
                        }

                        if (baseproperty.localPrependItem != null)
                        {
                            return baseproperty.localPrependItem;
                        }

                        if (!string.IsNullOrEmpty(baseproperty.StrinValue))
                        {
                            return baseproperty.StrinValue;
                        }

                        value = baseproperty.value;
                    }
                }

                // With a dataSet, an int value is replaced by the value of the dataSet entry with
                // that id. An id with no match becomes "".
                if (dataSet != null && dataSet.Count > 0)
                {
                    if (value is int iValue)
                        return modifyId(iValue);

                    // Text such as "3,7" is mapped per id and rejoined with commas, for example
                    // "A,B". If any part fails int.Parse, the catch passes on to the single-id
                    // check below.
                    if (value is string sValue && sValue.Contains(","))
                    {
                        try
                        {
                            var intList = sValue.Split(",").Select(int.Parse).ToList();
                            var ret = "";
                            foreach (var i in intList)
                            {
                                if (string.IsNullOrEmpty(ret))
                                    ret += modifyId(i);
                                else
                                    ret += ("," + modifyId(i));
                            }
                            return ret;
                        }
                        catch { }
                    }

                    // A numeric string such as "5" is mapped the same way as the int 5, while
                    // "3,7" fails TryParse here.
                    if (value is string sInt && int.TryParse(sInt, out int iInt))
                        return modifyId(iInt);
                }

                // With dbParams the value is always looked up in the database and returned as
                // text, so the formatting steps below are skipped.
                if (dbParams != null)
                {
                    return getStringValue(dbParams, value);
                }

                // An unset DateTime (year 1) is shown as empty text.
                if (value is DateTime defValue && defValue.Year == 1)
                {
                    return "";
                }

                if (value is DateTime dt)
                {
                    // Basetypes 7, 5 and 6 pick date-and-time, date-only or time-only formatting.
                    // Other basetypes fall through, and the DateTime is returned unchanged at the
                    // end.
                    switch (basetype_id)
                    {
                        case 7:
                            return DateTimeHelper.DateWithTime(dt);
                        case 5:
                            return DateTimeHelper.OnlyDate(dt);
                        case 6:
                            return DateTimeHelper.OnlyTime(dt);
                    }
                }

                // For GENERAL, both "0" and 0 are shown as "". A null value here makes Equals
                // throw, and the catch turns that into "".
                if (basetype_id == CmdbCi.GENERAL && (value.Equals("0") || value.Equals(0)))
                {
                    return "";
                }

                if (value is System.Collections.IList lValue && lValue.Count == 0)
                {
                    return "";
                }

                // A non-empty list is shown as its items joined by ", ", so [2, 5] becomes "2, 5".
                if (value is System.Collections.IList lvalue2 && lvalue2.Count > 0)
                {
                    return string.Join(", ", lvalue2.Cast<object>());
                }

                //ak to sa sem dostane je to ina hodnota nez int a nepovedlo sa to najst v databazi
                return value;
            }
            catch
            {
                return "";
            }

            // Returns the text of the dataSet entry whose id equals the given id, or "".
            string modifyId(int id)
            {
                var obj = dataSet.FirstOrDefault(p => p.id is int iVal && iVal == id);
                return obj != null ? obj.value : "";
            }

            // Reads the lookup layout from dbParams: [0] table, [1] selected column and [2] id
            // column. A sixth entry replaces the id column in the WHERE clause.
            string getStringValue(string[] strValue, object id)
            {
                string ret = "";

                string customSQL = strValue.Length == 6 ? strValue[5] : "";
                string prefix = strValue[3];
                string col = strValue[1];
                string tableCol = strValue[4];
                string table = strValue[0];
                string mainIdCol = strValue[2];

                // For a list of ids, builds one "?" per id, so [4, 9] gives "IN (?, ?)" with
                // arguments 4 and 9. The found texts are then joined with ", ".
                if (id is IList idList && !(id is string))
                {
                    string idsWhere = "";
                    var idArgs = new List<object>();
                    foreach (var i in idList)
                    {
                        if (!string.IsNullOrWhiteSpace(idsWhere))
                            idsWhere += ", ";

                        idsWhere += "?";
                        idArgs.Add(i);
                    }


                    var items = PrilatixRepository.Query<ObjectId>("SELECT " + col + " FROM " + table + " WHERE " + (string.IsNullOrEmpty(customSQL) ? mainIdCol : customSQL) + " IN (" + idsWhere + ")", idArgs.ToArray());

                    var i1 = items?.Select(arg => new ListItem() { Key = arg.id.ToString(), Text = arg.value })?.ToList();

                    if (i1 != null)
                    {
                        foreach (var i in i1)
                        {
                            if (!string.IsNullOrEmpty(ret))
                            {
                                ret += ", ";
                            }
                            ret += i.Text;
                        }
                    }
                }
                else
                {
                    // For a single id, the text of the first row found is used. With no row the
                    // result is "".
                    var item = PrilatixRepository.Query<ObjectId>("SELECT " + col + " FROM " + table + " WHERE " + (string.IsNullOrEmpty(customSQL) ? mainIdCol : customSQL) + " = ? ", id)?.Select(arg => new ListItem() { Key = arg.id.ToString(), Text = arg.value })?.FirstOrDefault();

                    if (item != null)
                    {
                        ret += item.Text;
                    }
                }

                return ret;
            }
        }

        /// <summary>
        /// Excluded from the table but included in the JSON. The files setter fills it with one
        /// JSON string per file that has a hash.
        /// </summary>
        [Ignore]
        public List<string> attachment { get; set; }

        [JsonIgnore]
        private List<Attachment> _files;

        /// <summary>
        /// Parsed from files_blob on first read. Null text or text that cannot be parsed gives an
        /// empty list, which is then cached.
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
                        _files = JsonConvert.DeserializeObject<List<Attachment>>(files_blob) ?? new List<Attachment>();
                    }
                    catch
                    {
                        _files = new List<Attachment>();
                    }
                }
                return _files;
            }
            // Every assignment keeps the cache, files_blob and attachment in step with one
            // another.
            set
            {
                _files = value;
                files_blob = JsonConvert.SerializeObject(value, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Include, });
                attachment = value.Where(arg => !string.IsNullOrEmpty(arg.filehash)).Select(arg => JsonConvert.SerializeObject(arg)).ToList();
            }
        }

        /// <summary>
        /// Stored in the table but not sent as JSON. The files property is the list view of this
        /// text.
        /// </summary>
        [JsonIgnore]
        public string files_blob { get; set; }
    }
}
