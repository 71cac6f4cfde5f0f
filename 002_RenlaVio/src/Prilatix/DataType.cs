/*
 * Kinds of data value, with None as the zero default followed by three concrete kinds.
 */
using Prilatix.WebApi;

namespace Prilatix
{
    public enum DataType
    {
        None = 0,
        String = 1,
        Number = 2,
        Date = 3
    }
}
