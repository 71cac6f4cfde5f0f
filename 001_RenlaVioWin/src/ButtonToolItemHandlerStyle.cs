/*
 * Registers named Eto styles that reshape the WPF buttons and separators behind toolbar items.
 * Each lambda runs against a handler's native control once an item carries that style name, so
 * Init has to be called before such items are styled. Most lambdas take brushes from
 * PrilatixColors and the ToolBarButtonBaseStyle entry from the application resources. "add" and
 * "cdesk" only adjust content that is a StackPanel of exactly two children, image first and text
 * second.
 */
using Eto.Forms;
using Eto.Wpf;
using Eto.Wpf.Forms.ToolBar;
using System.Windows;
using System.Windows.Controls;
using Prilatix;
using RenlaVio;
using Application = System.Windows.Application;
using Image = System.Windows.Controls.Image;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using TextAlignment = System.Windows.TextAlignment;

namespace RenlaVio.Win
{
    public static class ButtonToolItemHandlerStyle
    {
        public static void Init()
        {

            Eto.Style.Add<ButtonToolItemHandler>("gif",
               h =>
               {
                   // Builds a 32 by 32 Eto spinner, converts it to its WPF control and makes it
                   // the whole button content, so any icon or label the item had is replaced by
                   // the animation.
                   var image = new Eto.Forms.Spinner
                   {
                       Size = new Eto.Drawing.Size(32, 32),
                       Enabled = true,
                       Style = "unified"
                   }.ToNative(true);
                   h.Control.Content = image;
               });
            Eto.Style.Add<ButtonToolItemHandler>("add",
                h =>
                {
                    // If the resource key is missing, the as-cast gives null and the button keeps
                    // its default WPF look.
                    h.Control.Style = (Application.Current.Resources["ToolBarButtonBaseStyle"] as Style);
                    if (h.Control.Content is StackPanel panel)
                    {
                        // A panel with any other child count keeps its original image size and
                        // label.
                        if (panel.Children.Count == 2)
                        {
                            if (panel.Children[0] is Image image)
                            {
                                image.MaxHeight = 48;
                                image.MaxWidth = 48;
                            }
                            if (panel.Children[1] is TextBlock tb)
                            {
                                // Collapsed rather than hidden, so the label takes no space and
                                // the capped 48 by 48 icon alone sizes the content.
                                tb.Visibility = Visibility.Collapsed;
                            }
                        }
                    }
                }
            );
            Eto.Style.Add<ButtonToolItemHandler>("cdesk",
                h =>
                {
                    h.Control.Style = (Application.Current.Resources["ToolBarButtonBaseStyle"] as Style);

                    h.Control.SetEtoFont(FormHelper.PoppinsRegular);
                    h.Control.Foreground = PrilatixColors.ToolbarForeground.ToWpfBrush();
                    // A stored value of "2" picks the larger 130 by 100 button; any other value
                    // gives 100 by 85.
                    if (Prilatix.Preferences.GetString("cdesk", "fontSize") == "2")
                    {
                        h.Control.Width = 130;
                        h.Control.Height = 100;
                    }
                    else
                    {
                        h.Control.Width = 100;
                        h.Control.Height = 85;
                    }

                    if (h.Control.Content is StackPanel panel)
                    {
                        if (panel.Children.Count == 2)
                        {
                            if (panel.Children[0] is Image image)
                            {
                                image.MaxHeight = 48;
                                image.MaxWidth = 48;
                            }
                            if (panel.Children[1] is TextBlock tb)
                            {
                                // Because the width is fixed above, stretching and wrapping break
                                // a long label onto centred lines instead of clipping or widening
                                // the button.
                                tb.HorizontalAlignment = HorizontalAlignment.Stretch;
                                tb.TextAlignment = TextAlignment.Center;
                                tb.TextWrapping = TextWrapping.Wrap;
                            }
                        }
                    }
                });
            Eto.Style.Add<ButtonToolItemHandler>("selected",
                h =>
                {
                    // Compared with "unselected", the background colour becomes the text colour,
                    // the accent fills the button and the bottom line is removed.
                    h.Control.Foreground = PrilatixColors.DefaultBackground.ToWpfBrush();
                    h.Control.Background = PrilatixColors.AccentColor.ToWpfBrush();
                    h.Control.BorderThickness = new Thickness(0);
                });
            Eto.Style.Add<ButtonToolItemHandler>("unselected",
                h =>
                {
                    h.Control.Foreground = PrilatixColors.ToolbarForeground.ToWpfBrush();
                    h.Control.Background = PrilatixColors.DefaultBackground.ToWpfBrush();
                    // Only the bottom edge gets a 2.5 border, drawn with whatever BorderBrush the
                    // button already has, since none is set here.
                    h.Control.BorderThickness = new Thickness(0, 0, 0, 2.5);
                });
            Eto.Style.Add<SeparatorToolItemHandler>("cdesk",
                h =>
                {
                    // Content that is not a WPF Separator is left unchanged.
                    if (h.Control.Content is Separator separator)
                    {
                        separator.Background = PrilatixColors.ToolbarSeparator.ToWpfBrush();
                        separator.Margin = new Thickness(0, 10, 0, 10);
                    }
                });
        }
    }

}
