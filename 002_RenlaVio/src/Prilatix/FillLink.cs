/*
 * Record kinds a fill can link to, numbered 1 to 5 with no zero member.
 */
namespace Prilatix
{
    public enum FillLink
    {
        Company = 1,
        Contract = 2,
        Request = 3,
        WorkOrder = 4,
        Task = 5
    }
}
