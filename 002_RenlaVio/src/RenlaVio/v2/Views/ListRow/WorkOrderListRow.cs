/*
 * Fills one row of a work order list and opens the work order when the row's navigate action
 * fires. Status 8 is handled apart from the others: its title strip gets the colour that
 * Request.GetStatusColor gives for 80, and its due date never turns red. Other statuses get the
 * default border colour, and their due date turns red once it has passed. The work order and
 * column are kept for NavigateClicked, which reloads it by id from the repository.
 */
using Prilatix;

using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.Services;
using Eto.Drawing;
using Eto.Forms;
using System;

namespace RenlaVio.v2.Views.ListRow
{
    public class WorkOrderListRow : ItemListRow1<WorkOrder>
    {
        private ListSectionColumn col;
        private WorkOrder item;
        private Services.INavigationService navigationService;

        public WorkOrderListRow()
        {
            navigationService = new Services.NavigationService();
        }

        public override void LoadData(WorkOrder item, ListSectionColumn col)
        {
            this.col = col;
            this.item = item;

            title.Text = item.number + ": " + item.name;
            description.Text = StringUtils.HtmlConvert(item.description).Trim().Trim('\n');

            company.Text = item.company_name;
            user.Text = item.solver_name;
            // The status name comes from WorkOrder.GetStatusName, not from the column's
            // dictionaries.
            status.Text = WorkOrder.GetStatusName(item.status_id);

            if (item.status_id != 8)
            {
                titleSubPanel.BackgroundColor = PrilatixColors.DefaultBorder;
            }
            else
            {
                titleSubPanel.BackgroundColor = Request.GetStatusColor(80);
            }

            // A default due date has year 1 and shows as blank.
            if (item.due_date.Year != 1)
            {
                datetime1.Text = DateTimeHelper.OnlyDate(item.due_date);
                datetime2.Text = DateTimeHelper.OnlyTime(item.due_date);
            }
            else
            {
                datetime1.Text = "";
                datetime2.Text = "";
            }
            // For example, a due date of yesterday with status 3 shows red, while the same date
            // with status 8 keeps the default colour.
            datetime1.TextColor = item.due_date < DateTime.Now && item.status_id != 8 ? Colors.Red : PrilatixColors.DefaultForeground;
            datetime2.TextColor = item.due_date < DateTime.Now && item.status_id != 8 ? Colors.Red : PrilatixColors.DefaultForeground;
        }

        protected override void NavigateClicked(object sender, Eto.Forms.MouseEventArgs e)
        {
            // The work order is reloaded by id at click time; if it isn't in the repository, the
            // click does nothing.
            WorkOrder workOrder = PrilatixRepository.GetItem<WorkOrder>(item.id);
            if (workOrder != null)
            {
                navigationService.OpenObject(workOrder, col.OpenModal);
            }
        }
    }
}
