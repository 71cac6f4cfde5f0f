/*
 * Registers named Eto styles that restyle the WPF controls behind tab pages and tab controls. Each
 * Eto.Style.Add call stores a lambda that runs against a handler of the given type when a widget
 * carries that style name, so Init must run before such widgets are styled. Most lambdas first
 * write colors from PrilatixColors into the application-wide WPF resource dictionary and then
 * assign a Style looked up in that same dictionary. Several styles then fill named Borders in the
 * applied template with native controls taken from the Eto widget.
 */
using RenlaVio.v2.Controls.Listing;
using Eto.Forms;
using Eto.Wpf;
using Eto.Wpf.Forms.Controls;
using Eto.Wpf.Forms;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using RenlaVio.v2.Controls.Detail;
using Grid = System.Windows.Controls.Grid;

namespace RenlaVio.Win
{
    public static class TabPageHandlerStyle
    {
        /// <summary>
        /// Only registers the lambdas; none of them runs until a widget with a matching handler
        /// type and style name is styled.
        /// </summary>
        public static void Init()
        {
            Eto.Style.Add<TabPageHandler>("unified", h =>
            {
                // Collapsed hides the tab header item and frees its layout space, unlike Hidden,
                // which would keep the space.
                h.Control.Visibility = Visibility.Collapsed;
            });

            Eto.Style.Add<TabPageHandler>("cdesk", h =>
            {
                h.Control.SetEtoFont(FormHelper.PoppinsRegular);
                h.Control.Foreground = PrilatixColors.ToolbarForeground.ToWpfBrush();
                h.Control.Padding = new Thickness(0, 10, 0, 0);

                // These keys live in Application.Current.Resources, shared by the whole
                // application, so every page styled "cdesk" rewrites the same three values rather
                // than holding its own copies.
                System.Windows.Application.Current.Resources["TabItemBackground"] = PrilatixColors.DefaultBackground.ToWpf();
                System.Windows.Application.Current.Resources["TabItemHighlight"] = PrilatixColors.TabItemHighlight.ToWpf();
                System.Windows.Application.Current.Resources["TabControlSeparator"] = PrilatixColors.TabControlSeparator.ToWpf();

                // The resource indexer returns null for a missing key, and "as" yields null for a
                // non-Style value, so either case leaves the item without this Style.
                h.Control.Style = System.Windows.Application.Current.Resources["TabItemStyle"] as Style;
                h.Control.Focusable = true;

                h.Uniform = true;
            });

            Eto.Style.Add<TabControlHandler>("cdesk", h =>
            {
                // With the default EndPoint of (1,1), a StartPoint of (1,0) makes the gradient run
                // top to bottom. It blends from TabControlBackground2 at the top to
                // TabControlBackground at the midpoint, and the lower half stays at
                // TabControlBackground.
                var brush = new LinearGradientBrush();
                brush.StartPoint = new Point(1, 0);
                brush.GradientStops.Add(new GradientStop() { Color = PrilatixColors.TabControlBackground2.ToWpf(), Offset = 0.0 });
                brush.GradientStops.Add(new GradientStop() { Color = PrilatixColors.TabControlBackground.ToWpf(), Offset = 0.5 });

                System.Windows.Application.Current.Resources["TabControlBackgroundGradient"] = brush;
                System.Windows.Application.Current.Resources["TabControlBackground"] = PrilatixColors.TabControlBackground.ToWpf();
                System.Windows.Application.Current.Resources["TabControlContentBackground"] = PrilatixColors.DefaultBackground.ToWpf();

                h.Control.Style = System.Windows.Application.Current.Resources["TabControlStyle"] as Style;
                // The template must be applied before Template.FindName can return its named
                // parts; without this call the lookups below find nothing and the button slots
                // stay empty.
                h.Control.ApplyTemplate();

                // Only a MainTabControl supplies the refresh and add buttons, so other widgets
                // with this style get the look but empty slots. Each slot is filled only if the
                // template defines a Border of that name.
                MainTabControl mainTabControl = h.Widget as MainTabControl;
                if (mainTabControl != null)
                {
                    Border refrehButton = h.Control.Template.FindName("refrehButton", h.Control) as Border;
                    if (refrehButton != null) refrehButton.Child = mainTabControl.RefreshButton.ToNative();

                    Border addButton = h.Control.Template.FindName("addButton", h.Control) as Border;
                    if (addButton != null) addButton.Child = mainTabControl.AddButton.ToNative();

                }

                // The tab control itself is kept out of keyboard focus, while its "cdesk" pages
                // are made focusable.
                h.Control.Focusable = false;
            });

                        Eto.Style.Add<TabControlHandler>("preview", h =>
            {
                System.Windows.Application.Current.Resources["PreviewTabControlBackground"] = PrilatixColors.PreviewTabControlBackground.ToWpfBrush();
                h.Control.Style = System.Windows.Application.Current.Resources["PreviewTabControlStyle"] as Style;
            });

            Eto.Style.Add<TabPageHandler>("preview", h =>
            {
                h.HideCloseButton();
                System.Windows.Application.Current.Resources["PreviewTabItemBackground1"] = PrilatixColors.PreviewTabItemdBackground.ToWpf();
                System.Windows.Application.Current.Resources["PreviewTabItemBackground2"] = PrilatixColors.AccentColor.ToWpf();
                System.Windows.Application.Current.Resources["PreviewTabItemBrush1"] = PrilatixColors.PreviewTabItemSelectedForeground.ToWpfBrush();
                System.Windows.Application.Current.Resources["PreviewTabItemBrush2"] = PrilatixColors.PreviewTabItemdForeground.ToWpfBrush();
                var t = System.Windows.Application.Current.Resources["PreviewTabItemStyle"] as Style;
                // Padding is set as a local value, so it takes precedence over any Padding setter
                // in the Style assigned next.
                h.Control.Padding = new Thickness(0, 10, 0, 0);
                h.Control.Style = t;
            });

            Eto.Style.Add<TabControlHandler>("toolPanelView", h =>
            {
                h.Control.BorderThickness = new Thickness(0, 1, 0, 0);
                h.Control.BorderBrush = PrilatixColors.DefaultBorder.ToWpfBrush();
            });

            Eto.Style.Add<TabControlHandler>("DetailViewPanel", h =>
            {
                h.Control.BorderThickness = new Thickness(0, 1, 0, 0);
                h.Control.BorderBrush = PrilatixColors.DetailTabBarBorder.ToWpfBrush();
                h.Control.FocusVisualStyle = null;
                h.Control.Focusable = true;
                h.Control.Style = System.Windows.Application.Current.Resources["DetailTabControlStyle"] as Style;
                h.Control.ApplyTemplate();

                // The template was applied above, so the downButton and upButton Borders can be
                // found and given the widget's DownIcon and UpIcon as native children; a missing
                // Border is skipped.
                DetailTabControl dtc = h.Widget as DetailTabControl;
                if (dtc != null)
                {
                    Border downButton = h.Control.Template.FindName("downButton", h.Control) as Border;
                    if (downButton != null) downButton.Child = dtc.DownIcon.ToNative();

                    Border upButton = h.Control.Template.FindName("upButton", h.Control) as Border;
                    if (upButton != null) upButton.Child = dtc.UpIcon.ToNative();
                }
            });

            Eto.Style.Add<TabControlHandler>("DetailViewPanelModal", h =>
            {
                // Only a DetailTabControl gets the margin: 50 px on the left and 30 px on the
                // right of the template's rootGrid, with 0 at the top and bottom. This lookup
                // needs the template to be applied already.
                if (h.Widget is DetailTabControl)
                {
                    Grid rootGrid = h.Control.Template.FindName("rootGrid", h.Control) as Grid;
                    rootGrid.Margin = new Thickness(50, 0, 30, 0);
                }
            });

            Eto.Style.Add<TabPageHandler>("toolPanelView", h =>
            {
                h.HideCloseButton();
                // "toolPanelView" and "TabSection" write the same two application-wide keys with
                // different colors and share ToolPanelTabItemStyle. The dictionary therefore holds
                // whichever values were written most recently.
                System.Windows.Application.Current.Resources["ToolPanelTabItemHighlight"] = PrilatixColors.FieldBackground.ToWpf();
                System.Windows.Application.Current.Resources["ToolPanelTabItemBackground"] = PrilatixColors.ListingBackground.ToWpf();
                h.Control.Style = System.Windows.Application.Current.Resources["ToolPanelTabItemStyle"] as Style;
                h.Control.SetEtoFont(FormHelper.PoppinsRegular);

                h.Control.Foreground = PrilatixColors.ToolbarForeground.ToWpfBrush();
                h.Control.Padding = new Thickness(5, 10, 0, 0);
            });

            Eto.Style.Add<TabPageHandler>("TabSection", h =>
            {
                h.HideCloseButton();
                System.Windows.Application.Current.Resources["ToolPanelTabItemHighlight"] = PrilatixColors.HighlightColor.ToWpf();
                System.Windows.Application.Current.Resources["ToolPanelTabItemBackground"] = PrilatixColors.FieldBackground.ToWpf();
                h.Control.Style = System.Windows.Application.Current.Resources["ToolPanelTabItemStyle"] as Style;
                h.Control.SetEtoFont(FormHelper.PoppinsRegular);

                h.Control.Foreground = PrilatixColors.ToolbarForeground.ToWpfBrush();
                // Unlike "toolPanelView", which pads the header content by 5 on the left and 10 on
                // top, this style adds 3 px of outside space to the item's left.
                h.Control.Margin = new Thickness(3, 0, 0, 0);
            });


        }

    }


}
