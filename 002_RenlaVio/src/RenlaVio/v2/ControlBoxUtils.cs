/*
 * Shared padding and corner radius for control boxes, plus a helper that draws a status dot: a
 * 16-pixel circle in the given colour, inside a 20-pixel bitmap with a 2-pixel margin.
 */
using Eto.Drawing;

namespace RenlaVio.v2
{

    internal static class ControlBoxUtils
    {
        public static Padding DefaultPadding = new Padding(15, 1, 10, 1);
        public const int DefaultCornerRadius = 5;

        public static Image CreateStatusIcon(Color color)
        {
            // Makes up to three attempts; null is returned if all of them throw.
            for (int i = 1; i <= 3; ++i)
            {
                Bitmap bitmap;
                try
                {
                    bitmap = new Bitmap(new Size(20, 20), PixelFormat.Format32bppRgba);

                    Graphics g = new Graphics(bitmap);
                    g.FillEllipse(color, 2, 2, 16, 16);
                    g.Flush();
                    return bitmap;
                }
                catch
                {//skip
                    bitmap = null;
                }

            };
            return null;
        }
    }
}
