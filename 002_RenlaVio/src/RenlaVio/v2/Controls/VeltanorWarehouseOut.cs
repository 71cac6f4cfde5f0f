using Prilatix;
using System.Collections.Generic;
using System.Linq;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// Opens a new issue in the warehouse application for the given configuration items.
    /// </summary>
    public class VeltanorWarehouseOut : VeltanorWarehouse
    {
        public VeltanorWarehouseOut(List<CmdbCi> cis)
        {
            Target = RedirectTarget.sale;
            Ids = cis.Select(arg => arg.id).ToList();
        }
    }
}
