/*
 * Text control style for the focus border, a filled text box with a hint, watermark and plain
 * editing styles, setting text, turning off spell check and moving focus.
 */
namespace RenlaVio.v2.IStyle
{
    /// <summary>
    /// Six directions with implicit values, Up as 0 through Prev as 5, also used by
    /// IPanelStyle.MoveFocus.
    /// </summary>
    public enum MoveFocus
    {
        Up,
        Down,
        Left,
        Right,
        Next,
        Prev
    }

    public interface ITextControlStyle
    {
        void FocusHighlightBorder();

        void MaterialDesignFilledTextBox(string hint);

        void MoveFocus(MoveFocus navigation);

        void SetFocusable(bool value);

        void SetPlainEditableStyle();

        void SetWatermarkStyle();

        void SetText(string text);

        void NoSpellCheck();
    }
}
