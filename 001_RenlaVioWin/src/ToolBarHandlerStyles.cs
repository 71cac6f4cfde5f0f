using System.Windows.Controls;
using Eto.Wpf;
using Eto.Wpf.CustomControls;
using Eto.Wpf.Drawing;
using Eto.Wpf.Forms.ToolBar;
using Point = System.Drawing.Point;
using Brushes = System.Windows.Media.Brushes;
using Image = System.Windows.Controls.Image;
using Size = System.Drawing.Size;

namespace RenlaVio.Win
{
	public static class ToolBarHandlerStyles
    {
        public static void Init()
        {
			// Style names are matched by string; a control whose Style property says "prilatix" or
			// "print" gets these backgrounds.
			Eto.Style.Add<ToolBarHandler>("prilatix", h =>
			{
				// Converts the shared Eto colour to a WPF brush because the native ToolBar takes
				// WPF brushes only.
				h.Control.Background = PrilatixColors.ToolbarBackground.ToWpfBrush();
			});
			Eto.Style.Add<ToolBarHandler>("print", h =>
			{
				h.Control.Background =PrilatixColors.AccentColor.ToWpfBrush();
			});
		}
    }
}
