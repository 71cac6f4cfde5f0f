/*
 * Page contract with a write-only Color, a read-only Index and a settable StackLayout tab view.
 */
using Eto.Drawing;
using Eto.Forms;
using Eto.Forms.ThemedControls;

namespace RenlaVio
{
    public interface ICdeskPage
    {
        public Color Color { set; }
        public int Index { get; }
        public StackLayout TabView { get; set; }
    }
}
