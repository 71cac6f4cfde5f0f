/*
 * Maps a company record for both the local SQLite store and the JSON API, keeping searchable
 * derived columns in step with the values the API sends. Setting the name or city through
 * NormalizedName or NormalizedCity also fills a diacritic-free indexed column, and setting
 * categorizations or tags also rebuilds a semicolon-delimited column for each. Save re-runs those
 * setters, hands files to FileManager and blanks the shipping and invoice address blocks when
 * their flags are off. Static helpers query local users linked to a company, optionally filtered
 * by a role test, and replace groups that pass the test with their members. UserGroup maps rows
 * linking a group id to a user id.
 */
using RestSharp.Deserializers;
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Newtonsoft.Json;
using SQLite;
using ValroRo;
using RestSharp;

namespace Prilatix
{
    public class Company : BaseProperties, IDatabaseObject, IOfflineObject, IListItem
    {
        /// <summary>
        /// Tri-state cache for ship_address: 0 means not yet worked out from the fields, 1 means
        /// present and -1 means absent; the getter fills it on first read and the setter overwrites
        /// it.
        /// </summary>
        private int _ship_address = 0;
        /// <summary>
        /// Same tri-state cache for inv_address.
        /// </summary>
        private int _inv_address = 0;

        [JsonIgnore]
        [Ignore]
        public string Text
        {
            get { return name; }
            set { }
        }

        [JsonIgnore]
        [Ignore]
        public string Key
        {
            get { return id.ToString(); }
        }

        [JsonIgnore]
        public DateTime created_at_local { get; set; }

        public void RemoveChilds() { }

        public void Save()
        {
            // Re-assigning through the normalizing setters refreshes name_nd and city_nd, which
            // would otherwise not follow a direct write to name or city.
            NormalizedName = name;
            NormalizedCity = city;

            // Round-tripping tag_id and categorization_id parses the JSON lists and writes them
            // back, which rebuilds tags_db and categorizations_db; an empty or null string comes
            // back as "[]".
            tag_id = tag_id;
            categorization_id = categorization_id;

            this.UploadFiles();
            this.ProcessFileBaseProperties();

            Properties = Properties;

            // Reading ship_address may itself work out the flag from the fields on first use; when
            // it is false all five shipping fields are blanked so a switched-off address keeps no
            // values.
            if (!ship_address)
            {
                ship_name = "";
                ship_street = "";
                ship_city = "";
                ship_zip = "";
                ship_country = "";
            }

            // Same rule for the invoice address block.
            if (!inv_address)
            {
                inv_name = "";
                inv_street = "";
                inv_city = "";
                inv_zip = "";
                inv_country = "";
            }
        }

        // client offline sync
        [JsonIgnore]
        public string post_error { get; set; }

        [JsonIgnore]
        public string original_json { get; set; }

        [JsonIgnore]
        public string server_json { get; set; }

        [JsonIgnore]
        public DateTime updated_at_local { get; set; }

        public void UploadFiles()
        {
            // Passes an empty attachment list along with Properties; Save calls this before
            // ProcessFileBaseProperties.
            FileManager.UploadFiles(new List<Attachment>(), Properties);
        }


        [PrimaryKey]
        public int id { get; set; }
        public int id_maint_user { get; set; }
        public int sla_id { get; set; }
        public string legal { get; set; }

        [JsonIgnore]
        public string name { get; set; }

