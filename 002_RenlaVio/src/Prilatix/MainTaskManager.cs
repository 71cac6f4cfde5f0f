/*
 * Lists tasks for the main view in tabs and keeps three lists: Items from Refresh for the selected
 * tab, SearchResult from a text search, and SearchItems, the bound DataSet that SetSearchResult
 * builds from SearchResult. Every query uses the same condition array, and its placeholder
 * arguments must be passed in the array's order, so the tab's argument always comes before the
 * search arguments. SelectedTab changes currentTab and reloads, and GetCount counts with the same
 * conditions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ValroRo;

namespace Prilatix
{
    /// <summary>
    /// List of tasks. Tabs: 0 my open, 1 open, 2 all. Sort and search choices persist as DbSetting rows 5000 to 5005.
    /// </summary>
    public class MainTaskManager : MainContentManager
    {
        /// <summary>
        /// Starts at tab 0, so a Refresh before any SelectedTab call loads the condition of
        /// Task.MyOpenCondition.
        /// </summary>
        private int currentTab = 0;

        public MainTaskManager() : base("")
        {
        }

        public override int? ColumnsConfigId => (int)DbSetting.Id.TaskSelectedCols;
        public override bool UseLimit => true;
        public override string TableName => "Task";
        public override string ForceNewRecords => TableName;
        public override string Title => Language.Translate("cdesk_task_lbl");
        public override IList DataSet => SearchItems;
        public override MenuManager.Section Section => MenuManager.Section.Task;

        public List<Task> Items { get; protected set; }
        public List<Task> SearchItems { get; protected set; }
        public List<Task> SearchResult { get; protected set; }
        public override object LastSearchResult => SearchResult;

        /// <summary>
        /// The status of a closed task.
        /// </summary>
        public static int ClosedTaskId => EnumManager.TaskStatusClosedId;

        public static string selectFields => "Task.*, Company.name as company_name, User.name as user_name";

        public static string joinCompany => " LEFT JOIN Company ON Company.id = Task.company_id LEFT JOIN User ON User.id = Task.solver_id ";

        public override List<InovaObject> SearchFields => new List<InovaObject>
        {
            new InovaObject { id = (int)DbSetting.Id.TaskSearchName, value = Language.Translate("cdkes_default_title") },
            new InovaObject { id = (int)DbSetting.Id.TaskSearchNumber, value = "ID" },
            new InovaObject { id = (int)DbSetting.Id.TaskSearchCompany, value = Language.Translate("task_company_lbl") }
        };

        public override List<InovaObject> FilterFields => new List<InovaObject>();

        private List<KeyValuePair<int, string>> SearchConditions => new List<KeyValuePair<int, string>>
        {
            new KeyValuePair<int, string>((int)DbSetting.Id.TaskSearchName, "Task.name_nd LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.TaskSearchNumber, "Task.num LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.TaskSearchCompany, "Company.name_nd LIKE ?")
        };

        /// <summary>
        /// 0 my open tasks, 1 open tasks, 2 all.
        /// </summary>
        private string TabCondition(int tab, List<object> args)
        {
            switch (tab)
            {
                case 0:
                    return Task.MyOpenCondition("");
                // Tab 1 is the only tab that binds a value: it adds the closed status id to args
                // for the single '?' it returns, so callers must pass a fresh list and put its
                // contents first.
                case 1:
                    args.Add(ClosedTaskId);
                    return "Task.status != ?";
                // Tab 2 and any other id add no condition text and no argument.
                default:
                    return "";
            }
        }


        private string[] Conditions(int tab, List<object> args, string search = null)
        {
            // The tab condition comes first and the search clause fourth, matching the order in
            // which PerformSearch joins tab arguments and then search arguments; reordering this
            // array would bind values to the wrong placeholders.
            return new string[] { TabCondition(tab, args), UserFilters, QuickFilter, search, FilterOnlyNotSyncedQuery };
        }

        private string Sort(bool ignoreLimit = false)
        {
            return StoredSortCondition((int)DbSetting.Id.TaskSortOrder, (int)DbSetting.Id.TaskSortBy, "Task.valid_from", "desc", ignoreLimit);
        }

        /// <summary>
        /// Searches the loaded tab; without text the loaded records stay and their count is
        /// returned. The parts of the text must all match one of the fields switched on.
        /// </summary>
        public override int PerformSearch(string searchFor, int tagId, bool ignoreFilter = false, bool isExport = false)
        {
            if (!BeginSearch(searchFor, tagId, isExport))
            {
                return GetCount(currentTab);
            }

            var searchArgs = new List<object>();
            var where = TextSearchCondition(searchFor, SearchConditions, searchArgs);
            // When TextSearchCondition returns no clause, a non-export search ends here with an
            // empty result and a count of 0, without querying.
            if (string.IsNullOrEmpty(where) && !isExport)
            {
                SearchResult = new List<Task>();
                return 0;
            }

            // Tab arguments fill a new list first and the search arguments are appended after
            // them, e.g. on tab 1 the closed status id comes first, then the values
            // TextSearchCondition added; with ignoreFilter only the search clause is used and args
            // holds just the search arguments.
            var args = new List<object>();
            var conditions = ignoreFilter ? new string[] { where } : Conditions(currentTab, args, where);
            args.AddRange(searchArgs);
            SearchResult = PrilatixRepository.Query<Task>("SELECT DISTINCT " + selectFields + " FROM Task " + joinCompany + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(), args.ToArray());
            // The count uses the same join, conditions and arguments as the query above.
            return CountRecords(joinCompany, conditions, args.ToArray());
        }

        public override IEnumerable<T> ReloadItems<T>(IEnumerable<IDatabaseObject> objs)
        {
            // Each id becomes one '?' placeholder, e.g. three objects give IN (?,?,?) with their
            // ids bound in that order.
            var ids = objs.Select(arg => (object)arg.id).ToArray();
            return PrilatixRepository.Query<T>("SELECT " + selectFields + " FROM Task " + joinCompany + " WHERE Task.id IN (" + string.Join(",", ids.Select(arg => "?")) + ")", ids);
        }

        /// <summary>
        /// A new or empty search, no limit or paging replace the shown records; the next page of
        /// the same search is added to them.
        /// </summary>
        public override void SetSearchResult(string searchFor)
        {
            // lastSearchQuery still holds the previous text here and is updated only afterwards,
            // so searching the same text again with Paging false appends the new result to
            // SearchItems instead of replacing it.
            SearchItems = ShownWithPage(SearchItems, SearchResult, string.IsNullOrEmpty(searchFor) || lastSearchQuery != searchFor || !UseLimit || Paging);
            SetVirtualFields();
            lastSearchQuery = searchFor;
        }

        /// <summary>
        /// Loads the current page of the selected tab.
        /// </summary>
        public override void Refresh()
        {
            // Conditions fills args with the tab argument, so the list must be built before the
            // query reads it.
            var args = new List<object>();
            var conditions = Conditions(currentTab, args);
            var items = PrilatixRepository.Query<Task>("SELECT DISTINCT " + selectFields + " FROM Task " + joinCompany + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(), args.ToArray());
            // Items is replaced on the first page (LimitOffset 0) or when Paging is set; a later
            // page is appended.
            Items = ShownWithPage(Items, items, LimitOffset == 0 || !UseLimit || Paging);
            SetVirtualFields();
        }

        protected override void SetVirtualFields(IList items = null)
        {
        }

        /// <summary>
        /// A tab id of 0 or more selects that tab and loads it when it changed; -1 keeps the tab.
        /// </summary>
        public override void SelectedTab(int tagId)
        {
            // An id of -1 or the current tab skips the reload and only resets SearchResult.
            if (tagId >= 0 && tagId != currentTab)
            {
                currentTab = tagId;
                // Resetting the offset makes Refresh replace Items instead of appending a page to
                // the old tab's records.
                LimitOffset = 0;
                Refresh();
            }
            // Runs in every case, so SearchResult refers to the same list object as the tab's
            // loaded Items.
            SearchResult = Items;
        }

        public override int GetCount(int tabId)
        {
            // Each call needs its own argument list because tab 1 adds the closed status id to it.
            var args = new List<object>();
            var conditions = Conditions(tabId, args);
            return CountRecords(joinCompany, conditions, args.ToArray());
        }
    }
}
