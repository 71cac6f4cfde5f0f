using Prilatix;
using RenlaVio.v2.Services;
using Eto.Forms;
using ValroRo;

namespace RenlaVio.v2.Views.FormField
{
        /// <summary>
        /// Fields that take a share of a 12-column row. For example, a ColSpan of 6 fills half the
        /// row.
        /// </summary>
        interface IColSpanField
        {
                /// <summary>
                /// Column span value into a single 12 column grid.
                /// </summary>
                public int ColSpan { get; set; }
        }
}
