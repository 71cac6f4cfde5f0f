/*
 * Side window that, on Windows, slides in and then hosts a RequestCatalogView. When the view
 * raises CreateRequest, the chosen Request is stamped with this form's related-request fields and
 * handed to the navigation service to open, and the form closes. Callers set RelatedRequestId,
 * RelatedRequestName and RelatedRequestType before the view fires CreateRequest. On close, the
 * content is disposed if it is a DetailView.
 */
using System;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using RenlaVio.v2.Services;
using RenlaVio.v2.Views.Detail;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Views
{
    public class RequestCatalogForm : DetailForm
    {
        #region Read-write proprties
        public string RelatedRequestName { get; set; }
        public string RelatedRequestType { get; set; }
        public int RelatedRequestId { get; set; }

        #endregion

        #region Fields

        RequestCatalogView requestCatalogView;
        RequestDetailView requestDetailView;
        Services.INavigationService navigationService;
        #endregion
        #region Constructors.

        public RequestCatalogForm()
        {
            Style = "prilatix";
            ShowActivated = true;
            // allow focus on taskbar
            ShowInTaskbar = true;

            navigationService = new Services.NavigationService();
            SetLocation();
        }

        protected override void OnClosed(EventArgs e)
        {
            if (this.Content is DetailView detailView)
            {
                detailView.Dispose();
            }
            base.OnClosed(e);
        }
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Windows)
            {
                Style = "animateDialogOpenFromRight";
                // Waits out the 550 ms opening animation before bringing the window forward and
                // building the view. On other platforms no content is created here.
                await Task.Delay(550);
                BringToFront();
                // This guard stops a repeated load from replacing a view that is already in place.
                if (Content == null)
                {
                    Content = requestCatalogView = new RequestCatalogView();
                    requestCatalogView.CreateRequest += RequestCatalogView_CreateRequest;
                }
            }
        }

        protected override void OnUnLoad(EventArgs e)
        {
            if (this.Content is DetailView detailView)
            {
                detailView.CloseClicked -= DetailView_CloseClicked;
            }
            base.OnUnLoad(e);
        }

        private async void DetailView_CloseClicked(object sender, EventArgs e)
        {
            Style = "animateDialogCloseToRight";
            // Gives the closing animation 600 ms to run before the window actually closes.
            await Task.Delay(600);
            Close();
        }

        private void RequestCatalogView_CreateRequest(object sender, Request e)
        {
            // The catalog view is detached and disposed before the request is opened and this form
            // closes, so nothing on it fires afterwards.
            requestCatalogView.CreateRequest -= RequestCatalogView_CreateRequest;
            requestCatalogView.Dispose();
            e.RelatedRequestId = RelatedRequestId;
            e.RelatedRequestName = RelatedRequestName;
            e.RelatedRequestType = RelatedRequestType;
            navigationService.OpenObject(e, true);
            Close();
        }

        #endregion
        void SetLocation()
        {
            PrilatixForm2.SetModalOnScreen(this);
        }
    }
}
