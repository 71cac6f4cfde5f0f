using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ValroRo;

namespace Prilatix
{
    /// <summary>
    /// List of approvals. Sort and search choices persist as DbSetting rows 20000 to 20005.
    /// </summary>
    public class MainApprovalManager : MainContentManager
    {
        private int currentTab = 0;

        public MainApprovalManager() : base("")
        {
        }

        public override int? ColumnsConfigId => (int)DbSetting.Id.ApprovalSelectedCols;
        public override bool UseLimit => true;
        public override string TableName => "Approval";
        public override string ForceNewRecords => TableName;
        public override string Title => Language.Translate("approvals");
        public override IList DataSet => SearchItems;
        public override MenuManager.Section Section => MenuManager.Section.Approvals;

        public List<Approval> Items { get; protected set; }
        public List<Approval> SearchItems { get; protected set; }
        public List<Approval> SearchResult { get; protected set; }
        public override object LastSearchResult => SearchResult;

        public static string fields => "Approval.*";

        public static string join => "";

        public override List<InovaObject> SearchFields => new List<InovaObject>
        {
            new InovaObject { id = (int)DbSetting.Id.ApprovalSearchRule, value = Language.Translate("cdesk_approval_rule") },
            new InovaObject { id = (int)DbSetting.Id.ApprovalSearchLink, value = Language.Translate("cdesk_fill_link_to") }
        };

        public override List<InovaObject> FilterFields => new List<InovaObject>();

        private List<KeyValuePair<int, string>> SearchConditions => new List<KeyValuePair<int, string>>
        {
            new KeyValuePair<int, string>((int)DbSetting.Id.ApprovalSearchRule, "Approval.name LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.ApprovalSearchLink, "Approval.header LIKE ?")
        };

        /// <summary>
        /// The stored scope (DbSetting 20005) keeps the approvals of one state; empty or "all" keeps all.
        /// </summary>
        private string TabCondition(int tab, List<object> args)
        {
            var scope = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.ApprovalFilterScope)?.value;
            int state;
            if (!string.IsNullOrEmpty(scope) && int.TryParse(scope, out state))
            {
                args.Add(state);
                return "Approval.state = ?";
            }
            return "";
        }


        private string[] Conditions(int tab, List<object> args, string search = null)
        {
            return new string[] { TabCondition(tab, args), UserFilters, QuickFilter, search, FilterOnlyNotSyncedQuery };
        }

        private string Sort(bool ignoreLimit = false)
        {
            return StoredSortCondition((int)DbSetting.Id.ApprovalSortOrder, (int)DbSetting.Id.ApprovalSortBy, "Approval.created_at", "desc", ignoreLimit);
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
                SearchResult = new List<Approval>();
                return 0;
            }

            var args = new List<object>();
            var conditions = ignoreFilter ? new string[] { where } : Conditions(currentTab, args, where);
            args.AddRange(searchArgs);
            SearchResult = PrilatixRepository.Query<Approval>("SELECT DISTINCT " + fields + " FROM Approval " + join + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(), args.ToArray());
            return CountRecords(join, conditions, args.ToArray());
        }

        public override IEnumerable<T> ReloadItems<T>(IEnumerable<IDatabaseObject> objs)
        {
            var ids = objs.Select(arg => (object)arg.id).ToArray();
            return PrilatixRepository.Query<T>("SELECT " + fields + " FROM Approval " + join + " WHERE Approval.id IN (" + string.Join(",", ids.Select(arg => "?")) + ")", ids);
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
            var items = PrilatixRepository.Query<Approval>("SELECT DISTINCT " + fields + " FROM Approval " + join + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(), args.ToArray());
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
