using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Media;

namespace RenlaVio.Win.Controls
{
    /// <summary>
    /// Windows Forms host that stays inside the scroll viewer holding it: the native window is
    /// clipped to the viewer's visible area, since a native window draws over WPF content.
    /// </summary>
    public class ScrollViewerWindowsFormsHost : WindowsFormsHost
    {
        [DllImport("user32.dll")]
        static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

        [DllImport("gdi32.dll")]
        static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);

        protected override void OnWindowPositionChanged(Rect rcBoundingBox)
        {
            base.OnWindowPositionChanged(rcBoundingBox);

            var scrollViewer = FindParentScrollViewer();
            if (scrollViewer == null || Handle == IntPtr.Zero)
                return;

            // The viewer's visible area, in this host's own coordinates.
            var transform = scrollViewer.TransformToDescendant(this);
            var visible = transform.TransformBounds(new Rect(0, 0, scrollViewer.ViewportWidth, scrollViewer.ViewportHeight));
            visible.Intersect(new Rect(0, 0, ActualWidth, ActualHeight));

            var source = PresentationSource.FromVisual(this);
            var scaleX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            var scaleY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;
            var region = visible.IsEmpty
                ? CreateRectRgn(0, 0, 0, 0)
                : CreateRectRgn((int)(visible.Left * scaleX), (int)(visible.Top * scaleY), (int)(visible.Right * scaleX), (int)(visible.Bottom * scaleY));
            SetWindowRgn(Handle, region, true);
        }

        ScrollViewer FindParentScrollViewer()
        {
            DependencyObject current = VisualTreeHelper.GetParent(this);
            while (current != null && current is not ScrollViewer)
                current = VisualTreeHelper.GetParent(current);
            return current as ScrollViewer;
        }
    }
}
