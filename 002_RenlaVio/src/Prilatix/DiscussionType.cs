
/*
 * Kinds of discussion entry numbered from 1, so the default value 0 matches no named member.
 */
namespace Prilatix
{
    public enum DiscussionType
    {
        Discussion = 1,
        Note = 2
    }
}
