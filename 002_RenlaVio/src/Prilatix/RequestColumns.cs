/*
 * Builds and caches the column set for request grid views: a ColumnsConfig with one column per
 * request field, followed by one column per custom property. The Columns property creates the set
 * lazily through Create and keeps it until Dispose clears it, so the next read builds it again.
 * Create first loads lookup lists (priorities, statuses, types, service areas, solvers, CMDB
 * items, tags) once. It then adds columns whose lambdas read a Request row for display text,
 * filter ids, images, colours, tooltips and editors from those captured lookups instead of
 * querying per row. Settings and ACL checks run while the set is built, so their results hold
 * until a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenlaVio;
using RenlaVio.v2;
using RenlaVio.v2.Services;
using Eto.Drawing;
using ValroRo;
using Newtonsoft.Json;
using Color = Eto.Drawing.Color;

namespace Prilatix
{
    /// <summary>
    /// Static holder for the shared column set; every caller of Columns gets the same ColumnsConfig
    /// instance until Dispose is called.
    /// </summary>
    public static class RequestColumns
    {

        /// <summary>
        /// Cached result of Create; null before the first read of Columns and again after Dispose.
        /// </summary>
        private static ColumnsConfig _columns;

        /// <summary>
        /// Only drops the cached reference; the next read of Columns calls Create again, which
        /// reloads the lookup lists and re-evaluates every settings and ACL flag, so such changes
        /// show up only after Dispose and a new read.
        /// </summary>
        public static void Dispose()
        {
            _columns = null;
        }
        
        /// <summary>
        /// Builds the set on first use and hands back the same instance on every later read.
        /// </summary>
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
        /// Builds a fresh ColumnsConfig on each call and does not touch the cache; only the Columns
        /// getter stores the result. Every call runs all the lookup queries below again.
        /// </summary>
        public static ColumnsConfig Create()
        {
            var columns = new ColumnsConfig()
            {
                SortBy = 1002,
                SortOrder = 1001,
                ColsId = 1009,
                CreateManagerAction = (o, s) =>
                {
                    // Picks the editor manager for a row: the string "advanced" gives a
                    // RequestAdvancedManager, any other string gives a RequestBasicManager, and an
                    // object that is not a Request gives null.
                    if (o is Request request)
                    {
                        if (s == "advanced") {
                            return new RequestAdvancedManager(request);
                        }

                        return new RequestBasicManager(request);
                    }

                    return null;
                }
            };

            #region caching
            
            // Both services are created once per build and captured by the navigation actions of
            // the connected-CI and related-request columns.
            RenlaVio.v2.Services.INavigationService navigationService = new RenlaVio.v2.Services.NavigationService();
            ICmdbService cmdbService = new CmdbService();
            // Holds bitmaps for the priority column's GetImage, keyed by resource path. It lives
            // as long as this column set, so each priority icon is loaded from resources once and
            // then reused for every row.
            var iconsCache = new Dictionary<string, Bitmap>();
            
            // Transparent icon that the status column returns for rows with no status to show, so
            // those cells still get an image of the same kind.
            Image emptyStatus =  ControlBoxUtils.CreateStatusIcon(Colors.Transparent);
            // The lookup lists are fetched here once per build, not per row. The lists serve as
            // filter DataSets, and the dictionaries built from them serve the per-row display
            // lookups.
            var priorities = EnumManager.RequestPriorities(-1, true);
            var statuses = EnumManager.RequestStatuses(-1, true);
            var types = EnumManager.RequestTypes(-1, true);
            var catAreasAll = EnumManager.RequestCatAreasAllByCompany();
            // The second argument passed to Solvers is the negation of the use_solver_group
            // setting. The resulting list backs the assignee, full-name and assistant-resource
            // columns.
            var solvers = PrilatixApp.Config.GlobalSettings.request.use_solver_group ? (InovaObjectManager.Solvers(new int[] { }, false)) : (InovaObjectManager.Solvers(new int[] { }, true));
            var solverGroups = InovaObjectManager.SolverGroups(new int[] { });
            var branches = InovaObjectManager.GetCmdbCi(5, 0, true, "");
            var places = InovaObjectManager.GetCmdbCi(4, 0, true, "");
            var contractTypes = EnumManager.ContractTypes(-1, false);

            // DistinctBy keeps the first item for each id before ToDictionary, which would throw
            // on a repeated key. For example, two priorities that both have id 2 leave only the
            // first one's value in the map.
            var prioritiesDictionary = priorities.DistinctBy(arg => arg.id).ToDictionary(arg => arg.id, arg => arg.value);
            var statusesDictionary = statuses.DistinctBy(arg => arg.id).ToDictionary(arg => arg.id, arg => arg.value);
            var typesDictionary = types.DistinctBy(arg => arg.id).ToDictionary(arg => arg.id, arg => arg.value);
            var solversDictionary = solvers.DistinctBy(arg => arg.id).ToDictionary(arg => arg.id, arg => arg.value);
            var branchessDictionary = branches.DistinctBy(arg => arg.id).ToDictionary(arg => arg.id, arg => arg.value);
            var placesDictionary = places.DistinctBy(arg => arg.id).ToDictionary(arg => arg.id, arg => arg.value);
            // Loads the custom tags, with the query parameter bound to the slug "custom-tag" and
            // admin_id above zero. Each Tag is mapped to an InovaObject (id, name as value) so
            // that the list can serve as the tags column's DataSet.
            var custTagsList = PrilatixRepository
                .Query<Tag>("SELECT TAG.id, TAG.name FROM TAG WHERE TAG.slug = ? AND TAG.admin_id > 0", "custom-tag")
                .Select(arg => new InovaObject() { id = arg.id, value = arg.name }).ToList();

            // Rebuilds the service-area lookup as company key to (area id to name). If a company
            // key appears more than once in catAreasAll, its areas are merged into one inner map,
            // and within a company the first name seen for an area id wins. The display lambdas
            // fall back to the entry under key 0 when a company has none of its own.
            var catAreasDictionary = new Dictionary<object, Dictionary<object, string>>();
            foreach (var catAreaAll in catAreasAll) {
                if (!catAreasDictionary.ContainsKey(catAreaAll.Key)) {
                    catAreasDictionary.Add(catAreaAll.Key, new Dictionary<object, string>());
                }
                foreach (var catArea in catAreaAll.Value) {
                    if (!catAreasDictionary[catAreaAll.Key].ContainsKey(catArea.id)) {
                        catAreasDictionary[catAreaAll.Key].Add(catArea.id, catArea.value);
                    }
                }
            }

            #endregion

            #region row name

            // The CASE expression takes req_num when it is above zero and req_year_num otherwise.
            // The display lambda shows the translated "new" label for requests whose mobile_sync
            // is New, and the request's Header for all others.
            columns.Columns.Add(new TextColumn("CASE WHEN (Request.req_num > 0) THEN Request.req_num ELSE Request.req_year_num END", Language.Translate("cdesk_default_number"), arg => {
                if (arg is Request request) {
                    if (request.mobile_sync == Enums.ObjectStatus.New) {
                        return Language.Translate("cdesk_new_lbl");
                    } else {
                        // Any exception while reading Header becomes an empty cell. The same
                        // try/catch pattern in the columns below maps any exception from a getter
                        // or lookup to an empty string.
                        try {
                            return request.Header;
                        }
                        catch {
                            return "";
                        }
                    }
                } else {
                    return "";
                }
            }, true)
            {
                // Right-aligned column with numeric filtering and data type, even though the cell
                // shows the Header text or the new label.
                IsRightAligned = true,
                DefaultWidth = 75,
                Enabled = true,
                FilterType = FilterType.Number,
                DataType = DataType.Number,
                AltTitle = Language.Translate("req_request_number_lbl"),
                GetBackground = (obj, editable, selected) => {
                    // Only internal requests, where hidden_for_customer or not_for_customer equals
                    // 1, get a background of their own. A selected, non-editable cell gets
                    // RequestInternalCellSelected, and every other combination gets
                    // RequestInternal. So editable=false, selected=true gives the selected colour,
                    // while editable=true, selected=true gives RequestInternal. All other rows
                    // return null.
                    if (obj is Request request) {
                        if (request.hidden_for_customer == 1 || request.not_for_customer == 1) {
                            if (!editable && !selected) {
                                return PrilatixColors.RequestInternal;
                            }
                            if (!editable && selected) {
                                return PrilatixColors.RequestInternalCellSelected;
                            }
                            return PrilatixColors.RequestInternal;
                        }
                    }
                    return null;
                },
            });

            #endregion

            #region created time

            columns.Columns.Add(new TextColumn("Request.idatetime", Language.Translate("cdesk_default_created_at"), arg => {
                if (arg is Request request) {
                    try {
                        // Year 1 marks the default DateTime value (0001-01-01), which is treated
                        // as unset and shown as an empty cell; each date column below uses the
                        // same check.
                        if (request.idatetime.Year == 1) {
                            return "";
                        } else {
                            return DateTimeHelper.DateWithTime(request.idatetime);
                        }
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true)
            {
                Enabled = true,
                FilterType = FilterType.Date,
                DataType = DataType.Date
            });

            #endregion

            #region customer

            // The cell shows company_name, but filtering works on the company id.
            columns.Columns.Add(new TextColumn("Company.customer", Language.Translate("customer"), arg => {
                if (arg is Request request) {
                    try {
                        return request.company_name;
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                // Filter choices come from a query over the Company table. The five strings hold
                // the table, the selected columns with name aliased as value, two condition
                // fragments on status, and the ordering by name. altKey points the filter at
                // Company.id, which is why GetId returns id_company and not the displayed name.
                Enabled = true,
                FilterType = FilterType.ObjectQuery,
                DataQuery = new string[] { "Company", "id, name as value", "status='A' and id", "status='A' AND name_nd", "ORDER BY name ASC" },
                altKey = "Company.id",
                DataType = DataType.Number,
                GetId = (arg) => {
                    if (arg is Request request) {
                        return request.id_company;
                    }
                    return null;
                },
                EditField = manager => {
                    // Returns the customer editor only when the manager is a RequestBasicManager
                    // or a type derived from it; any other manager yields null. The other
                    // EditField lambdas follow the same test.
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.Customer;
                    }

                    return null;
                }
            });

            #endregion

            #region created by

            columns.Columns.Add(new TextColumn("Request.creator", Language.Translate("cdesk_default_created_by"), arg => {
                if (arg is Request request) {
                    try {
                        return request.creator;
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                Enabled = true,
                FilterType = FilterType.String,
                DataType = DataType.String
            });

            #endregion

            #region title

            // The title is the only built-in column marked Highlighted.
            columns.Columns.Add(new TextColumn("Request.req_title", Language.Translate("req_request_title_lbl"), arg => {
                if (arg is Request request) {
                    try {
                        return request.req_title;
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                DefaultWidth = 150,
                Enabled = true,
                Highlighted = true,
                FilterType = FilterType.String,
                DataType = DataType.String,
                EditField = manager => {
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.Title;
                    }

                    return null;
                }
            });

            #endregion

            #region Description

            columns.Columns.Add(new TextColumn("Request.req_text", Language.Translate("req_request_description_lbl"), arg => {
                if (arg is Request request) {
                    try {
                        // The HtmlConvert output is tidied in a fixed order: double tabs are
                        // removed, newline+tab pairs are removed, the remaining tabs become
                        // spaces, and then one pass turns each pair of spaces into one. The order
                        // matters: "a\n\t\tb" loses the double tab first and keeps its newline as
                        // "a\nb". Three spaces shrink only to two, because Replace runs once.
                        return StringUtils.HtmlConvert(request.req_text)
                            .Replace("\t\t", "")
                            .Replace("\n\t", "")
                            .Replace("\t", " ")
                            .Replace("  ", " ")
                            .TrimStart();
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                DefaultWidth = 200,
                IsHtml = true,
                Enabled = true,
                CustomTooltip = arg => {
                    // The tooltip repeats the cleanup of the cell text and then limits its length.
                    // Text longer than 405 characters is cut to 400 plus five dots, so a
                    // 406-character text becomes 405 characters, while texts of 401 to 405
                    // characters stay whole.
                    if (arg is Request request) {
                        try {
                            var descr = StringUtils.HtmlConvert(request.req_text);
                            descr = descr.Replace("\t\t", "");
                            descr = descr.Replace("\n\t", "");
                            descr = descr.Replace("\t", " ");
                            descr = descr.Replace("  ", " ");
                            descr = descr.TrimStart();
                            if (descr.Length > 405) {
                                descr = descr.Substring(0, 400) + ".....";
                            }

                            // New unsynced requests show only the text. Others get a first line
                            // made of Header, the lowercased translation of "from" and the
                            // creator, followed by the text on a new line.
                            if (request.mobile_sync == Enums.ObjectStatus.New) {
                                return descr;
                            } else {
                                return request.Header + " " + Language.Translate("cdesk_default_from").ToLower() + " " + request.creator +
                                       "\n" + descr;
                            }
                        }
                        catch {
                            return "";
                        }
                    } else {
                        return "";
                    }
                },
                FilterType = FilterType.String,
                DataType = DataType.String,
                EditField = manager => {
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.Description;
                    }
                    return null;
                },
                GetId = (arg) => {
                    // The full req_text serves as the id. Non-requests give an empty string here,
                    // where the other GetId lambdas give null.
                    return arg is Request { } request ? request.req_text : "";
                },
            });

            #endregion

            #region Assigned resource

            columns.Columns.Add(new TextColumn("User.nick", Language.Translate("assignee_abbr"), arg => {
                if (arg is Request request) {
                    try {
                        return request.solver_name;
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                // Filtering and editing use id_solver, matched against the solvers list through
                // the altKey User.id, while the cell shows the nick.
                GetId = (arg) => {
                    if (arg is Request request) {
                        return request.id_solver;
                    }

                    return null;
                },
                Enabled = true,
                FilterType = FilterType.Object,
                DataSet = solvers,
                altKey = "User.id",
                DataType = DataType.Number,
                EditField = manager => {
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.Solver;
                    }

                    return null;
                }
            });

            #endregion

            #region Resource - Full Name

            // Uses the same solver id, DataSet, altKey and editor as the assignee column but shows
            // the full name; it starts disabled.
            columns.Columns.Add(new TextColumn("User.name", Language.Translate("req_request_solver_lbl"), arg => {
                if (arg is Request request) {
                    try {
                        return request.solver_name_full;
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                GetId = (arg) => {
                    if (arg is Request request) {
                        return request.id_solver;
                    }

                    return null;
                },

                Enabled = false,
                FilterType = FilterType.Object,
                DataSet = solvers,
                altKey = "User.id",
                DataType = DataType.Number,
                EditField = manager => {
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.Solver;
                    }

                    return null;
                }
            });

            #endregion

            #region Assigned team

            columns.Columns.Add(new TextColumn("SolverGroup.nick", Language.Translate("cdesk_req_solver_group"), arg => {
                if (arg is Request request) {
                    try {
                        return request.solver_group_name;
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                // The filter and editor work on solver_group_id. The column is enabled by default
                // only when the solver-group setting is on, and it is disabled outright without
                // read access to the solver-group field; both flags are fixed at build time.
                GetId = (arg) => {
                    if (arg is Request request) {
                        return request.solver_group_id;
                    }

                    return null;
                },
                Enabled = PrilatixApp.Config.GlobalSettings.request.use_solver_group,
                DisabledByAcl = !Acl.Access(Acl.Modules.request_fields_solverGroupId, Acl.Action.Read),
                FilterType = FilterType.Object,
                DataSet = solverGroups,
                altKey = "SolverGroup.id",
                DataType = DataType.Number,
                EditField = manager => {
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.SolverGroup;
                    }

                    return null;
                }
            });

            #endregion

            #region Priority

            columns.Columns.Add(new TextColumn("Request.req_priority", Language.Translate("req_request_priority_lbl"), arg => {
                if (arg is Request request) {
                    try {
                        // The priority name comes from the deduplicated map. An unknown priority
                        // throws KeyNotFoundException, which the catch turns into an empty cell.
                        return prioritiesDictionary[request.req_priority];
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                GetId = (arg) => {
                    if (arg is Request request) {
                        return request.req_priority;
                    }

                    return null;
                },
                Enabled = true,
                ShowTooltip = true,
                FilterType = FilterType.Object,
                DataSet = priorities,
                DataType = DataType.Number,
                DefaultWidth = 75,
                GetImage = arg => {
                    // Finds the priority entry for the row. When that entry has an image path, the
                    // bitmap is taken from iconsCache, or loaded with Bitmap.FromResource and
                    // stored under that path. No match, or an empty path, gives null and no icon.
                    if (arg is Request request) {
                        var ret = priorities.FirstOrDefault(a => (int) a.id == request.req_priority);
                        if (ret != null && !String.IsNullOrEmpty(ret.ImagePath)) {
                            if (iconsCache.TryGetValue(ret.ImagePath, out var bitmap)) {
                                return bitmap;
                            }
                            var b = Bitmap.FromResource(ret.ImagePath);
                            iconsCache.Add(ret.ImagePath, b);
                            return b;
                        }
                    }
                    return null;
                },
                EditField = manager => {
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.Priority;
                    }

                    return null;
                }
            });
            #endregion

            #region Status

            columns.Columns.Add(new TextColumn("Request.req_status", Language.Translate("req_request_status_lbl"), arg => {
                // New unsynced requests and status 0 show no text. Otherwise the name comes from
                // the status map, and a missing id ends in the catch as an empty string.
                if (arg is Request request && request.mobile_sync != Enums.ObjectStatus.New) {
                    try {
                        if (request.req_status == 0) {
                            return "";
                        }
                        return statusesDictionary[request.req_status];
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                GetId = (arg) => {
                    if (arg is Request request) {
                        return request.req_status;
                    }

                    return null;
                },
                Enabled = true,
                FilterType = FilterType.Object,
                DataSet = statuses,
                DataType = DataType.Number,
                EditField = manager => {
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.Status;
                    }
                    return null;
                },
                AltTitle = Language.Translate("cdesk_req_status"),
                GetImage = arg => {
                    // The icon follows the same rule as the text. New unsynced requests and
                    // non-requests get the transparent emptyStatus, and others get the Image of
                    // the matching status entry, or null when none matches. ShowImageWithText
                    // draws the icon beside the text.
                    if (arg is Request request && request.mobile_sync != Enums.ObjectStatus.New) {
                        var ret = statuses.FirstOrDefault(a => (int) a.id == request.req_status);
                        return ret?.Image;
                    }
                    return emptyStatus;
                },
                ShowImageWithText = true
            });
            #endregion

            #region Type

            columns.Columns.Add(new TextColumn("Request.cat_type_id", Language.Translate("req_advanced_data_type_lbl"), arg => {
                if (arg is Request request) {
                    try {
                        // A cat_type_id of 0 means no type and shows an empty cell; ids missing
                        // from the map are handled by the catch.
                        if (request.cat_type_id == 0) {
                            return "";
                        }
                        return typesDictionary[request.cat_type_id];
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                GetId = (arg) => {
                    if (arg is Request request) {
                        return request.cat_type_id;
                    }

                    return null;
                },
                Enabled = true,
                FilterType = FilterType.Object,
                DataSet = types,
                DataType = DataType.Number,
                EditField = manager => {
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.Type;
                    }

                    return null;
                },
                AltTitle = Language.Translate("cdesk_req_type")
            });
            #endregion

            #region Service Item

            columns.Columns.Add(new TextColumn("Request.cat_area_id", Language.Translate("req_advanced_data_serviceArea_lbl"), arg => {
                if (arg is Request request) {
                    try {
                        // Area names are resolved per company. TryGetValue leaves dicItem null
                        // when id_company has no entry, and the map under key 0 is used instead.
                        // So id_company 12 without a map of its own reads area names from the key
                        // 0 map, and an area id missing there throws and leaves the cell empty.
                        if (request.cat_area_id == 0) {
                            return "";
                        }
                        catAreasDictionary.TryGetValue(request.id_company, out var dicItem);
                        if (dicItem == null) {
                            dicItem = catAreasDictionary[0];
                        }
                        return dicItem[request.cat_area_id];
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                // Filtering and editing use cat_area_id, while the filter choices come from the
                // key 0 entry of catAreasAll rather than from the row's own company.
                GetId = (arg) => {
                    if (arg is Request request) {
                        return request.cat_area_id;
                    }

                    return null;
                },
                Enabled = true,
                FilterType = FilterType.Object,
                DataSet = catAreasAll[0],
                DataType = DataType.Number,
                EditField = manager => {
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.CatArea;
                    }

                    return null;
                },
            });
            #endregion

            #region Service Item - 2nd

            // Uses the same per-company lookup and key 0 fallback as the primary service item,
            // applied to cat_area_2nd_id, and shares the same key 0 filter set.
            columns.Columns.Add(new TextColumn("Request.cat_area_2nd_id", Language.Translate("req_advanced_data_serviceArea_2nd"), arg => {
                if (arg is Request request) {
                    try {
                        if (request.cat_area_2nd_id == 0) {
                            return "";
                        }
                        catAreasDictionary.TryGetValue(request.id_company, out var dicItem);
                        if (dicItem == null) {
                            dicItem = catAreasDictionary[0];
                        }
                        return dicItem[request.cat_area_2nd_id];
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                GetId = (arg) => {
                    if (arg is Request request) {
                        return request.cat_area_2nd_id;
                    }

                    return null;
                },
                Enabled = true,
                FilterType = FilterType.Object,
                DataSet = catAreasAll[0],
                DataType = DataType.Number,
                EditField = manager => {
                    if ((manager as RequestBasicManager) is {} basicManager) {
                        return basicManager.CatArea2nd;
                    }

                    return null;
                },
                AltTitle = Language.Translate("cdesk_cat_area_2nd")
            });
            #endregion

            #region Response time

            columns.Columns.Add(new TextColumn("Request.reaction_due_date", Language.Translate("req_request_responseTime_lbl"), arg => {
                if (arg is Request request) {
                    try {
                        if (request.reaction_due_date.Year == 1) {
                            return "";
                        } else {
                            return DateTimeHelper.DateWithTime(request.reaction_due_date);
                        }
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                Enabled = true,
                FilterType = FilterType.Date,
                DataType = DataType.Date,
                DisabledByAcl = !Acl.Access(Acl.Modules.request_fields_reactionDueDate, Acl.Action.Read),
                GetForeground = obj => {
                    // Colours the due date red once it lies before the current local time while
                    // the request is still waiting for a response. This column turns
                    // HighlightDueTerms off and relies on this colour instead, unlike the
                    // completion, assign, close-as and desired date columns.
                    if (obj is Request request && request.reaction_due_date < DateTime.Now && request.IsWaitingForResponse) {
                        return Colors.Red;
                    }
                    return null;
                },
                HighlightDueTerms = false,
                EditField = manager => {
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.Response;
                    }

                    return null;
                }
            });
            #endregion

            #region Completion time

            columns.Columns.Add(new TextColumn("Request.req_due_date", Language.Translate("req_request_completionTime_lbl"), arg => {
                if (arg is Request request) {
                    try {
                        if (request.req_due_date.Year == 1) {
                            return "";
                        } else {
                            return DateTimeHelper.DateWithTime(request.req_due_date);
                        }
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                // Completion date column, shown by default, with due-term highlighting on; it is
                // disabled without read access to the due-date field.
                Enabled = true,
                FilterType = FilterType.Date,
                DataType = DataType.Date,
                HighlightDueTerms = true,
                DisabledByAcl = !Acl.Access(Acl.Modules.request_fields_dueDate, Acl.Action.Read),
                EditField = manager => {
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.Completion;
                    }

                    return null;
                }
            });

            #endregion

            #region Assign time

            columns.Columns.Add(new TextColumn("Request.assign_due_date", Language.Translate("req_request_assignTime_lbl"), arg => {
                if (arg is Request request) {
                    try {
                        if (request.assign_due_date.Year == 1) {
                            return "";
                        } else {
                            return DateTimeHelper.DateWithTime(request.assign_due_date);
                        }
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                // Assign and close-as dates use the same empty-on-default rule and due-term
                // highlighting as completion, but start disabled.
                Enabled = false,
                FilterType = FilterType.Date,
                DataType = DataType.Date,
                DisabledByAcl = !Acl.Access(Acl.Modules.request_fields_assignDueDate, Acl.Action.Read),
                HighlightDueTerms = true,
                EditField = manager => {
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.Assign;
                    }

                    return null;
                },
            });

            #endregion

            #region closeAs time

            columns.Columns.Add(new TextColumn("Request.req_as_due_date", Language.Translate("req_request_closeAsTime_lbl"), arg => {
                if (arg is Request request) {
                    try {
                        if (request.req_as_due_date.Year == 1) {
                            return "";
                        }
                        return DateTimeHelper.DateWithTime(request.req_as_due_date);
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                Enabled = false,
                FilterType = FilterType.Date,
                DataType = DataType.Date,
                DisabledByAcl = !Acl.Access(Acl.Modules.request_fields_asDueDate, Acl.Action.Read),
                HighlightDueTerms = true,
                EditField = manager => {
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.AltSolution;
                    }
                    return null;
                },
            });

            #endregion

            #region Fullfilment time

            // The key is a subquery summing Fill.duration for the request, while the cell sums the
            // loaded Fills itself. Durations are treated as seconds: fills of 1800 and 5400 give
            // 7200, a two-hour TimeSpan passed to BaseFill.CalcDuration. A null Fills collection
            // ends in the catch as an empty cell.
            columns.Columns.Add(new TextColumn("(SELECT sum(Fill.duration) FROM Fill WHERE request_id = Request.id)", Language.Translate("req_fulfillments_section"), arg => {
                if (arg is Request request) {
                    try {
                        double duration = 0;
                        foreach (var fill in request.Fills) {
                            duration += fill.duration;
                        }

                        return BaseFill.CalcDuration(TimeSpan.FromSeconds(duration));
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                Enabled = false,
                DisabledInFilter = true,
                FilterType = FilterType.String,
                DataType = DataType.String,
                DisableSort = true
            });

            #endregion

            #region Internal Fullfilment time

            // Sums InteralFills in the same way as the fulfilment column, with the subquery
            // joining InteralFill to Fill to reach the request. Unlike that column, it leaves
            // sorting on.
            columns.Columns.Add(new TextColumn("(SELECT sum(InteralFill.duration) FROM InteralFill JOIN Fill ON Fill.id = InteralFill.fill_id WHERE Fill.request_id = Request.id)", Language.Translate("req_fulfillments_internalFulfillments_lbl"), arg => {
                if (arg is Request request) {
                    try {
                        double duration = 0;
                        foreach (var fill in request.InteralFills) {
                            duration += fill.duration;
                        }

                        return BaseFill.CalcDuration(TimeSpan.FromSeconds(duration));
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                Enabled = false,
                DisabledInFilter = true,
                FilterType = FilterType.String,
                DataType = DataType.String
            });
            #endregion

            #region Branch

            // The branch name comes from the map built over GetCmdbCi results; a branch_id of 0
            // means none and shows empty, and unknown ids end in the catch.
            columns.Columns.Add(new TextColumn("Request.branch_id", Language.Translate("task_branch_lbl"), arg => {
                if (arg is Request request) {
                    try {
                        if (request.branch_id == 0) {
                            return "";
                        }
                        return branchessDictionary[request.branch_id];
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                GetId = (arg) => {
                    if (arg is Request request) {
                        return request.branch_id;
                    }

                    return null;
                },
                Enabled = false,
                FilterType = FilterType.Object,
                DataSet = branches,
                DataType = DataType.Number,
                EditFieldPrefix = "advanced",
                EditField = manager => {
                    // The branch and place columns carry EditFieldPrefix "advanced", the string
                    // CreateManagerAction maps to a RequestAdvancedManager. The editor is still
                    // returned only when the manager passes the RequestBasicManager test.
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.Branches;
                    }

                    return null;
                },
            });
            #endregion

            #region Places

            // Same lookup pattern as the branch column, using the places map and place_id.
            columns.Columns.Add(new TextColumn("Request.place_id", Language.Translate("task_place_lbl"), arg => {
                if (arg is Request request) {
                    try {
                        if (request.place_id == 0) {
                            return "";
                        }
                        return placesDictionary[request.place_id];
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                GetId = (arg) => {
                    if (arg is Request request) {
                        return request.place_id;
                    }

                    return null;
                },
                Enabled = false,
                FilterType = FilterType.Object,
                DataSet = places,
                DataType = DataType.Number,
                EditFieldPrefix = "advanced",
                EditField = manager => {
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.Places;
                    }

                    return null;
                },
            });
            #endregion

            #region updated by

            columns.Columns.Add(new TextColumn("UpdatedByUser.nick", Language.Translate("updatedby_lbl"), arg => {
                if (arg is Request request) {
                    try {
                        return request.updated_by_name;
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                Enabled = false,
                FilterType = FilterType.String,
                DataType = DataType.String
            });

            // Last-update time, using the same default-date rule as the other date columns; it
            // starts disabled.
            columns.Columns.Add(new TextColumn("Request.udatetime", Language.Translate("cm_watch_last_updated"), arg => {
                if (arg is Request request) {
                    try {
                        if (request.udatetime.Year == 1) {
                            return "";
                        } else {
                            return DateTimeHelper.DateWithTime(request.udatetime);
                        }
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                Enabled = false,
                FilterType = FilterType.Date,
                DataType = DataType.Date
            });
            #endregion

            #region requester

            columns.Columns.Add(new TextColumn("Request.applicant", Language.Translate("cdesk_req_applicant"), arg => {
                // applicant holds JSON that is deserialized into Request.Applicant on every render
                // just to read its name. A null or empty string skips parsing, and malformed JSON
                // or a null result ends in the catch as an empty cell.
                if (arg is Request request && !String.IsNullOrEmpty(request.applicant)) {
                    try {
                        return JsonConvert.DeserializeObject<Request.Applicant>(request.applicant).name;
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                Enabled = false,
                DisabledInFilter = true,
                DisabledByAcl = !Acl.Access(Acl.Modules.request_fields_applicant, Acl.Action.Read),
                FilterType = FilterType.String,
                DataType = DataType.String,
                EditField = manager => {
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.Applicant;
                    }

                    return null;
                }
            });

            #endregion

            #region entered by

            columns.Columns.Add(new TextColumn("EnteredBy.nick", Language.Translate("cdesk_userEnteredBy"), arg => {
                if (arg is Request request) {
                    try {
                        return request.entered_by_name;
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                Enabled = false,
                FilterType = FilterType.String,
                DataType = DataType.String,
                EditField = manager => {
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.UserEnteredBy;
                    }

                    return null;
                }
            });
            #endregion

            #region desired time

            columns.Columns.Add(new TextColumn("Request.desired_date", Language.Translate("cdesk_req_desiredTime"), arg => {
                if (arg is Request request) {
                    try {
                        // Desired date follows the shared date rule with due-term highlighting,
                        // and is disabled without read access to the desired-date field.
                        if (request.desired_date.Year == 1) {
                            return "";
                        } else {
                            return DateTimeHelper.DateWithTime(request.desired_date);
                        }
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                Enabled = false,
                FilterType = FilterType.Date,
                DataType = DataType.Date,
                DisabledByAcl = !Acl.Access(Acl.Modules.request_fields_desiredDate, Acl.Action.Read),
                HighlightDueTerms = true,
                EditField = manager => {
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.DesiredTime;
                    }

                    return null;
                }
            });
            #endregion

            #region other type time

            // Sums other_time over the fills as seconds, in the same way the fulfilment column
            // sums duration. The key FillsOtherTime is not a Table.column expression, and sorting
            // and filtering are both off.
            columns.Columns.Add(new TextColumn("FillsOtherTime", Language.Translate("req_fulfillments_realTime_lbl"), arg => {
                if (arg is Request request) {
                    try {
                        double duration = 0;
                        foreach (var fill in request.Fills) {
                            duration += fill.other_time;
                        }

                        return BaseFill.CalcDuration(TimeSpan.FromSeconds(duration));
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                Enabled = false,
                DisabledInFilter = true,
                FilterType = FilterType.String,
                DataType = DataType.String,
                DisableSort = true
            });
            #endregion

            #region Request - Assistant Resource - BLOB

            // The title drops colons from the translated label and lowercases it.
            columns.Columns.Add(new TextColumn("Request.other_solvers_blob", Language.Translate("req_request_assistantSolver_lbl").Replace(":", "").ToLower(), arg => {
                if (arg is Request request) {
                    try {
                        var sret = "";
                        // Each assistant id is looked up in the solvers list, and unknown ids show
                        // the translated unknown label. Every entry is followed by a space, so ids
                        // [3, 99] where only 3 is listed give the name for 3, a space, the unknown
                        // label, and a trailing space.
                        foreach (var item in request.other_solvers) {
                            var found = solvers.Find(arg2 => (int) arg2.id == item);
                            if (found != null) {
                                sret += found.value + " ";
                            }
                            else {
                                sret += Language.Translate("cm_updates_unknown") + " ";
                            }
                        }
                        return sret;
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                Enabled = false,
                DisabledInFilter = true,
                FilterType = FilterType.Object,
                DataSet = solvers,
                altKey = "User.id",
                DataType = DataType.Number,
                DisableSort = true,
                EditField = manager => {
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.AssistantSolver;
                    }

                    return null;
                }
            });
            #endregion

            #region deal code

            columns.Columns.Add(new TextColumn("Contract.rc_code", Language.Translate("deal") + " - " + Language.Translate("code"), arg => {
                if (arg is Request request) {
                    try {
                        return request.rc_code;
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                // Deal code with a numeric filter and data type; starts disabled.
                DefaultWidth = 75,
                Enabled = false,
                FilterType = FilterType.Number,
                DataType = DataType.Number
            });
            #endregion

            #region deal - type

            columns.Columns.Add(new TextColumn("Contract.cat_type_id", Language.Translate("deal") + " - " + Language.Translate("default_type"), arg => {
                if (arg is Request request) {
                    try {
                        // Scans the contract types for the one whose id, cast to int, equals
                        // rc_cat_type. No match falls through to the final return and gives an
                        // empty string.
                        foreach (var contractType in contractTypes) {
                            if (request.rc_cat_type == (int) contractType.id) {
                                return contractType.value;
                            }
                        }
                    }
                    catch {
                        return "";
                    }
                }

                return "";
            }, true) {
                // Enabled by default, but DisabledByAcl here is a settings check: the column is
                // disabled when the contract type settings are missing or their status is 0.
                Enabled = true,
                DisabledByAcl = PrilatixApp.Config.GlobalSettings.contract?.types == null || PrilatixApp.Config.GlobalSettings.contract.types.status == 0,
                FilterType = FilterType.Object,
                DataType = DataType.Number,
                DataSet = contractTypes,
                GetId = (arg) => {
                    if (arg is Request request) {
                        return request.rc_cat_type;
                    }
                    return null;
                }
            });
            #endregion

            #region connected CI's

            columns.Columns.Add(new NavigationCell("Request.devices_db", PrilatixApp.Config.CiList_title, arg => {
                if (arg is Request request) {
                    try {
                        // Cell text joins the device names with commas; a null devices collection
                        // ends in the catch.
                        return String.Join(",",request.devices.Select(arg2 => arg2.name));
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
                
            }, true)
            {
                DefaultWidth = 120,
                Enabled = false,
                DisableSort = true,
                FilterType = FilterType.Navigation,
                DataType = DataType.String,
                DisabledInFilter = true,
                NavigationAction =  async(id) => {
                    // Only int ids are handled. The CI is read from the local repository,
                    // refreshed through ReloadFromLocalDB, and the refreshed object is opened. An
                    // id with no stored CI does nothing.
                    if (navigationService != null && id is int intId) {
                        var cmdbCi = PrilatixRepository.GetItem<CmdbCi>(intId);
                        if (cmdbCi != null) {
                            cmdbCi = await cmdbService.ReloadFromLocalDB(cmdbCi);
                            await navigationService.OpenObject(cmdbCi);
                        }
                    }
                },
                NavigationItems = arg => {
                    // Offers each device as an InovaObject (id, name as value); the ids given to
                    // NavigationAction are these ids.
                    if (arg is Request request && request.devices != null) {
                        return request.devices.Select(arg2 => new InovaObject() {id = arg2.id, value = arg2.name}).ToList();
                    }
                    return null;
                }
            });
            #endregion

            #region Connencted Requests

            columns.Columns.Add(new NavigationCell("Request.req_to_req_relations", Language.Translate("request_to_request_relations"), arg => {
                    if (arg is Request request) {
                        try {
                            // Cell text joins the relation values with commas. The column is
                            // disabled without read access to the relations tab, or when the
                            // request-to-request relation setting is off.
                            return String.Join(",",request.ReqToReqRelations.Select(arg2 => arg2.value));
                        }
                        catch {
                            return "";
                        }
                    } else {
                        return "";
                    }
                
            }, true)
            {
                DefaultWidth = 120,
                Enabled = false,
                DisableSort = true,
                DisabledByAcl = !Acl.Access(Acl.Modules.request_tab_relations, Acl.Action.Read) || !PrilatixApp.Config.GlobalSettings.request.requestRealationToRequests,
                FilterType = FilterType.Navigation,
                DataType = DataType.String,
                DisabledInFilter = true,
                NavigationAction =  async(id) => {
                    // Opens the linked request by id from the local repository; ids with no stored
                    // request, and ids that are not int, do nothing.
                    if (navigationService != null && id is int intId) {
                        var request = PrilatixRepository.GetItem<Request>(intId);
                        if (request != null) {
                            await navigationService.OpenObject(request);
                        }
                    }
                },
                NavigationItems = arg => {
                    // A null or empty relation list gives null, meaning no navigation items.
                    if (arg is Request request && request.ReqToReqRelations != null && request.ReqToReqRelations.Count > 0) {
                        return request.ReqToReqRelations;
                    }
                    return null;
                }
            });
            #endregion

            #region deal title

            columns.Columns.Add(new TextColumn("Contract.rc_title", Language.Translate("deal") + "-" + Language.Translate("cdkes_default_title"), arg => {
                if (arg is Request request) {
                    try {
                        return request.rc_title;
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                DefaultWidth = 120,
                Enabled = false,
                FilterType = FilterType.String,
                DataType = DataType.String
            });

            #endregion

            #region Recent action

            columns.Columns.Add(new TextColumn("Request.last_action", Language.Translate("current_status_of_solution"), arg => {
                if (arg is Request request && request.LastAction != null) {
                    try {
                        // Shows the last action's date with time, then " - " and its title; rows
                        // without a LastAction show an empty cell.
                        return DateTimeHelper.DateWithTime(request.LastAction.date) + " - " + request.LastAction.title;
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                CustomTooltip = (arg) => {
                    if (arg is Request request && request.LastAction != null) {
                        // Fill details are shown as they are, without HTML conversion, only
                        // shortened to 400 characters plus five dots. A null detail is returned
                        // as it is.
                        if (request.LastAction.type == Request.LastActions.Type.Fill) {
                            var detail = request.LastAction.detail;
                            if (detail != null && detail.Length > 405)
                            {
                                detail = detail.Substring(0, 400) + ".....";
                            }
                            return detail;
                        }
                        // Other action types get their detail HTML-converted and cleaned like the
                        // description, then the same 405-character limit; any exception gives an
                        // empty string.
                        try {
                            var ret = StringUtils.HtmlConvert(request.LastAction.detail);
                            ret = ret.Replace("\t\t", "");
                            ret = ret.Replace("\n\t", "");
                            ret = ret.Replace("\t", " ");
                            ret = ret.Replace("  ", " ");
                            ret = ret.TrimStart();
                            if (ret.Length > 405)
                            {
                                ret = ret.Substring(0, 400) + ".....";
                            }
                            return ret;
                        }
                        catch {
                            return "";
                        }
                    }

                    // Rows without a LastAction return null here, not an empty string as the cell
                    // text does.
                    return null;
                },
                DefaultWidth = 200,
                DisabledInFilter = true,
                DisableSort = true,
                Enabled = true,
                FilterType = FilterType.String,
                DataType = DataType.String
            });

            #endregion

            #region offers

            columns.Columns.Add(new NavigationCell("Request.offer", Language.Translate("req_proposal_section"), arg => {
                if (arg is Request request) {
                    try {
                        // Cell text joins the offer values with commas. The column is disabled
                        // without read access to the offer tab, or when the offer settings are
                        // missing or not enabled.
                        return String.Join(",",request.Offers.Select(arg2 => arg2.value));
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                DefaultWidth = 120,
                Enabled = false,
                DisableSort = true,
                DisabledByAcl = !Acl.Access(Acl.Modules.request_tab_offer, Acl.Action.Read) || (PrilatixApp.Config.GlobalSettings.offer == null || PrilatixApp.Config.GlobalSettings.offer.enabled == false),
                FilterType = FilterType.Navigation,
                DataType = DataType.String,
                DisabledInFilter = true,
                NavigationAction = async (id) => {
                    if (navigationService != null && id is int intId) {
                        // Opens the offer as a web page through navigationService, with the id
                        // appended to a relative path together with a direct_link flag.
                        navigationService.OpenWebPage("?env_hsm=1/#!/cdesk/offer/" + intId + "?direct_link=true", "");
                    }
                },
                NavigationItems = arg => {
                    // A null or empty offer list gives null, meaning no navigation items.
                    if (arg is Request request && request.Offers != null && request.Offers.Count > 0) {
                        return request.Offers;
                    }
                    return null;
                }
            });
            #endregion

            #region Request weight

            columns.Columns.Add(new TextColumn("Request.request_weight", Language.Translate("request_weight"), arg => {
                if (arg is Request request) {
                    try {
                        return request.request_weight;
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                // Disabled unless the request_weight setting is on and the user may read the
                // weight field; BasePropertyDataType marks the value as Decimal.
                DefaultWidth = 150,
                DisabledByAcl = !PrilatixApp.Config.GlobalSettings.request.request_weight || !Acl.Access(Acl.Modules.request_fields_requestWeight, Acl.Action.Read),
                Enabled = true,
                FilterType = FilterType.Number,
                DataType = DataType.Number,
                BasePropertyDataType = CustomProperty.PropertyDataType.Decimal,
                EditField = manager => {
                    if ((manager as RequestBasicManager) is { } basicManager) {
                        return basicManager.Weight;
                    }

                    return null;
                }
            });
            #endregion

            #region tags

            columns.Columns.Add(new TextColumn("Request._tags", Language.Translate("cdesk_default_tags"), arg => {
                if (arg is Request request) {
                    try {
                        // Cell joins the selected tag names with ", ". The filter uses the
                        // ObjectJson type with the custom tags list as choices and "id" as the
                        // JSON key, and sorting is off.
                        return String.Join(", ", request.selectedTags.Select(t => t.name));
                    }
                    catch {
                        return "";
                    }
                } else {
                    return "";
                }
            }, true) {
                JsonObjectKey = "id",
                DefaultWidth = 150,
                DisabledByAcl = !Acl.Access(Acl.Modules.request_fields_tags, Acl.Action.Read),
                Enabled = false,
                DisableSort = true,
                DataSet = custTagsList,
                FilterType = FilterType.ObjectJson,
                DataType = DataType.String,
                BasePropertyDataType = CustomProperty.PropertyDataType.Decimal,
            });
            #endregion


            #region custom properties

            // Appends a column for each custom property returned by GetTypeProperties(0, 7), after
            // all the built-in columns. Each one is generated for "Request" and
            // "RequestProperties" with the "advanced" prefix.
            foreach (CustomPropertyColumns col in CustomPropertyColumns.GetTypeProperties(0, 7)) {
                columns.Columns.Add(ObjectProperties.GenerateColumn(col, false, "Request", "RequestProperties","advanced"));
            }
            #endregion

            // Returned without caching; only the Columns getter keeps it.
            return columns;
        }
    }
}
