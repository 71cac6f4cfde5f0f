/*
 * Shows a WPF popup at the mouse pointer that holds the owning CellPopup widget's DropDownLayout
 * inside a rounded border. The popup and border are built lazily when DropDown is first read,
 * opened by ShowDropDown and closed by HideDropDown. Closing raises Popup.Closed, which runs
 * DisposeDropDown; that drops both objects, so the next open builds fresh ones. The handler's own
 * control is an empty FrameworkElement. Window handlers reposition an open popup or close it.
 */
using Eto.Forms;
using Eto.Wpf;
using Eto.Wpf.Forms;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;


namespace RenlaVio.Win
{
    internal class CellPopupHandler : WpfFrameworkElement<FrameworkElement, CellPopup, Eto.Forms.Control.ICallback>, CellPopup.ICellPopupHandler
    {
        private Popup _dropDown;
        private Border _border;
        private System.Windows.Window window;
        private bool isDisposed = false;
        /// <summary>
        /// Gap in device-independent pixels between the pointer and the popup's top edge.
        /// V_LocationChanged restores VerticalOffset to this value after nudging it.
        /// </summary>
        private double offset = 5;

        private Popup DropDown
        {
            get
            {
                if (_dropDown == null)
                {
                    // PlacementMode.Mouse anchors the popup at the pointer when it opens, and
                    // MaxHeight caps it at 250. AllowsTransparency is what lets the Slide
                    // animation run and lets the rounded Border corners show without a rectangular
                    // backing.
                    _dropDown = new Popup
                    {
                        Child = this.Border,
                        Placement = PlacementMode.Mouse,
                        MaxHeight = 250,
                        VerticalOffset = offset,
                        AllowsTransparency = true,
                        PopupAnimation = PopupAnimation.Slide,
                    };
                    _dropDown.Closed += _dropDown_Closed;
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
                    _border = new Border
                    {
                        VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                        Child = this.DropDownLayout.ToNative(),
                        CornerRadius = new CornerRadius(2, 2, 10, 10),
                        Background = ColorHelper.White.ToWpfBrush(),
                        BorderBrush = ColorHelper.AdamS_BorderColor.ToWpfBrush(),
                        BorderThickness = new Thickness(2, 1, 2, 3),
                        Padding = new Thickness(5),
                    }; 
                }
                return _border;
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
                return this.Widget.DropDownLayout;
            }
        }
        public CellPopupHandler()
        {
            
        }

        protected override FrameworkElement CreateControl()
        {
            return new FrameworkElement();
        }

        public override FrameworkElement ContainerControl
        {
            get
            {
                return Control;
            }
        }

        public async void ShowDropDown()
        {
            // IsDropDownOpen reads the same Popup.IsOpen, so this expression is true either way
            // and the popup is always opened.
            DropDown.IsOpen = DropDown.IsOpen || !IsDropDownOpen;
            // StaysOpen is true for the first 100 ms so that mouse or focus events arriving right
            // after opening do not close the popup. After that, clicks outside close it.
            DropDown.StaysOpen = true;

            DropDown.Width = 200;

            await System.Threading.Tasks.Task.Delay(100);

            DropDown.StaysOpen = false;
        }

        public void HideDropDown()
        {
            // Like ShowDropDown, the expression evaluates the same either way, here to false, so
            // the popup is closed. Closing raises Closed, which leads to DisposeDropDown, and
            // PopoverClosed notifies the widget.
            DropDown.IsOpen = DropDown.IsOpen && !IsDropDownOpen;
            this.Widget.PopoverClosed();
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
            // Requires _dropDown to exist, which holds when this runs from the Closed handler.
            _dropDown.Closed -= _dropDown_Closed;
            _dropDown = null;
            if (_border != null)
            { 
                // Detaches the layout's native element from this Border, because a WPF element can
                // have only one parent and the Border built on the next open needs to take it.
                _border.Child = null;
                _border = null;
            }
            isDisposed = true;
        }

        private void _dropDown_Closed(object sender, EventArgs e)
        {
            DisposeDropDown();
        }

        private void V_LocationChanged(object sender, EventArgs e)
        {
            if (IsDropDownOpen)
            {
                // Changing VerticalOffset and setting it back makes WPF recompute the popup's
                // screen position, which it does not do on its own when the owner window moves or
                // resizes. The width is then matched to this control.
                _dropDown.VerticalOffset = _dropDown.VerticalOffset - 0.1f;
                _dropDown.VerticalOffset = offset;
                _dropDown.Width = this.Control.ActualWidth;
            }
        }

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