        /// <summary>
        /// Indexed copy of name with diacritics removed, written by the NormalizedName setter.
        /// </summary>
        [Indexed]
        [JsonIgnore]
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
                name_nd = StringUtils.RemoveDiacritics(value);
                name = value;
            }
        }

        [JsonIgnore]
        public string city { get; set; }

        /// <summary>
        /// Indexed diacritic-free copy of city, written by the NormalizedCity setter.
        /// </summary>
        [Indexed]
        [JsonIgnore]
        public string city_nd { get; set; }

        [Ignore]
        [JsonProperty("city")]
        [DeserializeAs(Name = "city")]
        public string NormalizedCity
        {

            get
            {
                return city;
            }
            set
            {
                city_nd = StringUtils.RemoveDiacritics(value);
                city = value;
            }
        }
        public string street { get; set; }
        public string zip { get; set; }
        public string country { get; set; }
        public string customer { get; set; }
        public string
            email_general { get; set; }
        public string phone_general { get; set; }
        public string mobile_general { get; set; }
        public int insertedby { get; set; }
        public int updatedby { get; set; }
        public DateTime create_date { get; set; }
        public DateTime change_date { get; set; }
        public string status { get; set; }
        public int rights { get; set; }
        public string catarea_settings { get; set; }
        public string email_error_language { get; set; }
        public string alias { get; set; }
        public string company_ext_curr { get; set; }
        public string accounting_language { get; set; }
        public int invoice_maturity { get; set; }
        public int invoice_taxable { get; set; }
        public string ico { get; set; }
        public string dic { get; set; }
        public string icdph { get; set; }
        public int forvat { get; set; }
        public string ship_name { get; set; }
        public string ship_street { get; set; }
        public string ship_city { get; set; }
        public string ship_zip { get; set; }
        public string ship_country { get; set; }
        public string inv_name { get; set; }
        public string inv_street { get; set; }
        public string inv_city { get; set; }
        public string inv_zip { get; set; }
        public string inv_country { get; set; }
        public string req_deadline_counter { get; set; }

        //added values
        public string solvetro_code { get; set; }

        // deprecated -->
        [JsonIgnore]
        public string person_gender { get; set; }

        [JsonIgnore]
        public string person_title_prefix { get; set; }

        [JsonIgnore]
        public string person_first_name { get; set; }

        [JsonIgnore]
        public string person_last_name { get; set; }
        // <-- deprecated 

        [Ignore]
        public Person person { get; set; }

        /// <summary>
        /// Json.NET calls ShouldSerializeperson by naming convention, so the nested person object
        /// is sent only when it has been set.
        /// </summary>
        public bool ShouldSerializeperson()
        {
            return person != null;
        }




        [Ignore]
        public List<Tag> tagList { get; set; }

        /// <summary>
        /// Returning false keeps tagList out of every JSON payload; as SQLite also ignores it, the
        /// list lives only in memory.
        /// </summary>
        public bool ShouldSerializetagList()
        {
            return false;
        }

        /// <summary>
        /// Nested contact person sent with the company in JSON; not stored in SQLite because the
        /// person property is marked Ignore.
        /// </summary>
        public class Person
        {
            public string gender { get; set; }
            public string title_prefix { get; set; }
            public string first_name { get; set; }
            public string last_name { get; set; }
            public string email { get; set; }
            public string phone { get; set; }
            public string mobile { get; set; }
        }

        [Ignore]
        public bool ship_address
        {
            get
            {
                // On first read, null fields become empty strings and the flag becomes true if any
                // of the five has text; e.g. only a ship_zip of length 5 gives a sum of 5, so the
                // cache becomes 1. Later reads use the cache even if the fields change afterwards.
                if (_ship_address == 0)
                {
                    ship_name = string.IsNullOrEmpty(ship_name) ? "" : ship_name;
                    ship_street = string.IsNullOrEmpty(ship_street) ? "" : ship_street;
                    ship_city = string.IsNullOrEmpty(ship_city) ? "" : ship_city;
                    ship_country = string.IsNullOrEmpty(ship_country) ? "" : ship_country;
                    ship_zip = string.IsNullOrEmpty(ship_zip) ? "" : ship_zip;

                    if (ship_name.Length + ship_street.Length + ship_city.Length + ship_zip.Length + ship_country.Length > 0)
                    {
                        _ship_address = 1;
                    }
                    else
                    {
                        _ship_address = -1;
                    }
                }

                if (_ship_address > 0)
                {
                    return true;
                }

                return false;
            }

            // An explicit value fixes the cache, so later reads skip the field check; Save then
            // clears the fields when it is false.
            set
            {
                if (value)
                {
                    _ship_address = 1;
                }
                else
                {
                    _ship_address = -1;
                }
            }
        }

        [Ignore]
        public bool inv_address
        {
            get
            {
                // Same first-read evaluation as ship_address, over the five invoice fields.
                if (_inv_address == 0)
                {
                    inv_name = string.IsNullOrEmpty(inv_name) ? "" : inv_name;
                    inv_street = string.IsNullOrEmpty(inv_street) ? "" : inv_street;
                    inv_city = string.IsNullOrEmpty(inv_city) ? "" : inv_city;
                    inv_zip = string.IsNullOrEmpty(inv_zip) ? "" : inv_zip;
                    inv_country = string.IsNullOrEmpty(inv_country) ? "" : inv_country;

                    if (inv_name.Length + inv_street.Length + inv_city.Length + inv_zip.Length + inv_country.Length > 0)
                    {
                        _inv_address = 1;
                    }
                    else
                    {
                        _inv_address = -1;
                    }
                }

                if (_inv_address > 0)
                {
                    return true;
                }

                return false;
            }

            set
            {
                if (value)
                {
                    _inv_address = 1;
                }
                else
                {
                    _inv_address = -1;
                }
            }
        }



        /// <summary>
        /// Held only in memory: excluded from both JSON and SQLite.
        /// </summary>
        [JsonIgnore] // offline sync (fill extensions)
        [Ignore]
        public int draft_id { get; set; }

        [JsonIgnore]
        [Ignore]
        public InovaMsg api_msg { get; set; }

        /// <summary>
        /// Stored in SQLite but never sent to the API.
        /// </summary>
        [JsonIgnore]
        // user has created new object (or modified object) while automatic sync is going or just before
        public bool auto_sync_failed { get; set; }

        [JsonIgnore]
        [Ignore]
        public DateTime UPDATED_AT
        {
            get
            {
                return change_date;
            }
        }

        [JsonIgnore]
        [Ignore]
        public int UPDATED_BY
        {
            get
            {
                return updatedby;
            }
        }

        /// <summary>
        /// Sent to the API as the last change time taken from change_date; not stored locally.
        /// </summary>
        [Ignore]
        public DateTime timestamp_check
        {
            get
            {
                return UPDATED_AT;
            }
        }

        /// <summary>
        /// A DateTime left at its default has year 1, so an unset change_date is not sent.
        /// </summary>
        public bool ShouldSerializetimestamp_check()
        {
            return this.timestamp_check.Year != 1;
        }

        /// <summary>
        /// Stored as a JSON array string of ids; the attached converter handles it on the JSON
        /// side, and each assignment rebuilds categorizations_db.
        /// </summary>
        [JsonConverter(typeof(JsonConverterObjectToString))]
        public string categorizations
        {
            get { return _categorizations; }
            set
            {
                _categorizations = value;
                SetCategorizationDb();
            }
        }

        /// <summary>
        /// Delimited form of the ids, e.g. [3,7] becomes ";3;7;" and an empty list becomes "";
        /// wrapping every id in separators means a search for ";3;" cannot match 13 or 33.
        /// </summary>
        public string categorizations_db { get; set; }

        [Ignore]
        public List<int> categorization_id
        {
            get
            {
                // Parsed on each read, so changing the returned list does not change the company;
                // assign a new list instead.
                if (string.IsNullOrEmpty(categorizations))
                {
                    return new List<int>();
                }
                else
                {
                    return JsonConvert.DeserializeObject<List<int>>(categorizations);
                }
            }
            set
            {
                // The delimited column is built from the given list first, then the JSON string is
                // written, and its setter rebuilds the column again from the same ids.
                SetCategorizationDb(value);

                categorizations = JsonConvert.SerializeObject(value);
            }
        }

        /// <summary>
        /// With no list given, parses categorizations; null or malformed text throws inside the
        /// try, the catch swallows it and the column ends up empty.
        /// </summary>
        private void SetCategorizationDb(List<int> ts = null)
        {
            if (ts == null)
            {
                try
                {
                    ts = JsonConvert.DeserializeObject<List<int>>(categorizations);
                }
                catch { }
            }

            if (ts != null && ts.Count > 0)
            {
                this.categorizations_db = ";" + string.Join(";", ts) + ";";
            }
            else
            {
                this.categorizations_db = "";
            }
        }

        /// <summary>
        /// Delimited form of tags, built like categorizations_db.
        /// </summary>
        public string tags_db { get; set; }

        [JsonConverter(typeof(JsonConverterObjectToString))]
        public string tags
        {
            get { return _tags; }
            set
            {
                _tags = value;
                SetTagDb();
            }
        }

        private string _categorizations;
        private string _tags;

        [Ignore]
        public List<int> tag_id
        {
            get
            {
                // Parsed fresh on each read like categorization_id; an empty tags string yields an
                // empty list.
                if (string.IsNullOrEmpty(tags))
                {
                    return new List<int>();
                }

                return JsonConvert.DeserializeObject<List<int>>(tags);
            }
            set
            {
                SetTagDb(value);

                tags = JsonConvert.SerializeObject(value);
            }
        }

        /// <summary>
        /// Mirror of SetCategorizationDb for tags and tags_db.
        /// </summary>
        private void SetTagDb(List<int> ts = null)
        {
            if (ts == null)
            {
                try
                {
                    ts = JsonConvert.DeserializeObject<List<int>>(tags);
                }
                catch { }
            }

            if (ts != null && ts.Count > 0)
            {
                this.tags_db = ";" + string.Join(";", ts) + ";";
            }
            else
            {
                this.tags_db = "";
            }
        }

        public static List<User> GetDiscusstionReceiver(int company_id)
        {
            // Active users visible to the company and flagged as discussion receivers, excluding
            // the listed user types; the WHERE test on the joined table drops users without a
            // matching visibility row, so the LEFT JOIN acts as an inner join.
            return PrilatixRepository.Query<User>("SELECT User.* FROM User " +
                                                                                                    "LEFT JOIN UserVisibleCompany on UserVisibleCompany.user_id = User.id " +
                                                                                                    "WHERE UserVisibleCompany.company_id = ? AND discussion_receiver = ?  AND User.status = 'A' and User.type not in ('U', 'X', 'R', 'N')", company_id, true);
        }
        /// <summary>
        /// Walks the company's visible active users: a group passing hasRole is replaced by its
        /// members, a plain user passing hasRole is added, and a group failing hasRole is skipped
        /// without testing its members.
        /// </summary>
        public static List<InovaObject> GetVisibleUsers(int company_id, Func<User, bool> hasRole)
        {
            var v = new List<InovaObject>();

            foreach (var item in PrilatixRepository.Query<User>("SELECT User.* FROM User " +
                                                                                                    "LEFT JOIN UserVisibleCompany on UserVisibleCompany.user_id = User.id " +
                                                                                                    "WHERE UserVisibleCompany.company_id = ?  AND User.status = 'A' and User.type not in ('U', 'X', 'R', 'N') ", company_id))
            {
                if (item.Is_group && hasRole(item))
                {
                    foreach (var groupItem in User.GetGroupUsers((int)item.id))
                    {
                        // Ids are deduplicated by scanning the list, so a user reached both
                        // directly and through a group appears once, under the first name seen.
                        if (v.Where(arg => (int)arg.id == groupItem.id).Count() == 0)
                        {
                            v.Add(new InovaObject
                            {
                                id = groupItem.id,
                                value = groupItem.name
                            });
                        }
                    }
                }
                else if (hasRole(item))
                {
                    if (v.Where(arg => (int)arg.id == item.id).Count() == 0)
                    {
                        v.Add(new InovaObject
                        {
                            id = item.id,
                            value = item.name
                        });
                    }
                }
            }

            return v;
        }

        /// <summary>
        /// Same expansion and deduplication as GetVisibleUsers, but over users assigned through
        /// UserCompany rather than visible through UserVisibleCompany.
        /// </summary>
        public static List<InovaObject> GetAssignedUsers(int company_id, Func<User, bool> hasRole)
        {
            var v = new List<InovaObject>();

            foreach (var item in PrilatixRepository.Query<User>("SELECT User.* FROM User " +
                                                           "LEFT JOIN UserCompany on UserCompany.id_user = User.id " +
                                                           "WHERE UserCompany.id_company = ? AND User.status = 'A' and User.type not in ('U', 'X', 'R', 'N') ", company_id))
            {
                if (item.Is_group && hasRole(item))
                {
                    foreach (var groupItem in User.GetGroupUsers((int)item.id))
                    {
                        if (v.Where(arg => (int)arg.id == groupItem.id).Count() == 0)
                        {
                            v.Add(new InovaObject
                            {
                                id = groupItem.id,
                                value = groupItem.name
                            });
                        }
                    }
                }
                else if (hasRole(item))
                {
                    if (v.Where(arg => (int)arg.id == item.id).Count() == 0)
                    {
                        v.Add(new InovaObject
                        {
                            id = item.id,
                            value = item.name
                        });
                    }
                }
            }

            return v;
        }

        /// <summary>
        /// These overloads only supply the role test: always true, Is_operator or Is_solver.
        /// </summary>
        public static List<InovaObject> GetVisibleUsers(int company_id)
        {
            return GetVisibleUsers(company_id, item => true);
        }

        public static List<InovaObject> GetAssignedUsers(int company_id)
        {
            return GetAssignedUsers(company_id, item => true);
        }

        public static List<InovaObject> GetVisibleOperators(int company_id)
        {
            return GetVisibleUsers(company_id, item => item.Is_operator);
        }

        public static List<InovaObject> GetVisibleSolvers(int company_id)
        {
            return GetVisibleUsers(company_id, item => item.Is_solver);
        }

        public static List<InovaObject> GetAssignedOperators(int company_id)
        {
            return GetAssignedUsers(company_id, item => item.Is_operator);
        }

        public static List<InovaObject> GetAssignedSolvers(int company_id)
        {
            return GetAssignedUsers(company_id, item => item.Is_solver);
        }

        public static string GetCompanyName(int company_id)
        {
            // Looks the company up in the local store; when it is absent the caller gets a
            // translated permission-denied text instead of null.
            Company c = PrilatixRepository.GetItem<Company>(company_id);
            if (c != null)
            {
                return c.name;
            }

            return Language.Translate("cdesk_customer_perm_denied");
        }
    }

    /// <summary>
    /// Row linking a group id to a user id with rights; both columns carry non-unique indexes, so
    /// one id may appear on many rows.
    /// </summary>
    public class UserGroup : IDatabaseObject
    {
        public DateTime deleted_at { get; set; }
        [Indexed(Name = "id", Unique = false)]
        public int id { get; set; }
        public int rights { get; set; }
        public DateTime updated_at { get; set; }
        [Indexed(Name = "user_id", Unique = false)]
        public int user_id { get; set; }
    }
}
