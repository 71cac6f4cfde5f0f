/*
 * Eto's WPF single-line text box handler that also serves the shared ITextControlStyle calls. Each
 * style call goes to TextControlStyle with the WPF TextBox underneath, so it looks and behaves
 * like TextAreaHandler.
 */
using RenlaVio.v2.IStyle;

namespace RenlaVio.Win.Controls
{
    /// <summary>
    /// Single-line text box handler with the text styles that the shared code asks for.
    /// </summary>
    public class TextBoxHandler : Eto.Wpf.Forms.Controls.TextBoxHandler, ITextControlStyle
    {
        public void FocusHighlightBorder() => TextControlStyle.FocusHighlightBorder(Control);

        public void MaterialDesignFilledTextBox(string hint) => TextControlStyle.MaterialDesignFilledTextBox(Control, hint);

        public void MoveFocus(MoveFocus navigation) => TextControlStyle.MoveFocus(Control, navigation);

        /// <summary>
        /// Focusability and spell checking are set directly on the WPF box, without the shared
        /// helper.
        /// </summary>
        public void SetFocusable(bool value) => Control.Focusable = value;

        public void SetPlainEditableStyle() => TextControlStyle.SetPlainEditableStyle(Control);

        public void SetWatermarkStyle() => TextControlStyle.SetWatermarkStyle(Control);

        public void SetText(string text) => TextControlStyle.SetText(Control, text);

        public void NoSpellCheck() => Control.SpellCheck.IsEnabled = false;
    }
}
