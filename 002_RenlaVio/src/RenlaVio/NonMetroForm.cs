/*
 * Form subclass that uses Eto's standard Form handler interface and adds no behavior.
 */
using Eto.Forms;

namespace RenlaVio
{
	[Eto.Handler(typeof(Eto.Forms.Form.IHandler))]
    public class NonMetroForm : Form
    {
        public NonMetroForm() : base() { }
        public NonMetroForm(Eto.Forms.Form.IHandler handler) : base(handler) { }
    }
}
