/*
 * Task link targets, with Undefined as the zero default and three targets numbered 1 to 3.
 */
namespace Prilatix
{
    public enum TaskLink
    {
        Undefined = 0,
        Request = 1,
        Company = 2,
        Contract = 3
    }
}
