/*
 * Builds and runs the SQL for the request list from the selected tab, the stored scope, the check
 * filters and the typed search text. Each query gathers an array of condition texts and one list
 * of parameters. Each helper appends its values as it writes its text, and array elements are
 * evaluated left to right, so the values line up with the '?' placeholders in the combined WHERE.
 * Refresh loads a page of the current tab into Items, PerformSearch fills SearchResult, and
 * SetSearchResult merges that into SearchItems, the DataSet the list shows. Each count property
 * runs its own count query with fresh parameters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ValroRo;

namespace Prilatix
{
    /// <summary>
    /// List of requests. The scope (DbSetting 1000: "my", "open", "completed", "all"), the check filters (1007, 1008, 1012, 1013), putting own requests first (1011), sort and search persist as DbSetting rows 1000 to 1015. Tabs: 0 all, 1 or 10 awaiting a response, 2 or 11 completion missed, 12 reaction missed, 13 to complete today or tomorrow, 3 others, 4 drafts.
    /// </summary>
    public class MainRequestManager : MainContentManager
    {
        /// <summary>
        /// The tab used by Refresh, PerformSearch and the no-text search count. It is changed only
        /// through SelectedTab, which also resets the page offset.
        /// </summary>
        private int currentTab = 0;

        public MainRequestManager() : base("")
        {
        }

        public override int? ColumnsConfigId => (int)DbSetting.Id.RequestSelectedColumns;
        public override bool UseLimit => true;
        public override string TableName => "Request";
        public override string ForceNewRecords => TableName;
        public override string Title => Language.Translate("prilatix_request_lbl");
        /// <summary>
        /// The view binds to SearchItems, so records reach it through SearchResult and
        /// SetSearchResult rather than straight from Items.
        /// </summary>
        public override IList DataSet => SearchItems;
        public override MenuManager.Section Section => MenuManager.Section.Request;

        public List<Request> Items { get; protected set; }
        public List<Request> SearchItems { get; protected set; }
        public List<Request> SearchResult { get; protected set; }
        public override object LastSearchResult => SearchResult;

        /// <summary>
        /// The solver group name comes from a second join on User under the alias SolverGroup,
        /// keyed by solver_group_id, so groups are rows of the User table here.
        /// </summary>
        public static string selectFields => "Request.*, Company.name as company_name, User.name as solver_name, SolverGroup.name as solver_group_name";

        /// <summary>
        /// LEFT JOINs keep requests that have no company, solver or group; their joined names are
        /// then NULL.
        /// </summary>
        public static string joinUserAndCompany => " LEFT JOIN Company ON Company.id = Request.id_company LEFT JOIN User ON User.id = Request.id_solver LEFT JOIN User as SolverGroup ON SolverGroup.id = Request.solver_group_id ";

        /// <summary>
        /// Values for MyFilterScope, kept apart from the tab ids 0 to 13 that GetCount takes.
        /// </summary>
        public const int MyFilterAll = 100;
        public const int MyFilterSolver = 101;
        public const int MyFilterOther = 102;

        /// <summary>
        /// Under the "my" scope: 100 all the user's requests, 101 those the user solves, 102 the
        /// others (as another solver or responsible person).
        /// </summary>
        public int MyFilterScope { get; set; } = MyFilterAll;

        /// <summary>
        /// Each of these runs a separate count query every time it is read. AwaitingCount and
        /// MissedCount use tabs 10 and 11, which TabCondition treats like 1 and 2.
        /// </summary>
        public int AllCount => GetCount(0);
        public int AwaitingCount => GetCount(10);
        public int MissedCount => GetCount(11);
        public int OtherCount => GetCount(3);
        public int DraftCount => GetCount(4);

        public int FILTER_AWAIT_RESPONSE_COUNT => GetCount(10);
        public int FILTER_MISSED_COMPLETTION_COUNT => GetCount(11);
        public int FILTER_MISSED_REACTION_COUNT => GetCount(12);
        public int FILTER_TODO_COUNT => GetCount(13);

        public int FILTER_MY_ALL_COUNT => MyCount(MyFilterAll);
        public int FILTER_MY_SOLVER_COUNT => MyCount(MyFilterSolver);
        public int FILTER_MY_OTHER_COUNT => MyCount(MyFilterOther);

        /// <summary>
        /// Counts the "my" scope split by myScope directly, bypassing TabCondition and the stored
        /// scope, so the number does not change with the selected tab or the scope setting. The
        /// check, user, quick and not-synced filters still apply.
        /// </summary>
        private int MyCount(int myScope)
        {
            var args = new List<object>();
            var conditions = new string[] { MyCondition(myScope, args), CheckFilters(args), UserFilters, QuickFilter, FilterOnlyNotSyncedQuery };
            return CountRecords(joinUserAndCompany, conditions, args.ToArray());
        }

        public override List<InovaObject> SearchFields => new List<InovaObject>
        {
            new InovaObject { id = (int)DbSetting.Id.RequestSearchTitle, value = Language.Translate("cdkes_default_title") },
            new InovaObject { id = (int)DbSetting.Id.RequestSearchNum, value = "ID" },
            new InovaObject { id = (int)DbSetting.Id.RequestSearchDesc, value = Language.Translate("req_fulfillments_description_lbl") },
            new InovaObject { id = (int)DbSetting.Id.RequestSearchCompany, value = Language.Translate("task_company_lbl") },
            new InovaObject { id = (int)DbSetting.Id.RequestSearchCustomer, value = Language.Translate("customer_basic_customer_lbl") },
            new InovaObject { id = (int)DbSetting.Id.RequestSearchSolver, value = Language.Translate("task_solver_lbl") }
        };

        public override List<InovaObject> FilterFields => new List<InovaObject>();

        /// <summary>
        /// Maps each search-field setting id to its WHERE fragment. The ID entry has two
        /// placeholders because it matches either the plain number or the year-qualified number.
        /// </summary>
        private List<KeyValuePair<int, string>> SearchConditions => new List<KeyValuePair<int, string>>
        {
            new KeyValuePair<int, string>((int)DbSetting.Id.RequestSearchTitle, "Request.req_title_nd LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.RequestSearchNum, "(Request.req_num LIKE ? OR Request.req_year_num LIKE ?)"),
            new KeyValuePair<int, string>((int)DbSetting.Id.RequestSearchDesc, "Request.req_text_nd LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.RequestSearchCompany, "Company.name_nd LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.RequestSearchCustomer, "Company.customer LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.RequestSearchSolver, "User.name_nd LIKE ?")
        };

        /// <summary>
        /// The scope with the tab: 0 all, 1 or 10 awaiting a response, 2 or 11 completion missed, 12 reaction missed, 13 to complete today or tomorrow, 3 others, 4 drafts (new, not sent).
        /// </summary>
        private string TabCondition(int tab, List<object> args)
        {
            // Formatted in the same text layout the database uses for dates, so datetime(?) can
            // compare it with the stored columns.
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // A date equal to this minimum value counts as not set.
            var unset = "datetime('0001-01-01 00:00:00')";
            // Statuses below STATUS_COMPLETED count as open.
            var open = "Request.req_status < " + Request.STATUS_COMPLETED;
            // Built before any tab value is added, so the scope's parameters come first in args,
            // matching the scope text that begins the combined condition.
            string where = ScopeCondition(tab, args);
            switch (tab)
            {
                case 1:
                case 10:
                    // Awaiting a response means open and at least one of these: no reaction
                    // recorded while a reaction due date is set, unanswered chat messages, a
                    // changed solver, or the waiting flag 'Y'. This case needs no parameter.
                    return PrilatixRepository.And(where, open + " AND ((datetime(Request.reaction_datetime) = " + unset + " AND datetime(Request.reaction_due_date) != " + unset + ") OR Request.chat_unanswered_count > 0 OR Request.reaction_changed_solver = 1 OR Request.waiting_for_response = 'Y')");
                case 2:
                case 11:
                    args.Add(now);
                    // A missed completion needs a due date that is set and already earlier than
                    // now.
                    return PrilatixRepository.And(where, open + " AND datetime(Request.req_due_date) != " + unset + " AND datetime(Request.req_due_date) < datetime(?)");
                case 12:
                    args.Add(now);
                    // A missed reaction means no reaction is recorded and the reaction due date is
                    // set and already earlier than now.
                    return PrilatixRepository.And(where, open + " AND datetime(Request.reaction_datetime) = " + unset + " AND datetime(Request.reaction_due_date) != " + unset + " AND datetime(Request.reaction_due_date) < datetime(?)");
                case 13:
                    var from = DateTime.Now.Date.ToString("yyyy-MM-dd HH:mm:ss");
                    // The window runs from today at midnight to the last second of tomorrow.
                    // Today's date is at 00:00:00, AddDays(2) gives the midnight after tomorrow,
                    // and AddSeconds(-1) brings it back to tomorrow 23:59:59. BETWEEN includes
                    // both ends.
                    var to = DateTime.Now.Date.AddDays(2).AddSeconds(-1).ToString("yyyy-MM-dd HH:mm:ss");
                    args.Add(from);
                    args.Add(to);
                    return PrilatixRepository.And(where, open + " AND datetime(Request.req_due_date) BETWEEN datetime(?) AND datetime(?)");
                case 3:
                    // Requests that fail the user's own condition. Under the "my" scope,
                    // ScopeCondition widens this tab to all open requests, so that rows outside
                    // the user's own can match.
                    return PrilatixRepository.And(where, "NOT (" + Request.MyCondition("", true) + ")");
                case 4:
                    // Drafts are records whose sync state is still New, that is, created locally
                    // and not sent.
                    return PrilatixRepository.And(where, "Request.mobile_sync = " + (int)Enums.ObjectStatus.New);
                default:
                    return where;
            }
        }

        /// <summary>
        /// The stored scope: "my" the user's open requests (narrowed by MyFilterScope), "open",
        /// "completed" or "all".
        /// </summary>
        private string ScopeCondition(int tab, List<object> args)
        {
            // With no stored row the scope falls back to "my". Any other value than "my", "open"
            // or "completed", "all" included, adds no scope condition.
            var scope = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.RequestFilterScope)?.value ?? "my";
            switch (scope)
            {
                case "my":
                    // The "others" tab looks beyond the user's own requests.
                    return tab == 3 ? "Request.req_status < " + Request.STATUS_COMPLETED : MyCondition(MyFilterScope, args);
                case "open":
                    return "Request.req_status < " + Request.STATUS_COMPLETED;
                case "completed":
                    return "Request.req_status >= " + Request.STATUS_COMPLETED;
                default:
                    return "";
            }
        }

        /// <summary>
        /// The user's open requests: all of them, those the user solves, or the others.
        /// </summary>
        private static string MyCondition(int myScope, List<object> args)
        {
            // The base set: the user's open requests as Request defines them.
            var mine = Request.MyOpenCondition("", true);
            // The user's id followed by the ids of the user's groups. One '?' is written per id,
            // so a user in two groups gets "IN (?,?,?)" and three values.
            var ids = new List<object> { PrilatixApp.Config.User.id };
            ids.AddRange(User.GetUserGroups(PrilatixApp.Config.User.id).Select(arg => (object)arg.id));
            var solver = "Request.id_solver IN (" + string.Join(",", ids.Select(arg => "?")) + ")";
            switch (myScope)
            {
                case MyFilterSolver:
                    // The ids are added only where the solver text is used; MyFilterAll uses
                    // neither.
                    args.AddRange(ids);
                    return PrilatixRepository.And(mine, solver);
                case MyFilterOther:
                    args.AddRange(ids);
                    // The user's open requests that neither the user nor one of the user's groups
                    // solves.
                    return PrilatixRepository.And(mine, "NOT (" + solver + ")");
                default:
                    return mine;
            }
        }

        private static bool IsOn(DbSetting.Id id)
        {
            // A missing row gives null and so reads as off; only the exact text "true" switches a
            // filter on.
            return PrilatixRepository.GetItem<DbSetting>((int)id)?.value == "true";
        }

        /// <summary>
        /// The check filters: entered by the user, without a completion date, with tasks,
        /// without tasks.
        /// </summary>
        private static string CheckFilters(List<object> args)
        {
            // Each switched-on filter is joined with AND, so with both "with tasks" and "without
            // tasks" on, no request matches.
            string where = "";
            if (IsOn(DbSetting.Id.RequestFilterEnteredByMe))
            {
                where = PrilatixRepository.And(where, "Request.insertedby = ?");
                // The user id is added right after its placeholder is written, keeping args in
                // text order.
                args.Add(PrilatixApp.Config.User.id);
            }
            if (IsOn(DbSetting.Id.RequestFilterNoCompletionDate))
            {
                where = PrilatixRepository.And(where, "datetime(Request.req_due_date) = datetime('0001-01-01 00:00:00')");
            }
            if (IsOn(DbSetting.Id.RequestFilterWTasks))
            {
                where = PrilatixRepository.And(where, "EXISTS (SELECT 1 FROM Task WHERE Task.request_id = Request.id)");
            }
            if (IsOn(DbSetting.Id.RequestFilterWOTasks))
            {
                where = PrilatixRepository.And(where, "NOT EXISTS (SELECT 1 FROM Task WHERE Task.request_id = Request.id)");
            }
            return where;
        }


        private string[] Conditions(int tab, List<object> args, string search = null)
        {
            // TabCondition adds its parameters before CheckFilters, the same order their texts
            // take in the array. The caller appends the search text's own values afterwards.
            return new string[] { TabCondition(tab, args), CheckFilters(args), UserFilters, QuickFilter, search, FilterOnlyNotSyncedQuery };
        }

        /// <summary>
        /// With "prioritize mine" on (DbSetting 1011) the user's requests come first.
        /// </summary>
        private string Sort(bool ignoreLimit = false)
        {
            // Stored sort column and direction, defaulting to newest first by insert time.
            var order = StoredSortCondition((int)DbSetting.Id.RequestSortOrder, (int)DbSetting.Id.RequestSortBy, "Request.idatetime", "desc", ignoreLimit);
            if (IsOn(DbSetting.Id.RequestPrioritizeMine))
            {
                // Puts the user's requests ahead of the stored order by sorting first on a CASE
                // that yields 0 for them. If the sort text holds no " ORDER BY ", Replace leaves
                // it unchanged.
                order = order.Replace(" ORDER BY ", " ORDER BY CASE WHEN (" + Request.MyCondition("", true) + ") THEN 0 ELSE 1 END, ");
            }
            return order;
        }

        /// <summary>
        /// Searches the loaded tab; without text the loaded records stay and their count is
        /// returned. The parts of the text must all match one of the fields switched on.
        /// </summary>
        public override int PerformSearch(string searchFor, int tagId, bool ignoreFilter = false, bool isExport = false)
        {
            // When BeginSearch declines the search, the count of the whole current tab is returned
            // instead.
            if (!BeginSearch(searchFor, tagId, isExport))
            {
                return GetCount(currentTab);
            }

            var searchArgs = new List<object>();
            var where = TextSearchCondition(searchFor, SearchConditions, searchArgs);
            // Text that yields no condition gives an empty result, except for export, which goes
            // on with the tab filters alone.
            if (string.IsNullOrEmpty(where) && !isExport)
            {
                SearchResult = new List<Request>();
                return 0;
            }

            var args = new List<object>();
            // With ignoreFilter only the text condition is used and args stays empty, so
            // searchArgs alone fill the placeholders.
            var conditions = ignoreFilter ? new string[] { where } : Conditions(currentTab, args, where);
            // Appended after the tab and check values because the search text follows them in the
            // conditions array.
            args.AddRange(searchArgs);
            SearchResult = PrilatixRepository.Query<Request>("SELECT DISTINCT " + selectFields + " FROM Request " + joinUserAndCompany + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(), args.ToArray());
            // The count reuses the same conditions and values but gets no sort text.
            return CountRecords(joinUserAndCompany, conditions, args.ToArray());
        }

        public override IEnumerable<T> ReloadItems<T>(IEnumerable<IDatabaseObject> objs)
        {
            // One '?' per id, so the records are read back by id alone, without the tab, scope or
            // search filters.
            var ids = objs.Select(arg => (object)arg.id).ToArray();
            return PrilatixRepository.Query<T>("SELECT " + selectFields + " FROM Request " + joinUserAndCompany + " WHERE Request.id IN (" + string.Join(",", ids.Select(arg => "?")) + ")", ids);
        }

        /// <summary>
        /// A new or empty search, no limit or paging replace the shown records; the next page of
        /// the same search is added to them.
        /// </summary>
        public override void SetSearchResult(string searchFor)
        {
            // The shown records are replaced for an empty or changed search text, when UseLimit is
            // off, or when Paging is set. Only a repeated search with the same text appends its
            // page.
            SearchItems = ShownWithPage(SearchItems, SearchResult, string.IsNullOrEmpty(searchFor) || lastSearchQuery != searchFor || !UseLimit || Paging);
            SetVirtualFields();
            lastSearchQuery = searchFor;
        }

        /// <summary>
        /// Loads the current page of the selected tab.
        /// </summary>
        public override void Refresh()
        {
            var args = new List<object>();
            var conditions = Conditions(currentTab, args);
            var items = PrilatixRepository.Query<Request>("SELECT DISTINCT " + selectFields + " FROM Request " + joinUserAndCompany + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(), args.ToArray());
            // Offset 0 is a first page and replaces Items; a later offset appends the next page to
            // the records already loaded.
            Items = ShownWithPage(Items, items, LimitOffset == 0 || !UseLimit || Paging);
            SetVirtualFields();
        }

        /// <summary>
        /// Requests need no computed fields, so nothing is done.
        /// </summary>
        protected override void SetVirtualFields(IList items = null)
        {
        }

        /// <summary>
        /// A tab id of 0 or more selects that tab and loads it when it changed; -1 keeps the tab.
        /// </summary>
        public override void SelectedTab(int tagId)
        {
            // Reloading only on a real change keeps the loaded pages when the same tab is chosen
            // again. A new tab starts again from offset 0.
            if (tagId >= 0 && tagId != currentTab)
            {
                currentTab = tagId;
                LimitOffset = 0;
                Refresh();
            }
            // Runs even when the tab is unchanged, so the search result always holds the tab's
            // loaded records.
            SearchResult = Items;
        }

        public override int GetCount(int tabId)
        {
            // Fresh parameters on each call, since each condition helper appends to the list it
            // receives.
            var args = new List<object>();
            var conditions = Conditions(tabId, args);
            return CountRecords(joinUserAndCompany, conditions, args.ToArray());
        }
    }
}
