using Microsoft.Xaml.Behaviors;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using static RenlaVio.Win.Controls.PopupHandler;

namespace RenlaVio.Win.Controls
{
    /// <summary>
    /// 
    /// This behavior will re-position the Popup when its associated
    /// object is re-sized or when the application window is moved.
    /// 
    /// It constantly repositions itself if these events occur while a popup is open.  
    /// 
    /// Note:
    /// 
    /// GetTopmostParent, HwndMessageHook and WM_MOVING are 
    /// used to deal with the issue of moving a window. 
    /// 
    /// </summary>
    public class AutoRepositionPopupBehavior : Behavior<EtoPopup>
    {

        #region GetTopmostParent

        /// <summary>
        /// Returns the parent window of a dependency object by looping while 
        /// calling GetParent on the current element, tracking the previous 
        /// element and returning the previous element when the DependencyObject 
        /// type returned is null. 
        /// </summary>
        private DependencyObject GetTopmostParent(DependencyObject element)
        {
            DependencyObject parent = element;
            DependencyObject topmostParent = element;
            while (parent != null)
            {
                topmostParent = parent;

                if (parent is System.Windows.Media.Visual || parent is System.Windows.Media.Media3D.Visual3D)
                {
                    parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
                }
                else
                {
                    parent = System.Windows.LogicalTreeHelper.GetParent(parent);
                }

            }

            return topmostParent;
        }

        #endregion GetTopmostParent

        protected override void OnAttached()
        {
            base.OnAttached();
            // Popup has no IsOpen change event, so the dependency property descriptor is used to
            // observe it.
            DependencyPropertyDescriptor IsOpenPropertyDescriptor = DependencyPropertyDescriptor.FromProperty(Popup.IsOpenProperty, typeof(Popup));
            IsOpenPropertyDescriptor.AddValueChanged(this.AssociatedObject, this.IsOpenChanged);
        }

        /// <summary>
        /// Runs on every open and close. Closing undoes exactly what opening added: the
        /// LayoutUpdated handler and the window message hook.
        /// </summary>
        private void IsOpenChanged(object sender, EventArgs e)
        {
            HwndSource hwndSource = null;
            // The window is null when the target is null or is not in a Window, for example before
            // it is loaded. In that case only layout changes cause repositioning.
            Window applicationWindow = GetTopmostParent(this.AssociatedObject.PlacementTarget) as Window;

            if (applicationWindow != null)
            {
                WindowInteropHelper windowInteropHelper = new WindowInteropHelper(applicationWindow);
                hwndSource = HwndSource.FromHwnd(windowInteropHelper.Handle);
            }

            if (this.AssociatedObject.IsOpen)
            {

                FrameworkElement targetElement = this.AssociatedObject.PlacementTarget as FrameworkElement;

                if (targetElement != null)
                {
                    // LayoutUpdated fires after any layout pass, not only the target's own, so
                    // Update runs often while the popup is open.
                    targetElement.LayoutUpdated += this.FrameworkElement_LayoutUpdated;
                }

                if (hwndSource != null)
                {
                    // Window moves do not trigger a layout pass, so WM_MOVING is observed through
                    // the window's message hook.
                    hwndSource.AddHook(new HwndSourceHook(HwndMessageHook));
                }

            }
            else
            {
                FrameworkElement targetElement = this.AssociatedObject.PlacementTarget as FrameworkElement;

                if (targetElement != null)
                {
                    targetElement.LayoutUpdated -= this.FrameworkElement_LayoutUpdated;
                }

                if (hwndSource != null)
                {
                    // The new delegate has the same target and method as the one added, so
                    // RemoveHook matches and removes it.
                    hwndSource.RemoveHook(new HwndSourceHook(HwndMessageHook));
                }
            }
        }

        private void FrameworkElement_LayoutUpdated(object sender, EventArgs e)
        {
            this.Update();
        }

        #region HwndMessageHook

        private const int WM_MOVING = 0x0216;

        /// <summary>
        /// Handles the WM_MOVING window message to constantly update
        /// the popup's position while a window is being moved.
        /// 
        /// When a window is being moved, Windows sends the WM_MOVING 
        /// window message, so a reposition is used to force the popup 
        /// to refresh its location with WPF.
        /// </summary>
        private IntPtr HwndMessageHook(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool bHandled)
        {
            if (msg == WM_MOVING)
            {
                this.Update();
            }

            // Returning zero with bHandled left false lets the window process WM_MOVING as usual.
            return IntPtr.Zero;
        }

        #endregion HwndMessageHook

        /// <summary>
        /// Nudges the popup's horizontal offset back and forth by a tiny amount
        /// to force the popup to refresh its location.
        /// 
        /// Apparrently, the Popup only repositions itself on certain 
        /// occasions and not others. 
        /// 
        /// Alternative WPF methods, such as adding a CompositionTarget.Rendered event 
        /// handler or using it's own LayoutUpdated event don't seem to solve the issue
        /// on their own.
        /// 
        /// </summary>
        public void Update()
        {
            // The popup only recalculates its screen position when an offset changes. Adding and
            // then subtracting 0.000001 forces that change and leaves the offset almost where it
            // was.
            this.AssociatedObject.HorizontalOffset = this.AssociatedObject.HorizontalOffset + 0.000001f;
            this.AssociatedObject.HorizontalOffset = this.AssociatedObject.HorizontalOffset - 0.000001f;
        }

    }

}
