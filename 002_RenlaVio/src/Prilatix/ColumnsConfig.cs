/*
 * Holds one list's column definitions and settings, and turns the enabled columns' quick filters
 * into query and display text. `GetConfig` maps a menu section to the cached configuration of that
 * section's column class. `SetOrder` re-sorts the list in place, so lookups and serialization
 * afterwards follow the new order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{
    public class ColumnsConfig
    {
        public const int DefaultWidth = 100;

        public int CiTypeId { get; set; }
        public int ColsId { get; set; }
        public List<PrilatixColumn> Columns { get; set; }
        /// <summary>
        /// The manager factory is a delegate, so it is left out of JSON serialization.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Func<object, string, ObjectBaseManager> CreateManagerAction { get; set; }

        public int SortBy { get; set; }
        public int SortOrder { get; set; }

        public ColumnsConfig()
        {
            Columns = new List<PrilatixColumn>();
        }

        /// <summary>
        /// Each case returns the lazily cached static of its column class; any section without a
        /// case gets null.
        /// </summary>
        public static ColumnsConfig GetConfig(MenuManager.Section section)
        {
            switch (section)
            {
                case MenuManager.Section.Announcements:
                    return AnnouncementColumns.Columns;
                case MenuManager.Section.Customer:
                    return CompanyColumns.Columns;
                case MenuManager.Section.Contact:
                    return ContactColumns.Columns;
                case MenuManager.Section.Contract:
                    return ContractColumns.Columns;
                case MenuManager.Section.Fulfillment:
                    return FillColumns.Columns;
                case MenuManager.Section.Notification:
                    return PushColumns.Columns;
                case MenuManager.Section.Request:
                    return RequestColumns.Columns;
                case MenuManager.Section.Task:
                    return TaskColumns.Columns;
                case MenuManager.Section.Noticeboard:
                    return WallColumns.Columns;
                case MenuManager.Section.WorkOrder:
                    return WorkOrderColumns.Columns;
                case MenuManager.Section.CmdbCi:
                    return CmdbCiColumns.Columns;
                default:
                    return null;        
            }
        }

        /// <summary>
        /// With `checkAlt` set, a column that has an `altKey` is compared only by that `altKey`,
        /// never by `key`. Columns without one fall back to `key`. The first match in list order
        /// wins; null means no match.
        /// </summary>
        public PrilatixColumn GetColumn(string key, bool checkAlt = false)
        {
            foreach (var c in Columns)
            {
                if (checkAlt && !string.IsNullOrEmpty(c.altKey))
                {
                    if (c.altKey == key)
                    {
                        return c;
                    }
                    continue;
                }

                if (c.key == key)
                {
                    return c;
                }
            }

            return null;
        }

        public void SetOrder()
        {
            // Sorts by `Order`, and columns with equal `Order` are sorted by `PropertyId`.
            Columns = Columns.OrderBy(arg => arg.Order).ThenBy(arg => arg.PropertyId).ToList();
        }

        /// <summary>
        /// Joins the quick filters of enabled columns with " AND ". For example "a=1" and "b=2"
        /// give "a=1 AND b=2". Extra joins are appended with no separator, and both strings are
        /// empty when no filter is set.
        /// </summary>
        public ValueTuple<string, string> SerializeFilter()
        {
            string result = "";
            string joins = "";
            foreach (var col in Columns)
            {
                if (col.Enabled && !string.IsNullOrWhiteSpace(col.QuickFilter))
                {
                    if (!string.IsNullOrEmpty(result))
                    {
                        result += " AND ";
                    }

                    result += col.QuickFilter;
                    if(!string.IsNullOrEmpty(col.QuickFilterExtraJoin))
                    {
                        joins += col.QuickFilterExtraJoin;
                    }
                }
            }

            return ValueTuple.Create(result, joins);
        }

        /// <summary>
        /// Uses the same column selection as `SerializeFilter`, but joins each column's readable
        /// form with a line holding "&amp;".
        /// </summary>
        public string SerializeFilterUserFriendly()
        {
            string result = "";
            var len = Columns.Count;
            for (var c = 0; c < len; c++)
            {
                var col = Columns[c];
                if (col.Enabled && !string.IsNullOrWhiteSpace(col.QuickFilter))
                {
                    if (!string.IsNullOrEmpty(result))
                    {
                        result += "\n & \n";
                    }

                    result += col.SerializeQuickFilterUserFriendly();
                }
            }

            return result;
        }
    }
}
