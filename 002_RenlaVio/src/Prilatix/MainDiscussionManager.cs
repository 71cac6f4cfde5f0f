using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ValroRo;

namespace Prilatix
{
    /// <summary>
    /// List of discussion posts with their request and company. Tabs: 0 all, 1 received, 2 sent, 21 written by the user, 22 written by the user without a request, 23 without a request, 3 internal notes. Sort and search choices persist as DbSetting rows 17000 to 17011.
    /// </summary>
    public class MainDiscussionManager : MainContentManager
    {
        private int currentTab = 0;

        public MainDiscussionManager() : base("")
        {
        }

        public override int? ColumnsConfigId => (int)DbSetting.Id.DiscussionSelectedCols;
        public override bool UseLimit => true;
        public override string TableName => "Discussion";
        public override string ForceNewRecords => TableName;
        public override string Title => Language.Translate("req_discussion_section");
        public override IList DataSet => SearchItems;
        public override MenuManager.Section Section => MenuManager.Section.Discussion;

        public List<Discussion> Items { get; protected set; }
        public List<Discussion> SearchItems { get; protected set; }
        public List<Discussion> SearchResult { get; protected set; }
        public override object LastSearchResult => SearchResult;

        private static string fields => "Discussion.*, Company.name as company_name";

        private static string join => " LEFT JOIN Request ON Request.id = Discussion.id_req LEFT JOIN Company ON Company.id = Request.id_company ";

        /// <summary>
        /// A condition on the request of the posts (its state), set by the view.
        /// </summary>
        public string RequestFilter { get; set; } = "";

        /// <summary>
        /// A condition on the tags of the request of the posts, set by the view.
        /// </summary>
        public string TagFilter { get; set; } = "";

        public override List<InovaObject> SearchFields => new List<InovaObject>
        {
            new InovaObject { id = (int)DbSetting.Id.DiscussionSearchText, value = Language.Translate("prilatix_discussion_msg") },
            new InovaObject { id = (int)DbSetting.Id.DiscussionSearchTo, value = Language.Translate("prilatix_discussion_to") },
            new InovaObject { id = (int)DbSetting.Id.DiscussionSearchReqID, value = Language.Translate("task_request_lbl") + " ID" },
            new InovaObject { id = (int)DbSetting.Id.DiscussionSearchReqTitle, value = Language.Translate("task_request_lbl") },
            new InovaObject { id = (int)DbSetting.Id.DiscussionSearchCustomer, value = Language.Translate("customer") }
        };

        public override List<InovaObject> FilterFields => new List<InovaObject>();

        private List<KeyValuePair<int, string>> SearchConditions => new List<KeyValuePair<int, string>>
        {
            new KeyValuePair<int, string>((int)DbSetting.Id.DiscussionSearchText, "Discussion.post_text_nd LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.DiscussionSearchTo, "(Discussion.user_email_to LIKE ? OR Discussion.user_name LIKE ?)"),
            new KeyValuePair<int, string>((int)DbSetting.Id.DiscussionSearchReqID, "(Request.req_num LIKE ? OR Request.req_year_num LIKE ?)"),
            new KeyValuePair<int, string>((int)DbSetting.Id.DiscussionSearchReqTitle, "Request.req_title_nd LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.DiscussionSearchCustomer, "Company.name_nd LIKE ?")
        };

        /// <summary>
        /// 0 all, 1 received (written by others), 2 sent (written by the user or without a request), 21 written by the user, 22 written by the user without a request, 23 without a request, 3 internal notes.
        /// </summary>
        private string TabCondition(int tab, List<object> args)
        {
            var me = PrilatixApp.Config.User.id;
            switch (tab)
            {
                case 1:
                    args.Add(me);
                    return "Discussion.insertedby != ?";
                case 2:
                    args.Add(me);
                    return "(Discussion.insertedby = ? OR Discussion.id_req = 0)";
                case 21:
                    args.Add(me);
                    return "Discussion.insertedby = ?";
                case 22:
                    args.Add(me);
                    return "Discussion.insertedby = ? AND Discussion.id_req = 0";
                case 23:
                    return "Discussion.id_req = 0";
                case 3:
                    return "Discussion.type = 'I'";
                default:
                    return "";
            }
        }

        /// <summary>
        /// With grouping by the last post on (DbSetting 17011), only the newest post of each
        /// request is listed.
        /// </summary>
        private static string GroupByLastCondition
        {
            get
            {
                var setting = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.DiscussionGroupByLast);
                if (setting != null && setting.value == "true")
                {
                    return "(Discussion.id_req = 0 OR Discussion.id IN (SELECT MAX(Last.id) FROM Discussion as Last GROUP BY Last.id_req))";
                }
                return "";
            }
        }


        private string[] Conditions(int tab, List<object> args, string search = null)
        {
            return new string[] { TabCondition(tab, args), RequestFilter, TagFilter, GroupByLastCondition, UserFilters, QuickFilter, search, FilterOnlyNotSyncedQuery };
        }

        private string Sort(bool ignoreLimit = false)
        {
            return StoredSortCondition((int)DbSetting.Id.DiscussionSortOrder, (int)DbSetting.Id.DiscussionSortBy, "Discussion.insert_date", "desc", ignoreLimit);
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
                SearchResult = new List<Discussion>();
                return 0;
            }

            var args = new List<object>();
            var conditions = ignoreFilter ? new string[] { where } : Conditions(currentTab, args, where);
            args.AddRange(searchArgs);
            SearchResult = PrilatixRepository.Query<Discussion>("SELECT DISTINCT " + fields + " FROM Discussion " + join + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(), args.ToArray());
            return CountRecords(join, conditions, args.ToArray());
        }

        public override IEnumerable<T> ReloadItems<T>(IEnumerable<IDatabaseObject> objs)
        {
            var ids = objs.Select(arg => (object)arg.id).ToArray();
            return PrilatixRepository.Query<T>("SELECT " + fields + " FROM Discussion " + join + " WHERE Discussion.id IN (" + string.Join(",", ids.Select(arg => "?")) + ")", ids);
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
            var items = PrilatixRepository.Query<Discussion>("SELECT DISTINCT " + fields + " FROM Discussion " + join + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(), args.ToArray());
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
