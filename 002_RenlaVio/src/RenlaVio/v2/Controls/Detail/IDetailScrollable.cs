/*
 * Scroll contract with a read-only scrollbar-visible flag and jumps to the top or bottom.
 */
namespace RenlaVio.v2.Controls.Detail
{
    public interface IDetailScrollable
    {
        bool ScrollbarVisible { get; }
        void ScrollToBottom();
        void ScrollToTop();
    }
}
