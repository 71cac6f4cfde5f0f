using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ValroRo;

namespace Prilatix
{
    /// <summary>
    /// List of contact persons with their company. Sort and search choices persist as DbSetting rows 3000 to 3004.
    /// </summary>
    public class MainContactManager : MainContentManager
    {
        private int currentTab = 0;

        public MainContactManager() : base("")
        {
        }

        public override int? ColumnsConfigId => (int)DbSetting.Id.ContactSelectedCols;
        public override bool UseLimit => true;
        public override string TableName => "Contact";
        public override string ForceNewRecords => TableName;
        public override string Title => Language.Translate("prilatix_contact_lbl");
        public override IList DataSet => SearchItems;
        public override MenuManager.Section Section => MenuManager.Section.Contact;

        public List<Contact> Items { get; protected set; }
        public List<Contact> SearchItems { get; protected set; }
        public List<Contact> SearchResult { get; protected set; }
        public override object LastSearchResult => SearchResult;

        public static string selectFields => "Contact.*, Company.name as company_name";

        public static string joinCompany => " LEFT JOIN Company ON Company.id = Contact.id_company ";

        public override List<InovaObject> SearchFields => new List<InovaObject>
        {
            new InovaObject { id = (int)DbSetting.Id.ContactSearchName, value = Language.Translate("contact_basic_name_lbl") },
            new InovaObject { id = (int)DbSetting.Id.ContactSearchCompany, value = Language.Translate("task_company_lbl") }
        };

        public override List<InovaObject> FilterFields => new List<InovaObject>();

        private List<KeyValuePair<int, string>> SearchConditions => new List<KeyValuePair<int, string>>
        {
            new KeyValuePair<int, string>((int)DbSetting.Id.ContactSearchName, "Contact.fullname_nd LIKE ?"),
            new KeyValuePair<int, string>((int)DbSetting.Id.ContactSearchCompany, "Company.name_nd LIKE ?")
        };

        /// <summary>
        /// Contacts have no tabs.
        /// </summary>
        private string TabCondition(int tab)
        {
            return "";
        }


        private string[] Conditions(int tab, string search = null)
        {
            return new string[] { TabCondition(tab), UserFilters, QuickFilter, search, FilterOnlyNotSyncedQuery };
        }

        private string Sort(bool ignoreLimit = false)
        {
            return StoredSortCondition((int)DbSetting.Id.ContactSortOrder, (int)DbSetting.Id.ContactSortBy, "Contact.last_name", "asc", ignoreLimit);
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
                SearchResult = new List<Contact>();
                return 0;
            }

            var conditions = ignoreFilter ? new string[] { where } : Conditions(currentTab, where);
            SearchResult = PrilatixRepository.Query<Contact>("SELECT DISTINCT " + selectFields + " FROM Contact " + joinCompany + PrilatixRepository.Where(conditions, ForceNewRecords) + Sort(), args.ToArray());
            return CountRecords(joinCompany, conditions, args.ToArray());
        }

        public override IEnumerable<T> ReloadItems<T>(IEnumerable<IDatabaseObject> objs)
        {
            var ids = objs.Select(arg => (object)arg.id).ToArray();
            return PrilatixRepository.Query<T>("SELECT " + selectFields + " FROM Contact " + joinCompany + " WHERE Contact.id IN (" + string.Join(",", ids.Select(arg => "?")) + ")", ids);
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
            var items = PrilatixRepository.Query<Contact>("SELECT DISTINCT " + selectFields + " FROM Contact " + joinCompany + PrilatixRepository.Where(Conditions(currentTab), ForceNewRecords) + Sort());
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
            return CountRecords(joinCompany, Conditions(tabId));
        }
    }
}
