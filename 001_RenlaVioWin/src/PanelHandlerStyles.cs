/*
 * Registers named Eto styles for WPF-backed panels and group boxes, so that putting a style name
 * on an Eto widget runs the matching lambda on its handler and changes the underlying WPF control.
 * Init needs to run before widgets that use these names are styled, because Eto applies a style's
 * actions only once they are registered. Several styles read the widget's Tag as a number for a
 * radius or duration, and fall back to a default when the Tag is zero or cannot be converted.
 * Others fetch named WPF Style objects from application resources, sometimes writing a shared
 * colour resource into the same dictionary first.
 */
using Eto.Wpf;
using Eto.Wpf.Forms;
using Eto.Wpf.Forms.Controls;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace RenlaVio.Win
{
    public static class PanelHandlerStyles
    {
        /// <summary>
        /// Each registration ties a style name to an action run on the handler of any matching
        /// widget. Actions either set properties on h.Control, the native WPF element, or set
        /// Eto-level handler properties such as TextColor and Font.
        /// </summary>
        public static void Init()
        {
            Eto.Style.Add<PanelHandler>("CategoriesPanel", h =>
            {
                // Only the right edge gets a 3-unit border, which draws a single vertical line
                // between the panel and whatever sits to its right.
                h.Control.BorderThickness = new Thickness(0, 0, 3, 0);
                h.Control.BorderBrush = ColorHelper.CdeskOrange.ToWpfBrush();
            });

            // Aligns both the group box and its content to the left, so it takes its natural width
            // instead of stretching.
            Eto.Style.Add<GroupBoxHandler>("horizontalLeft", h =>
            {
                h.Control.HorizontalAlignment = HorizontalAlignment.Left;
                h.Control.HorizontalContentAlignment = HorizontalAlignment.Left;
            });

            Eto.Style.Add<GroupBoxHandler>("preview", h =>
            {
                h.Control.BorderBrush = PrilatixColors.AttachmentBorderColor.ToWpfBrush();
                // Thickness runs left, top, right, bottom, so the top and bottom edges are 2 thick
                // and the sides 1.
                h.Control.BorderThickness = new Thickness(1, 2, 1, 2);
            });

            Eto.Style.Add<GroupBoxHandler>("FilterTabPage", h =>
            {
                h.Control.BorderBrush = PrilatixColors.DefaultBorder.ToWpfBrush();
                h.TextColor = PrilatixColors.DefaultForeground;
                h.Font = FormHelper.PoppinsSemiBold;
                // Header wrapping applies only when the header is a Label whose content is
                // AccessText; any other header shape is left unchanged. With MaxWidth 200, a title
                // longer than 200 device-independent units wraps onto further lines.
                if (h.Control.Header is System.Windows.Controls.Label l)
                {
                    if (l.Content is System.Windows.Controls.AccessText t)
                    {
                        t.TextWrapping = TextWrapping.Wrap;
                        t.MaxWidth = 200;
                    }
                }
            }); 
            
            Eto.Style.Add<PanelHandler>("cycleFocus", h =>
            {
                // Cycle mode makes Tab wrap from the last focusable child back to the first
                // instead of leaving the panel. It is set on both the outer container and the
                // inner control so that both levels keep focus inside.
                KeyboardNavigation.SetTabNavigation(h.ContainerControl, KeyboardNavigationMode.Cycle);
                KeyboardNavigation.SetTabNavigation(h.Control, KeyboardNavigationMode.Cycle);
            });

            Eto.Style.Add<PanelHandler>("richtext", h =>
            {
                // Tag gives the corner radius, so a Tag of 6 or "6" gives radius 6. A null Tag
                // converts to 0, and zero becomes the default 10. A Tag that cannot be converted
                // throws, which is caught and leaves 10 in place. Negative values pass through
                // unchanged.
                var s = 10d;
                try
                {
                    s = Convert.ToDouble(h.Widget.Tag);
                    if (s == 0) s = 10;
                }
                catch { }
                h.Control.CornerRadius = new CornerRadius(s);
            });

            Eto.Style.Add<PanelHandler>("border", h =>
            {
                h.Control.CornerRadius = new CornerRadius(2);
                h.Control.BorderThickness = new Thickness(1);
                h.Control.BorderBrush = ColorHelper.WelvaVik_BorderColor.ToWpfBrush();
            });

            Eto.Style.Add<PanelHandler>("AttachmentPreviewPanel", h =>
            {
                h.Control.CornerRadius = new CornerRadius(4);
                h.Control.BorderThickness = new Thickness(1);
                h.Control.BorderBrush = PrilatixColors.AttachmentBorderColor.ToWpfBrush();
            });

            Eto.Style.Add<PanelHandler>("test", h =>
            {
                h.ContainerControl.AddHandler(System.Windows.Input.Keyboard.KeyDownEvent, new System.Windows.Input.KeyEventHandler(gh));
            });

            Eto.Style.Add<PanelHandler>("borderPassword", h =>
            {
                h.Control.BorderThickness = new Thickness(1);
                h.Control.BorderBrush = Brushes.LightGray;
            });

            Eto.Style.Add<PanelHandler>("rounded", h =>
            {
                // Same Tag rule as "richtext" but with a default of 3; leftRounded and
                // bottomRounded below repeat it.
                var s = 3d;
                try
                {
                    s = Convert.ToDouble(h.Widget.Tag);
                    if (s == 0) s = 3;
                }
                catch { }
                h.Control.CornerRadius = new CornerRadius(s);
            });

            Eto.Style.Add<PanelHandler>("leftRounded", h =>
            {
                var s = 3d;
                try
                {
                    s = Convert.ToDouble(h.Widget.Tag);
                    if (s == 0) s = 3;
                }
                catch { }
                // CornerRadius runs topLeft, topRight, bottomRight, bottomLeft, so only the two
                // left corners are rounded: a Tag of 5 gives (5, 0, 0, 5).
                h.Control.CornerRadius = new CornerRadius(s, 0, 0, s);
            });

            Eto.Style.Add<PanelHandler>("bottomRounded", h =>
            {
                var s = 3d;
                try
                {
                    s = Convert.ToDouble(h.Widget.Tag);
                    if (s == 0) s = 3;
                }
                catch { }
                // The top corners stay fixed at 1 while the bottom two take the Tag radius, so a
                // Tag of 8 gives (1, 1, 8, 8).
                h.Control.CornerRadius = new CornerRadius(1, 1, s, s);
            });

            Eto.Style.Add<PanelHandler>("horizontalMargin2", h =>
            {
                h.Control.Margin = new Thickness(2, 0, 2, 0);
            });

            Eto.Style.Add<PanelHandler>("calendar", h =>
            {
                h.Control.CornerRadius = new CornerRadius(2);
            });


            Eto.Style.Add<PanelHandler>("margin2", h =>
            {
                h.Control.Margin = new Thickness(2);
            });

            Eto.Style.Add<PanelHandler>("gridFilter", h =>
            {
                h.Control.Margin = new Thickness(0);
                h.Control.CornerRadius = new CornerRadius(0);
            });

            Eto.Style.Add<PanelHandler>("calendar", h =>
            {
                h.Control.CornerRadius = new CornerRadius(2);
            });

            Eto.Style.Add<PanelHandler>("animateOpacity", h =>
            {
                // The outer try swallows any failure in building or starting the animation, so an
                // error here never escapes the style application.
                try
                {
                    // Tag here is the duration in seconds, with a default of 2, so a Tag of 0.5
                    // fades the panel in over half a second.
                    var s = 2d;
                    try
                    {
                        s = Convert.ToDouble(h.Widget.Tag);
                        if (s == 0) s = 2;
                    }
                    catch { }
                    // Opacity animates from fully transparent to opaque each time the style is
                    // applied, replacing any earlier Opacity animation. Under WPF's default
                    // HoldEnd fill, the held value keeps overriding later local Opacity settings
                    // such as those made by Opacity0 and Opacity1.
                    var da = new System.Windows.Media.Animation.DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromSeconds(s) };
                    h.Control.BeginAnimation(UIElement.OpacityProperty, da);
                }
                catch { }
            });

            Eto.Style.Add<PanelHandler>("animateMarginRight", h =>
            {
                try
                {
                    var s = 2d;
                    try
                    {
                        s = Convert.ToDouble(h.Widget.Tag);
                        if (s == 0) s = 2;
                    }
                    catch { }
                    // The panel starts with a right margin equal to the parent window's width,
                    // which pushes it out of view, and the margin shrinks back to its current
                    // Margin. In an 800-wide window it starts at (0, 0, 800, 0). A widget with no
                    // parent window yet throws here, and the outer catch means no animation runs.
                    var da = new System.Windows.Media.Animation.ThicknessAnimation { From = new Thickness(0, 0, h.Widget.ParentWindow.Width, 0), To = h.Control.Margin, Duration = new Duration(TimeSpan.FromSeconds(s)) };
                    h.Control.BeginAnimation(FrameworkElement.MarginProperty, da);
                }
                catch { }
            });

            Eto.Style.Add<PanelHandler>("animateMarginLeft", h =>
            {
                try
                {
                    var s = 2d;
                    try
                    {
                        s = Convert.ToDouble(h.Widget.Tag);
                        if (s == 0) s = 2;
                    }
                    catch { }
                    // Mirror of animateMarginRight: a left margin equal to the window width slides
                    // the panel in from the right side.
                    var da = new System.Windows.Media.Animation.ThicknessAnimation { From = new Thickness(h.Widget.ParentWindow.Width, 0, 0, 0), To = h.Control.Margin, Duration = new Duration(TimeSpan.FromSeconds(s)) };
                    h.Control.BeginAnimation(FrameworkElement.MarginProperty, da);
                }
                catch { }
            });

            Eto.Style.Add<PanelHandler>("animateMarginBottom", h =>
            {
                try
                {
                    var s = 2d;
                    try
                    {
                        s = Convert.ToDouble(h.Widget.Tag);
                        if (s == 0) s = 2;
                    }
                    catch { }
                    // Uses the window height as the bottom margin, so the panel rises into place
                    // from below.
                    var da = new System.Windows.Media.Animation.ThicknessAnimation { From = new Thickness(0, 0, 0, h.Widget.ParentWindow.Height), To = h.Control.Margin, Duration = new Duration(TimeSpan.FromSeconds(s)) };
                    h.Control.BeginAnimation(FrameworkElement.MarginProperty, da);
                }
                catch { }
            });

            Eto.Style.Add<PanelHandler>("disabled", h =>
            {
                // With IsHitTestVisible false, neither the panel nor its children receive mouse
                // input, yet they still draw normally and keyboard focus is unaffected. "enabled"
                // restores hit testing.
                h.Control.IsHitTestVisible = false;
            });

            Eto.Style.Add<PanelHandler>("enabled", h =>
            {
                h.Control.IsHitTestVisible = true;
            });

            Eto.Style.Add<PanelHandler>("disconnectParent", h =>
            {
                // The border's Child is cleared only when the panel sits directly in the border
                // Eto's custom cells use, detaching the panel from that cell; any other parent is
                // left untouched.
                if (h.Control.Parent is Eto.Wpf.Forms.Cells.CustomCellHandler.EtoBorder b)
                {
                    b.Child = null;
                }
            });

            Eto.Style.Add<PanelHandler>("splitterPanelBorder", h =>
            {

                // Rounds only the top-left corner, at 8, and draws the border on the left and top
                // edges only.
                h.Control.CornerRadius = new CornerRadius(8, 0, 0, 0);
                h.Control.BorderThickness = new Thickness(1, 1, 0, 0);
                h.Control.BorderBrush = PrilatixColors.ListingBorder.ToWpfBrush();
            });

            Eto.Style.Add<GroupBoxHandler>("ColumnsPanelView", h =>
            {
                h.Control.BorderBrush = PrilatixColors.DefaultBorder.ToWpfBrush();
                h.TextColor = PrilatixColors.DefaultForeground;
                h.Font = FormHelper.PoppinsSemiBold;
                // Eto Padding runs left, top, right, bottom, so the 20 on top leaves room below
                // the header.
                h.Padding = new Eto.Drawing.Padding(2,20,2,2);
                if (h.Control.Header is System.Windows.Controls.Label l)
                {
                    if (l.Content is System.Windows.Controls.AccessText t)
                    {
                        t.TextWrapping = TextWrapping.Wrap;
                        t.MaxWidth = 200;
                    }
                }
            });

            Eto.Style.Add<PanelHandler>("DropDownPanel", h =>
            {
                // The border colour is written into the app-wide resource dictionary before the
                // named Style is fetched. BaseListRow, CatalogTile1 and CatalogTile2 write the
                // same key, so all of them share one value. If the key holds no Style, the as-cast
                // yields null and clears the control's Style.
                Application.Current.Resources["DropDownPanelBorderBrush"] = PrilatixColors.DefaultBorder.ToWpf();
                h.Control.Style = Application.Current.Resources["DropDownPanel"] as Style;
            });

            Eto.Style.Add<PanelHandler>("FocusableSelect", h =>
            {
                // Focusable lets the panel take keyboard focus. The thickness is a local value, so
                // it takes precedence over any BorderThickness setter in the fetched Style.
                h.Control.Focusable = true;
                h.Control.BorderThickness = new Thickness(2);
                h.Control.Style = Application.Current.Resources["FocusableSelect"] as Style;
            });

            Eto.Style.Add<PanelHandler>("FocusableSelect2", h =>
            {
                h.Control.Focusable = true;
                h.Control.BorderThickness = new Thickness(3);
                h.Control.Style = Application.Current.Resources["FocusableSelect2"] as Style;
            });

            Eto.Style.Add<PanelHandler>("Opacity0", h =>
            {
                // Practically invisible but still laid out, and since IsHitTestVisible is
                // untouched the panel still receives mouse input.
                h.Control.Opacity = 0.00001f;
            });

            Eto.Style.Add<PanelHandler>("Opacity1", h =>
            {
                h.Control.Opacity = 1;
            });

            Eto.Style.Add<PanelHandler>("DetailViewPanel", h =>
            {
                // Same pattern as DropDownPanel, under its own colour key and Style name.
                Application.Current.Resources["DetailViewPanelBorder"] =
                    PrilatixColors.DefaultBorder.ToWpf();
                h.Control.Style = Application.Current.Resources["DetailViewPanel"] as Style;
            });

            Eto.Style.Add<PanelHandler>("BaseListRow", h =>
            {
                Application.Current.Resources["DropDownPanelBorderBrush"] =
                    PrilatixColors.DefaultBorder.ToWpf();
                h.Control.Style = Application.Current.Resources["BaseListRow"] as Style;
            });

            Eto.Style.Add<PanelHandler>("CatalogTile1", h =>
            {
                Application.Current.Resources["DropDownPanelBorderBrush"] =
                    PrilatixColors.DefaultBorder.ToWpf();
                h.Control.Style = Application.Current.Resources["CatalogTile1"] as Style;
            });

            Eto.Style.Add<PanelHandler>("CatalogTile2", h =>
            {
                Application.Current.Resources["DropDownPanelBorderBrush"] =
                    PrilatixColors.DefaultBorder.ToWpf();
                h.Control.Style = Application.Current.Resources["CatalogTile2"] as Style;
            });

            Eto.Style.Add<PanelHandler>("DetailViewPanelForm", h =>
            {
                // Square corners and a null Effect remove any shadow or other effect the element
                // carried, for example from an earlier DetailViewPanel style.
                h.Control.CornerRadius = new CornerRadius(0);
                h.Control.Effect = null;
            });



            Eto.Style.Add<PanelHandler>("BottomMargin5", h =>
            {
                h.Control.Margin = new Thickness(0, 0, 0, 5);
            });

            Eto.Style.Add<PanelHandler>("FadeInPanel", h =>
            {
                // This and the styles below only swap in a named Style from application resources.
                // A missing key, or a key holding something other than a Style, gives null and
                // clears the Style.
                h.Control.Style = Application.Current.Resources["FadeInPanel"] as Style;
            });

            Eto.Style.Add<PanelHandler>("SlideInPanel", h =>
            {
                h.Control.Style = Application.Current.Resources["SlideInPanel"] as Style;
            });

            Eto.Style.Add<PanelHandler>("FadeInNotificationPanel", h =>
            {

                h.Control.Style = Application.Current.Resources["FadeInNotificationPanel"] as Style;
            });

            Eto.Style.Add<PanelHandler>("NotificationDropShadow", h =>
            {

                h.Control.Style = Application.Current.Resources["NotificationDropShadow"] as Style;
            });

            Eto.Style.Add<PanelHandler>("DashedBorder", h =>
            {

                h.Control.Style = Application.Current.Resources["DashedBorder"] as Style;
            });


        }

        internal static void gh(object sender, System.Windows.Input.KeyEventArgs e)
        {
            Eto.Forms.MessageBox.Show("asdas");
        }
    }
}
