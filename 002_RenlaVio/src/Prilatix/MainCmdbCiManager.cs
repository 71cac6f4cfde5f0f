using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ValroRo;

namespace Prilatix
{
    /// <summary>
    /// List of configuration items (CI). The main group and type filters persist as DbSetting rows 15007 and 15008, sort and search as 15000 to 15005.
    /// </summary>
    public class MainCmdbCiManager : MainContentManager
    {
        private int currentTab = 0;

        public MainCmdbCiManager() : base("")
        {
        }

        public override int? ColumnsConfigId => (int)DbSetting.Id.CmdbCiSelectedCols;
        public override bool UseLimit => true;
        public override string TableName => "CmdbCi";
        public override string ForceNewRecords => TableName;
        public override string Title => Language.Translate("req_section_object");
        public override IList DataSet => SearchItems;
        public override MenuManager.Section Section => MenuManager.Section.CmdbCi;

        public List<CmdbCi> Items { get; protected set; }
        public List<CmdbCi> SearchItems { get; protected set; }
        public List<CmdbCi> SearchResult { get; protected set; }
        public override object LastSearchResult => SearchResult;

        public static string selectFields => "CmdbCi.*, Company.name as company_name";

        /// <summary>
        /// The joins that selectFields reads from.
        /// </summary>
        public static string defaultJoin()
        {
            return " LEFT JOIN Company ON Company.id = CmdbCi.company_id ";
        }

        private static string join => defaultJoin();

        /// <summary>
        /// Every record the filters and the last search give, without paging.
        /// </summary>
        public List<CmdbCi> GetSelectedAll()
        {
            var searchArgs = new List<object>();
            var search = string.IsNullOrEmpty(lastSearchQuery) ? "" : TextSearchCondition(lastSearchQuery, SearchConditions, searchArgs);
            var args = new List<object>();
            var conditions = Conditions(currentTab, args, search);
            args.AddRange(searchArgs);
            return PrilatixRepository.Query<CmdbCi>("SELECT DISTINCT " + selectFields + " FROM CmdbCi " + join + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(true), args.ToArray());
        }

        public override List<InovaObject> SearchFields => new List<InovaObject>
        {
            new InovaObject { id = (int)DbSetting.Id.CmdbCiSearchName, value = Language.Translate("cdkes_default_title") },
            new InovaObject { id = (int)DbSetting.Id.CmdbCiSearchId, value = "ID" },
            new InovaObject { id = (int)DbSetting.Id.CmdbCiSearchCustomer, value = Language.Translate("customer") }
        };

        public override List<InovaObject> FilterFields => new List<InovaObject>();

        private List<KeyValuePair<int, string>> SearchConditions => new List<KeyValuePair<int, string>>
        {
            new KeyValuePair<int, string>((int)DbSetting.Id.CmdbCiSearchName, "CmdbCi.name LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.CmdbCiSearchId, "CmdbCi.id LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.CmdbCiSearchCustomer, "Company.name_nd LIKE ?")
        };

        /// <summary>
        /// No tabs; deleted items are left out and the stored main group and type filters apply.
        /// </summary>
        private string TabCondition(int tab, List<object> args)
        {
            string where = "(datetime(CmdbCi.deleted_at) = datetime('0001-01-01 00:00:00') OR CmdbCi.deleted_at IS NULL)";
            var maingroup = SettingInt((int)DbSetting.Id.CmdbCiFilterMaingroup, 0);
            if (maingroup > 0)
            {
                where = PrilatixRepository.And(where, "CmdbCi.maingroup_id = ?");
                args.Add(maingroup);
            }
            var type = SettingInt((int)DbSetting.Id.CmdbCiFilterType, 0);
            if (type > 0)
            {
                where = PrilatixRepository.And(where, "CmdbCi.type_id = ?");
                args.Add(type);
            }
            return where;
        }


        private string[] Conditions(int tab, List<object> args, string search = null)
        {
            return new string[] { TabCondition(tab, args), UserFilters, QuickFilter, search, FilterOnlyNotSyncedQuery };
        }

        private string Sort(bool ignoreLimit = false)
        {
            return StoredSortCondition((int)DbSetting.Id.CmdbCiSortOrder, (int)DbSetting.Id.CmdbCiSortBy, "CmdbCi.name", "asc", ignoreLimit);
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
            if (string.IsNullOrEmpty(where) && !isExport)
            {
                SearchResult = new List<CmdbCi>();
                return 0;
            }

            var args = new List<object>();
            var conditions = ignoreFilter ? new string[] { where } : Conditions(currentTab, args, where);
            args.AddRange(searchArgs);
            SearchResult = PrilatixRepository.Query<CmdbCi>("SELECT DISTINCT " + selectFields + " FROM CmdbCi " + join + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(), args.ToArray());
            return CountRecords(join, conditions, args.ToArray());
        }

        public override IEnumerable<T> ReloadItems<T>(IEnumerable<IDatabaseObject> objs)
        {
            var ids = objs.Select(arg => (object)arg.id).ToArray();
            return PrilatixRepository.Query<T>("SELECT " + selectFields + " FROM CmdbCi " + join + " WHERE CmdbCi.id IN (" + string.Join(",", ids.Select(arg => "?")) + ")", ids);
        }

        /// <summary>
        /// A new or empty search, no limit or paging replace the shown records; the next page of
        /// the same search is added to them.
        /// </summary>
        public override void SetSearchResult(string searchFor)
        {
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
            var items = PrilatixRepository.Query<CmdbCi>("SELECT DISTINCT " + selectFields + " FROM CmdbCi " + join + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(), args.ToArray());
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
            SearchResult = Items;
        }

        public override int GetCount(int tabId)
        {
            var args = new List<object>();
            var conditions = Conditions(tabId, args);
            return CountRecords(join, conditions, args.ToArray());
        }
    }
}
