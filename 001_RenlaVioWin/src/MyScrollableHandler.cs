using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Eto.Wpf.Forms.Controls;
using RenlaVio.v2.IStyle;

namespace RenlaVio.Win
{
    /// <summary>
    /// Scroll panel whose mouse input can be blocked while its content must not be clicked, and
    /// whose scroll bars the shared code can query and set.
    /// </summary>
    public class MyScrollableHandler : ScrollableHandler, IScrollableStyle
    {
        public bool IsMouseEventsBlocked { get; set; }

        public MyScrollableHandler()
        {
            // Preview events run before the content sees them, so marking them handled keeps
            // clicks and wheel turns from reaching the content.
            Control.PreviewMouseDown += BlockMouse;
            Control.PreviewMouseUp += BlockMouse;
            Control.PreviewMouseWheel += BlockMouse;
        }

        void BlockMouse(object sender, MouseEventArgs e)
        {
            if (IsMouseEventsBlocked)
            {
                e.Handled = true;
            }
        }

        ScrollViewer Viewer => (ScrollViewer)ContentControl;

        public bool VerticalScrollVisible()
        {
            return Viewer.ComputedVerticalScrollBarVisibility == Visibility.Visible;
        }

        public void SetHorizontalScrollbarVisible(bool visible)
        {
            Viewer.HorizontalScrollBarVisibility = visible ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        }
    }
}
