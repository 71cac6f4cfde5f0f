/*
 * Shows a request-to-CI relation as a list row, with the relation's header as the title and the
 * request title as the description; clicking the expand icon opens the related request.
 */
using Prilatix;
using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.Services;
using System;


namespace RenlaVio.v2.Views.ListRow
{

    class CiReqListRow : ItemListRow1<RequestToCIRelations>
    {
        private ListSectionColumn col;
        private RequestToCIRelations item;
        private readonly Services.INavigationService navigationService;


        public CiReqListRow()
        {
            navigationService = new Services.NavigationService();
        }

        public override void LoadData(RequestToCIRelations item, ListSectionColumn col)
        {
            this.item = item;
            this.col = col;
            leftPanel.BackgroundColor = PrilatixColors.AccentColor;

            companyIcon.Visible = false;
            userIcon.Visible = false;

            datetime1.Text = "";
            datetime2.Text = "";


            title.Text = item.Header;
            description.Text = item.req_title;
            company.Text = "";
            user.Text = "";
        }


        protected override async void NavigateClicked(object sender, Eto.Forms.MouseEventArgs e)
        {
            try
            {
                var request = new RequestService();
                // Navigation goes to the Request found by request_id, reloaded through
                // RequestService, and not to the relation itself. Exceptions are caught, so a
                // failed open leaves the row as it was.
                var newReq = PrilatixRepository.GetItem<Request>(item.request_id);
                newReq = await request.ReloadFromLocalDB(newReq);
                if (newReq != null)
                {
                    navigationService.OpenObject(newReq, col.OpenModal);
                }
            }
            catch
            {

            }
        }

    }
}
