/*
 * Scroll contract for HtmlEditor children: a mouse-event blocking flag, a visibility check,
 * scrolling to a control and a child-editor-visible setter.
 */
using Eto.Forms;

namespace RenlaVio.v2.Controls
{
    public interface IHtmlEditorScrollable
    {
        bool IsMouseEventsBlocked { get; set; }

        bool CheckVisibility(HtmlEditor control);
        void ScrollToControl(Control control);
        void SetIsChildHtmlEditorVisible(bool value);
    }
}
