/*
 * Provides a WPF menu item that runs its own command when clicked, even though it also has a
 * submenu. The handler builds a custom WPF MenuItem that links back to the handler, so the click
 * override can reach the Eto widget's command.
 */
using Eto;
using Eto.Forms;
using Eto.Wpf.Forms;
using Eto.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Eto.Wpf.Forms.Menu;
using Eto.Wpf;
using Eto.Wpf.Drawing;

namespace RenlaVio.Win.Controls {
    public class ClickableSubMenuItemHandler : ButtonMenuItemHandler, RenlaVio.Controls.ClickableSubMenuItem.IHandler {
        public class MenuItem : System.Windows.Controls.MenuItem {
            public ClickableSubMenuItemHandler Handler { get; set; }
            protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
                // With no command set, the click falls through to default WPF menu handling.
                if (Handler.Widget.Command != null) {
                    Handler.Widget.Command.Execute(Handler.Widget.CommandParameter);
                    // Marking the event handled keeps WPF's default click handling from also
                    // acting on this click.
                    e.Handled = true;
                }
                else base.OnMouseLeftButtonUp(e);
            }
        }

        public ClickableSubMenuItemHandler() : base() {
            Control = new MenuItem {
                Handler = this,
                Padding = new Thickness(2, 4, 2, 4),
                Background = PrilatixColors.DefaultBackground.ToWpfBrush()
            };
            // Clears any icon on the new item.
            Control.Icon = null;
        }
    }
}
