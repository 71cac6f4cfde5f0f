using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ValroRo;

namespace Prilatix
{
    /// <summary>
    /// List of the notifications received. The kinds shown (requests, discussions, tasks), sort and search persist as DbSetting rows 8000 to 8011.
    /// </summary>
    public class MainNotificationManager : MainContentManager
    {
        private int currentTab = 0;

        public MainNotificationManager() : base("")
        {
        }

        public override int? ColumnsConfigId => (int)DbSetting.Id.PushSelectedCols;
        public override bool UseLimit => true;
        public override string TableName => "PushNotification";
        public override string ForceNewRecords => "";
        public override string Title => Language.Translate("prilatix_notifications");
        public override IList DataSet => SearchItems;
        public override MenuManager.Section Section => MenuManager.Section.Notification;

        public List<PushNotification> Items { get; protected set; }
        public List<PushNotification> SearchItems { get; protected set; }
        public List<PushNotification> SearchResult { get; protected set; }
        public override object LastSearchResult => SearchResult;

        private static string fields => "PushNotification.*, Company.name as company_name, User.name as user_name";

        private static string join => " LEFT JOIN Company ON Company.id = PushNotification.id_company LEFT JOIN User ON User.id = PushNotification.insertedby ";

        public override List<InovaObject> SearchFields => new List<InovaObject>
        {
            new InovaObject { id = (int)DbSetting.Id.PushSearchCompany, value = Language.Translate("task_company_lbl") }
        };

        public override List<InovaObject> FilterFields => new List<InovaObject>();

        private List<KeyValuePair<int, string>> SearchConditions => new List<KeyValuePair<int, string>>
        {
            new KeyValuePair<int, string>((int)DbSetting.Id.PushSearchCompany, "(Company.name_nd LIKE ? OR PushNotification.title LIKE ? OR PushNotification.content LIKE ?)")
        };

        /// <summary>
        /// No tabs; the kinds switched off in the filter settings (requests, discussions, tasks) are left out.
        /// </summary>
        private string TabCondition(int tab)
        {
            string where = "";
            where = Kind(where, (int)DbSetting.Id.PushFilterRequest, "req_api");
            where = Kind(where, (int)DbSetting.Id.PushFilterDisussion, "chat_api");
            where = Kind(where, (int)DbSetting.Id.PushFilterDisussion, "note_api");
            where = Kind(where, (int)DbSetting.Id.PushFilterTask, "task_api");
            return where;
        }

        /// <summary>
        /// Leaves out notifications of refType when its setting is "false".
        /// </summary>
        private static string Kind(string where, int settingId, string refType)
        {
            var setting = PrilatixRepository.GetItem<DbSetting>(settingId);
            if (setting != null && setting.value == "false")
            {
                where = PrilatixRepository.And(where, "PushNotification.ref_type != '" + refType + "'");
            }
            return where;
        }


        private string[] Conditions(int tab, string search = null)
        {
            return new string[] { TabCondition(tab), UserFilters, QuickFilter, search, FilterOnlyNotSyncedQuery };
        }

        private string Sort(bool ignoreLimit = false)
        {
            return StoredSortCondition((int)DbSetting.Id.PushSortOrder, (int)DbSetting.Id.PushSortBy, "PushNotification.idatetime", "desc", ignoreLimit);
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
                SearchResult = new List<PushNotification>();
                return 0;
            }

            var conditions = ignoreFilter ? new string[] { where } : Conditions(currentTab, where);
            SearchResult = PrilatixRepository.Query<PushNotification>("SELECT DISTINCT " + fields + " FROM PushNotification " + join + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(), args.ToArray());
            return CountRecords(join, conditions, args.ToArray());
        }

        public override IEnumerable<T> ReloadItems<T>(IEnumerable<IDatabaseObject> objs)
        {
            var ids = objs.Select(arg => (object)arg.id).ToArray();
            return PrilatixRepository.Query<T>("SELECT " + fields + " FROM PushNotification " + join + " WHERE PushNotification.id IN (" + string.Join(",", ids.Select(arg => "?")) + ")", ids);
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
            var items = PrilatixRepository.Query<PushNotification>("SELECT DISTINCT " + fields + " FROM PushNotification " + join + PrilatixRepository.Where(Conditions(currentTab), ForceNewRecords) + Sort());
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
