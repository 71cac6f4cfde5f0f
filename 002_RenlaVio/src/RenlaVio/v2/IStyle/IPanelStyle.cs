/*
 * Panel style for rounding, margins, borders, opacity, maximum size, fade-in, focus modes and
 * focus moves that use the shared MoveFocus enum.
 */
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.IStyle
{
    public interface IPanelStyle
    {
        void DetachFromGrid();
        /// <summary>
        /// Callers going through IPanelStyle get -1 when they leave out the argument, because C#
        /// takes optional defaults from the declared type at the call site.
        /// </summary>
        void Rounded(int i = -1);

        void Rounded(int leftTop, int rightTop, int bottomLeft, int bottomRight);

        void Margin(int left, int top, int right, int bottom);

        void FadeInPanel();

        void Focusable();

        void FocusableSelect();

        void FocusableSelect3();
        void FocusableSelect4();

        void MoveFocus(MoveFocus navigation);

        void SetBorder(Color color, int thickness, int radius);

        void SetFocusable(bool value);

        void SetOpacity(double value);

        void SetMaxWidth(int value);

        void SetMaxHeight(int value);
    }
}
