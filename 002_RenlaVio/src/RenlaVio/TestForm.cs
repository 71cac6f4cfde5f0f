/*
 * A borderless 800×600 form in the unified style; it also turns off UI thread checks for the whole
 * application.
 */
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    public class TestForm : Form
    {
        public TestForm()
        {
            Style = "unified";
            WindowStyle = WindowStyle.None;
            Application.Instance.UIThreadCheckMode = UIThreadCheckMode.None;
            ClientSize = new Size(800, 600);
        }
    }
}
