/*
 * Applies the ITextControlStyle looks to a WPF TextBox. Both text handlers pass their own box in,
 * so a change here changes both the single-line and the multi-line control. Colours and styles
 * come from application resources where a name is given, and fixed brushes otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using RenlaVio.v2.IStyle;

namespace RenlaVio.Win.Controls
{
    /// <summary>
    /// The text styles of ITextControlStyle, shared by the text box and text area handlers.
    /// </summary>
    static class TextControlStyle
    {
        /// <summary>
        /// The border takes the focus colour while the keyboard is in the box.
        /// </summary>
        public static void FocusHighlightBorder(TextBox control)
        {
            // The brush in place at the time of this call is captured once and restored on losing
            // focus. If "SelectFocusableBrush" is missing or is not a Brush, the focused border
            // keeps that same brush.
            var normal = control.BorderBrush;
            control.GotKeyboardFocus += (s, e) => control.BorderBrush = Application.Current.Resources["SelectFocusableBrush"] as Brush ?? normal;
            control.LostKeyboardFocus += (s, e) => control.BorderBrush = normal;
        }

        public static void MaterialDesignFilledTextBox(TextBox control, string hint)
        {
            // If the resource is absent or is not a Style, the cast yields null and the box falls
            // back to its default WPF style, though the hint is still set.
            control.Style = Application.Current.Resources["MaterialDesignTextBoxBase"] as Style;
            HintAssist.SetHint(control, hint);
        }

        public static void MoveFocus(TextBox control, MoveFocus navigation)
        {
            // Each value maps to the WPF direction of the same name, and Prev maps to Previous.
            // Any other value leaves the focus where it is.
            switch (navigation)
            {
                case v2.IStyle.MoveFocus.Up:
                    control.MoveFocus(new TraversalRequest(FocusNavigationDirection.Up));
                    break;
                case v2.IStyle.MoveFocus.Down:
                    control.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
                    break;
                case v2.IStyle.MoveFocus.Left:
                    control.MoveFocus(new TraversalRequest(FocusNavigationDirection.Left));
                    break;
                case v2.IStyle.MoveFocus.Right:
                    control.MoveFocus(new TraversalRequest(FocusNavigationDirection.Right));
                    break;
                case v2.IStyle.MoveFocus.Next:
                    control.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    break;
                case v2.IStyle.MoveFocus.Prev:
                    control.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                    break;
            }
        }

        /// <summary>
        /// The same look as the "plainEditable" style of TextBoxHandlerStyle.
        /// </summary>
        public static void SetPlainEditableStyle(TextBox control)
        {
            // Caret colour, no border and vertically centred text. Font and background are left
            // unchanged.
            control.CaretBrush = Brushes.Black;
            control.BorderThickness = new Thickness(0);
            control.VerticalContentAlignment = VerticalAlignment.Center;
        }

        public static void SetWatermarkStyle(TextBox control)
        {
            control.Foreground = Brushes.Gray;
            control.FontStyle = FontStyles.Italic;
        }

        /// <summary>
        /// Sets the text and puts the caret after it.
        /// </summary>
        public static void SetText(TextBox control, string text)
        {
            control.Text = text;
            // The index is read from Text after the assignment, so the caret sits after the last
            // character. For "hello" that is index 5.
            control.CaretIndex = control.Text.Length;
        }
    }
}
