/*
 * Check box style that sets margins in the order left, top, right, bottom.
 */
namespace RenlaVio.v2.IStyle
{
    public interface ICheckBoxStyle
    {
        void Margin(int left, int top, int right, int bottom);
    }
}
