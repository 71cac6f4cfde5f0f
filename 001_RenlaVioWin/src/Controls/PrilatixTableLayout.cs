/*
 * Declares an internal class whose constructor does nothing and holds no state.
 */
using System.Windows.Controls;

using Eto.Forms;
using Eto.Wpf.Forms;
using Eto.Wpf.Drawing;
using Eto.Drawing;


namespace RenlaVio.Win.Controls {
    class PrilatixTableLayout {
        public PrilatixTableLayout() {

        }
    }
}
