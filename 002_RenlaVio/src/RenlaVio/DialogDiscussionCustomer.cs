using Prilatix;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    /// <summary>
    /// Dialog Discussion
    /// </summary>
    /// <seealso cref="RenlaVio.DialogDiscussion" />
    public class DialogDiscussionCustomer : DialogDiscussion
    {
        /// <summary>
        /// Green accent marks this dialog as a customer-visible reply, distinct from the blue used
        /// for internal notes.
        /// </summary>
        protected override Color accentColor => ColorHelper.DiscussionGreen;

        /// <summary>
        /// Status 1 is the value the base dialog uses for a customer reply; a note uses 2.
        /// </summary>
        protected override int status => 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="DialogDiscussionCustomer"/> class.
        /// </summary>
        /// <param name="request">The request.</param>
        public DialogDiscussionCustomer(Request request) : base(request)
        {
            Title = Language.Translate("cdesk_discussion_add");
        }
    }
}
