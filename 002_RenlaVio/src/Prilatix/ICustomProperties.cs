/*
 * Objects that carry a settable list of CustomProperty entries.
 */
using System.Collections.Generic;

namespace Prilatix
{
    public interface ICustomProperties
    {
        public List<CustomProperty> Properties { get; set; }
    }
}
