/*
 * Popup style whose one call sets placement at the mouse.
 */
namespace RenlaVio.v2.IStyle
{
    public interface IPopupStyle
    {
        void SetPlacementMouse();
    }
}
