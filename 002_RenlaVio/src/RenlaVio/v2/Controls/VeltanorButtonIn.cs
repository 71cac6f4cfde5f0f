using System.Collections.Generic;
using Eto.Forms;
using Prilatix;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// Main toolbar entry for a new warehouse receipt.
    /// </summary>
    public class VeltanorButtonIn : VeltanorButton
    {
        public VeltanorButtonIn() : base("icon-veltanor-in", PrilatixColors.VeltanorIn, "Nová príjemka")
        {
        }

        protected override Form CreateForm(List<CmdbCi> cis)
        {
            return new VeltanorWarehouseFormIn(cis);
        }
    }
}
