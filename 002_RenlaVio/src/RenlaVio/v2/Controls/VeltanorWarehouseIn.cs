using Prilatix;
using System.Collections.Generic;
using System.Linq;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// Opens a new receipt in the warehouse application for the given configuration items.
    /// </summary>
    public class VeltanorWarehouseIn : VeltanorWarehouse
    {
        public VeltanorWarehouseIn(List<CmdbCi> cis)
        {
            Target = RedirectTarget.delivery;
            Ids = cis.Select(arg => arg.id).ToList();
        }
    }
}
