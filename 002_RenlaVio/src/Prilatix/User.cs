/*
 * Models users and user groups as rows of one SQLite User table and as JSON exchanged with the
 * server. Groups are told apart by type "G". Role flags live on group rows: a group answers the
 * Is_* properties from its own flag, and a user from its groups, which Groups loads lazily from
 * UserGroup. Static helpers read active groups by role and resolve them to active member users,
 * returning an empty list on any error. PrilatixActivity and SLAUses are further row types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValroRo;

using SQLite;
using Eto.Forms;
using Newtonsoft.Json;
using RestSharp.Deserializers;
using System.Net.NetworkInformation;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Formats.Jpeg;
using System.Threading.Tasks;

namespace Prilatix {
    public class User : IDatabaseObject, IOfflineObject, IListItem
    {
        [JsonIgnore]
        public const string TYPE_SUPERADMIN = "A";
        [JsonIgnore]
        public const string TYPE_SUPPORTADMIN = "S";
        [JsonIgnore]
        public const string TYPE_ADMIN = "M";
        [JsonIgnore]
        public const string TYPE_OPERATOR = "T";
        [JsonIgnore]
        public const string TYPE_CUSTOMER = "C";
        [JsonIgnore]
        public const string TYPE_GROUP = "G";
        [JsonIgnore]
        public const string TYPE_EXTERNAL = "X";
        [JsonIgnore]
        public const string TYPE_CRON = "N";
        [JsonIgnore]
        public const string TYPE_SEED = "R";

        [JsonIgnore]
        public const string STATUS_ACTIVE = "A";
        [JsonIgnore]
        public const string STATUS_INACTIVE = "P";
        [JsonIgnore]
        public const string STATUS_DELETED = "D";

        /// <summary>
        /// Text and Key let a User appear in a list: Text is the name, with a setter that ignores
        /// values, and Key is the id as a string.
        /// </summary>
        [JsonIgnore, Ignore]
        public string Text
        {
            get { return this.name; }
            set { }
        }
        [JsonIgnore, Ignore]
        public string Key
        {
            get { return this.id.ToString(); }
        }
        [JsonIgnore]
        public string post_error { get; set; }
        [JsonIgnore]
        public string original_json { get; set; }
        [JsonIgnore]
        public string server_json { get; set; }
        [JsonIgnore]
        public System.DateTime updated_at_local { get; set; }
        [PrimaryKey]
        public int id { get; set; }
        [JsonIgnore]
        public System.DateTime created_at_local { get; set; }
        public int id_parent { get; set; }
        public int id_company { get; set; }
        public string type { get; set; }
        public string type_alias { get; set; }
        public string type_t { get; set; }
        public string user { get; set; }
        public string nick { get; set; }
        public string phone { get; set; }
        public string mobil { get; set; }
        public string email { get; set; }
        public string group { get; set; }
        public string groups { get; set; }
        [JsonConverter(typeof(JsonConverterObjectToString))]
        public string substitution { get; set; }
        public System.DateTime substitution_beginning { get; set; }
        public System.DateTime substitution_expiration { get; set; }
        public int rights { get; set; }
        public string status { get; set; }
        public string avatarBase64 { get; set; }
        public string signatureBase64 { get; set; }

        [JsonIgnore]
        public string name { get; set; }
        /// <summary>
        /// Holds the name without diacritics and is indexed for lookups.
        /// </summary>
        [JsonIgnore, Indexed]
        public string name_nd { get; set; }
        /// <summary>
        /// The JSON "name" field goes through this property, not through the JsonIgnore'd name, so
        /// every deserialized user gets name and name_nd set together. Ignore keeps this property
        /// out of the SQLite table.
        /// </summary>
        [JsonProperty("name"), Ignore, DeserializeAs(Name = "name")]
        public string NormalizedName
        {
            get { return this.name; }
            set
            {
                // name_nd is derived from the incoming value, so it always matches the name set on
                // the next line.
                this.name_nd = StringUtils.RemoveDiacritics(value);
                this.name = value;
            }
        }
        public bool is_customer { get; set; }
        public bool is_admin { get; set; }
        public bool is_easyclick { get; set; }
        public bool is_guest { get; set; }
        public bool is_operator { get; set; }
        public bool is_user { get; set; }
        public bool is_solver { get; set; }
        public bool is_group { get; set; }
        public bool is_main_group { get; set; }
        public int job_title_id { get; set; }
        public string avatar { get; set; }
        public string avatar_blue { get; set; }
        public string avatar_green { get; set; }
        public int? license_selected { get; set; }
        public bool mdevice_keep_original_sender { get; set; }
        public string mdevice_email_send_prilatix_combined { get; set; }
        public string mdevice_email_sender_internal_discussion { get; set; }
        public string mdevice_email_sender_customer_discussion { get; set; }
        public string mdevice_email_send_prilatix_name { get; set; }
        public string mdevice_email_send_prilatix { get; set; }
        public int mdevice_email_send_prilatix_type { get; set; }
        public int request_catalog_default_company { get; set; }
        [Ignore]
        public string password { get; set; }
        [Ignore]
        public string passwordConfirm { get; set; }
        public bool changePassword { get; set; }

        /// <summary>
        /// Json.NET calls ShouldSerialize&lt;Property&gt; methods by name. changePassword,
        /// passwordConfirm and license_selected are never written, and password only when
        /// changePassword is true, so an ordinary save sends no password.
        /// </summary>
        public bool ShouldSerializechangePassword()
        {
            return false;
        }

        public bool ShouldSerializepasswordConfirm()
        {
            return false;
        }

        public bool ShouldSerializepassword()
        {
            return this.changePassword;
        }

        /// <summary>
        /// Being virtual, it lets a subclass decide to send license_selected.
        /// </summary>
        public virtual bool ShouldSerializelicense_selected()
        {
            return false;
        }

        public System.DateTime change_date { get; set; }

        [JsonIgnore]
        public bool auto_sync_failed { get; set; }
        [JsonIgnore]
        public Enums.ObjectStatus mobile_sync { get; set; }
        [JsonIgnore, Ignore]
        public System.DateTime UPDATED_AT { get { return this.change_date; } }
        /// <summary>
        /// UPDATED_AT is change_date, and UPDATED_BY is the user's own id rather than a separate
        /// editor field.
        /// </summary>
        [JsonIgnore, Ignore]
        public int UPDATED_BY { get { return this.id; } }
        
        [Ignore]
        public System.DateTime timestamp_check { get { return this.UPDATED_AT; } }

        /// <summary>
        /// timestamp_check is sent only once change_date has been set; a default DateTime has year
        /// 1.
        /// </summary>
        public bool ShouldSerializetimestamp_check()
        {
            return timestamp_check.Year != 1;
        }
        [JsonIgnore, Ignore]
        public int draft_id { get; set; }
        [JsonIgnore, Ignore]
        public InovaMsg api_msg { get; set; }

        /// <summary>
        /// Re-assigns name through NormalizedName, so name_nd is refreshed after name was changed
        /// directly.
        /// </summary>
        public void Save() {
            this.NormalizedName = this.name;
        }

        /// <summary>
        /// AllUsers means no role filter. Each other value maps to one is_* column through GetRole.
        /// </summary>
        public enum Roles : int
        {
            AllUsers = 0,
            Customer = 1,
            Admin = 2,
            EasyClick = 3,
            Guest = 4,
            Operator = 5,
            User = 6,
            Solver = 7
        }

        [JsonIgnore]
        public string signatures_blob { get; set; }



 
        public class Signature
        {
            public int key { get; set; }
            public string name { get; set; }
            public string html { get; set; }

        }

        [JsonIgnore]
        private List<Signature> _signatures;
        [Ignore]
        public List<Signature> signatures
        {
            get {
                // A null or empty blob is replaced by "[]" and stored back, so the getter yields
                // an empty list instead of null.
                if (String.IsNullOrEmpty(signatures_blob))
                {
                    signatures_blob = @"[]";
                }

                // Parsed once and cached. A later direct change to signatures_blob is not seen
                // through this property.
                if (_signatures == null)
                {
               
                    _signatures = JsonConvert.DeserializeObject<List<Signature>>(signatures_blob);        
                }

                return _signatures;
            }
            set
            {
                _signatures = value;
                // Writes both the cache and the blob. The blob is the stored form, since
                // signatures itself carries Ignore, so it stays in step with the list.
                signatures_blob = JsonConvert.SerializeObject(value, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Include});
            }
        }

        /// <summary>
        /// Returns the column name used in GetGroups SQL. AllUsers and unknown values give "",
        /// which GetGroups never uses because it skips the filter for AllUsers.
        /// </summary>
        static string GetRole(Roles role)
        {
            switch (role)
            {
                case Roles.Customer: return "is_customer";
                case Roles.Admin:    return "is_admin";
                case Roles.EasyClick:return "is_easyclick";
                case Roles.Guest:    return "is_guest";
                case Roles.Operator: return "is_operator";
                case Roles.User:     return "is_user";
                case Roles.Solver:   return "is_solver";
                default:             return "";
            }
        }

        public static List<User> GetUsers(Roles role = Roles.AllUsers)
        {
            // Passes false for ignoreMainGroups, so members of main groups are included. Any
            // exception yields an empty list.
            try
            {
                // Ziskat zoznam vsetkych skupin pre zadanu roli a nasledne tieto skupiny previes na zoznam uzivatelov
                return GetGroupUsers(GetGroups(role, false).Select(arg => arg.id).ToList());
            }
            catch
            {
                return new List<User>();
            }
        }

        public static List<User> GetGroups(Roles role = Roles.AllUsers, bool ignoreMainGroups = true)
        {
            string roleCondition = "";
            if (role != Roles.AllUsers)
            {
                // Example: Roles.Admin with ignoreMainGroups true adds " AND ( User.is_admin is
                // not null AND User.is_admin=1 )  AND User.is_main_group != 1 " after the type and
                // status filters.
                roleCondition = " AND ( User." + GetRole(role) + " is not null AND User." + GetRole(role) + "=1 ) ";
            }

            if (ignoreMainGroups)
            {
                roleCondition += " AND User.is_main_group != 1 ";
            }

            try
            {
                // Only rows with type "G" and status "A" are returned, and DISTINCT drops repeated
                // rows.
                return PrilatixRepository.Query<User>(@"
                    SELECT DISTINCT User.* 
                    FROM User 
                    WHERE User.type = ? AND User.status = ? " + roleCondition, TYPE_GROUP, STATUS_ACTIVE).ToList();
            }
            catch
            {
                return new List<User>();
            }            
        }

        public static List<User> GetUserGroups(int user_id)
        {
            try
            {
                // In UserGroup, id holds the group and user_id the member, so joining on
                // UserGroup.id = User.id yields the active groups the user belongs to.
                return PrilatixRepository.Query<User>(@"
                    SELECT DISTINCT User.* 
                    FROM UserGroup
                    LEFT JOIN User
                    ON UserGroup.id = User.id
                    WHERE UserGroup.user_id = ? AND User.status = ? ", user_id, User.STATUS_ACTIVE).ToList();
            }
            catch
            {
                return new List<User>();
            }
        }

        public static List<User> GetGroupUsers(int group_id)
        {
            try
            {
                PrilatixRepository.Query<UserGroup>("SELECT * FROM UserGroup where UserGroup.id = " + group_id);
                // Joins the other way, on user_id, to list the group's active members. Types U, X,
                // R and N are left out; among them are the external, seed and cron types declared
                // above.
                return PrilatixRepository.Query<User>(@"
                    SELECT DISTINCT User.* 
                    FROM UserGroup
                    LEFT JOIN User
                    ON UserGroup.user_id = User.id
                    WHERE UserGroup.id = ? AND User.status = ?  and User.type not in ('U', 'X', 'R', 'N')", group_id, User.STATUS_ACTIVE).ToList();
            }
            catch
            {
                return new List<User>();
            }
            
        }

        public static List<User> GetGroupUsers(List<int> group_id)
        {
            try
            {
                // The group ids are joined into the IN list. An empty list gives "in ()", which
                // matches nothing, so the result is empty.
                return PrilatixRepository.Query<User>(@"
                    SELECT DISTINCT User.* 
                    FROM UserGroup
                    LEFT JOIN User
                    ON UserGroup.user_id = User.id
                    WHERE UserGroup.id in (" + String.Join(",", group_id) + @") AND User.status = ? AND User.type not in ('U', 'X', 'R', 'N') ", User.STATUS_ACTIVE).ToList();
            }
            catch
            {
                return new List<User>();
            }
        }

        public void RemoveChilds()
        {

        }

        [Ignore, JsonIgnore]
        public bool Is_group
        {
            get
            {
                // A row counts as a group only when type is exactly "G"; a null or empty type
                // counts as a user.
                if (!String.IsNullOrEmpty(type))
                {
                    if (type != "G")
                    {
                        return false;
                    } else
	                {
                        return true;
                    }
                }

                return false;
            }
        }

        [Ignore, JsonIgnore]
        public bool Is_customer
        {
            get
            { 
                // A group answers from its own stored flag. A user is a customer if any of its
                // groups is, and the Is_ properties below follow the same rule. The first such
                // read on a user loads Groups from the database.
                if (Is_group)
                {
                    return this.is_customer;
                } else
                {
                    foreach (var item in this.Groups)
                    {
                        if (item.is_customer)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }
        
        [Ignore, JsonIgnore]
        public bool Is_admin
        {
            get
            {
                if (Is_group)
                {
                    return this.is_admin;
                } else
                {
                    foreach (var item in this.Groups)
                    {
                        if (item.is_admin)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        [Ignore, JsonIgnore]
        public bool Is_easyclick
        {
            get
            {
                if (Is_group)
                {
                    return this.is_easyclick;
                } else
                {
                    foreach (var item in this.Groups)
                    {
                        if (item.is_easyclick)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        [Ignore, JsonIgnore]
        public bool Is_guest
        {
            get
            {
                if (Is_group)
                {
                    return this.is_guest;
                } else
                {
                    foreach (var item in this.Groups)
                    {
                        if (item.is_guest)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        [Ignore, JsonIgnore]
        public bool Is_operator
        {
            get
            {
                if (Is_group)
                {
                    return this.is_operator;
                } else
                {
                    foreach (var item in this.Groups)
                    {
                        if (item.is_operator)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        [Ignore, JsonIgnore]
        public bool Is_user
        {
            get
            {
                if (Is_group)
                {
                    return this.is_user;
                } else
                {
                    foreach (var item in this.Groups)
                    {
                        if (item.is_user)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        [Ignore, JsonIgnore]
        public bool Is_solver
        {
            get
            {
                if (Is_group)
                {
                    return this.is_solver;
                } else
                {
                    foreach (var item in this.Groups)
                    {
                        if (item.is_solver)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Backing cache for Groups; null means not loaded yet.
        /// </summary>
        [JsonIgnore, Ignore]
        List<User> _groups { get; set; }

        [Ignore, JsonIgnore]
        public List<User> Groups
        {
            get
            {
                if(this._groups == null)
                {
                    try
                    {
                        // The result is cached, including the empty list GetUserGroups returns on
                        // its own errors, so this instance never reloads it. The catch below
                        // returns an empty list without caching it.
                        this._groups = GetUserGroups(this.id);
                    }
                    catch
                    {
                        return new List<User>();
                    }
                }

                return this._groups;
            }
        }
    }

    public class PrilatixActivity : IDatabaseObject, IOfflineObject
    {
        /// <summary>
        /// Stored in the int type field; TypeLbl turns it into a translated label.
        /// </summary>
        public enum Type : int
        {
            Request = 1 ,
            Contract = 2,
            Task = 3
        }

        [JsonIgnore, Ignore]
        public InovaMsg api_msg { get; set; }
        [JsonIgnore]
        public bool auto_sync_failed { get; set; }

        [JsonIgnore]
        public System.DateTime created_at_local { get; set; }

        public int company_id { get; set; }
        public string company_name { get; set; }
        public string company_name_nd { get; set; }
        [JsonIgnore, Ignore]
        public int draft_id { get; set; }
        public System.DateTime due_date { get; set; }
        public int id { get; set; }
        [JsonIgnore]
        public Enums.ObjectStatus mobile_sync { get; set; }
        public int num { get; set; }
        [JsonIgnore, Ignore]
        public int rights { get; set; }
        [JsonIgnore]
        public string original_json { get; set; }
        [JsonIgnore]
        public string post_error { get; set; }
        [JsonIgnore]
        public string server_json { get; set; }
        public int solver_id { get; set; }
        public string solver_name { get; set; }
        public string solver_name_nd { get; set; }
        public int status { get; set; }
        /// <summary>
        /// Mirrors UPDATED_AT and, as on User, is serialized only once that date has been set.
        /// </summary>
        [Ignore]
        public System.DateTime timestamp_check { get { return UPDATED_AT; } }

        public bool ShouldSerializetimestamp_check()
        {
            return timestamp_check.Year != 1;
        }
        public string title { get; set; }
        public string title_nd { get; set; }
        public int type { get; set; }
        public string TypeLbl
        {
            get
            {
                // Type values other than the three known ones give an empty label.
                switch (this.type)
                {
                    case (int)Type.Request:
                        return Language.Translate("prilatix_request_lbl");
                    case (int)Type.Contract:
                        return Language.Translate("deal");
                    case (int)Type.Task:
                        return Language.Translate("prilatix_task_lbl");
                    default:
                        return "";
                }
            }
        }
        [JsonIgnore]
        public System.DateTime UPDATED_AT { get; set; }
        [JsonIgnore]
        public System.DateTime updated_at_local { get; set; }
        [JsonIgnore]
        public int UPDATED_BY { get; set; }



        public void RemoveChilds() { }

        public void Save() { }
    }
    public class SLAUses : IDatabaseObject
    {
        public int cat_area_id { get; set; }
        public int cat_type_id { get; set; }
        [PrimaryKey]
        public int id { get; set; }
        public int rights { get; set; }
        public int sla_id { get; set; }
        public int use_type { get; set; }
    }
}
