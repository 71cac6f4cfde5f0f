/*
 * Lazily loads app configuration that is stored as DbSetting rows through PrilatixRepository,
 * mostly parsing JSON, and caches each value in a private field until a setter replaces it. Each
 * lazy property checks its backing field, reads one row by its DbSetting.Id, parses it, and on
 * failure either returns a fallback without caching it, so the next read retries, or caches a
 * default, so it does not. Several flags read through PrilatixApp.Config rather than this
 * instance. GlobalSettings can fall back to a server fetch that is written back to the repository.
 * The constructor stores login data and clears the repository's static handle.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace Prilatix
{
    public partial class DbConfig
    {
        private List<Acl> _acl;
        /// <summary>
        /// -1 marks "not loaded yet" for both id fields, so a real stored id of -1 would be
        /// reloaded on every read.
        /// </summary>
        private int _adminCompanyId = -1;
        private int _adminId = -1;
        private List<string> _cmdbTablePreset;
        private Connector _connectors;
        private List<CustomProperty> _cusFieldsCnt;
        private List<CustomProperty> _cusFieldsCtr;
        private List<CustomProperty> _cusFieldsCus;
        private List<CustomProperty> _cusFieldsFill;
        private List<CustomProperty> _cusFieldsReq;
        /// <summary>
        /// Cache of every DbSetting row keyed by id, filled on the first read of DbSettings.
        /// </summary>
        private Dictionary<int, DbSetting> _dbSettings;
        private Enums.Config _enums;
        private GlobalSettings _globalSettings;
        private Logo _logos;
        private ServiceReportTemplate _serviceReportTemplates;
        private List<Tag> _tags;
        private Dictionary<string, Locales> _translations;
        private User _user;
        private List<UserFolder> _userFolders;
        private string _websocketServer;
        /// <summary>
        /// Local editor web server, restarted on a new port by FroalaServer when it stops
        /// answering.
        /// </summary>
        private FroalaWebServer froalaServer;
        private List<int> assignedCompanies;

        private System.Version _mdeviceVersion;
        private System.Version _fullSyncVersion;

        public bool IsGoldUser
        {
            // Always true; no setting or user role is read.
            get
            {
                return true;
            }
        }
        
        public List<Acl> Acl
        {
            get
            {
                // A read or parse failure returns a fresh empty list without storing it, so _acl
                // stays null and the next read hits the repository again.
                if (_acl == null)
                {
                    try
                    {
                        // If the row is missing, GetItem's result is dereferenced here and the
                        // exception lands in the catch below.
                        var data = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalAcl).value;
                        _acl = JsonConvert.DeserializeObject<List<Acl>>(data);
                    }
                    catch
                    {
                        return new List<Acl>();
                    }
                }
                return _acl;
            }
            set { _acl = value; }
        }
        public int AdminCompanyId
        {
            get
            {
                // The id is reloaded only while it still holds the -1 sentinel; a successful load
                // or the setter ends the retries.
                if (_adminCompanyId == -1)
                {
                    try
                    {
                        // Convert.ToInt32 on the stored string, e.g. "12" gives 12; a missing row
                        // or non-numeric text falls to the user-based fallback.
                        _adminCompanyId = Convert.ToInt32(PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalAdminCompanyId).value);
                    }
                    catch
                    {
                        // This fallback depends on User, which is itself null when the user row
                        // cannot be read. In that case the value stays unloaded.
                        if (User != null)
                            _adminCompanyId = PrilatixRepository.GetItem<User>(User.id_parent).id_company;
                    }
                }
                return _adminCompanyId;
            }
            set { _adminCompanyId = value; }
        }
        public List<int> AssignedCompanies
        {
            get
            {
                // As with Acl, a failure returns an empty list without caching it, so each later
                // read retries.
                if (assignedCompanies == null)
                {
                    try
                    {
                        // The stored value is a JSON array of ints, e.g. "[3,7]" gives a list
                        // holding 3 and 7.
                        assignedCompanies = JsonConvert.DeserializeObject<List<int>>(PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalAssignedCompanies).value);
                    }
                    catch
                    {
                        return new List<int>();
                    }
                }
                return assignedCompanies;
            }
            set { assignedCompanies = value; }
        }
        public int AdminId
        {
            get
            {
                // Same -1 sentinel scheme as AdminCompanyId.
                if (_adminId == -1)
                {
                    try
                    {
                        _adminId = Convert.ToInt32(PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalAdminId).value);
                    }
                    catch
                    {
                        // Falls back to the cached user's id_parent; with no readable user it
                        // stays -1 and the next read retries the setting.
                        _adminId = User?.id_parent ?? -1;
                    }
                }
                return _adminId;
            }
            set { _adminId = value; }
        }

        public System.Version MdeviceVersion
        {
            get
            {
                // Unlike the list properties, a failure caches the "1.0.0" default, so the setting
                // is not read again until the setter changes it.
                if (_mdeviceVersion == null)
                {
                    try
                    {
                        var data = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalMdeviceVersion).value;
                        // System.Version needs at least major.minor, e.g. "2.4.1"; text like "2"
                        // or an empty value throws and selects the default.
                        _mdeviceVersion = new System.Version(data);
                    }
                    catch
                    {
                        _mdeviceVersion = new System.Version("1.0.0"); //If not exsits
                    }
                }
                return _mdeviceVersion;
            }
            set { _mdeviceVersion = value; }
        }
        public System.Version FullSyncVersion
        {
            get
            {
                // Loaded and defaulted the same way as MdeviceVersion, from its own setting row.
                if (_fullSyncVersion == null)
                {
                    try
                    {
                        var data = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalFullSyncVersion).value;
                        _fullSyncVersion = new System.Version(data);
                    }
                    catch
                    {
                        _fullSyncVersion = new System.Version("1.0.0"); //If not exsits
                    }
                }
                return _fullSyncVersion;
            }
            set { _fullSyncVersion = value; }
        }

        /// <summary>
        /// Reads go through PrilatixApp.Config, not this instance, so they reflect whichever
        /// DbConfig the app currently holds. Any null along the path gives false.
        /// </summary>
        public bool VeltanorDiscussion
        {
            get
            {
                // The catch also covers PrilatixApp.Config being null and any exception raised
                // while GlobalSettings loads.
                try
                {
                    return PrilatixApp.Config.GlobalSettings?.extsys?.connectors?.desktop_cmdb?.settings?.ciDiscussions != null && PrilatixApp.Config.GlobalSettings.extsys.connectors.desktop_cmdb.settings.ciDiscussions;
                }
                catch
                {
                    return false;
                }
            }
        }

        public bool VeltanorWarehouse
        {
            get
            {
                try
                {
                    // Only the path up to settings is null-checked; warehouse_status is read as a
                    // plain bool once settings exists.
                    return PrilatixApp.Config.GlobalSettings?.extsys?.connectors?.desktop_cmdb?.settings != null && PrilatixApp.Config.GlobalSettings.extsys.connectors.desktop_cmdb.settings.warehouse_status;
                }
                catch
                {
                    return false;
                }
            }
        }

        public string VeltanorWarehouseURL
        {
            get
            {
                try
                {
                    // No null checks here: a null anywhere along the chain throws, and the catch
                    // turns it into an empty string.
                    return PrilatixApp.Config.GlobalSettings.extsys.connectors.desktop_cmdb.settings.external_url;
                }
                catch
                {
                    return "";
                }
            }
        }

        public int MinAttachmentSize
        {
            get
            {
                try
                {
                    // An unset minimum_attachment_size gives 0, the same result as any null along
                    // the path.
                    return PrilatixApp.Config.GlobalSettings.extsys.connectors.desktop_cmdb.settings.minimum_attachment_size.HasValue ? PrilatixApp.Config.GlobalSettings.extsys.connectors.desktop_cmdb.settings.minimum_attachment_size.Value : 0;
                }
                catch
                {
                    return 0;
                }
            }
        }

        public string CiList_title
        {
            get
            {
                // Reads this instance's GlobalSettings, not PrilatixApp.Config. A null settings
                // object or cmdb section throws and selects the translated fallback; a present
                // cmdb with a null title returns null.
                try
                {
                    return GlobalSettings.cmdb.CiList_title;
                }
                catch
                {
                    return Language.Translate("req_section_object");
                }
            }
        }

        public string CiTypes_title
        {
            get
            {
                try
                {
                    // Same pattern as CiList_title, with a fixed English fallback.
                    return GlobalSettings.cmdb.CiTypes_title;
                }
                catch
                {
                    return "CI Types";
                }
            }
        }
        public string CMDB_title
        {
            get
            {
                try
                {
                    // Same pattern, falling back to a fixed label.
                    return GlobalSettings.cmdb.CMDB_title;
                }
                catch
                {
                    return "CMDB";
                }
            }
        }

        public List<string> CmdbTablePreset
        {
            get
            {
                // Decoded once: any failure caches an empty list, so later reads do not retry
                // until the setter assigns a value.
                if (_cmdbTablePreset == null)
                {
                    try
                    {
                        // The row holds base64 text that decodes to UTF-8 JSON, i.e. a string
                        // array; three steps, each able to throw into the catch.
                        byte[] dataBytes = Convert.FromBase64String(PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalCmdbTablePreset).value);
                        string decodedJson = Encoding.UTF8.GetString(dataBytes);
                        _cmdbTablePreset = JsonConvert.DeserializeObject<List<string>>(decodedJson);
                    }
                    catch (Exception)
                    {
                        _cmdbTablePreset = new List<string>();
                    }
                }
                return _cmdbTablePreset;
            }
            set { _cmdbTablePreset = value; }
        }
        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public int? ConnectorId { get; private set; }
        public Connector Connectors
        {
            get
            {
                // No try/catch: a missing row or bad JSON throws to the caller, and _connectors
                // stays null so the next read tries again.
                if (_connectors == null)
                {
                    var data = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalConnectors).value;
                    _connectors = JsonConvert.DeserializeObject<Connector>(data, new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Include
                    });
                }
                return _connectors;
            }
            set { _connectors = value; }
        }

        public List<CustomProperty> CustomFieldsCnt
        {
            get
            {
                // The parsed list is returned directly and not stored in _cusFieldsCnt, so while
                // the field is unset every read reparses the row; only the setter fills the field.
                if (_cusFieldsCnt == null)
                {
                    var dbsettings = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalCustomFieldsCnt);
                    // A missing row or empty value yields an empty list rather than an exception;
                    // malformed JSON still throws to the caller.
                    if (dbsettings == null || string.IsNullOrEmpty(dbsettings.value))
                    {
                        return new List<CustomProperty>();
                    }
                    return JsonConvert.DeserializeObject<List<CustomProperty>>(dbsettings.value, new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Include
                    });
                }
                return _cusFieldsCnt;
            }
            set { _cusFieldsCnt = value; }
        }

        public List<CustomProperty> CustomFieldsCtr
        {
            get
            {
                // Same load-and-return pattern as CustomFieldsCnt, for its own setting id.
                if (_cusFieldsCtr == null)
                {
                    var dbsettings = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalCustomFieldsCtr);
                    if (dbsettings == null || string.IsNullOrEmpty(dbsettings.value))
                    {
                        return new List<CustomProperty>();
                    }
                    return JsonConvert.DeserializeObject<List<CustomProperty>>(dbsettings.value, new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Include
                    });
                }
                return _cusFieldsCtr;
            }
            set { _cusFieldsCtr = value; }
        }

        public List<CustomProperty> CustomFieldsCus
        {
            get
            {
                // Same load-and-return pattern as CustomFieldsCnt.
                if (_cusFieldsCus == null)
                {
                    var dbsettings = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalCustomFieldsCus);
                    if (dbsettings == null || string.IsNullOrEmpty(dbsettings.value))
                    {
                        return new List<CustomProperty>();
                    }
                    return JsonConvert.DeserializeObject<List<CustomProperty>>(dbsettings.value, new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Include
                    });
                }
                return _cusFieldsCus;
            }
            set { _cusFieldsCus = value; }
        }

        public List<CustomProperty> CustomFieldsFill
        {
            get
            {
                // Same load-and-return pattern as CustomFieldsCnt.
                if (_cusFieldsFill == null)
                {
                    var dbsettings = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalCustomFieldsFill);
                    if (dbsettings == null || string.IsNullOrEmpty(dbsettings.value))
                    {
                        return new List<CustomProperty>();
                    }
                    return JsonConvert.DeserializeObject<List<CustomProperty>>(dbsettings.value, new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Include
                    });
                }
                return _cusFieldsFill;
            }
            set { _cusFieldsFill = value; }
        }

        public List<CustomProperty> CustomFieldsReq
        {
            get
            {
                // Same load-and-return pattern as CustomFieldsCnt.
                if (_cusFieldsReq == null)
                {
                    var dbsettings = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalCustomFieldsReq);
                    if (dbsettings == null || string.IsNullOrEmpty(dbsettings.value))
                    {
                        return new List<CustomProperty>();
                    }
                    return JsonConvert.DeserializeObject<List<CustomProperty>>(dbsettings.value, new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Include
                    });
                }
                return _cusFieldsReq;
            }
            set { _cusFieldsReq = value; }
        }

        public Dictionary<int, DbSetting> DbSettings
        {
            get
            {
                // Built once per instance; there is no setter, so only a new DbConfig reloads it.
                if (_dbSettings == null)
                {
                    var dbsettings = PrilatixRepository.GetItems<DbSetting>();
                    // ToDictionary throws ArgumentException if two rows share an id, and the
                    // exception reaches the caller uncached.
                    _dbSettings = dbsettings
                        .ToDictionary(arg => arg.id, arg => arg);
                }
                return _dbSettings;
            }
        }

        public bool ShowTabHeaders
        {
            get
            {
                // Not cached: every read queries the repository, so the value reflects the latest
                // save.
                var setting = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalShowTabHeaders);
                // A missing row is created with the default "true" and saved, so the first read
                // also writes to the repository.
                if (setting == null)
                {
                    setting = new DbSetting
                    { id = (int)DbSetting.Id.GlobalShowTabHeaders, value = "true" };
                    PrilatixRepository.SaveItem(setting, false);
                }

                // The setter stores bool.ToString(), which is "True" or "False", so the
                // lower-casing is what lets a saved "True" compare equal to "true".
                return setting.value.ToLower() == "true";
            }
            set
            {
                // Overwrites the row directly; reads pick the change up at once because the getter
                // has no cache.
                var setting = new DbSetting
                { id = (int)DbSetting.Id.GlobalShowTabHeaders, value = value.ToString() };
                PrilatixRepository.SaveItem(setting, false);
            }
        }

        public Enums.Config Enums
        {
            get
            {
                // Like Connectors, failures throw to the caller and leave the field null for a
                // retry.
                if (_enums == null)
                {
                    var data = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalEnums).value;
                    _enums = JsonConvert.DeserializeObject<Enums.Config>(data);
                }
                return _enums;
            }
            set { _enums = value; }
        }

        public FroalaWebServer FroalaServer
        {
            get
            {
                // The first read picks a free TCP port and starts the server on it.
                if (froalaServer == null)
                {
                    var port = FroalaWebServer.FreeTcpPort();
                    froalaServer = new FroalaWebServer(FroalaWebServer.InitUrl(port), port);
                }
                else
                {
                    using (var client = new TcpClient())
                    {
                        try
                        {
                            client.Connect("127.0.0.1", froalaServer.Port);
                        }
                        catch (Exception ex)
                        {
                            // A failed probe disposes the old server, ignoring any disposal error,
                            // and starts a new one on a fresh free port; callers should not keep
                            // an old port or URL across reads.
                            try
                            {
                                froalaServer.Dispose();
                            }
                            catch { };
                            var port = FroalaWebServer.FreeTcpPort();
                            froalaServer = new FroalaWebServer(FroalaWebServer.InitUrl(port), port);
                        }
                    }

                }
                return froalaServer;
            }
        }

        public GlobalSettings GlobalSettings
        {
            get
            {
                // Only a successfully parsed or fetched object is cached.
                if (_globalSettings == null)
                {
                    var dbsettings = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalSettings);

                    // A missing or empty row returns null without a server fetch, unlike a row
                    // that fails to parse.
                    if (dbsettings == null || string.IsNullOrEmpty(dbsettings.value))
                    {
                        return null;
                    }
                    try
                    {
                        _globalSettings = JsonConvert.DeserializeObject<GlobalSettings>(dbsettings.value);
                    }
                    catch
                    {
                        // A stored value that fails to parse triggers a server fetch of the full
                        // config; only its globalSettings part is used here.
                        var newSett = ApiPortal.Get<ServerConfig>("api/user/setting/mdevice");
                        if (newSett != null)
                        {
                            // The fetched settings are serialized back into the GlobalSettings row
                            // so later loads can parse them locally.
                            var dbSet = new DbSetting()
                            {
                                id = (int)DbSetting.Id.GlobalSettings,
                                value = JsonConvert.SerializeObject(newSett.globalSettings)
                            };
                            PrilatixRepository.SaveItem<DbSetting>(dbSet);
                        }

                        // This runs whether or not the fetch returned anything, so a null result
                        // leaves the settings null and the next read tries again.
                        _globalSettings = newSett?.globalSettings;


                    }
                }
                return _globalSettings;

            }
            set { _globalSettings = value; }
        }

        public bool IsCustomerAccount
        {
            get
            {
                // Roles are tested in order, so any admin, solver or operator flag wins over the
                // customer flag: a user with both Is_operator and Is_customer gives false. A null
                // User throws here.
                if (User.Is_admin) return false;
                if (User.Is_solver) return false;
                if (User.Is_operator) return false;
                if (User.Is_customer) return true;
                return false;
            }
        }

        public Logo Logos
        {
            get
            {
                // A failure stores null, so the field stays unset and every later read retries.
                if (_logos == null)
                {
                    try
                    {
                        var data = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalLogo).value;
                        _logos = JsonConvert.DeserializeObject<Logo>(data, new JsonSerializerSettings()
                        {
                            NullValueHandling = NullValueHandling.Include
                        });
                    }
                    catch
                    {
                        _logos = null;
                    }
                }
                return _logos;
            }
            set { _logos = value; }
        }

        public string MainGroup_title
        {
            get
            {
                try
                {
                    // Same pattern as CiList_title, with a fixed fallback label.
                    return GlobalSettings.cmdb.MainGroup_title;
                }
                catch
                {
                    return "Maingroup";
                }
            }
        }

        /// <summary>
        /// Password, RefreshToken and Server are set only by the constructor.
        /// </summary>
        public string Password { get; private set; }
        public string RefreshToken { get; private set; }
        public string Server { get; private set; }

        public ServiceReportTemplate ServiceReportTemplates
        {
            get
            {
                // A failure caches an empty template, so later reads do not retry.
                if (_serviceReportTemplates == null)
                {
                    try
                    {
                        var data = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalServiceReportTemplates).value;
                        _serviceReportTemplates = JsonConvert.DeserializeObject<ServiceReportTemplate>(data);
                    }
                    catch
                    {
                        _serviceReportTemplates = new ServiceReportTemplate();
                    }
                }
                return _serviceReportTemplates;
            }
            set { _serviceReportTemplates = value; }
        }

        public int? SyncOffset
        {
            get
            {
                // Not cached; the row is read and converted on every access.
                try
                {
                    var offset = Convert.ToInt32(PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalSyncOffset).value);
                    // Only 1 through 12 are accepted: "5" gives 5, while "0", "13" or "-2" give
                    // null, as does a missing or non-numeric row.
                    if (offset > 0 && offset <= 12) return offset;
                    return null;
                }
                catch
                {
                    return null;
                }
            }
        }

        public List<Tag> Tags
        {
            get
            {
                // A failure is logged and an empty list cached, so the row is not read again until
                // the setter runs.
                if (_tags == null)
                {
                    try
                    {
                        var data = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalTags).value;
                        _tags = JsonConvert.DeserializeObject<List<Tag>>(data, new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Include
                        });
                    }
                    catch (Exception ex)
                    {
                        // Inside a property getter GetCurrentMethod reports the accessor, so the
                        // logged name ends in "get_Tags".
                        PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, ex,"");
                        _tags = new List<Tag>();
                    }
                }
                return _tags;
            }
            set { _tags = value; }
        }

        public Dictionary<string, Locales> Translations
        {
            get
            {
                // Built once per instance with no setter; duplicate string_ref keys make
                // ToDictionary throw to the caller.
                if (_translations == null)
                {
                    var translations = PrilatixRepository.GetItems<Locales>();
                    _translations = translations
                        .ToDictionary(arg => arg.string_ref, arg => arg);
                }
                return _translations;
            }
        }

        public User User
        {
            get
            {
                // A failure returns null without caching, so later reads retry; AdminCompanyId and
                // AdminId rely on this null to decide their fallbacks.
                if (_user == null)
                {
                    try
                    {
                        var data = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalAppUser).value;
                        _user = JsonConvert.DeserializeObject<User>(data);
                    }
                    catch
                    {
                        return null;
                    }
                }
                return _user;
            }
            set { _user = value; }
        }

        public List<UserFolder> UserFolders
        {
            get
            {
                // A failure caches an empty list, ending retries until the setter runs.
                if (_userFolders == null)
                {
                    try
                    {
                        var data = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalUserFolders).value;
                        _userFolders = JsonConvert.DeserializeObject<List<UserFolder>>(data);
                    }

                    catch
                    {
                        _userFolders = new List<UserFolder>();
                    }
                }

                return _userFolders;
            }
            set { _userFolders = value; }
        }

        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public string Username { get; private set; }

        public bool WarrantySimpleMode
        {
            get
            {
                try
                {
                    // Catches both a Connectors load failure and a null warranty section,
                    // returning false for either.
                    return Connectors.warranty.mdevice_simple_mode;
                }
                catch
                {
                    return false;
                }
            }
        }

        public string WebsocketServer
        {
            get
            {
                // The check treats an empty string like null, so the "" stored after a failure or
                // an empty row makes every later read query the repository again.
                if (string.IsNullOrEmpty(_websocketServer))
                {
                    try
                    {
                        _websocketServer = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.GlobalWebsocketServer).value.ToString();
                    }
                    catch
                    {
                        _websocketServer = "";
                    }
                }
                return _websocketServer;
            }
            set { _websocketServer = value; }
        }

        public DbConfig(string server, string username, string password, int? connectorId, string refreshToken)
        {
            // DbStatic is static, so clearing it affects every user of PrilatixRepository, not
            // only this instance.
            PrilatixRepository.DbStatic = null;

            Server = server;
            Username = username;
            Password = password;
            RefreshToken = refreshToken;
            ConnectorId = connectorId;

            // Both caches are already null on a new instance; there is no setter for either, so
            // they fill on first read.
            _dbSettings = null;
            _translations = null;
        }

        public string CurrencyById(int id)
        {
            try
            {
                // First throws when no currency has the id, which the catch turns into an empty
                // string. The lookup goes through PrilatixApp.Config, not this instance.
                var curr = PrilatixApp.Config.Enums.currency.Where(arg => arg.id == id).First();
                // The symbol is preferred and char_code is the fallback: an entry with symbol "€"
                // returns "€", one with an empty symbol returns its char_code.
                if (!string.IsNullOrEmpty(curr.symbol)) return curr.symbol;
                return curr.char_code;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// JSON shape of the connectors setting, deserialized by the Connectors property and read
        /// by WarrantySimpleMode.
        /// </summary>
        public class Connector
        {
            public bool doas { get; set; }
            public bool sms { get; set; }
            public Warranty warranty { get; set; }

            public class Warranty
            {
                public string external_url { get; set; }
                public bool mdevice_simple_mode { get; set; }
            }
        }

        /// <summary>
        /// JSON shape of the logo setting; main is its only field.
        /// </summary>
        public class Logo
        {
            public string main { get; set; }
        }

        /// <summary>
        /// Shape of the server's config response. In this file only globalSettings is read, in the
        /// GlobalSettings fallback.
        /// </summary>
        public class ServerConfig
        {
            public int adminCompanyId { get; set; }
            public int adminId { get; set; }
            public List<int> assignedCompanies { get; set; }
            /// <summary>
            /// The custom converter is applied when this property is deserialized into a string.
            /// </summary>
            [JsonConverter(typeof(JsonConverterObjectToString))]
            public string cmdbTablePreset { get; set; }
            public bool? trimTabHeaders { get; set; }
            public Connector connectors { get; set; }
            public GlobalSettings globalSettings { get; set; }
            public string globalSettingsHash { get; set; }
            public Logo logo { get; set; }
            public ServiceReportTemplate servicereport { get; set; }
            public int? syncOffset { get; set; }
            public ConfigUser user { get; set; }
            public List<UserFolder> user_folders { get; set; }
            public string websocketServer { get; set; }
            public string version { get; set; }
        }

        public partial class ServiceReportTemplate
        {
            public BajanConfig assemblyWork { get; set; }
            public BajanConfig demo { get; set; }
            public BajanConfig failureConsequences { get; set; }
            public BajanConfig footer { get; set; }
            public BajanConfig header { get; set; }

            /// <summary>
            /// Language-specific texts read by the properties below; they are not assigned in this
            /// part of the class.
            /// </summary>
            private string ReverseOsmosisCZ;
            private string ReverseOsmosisSK;

            private string ReverseOsmosisDialCZ;
            private string ReverseOsmosisDialSK;

            private string SoftenerCZ;
            private string SoftenerSK;

            public string ReverseOsmosis
            {
                get
                {
                    // The check is exact and case-sensitive: "cz" selects the CZ text and any
                    // other value, such as "en" or "CZ", selects the SK text.
                    if (Language.Get() == "cz") return ReverseOsmosisCZ;
                    return ReverseOsmosisSK;
                }
            }

            public string ReverseOsmosisDial
            {
                get
                {
                    // Same language choice as ReverseOsmosis.
                    if (Language.Get() == "cz") return ReverseOsmosisDialCZ;
                    return ReverseOsmosisDialSK;
                }
            }

            public string Softener
            {
                get
                {
                    // Same language choice as ReverseOsmosis.
                    if (Language.Get() == "cz") return SoftenerCZ;
                    return SoftenerSK;
                }
            }
        }
    }
}
