/*
 * Builds SQL over the Announcement table, joined to User for the creator's name, and keeps the
 * loaded and searched announcements for the list. TabCondition, Conditions and Sort make the WHERE
 * and ORDER parts. Refresh and GetCount use them for the current or a given tab, PerformSearch
 * uses them for text search, and SetSearchResult merges the search result into SearchItems, which
 * DataSet exposes. currentTab is the shared state: SelectedTab changes it, resets the page offset
 * and reloads. Each condition's ? placeholders must get their values in the order the conditions
 * appear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ValroRo;

namespace Prilatix
{
    /// <summary>
    /// List of announcements. Tabs: 0 active (now between start and end), 1 inactive, 2 all; the category scope persists as DbSetting 14004.
    /// </summary>
    public class MainAnnouncementManager : MainContentManager
    {
        private int currentTab = 0;

        public MainAnnouncementManager() : base("")
        {
        }

        public override int? ColumnsConfigId => (int)DbSetting.Id.AnnoSelectedCols;
        public override bool UseLimit => true;
        public override string TableName => "Announcement";
        public override string ForceNewRecords => TableName;
        public override string Title => Language.Translate("cdesk_section_announcements");
        public override IList DataSet => SearchItems;
        public override MenuManager.Section Section => MenuManager.Section.Announcements;

        public List<Announcement> Items { get; protected set; }
        public List<Announcement> SearchItems { get; protected set; }
        public List<Announcement> SearchResult { get; protected set; }
        public override object LastSearchResult => SearchResult;

        public static string fields => "Announcement.*, User.name as user_name";

        public static string join => " LEFT JOIN User ON User.id = Announcement.created_by ";

        public override List<InovaObject> SearchFields => new List<InovaObject>
        {
            new InovaObject { id = (int)DbSetting.Id.AnnoSearchName, value = Language.Translate("prilatix_wall_title") }
        };

        public override List<InovaObject> FilterFields => new List<InovaObject>();

        private List<KeyValuePair<int, string>> SearchConditions => new List<KeyValuePair<int, string>>
        {
            new KeyValuePair<int, string>((int)DbSetting.Id.AnnoSearchName, "(Announcement.title LIKE ? OR Announcement.description LIKE ?)")
        };

        /// <summary>
        /// 0 active, 1 inactive, 2 all; a start or end left unset (year 1) does not limit. Deleted ones are left out, and the stored category scope applies.
        /// </summary>
        private string TabCondition(int tab, List<object> args)
        {
            // The same timestamp fills both placeholders of the active condition, one for the
            // start bound and one for the end bound.
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // A start or end at or before the last second of day 0001-01-01 counts as unset, so
            // that side of the range always passes.
            var active = "(Announcement.start_date <= ? OR Announcement.start_date <= '0001-01-01 23:59:59') AND (Announcement.end_date >= ? OR Announcement.end_date <= '0001-01-01 23:59:59')";
            // A deleted_at that is null or equals the year-1 zero value means the row is not
            // deleted.
            string where = "(datetime(Announcement.deleted_at) = datetime('0001-01-01 00:00:00') OR Announcement.deleted_at IS NULL)";
            if (tab == 0)
            {
                where = PrilatixRepository.And(where, active);
                // Two values are needed, one for each ? in active.
                args.Add(now);
                args.Add(now);
            }
            else if (tab == 1)
            {
                where = PrilatixRepository.And(where, "NOT (" + active + ")");
                // Wrapping in NOT keeps the same two placeholders, so two values are still added.
                args.Add(now);
                args.Add(now);
            }

            // A missing setting row gives null, and a non-numeric value fails TryParse, so either
            // case adds no category filter.
            var scope = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.AnnoFilterScope)?.value;
            int category;
            if (!string.IsNullOrEmpty(scope) && int.TryParse(scope, out category))
            {
                where = PrilatixRepository.And(where, "Announcement.category_id = ?");
                args.Add(category);
            }
            return where;
        }


        private string[] Conditions(int tab, List<object> args, string search = null)
        {
            // The tab condition comes first, so its arguments must be at the head of args; search
            // is null when loading or counting without text.
            return new string[] { TabCondition(tab, args), UserFilters, QuickFilter, search, FilterOnlyNotSyncedQuery };
        }

        private string Sort(bool ignoreLimit = false)
        {
            // Without a stored choice, rows sort by start_date, newest first.
            return StoredSortCondition((int)DbSetting.Id.AnnoSortOrder, (int)DbSetting.Id.AnnoSortBy, "Announcement.start_date", "desc", ignoreLimit);
        }

        /// <summary>
        /// Searches the loaded tab; without text the loaded records stay and their count is
        /// returned. The parts of the text must all match one of the fields switched on.
        /// </summary>
        public override int PerformSearch(string searchFor, int tagId, bool ignoreFilter = false, bool isExport = false)
        {
            // When BeginSearch declines, nothing is queried and the current tab's count is
            // returned.
            if (!BeginSearch(searchFor, tagId, isExport))
            {
                return GetCount(currentTab);
            }

            var searchArgs = new List<object>();
            var where = TextSearchCondition(searchFor, SearchConditions, searchArgs);
            // An empty condition gives an empty result, except for export, which goes on with no
            // text condition.
            if (string.IsNullOrEmpty(where) && !isExport)
            {
                SearchResult = new List<Announcement>();
                return 0;
            }

            var args = new List<object>();
            // With ignoreFilter, only the search condition applies, so args stays empty and holds
            // only the search values.
            var conditions = ignoreFilter ? new string[] { where } : Conditions(currentTab, args, where);
            // Search values go after the tab values because the search condition follows
            // TabCondition in the array.
            args.AddRange(searchArgs);
            SearchResult = PrilatixRepository.Query<Announcement>("SELECT DISTINCT " + fields + " FROM Announcement " + join + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(), args.ToArray());
            // The count uses the same conditions and values as the query.
            return CountRecords(join, conditions, args.ToArray());
        }

        public override IEnumerable<T> ReloadItems<T>(IEnumerable<IDatabaseObject> objs)
        {
            var ids = objs.Select(arg => (object)arg.id).ToArray();
            // Adds one ? per id, so three objects give "IN (?,?,?)".
            return PrilatixRepository.Query<T>("SELECT " + fields + " FROM Announcement " + join + " WHERE Announcement.id IN (" + string.Join(",", ids.Select(arg => "?")) + ")", ids);
        }

        /// <summary>
        /// A new or empty search, no limit or paging replace the shown records; the next page of
        /// the same search is added to them.
        /// </summary>
        public override void SetSearchResult(string searchFor)
        {
            // Results are appended only when the same non-empty query is repeated with a limit and
            // without paging.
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
            var items = PrilatixRepository.Query<Announcement>("SELECT DISTINCT " + fields + " FROM Announcement " + join + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(), args.ToArray());
            // An offset of 0 replaces Items with the first page; a later offset appends the next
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
            // Selecting the tab that is already current does not reload it.
            if (tagId >= 0 && tagId != currentTab)
            {
                currentTab = tagId;
                LimitOffset = 0;
                Refresh();
            }
            // Runs on every call, so the last search result is reset to the loaded items even when
            // the tab stayed the same.
            SearchResult = Items;
        }

        public override int GetCount(int tabId)
        {
            var args = new List<object>();
            // Builds conditions for any tab without changing currentTab.
            var conditions = Conditions(tabId, args);
            return CountRecords(join, conditions, args.ToArray());
        }
    }
}
