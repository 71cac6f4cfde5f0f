/*
 * Lists noticeboard posts for the signed-in user by building SQL text and running it through
 * PrilatixRepository. Refresh loads the filtered, sorted and paged list into Items. PerformSearch
 * resets SearchResult to Items through SelectedTab; for non-empty text it queries the matching
 * rows into SearchResult and returns their total count. SetSearchResult then copies or appends
 * SearchResult into SearchItems, which DataSet exposes. List queries join each post to its author
 * and to WallUser rows, which FilterWhere limits to the current user, the chosen scope or folder
 * and rows not deleted. Missing DbSetting records are saved with defaults on first read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ValroRo;

namespace Prilatix
{
    public class MainWallManager : MainContentManager
    {
        public MainWallManager() : base("")
        {
        }

        public override int? ColumnsConfigId
        {
            get
            {
                return 13002;
            }
        }

        public override bool UseLimit
        {
            get
            {
                return true;
            }
        }

        public override string TableName
        {
            get
            {
                return "Wall";
            }
        }

        /// <summary>
        /// Passed as the last argument of PrilatixRepository.Where in Refresh, PerformSearch and
        /// GetCount(int); GetCount(string) passes null there instead.
        /// </summary>
        public override string ForceNewRecords
        {
            get
            {
                return TableName;
            }
        }


        public override string Title { get { return Language.Translate("prilatix_section_noticeboard"); } }
        /// <summary>
        /// The bound list is SearchItems, not Items, so the view shows only what SetSearchResult
        /// last placed there.
        /// </summary>
        public override IList DataSet { get { return SearchItems; } }

        public List<Wall> Items { get; protected set; }
        public List<Wall> SearchItems { get; protected set; }


        public List<Wall> SearchResult { get; protected set; }
        public override object LastSearchResult { get { return this.SearchResult; } }
        public override MenuManager.Section Section { get { return MenuManager.Section.Noticeboard; } }

        /// <summary>
        /// These ids are the same DbSetting ids that PerformSearch reads to decide whether post
        /// titles and post texts are searched.
        /// </summary>
        public override List<InovaObject> SearchFields
        {
            get
            {
                var list = new List<InovaObject>()
                {
                   new InovaObject() {id = 13003, value = Language.Translate("prilatix_wall_title")},
                   new InovaObject() {id =  13006, value = Language.Translate("prilatix_default_post_content")},
                };
                return list;
            }
        }
        public override List<InovaObject> FilterFields
        {
            get
            {
                var list = new List<InovaObject>()
                {
                };


                return list;
            }
        }

        public override int PerformSearch(string searchFor, int tagId, bool ignoreFilter = false, bool isExport = false)
        {
            // SelectedTab ignores its argument and sets SearchResult to Items; an export skips
            // that and only stores the raw query text in lastSearchQuery.
            if (!isExport)
            {
                SelectedTab(string.IsNullOrEmpty(searchFor) ? tagId : -1);
            }
            else
            {
                this.lastSearchQuery = searchFor;
            }


            //EMPTY SEARCH
            if (string.IsNullOrEmpty(searchFor) && !isExport)
            {
                SearchResult = this.SearchResult;
                // With no search text, SearchResult stays the Items list set by SelectedTab, and
                // the count returned is for the whole filtered list, since GetCount ignores its
                // argument.
                return GetCount(tagId);
            }

            //DICTIONARY PARSING
            Dictionary<string, List<string>> clauses = new Dictionary<string, List<string>>();
            // Null becomes empty, which can only reach here for an export; the terms are
            // lowercased and stripped of diacritics before they go into the clauses.
            searchFor = (searchFor ?? "").ToLower();
            searchFor = StringUtils.RemoveDiacritics(searchFor);

            //SPLIT STRING - izdvajanje "ovako napisanih" cijelih stringova
            foreach (var _str in System.Text.RegularExpressions.Regex.Split(searchFor, "(?<=^[^\"]*(?:\"[^\"]*\"[^\"]*)*) (?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)")) //A B  Razmak  izadvaja A i B kao samostalne stringove
            {
                // The split happens only at spaces with an even number of double quotes on each
                // side. Example: the input a "b c" splits into a and "b c", and removing the
                // quotes gives the terms a and b c.
                var str = _str.Replace("\"", "");
                // Consecutive spaces, or spaces at either end, leave empty tokens, which are
                // skipped.
                if (string.IsNullOrEmpty(str))
                {
                    continue;
                }

                // Dictionary.Add throws on a repeated term, so a term given twice is searched only
                // once.
                try
                {
                    clauses.Add(str, new List<string>());
                }
                catch
                {
                    continue;
                }

                // Single quotes are doubled to keep the term inside the SQL string literal, e.g.
                // o'neil becomes o''neil.
                var escaped = str.Replace("'", "''");

                // Only the exact value "true" turns the title clause on; a missing setting is
                // first saved as "true". The text column below follows the same pattern.
                var setting1 = PrilatixRepository.GetItem<DbSetting>(13003);
                if (setting1 == null)
                {
                    setting1 = new DbSetting() { id = 13003, value = "true" };
                    PrilatixRepository.SaveItem<DbSetting>(setting1, false, true);
                }

                if (setting1.value == "true")
                {
                    clauses[str].Add("Wall.title MATCH '%" + escaped + "%'");
                }

                var setting2 = PrilatixRepository.GetItem<DbSetting>(13006);
                if (setting2 == null)
                {
                    setting2 = new DbSetting() { id = 13006, value = "true" };
                    PrilatixRepository.SaveItem<DbSetting>(setting2, false, true);
                }

                if (setting2.value == "true")
                {
                    clauses[str].Add("Wall.text MATCH '%" + escaped + "%'");
                }

                }

            // The clauses of one term are passed through PrilatixRepository.Or, and the resulting
            // per-term groups through PrilatixRepository.And, to build a single condition string.
            string where = "";
            // empty stays true only when no clause was produced at all: either no usable term, or
            // both search settings are off.
            bool empty = true;

            //QUERY GENERATION
            foreach (KeyValuePair<string, List<string>> kvp in clauses)
            {
                string _where = "";
                foreach (var s in kvp.Value)
                {
                    _where = PrilatixRepository.Or(_where, s);
                    empty = false;
                }
                where = PrilatixRepository.And(where, _where);
            }

            if (!string.IsNullOrEmpty(where))
            {
                //GRUPIRANJE UVJETA ZBOG PRIVILEGIJA DOSTUPA
                where = "( " + where + " )";
            }

            // A non-export search without any clause returns an empty result and runs no query; an
            // export continues, so it lists the rows that match the filters alone.
            if (empty && !isExport)
            {
                SearchResult = new List<Wall>();
                return 0;
            }

            // With ignoreFilter, only the search condition is applied; otherwise the scope filter,
            // the user and quick filters and the not-synced filter are added. SortCondition adds
            // ordering and, with UseLimit on, LIMIT and OFFSET, so SearchResult holds only the
            // current page.
            SearchResult = PrilatixRepository.Query<Wall>
            (
                "SELECT DISTINCT " + fields + " FROM Wall " + join +
                PrilatixRepository.Where(ignoreFilter ? new string[] { where } : new string[] { FilterWhere(), UserFilters, QuickFilter, where, FilterOnlyNotSyncedQuery }, this.ForceNewRecords)
                + SortCondition()
            );

            // The count repeats the same WHERE without ORDER BY or LIMIT, so it is the total
            // number of matches; it is read from the id alias of the single result row.
            return PrilatixRepository.Query<Wall>
            (
                "SELECT DISTINCT COUNT(Wall.id) as id " + " FROM Wall " + join +
                PrilatixRepository.Where(ignoreFilter ? new string[] { where } : new string[] { FilterWhere(), UserFilters, QuickFilter, where, FilterOnlyNotSyncedQuery }, this.ForceNewRecords)
            )[0].id;
        }

        //When you want a spec. Wall
        public override IEnumerable<T> ReloadItems<T>(IEnumerable<IDatabaseObject> objs)
        {
            // Reloads the given objects by id with the same fields and joins as the list queries,
            // but with no filters, no sorting and no DISTINCT.
            return PrilatixRepository.Query<T>("SELECT " + fields + " FROM Wall " + join + " WHERE Wall.id IN (" + string.Join(",", objs.Select(arg => arg.id)) + ")");
        }

        public static string fields
        {
            get
            {
                return "Wall.*, User.name as user_name ";
            }
        }

        public static string join
        {
            get
            {
                // A post can join several WallUser rows; FilterWhere narrows them to the current
                // user's rows, and the list queries use DISTINCT.
                return " LEFT JOIN USER ON Wall.insertedby = User.id LEFT JOIN WallUser ON Wall.id = WallUser.id_wall ";
            }
        }




        /* FILTERING */
        #region FILTERING
        private string FilterWhere(string scope = null)
        {
            // Builds the scope, folder, deletion and current-user conditions shared by the list,
            // search and count queries. A null scope means the scope stored in setting 13004,
            // which is saved as "received" when missing.
            string where = "";

            //FILTER PO TABU

            if (scope == null)
            {
                var s2 = PrilatixRepository.GetItem<DbSetting>(13004);
                if (s2 == null)
                {
                    s2 = new DbSetting() { id = 13004, value = "received" };
                    PrilatixRepository.SaveItem<DbSetting>(s2, false, true);
                }
                scope = s2.value;
            }

            switch (scope)
            {
                // Received means posts written by someone else, plus the user's own posts where
                // their WallUser row marks the author as a recipient.
                case "received":
                    where = " (Wall.insertedby != " + PrilatixApp.Config.User.id.ToString()
                        + " OR (Wall.insertedby = " + PrilatixApp.Config.User.id.ToString() + " AND WallUser.author_recipient = 1))";
                    break;
                case "sent":
                    where = " Wall.insertedby = " + PrilatixApp.Config.User.id.ToString();
                    break;
                // Unassigned is the received condition, further limited to WallUser rows with
                // user_folder 0.
                case "unassigned":
                    where = " (Wall.insertedby != " + PrilatixApp.Config.User.id.ToString()
                        + " OR (Wall.insertedby = " + PrilatixApp.Config.User.id.ToString() + " AND WallUser.author_recipient = 1))";

                    where = PrilatixRepository.And(where, "WallUser.user_folder = 0");
                    break;
                // Any other scope text is used as the folder id itself; e.g. scope "5" gives
                // WallUser.user_folder = 5.
                default:
                    // Folder id is specified as filter
                    where = "WallUser.user_folder = " + scope + "";
                    break;
            }


            //FILTER PO FOLDERU
            var folder = PrilatixRepository.GetItem<DbSetting>(13005);
            // A stored folder setting adds a second folder condition on top of the scope. Text
            // that does not parse as an integer leaves val at -1, and negative values add nothing.
            if (folder != null && !string.IsNullOrWhiteSpace(folder.value))
            {
                int val = -1;

                try
                {
                    val = Convert.ToInt32(folder.value);
                }
                catch
                {

                }
                if (val >= 0)
                {
                    where = PrilatixRepository.And(where, "WallUser.user_folder = " + val.ToString() + "");
                }
            }




            //FILTER PO DELETED_AT
            where = PrilatixRepository.And(where, "datetime(WallUser.deleted_at) = datetime('0001-01-01 00:00:00') OR WallUser.deleted_at is null");


            where = PrilatixRepository.And(where, "WallUser.id_user = " + PrilatixApp.Config.User.id.ToString());
            // Before returning, the condition has also gained the deleted_at test, which accepts
            // null or the minimum date literal, and the restriction to the current user's WallUser
            // rows.
            return where;

        }

        public override void SetSearchResult(string searchFor)
        {
            // The list is replaced when the query is empty or has changed, when limits are off, or
            // when Paging is set. Otherwise the same query has loaded another page, and rows with
            // new ids are appended. Example: SearchItems ids 1,2 and a result with ids 2,3 give
            // 1,2,3.
            if (string.IsNullOrEmpty(searchFor) || this.lastSearchQuery != searchFor || !this.UseLimit || Paging)
            {
                this.SearchItems = this.SearchResult;
            }
            else
            {
                if (this.SearchItems == null)
                {
                    this.SearchItems = new List<Wall>();
                }
                this.SearchItems.AddRange(this.SearchResult.Where(arg => !this.SearchItems.Select(arg2 => arg2.id).ToList().Contains(arg.id)));
            }
            this.lastSearchQuery = searchFor;
        }

        public override void Refresh()
        {
            var items = PrilatixRepository.Query<Wall>("SELECT DISTINCT " + fields + " FROM Wall " + join +
                PrilatixRepository.Where(new string[] { FilterWhere(), UserFilters, QuickFilter, FilterOnlyNotSyncedQuery }, this.ForceNewRecords)
                + SortCondition());

            // Offset 0 is the first page and replaces Items; a later page with UseLimit on and
            // Paging off is appended, skipping ids already present.
            if (this.LimitOffset == 0 || !this.UseLimit || Paging)
            {
                this.Items = items;
            }
            else
            {
                if (this.Items == null)
                {
                    this.Items = new List<Wall>();
                }
                this.Items.AddRange(items.Where(arg => !this.Items.Select(arg2 => arg2.id).ToList().Contains(arg.id)));
            }

            SetVirtualFields();
        }

        protected override void SetVirtualFields(IList items = null)
        {

        }


        public override void SelectedTab(int tagId)
        {
            SearchResult = this.Items;
        }
        /// <summary>
        /// tabId is not used: the count follows the stored scope and is taken with ForceNewRecords,
        /// as in Refresh.
        /// </summary>
        public override int GetCount(int tabId)
        {
            return PrilatixRepository.Query<Company>
            (
                "SELECT DISTINCT COUNT(Wall.id) as id" + " FROM Wall " + join +
                PrilatixRepository.Where(new string[] { FilterWhere(), UserFilters, QuickFilter, FilterOnlyNotSyncedQuery }, this.ForceNewRecords)
            )[0].id;
        }

        /// <summary>
        /// Counts the list for a named scope without changing the stored scope setting; an unknown
        /// scope falls back to the stored one. The Company type only carries the id alias that
        /// holds the count.
        /// </summary>
        public int GetCount(string scope)
        {
            switch (scope)
            {
                case "received":
                    return PrilatixRepository.Query<Company>
                    (
                        "SELECT DISTINCT COUNT(Wall.id) as id" + " FROM Wall " + join +
                        PrilatixRepository.Where(new string[] { FilterWhere("received"), UserFilters, QuickFilter, FilterOnlyNotSyncedQuery }, null)
                    )[0].id;

                case "sent":
                    return PrilatixRepository.Query<Company>
                    (
                        "SELECT DISTINCT COUNT(Wall.id) as id" + " FROM Wall " + join +
                        PrilatixRepository.Where(new string[] { FilterWhere("sent"), UserFilters, QuickFilter, FilterOnlyNotSyncedQuery }, null)
                    )[0].id;

                case "unassigned":
                    return PrilatixRepository.Query<Company>
                    (
                        "SELECT DISTINCT COUNT(Wall.id) as id" + " FROM Wall " + join +
                        PrilatixRepository.Where(new string[] { FilterWhere("unassigned"), UserFilters, QuickFilter, FilterOnlyNotSyncedQuery }, null)
                    )[0].id;

                default:
                    return PrilatixRepository.Query<Company>
                    (
                        "SELECT DISTINCT COUNT(Wall.id) as id" + " FROM Wall " + join +
                        PrilatixRepository.Where(new string[] { FilterWhere(), UserFilters, QuickFilter, FilterOnlyNotSyncedQuery }, null)
                    )[0].id;

            }


        }

        #endregion






        /// <summary>
        /// Sort direction and column come from settings 13000 and 13001, which are saved as "desc"
        /// and "Wall.insert_date" when missing. NewRecordsSort adds a prefix before the column.
        /// Example: with a limit of 50 and offset 100, the tail is ORDER BY, then the prefix, then
        /// Wall.insert_date desc LIMIT 50 OFFSET 100.
        /// </summary>
        private string SortCondition(bool ignoreLimit = false)
        {
            //ASC, DESC
            var orderSetting = PrilatixRepository.GetItem<DbSetting>(13000);
            if (orderSetting == null)
            {
                orderSetting = new DbSetting() { id = 13000, value = "desc" };
                PrilatixRepository.SaveItem<DbSetting>(orderSetting, false, true);
            }

            //STUPAC NA KOJEM SE SORTIRA
            var columnSetting = PrilatixRepository.GetItem<DbSetting>(13001);
            if (columnSetting == null)
            {
                columnSetting = new DbSetting() { id = 13001, value = "Wall.insert_date" };
                PrilatixRepository.SaveItem<DbSetting>(columnSetting, false, true);
            }


            string limitString = " ";
            if (this.UseLimit && !ignoreLimit)
            {
                limitString = " LIMIT " + limit + " OFFSET " + LimitOffset + " ";
            }

            return " ORDER BY " + NewRecordsSort() + columnSetting.value + " " + orderSetting.value + limitString;
        }







    }
}
