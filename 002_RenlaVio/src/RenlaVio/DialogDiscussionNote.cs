using Prilatix;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    /// <summary>
    /// Dialog Discussion
    /// </summary>
    /// <seealso cref="RenlaVio.DialogDiscussion" />
    public class DialogDiscussionNote : DialogDiscussion
    {
        /// <summary>
        /// Blue accent keeps an internal note visually distinct from a customer reply.
        /// </summary>
        protected override Color accentColor => ColorHelper.DiscussionBlue;

        /// <summary>
        /// Status 2 is the value the base dialog uses for an internal note; a customer reply uses
        /// 1.
        /// </summary>
        protected override int status => 2;

        /// <summary>
        /// Initializes a new instance of the <see cref="DialogDiscussionNote"/> class.
        /// </summary>
        /// <param name="request">The request.</param>
        public DialogDiscussionNote(Request request) : base(request)
        {
            Title = Language.Translate("cdesk_discussion_note_add");
        }
    }
}
