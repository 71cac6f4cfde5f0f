/*
 * Builds and runs the SQL for the work-order list from the selected tab, the user filters and the
 * typed search text, joining each work order to its request to reach the company. Condition texts
 * and their '?' values are gathered together, with the values appended in the same order as the
 * texts. Refresh loads a page of the current tab into Items, PerformSearch fills SearchResult, and
 * SetSearchResult merges that into SearchItems, which the list shows. Each count property runs its
 * own count query.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ValroRo;

namespace Prilatix
{
    /// <summary>
    /// List of work orders with the company of their request. Tabs: 0 all, 1 not assigned, 2 mine, 3 assigned to others. Sort and search choices persist as DbSetting rows 11000 to 11008.
    /// </summary>
    public class MainWorkOrderManager : MainContentManager
    {
        /// <summary>
        /// The tab used by Refresh, PerformSearch and the no-text search count; it is changed
        /// through SelectedTab.
        /// </summary>
        private int currentTab = 0;

        public MainWorkOrderManager() : base("")
        {
        }

        public override int? ColumnsConfigId => (int)DbSetting.Id.WorkOrderSelectedCols;
        public override bool UseLimit => true;
        public override string TableName => "WorkOrder";
        public override string ForceNewRecords => TableName;
        public override string Title => Language.Translate("prilatix_work_orders_lbl");
        public override IList DataSet => SearchItems;
        public override MenuManager.Section Section => MenuManager.Section.WorkOrder;

        public List<WorkOrder> Items { get; protected set; }
        public List<WorkOrder> SearchItems { get; protected set; }
        public List<WorkOrder> SearchResult { get; protected set; }
        public override object LastSearchResult => SearchResult;

        /// <summary>
        /// The company comes from the work order's request. The user names come from four separate
        /// joins on User under different aliases.
        /// </summary>
        public static string selectFields => "WorkOrder.*, Company.name as company_name, User.name as solver_name, Creator.name as created_by_name, Updater.name as updated_by_name, Enterer.name as entered_by_name";

        /// <summary>
        /// The Request join comes first because Company is joined on Request.id_company. LEFT JOINs
        /// keep work orders that have no request, company or user.
        /// </summary>
        public static string joinUserAndCompany => " LEFT JOIN Request ON Request.id = WorkOrder.request_id LEFT JOIN Company ON Company.id = Request.id_company LEFT JOIN User ON User.id = WorkOrder.solver_id LEFT JOIN User as Creator ON Creator.id = WorkOrder.created_by LEFT JOIN User as Updater ON Updater.id = WorkOrder.updated_by LEFT JOIN User as Enterer ON Enterer.id = WorkOrder.entered_by ";

        /// <summary>
        /// Each read runs a separate count query.
        /// </summary>
        public int AllCount => GetCount(0);
        public int NotAssignedCount => GetCount(1);
        public int MyCount => GetCount(2);
        public int OtherCount => GetCount(3);

        public override List<InovaObject> SearchFields => new List<InovaObject>
        {
            new InovaObject { id = (int)DbSetting.Id.WorkOrderSearchName, value = Language.Translate("cdkes_default_title") },
            new InovaObject { id = (int)DbSetting.Id.WorkOrderSearchNum, value = "ID" },
            new InovaObject { id = (int)DbSetting.Id.WorkOrderSearchCompany, value = Language.Translate("task_company_lbl") },
            new InovaObject { id = (int)DbSetting.Id.WorkOrderSearchSolver, value = Language.Translate("task_solver_lbl") },
            new InovaObject { id = (int)DbSetting.Id.WorkOrderSearchRequestName, value = Language.Translate("task_request_lbl") },
            new InovaObject { id = (int)DbSetting.Id.WorkOrderSearchRequestNum, value = Language.Translate("task_request_lbl") + " ID" }
        };

        public override List<InovaObject> FilterFields => new List<InovaObject>();

        /// <summary>
        /// The request-number entry has two placeholders, matching either the plain or the
        /// year-qualified number.
        /// </summary>
        private List<KeyValuePair<int, string>> SearchConditions => new List<KeyValuePair<int, string>>
        {
            new KeyValuePair<int, string>((int)DbSetting.Id.WorkOrderSearchName, "WorkOrder.name_nd LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.WorkOrderSearchNum, "WorkOrder.number LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.WorkOrderSearchCompany, "Company.name_nd LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.WorkOrderSearchSolver, "User.name_nd LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.WorkOrderSearchRequestName, "Request.req_title_nd LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.WorkOrderSearchRequestNum, "(Request.req_num LIKE ? OR Request.req_year_num LIKE ?)")
        };

        /// <summary>
        /// 0 all, 1 with neither solver nor solver group, 2 solved by the user or the user groups, 3 assigned to someone else. Deleted ones are left out.
        /// </summary>
        private string TabCondition(int tab, List<object> args)
        {
            // A deleted_at equal to the minimum date, or NULL, means not deleted; every tab starts
            // from this.
            string where = "(datetime(WorkOrder.deleted_at) = datetime('0001-01-01 00:00:00') OR WorkOrder.deleted_at IS NULL)";
            // The group ids are read again on every call, including tabs 0 and 1, where they are
            // not used.
            var ids = MyIds();
            // One '?' per id, so a user in one group gets "?,?".
            var mine = string.Join(",", ids.Select(arg => "?"));
            switch (tab)
            {
                case 1:
                    // Zero in both columns means neither a solver nor a solver group is set.
                    return PrilatixRepository.And(where, "WorkOrder.solver_id = 0 AND WorkOrder.solver_group_id = 0");
                case 2:
                    args.AddRange(ids);
                    // The id list is added twice because its placeholders appear twice in the
                    // text. A user in one group gives four values.
                    args.AddRange(ids);
                    // Solved by the user or one of the user's groups, or assigned only to one of
                    // those groups with no solver set.
                    return PrilatixRepository.And(where, "WorkOrder.solver_id IN (" + mine + ") OR (WorkOrder.solver_id = 0 AND WorkOrder.solver_group_id IN (" + mine + "))");
                case 3:
                    args.AddRange(ids);
                    args.AddRange(ids);
                    // Someone else means a solver who is neither the user nor one of the user's
                    // groups. It also covers no solver and a group that is not the user's.
                    return PrilatixRepository.And(where, "(WorkOrder.solver_id != 0 AND WorkOrder.solver_id NOT IN (" + mine + ")) OR (WorkOrder.solver_id = 0 AND WorkOrder.solver_group_id != 0 AND WorkOrder.solver_group_id NOT IN (" + mine + "))");
                default:
                    return where;
            }
        }

        /// <summary>
        /// The ids of the user and of the user's groups.
        /// </summary>
        private static List<object> MyIds()
        {
            // The user's id first, then the ids of the groups that User.GetUserGroups returns for
            // that user.
            var ids = new List<object> { PrilatixApp.Config.User.id };
            ids.AddRange(User.GetUserGroups(PrilatixApp.Config.User.id).Select(arg => (object)arg.id));
            return ids;
        }


        private string[] Conditions(int tab, List<object> args, string search = null)
        {
            // TabCondition runs first and adds its values before the caller appends the search
            // values, matching where the texts sit in the array.
            return new string[] { TabCondition(tab, args), UserFilters, QuickFilter, search, FilterOnlyNotSyncedQuery };
        }

        private string Sort(bool ignoreLimit = false)
        {
            // Stored sort column and direction, defaulting to newest first by creation time.
            return StoredSortCondition((int)DbSetting.Id.WorkOrderSortOrder, (int)DbSetting.Id.WorkOrderSortBy, "WorkOrder.created_at", "desc", ignoreLimit);
        }

        /// <summary>
        /// Searches the loaded tab; without text the loaded records stay and their count is
        /// returned. The parts of the text must all match one of the fields switched on.
        /// </summary>
        public override int PerformSearch(string searchFor, int tagId, bool ignoreFilter = false, bool isExport = false)
        {
            if (!BeginSearch(searchFor, tagId, isExport))
            {
                // When BeginSearch declines the search, the count of the whole current tab is
                // returned.
                return GetCount(currentTab);
            }

            var searchArgs = new List<object>();
            var where = TextSearchCondition(searchFor, SearchConditions, searchArgs);
            // Text that yields no condition gives an empty result, except for export.
            if (string.IsNullOrEmpty(where) && !isExport)
            {
                SearchResult = new List<WorkOrder>();
                return 0;
            }

            var args = new List<object>();
            var conditions = ignoreFilter ? new string[] { where } : Conditions(currentTab, args, where);
            // Added after the tab values, since the search text follows them in the array. With
            // ignoreFilter they are the only values.
            args.AddRange(searchArgs);
            SearchResult = PrilatixRepository.Query<WorkOrder>("SELECT DISTINCT " + selectFields + " FROM WorkOrder " + joinUserAndCompany + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(), args.ToArray());
            // The count reuses the same conditions and values but gets no sort text.
            return CountRecords(joinUserAndCompany, conditions, args.ToArray());
        }

        public override IEnumerable<T> ReloadItems<T>(IEnumerable<IDatabaseObject> objs)
        {
            var ids = objs.Select(arg => (object)arg.id).ToArray();
            // Reads the given records back by id alone, one '?' per id, without tab or search
            // filters.
            return PrilatixRepository.Query<T>("SELECT " + selectFields + " FROM WorkOrder " + joinUserAndCompany + " WHERE WorkOrder.id IN (" + string.Join(",", ids.Select(arg => "?")) + ")", ids);
        }

        /// <summary>
        /// A new or empty search, no limit or paging replace the shown records; the next page of
        /// the same search is added to them.
        /// </summary>
        public override void SetSearchResult(string searchFor)
        {
            // Only a repeated search with the same text, with UseLimit on and Paging off, appends
            // its page. Every other case replaces SearchItems.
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
            var items = PrilatixRepository.Query<WorkOrder>("SELECT DISTINCT " + selectFields + " FROM WorkOrder " + joinUserAndCompany + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(), args.ToArray());
            // Offset 0 replaces Items; a later offset appends the next page to the records already
            // loaded.
            Items = ShownWithPage(Items, items, LimitOffset == 0 || !UseLimit || Paging);
            SetVirtualFields();
        }

        /// <summary>
        /// Work orders need no computed fields, so nothing is done.
        /// </summary>
        protected override void SetVirtualFields(IList items = null)
        {
        }

        /// <summary>
        /// A tab id of 0 or more selects that tab and loads it when it changed; -1 keeps the tab.
        /// </summary>
        public override void SelectedTab(int tagId)
        {
            // Reloads only on a real change, starting from offset 0. A tab id of -1 or the same
            // tab keeps the loaded pages.
            if (tagId >= 0 && tagId != currentTab)
            {
                currentTab = tagId;
                LimitOffset = 0;
                Refresh();
            }
            // Runs even without a reload, so the search result holds the tab's loaded records.
            SearchResult = Items;
        }

        public override int GetCount(int tabId)
        {
            // A fresh parameter list on each call, since TabCondition appends to the list it
            // receives.
            var args = new List<object>();
            var conditions = Conditions(tabId, args);
            return CountRecords(joinUserAndCompany, conditions, args.ToArray());
        }
    }
}
