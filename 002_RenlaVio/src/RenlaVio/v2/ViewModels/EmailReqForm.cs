/*
 * Reuses the email form with a SendEmailRequestView as content; the inherited load, close and
 * unload handling applies to it unchanged.
 */
using Prilatix;
using RenlaVio.v2.Views;
using RenlaVio.v2.Views.Detail;
using Eto.Forms;

namespace RenlaVio.v2.ViewModels
{
    public class EmailReqForm : EmailForm
    {
        protected override void InitLayout()
        {
            sendEmail = new SendEmailRequestView();
            this.Content = sendEmail;
        }
    }
}
