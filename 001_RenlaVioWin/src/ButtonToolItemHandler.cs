/*
 * Turns a toolbar button into an image-over-label button whose menu opens on hover rather than on
 * click. Assigning Items builds a WPF ContextMenu from the ButtonMenuItem tree. Entering the
 * button starts a 100 ms timer whose ticks open that menu below the button. If the button's
 * position relative to its ToolBar can't be computed, the menu opens to its left and the toolbar
 * overflow is opened. While the menu is open, each mouse move over it is hit-tested against the
 * menu and the button area for the current placement, and the menu closes once the pointer is
 * outside both. Clicks on the button itself are forwarded to the Eto widget.
 */
using Prilatix;
using RenlaVio.Win;
using Eto.Drawing;
using ValroRo;
using MaterialDesignThemes.Wpf;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Eto.Forms;
using Forms = System.Windows.Forms;
using static Eto.Wpf.Forms.ControlExtensions;
using MaterialDesignColors;
using Image = System.Windows.Controls.Image;
using Button = System.Windows.Controls.Button;
using ToolBar = System.Windows.Controls.ToolBar;
using Application = Eto.Forms.Application;
using Eto.Wpf;
using Eto.Wpf.Forms;
using System;

namespace RenlaVio.Win
{
    public class ButtonToolItemHandler : Eto.Wpf.Forms.ToolBar.ToolItemHandler<Button, ButtonToolItem>, ButtonToolItem.ICdeskHandler
    {
        /// <summary>
        /// WPF image shown above the label; its 22-unit caps also set the size the Eto image is
        /// rendered at in the Image setter.
        /// </summary>
        readonly System.Windows.Controls.Image swcImage;
        readonly TextBlock label;
        /// <summary>
        /// Eto image last assigned, kept so the Image getter can return it, since swcImage only
        /// holds the converted WPF source.
        /// </summary>
        Eto.Drawing.Image image;
        public ButtonToolItemHandler()
        {
            Control = new Button();

            swcImage = new System.Windows.Controls.Image
            {
                MaxHeight = 22,
                MaxWidth = 22
            };
            swcImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            swcImage.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            label = new TextBlock();

            // Image stacked over text, with 10 units of horizontal margin on each side, becomes
            // the whole button content.
            StackPanel stackPane = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical
            };

            stackPane.Children.Add(swcImage);
            stackPane.Children.Add(label);
            stackPane.Margin = new Thickness(10, 0, 10, 0);

            Control.Content = stackPane;



