/*
 * Declares a field whose InitControls creates no controls, leaving FormControl null.
 */
using Eto.Forms;

namespace RenlaVio.v2.Views.FormField
{
    public class SignatureField: FieldBase
    {
        private CheckBox checkBox;
        private StackLayout checkLayout;
        protected override Control FormControl { get; }

        protected override void InitControls()
        {
        }
    }
}
