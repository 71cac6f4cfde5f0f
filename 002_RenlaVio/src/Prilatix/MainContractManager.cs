/*
 * Lists contracts together with the names of their company, leader and coordinator contact, loaded
 * page by page. Refresh fills Items for the current tab, while PerformSearch builds a text
 * condition, stores its rows in SearchResult and returns a count. SetSearchResult then merges
 * SearchResult into SearchItems, which the view reads through DataSet. SelectedTab, Refresh and
 * the search methods share currentTab and the inherited LimitOffset and lastSearchQuery.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ValroRo;

namespace Prilatix
{
    /// <summary>
    /// List of contracts (deals) with company, leader and coordinator. Sort and search choices persist as DbSetting rows 4000 to 4005.
    /// </summary>
    public class MainContractManager : MainContentManager
    {
        private int currentTab = 0;

        public MainContractManager() : base("")
        {
        }

        public override int? ColumnsConfigId => (int)DbSetting.Id.ContractSelectedCols;
        public override bool UseLimit => true;
        public override string TableName => "Contract";
        public override string ForceNewRecords => TableName;
        public override string Title => Language.Translate("cdesk_deals_lbl");
        public override IList DataSet => SearchItems;
        public override MenuManager.Section Section => MenuManager.Section.Contract;

        public List<Contract> Items { get; protected set; }
        public List<Contract> SearchItems { get; protected set; }
        public List<Contract> SearchResult { get; protected set; }
        public override object LastSearchResult => SearchResult;

        /// <summary>
        /// With no coordinator, the LEFT JOIN leaves both name parts null, and under standard SQL
        /// the concatenated cooordinator_name is then null too.
        /// </summary>
        public static string selectFields => "Contract.*, Company.name as company_name, User.name as solver_name, (Contact.first_name || ' ' || Contact.last_name) as cooordinator_name";

        /// <summary>
        /// The LEFT JOINs keep contracts that lack a company, leader or coordinator; CountRecords
        /// gets the same string, so the counts are taken over the same joined rows as the queries.
        /// </summary>
        public static string joinCompany => " LEFT JOIN Company ON Company.id = Contract.id_company LEFT JOIN User ON User.id = Contract.id_leader LEFT JOIN Contact ON Contact.id = Contract.coordinator_contact_id ";

        public override List<InovaObject> SearchFields => new List<InovaObject>
        {
            new InovaObject { id = (int)DbSetting.Id.ContractSearchName, value = Language.Translate("cdkes_default_title") },
            new InovaObject { id = (int)DbSetting.Id.ContractSearchNum, value = "ID" },
            new InovaObject { id = (int)DbSetting.Id.ContractSearchCompany, value = Language.Translate("task_company_lbl") }
        };

        public override List<InovaObject> FilterFields => new List<InovaObject>();

        private List<KeyValuePair<int, string>> SearchConditions => new List<KeyValuePair<int, string>>
        {
            new KeyValuePair<int, string>((int)DbSetting.Id.ContractSearchName, "Contract.rc_title_nd LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.ContractSearchNum, "(Contract.rc_num LIKE ? OR Contract.rc_code LIKE ?)"),
            new KeyValuePair<int, string>((int)DbSetting.Id.ContractSearchCompany, "Company.name_nd LIKE ?")
        };

        /// <summary>
        /// Contracts have no tabs.
        /// </summary>
        private string TabCondition(int tab)
        {
            return "";
        }


        private string[] Conditions(int tab, string search = null)
        {
            // TabCondition is always empty here, so only the user, quick, search and not-synced
            // filters narrow the rows.
            return new string[] { TabCondition(tab), UserFilters, QuickFilter, search, FilterOnlyNotSyncedQuery };
        }

        private string Sort(bool ignoreLimit = false)
        {
            return StoredSortCondition((int)DbSetting.Id.ContractSortOrder, (int)DbSetting.Id.ContractSortBy, "Contract.rc_num", "desc", ignoreLimit);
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

            var args = new List<object>();
            var where = TextSearchCondition(searchFor, SearchConditions, args);
            // An empty condition outside an export clears the result and reports 0; an export goes
            // on and queries with no text condition.
            if (string.IsNullOrEmpty(where) && !isExport)
            {
                SearchResult = new List<Contract>();
                return 0;
            }

            // With ignoreFilter, the tab, user, quick and not-synced filters are all dropped and
            // only the text condition is kept.
            var conditions = ignoreFilter ? new string[] { where } : Conditions(currentTab, where);
            SearchResult = PrilatixRepository.Query<Contract>("SELECT DISTINCT " + selectFields + " FROM Contract " + joinCompany + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(), args.ToArray());
            return CountRecords(joinCompany, conditions, args.ToArray());
        }

        public override IEnumerable<T> ReloadItems<T>(IEnumerable<IDatabaseObject> objs)
        {
            var ids = objs.Select(arg => (object)arg.id).ToArray();
            // One placeholder is written per id, so ids 5 and 9 give "Contract.id IN (?,?)" and
            // are bound in that order.
            return PrilatixRepository.Query<T>("SELECT " + selectFields + " FROM Contract " + joinCompany + " WHERE Contract.id IN (" + string.Join(",", ids.Select(arg => "?")) + ")", ids);
        }

        /// <summary>
        /// A new or empty search, no limit or paging replace the shown records; the next page of
        /// the same search is added to them.
        /// </summary>
        public override void SetSearchResult(string searchFor)
        {
            // Searching "abc" twice with paging off and the limit on gives false, so the second
            // page is appended to the shown rows instead of replacing them.
            SearchItems = ShownWithPage(SearchItems, SearchResult, string.IsNullOrEmpty(searchFor) || lastSearchQuery != searchFor || !UseLimit || Paging);
            SetVirtualFields();
            // The query is stored only after the merge, so the comparison above sees the previous
            // search.
            lastSearchQuery = searchFor;
        }

        /// <summary>
        /// Loads the current page of the selected tab.
        /// </summary>
        public override void Refresh()
        {
            var items = PrilatixRepository.Query<Contract>("SELECT DISTINCT " + selectFields + " FROM Contract " + joinCompany + PrilatixRepository.Where(Conditions(currentTab), ForceNewRecords) + Sort());
            // At offset 0 the fetched rows replace Items; a later offset appends them as the next
            // page.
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
            if (tagId >= 0 && tagId != currentTab)
            {
                currentTab = tagId;
                // The offset is reset before Refresh, so a new tab loads from its first page and
                // replaces the old rows.
                LimitOffset = 0;
                Refresh();
            }
            // This runs even when the tab is unchanged, so a following SetSearchResult shows the
            // loaded records.
            SearchResult = Items;
        }

        public override int GetCount(int tabId)
        {
            // Counts the tab passed in, not currentTab, so any tab can be counted without
            // switching to it.
            return CountRecords(joinCompany, Conditions(tabId));
        }
    }
}
