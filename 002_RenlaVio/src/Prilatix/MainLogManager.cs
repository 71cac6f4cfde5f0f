using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ValroRo;

namespace Prilatix
{
    /// <summary>
    /// The local error log. Tabs: 0 failed server calls, 1 local errors, 2 all. Sort and search choices persist as DbSetting rows 16000 to 16003.
    /// </summary>
    public class MainLogManager : MainContentManager
    {
        private int currentTab = 2;

        public MainLogManager() : base("")
        {
        }

        public override int? ColumnsConfigId => (int)DbSetting.Id.LogSelectedCols;
        public override bool UseLimit => true;
        public override string TableName => "PrilatixLog";
        public override string ForceNewRecords => "";
        public override string Title => Language.Translate("prilatix_log_browser");
        public override IList DataSet => SearchItems;
        public override MenuManager.Section Section => MenuManager.Section.Log;

        public List<PrilatixLog> Items { get; protected set; }
        public List<PrilatixLog> SearchItems { get; protected set; }
        public List<PrilatixLog> SearchResult { get; protected set; }
        public override object LastSearchResult => SearchResult;

        private static string fields => "PrilatixLog.*";

        private static string join => "";

        public override List<InovaObject> SearchFields => new List<InovaObject>
        {
            new InovaObject { id = (int)DbSetting.Id.LogSearchText, value = Language.Translate("prilatix_discussion_msg") }
        };

        public override List<InovaObject> FilterFields => new List<InovaObject>();

        private List<KeyValuePair<int, string>> SearchConditions => new List<KeyValuePair<int, string>>
        {
            new KeyValuePair<int, string>((int)DbSetting.Id.LogSearchText, "(PrilatixLog.message LIKE ? OR PrilatixLog.text LIKE ?)")
        };

        /// <summary>
        /// 0 failed server calls, 1 local errors, 2 all.
        /// </summary>
        private string TabCondition(int tab)
        {
            switch (tab)
            {
                case 0:
                    return "PrilatixLog.http = 1";
                case 1:
                    return "PrilatixLog.http = 0";
                default:
                    return "";
            }
        }


        private string[] Conditions(int tab, string search = null)
        {
            return new string[] { TabCondition(tab), UserFilters, QuickFilter, search, FilterOnlyNotSyncedQuery };
        }

        private string Sort(bool ignoreLimit = false)
        {
            return StoredSortCondition((int)DbSetting.Id.LogSortOrder, (int)DbSetting.Id.LogSortBy, "PrilatixLog.time", "desc", ignoreLimit);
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
            if (string.IsNullOrEmpty(where) && !isExport)
            {
                SearchResult = new List<PrilatixLog>();
                return 0;
            }

            var conditions = ignoreFilter ? new string[] { where } : Conditions(currentTab, where);
            SearchResult = PrilatixRepository.Query<PrilatixLog>("SELECT DISTINCT " + fields + " FROM PrilatixLog " + join + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(), args.ToArray());
            return CountRecords(join, conditions, args.ToArray());
        }

        public override IEnumerable<T> ReloadItems<T>(IEnumerable<IDatabaseObject> objs)
        {
            var ids = objs.Select(arg => (object)arg.id).ToArray();
            return PrilatixRepository.Query<T>("SELECT " + fields + " FROM PrilatixLog " + join + " WHERE PrilatixLog.id IN (" + string.Join(",", ids.Select(arg => "?")) + ")", ids);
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
            var items = PrilatixRepository.Query<PrilatixLog>("SELECT DISTINCT " + fields + " FROM PrilatixLog " + join + PrilatixRepository.Where(Conditions(currentTab), ForceNewRecords) + Sort());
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
            return CountRecords(join, Conditions(tabId));
        }
    }
}
