/*
 * Label style presets for fade-in, single-line text and the form field check box, placeholder and
 * title.
 */
namespace RenlaVio.v2.IStyle
{
    public interface ILabelStyle
    {
        void FadeInLabel();

        void SingleLine();

        void FormFieldCheckBox();

        void FormFieldPlaceholder();

        void FormFieldTitle();
    }
}
