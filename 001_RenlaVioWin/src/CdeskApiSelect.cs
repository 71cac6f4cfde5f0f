/*
 * Shows the Eto DropDownLayout of an ApiSelectBase in a WPF Popup under its parent layout, which
 * is the cell layout when one exists and the control layout otherwise. The popup and its Border
 * are created lazily on first use. At that point the handler also subscribes to the host window,
 * so the popup follows window moves and resizes and closes on a window click or on deactivation.
 * ShowDropDown and HideDropDown open and close it. DisposeDropDown removes the handlers, drops
 * both objects and blocks later hides.
 */
using Prilatix;
using RenlaVio.v2.ViewModels;
using RenlaVio.v2.Views.Detail;
using RenlaVio.v2.Views.Listing;
using Eto.Drawing;
using Eto.Forms;
using Eto.Wpf;
using Eto.Wpf.Forms;
using ValroRo;
using MaterialDesignColors;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SWM = System.Windows.Media;
using EtoColor = Eto.Drawing.Color;
using EtoBrush = Eto.Drawing.Brush;
using EtoBrushes = Eto.Drawing.Brushes;
using PlacementMode = System.Windows.Controls.Primitives.PlacementMode;
using Control = Eto.Forms.Control;
using Window = System.Windows.Window;
using Application = Eto.Forms.Application;
using VerticalAlignment = System.Windows.VerticalAlignment;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace RenlaVio.Win
{
    public class CdeskApiSelect : WpfFrameworkElement<FrameworkElement, ApiSelectBase, Control.ICallback>, ApiSelectBase.IApiSelectHandler
    {
        Window window;
        Popup _dropDown;
        Border _border;
        private bool isDisposed = false;
        /// <summary>
        /// Gap between the parent and the popup, set in the constructor from an Eto padding of 5
        /// converted to WPF units.
        /// </summary>
        private double offset = 5;
        public CdeskApiSelect()
        {
            this.offset = new Padding(5).ToWpf().Bottom;
        }
        private Popup DropDown
        {
            get
            {
                if (_dropDown == null)
                {
                    _dropDown = new Popup
                    {
                        Child = Border,
                        PlacementTarget = ParentControl.ToNative(false),
                        Placement = PlacementMode.Bottom,
                        MaxHeight = 250,
                        VerticalOffset = offset,
                        AllowsTransparency = true,
                        PopupAnimation = PopupAnimation.Slide
                    };
                    // Combo-style selectors shown in a cell get a 600 minimum width; otherwise the
                    // popup width follows the parent's width set in ShowDropDown.
                    if (Widget.CellStyle == CellStyle.Combo)
                    {
                        if (Widget.CellLayout != null)
                        {
                            _dropDown.MinWidth = 600;
                        }
                    }

                    if (Widget.MaxWidth > 0)
                    {
                        _dropDown.MaxWidth = Widget.MaxWidth;
                    }

                    // Window events are hooked only once, when the popup is first built;
                    // DisposeDropDown removes them.
                    window = System.Windows.Window.GetWindow(ParentControl.ToNative(false));
                    if (window != null)
                    {
                        window.LocationChanged += V_LocationChanged;
                        window.SizeChanged += V_LocationChanged;
                        window.MouseDown += V_MouseDown;
                        window.Deactivated += Window_Deactivated;
                    }
                }
                return _dropDown;
            }
        }

        public Border Border
        {
            get
            {
                if (_border == null)
                {
                    // Holds the DropDownLayout's native container. A WPF element can have only one
                    // parent, which is why DisposeDropDown clears Child before dropping the
                    // Border.
                    _border = new Border
                    {
                        VerticalAlignment = VerticalAlignment.Stretch,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        Child = DropDownLayout.GetContainerControl(),
                        CornerRadius = new CornerRadius(2, 2, 10, 10),
                        Background = ColorHelper.White.ToWpfBrush(),
                        BorderBrush = ColorHelper.WelvaVik_BorderColor.ToWpfBrush(),
                        BorderThickness = new Thickness(2, 1, 2, 3),
                        Padding = new Thickness(5)
                    };
                }
                return _border;
            }
        }
        public List<InovaObject> VisibleItems
        {
            get
            {
                return Widget.VisibleItems;
            }
        }

        public override Eto.Drawing.Color BackgroundColor { get; set; }
        public bool IsDropDownOpen
        {
            get
            {
                return DropDown.IsOpen;
            }
        }
        public Eto.Forms.Control DropDownLayout
        {
            get
            {
                return Widget.DropDownLayout;
            }
        }
        public Eto.Forms.StackLayout ControlLayout
        {
            get
            {
                return Widget.ControlLayout;
            }
        }
        public Eto.Forms.Control CellLayout
        {
            get
            {
                return Widget.CellLayout;
            }
        }
        private Eto.Forms.Control ParentControl
        {
            get
            {
                return CellLayout ?? (Eto.Forms.Control)ControlLayout;
            }
        }
        protected override FrameworkElement CreateControl()
        {
            FrameworkElement element = null;
            // Built through Application.Instance.Invoke so the element is created on the UI thread
            // whichever thread asks for it.
            Application.Instance.Invoke(() =>
            {
                element = new FrameworkElement();
            });
            return element;
        }
        public void ShowDropDown()
        {
            // IsOpen | !IsOpen is always true, so this opens the popup whether or not it was open,
            // then matches its width to the parent's current width.
            DropDown.IsOpen |= !IsDropDownOpen;
            DropDown.Width = ParentControl.ToNative(false).ActualWidth;
        }
        public void HideDropDown()
        {
            if (isDisposed)
            {
                return;
            }
            // IsOpen & !IsOpen is always false, so this closes the popup. After DisposeDropDown it
            // returns early, which keeps the lazy DropDown getter from building a new popup and
            // subscribing to the window again.
            DropDown.IsOpen &= !IsDropDownOpen;
        }
        public void DisposeDropDown()
        {
            if (window != null)
            {
                window.LocationChanged -= V_LocationChanged;
                window.SizeChanged -= V_LocationChanged;
                window.MouseDown -= V_MouseDown;
                window.Deactivated -= Window_Deactivated;
            }
            // Ignores a failure here, such as when no Border was ever built.
            try
            {
                _border.Child = null;
            }
            catch
            {

            }
            _dropDown = null;
            _border = null;
            isDisposed = true;
        }
        private void V_LocationChanged(object sender, EventArgs e)
        {
            if (IsDropDownOpen)
            {
                // Setting a slightly different offset and then the original one makes the popup
                // recompute its position after the window moves or resizes. The width is refreshed
                // to the parent's current width as well.
                _dropDown.VerticalOffset -= 0.10000000149011612d;
                _dropDown.VerticalOffset = offset;
                _dropDown.Width = ParentControl.ToNative(false).ActualWidth;
            }
        }
        /// <summary>
        /// Any mouse press on the host window closes an open popup.
        /// </summary>
        private void V_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (IsDropDownOpen)
            {
                HideDropDown();
            }
        }
        private void Window_Deactivated(object sender, EventArgs e)
        {
            if (IsDropDownOpen)
            {
                HideDropDown();
            }
        }
    }

}
