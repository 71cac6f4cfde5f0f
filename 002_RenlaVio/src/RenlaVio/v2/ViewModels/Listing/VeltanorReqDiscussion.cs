/*
 * A request type whose Text is the title and, on a second line, the last unanswered chat date with
 * time; it is left blank while that date is still at year 1, the default DateTime.
 */
using System;
using Prilatix;

namespace RenlaVio.v2.ViewModels.Listing
{
    public class VeltanorReqDiscussion : Request
    {
        public override string Text
        {
            get => req_title + "\n" + (chat_unanswered_last_date.Year > 1 ? DateTimeHelper.DateWithTime(chat_unanswered_last_date) : "");
            set => base.Text = value;
        }

        public DateTime chat_unanswered_last_date { get; set; }
        public string last_disc_type { get; set; }
    }
}
