using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ValroRo;

namespace Prilatix
{
    /// <summary>
    /// List of offers with the names of their company, contract, request and people. Sort and search choices persist as DbSetting rows 22000 to 22005 (sort field 2201).
    /// </summary>
    public class MainOfferManager : MainContentManager
    {
        private int currentTab = 0;

        public MainOfferManager() : base("")
        {
        }

        public override int? ColumnsConfigId => (int)DbSetting.Id.OfferSelectedCols;
        public override bool UseLimit => true;
        public override string TableName => "Offer";
        public override string ForceNewRecords => TableName;
        public override string Title => Language.Translate("offers");
        public override IList DataSet => SearchItems;
        public override MenuManager.Section Section => MenuManager.Section.Offer;

        public List<Offer> Items { get; protected set; }
        public List<Offer> SearchItems { get; protected set; }
        public List<Offer> SearchResult { get; protected set; }
        public override object LastSearchResult => SearchResult;

        public static string fields => "Offer.*, Company.name as company_name, Leader.name as leader_name, Request.req_title as request_name, Contract.rc_title as contract_name, Creator.name as creator_name, Updater.name as updater_name, Approver.name as approver_name";

        public static string join => " LEFT JOIN Company ON Company.id = Offer.company_id LEFT JOIN User as Leader ON Leader.id = Offer.responsible_person_id LEFT JOIN Request ON Request.id = Offer.request_id LEFT JOIN Contract ON Contract.id = Offer.contract_id LEFT JOIN User as Creator ON Creator.id = Offer.created_by LEFT JOIN User as Updater ON Updater.id = Offer.updated_by LEFT JOIN User as Approver ON Approver.id = Offer.approved_by LEFT JOIN Approval ON Approval.id = 0 ";

        public override List<InovaObject> SearchFields => new List<InovaObject>
        {
            new InovaObject { id = (int)DbSetting.Id.OfferSearchName, value = Language.Translate("cdkes_default_title") },
            new InovaObject { id = (int)DbSetting.Id.OfferSearchCode, value = "ID" },
            new InovaObject { id = (int)DbSetting.Id.OfferSearchCompany, value = Language.Translate("task_company_lbl") }
        };

        public override List<InovaObject> FilterFields => new List<InovaObject>();

        private List<KeyValuePair<int, string>> SearchConditions => new List<KeyValuePair<int, string>>
        {
            new KeyValuePair<int, string>((int)DbSetting.Id.OfferSearchName, "Offer.title LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.OfferSearchCode, "Offer.code LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.OfferSearchCompany, "Company.name_nd LIKE ?")
        };

        /// <summary>
        /// Offers have no tabs; deleted ones are left out.
        /// </summary>
        private string TabCondition(int tab)
        {
            return "(datetime(Offer.deleted_at) = datetime('0001-01-01 00:00:00') OR Offer.deleted_at IS NULL)";
        }


        private string[] Conditions(int tab, string search = null)
        {
            return new string[] { TabCondition(tab), UserFilters, QuickFilter, search, FilterOnlyNotSyncedQuery };
        }

        private string Sort(bool ignoreLimit = false)
        {
            return StoredSortCondition((int)DbSetting.Id.OfferSortOrder, (int)DbSetting.Id.OfferSortBy, "Offer.created_at", "desc", ignoreLimit);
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
                SearchResult = new List<Offer>();
                return 0;
            }

            var conditions = ignoreFilter ? new string[] { where } : Conditions(currentTab, where);
            SearchResult = PrilatixRepository.Query<Offer>("SELECT DISTINCT " + fields + " FROM Offer " + join + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(), args.ToArray());
            return CountRecords(join, conditions, args.ToArray());
        }

        public override IEnumerable<T> ReloadItems<T>(IEnumerable<IDatabaseObject> objs)
        {
            var ids = objs.Select(arg => (object)arg.id).ToArray();
            return PrilatixRepository.Query<T>("SELECT " + fields + " FROM Offer " + join + " WHERE Offer.id IN (" + string.Join(",", ids.Select(arg => "?")) + ")", ids);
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
            var items = PrilatixRepository.Query<Offer>("SELECT DISTINCT " + fields + " FROM Offer " + join + PrilatixRepository.Where(Conditions(currentTab), ForceNewRecords) + Sort());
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
