/*
 * Switches a minimized send-discussion panel between default and per-discussion-type menus.
 */
using Prilatix;

namespace RenlaVio.v2.Views.Minimized
{
    public interface ISendDiscussionMinimizedPanel
    {
        void ShowDefaultMenu();

        void ShowDiscussionMenu(DiscussionType discussionType);
    }

}
