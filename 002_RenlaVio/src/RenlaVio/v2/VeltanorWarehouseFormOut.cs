using Prilatix;
using RenlaVio.v2.Controls;
using Eto.Drawing;
using Eto.Forms;
using System.Collections.Generic;

namespace RenlaVio.v2
{
    /// <summary>
    /// Issue window: its content is a VeltanorWarehouseOut built from the CI list passed to the
    /// base form.
    /// </summary>
    public class VeltanorWarehouseFormOut : VeltanorWarehouseForm
    {
        public VeltanorWarehouseFormOut(List<CmdbCi> cis) : base(cis)
        {
           
        }

        protected override Control CreateContent()
        {
            return new VeltanorWarehouseOut(cis);
        }
    }
}
