/*
 * Registers two named Eto styles for themed spinners. "unified" sets the element colour to black,
 * RGB 0x000000, and "white" sets it to white and also forces Enabled to true. Init must run before
 * controls that use these style names are styled, because Eto applies registered styles by name.
 */
using System.Drawing;
using System.Windows;
using Control = System.Windows.Controls.Control;
using Eto.Drawing;
using Eto.Forms.ThemedControls;
using System.Windows.Media;
using Eto.Forms;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Rectangle = System.Windows.Shapes.Rectangle;
using RenlaVio.v2;
using RenlaVio.Win;

namespace RenlaVio.Win
{
    public static class ThemedSpinnerHandlerStyle
    {
        public static void Init()
        {
            Eto.Style.Add<ThemedSpinnerHandler>("unified", h =>
            {
                h.ElementColor = Eto.Drawing.Color.FromRgb(0x000000);
            });

            Eto.Style.Add<ThemedSpinnerHandler>("white", h =>
            {
                h.ElementColor = Eto.Drawing.Colors.White;
                h.Enabled = true;
            });
        }
    }
}
