/*
 * Comparison operands numbered implicitly from Equal as 0, so NotEqual is 1 and IsNotNull is 9.
 */
namespace Prilatix
{
    public enum Operand
    {
        Equal = 0,
        NotEqual,
        Contains,
        NotContains,
        From,
        To,
        Greater,
        Less,
        IsNull,
        IsNotNull
    }
}
