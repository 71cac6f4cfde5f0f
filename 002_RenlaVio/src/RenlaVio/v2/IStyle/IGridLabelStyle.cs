/*
 * Grid label styles for selected and unselected cells in plain, edited and read-only states. It
 * also covers a read-only row style, a required-value highlight, single-line editing, right
 * alignment and a check for trimmed text.
 */
namespace RenlaVio.v2.IStyle
{
    public interface IGridLabelStyle
    {
        void CellHighlightRequired(bool valid);

        void CellRowReadonly();

        void CellSelected();

        void CellSelectedEdited();

        void CellSelectedReadonly();

        void CellUnselected();

        void CellUnselectedEdited();

        void CellUnselectedReadonly();
        void PlainEditableSingleLine();

        void SetRightAlignment();
        bool IsTextTrimmed();
    }
}
