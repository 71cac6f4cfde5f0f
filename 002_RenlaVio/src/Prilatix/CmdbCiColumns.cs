/*
 * Builds and caches the column set for the configuration-item list. The `Columns` getter calls
 * `Create` once and keeps the result in a static field until `Dispose` clears it. `Create` first
 * loads lookup lists: types, main groups, users, branches, places and statuses. It then adds text
 * and navigation columns, some of them only under configuration flags. It finishes with
 * custom-property columns, whose generator depends on the device version. Cell getters close over
 * the lookup lists, so those lists stay as loaded until the next rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenlaVio.v2.Services;
using ValroRo;

namespace Prilatix
{
    public class CmdbCiColumns
    {
        /// <summary>
        /// Cached result of `Create`, shared by every caller of `Columns`; null means the next read
        /// rebuilds it.
        /// </summary>
        private static ColumnsConfig _columns;

        /// <summary>
        /// Drops the cache so the next `Columns` read reloads all lookup lists and settings.
        /// </summary>
        public static void Dispose()
        {
            _columns = null;
        }

        public static ColumnsConfig Columns
        {
            get
            {
                if (_columns == null)
                {
                    _columns = Create();
                }

                return _columns;
            }    
        }

        /// <summary>
        /// Builds a new configuration on each call without touching the cache, so calling it
        /// directly never refreshes `Columns`.
        /// </summary>
        public static ColumnsConfig Create()
        {
            var navigationService = new RenlaVio.v2.Services.NavigationService();
            var discussionService = new DiscussionService();

            // The main-group list is loaded once and serves two purposes: the IT-monitoring check
            // and the main-group column's lookup data.
            var maingroupsList = CmdbMaingroup.GetMaingroups();
            // True when at least one active main group has category 14; only then are the
            // IT-monitoring columns appended near the end.
            bool itMonitoringDefined = maingroupsList.FirstOrDefault(arg => arg.active && (arg.category_id == 14)) != null;

            List<InovaObject> types = CmdbType.GetTypes().Select(arg => new InovaObject { id = arg.id, value = arg.name }).ToList();
            List<InovaObject> maingroups = maingroupsList.Select(arg => new InovaObject { id = arg.id, value = arg.name }).ToList();
            List<InovaObject> users = InovaObjectManager.Users();
            List<InovaObject> branches = InovaObjectManager.GetCmdbCi(5, 0, true, "");
            List<InovaObject> places = InovaObjectManager.GetCmdbCi(4, 0, true, "");

            // Branch and place names are looked up by id in these dictionaries, while the other
            // lookups scan their lists per cell.
            var branchessDictionary = branches.ToDictionary(arg => arg.id, arg => arg.value);
            var placesDictionary = places.ToDictionary(arg => arg.id, arg => arg.value);

            List<InovaObject> statuses = EnumManager.CiStatuses();

            // Maps the left number of each configured link entry to its right number; the map is
            // passed to every custom-property column generator below.
            Dictionary<int, int> conns = new Dictionary<int, int>();
            if(PrilatixApp.Config.GlobalSettings?.extsys?.connectors?.desktop_cmdb?.settings?.linkToReqProperties != null)
            {
                foreach(var lp in PrilatixApp.Config.GlobalSettings.extsys.connectors.desktop_cmdb.settings.linkToReqProperties)
                {
                    // An entry such as "12_34" yields conns[12] = 34, while an entry without
                    // exactly one underscore is ignored.
                    var parts = lp.Split('_');
                    if(parts != null && parts.Length == 2)
                    {
                        try
                        {
                            // A non-numeric part, or a key already added, throws here; the empty
                            // catch skips that entry and keeps the rest.
                            conns.Add(Convert.ToInt32(parts[0]), Convert.ToInt32(parts[1]));
                        }
                        catch
                        {
                        }
                    }
                }
            }

            var columns = new ColumnsConfig
            {
                SortBy = 15001,
                SortOrder = 15000,
                ColsId = 15002,
                CreateManagerAction = (obj, prefix) =>
                {
                    // Rows that are not `CmdbCi` get no manager.
                    var ci = obj as CmdbCi;
                    return ci != null ? new CmdbCiManager(ci) : null;
                }
            };


            // Its cell getter always returns an empty string, and sorting and normal filtering are
            // off; only the checkbox filter type gives it a role.
            if (PrilatixApp.Config.VeltanorWarehouse)
            {
                columns.Columns.Add(new TextColumn("","Doklad", (arg) => { return ""; }, true)
                {
                    DefaultWidth = 65,
                    Enabled = true,
                    DisableSort = true,
                    DisabledInFilter = true,
                    FilterType = FilterType.VeltanorCheckbox,
                    DataType = DataType.Number
                });
            }

            // Rows not yet synced (`mobile_sync` is New) show a translated label in place of their
            // id. The id is cast to object so both conditional branches share a type.
            columns.Columns.Add(new TextColumn("CmdbCi.id", Language.Translate("prilatix_default_number"), (arg) => (arg as CmdbCi) != null ? ((arg as CmdbCi).mobile_sync == Enums.ObjectStatus.New ? Language.Translate("prilatix_new_lbl") : (object)(arg as CmdbCi).id) : "", true)
            {
                IsRightAligned = true,
                DefaultWidth = 75,
                ServerColKey = "id",
                Enabled = true,
                FilterType = FilterType.Number,
                DataType = DataType.Number
            });
            // A `created_at` in year 1 is the unset `DateTime` default, so it is shown blank
            // rather than as a date.
            columns.Columns.Add(new TextColumn("CmdbCi.created_at", Language.Translate("prilatix_default_created_at"), (arg) => (arg as CmdbCi) != null ? ((arg as CmdbCi).created_at.Year == 1 ? "" : ((arg as CmdbCi).created_at).DateWithTime()) : "", true) { Enabled = true, FilterType = FilterType.Date, DataType = DataType.Date });
            // `commonLists` refers to the same list as `columns.Columns`, so adding through either
            // name appends to one collection.
            var commonLists = columns.Columns;
            // The `altKey` of "Company.id" lets `GetColumn(key, true)` find this column by the id
            // key instead of "Company.name".
            commonLists.Add(new TextColumn("Company.name",
                Language.Translate("customer"), (arg) => ((arg as CmdbCi)?.company_name ?? ""), true) { ServerColKey = "company_name", Enabled = true, FilterType = FilterType.ObjectQuery, DataQuery = new[] { "Company", "id, name as value", "status='A' and id", "status='A' AND name_nd", "ORDER BY name ASC" }, altKey= "Company.id", DataType = DataType.Number, GetId = (arg) => (arg as CmdbCi)?.company_id, EditField = (manager) => (manager as CmdbCiManager)?.Customer });

            // Each cell scans `maingroups` for a matching id; an unknown id gives an empty string.
            // `EditField` returns null here.
            columns.Columns.Add(new TextColumn("CmdbCi.maingroup_id",
                               PrilatixApp.Config.MainGroup_title, (arg) => { return (arg as CmdbCi) != null ? maingroups.Where(ci => (arg as CmdbCi).maingroup_id == (int)ci.id).FirstOrDefault()?.value ?? "" : ""; }, true)
            { ServerColKey = "maingroup_name", Enabled = true, FilterType = FilterType.Object, DataSet = maingroups, DataType = DataType.Number, GetId = (arg) => (arg as CmdbCi)?.maingroup_id, EditField = (manager) => null });

            columns.Columns.Add(new TextColumn("CmdbCi.type_id",
                PrilatixApp.Config.CiTypes_title, (arg) => { return (arg as CmdbCi) != null ? types.Where(ci => (arg as CmdbCi).type_id == (int)ci.id).FirstOrDefault()?.value ?? "" : ""; }, true)
            { ServerColKey = "ci_type_name", Enabled = true, FilterType = FilterType.Object, DataSet = types, DataType = DataType.Number, GetId = (arg) => (arg as CmdbCi)?.type_id, EditField = (manager) => null });
            
            columns.Columns.Add(new TextColumn("CmdbCi.name", Language.Translate("cdkes_default_title"), (arg) => (arg as CmdbCi)?.name ?? "", true) { ServerColKey = "name", Enabled = true, FilterType = FilterType.String, DataType = DataType.String, GetId = (arg) => (arg as CmdbCi)?.name , EditField = (manager) => (manager as CmdbCiManager)?.Title });

            columns.Columns.Add(new TextColumn("CmdbCi.description", Language.Translate("task_text_lbl"), (arg) => (arg as CmdbCi)?.description ?? "", true) { ServerColKey = "description", Enabled = true, FilterType = FilterType.String, DataType = DataType.String, GetId = (arg) => (arg as CmdbCi)?.description , EditField = (manager) => (manager as CmdbCiManager)?.Description });

            // A branch id of 0 or an id missing from the dictionary both render blank; `EditField`
            // returns null when no manager is given.
            columns.Columns.Add(new TextColumn("CmdbCi.branch_ci_id", Language.Translate("task_branch_lbl"), (arg) => { return (arg as CmdbCi) != null ? ((arg as CmdbCi).branch_ci_id == 0 ? "" : (branchessDictionary.TryGetValue((arg as CmdbCi).branch_ci_id, out var branchName) ? branchName : "")) : ""; }, true)
            { GetId = (arg) => (arg as CmdbCi)?.branch_ci_id, ServerColKey = "branch_name", Enabled = true, FilterType = FilterType.Object, DataSet = branches, DataType = DataType.Number, EditFieldPrefix = "", EditField = (manager) => { if (manager != null) { return (manager as CmdbCiManager)?.Branches; } return null; } });

            columns.Columns.Add(new TextColumn("CmdbCi.place_ci_id", Language.Translate("task_place_lbl"), (arg) => { return (arg as CmdbCi) != null ? ((arg as CmdbCi).place_ci_id == 0 ? "" : (placesDictionary.TryGetValue((arg as CmdbCi).place_ci_id, out var placeName) ? placeName : "")) : ""; }, true)
            { GetId = (arg) => (arg as CmdbCi)?.place_ci_id, ServerColKey = "place_name", Enabled = true, FilterType = FilterType.Object, DataSet = places, DataType = DataType.Number, EditFieldPrefix = "", EditField = (manager) => { if (manager != null) { return (manager as CmdbCiManager)?.Places; } return null; } });

            // Owner names come from a per-cell scan of the users list; an owner id with no match
            // shows blank.
            columns.Columns.Add(new TextColumn("CmdbCi.owner_id", Language.Translate("prilatix_owner"), (arg) => { return (arg as CmdbCi) != null ? users.Where(ci => (arg as CmdbCi).owner_id == (int)ci.id).FirstOrDefault()?.value ?? "" : ""; }, true)
            { ServerColKey = "owner_name", Enabled = true, FilterType = FilterType.Object, DataSet = users, DataType = DataType.Number, GetId = (arg) => (arg as CmdbCi)?.owner_id, EditField = (manager) => (manager as CmdbCiManager)?.Owner });

            columns.Columns.Add(new TextColumn("CmdbCi.status_id", Language.Translate("task_status_lbl"), (arg) => { return (arg as CmdbCi) != null ? statuses.Where(ci => (arg as CmdbCi).status_id == (int)ci.id).FirstOrDefault()?.value ?? "" : ""; }, true)
            { ServerColKey = "status_id", Enabled = true, FilterType = FilterType.Object, DataSet = statuses, DataType = DataType.Number, GetId = (arg) => (arg as CmdbCi)?.status_id, EditField = (manager) => (manager as CmdbCiManager)?.Status });
            // Added but disabled by default; as with `created_at`, a year-1 value renders blank.
            columns.Columns.Add(new TextColumn("CmdbCi.updated_at", Language.Translate("cm_watch_last_updated"), (arg) => (arg as CmdbCi) != null ? ((arg as CmdbCi).updated_at.Year == 1 ? "" : ((arg as CmdbCi).updated_at).DateWithTime()) : "", true) { Enabled = false, FilterType = FilterType.Date, DataType = DataType.Date });

            // This column exists only with the warehouse flag, and its cell text is the date of
            // the last discussion.
            if (PrilatixApp.Config.VeltanorWarehouse)
            {
                columns.Columns.Add(new NavigationCell("Discussion.insert_date", "Posledná diskusia",
                    (arg) => (arg as CmdbCi) != null ? ((arg as CmdbCi).last_discussion.Year == 1 ? "" : ((arg as CmdbCi).last_discussion).DateWithTime()) : "",
                    true)
                {
                    DefaultWidth = 150,
                    Enabled = true,
                    DisableSort = false,
                    DisabledInFilter = false,
                    FilterType = FilterType.NavigationDate,
                    DataType = DataType.Date,
                    NavigationAction = async (id) =>
                    {
                        // The id must arrive boxed as an int; any other value does nothing. The
                        // discussion is read locally, reloaded through `discussionService`, and
                        // then opened.
                        if (navigationService != null)
                        {
                            if (id is int voteId)
                            {
                                Discussion votes = PrilatixRepository.GetItem<Discussion>(voteId);
                                votes = await discussionService.ReloadFromLocalDB(votes);
                                await navigationService.OpenObject(votes);
                            }
                        }
                    },
                    NavigationItems = (arg) =>
                    {
                        // Produces at most one item, and only when the last-discussion date is set
                        // (year above 1); otherwise it returns null.
                        InovaObject dic = null;
                        if ((arg as CmdbCi) != null)
                        {
                            var rel = arg as CmdbCi;
                            if (rel.last_discussion.Year > 1)
                            {
                                dic = new InovaObject()
                                {
                                    id = rel.last_discussion_id,
                                    value = rel.last_discussion.DateWithTime(),
                                    customFields = new Dictionary<object, object>()
                                {
                                    { "read", rel.last_discussion_not_read == 0 },
                                    { "req_id", rel.last_discussion_req_id },
                                    { "tooltip", rel.last_discussion_user + "\n\n" + dhb(rel.last_discussion_text)}
                                }
                                };

                                return new List<InovaObject> { dic };
                            }
                        }
                        return null;
                    }
                });
            }

            // Cell text joins every related request as "Header: title" with commas, or is empty
            // when `RequestRelations` is null.
            columns.Columns.Add(new NavigationCell("RequestToCIRelations.request_id",
                Language.Translate("req_request_section"), 
                (arg) => (arg as CmdbCi)?.RequestRelations != null ? 
                    string.Join(",", (arg as CmdbCi).RequestRelations.Select(arg2 => arg2.Header + ": " + arg2.req_title))
                    : "",
                true)
            { 
                DefaultWidth = 150, 
                Enabled = false,
                DisableSort = true,
                FilterType = FilterType.Navigation,
                DataType = DataType.Number,
                DisabledInFilter = false,
                NavigationAction = async (id) =>
                {
                    if (navigationService != null)
                    {
                        if (id is int commentId)
                        {
                            // A request missing from the local repository is opened as a web page
                            // built from its id; a request found locally is opened as an object.
                            Request request = PrilatixRepository.GetItem<Request>(commentId);
                            if(request == null)
                            {
                                navigationService.OpenWebPage("?env_hsm=1/#!/prilatix/request/" + commentId.ToString() + "?direct_link=true");
                            }
                            else
                            {
                                await navigationService.OpenObject(request);
                            }
                        }
                    }
                },   
                DataQuery = new[] { 
                    "RequestToCIRelations JOIN CmdbCi ON RequestToCIRelations.device_id = CmdbCi.id",
                    "DISTINCT request_id as id, CASE WHEN (req_num > 0) THEN 'CDR-' || req_num || ': '|| req_title  ELSE 'CDR-' || req_year || '-' || req_year_num || ': ' || req_title END as value ",
                    "datetime(RequestToCIRelations.req_deleted_at) = datetime('0001-01-01 00:00:00') and datetime(RequestToCIRelations.deleted_at) = datetime('0001-01-01 00:00:00') and  request_id",
                    "datetime(RequestToCIRelations.req_deleted_at) = datetime('0001-01-01 00:00:00') and datetime(RequestToCIRelations.deleted_at) = datetime('0001-01-01 00:00:00') and RequestToCIRelations.req_num LIKE '%#searchfor#%' OR RequestToCIRelations.req_year LIKE '%#searchfor#%' OR RequestToCIRelations.req_title LIKE '%#searchfor#%' "
                    + " OR RequestToCIRelations.req_year_num LIKE '%#searchfor#%'",
                    "ORDER BY request_id DESC"
                },
                NavigationItems = (arg) =>
                {
                    // Returns one navigation item per related request, with the same "Header:
                    // title" text as the cell, or null when there are none.
                    if ((arg as CmdbCi) != null)
                    {
                        var rel = arg as CmdbCi;
                        if (rel.RequestRelations != null)
                        {
                            return rel.RequestRelations.Select(arg2 => new InovaObject { id = arg2.request_id, value = arg2.Header + ": " + arg2.req_title })
                                .ToList();
                        }
                    }

                    return null;
                }
        });

            // Eight string columns, all disabled by default, that are added only when the
            // main-group check above passed.
            if (itMonitoringDefined)
            {
                columns.Columns.Add(GenerateItMonitoringColumn("cm_email", (arg) => (arg as CmdbCi)?.cm_email ?? ""));
                columns.Columns.Add(GenerateItMonitoringColumn("cm_user", (arg) => (arg as CmdbCi)?.cm_user ?? ""));
                columns.Columns.Add(GenerateItMonitoringColumn("cm_location", (arg) => (arg as CmdbCi)?.cm_location ?? ""));
                columns.Columns.Add(GenerateItMonitoringColumn("cm_os", (arg) => (arg as CmdbCi)?.cm_os ?? ""));
                columns.Columns.Add(GenerateItMonitoringColumn("cm_chipset_serial_number", (arg) => (arg as CmdbCi)?.cm_chipset_serial_number ?? ""));
                columns.Columns.Add(GenerateItMonitoringColumn("cm_mainBoard_serial_number", (arg) => (arg as CmdbCi)?.cm_mainBoard_serial_number ?? ""));
                columns.Columns.Add(GenerateItMonitoringColumn("cm_chipset", (arg) => (arg as CmdbCi)?.cm_chipset ?? ""));
                columns.Columns.Add(GenerateItMonitoringColumn("pc_network_name", (arg) => (arg as CmdbCi)?.pc_network_name ?? ""));
            }

            // At or above this device version, properties get columns bound to the
            // `CmdbCi`/`CmdbCiProperties` tables; below it the older generator is used. Both
            // branches iterate the same property list and pass `conns`.
            var propertiesVersion = new System.Version("3.1.360");
            if (PrilatixApp.Config.MdeviceVersion >= propertiesVersion)
            {
                foreach (var objProperty in CustomPropertyColumns.GetTypeProperties(0, 0))
                {
                    columns.Columns.Add(ObjectProperties.GenerateColumn(
                        objProperty, false, "CmdbCi", "CmdbCiProperties", "", conns
                        ));
                }
            }
            else
            {
                foreach (var objProperty in CustomPropertyColumns.GetTypeProperties(0, 0))
                {
                    columns.Columns.Add(CustomPropertyColumns.GenerateColumn(
                        objProperty, false, conns
                        ));
                }
            }
            return columns;
        }

        /// <summary>
        /// The key serves as the column-key suffix, the translation key and the server column key.
        /// Every such column starts disabled and is marked `CM_IT_MONITORING`.
        /// </summary>
        private static TextColumn GenerateItMonitoringColumn(string key, Func<object, object> getVal)
        {
            return new TextColumn("CmdbCi." + key, Language.Translate(key), getVal, true)
            { ServerColKey = key, Enabled = false, FilterType = FilterType.String, DataType = DataType.String, CM_IT_MONITORING = true };
        }
        /// <summary>
        /// Converts HTML to text, caps its length and squeezes whitespace for tooltips; any
        /// exception yields an empty string.
        /// </summary>
        internal static string dhb(string text)
        {
            try
            {
                string result = StringUtils.HtmlConvert(text);
                // A 400-character result becomes 348 characters plus "...", 351 in total. Shorter
                // text is unchanged, and truncation runs before cleanup, so the final length may
                // be smaller.
                if (result.Length > 350)
                {
                    result = result.Substring(0, 348) + "...";
                }
				// Order matters: paired tabs and newline-tab pairs are removed first, then single
				// tabs become spaces. So "a\t\tb" becomes "ab" while "a\tb" becomes "a b".
				result = result.Replace("\t\t", "");
                result = result.Replace("\n\t", "");
                result = result.Replace("\t", " ");
                // One pass replaces non-overlapping pairs only, so four spaces shrink to two, not
                // to one.
                result = result.Replace("  ", " ");
                result = result.TrimStart();
                return result;
            }
            catch
            {
                return "";
            }
        }

    }
}
