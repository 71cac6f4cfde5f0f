/*
 * Lists, searches, counts and totals fulfillment records by building SQLite query strings from
 * stored settings, search text and access checks. The value of FillFilterTypeInternal switches
 * every query between the Fill table and the InteralFill table, and each table has its own join
 * and select fragments. PerformSearch turns the search text into per-term LIKE conditions and adds
 * the filter fragments. It then puts a page of rows in SearchResult, returns a total count, or
 * puts totals in SummaryResult. SetSearchResult merges that page into SearchItems, the exposed
 * DataSet, while Refresh loads the plain list into Items. Several getters save a default settings
 * row the first time they find none, so reading them writes to the repository.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ValroRo;

namespace Prilatix
{
    public class MainFillManager : MainContentManager
    {
        public override int? ColumnsConfigId => (int)DbSetting.Id.FillSelectedCols;

        /// <summary>
        /// Holds one row of totals from the summary queries in PerformSearch. Its property names
        /// match the column aliases those queries select, and `new` hides a base-class member of
        /// the same name.
        /// </summary>
        public new class Summary
        {
            public long duration { get; set; }
            public long other_time { get; set; }
            public decimal travel_period { get; set; }
            public decimal travel_distance { get; set; }
        }

        /// <summary>
        /// The base constructor gets an empty string. When no sort-field setting exists yet,
        /// SortCondition is called only so that it saves its defaults (order "desc", field
        /// "Fill.num", group by day "true"). The string it returns is discarded.
        /// </summary>
        public MainFillManager() : base("")
        {
            //default sorting
            if (PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.FillSortBy) == null)
            {
            	SortCondition();
            }
        }

        public override string TableName => "Fill";
        /// <summary>
        /// Passed as the extra argument to PrilatixRepository.Where in the list, search and summary
        /// queries.
        /// </summary>
        public override string ForceNewRecords => TableName;
        /// <summary>
        /// Makes SortCondition append LIMIT/OFFSET and makes SetSearchResult and Refresh add later
        /// pages to the rows they already hold.
        /// </summary>
        public override bool UseLimit => true;

        public override string Title
        {
            get
            {
                // Reading FillFilterTypeInternal may save a FillFilterType setting as a side
                // effect.
                if (FillFilterTypeInternal)
                    return Language.Translate("cdesk_ff_internals");
                return Language.Translate("req_fulfillments_section");
            }
        }

        /// <summary>
        /// The displayed rows are SearchItems, as rebuilt by SetSearchResult, not Items.
        /// </summary>
        public override IList DataSet => SearchItems;

        /// <summary>
        /// Filled by Refresh. SelectedTab copies this reference into SearchResult.
        /// </summary>
        public List<Fill> Items { get; protected set; }
        /// <summary>
        /// Built by SetSearchResult from SearchResult, either replaced or added to page by page.
        /// </summary>
        public List<Fill> SearchItems { get; protected set; }
        public List<Fill> SearchResult { get; protected set; }
        public Summary SummaryResult { get; protected set; }
        public override object LastSearchResult => SearchResult;

        public override MenuManager.Section Section => MenuManager.Section.Fulfillment;

        /// <summary>
        /// The ids here are the settings PerformSearch reads to decide whether a term is matched
        /// against the fill description, the company name or both.
        /// </summary>
        public override List<InovaObject> SearchFields => new List<InovaObject>()
        {
          new InovaObject() { id = (int)DbSetting.Id.FillSearchName, value = Language.Translate("cdkes_default_title") },
          new InovaObject() { id = (int)DbSetting.Id.FillSearchCompany, value = Language.Translate("task_company_lbl") }
        };

        private List<InovaObject> FilterSolvers
        {
            get
            {
                // Supplies the dataset for the token-type solver filter in FilterFields. Its
                // chosen id is read back by FilterWhere as FillFilterSolver.
                return InovaObjectManager.Solvers(new int[0] { }, false);
            }
        }

        /// <summary>
        /// The solver and group-by-day fields are always listed. The type selector is added only
        /// when the internal-fill feature is enabled in the global config.
        /// </summary>
        public override List<InovaObject> FilterFields
        {
            get
            {
                List<InovaObject> fields = new List<InovaObject>();
                fields.Add(new InovaObject() { id = (int)DbSetting.Id.FillFilterSolver, value = Language.Translate("task_solver_lbl"), customFields = new Dictionary<object, object>() {{"type", "token" }, {"dataset", FilterSolvers} }});
                // Any exception while reading the config chain is swallowed, and the type selector
                // is then left out.
                try
                {
                    // The select ids "0" and "1" are the values FillFilterTypeInternal compares
                    // against, where "1" means internal records.
                    if (PrilatixApp.Config.GlobalSettings.fill._internal.enabled)
                        fields.Add(new InovaObject() { id = (int)DbSetting.Id.FillFilterType, value = Language.Translate("cm_filter_type"), customFields = new Dictionary<object, object>() {{"type", "select" }, {"dataset", new List<InovaObject>() {new InovaObject(){ id = "0", value = Language.Translate("cdesk_ff_invoices")}, new InovaObject(){ id = "1", value = Language.Translate("cdesk_ff_internals")}}} }});
                }
                catch
                {
                }
                fields.Add(new InovaObject() { id = (int)DbSetting.Id.FillFilterGroupByDay, value = Language.Translate("cdesk_fill_group_by_day") });
                return fields;
            }
        }

        /// <summary>
        /// Returns the number of matching rows across all pages. It returns 0 in summary mode, when
        /// read access is denied, or when no text condition applies. With isExport or isSummary
        /// set, an empty search text skips the early returns and runs the query with only the
        /// stored filters.
        /// </summary>
        public int PerformSearch(string searchFor, int tagId, bool ignoreFilter = false, bool isExport = false, bool isSummary = false)
        {
            // When isExport and isSummary are not both true, SelectedTab runs first, so
            // SearchResult starts as Items. Only in that both-true case is lastSearchQuery set
            // directly.
            if (!isExport || !isSummary)
                SelectedTab((string.IsNullOrEmpty(searchFor) ? tagId : -1));
            else lastSearchQuery = searchFor;

            // For an ordinary list with no text, SearchResult stays as the Items copy and the
            // count comes from GetCount.
            if (string.IsNullOrEmpty(searchFor) && !isExport && !isSummary)
            {
                SearchResult = SearchResult;
                return GetCount(tagId);
            }

            // New search text resets paging to the first page. Repeating the same text keeps
            // LimitOffset, so the next page is fetched.
            if (UseLimit && lastSearchQuery != searchFor)
                LimitOffset = 0;

            Dictionary<string, List<string>> SearchForFields = new Dictionary<string, List<string>>();

            if (searchFor == null)
                searchFor = "";

            // Lowercasing and removing diacritics happen before splitting, so "Pump" and "pump"
            // become one dictionary key.
            searchFor = searchFor.ToLower();
            searchFor = StringUtils.RemoveDiacritics(searchFor);

            //split text by space, ignore space in quotes
            foreach (string qOriginal in Regex.Split(searchFor, "(?<=^[^\"]*(?:\"[^\"]*\"[^\"]*)*) (?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)"))
            {
                string q = qOriginal.Replace("\"", ""); //remove quotes
                // Runs of spaces produce empty pieces, which are skipped here.
                if (!string.IsNullOrEmpty(q))
                {
                    // Dictionary.Add throws on a duplicate key. The catch then skips the repeated
                    // term, so each distinct term adds one condition group.
                    try
                    {
                        SearchForFields.Add(q, new List<string>());
                    }
                    catch
                    {
                        continue;
                    }

                    {
                        DbSetting setSearch0 = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.FillSearchName);
                        // A missing setting is created as "true" and saved, so description
                        // matching is on by default. The company block below does the same.
                        if (setSearch0 == null)
                        {
                            setSearch0 = new DbSetting() { id = (int)DbSetting.Id.FillSearchName, value = "true" };
                            PrilatixRepository.SaveItem(setSearch0);
                        }

                        if (setSearch0.value == "true")
                            SearchForFields[q].Add("Fill.description_nd LIKE '%" + q.Replace("'", "''") + "%'");
                    }

                    {
                        DbSetting setSearch1 = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.FillSearchCompany);
                        if (setSearch1 == null)
                        {
                            setSearch1 = new DbSetting() { id = (int)DbSetting.Id.FillSearchCompany, value = "true" };
                            PrilatixRepository.SaveItem(setSearch1);
                        }
                        if (setSearch1.value == "true")
                            SearchForFields[q].Add("Company.name_nd LIKE '%" + q.Replace("'", "''") + "%'");
                    }
                }
            }

            string searchCondition = "";
            bool emptyConditions = true;

            // The column conditions for each term are folded with PrilatixRepository.Or into one
            // group. The groups are then folded with PrilatixRepository.And, so every term must
            // match some enabled column.
            foreach (var qGroup in SearchForFields)
            {
                string qCondition = "";
                foreach (var q in qGroup.Value)
                {
                    qCondition = PrilatixRepository.Or(qCondition, q);
                    // Stays true only if every term produced no condition. That happens when both
                    // search-column settings are "false" or when all pieces were empty.
                    emptyConditions = false;
                }
                searchCondition = PrilatixRepository.And(searchCondition, qCondition);
            }

            if (!string.IsNullOrEmpty(searchCondition))
                searchCondition = "( " + searchCondition + " )";

            // A normal search with nothing to match returns an empty page rather than an
            // unfiltered query. Export and summary continue with the stored filters only.
            if (emptyConditions && !isExport && !isSummary)
            {
                SearchResult = new List<Fill>();

                return 0;
            }

            // InteralFill is aliased as Fill so that the shared Fill.* conditions in the filter
            // fragments still apply.
            if (FillFilterTypeInternal)
            {
                // Without read rights on internal records, all results are cleared and
                // SummaryResult is set to zero totals.
                if (!Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Read, false))
                {
                    SearchResult = new List<Fill>();
                    SummaryResult = new Summary();
                    return 0;
                }

                if (isSummary)
                {
                    // Negative durations count as 0 here. The inner query groups by Fill.id so
                    // that rows multiplied by the one-to-many joins collapse to one row per fill
                    // before summing.
                    SummaryResult = PrilatixRepository.Query<Summary>("SELECT SUM(CASE WHEN duration < 0 THEN 0 ELSE duration END) as duration, SUM(travel_period) as travel_period, SUM(travel_distance) as travel_distance, SUM(other_time) as other_time FROM ( SELECT Fill.duration, Fill.travel_period, Fill.travel_distance, Fill.other_time FROM InteralFill as Fill  " + internalJoinStatement + PrilatixRepository.Where(ignoreFilter ? new string[] { searchCondition } : new string[]{FilterWhere, UserFilters, QuickFilter, searchCondition, FilterOnlyNotSyncedQuery}, ForceNewRecords) + " GROUP BY Fill.id )").FirstOrDefault();
                    return 0;
                }
                // internalSelectFields has no aggregates, so this list query has no GROUP BY. The
                // call passes ignoreLimit false, so the sort string includes LIMIT/OFFSET.
                SearchResult = PrilatixRepository.Query<Fill>("SELECT DISTINCT " + internalSelectFields + " FROM InteralFill as Fill  " + internalJoinStatement + PrilatixRepository.Where(ignoreFilter ? new string[] { searchCondition } : new string[] { FilterWhere, UserFilters, QuickFilter, searchCondition, FilterOnlyNotSyncedQuery }, ForceNewRecords) + SortCondition(false));
                // The same conditions without sort or limit give the total over all pages. The
                // count comes back in the id column of a Fill row.
                return PrilatixRepository.Query<Fill>("SELECT DISTINCT COUNT(Fill.id) as id FROM InteralFill as Fill  " + internalJoinStatement + PrilatixRepository.Where(ignoreFilter ? new string[] { searchCondition } : new string[] { FilterWhere, UserFilters, QuickFilter, searchCondition, FilterOnlyNotSyncedQuery }, ForceNewRecords)).FirstOrDefault().id;
            }

            if (!Acl.Access(Acl.Modules.fulfillment_record_general, Acl.Action.Read, false))
            {
                SearchResult = new List<Fill>();
                SummaryResult = new Summary();
                return 0;
            }

            if (isSummary)
            {
                // For general records, duration totals have other_time subtracted first, with no
                // clamping at zero.
                SummaryResult = PrilatixRepository.Query<Summary>("SELECT SUM(duration - other_time) as duration, SUM(travel_period) as travel_period, SUM(travel_distance) as travel_distance, SUM(other_time) as other_time FROM ( SELECT Fill.duration, Fill.travel_period, Fill.travel_distance, Fill.other_time FROM Fill " + joinStatement + PrilatixRepository.Where(ignoreFilter ? new string[] { searchCondition } : new string[]{FilterWhere, UserFilters, QuickFilter, searchCondition, FilterOnlyNotSyncedQuery}, ForceNewRecords) + " GROUP BY Fill.id )").FirstOrDefault();
                return 0;
            }

            // GROUP BY Fill.id is needed because selectFields contains sum and count aggregates
            // over the joined tables. It yields one row per fill.
            SearchResult = PrilatixRepository.Query<Fill>("SELECT DISTINCT " + selectFields + " FROM Fill " + joinStatement + PrilatixRepository.Where(ignoreFilter ? new string[] { searchCondition } : new string[] { FilterWhere, UserFilters, QuickFilter, searchCondition, FilterOnlyNotSyncedQuery }, ForceNewRecords) + " GROUP BY Fill.id " + SortCondition());

            return PrilatixRepository.Query<Fill>("SELECT DISTINCT COUNT(Fill.id) as id FROM Fill " + joinStatement + PrilatixRepository.Where(ignoreFilter ? new string[] { searchCondition } : new string[] { FilterWhere, UserFilters, QuickFilter, searchCondition, FilterOnlyNotSyncedQuery }, ForceNewRecords)).FirstOrDefault().id;
        }

        /// <summary>
        /// The base-class signature has no summary flag, so it forwards with isSummary false.
        /// </summary>
        public override int PerformSearch(string searchFor, int tagId, bool ignoreFilter = false, bool isExport = false)
        {
            return PerformSearch(searchFor, tagId, ignoreFilter, isExport, false);
        }

		/// <summary>
		/// Re-reads the given objects by id from the table chosen by FillFilterTypeInternal, with
		/// no filters, sort or limit.
		/// </summary>
		public override IEnumerable<T> ReloadItems<T>(IEnumerable<IDatabaseObject> objs)
		{
			if (FillFilterTypeInternal)
            	return PrilatixRepository.Query<T>("SELECT " + internalSelectFields + " FROM InteralFill as Fill " + internalJoinStatement + " WHERE Fill.id IN (" + string.Join(",", objs.Select(arg => arg.id)) + ")");
			
			return PrilatixRepository.Query<T>("SELECT " + selectFields + " FROM Fill " + joinStatement + " WHERE Fill.id IN (" + string.Join(",", objs.Select(arg => arg.id)) + ")");
		}

        /// <summary>
        /// Replaces SearchItems on a new or empty text, when limits are off, or when Paging is set.
        /// Otherwise it adds the newly loaded page. The comparison uses lastSearchQuery before it
        /// is updated below.
        /// </summary>
        public override void SetSearchResult(string searchFor)
        {
            if (string.IsNullOrEmpty(searchFor) || lastSearchQuery != searchFor || !UseLimit || Paging)
                SearchItems = SearchResult;
            else
            {
                if (SearchItems == null)
                    SearchItems = new List<Fill>();
                // Adds only ids not already held. For example, holding ids 1 to 20 and receiving
                // 19 to 40 adds 21 to 40.
                SearchItems.AddRange(SearchResult.Where(arg => !SearchItems.Select(arg2 => arg2.id).ToList().Contains(arg.id)));
            }

            SetVirtualFields();
            lastSearchQuery = searchFor;

            TransformToGroups();
        }

        protected override void SetVirtualFields(IList items = null)
        {
        }

        public void TransformToGroups ()
        {
        }

        /// <summary>
        /// Loads the list without search text, using the same table switch and access checks as
        /// PerformSearch.
        /// </summary>
        public override void Refresh()
        {
			List<Fill> items;
            if (FillFilterTypeInternal)
            {
                if (!Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Read, false))
                {
                    items = new List<Fill>();
                }
                else
                {
                    // internalSelectFields has no documentCount column, and only this branch calls
                    // Fill.MassLoadDocumentCount on the loaded rows.
                    items = PrilatixRepository.Query<Fill>("SELECT DISTINCT " + internalSelectFields + " FROM InteralFill as Fill " + internalJoinStatement + PrilatixRepository.Where(new string[]{UserFilters, QuickFilter, FilterWhere, FilterOnlyNotSyncedQuery}, ForceNewRecords) + SortCondition(false));
                    Fill.MassLoadDocumentCount(items);
                }
            }
            else
            {
                if (!Acl.Access(Acl.Modules.fulfillment_record_general, Acl.Action.Read, false))
                {
                    items = new List<Fill>();
                }
                else
                {
                    items = PrilatixRepository.Query<Fill>("SELECT DISTINCT " + selectFields + " FROM Fill " + joinStatement + PrilatixRepository.Where(new string[]{UserFilters, QuickFilter, FilterWhere, FilterOnlyNotSyncedQuery}, ForceNewRecords) + " GROUP BY Fill.id " + SortCondition());
                }
            }

            // A first page, disabled limits or Paging replace Items. Later pages are added,
            // skipping ids already held.
            if (LimitOffset == 0 || !UseLimit || Paging)
                Items = items;
            else
            {
                if (Items == null)
                    Items = new List<Fill>();
                Items.AddRange(items.Where(arg => !Items.Select(arg2 => arg2.id).ToList().Contains(arg.id)));
            }
        }

        /// <summary>
        /// tagId is not used. SearchResult is made the same list object as Items.
        /// </summary>
        public override void SelectedTab(int tagId)
        {
            SearchResult = Items;
        }

        /// <summary>
        /// Counts with the stored filters only, without search text. It returns 0 when read access
        /// to the current record type is denied. tabId is not used.
        /// </summary>
        public override int GetCount(int tabId = 0)
        {
            if (FillFilterTypeInternal)
            {
                if (!Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Read, false))
                {
                    return 0;
                }
                else
                {
                    return PrilatixRepository.Query<Fill>("SELECT DISTINCT COUNT(Fill.id) as id FROM InteralFill as Fill " + internalJoinStatement + PrilatixRepository.Where(new string[]{UserFilters, QuickFilter, FilterWhere, FilterOnlyNotSyncedQuery})).FirstOrDefault().id;
                }
            }
            else
            {
                if (!Acl.Access(Acl.Modules.fulfillment_record_general, Acl.Action.Read, false))
                {
                    return 0;
                }
                else
                {
                    return PrilatixRepository.Query<Fill>("SELECT  DISTINCT COUNT(Fill.id) as id FROM Fill " + joinStatement + PrilatixRepository.Where(new string[]{UserFilters, QuickFilter, FilterWhere, FilterOnlyNotSyncedQuery})).FirstOrDefault().id;
                }
            }
        }

        public int InvoiceCount
        {
            get
            {
                // Always counts the general Fill table, whatever FillFilterTypeInternal returns.
                return PrilatixRepository.Query<Fill>("SELECT  DISTINCT COUNT(Fill.id) as id FROM Fill " + joinStatement + PrilatixRepository.Where(new string[]{UserFilters, QuickFilter, FilterWhere, FilterOnlyNotSyncedQuery})).FirstOrDefault().id;
            }
        }
        public static string joinStatement
        {
            get
            {
                // Only UsedMaterialDocument rows whose deleted_at equals DateTime.MinValue in text
                // form are joined. The InteralFill join on fill_id feeds the internal totals in
                // selectFields.
                return " LEFT JOIN Company on Fill.company_id = Company.id LEFT JOIN BillingItem on Fill.billing_item_id = BillingItem.id LEFT JOIN InteralFill on InteralFill.fill_id = Fill.id LEFT JOIN User on Fill.solver_id = User.id  LEFT JOIN UsedMaterialDocument ON UsedMaterialDocument.fill_id = Fill.id AND (datetime(UsedMaterialDocument.deleted_at) = datetime('0001-01-01 00:00:00'))" + assignIdJoin;
            }
        }
        public static string selectFields
        {
            get
            {
                // The sum and count aggregates need the GROUP BY Fill.id that the callers add.
                return " Fill.*, Company.name as company_name, User.name as solver_name, BillingItem.type as billing_item_type, sum(InteralFill.duration) as internalsDuration, count(InteralFill.id) as internalsCount, Count(UsedMaterialDocument.id) as documentCount" + assingIdField;
            }
        }
        public static string selectFields2
        {
            get
            {
                // The same row columns as selectFields without the aggregate columns, so it needs
                // no GROUP BY.
                return " Fill.*, Company.name as company_name, User.name as solver_name, BillingItem.type as billing_item_type" + assingIdField;
            }
        }

        public int InternalCount
        {
            get
            {
                // Counts the InteralFill table whatever FillFilterTypeInternal returns.
                return PrilatixRepository.Query<Fill>("SELECT DISTINCT COUNT(Fill.id) as id FROM InteralFill as Fill " + internalJoinStatement + PrilatixRepository.Where(new string[]{UserFilters, QuickFilter, FilterWhere, FilterOnlyNotSyncedQuery})).FirstOrDefault().id;
            }
        }
        public static string internalJoinStatement
        {
            get
            {
                // Here Fill names InteralFill, so the parent general record is joined under the
                // alias InvoiceFill through Fill.fill_id.
                return " LEFT JOIN Fill as InvoiceFill ON InvoiceFill.id = Fill.fill_id LEFT JOIN Company on Fill.company_id = Company.id  LEFT JOIN User on Fill.solver_id = User.id  LEFT JOIN UsedMaterialDocument ON UsedMaterialDocument.fill_id = Fill.id " + assignIdJoin;
            }
        }
        public static string internalSelectFields
        {
            get
            {
                // The constant 1 as _internal marks every loaded row as an internal record.
                return "  Fill.*, 1 as _internal, Company.name as company_name,  User.name as solver_name " + assingIdField;
            }
        }

        /// <summary>
        /// Builds the solver and date conditions from settings. A missing setting makes
        /// setting.value throw inside the try, and a non-numeric value makes the conversion throw.
        /// Either way the value stays 0 and no condition is added.
        /// </summary>
        string FilterWhere
        {
            get
            {
                string wopt = "";
                DbSetting setting = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.FillFilterSolver);
                int solver = 0;
                try
                {
                    solver = Convert.ToInt32(setting.value);
                }
                catch
                {
                }
                if (solver > 0)
                    wopt = PrilatixRepository.And(wopt, "Fill.solver_id = " + solver.ToString());
                //datum
                setting = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.FillFilterDate);
                int exact = 0;
                try
                {
                    exact = Convert.ToInt32(setting.value);
                }
                catch
                {
                }
                // Only the yyyy-MM-dd part of each bound is kept, and 00:00:00 and 23:59:59 are
                // appended below. The range therefore always covers whole days, and AddTicks(-1)
                // only selects the previous calendar day.
                if (exact > 0)
                {
                    string dateExactFrom = null;
                    string dateExactTo = null;
                    switch (exact)
                    {
                        case MainFillManager.FilterDateToday:
                            dateExactFrom = DateTime.Now.Date.ToString("yyyy-MM-dd");
                            dateExactTo = DateTime.Now.Date.AddDays(1).AddTicks(-1).ToString("yyyy-MM-dd");
                            break;
                        case MainFillManager.FilterDateYesterday:
                            dateExactFrom = DateTime.Now.Date.AddDays(-1).ToString("yyyy-MM-dd");
                            dateExactTo = DateTime.Now.Date.AddTicks(-1).ToString("yyyy-MM-dd");
                            break;
                        case MainFillManager.FilterDateActualWeek:
                            dateExactFrom = DateTimeHelper.StartOfWeek(DateTime.Now, DayOfWeek.Monday).Date.ToString("yyyy-MM-dd");
                            dateExactTo = DateTimeHelper.EndOfWeek(DateTime.Now, DayOfWeek.Monday).Date.AddDays(1).AddTicks(-1).ToString("yyyy-MM-dd");
                            break;
                        case MainFillManager.FilterDatePrevWeek:
                            dateExactFrom = DateTimeHelper.StartOfWeek(DateTime.Now.AddDays(-7), DayOfWeek.Monday).Date.ToString("yyyy-MM-dd");
                            dateExactTo = DateTimeHelper.EndOfWeek(DateTime.Now.AddDays(-7), DayOfWeek.Monday).Date.AddDays(1).AddTicks(-1).ToString("yyyy-MM-dd");
                            break;
                        case MainFillManager.FilterDateActualMonth:
                            // The last day is the first of the next month minus one tick, so it is
                            // the month's final date whether the month has 28, 30 or 31 days.
                            DateTime firstDay = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                            DateTime lastDay = firstDay.AddMonths(1).AddTicks(-1);
                            dateExactFrom = firstDay.ToString("yyyy-MM-dd");
                            dateExactTo = lastDay.ToString("yyyy-MM-dd");
                            break;
                        case MainFillManager.FilterDatePrevMonth:
                            DateTime prevMonth = DateTime.Now.AddMonths(-1);
                            DateTime prevFirstDay = new DateTime(prevMonth.Year, prevMonth.Month, 1);
                            DateTime prevLastDay = prevFirstDay.AddMonths(1).AddTicks(-1);
                            dateExactFrom = prevFirstDay.ToString("yyyy-MM-dd");
                            dateExactTo = prevLastDay.ToString("yyyy-MM-dd");
                            break;
                    }
                    dateExactFrom = dateExactFrom + " 00:00:00";
                    dateExactTo = dateExactTo + " 23:59:59";
                    wopt = PrilatixRepository.And(wopt, "datetime(Fill.valid_from) BETWEEN datetime('" + dateExactFrom + "') AND datetime('" + dateExactTo + "')");
                }
                return wopt;
            }
        }

        /// <summary>
        /// Values stored in the FillFilterDate setting. 0 adds no date condition, because
        /// FilterWhere only filters when the value is above 0.
        /// </summary>
        public const int FilterDateAll = 0;
        public const int FilterDateToday = 1;
        public const int FilterDateYesterday = 2;
        public const int FilterDateActualWeek = 3;
        public const int FilterDatePrevWeek = 4;
        public const int FilterDateActualMonth = 5;
        public const int FilterDatePrevMonth = 6;

        /// <summary>
        /// Reads or creates the sort settings and returns " ORDER BY " plus NewRecordsSort(), the
        /// field and the direction. With the defaults, limit 50 and LimitOffset 100, it ends
        /// "Fill.num desc LIMIT 50 OFFSET 100 ".
        /// </summary>
        private string SortCondition(bool ignoreLimit = false)
        {
            DbSetting setSort = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.FillSortOrder);
            if (setSort == null)
            {
                setSort = new DbSetting() { id = (int)DbSetting.Id.FillSortOrder, value = "desc" };
                PrilatixRepository.SaveItem(setSort);
            }
            DbSetting setSortField = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.FillSortBy);
            if (setSortField == null)
            {
                setSortField = new DbSetting() { id = (int)DbSetting.Id.FillSortBy, value = "Fill.num" };
                PrilatixRepository.SaveItem(setSortField);
            }
            DbSetting setGroupbyDay = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.FillFilterGroupByDay);
            if (setGroupbyDay == null)
            {
                setGroupbyDay = new DbSetting() { id = (int)DbSetting.Id.FillFilterGroupByDay, value = "true" };
                PrilatixRepository.SaveItem(setGroupbyDay);
            }

            var req_field = setSortField.value;

            string limitStr = " ";
            // ignoreLimit true drops LIMIT/OFFSET, which returns the whole result in one query.
            if (UseLimit && !ignoreLimit)
                limitStr = " LIMIT " + limit + " OFFSET " + LimitOffset + " ";

            string orderBy = " ORDER BY " + NewRecordsSort() + req_field + " " + setSort.value +
            limitStr;
            return orderBy;
        }

        /// <summary>
        /// When the feature is disabled in config, the getter saves "0" on every read and returns
        /// false. A missing setting defaults to internal only for users without general read
        /// access, and that default is saved. Any exception while reading the config returns false.
        /// </summary>
        public static bool FillFilterTypeInternal
        {
            get
            {
                DbSetting setType = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.FillFilterType);
                try
                {
                    if (!PrilatixApp.Config.GlobalSettings.fill._internal.enabled)
                    {
                        setType = new DbSetting() { id = (int)DbSetting.Id.FillFilterType, value = "0" };
                        PrilatixRepository.SaveItem(setType);
                        return false;
                    }

                    if (setType == null)
                    {
                        setType = new DbSetting() { id = (int)DbSetting.Id.FillFilterType, value = (Acl.Access(Acl.Modules.fulfillment_record_general, Acl.Action.Read, false)) ? "0" : "1" };
                        PrilatixRepository.SaveItem(setType);
                        return (Acl.Access(Acl.Modules.fulfillment_record_general, Acl.Action.Read, false)) ? false : true;
                    }
                }
                catch
                {
                    return false;
                }

                if (setType.value == "1")
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Joins every record an assignment can point to, so that assingIdField can build its label
        /// for each kind.
        /// </summary>
        private static string assignIdJoin = @"LEFT JOIN Request ON Request.id = Fill.request_id LEFT JOIN WorkOrder ON WorkOrder.id = Fill.work_order_id LEFT JOIN Request as RequestWO on RequestWO.id = WorkOrder.request_id LEFT JOIN Contract ON Contract.id = Fill.contract_id LEFT JOIN Task ON Task.id = Fill.task_id ";
        /// <summary>
        /// assign_id 1 uses the company name, 2 a contract, 3 a request, 4 a work order, and
        /// anything else a task. For example, WorkOrder.number 12 named Boiler gives "WO-12:
        /// Boiler". A request with req_num 0 and req_year_num 5 gives "CD-" followed by the year,
        /// "-5: ", and the title.
        /// </summary>
        private static string assingIdField = @", CASE WHEN Fill.assign_id = 1 THEN Company.name WHEN Fill.assign_id = 2 THEN 'RC-' || Contract.rc_num || ': ' || Contract.rc_title WHEN Fill.assign_id = 3 THEN CASE WHEN (Request.req_num > 0) THEN 'CD-' || Request.req_num || ': '|| Request.req_title  ELSE 'CD-' || Request.req_year || '-' || Request.req_year_num || ': ' || Request.req_title END WHEN Fill.assign_id = 4 THEN 'WO-' || WorkOrder.number || ': ' || WorkOrder.name ELSE 'T-' || Task.num || ': ' || Task.name END as assign_value";
    }
}
