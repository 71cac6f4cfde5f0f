using Prilatix;
using RenlaVio.v2.Controls;
using Eto.Drawing;
using Eto.Forms;
using System.Collections.Generic;

namespace RenlaVio.v2
{
    /// <summary>
    /// Intake window: its content is a VeltanorWarehouseIn built from the CI list passed to the
    /// base form.
    /// </summary>
    public class VeltanorWarehouseFormIn : VeltanorWarehouseForm
    {
        public VeltanorWarehouseFormIn(List<CmdbCi> cis) : base(cis)
        {
        }

        protected override Control CreateContent()
        {
            return new VeltanorWarehouseIn(cis);
        }
    }
}
