/*
 * Supplies a popup placement callback that centers the popup horizontally on its target. The first
 * choice sits 4 units below the target and the fallback sits 4 units above it.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace ValnoDex
{
    public static class ToolTipAssist
    {
        /// <summary>
        /// Each read creates a new delegate.
        /// </summary>
        public static CustomPopupPlacementCallback CustomPopupPlacementCallback => new( CustomPopupPlacementCallbackImpl );

        public static CustomPopupPlacement[] CustomPopupPlacementCallbackImpl( Size popupSize, Size targetSize, Point offset )
        {
            // A target 100 wide and 40 high with a 60 by 20 popup gives offsets (20, 44) below and
            // (20, -24) above.
            return new CustomPopupPlacement[]
            {
                new CustomPopupPlacement(new Point((targetSize.Width / 2) - popupSize.Width / 2, targetSize.Height + 4), PopupPrimaryAxis.Horizontal ),
                new CustomPopupPlacement(new Point((targetSize.Width / 2) - popupSize.Width / 2, -popupSize.Height - 4), PopupPrimaryAxis.Horizontal ),
            };
        }
    }
}
