/*
 * Lists companies from the local Company table and builds its SQL from stored settings. Refresh
 * loads a page of all companies under the filters and the stored sort into Items. PerformSearch
 * adds a text condition from the switched-on search fields and keeps the matching page in
 * SearchResult, which SetSearchResult then merges into SearchItems, the list DataSet shows.
 * SelectedTab, GetCount and both queries share Conditions, so the tab number is passed along but
 * never changes the SQL. The inherited lastSearchQuery decides whether a search page replaces the
 * shown records or is added to them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ValroRo;

namespace Prilatix
{
    /// <summary>
    /// List of companies. Sort and search choices persist as DbSetting rows 2000 to 2010.
    /// </summary>
    public class MainCompanyManager : MainContentManager
    {
        /// <summary>
        /// Since TabCondition ignores the tab, this value only matters in SelectedTab, where a
        /// change resets LimitOffset to 0 and reloads.
        /// </summary>
        private int currentTab = 0;

        public MainCompanyManager() : base("")
        {
        }

        public override int? ColumnsConfigId => (int)DbSetting.Id.CompanySelectedCols;
        public override bool UseLimit => true;
        public override string TableName => "Company";
        public override string ForceNewRecords => TableName;
        public override string Title => Language.Translate("companies");
        public override IList DataSet => SearchItems;
        public override MenuManager.Section Section => MenuManager.Section.Customer;

        public List<Company> Items { get; protected set; }
        public List<Company> SearchItems { get; protected set; }
        public List<Company> SearchResult { get; protected set; }
        public override object LastSearchResult => SearchResult;

        public static string fields => "Company.*";

        /// <summary>
        /// Empty because every selected column comes from Company itself, so queries and
        /// CountRecords get no join text.
        /// </summary>
        private static string join => "";

        public override List<InovaObject> SearchFields => new List<InovaObject>
        {
            new InovaObject { id = (int)DbSetting.Id.CompanySearchName, value = Language.Translate("customer_basic_name_lbl") },
            new InovaObject { id = (int)DbSetting.Id.CompanySearchCustomer, value = Language.Translate("customer_basic_customer_lbl") },
            new InovaObject { id = (int)DbSetting.Id.CompanySearchAlias, value = Language.Translate("company_alias") },
            new InovaObject { id = (int)DbSetting.Id.CompanySearchCity, value = Language.Translate("company_city") },
            new InovaObject { id = (int)DbSetting.Id.CompanySearchStreet, value = Language.Translate("company_street") },
            new InovaObject { id = (int)DbSetting.Id.CompanySearchPsc, value = Language.Translate("company_zip") },
            new InovaObject { id = (int)DbSetting.Id.CompanySearchCountry, value = Language.Translate("company_country") },
            new InovaObject { id = (int)DbSetting.Id.CompanySearchTel, value = Language.Translate("contact_basic_tel_lbl") }
        };

        public override List<InovaObject> FilterFields => new List<InovaObject>();

        /// <summary>
        /// Each pair ties a SearchFields id to its SQL. The phone entry has three ? placeholders,
        /// so each value searched there needs three arguments, in order, in the argument list.
        /// </summary>
        private List<KeyValuePair<int, string>> SearchConditions => new List<KeyValuePair<int, string>>
        {
            new KeyValuePair<int, string>((int)DbSetting.Id.CompanySearchName, "Company.name_nd LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.CompanySearchCustomer, "Company.customer LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.CompanySearchAlias, "Company.alias LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.CompanySearchCity, "Company.city_nd LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.CompanySearchStreet, "Company.street LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.CompanySearchPsc, "Company.zip LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.CompanySearchCountry, "Company.country LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.CompanySearchTel, "(Company.phone_general LIKE ? OR Company.mobile_general LIKE ? OR Company.email_general LIKE ?)")
        };

        /// <summary>
        /// Companies have no tabs.
        /// </summary>
        private string TabCondition(int tab)
        {
            return "";
        }


        /// <summary>
        /// None of these parts binds arguments, so a query's argument list holds only what the text
        /// search added.
        /// </summary>
        private string[] Conditions(int tab, string search = null)
        {
            return new string[] { TabCondition(tab), UserFilters, QuickFilter, search, FilterOnlyNotSyncedQuery };
        }

        private string Sort(bool ignoreLimit = false)
        {
            return StoredSortCondition((int)DbSetting.Id.CompanySortOrder, (int)DbSetting.Id.CompanySortBy, "Company.name", "asc", ignoreLimit);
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
            // args starts empty and gets only the search values, so their order matches the ?
            // order in the conditions.
            var where = TextSearchCondition(searchFor, SearchConditions, args);
            // With no condition from the text, for example when no search field is switched on,
            // the result is an empty list and 0. An export goes on with the empty condition
            // instead.
            if (string.IsNullOrEmpty(where) && !isExport)
            {
                SearchResult = new List<Company>();
                return 0;
            }

            // ignoreFilter keeps only the text condition and drops the user, quick and not-synced
            // filters.
            var conditions = ignoreFilter ? new string[] { where } : Conditions(currentTab, where);
            SearchResult = PrilatixRepository.Query<Company>("SELECT DISTINCT " + fields + " FROM Company " + join + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(), args.ToArray());
            // The count uses the same join, conditions and arguments but not Sort(), which takes
            // an ignoreLimit flag, so the count can be larger than the rows in SearchResult.
            return CountRecords(join, conditions, args.ToArray());
        }

        public override IEnumerable<T> ReloadItems<T>(IEnumerable<IDatabaseObject> objs)
        {
            var ids = objs.Select(arg => (object)arg.id).ToArray();
            // One placeholder per id. For example, ids 4 and 9 give "IN (?,?)" bound to 4 and 9.
            return PrilatixRepository.Query<T>("SELECT " + fields + " FROM Company " + join + " WHERE Company.id IN (" + string.Join(",", ids.Select(arg => "?")) + ")", ids);
        }

        /// <summary>
        /// A new or empty search, no limit or paging replace the shown records; the next page of
        /// the same search is added to them.
        /// </summary>
        public override void SetSearchResult(string searchFor)
        {
            // lastSearchQuery is still the previous text here. Searching "abc" replaces the shown
            // list. A second call with "abc", while UseLimit is true and Paging is false, appends
            // the new page.
            SearchItems = ShownWithPage(SearchItems, SearchResult, string.IsNullOrEmpty(searchFor) || lastSearchQuery != searchFor || !UseLimit || Paging);
            SetVirtualFields();
            lastSearchQuery = searchFor;
        }

        /// <summary>
        /// Loads the current page of the selected tab.
        /// </summary>
        public override void Refresh()
        {
            var items = PrilatixRepository.Query<Company>("SELECT DISTINCT " + fields + " FROM Company " + join + PrilatixRepository.Where(Conditions(currentTab), ForceNewRecords) + Sort());
            // An offset of 0 is the first page and replaces Items. A later offset adds its page to
            // the records already loaded.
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
                LimitOffset = 0;
                Refresh();
            }
            // This runs even when the tab is unchanged, so a following SetSearchResult shows the
            // loaded page.
            SearchResult = Items;
        }

        public override int GetCount(int tabId)
        {
            // No argument array is passed, since none of the conditions have placeholders.
            return CountRecords(join, Conditions(tabId));
        }
    }
}
