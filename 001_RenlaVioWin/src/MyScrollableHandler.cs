using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Eto.Wpf.Forms;
using Eto.Wpf.Forms.Controls;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;

namespace RenlaVio.Win
{
    /// <summary>
    /// Scroll panel whose mouse input can be blocked while its content must not be clicked, and
    /// whose scroll bars the shared code can query and set. HTML editors inside it ask it whether
    /// they are still in view.
    /// </summary>
    public class MyScrollableHandler : ScrollableHandler, IScrollableStyle, IHtmlEditorScrollable
    {
        public bool IsMouseEventsBlocked { get; set; }

        public bool IsChildHtmlEditorVisible { get; private set; }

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

        /// <summary>
        /// True while some part of the editor lies inside the visible part of the panel.
        /// </summary>
        public bool CheckVisibility(v2.Controls.HtmlEditor control)
        {
            var element = control.GetContainerControl();
            if (element == null || !element.IsVisible || !Viewer.IsAncestorOf(element))
            {
                return false;
            }

            var bounds = element.TransformToAncestor(Viewer).TransformBounds(new Rect(element.RenderSize));
            return bounds.IntersectsWith(new Rect(0, 0, Viewer.ViewportWidth, Viewer.ViewportHeight));
        }

        public void ScrollToControl(Eto.Forms.Control control)
        {
            control.GetContainerControl()?.BringIntoView();
        }

        public void SetIsChildHtmlEditorVisible(bool value)
        {
            IsChildHtmlEditorVisible = value;
        }
    }
}
