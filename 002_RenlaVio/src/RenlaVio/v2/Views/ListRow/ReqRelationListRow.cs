/*
 * Fills one row of a list of request-to-request relations and opens the other request when the
 * row's navigate action fires. LoadData first works out which side of the relation is the other
 * request. If that request isn't loaded, it shows a placeholder with its ID. Otherwise it fills
 * the title text, due date, status, solver, company and category colour from the related request
 * and the column's lookup tables. The other request's ID and the column are kept for
 * NavigateClicked, so LoadData must run before a click is handled.
 */
using Prilatix;

using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.Services;
using Eto.Drawing;
using ValroRo;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace RenlaVio.v2.Views.ListRow
{
    public class ReqRelationListRow : ItemListRow1<RequestToRequestRelations>
    {
        private ListSectionColumn col;
        private Services.INavigationService navigationService;
        /// <summary>
        /// ID of the request on the other side of the relation; set by LoadData and read by
        /// NavigateClicked.
        /// </summary>
        private int reqId;

        public ReqRelationListRow()
        {
            navigationService = new Services.NavigationService();
        }

        public override void LoadData(RequestToRequestRelations item, ListSectionColumn col)
        {
            this.col = col;
            // If the relation's source is the request_id side, the other request is
            // related_request_id; otherwise it is request_id. For example, source 5, request 5 and
            // related 9 give 9, while source 9, request 5 and related 9 give 5.
            reqId = item.source_req_id == item.request_id ? item.related_request_id : item.request_id;
            if (item.RelatedRequest == null)
            {
                description.Text = Language.Translate("mssing_in_local_db") + "(ID: " + (item.source_req_id == item.request_id ? item.related_request_id : item.request_id) + ")";
                datetime1.Text = "";
                datetime2.Text = "";
                status.Text = "";
                user.Text = "";
                company.Text = "";
                companyIcon.Visible = false;
                userIcon.Visible = false;
            }
            else
            {
                description.Text = item?.RelatedRequest?.Header + ": " + item?.RelatedRequest?.req_title;
                // A due date left at the default DateTime has year 1 and is shown as blank.
                if (item.RelatedRequest.req_due_date.Year != 1)
                {
                    datetime1.Text = DateTimeHelper.OnlyDate(item.RelatedRequest.req_due_date);
                    datetime2.Text = DateTimeHelper.OnlyTime(item.RelatedRequest.req_due_date);
                }
                else
                {
                    datetime1.Text = "";
                    datetime2.Text = "";
                }

                // The dates turn red once the due date has passed and the status is below 80. A
                // year-1 date always counts as past, but its text is empty, so nothing visible
                // turns red.
                datetime1.TextColor = item.RelatedRequest.req_due_date < DateTime.Now && item.RelatedRequest.req_status < 80 ? Colors.Red : PrilatixColors.DefaultForeground;
                datetime2.TextColor = item.RelatedRequest.req_due_date < DateTime.Now && item.RelatedRequest.req_status < 80 ? Colors.Red : PrilatixColors.DefaultForeground;

                // A status code missing from the column's dictionary makes the indexer throw, and
                // the catch leaves the status blank.
                try
                {
                    status.Text = col.RequestStatusesDictionary[item.RelatedRequest.req_status];
                }
                catch
                {
                    status.Text = "";
                }

                titleSubPanel.BackgroundColor = Request.GetStatusColor(item.RelatedRequest.req_status);
                status.TextColor = GetForeground(titleSubPanel.BackgroundColor);

                User solver = PrilatixRepository.GetItem<User>(item.RelatedRequest.id_solver);
                user.Text = solver != null ? solver.name : "";
                Company company = PrilatixRepository.GetItem<Company>(item.RelatedRequest.id_company);
                this.company.Text = company != null ? company.name : "";
                // The category type is matched by ID, and its settings JSON may name a colour for
                // the left stripe. A missing key, bad JSON or an unknown colour all leave the
                // stripe unchanged.
                var type = col.RequestTypes.FirstOrDefault(arg => (int)arg.id == item.RelatedRequest.cat_type_id);
                if (type != null)
                {
                    try
                    {
                        var jsonObject = JsonConvert.DeserializeObject<GlobalSettings.Request.CatType.Settings>(type.customFields["settings"] as string);
                        if (ColorHelper.BackgroundColors.TryGetValue(jsonObject.color, out Color c))
                        {
                            leftPanel.BackgroundColor = c;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // The relation type text is set in both branches, so it also shows on the placeholder
            // row.
            title.Text = item.RelationTypeLang;
        }

        protected override void NavigateClicked(object sender, Eto.Forms.MouseEventArgs e)
        {
            // The request is looked up again at click time; if it isn't in the local repository,
            // the click does nothing.
            Request request = PrilatixRepository.GetItem<Request>(reqId);
            if (request != null)
            {
                navigationService.OpenObject(request, col.OpenModal);
            }
        }
    }
}
