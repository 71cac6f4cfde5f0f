using System.Collections.Generic;
using Eto.Forms;
using Prilatix;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// Main toolbar entry for a new warehouse issue.
    /// </summary>
    public class VeltanorButtonOut : VeltanorButton
    {
        public VeltanorButtonOut() : base("icon-veltanor-out", PrilatixColors.VeltanorOut, "Nová výdajka")
        {
        }

        protected override Form CreateForm(List<CmdbCi> cis)
        {
            return new VeltanorWarehouseFormOut(cis);
        }
    }
}
