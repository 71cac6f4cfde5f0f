/*
 * Hosts an email editor view in an Eto form. The constructor sets the style and a 600 by 600
 * minimum size, builds the content through the overridable InitLayout, then places the form with
 * PrilatixForm2.SetModalOnScreen. The view's Saved and Canceled handlers are attached on load and
 * detached on unload. On Android, loading also switches the style. Either event switches to a
 * closing style, waits, then closes the form.
 */
using Prilatix;
using RenlaVio.v2.Views;
using RenlaVio.v2.Views.Detail;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels
{
    public class EmailForm : Form
    {
        protected SendEmailView sendEmail;

        private const int minimum = 600;

        private Size minimunSize = new Size(600, 600);

        public EmailForm()
        {
            this.Style = "prilatix";
            this.MinimumSize = minimunSize;
            InitLayout();
            SetLocation();
        }

        /// <summary>
        /// Runs from the base constructor, so an override runs before any subclass constructor
        /// body. It must assign sendEmail, which the load and unload handlers use.
        /// </summary>
        protected virtual void InitLayout()
        {
            sendEmail = new SendEmailView();
            this.Content = sendEmail;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            sendEmail.Saved += SendEmail_Saved;
            sendEmail.Canceled += SendEmail_Canceled;
            if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Android)
            {
                this.Style = "animateDialogOpenFromBottom";
            }
        }

        protected override void OnUnLoad(EventArgs e)
        {
            sendEmail.Saved -= SendEmail_Saved;
            sendEmail.Canceled -= SendEmail_Canceled;
            base.OnUnLoad(e);
        }

        /// <summary>
        /// Switches style, then waits minimum (600 ms) before Close. SendEmail_Saved does exactly
        /// the same.
        /// </summary>
        private async void SendEmail_Canceled(object sender, EventArgs e)
        {
            this.Style = "animateDialogCloseToBottom";
            await Task.Delay(minimum);
            Close();
        }

        private async void SendEmail_Saved(object sender, EventArgs e)
        {
            this.Style = "animateDialogCloseToBottom";
            await Task.Delay(minimum);
            Close();
        }

        private void SetLocation()
        {
            PrilatixForm2.SetModalOnScreen(this);
        }
    }
}
