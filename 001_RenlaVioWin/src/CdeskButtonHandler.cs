/*
 * Wraps the content Grid of an Eto WPF button in a Border, so the background colour is painted on
 * the Border while the button's own background and border are cleared. Each mouse press and
 * release is logged with the button text and a note on where the button sits. That note names the
 * nearest detail view and its object id, or else the nearest listing view model and its selected
 * object id, or else the type of the widget's last parent.
 */
using Prilatix;
using RenlaVio.v2.ViewModels.Listing;
using RenlaVio.v2.Views.Detail;
using RenlaVio.v2.Views.Listing;
using Eto.Forms;
using Eto.Wpf;
using Eto.Wpf.Forms.Controls;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static Eto.Wpf.Forms.ControlExtensions;
using SWM = System.Windows.Media;
using VerticalAlignment = System.Windows.VerticalAlignment;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Grid = System.Windows.Controls.Grid;

namespace RenlaVio.Win
{
    public class CdeskButtonHandler : ButtonHandler
    {
        Grid grid;

        /// <summary>
        /// First Image among the wrapped Grid's children. It is null until the Border has been
        /// built, or when the Grid holds no Image.
        /// </summary>
        public System.Windows.Controls.Image SwcImage
        {
            get
            {
                if (grid == null)
                {
                    return null;
                }
                else
                {
                    foreach (var item in grid.Children)
                    {
                        if (item is System.Windows.Controls.Image)
                        {
                            var im = (item as System.Windows.Controls.Image);
                            return im;
                        }
                    }
                }
                return null;
            }
        }


        Border _border;
        public Border Border
        {
            get
            {
                if (_border == null)
                {
                    _border = new Border();
                    _border.VerticalAlignment = VerticalAlignment.Stretch;
                    _border.HorizontalAlignment = HorizontalAlignment.Stretch;

                    // The Grid is taken out of the button before it becomes the Border's child,
                    // because a WPF element can have only one parent. The button is then made
                    // transparent and borderless so that only the Border's background shows.
                    grid = Control.Content as Grid;
                    ((System.Windows.Controls.Button)Control).Content = null;
                    _border.Child = grid;

                    Control.Background = Eto.Drawing.Brushes.Transparent.ToWpf();
                    Control.BorderThickness = new System.Windows.Thickness(0);
                    Control.VerticalAlignment = VerticalAlignment.Stretch;
                    Control.HorizontalAlignment = HorizontalAlignment.Stretch;
                    grid.HorizontalAlignment = HorizontalAlignment.Stretch;
                    grid.VerticalAlignment = VerticalAlignment.Stretch;
                }
                return _border;
            }
        }

        protected override void Initialize()
        {
            // Runs after the base initialisation so that the Grid it builds exists when the Border
            // getter moves it.
            base.Initialize();
            ((System.Windows.Controls.Button)Control).Content = Border;
        }
        public override Eto.Drawing.Color BackgroundColor
        {
            // The colour is read from and written to the Border, not the button.
            get => Border.Background.ToEtoColor();
            set => Border.Background = value.ToWpfBrush();
        }
        protected override void HandleMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Logged before the base handling, so the entry is written even if that handling
            // throws.
            LogHistory.AddClicked(nameof(HandleMouseDown), Text, GetLogDetails());
            base.HandleMouseDown(sender, e);
        }
        protected override void HandleMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            LogHistory.AddClicked(nameof(HandleMouseUp), Text, GetLogDetails());
            base.HandleMouseUp(sender, e);
        }



        /// <summary>
        /// Returns an empty string when nothing matches or any lookup throws, for example when the
        /// widget has no parents and Last fails.
        /// </summary>
        private string GetLogDetails()
        {
            try
            {
                var detailview = Widget.FindParent<DetailView>(null);
                if (detailview != null)
                {
                    if (detailview.Object is IDatabaseObject item)
                    {
                        return detailview.GetType().Name + " Object.Id: " + item.id;
                    }
                    else
                    {
                        return detailview.GetType().Name;
                    }
                }
                var listingview = Widget.FindParent<ListingView>(null);
                if (listingview != null)
                {
                    if (listingview.DataContext is ListingViewModel viewmodel)
                    {
                        if (viewmodel.SelectedObject is IDatabaseObject item)
                        {
                            // Uses the view model's type name here, not the view's.
                            return listingview.DataContext?.GetType().Name + " SelectedObject.Id: " + item.id;
                        }
                    }
                    return listingview.DataContext?.GetType().Name;
                }
                var parent = Widget.Parents.Last();
                if (parent != null)
                {
                    return parent.GetType().Name;
                }
            }
            catch
            {
                return "";
            }
            return "";
        }
    }
}
