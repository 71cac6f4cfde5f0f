/*
 * Scroll style that reports vertical scroll visibility and sets horizontal scrollbar visibility.
 */
namespace RenlaVio.v2.IStyle
{
    public interface IScrollableStyle
    {
        bool VerticalScrollVisible();

        void SetHorizontalScrollbarVisible(bool visible);
    }
}
