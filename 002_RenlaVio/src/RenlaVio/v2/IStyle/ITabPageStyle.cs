/*
 * Tab page style that shows or hides the tab text by a flag.
 */
namespace RenlaVio.v2.IStyle
{
    public interface ITabPageStyle
    {
        void TextVisible(bool value);
    }
}
