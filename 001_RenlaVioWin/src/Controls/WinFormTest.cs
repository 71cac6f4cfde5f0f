/*
 * An ElementHost subclass whose test method only creates a WinForms WebBrowser and discards it.
 */
using System.Windows.Forms;

namespace RenlaVio.Win.Controls
{
    public class WinFormTest: System.Windows.Forms.Integration.ElementHost
    {
        public void test()
        {
            var c = new System.Windows.Forms.WebBrowser();
        }
    }
}
