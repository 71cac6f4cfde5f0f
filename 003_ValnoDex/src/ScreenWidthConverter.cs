/*
 * Computes half the working-area width of the screen holding a tooltip's placement target.
 * GetPoint accepts only an AccessText whose templated parent is a ToolTip, and returns that
 * target's screen origin. Convert hands the point to Windows Forms Screen.FromPoint.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace ValnoDex
{
    /// <summary>
    /// 屏幕宽度的转换器。
    /// </summary>
    internal class ScreenWidthConverter : IValueConverter
    {
        public object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            Point? point = GetPoint( value );
            // Without a point the result is positive infinity. Otherwise the coordinates are
            // truncated to int and the width is halved by integer division, so 1920 gives 960 and
            // 2731 gives 1365.
            return point is null ?
                (object)double.PositiveInfinity :
                Forms.Screen.FromPoint( new Drawing.Point( (int)point.Value.X, (int)point.Value.Y ) ).WorkingArea.Width / 2;
        }

        public object ConvertBack( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            throw new NotImplementedException();
        }

        Point? GetPoint( object value )
        {
            if( value is AccessText accessText &&
                accessText.TemplatedParent is ToolTip tooltip )
            {
                return tooltip.PlacementTarget.PointToScreen( new Point( 0, 0 ) );
            }
            return null;
        }
    }
}
