/*
 * Filter kinds numbered 0 to 12 in declared order, with None as the zero default; each value is
 * explicit, so reordering lines keeps the stored numbers.
 */
using System;

namespace Prilatix
{
    public enum FilterType
    {
        None = 0,
        String = 1,
        Number = 2,
        Date = 3,
        Object = 4,
        ObjectQuery = 5,
        Navigation = 6,
        File = 7,
        VeltanorCheckbox = 8,
        Time = 9,
        ObjectJson = 10,
        Tag = 11,
        NavigationDate = 12
    }
}