            // Polls while the pointer is over the button instead of opening once on MouseEnter, so
            // the menu opens again if it closes while the pointer stays on the button. It runs
            // only between MouseEnter and MouseLeave.
            var timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(100);
            timer.Tick += (sender, e) =>
            {
                Application.Instance.Invoke(() =>
                {
                    // Without menu items the tick does nothing.
                    if (Items != null && Items.Count > 0)
                    {
                        try
                        {
                            // The IsVisible check keeps a menu that is already shown from being
                            // reopened on every tick.
                            if (Control.IsMouseOver && !Control.ContextMenu.IsVisible)
                            {
                                ToolBar parentToolBar = null;
                                try
                                {
                                    // Called only to see whether it throws: the result is
                                    // discarded, and an exception, such as when the parent ToolBar
                                    // is not a visual ancestor of the button, switches to the
                                    // overflow placement in the catch.
                                    var __ = Control.TransformToAncestor((Visual)(Control.Parent as ToolBar)).Transform(new System.Windows.Point(0, 0));

                                    Control.ContextMenu.Placement = PlacementMode.Bottom;
                                    Control.ContextMenu.PlacementTarget = Control;
                                }
                                catch
                                {
                                    // Overflow case: the menu opens to the left of the button and
                                    // the toolbar's overflow panel is opened so the button stays
                                    // shown beside it.
                                    Control.ContextMenu.Placement = PlacementMode.Left;
                                    Control.ContextMenu.PlacementTarget = Control;
                                    parentToolBar = (Control.Parent as ToolBar);
                                    if (!parentToolBar.IsOverflowOpen)
                                    {
                                        parentToolBar.IsOverflowOpen = true;
                                    }
                                }

                                Control.ContextMenu.IsOpen = true;
                                // After the menu opens, the overflow panel is checked again for
                                // the overflow placement and reopened if it has closed.
                                if (parentToolBar != null)
                                {
                                    if (!parentToolBar.IsOverflowOpen)
                                    {
                                        parentToolBar.IsOverflowOpen = true;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure in the hover logic is shown to the user with its message
                            // and stack trace instead of escaping the timer tick.
                            Eto.Forms.MessageBox.Show(ex.Message + "\n " + ex.StackTrace, "Error!");
                        }
                    }
                });
            };
            Control.MouseEnter += (sender, e) =>
            {
                timer.Start();
            };
            Control.MouseLeave += (sender, e) =>
            {
                timer.Stop();
            };
            Control.PreviewMouseMove += (sender, e) =>
            {
            };
            // Clicking the button itself raises the Eto widget's Click; menu entries perform their
            // own items instead.
            Control.Click += (d, e) =>
            {
                Widget.OnClick(EventArgs.Empty);
            };
        }

        /// <summary>
        /// Backing list for Items; each assignment rebuilds the context menu from it.
        /// </summary>
        List<ButtonMenuItem> _items;
        /// <summary>
        /// Replaces the button's ContextMenu with one top-level entry per item and one nested entry
        /// per sub-item. A null or empty list returns before touching the control, leaving any
        /// earlier menu in place.
        /// </summary>
        private void SetContextMenu()
        {
            if (Items == null || Items.Count == 0)
            {
                return;
            }

            Control.ContextMenu = new System.Windows.Controls.ContextMenu();

            foreach (var item in Items)
            {
                var menuHeader = new System.Windows.Controls.MenuItem();
                foreach (var subItem in item.Items)
                {
                    var subHeader = new System.Windows.Controls.MenuItem
                    {
                        Header = subItem.Text,
                    };

                    // Sub-entries raise their Eto item's Click through PerformClick.
                    subHeader.Click += (sender, e) =>
                    {
                        subItem.PerformClick();
                    };
                    menuHeader.Items.Add(subHeader);
                }
                menuHeader.Header = item.Text;

                // Top-level entries act on PreviewMouseUp rather than Click, so a header is
                // performed on mouse release even when it has a submenu.
                menuHeader.PreviewMouseUp += (sender, e) =>
                {
                    item.PerformClick();
                };

                Control.ContextMenu.Items.Add(menuHeader);
            }

            // Despite the handler's name, it runs on every mouse move over the menu.
            this.Control.ContextMenu.PreviewMouseMove += ContextMenu_MouseLeave;
        }

        /// <summary>
        /// Hit-tests the pointer for the placement set by the timer tick and closes the menu when
        /// the pointer is outside. For Left placement the toolbar overflow is reopened after the
        /// menu closes.
        /// </summary>
        private void ContextMenu_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                System.Windows.Controls.ContextMenu contextMenu = null;
                if (sender is System.Windows.Controls.ContextMenu)
                {
                    var s = (sender as System.Windows.Controls.ContextMenu);
                    contextMenu = s;
                }
                if (contextMenu == null)
                {
                    return;
                }

                // Leaves the menu open while the pointer is on a top-level entry whose submenu is
                // open and has children.
                foreach (var i in contextMenu.Items)
                {
                    if (i is System.Windows.Controls.MenuItem && (i as System.Windows.Controls.MenuItem).IsSubmenuOpen)
                    {
                        foreach (var item in (i as System.Windows.Controls.MenuItem).Items)
                        {
                            if (i is System.Windows.Controls.MenuItem && (i as System.Windows.Controls.MenuItem).IsMouseOver)
                            {
                                return;
                            }
                        }
                    }
                }

                if (contextMenu.Placement == System.Windows.Controls.Primitives.PlacementMode.Bottom)
                {
                    if (!PlacementBottom(e))
                    {
                        contextMenu.IsOpen = false;
                    }
                }


                if (contextMenu.Placement == System.Windows.Controls.Primitives.PlacementMode.Left)
                {
                    if (!PlacementLeft(e))
                    {
                        contextMenu.IsOpen = false;
                        var parentToolBar = (Control.Parent as ToolBar);
                        if (!parentToolBar.IsOverflowOpen)
                        {
                            parentToolBar.IsOverflowOpen = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures surface as a message box instead of escaping the mouse-move handler.
                Eto.Forms.MessageBox.Show(ex.Message, "Error!");
            }
        }

        /// <summary>
        /// True when the pointer, measured from the menu's top-left corner, is over the menu or
        /// over the button-sized area just right of it. This matches a menu opened to the button's
        /// left with tops aligned. Example: a 150×100 menu and a 60×40 button give true at (180,
        /// 20) and false at (180, 60).
        /// </summary>
        private bool PlacementLeft(System.Windows.Input.MouseEventArgs e)
        {
            var position = e.GetPosition(Control.ContextMenu);
            bool horizontalleft = false;
            bool verticalleft = false;

            if (position.X <= Control.ContextMenu.ActualWidth && position.X >= 0)
            {
                horizontalleft = true;
                if (position.Y <= Control.ContextMenu.ActualHeight && position.Y >= 0)
                {
                    verticalleft = true;
                }
            }

            if (position.X >= Control.ContextMenu.ActualWidth && position.X <= Control.ActualWidth + Control.ContextMenu.ActualWidth)
            {
                horizontalleft = true;
                if (position.Y >= 0 && position.Y <= Control.ActualHeight)
                {
                    verticalleft = true;
                }
            }
            return (verticalleft && horizontalleft);
        }

        /// <summary>
        /// True when the pointer, measured from the menu's top-left corner, is over the menu or
        /// over the button-sized strip directly above it (negative Y). Example: a 60×40 button and
        /// a 150×100 menu give true at (30, −20) and (100, 50), and false at (100, −20).
        /// </summary>
        private bool PlacementBottom(System.Windows.Input.MouseEventArgs e)
        {
            var position = e.GetPosition(Control.ContextMenu);
            bool horizontalbottom = false;
            bool verticalbottom = false;

            if (position.Y <= 0 && position.Y >= Control.ActualHeight * -1)
            {
                verticalbottom = true;
                if (position.X >= 0 && position.X <= Control.ActualWidth)
                {
                    horizontalbottom = true;
                }
            }
            if (position.Y <= Control.ContextMenu.ActualHeight && position.Y >= 0)
            {
                verticalbottom = true;
                if (position.X <= Control.ContextMenu.ActualWidth && position.X >= 0)
                {
                    horizontalbottom = true;
                }
            }
            return (verticalbottom && horizontalbottom);
        }

        /// <summary>
        /// Setting the list rebuilds the menu at once from the current sub-items, so sub-items
        /// added afterwards do not appear.
        /// </summary>
        public System.Collections.Generic.List<ButtonMenuItem> Items
        {
            get
            {
                return _items;
            }
            set
            {
                _items = value;
                SetContextMenu();
            }
        }
        public System.Windows.Media.Brush TextColor
        {
            get
            {
                return label.Foreground;
            }
            set
            {
                label.Foreground = value;
            }
        }
        public override string Text
        {
            // Converts between Eto's and WPF's mnemonic markers on the way into and out of the
            // label.
            get { return Eto.Conversions.ToEtoMnemonic(label.Text); }
            set { label.Text = Eto.Conversions.ToPlatformMnemonic(value); }
        }
        public override string ToolTip
        {
            // Returns null when the tooltip holds anything other than a string.
            get { return Control.ToolTip as string; }
            set { Control.ToolTip = value; }
        }
        public override Eto.Drawing.Image Image
        {
            get
            {
                return image;
            }
            set
            {
                image = value;
                // Renders the Eto image at the primary screen's logical pixel size, limited to the
                // 22-unit maximum of the WPF image.
                swcImage.Source = image.ToWpf(Screen.PrimaryScreen.LogicalPixelSize, swcImage.GetMaxSize().ToEtoSize());
            }
        }
        public override bool Enabled
        {
            get { return Control.IsEnabled; }
            set
            {
                // The enabled state is applied to the image as well as the button.
                Control.IsEnabled = value;
                swcImage.IsEnabled = value;
            }
        }
    }
}
