/*
 * Logical joins with implicit values: AND is 0 and OR is 1.
 */
namespace Prilatix
{
    public enum Operator
    {
        AND,
        OR
    }
}
