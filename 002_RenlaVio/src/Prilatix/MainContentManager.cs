#if !UIUNIT
#endif
using Eto.Forms;
using Grpc.Core;
using ValroRo;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Prilatix
{
    public abstract class MainContentManager
    {
        public abstract IList DataSet { get; }
        public abstract string TableName { get; }
        public abstract string ForceNewRecords { get; }
        public abstract MenuManager.Section Section { get; }
        public abstract string Title { get; }
        public abstract void SelectedTab(int tagId);
        public abstract int PerformSearch(string searchFor, int tagId, bool ignoreFilter = false, bool isExport = false);
        public abstract void Refresh();
        public abstract void SetSearchResult(string searchFor);
        protected string IgnoreDrafs()
        {
            if (!string.IsNullOrEmpty(ForceNewRecords))
            {
                return ForceNewRecords + ".mobile_sync!=2 ";
            }
            return "";
        }
        private bool isExporting = false;
        protected abstract void SetVirtualFields(IList items = null);
        public abstract int GetCount(int tabId);
        public abstract IEnumerable<T> ReloadItems<T>(IEnumerable<IDatabaseObject> objs) where T : class, IDatabaseObject, IOfflineObject, IListItem, new();
        public string lastSearchQuery;
        public abstract int? ColumnsConfigId { get; }
        public abstract List<InovaObject> SearchFields { get; }
        public abstract List<InovaObject> FilterFields { get; }
        public abstract object LastSearchResult { get; }
        public abstract bool UseLimit { get; }
        public string UserFilters = "";
        public string QuickFilter = "";
        public string QuickFilterJoinClause = "";
        public string UserFiltersJoinClause = "";
        public int limit = 25;
        public MainContentManager(string userFilter = "")
        {
            UserFilters = userFilter;
            Paging = true;
            Init();
        }
        private void Init()
        {

        }

        ~MainContentManager()
        {



        }
        public void LoadVirtualFields(IList items = null)
        {
            SetVirtualFields(items);
        }
        public bool FilterOnlyNotSynced { set; get; } = false;
        protected string FilterOnlyNotSyncedQuery { get { return FilterOnlyNotSynced ? " " + TableName + ".mobile_sync > 0 " : ""; } }
        public async Task<IList> ExportData(string searchFor, int tagId, bool ignoreFilter, int offset, int limit)
        {
            IList result = null;
            var tempLimit = this.limit;
            var temoOffset = this.LimitOffset;


            this.isExporting = true;
            this.LimitOffset = offset;
            this.limit = limit;
            var searchning = System.Threading.Tasks.Task.Run(() =>
            {
             
                
                this.PerformSearch(searchFor ?? "", tagId, ignoreFilter, true);
                this.SetVirtualFields(LastSearchResult as IList);
                result = LastSearchResult as IList;
            });
            await System.Threading.Tasks.Task.Delay(100);

            this.LimitOffset = temoOffset;
            this.limit = tempLimit;
            this.isExporting = false;
            await searchning;
            return result;
        }
        protected string NewRecordsSort()
        {

            if (!string.IsNullOrEmpty(ForceNewRecords) && !this.isExporting)
            {
                var newRecordsFirst = (ColumnsConfigId.HasValue ? (int)KeyValueDb.NewRecordsPosition(ColumnsConfigId.Value) : 1) == 2;
                return !newRecordsFirst ?
                      "CASE WHEN (" + this.TableName + ".mobile_sync = 2) THEN 1  ELSE 0 END DESC, CASE WHEN (" + this.TableName + ".mobile_sync = 2) THEN " + this.TableName + ".created_at_local  ELSE '0000-00-00 00:00:00' END DESC, " :
                      "CASE WHEN (" + this.TableName + ".mobile_sync = 2) THEN 0  ELSE 1 END DESC, CASE WHEN (" + this.TableName + ".mobile_sync = 2) THEN " + this.TableName + ".created_at_local  ELSE '0000-00-00 00:00:00' END ASC, ";
            }


            return "";
        }
        public bool Paging { get; set; }
        int _limitOffset;
        public int LimitOffset
        {
            get => this._limitOffset;
            set
            {
                this._limitOffset = value;
            }
        }
        /// <summary>
        /// The condition of a text search: the text is split at spaces (a quoted part stays
        /// whole), and every part must match one of the fields whose setting is on. A field is
        /// a setting id with a condition in which each ? stands for the pattern %part%; the
        /// patterns are added to args in that order. A missing setting is created as "true".
        /// Empty when nothing is searched.
        /// </summary>
        protected string TextSearchCondition(string searchFor, List<KeyValuePair<int, string>> fields, List<object> args)
        {
            var parts = new List<string>();
            searchFor = StringUtils.RemoveDiacritics((searchFor ?? "").ToLower());
            foreach (var original in System.Text.RegularExpressions.Regex.Split(searchFor, "(?<=^[^\"]*(?:\"[^\"]*\"[^\"]*)*) (?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)"))
            {
                var part = original.Replace("\"", "");
                if (!string.IsNullOrEmpty(part) && !parts.Contains(part))
                {
                    parts.Add(part);
                }
            }

            string where = "";
            foreach (var part in parts)
            {
                string partWhere = "";
                foreach (var field in fields)
                {
                    var setting = PrilatixRepository.GetItem<DbSetting>(field.Key);
                    if (setting == null)
                    {
                        setting = new DbSetting() { id = field.Key, value = "true" };
                        PrilatixRepository.SaveItem(setting, false, true);
                    }
                    if (setting.value == "true")
                    {
                        partWhere = PrilatixRepository.Or(partWhere, field.Value);
                        args.AddRange(Enumerable.Repeat<object>("%" + part + "%", field.Value.Count(c => c == '?')));
                    }
                }
                if (!string.IsNullOrEmpty(partWhere))
                {
                    where = PrilatixRepository.And(where, partWhere);
                }
            }
            return string.IsNullOrEmpty(where) ? "" : "( " + where + " )";
        }

        /// <summary>
        /// ORDER BY from the stored direction and column (created with the defaults when
        /// missing), new records first or last, and the page when a limit is used.
        /// </summary>
        protected string StoredSortCondition(int orderSettingId, int columnSettingId, string defaultColumn, string defaultOrder = "desc", bool ignoreLimit = false)
        {
            var order = PrilatixRepository.GetItem<DbSetting>(orderSettingId);
            if (order == null)
            {
                order = new DbSetting() { id = orderSettingId, value = defaultOrder };
                PrilatixRepository.SaveItem(order, false, true);
            }
            var column = PrilatixRepository.GetItem<DbSetting>(columnSettingId);
            if (column == null)
            {
                column = new DbSetting() { id = columnSettingId, value = defaultColumn };
                PrilatixRepository.SaveItem(column, false, true);
            }

            string limitString = " ";
            if (UseLimit && !ignoreLimit)
            {
                limitString = " LIMIT " + limit + " OFFSET " + LimitOffset + " ";
            }
            return " ORDER BY " + NewRecordsSort() + column.value + " " + order.value + limitString;
        }

        /// <summary>
        /// The number of distinct records of TableName that the joins and conditions give; args
        /// are the arguments of the conditions in their order.
        /// </summary>
        protected int CountRecords(string join, string[] conditions, params object[] args)
        {
            var result = PrilatixRepository.Query<ObjectId>("SELECT COUNT(DISTINCT " + TableName + ".id) as id FROM " + TableName + " " + join + PrilatixRepository.Where(conditions, ForceNewRecords), args).FirstOrDefault();
            return result == null ? 0 : result.id;
        }

        /// <summary>
        /// A stored setting as a number; the fallback when it is missing or not a number.
        /// </summary>
        protected static int SettingInt(int settingId, int fallback)
        {
            var setting = PrilatixRepository.GetItem<DbSetting>(settingId);
            int value;
            return setting != null && int.TryParse(setting.value, out value) ? value : fallback;
        }

        /// <summary>
        /// The start of a search: outside an export the tab is selected when there is no text
        /// and kept when there is; an export remembers the text. False when there is no text
        /// outside an export, so the loaded records stay; a new text starts at the first page.
        /// </summary>
        protected bool BeginSearch(string searchFor, int tagId, bool isExport)
        {
            if (!isExport)
            {
                SelectedTab(string.IsNullOrEmpty(searchFor) ? tagId : -1);
            }
            else
            {
                lastSearchQuery = searchFor;
            }

            if (string.IsNullOrEmpty(searchFor) && !isExport)
            {
                return false;
            }

            if (UseLimit && lastSearchQuery != searchFor)
            {
                LimitOffset = 0;
            }
            return true;
        }

        /// <summary>
        /// The records to show after a page is loaded: the page itself when it replaces them;
        /// otherwise the shown records (a new list when there are none) with the records of the
        /// page whose ids are not shown yet added.
        /// </summary>
        protected static List<T> ShownWithPage<T>(List<T> shown, List<T> page, bool replace) where T : IDatabaseObject
        {
            if (replace)
            {
                return page;
            }
            if (shown == null)
            {
                shown = new List<T>();
            }
            shown.AddRange(page.Where(arg => !shown.Select(arg2 => arg2.id).Contains(arg.id)));
            return shown;
        }

        public virtual List<T> SearchDB<T>(string table, string fields, string join, string whereCon) where T : class, IDatabaseObject, IOfflineObject, new()
        {
            var idsContainer = PrilatixRepository.Query<ObjectId>("SELECT " + table + ".id FROM " + table + join + whereCon).Select(arg => arg.id);
            var converted = PrilatixRepository.Query<T>("SELECT " + fields + " FROM " + table + " " + join + PrilatixRepository.Where(new string[] { table + ".id IN (" + string.Join(",", idsContainer) + ")" }));

            var orederedConverted = new List<T>();

            foreach (var id in idsContainer)
            {
                var converteDObject = converted.FirstOrDefault(arg => arg.id == id);
                if (converteDObject != null)
                {
                    orederedConverted.Add(converteDObject);
                }
            }

            return orederedConverted;
        }

    }

}
