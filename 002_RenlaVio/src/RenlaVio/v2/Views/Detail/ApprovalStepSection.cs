using System;
using Eto.Forms;
using Prilatix;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Detail;

namespace RenlaVio.v2.Views.Detail
{
    /// <summary>
    /// Tab with the steps of an approval, drawn by the steps page. What the user decides on the
    /// page comes back as ProcessStep, which the view hands to the view model.
    /// </summary>
    public class ApprovalStepSection : DetailSection
    {
        private readonly ApprovalStepsBrowser browser;
        private Approval _approval;

        public event EventHandler<string> ProcessStep;

        public ApprovalStepSection()
        {
            browser = new ApprovalStepsBrowser();
            Content = browser;
        }

        public Approval Approval
        {
            get => _approval;
            set
            {
                if (_approval != value)
                {
                    _approval = value;
                    browser.Approval = value;
                    OnPropertyChanged();
                }
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            browser.JSMessageReceived += Browser_JSMessageReceived;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            browser.JSMessageReceived -= Browser_JSMessageReceived;
            base.OnUnLoad(e);
        }

        protected override void SetTitle()
        {
            ShowHeader(HeaderText);
        }

        private void Browser_JSMessageReceived(object sender, string e)
        {
            Application.Instance.AsyncInvoke(() => ProcessStep?.Invoke(this, e));
        }
    }
}
