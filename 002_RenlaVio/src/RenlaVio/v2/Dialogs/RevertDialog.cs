/*
 * Dialog subclass whose constructor adds no content, size or behaviour.
 */
using Prilatix;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Select;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Dialogs
{
    public class RevertDialog : Dialog
    {
        public RevertDialog()
        {
        }
    }
}
