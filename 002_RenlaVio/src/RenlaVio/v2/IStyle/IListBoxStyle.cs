/*
 * List box style with a fade-scroll flag and grouping: SetGroupList takes any non-generic
 * IEnumerable, a groupBy name and per-name ListSortDirection entries, and it is paired with
 * ClearGroupList.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace RenlaVio.v2.IStyle
{
    public interface IListBoxStyle
    {
        bool FadeScroll { get; set; }

        void ClearGroupList();

        void SetGroupList(IEnumerable list, string groupBy,
            Dictionary<string, ListSortDirection> sortBy);
    }

}
