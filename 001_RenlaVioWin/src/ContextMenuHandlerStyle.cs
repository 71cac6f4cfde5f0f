/*
 * Registers the same "AttachmentPreviewPanel" look for context menus and for their button items:
 * default background, Text1 foreground and no border.
 */
using Eto.Wpf;
using Eto.Wpf.Forms.Menu;
using System.Windows;

namespace RenlaVio.Win
{
    public static class ContextMenuHandlerStyle
    {
        public static void Init()
        {
            Eto.Style.Add<ButtonMenuItemHandler>("AttachmentPreviewPanel", h =>
                {
                    h.Control.Background = PrilatixColors.DefaultBackground.ToWpfBrush();
                    h.Control.Foreground = PrilatixColors.Text1.ToWpfBrush();
                    h.Control.BorderThickness = new Thickness(0);
                }
            );
            // The menu and each of its items need this style name for the colours to match, since
            // each handler is styled separately.
            Eto.Style.Add<ContextMenuHandler>("AttachmentPreviewPanel", h =>
                {
                    h.Control.Background = PrilatixColors.DefaultBackground.ToWpfBrush();
                    h.Control.Foreground = PrilatixColors.Text1.ToWpfBrush();
                    h.Control.BorderThickness = new Thickness(0);
                }
            );
        }
    }
}
