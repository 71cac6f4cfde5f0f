/*
 * Fills one row of a task list and opens the task when the row's navigate action fires. LoadData
 * takes the status text and an action code from the column's dictionaries, keyed by task status.
 * It colours the title strip from that code and turns the valid-from and valid-to dates red once
 * they have passed while the code is below 80. The task and column are kept for NavigateClicked,
 * which reloads the task by id from the repository.
 */
using Prilatix;

using RenlaVio.v2.Controls.Detail;
using RenlaVio.v2.Services;
using Eto.Drawing;
using System;

namespace RenlaVio.v2.Views.ListRow
{
    public class TaskListRow : ItemListRow1<Task>
    {
        private ListSectionColumn col;
        private Task item;
        private Services.INavigationService navigationService;

        public TaskListRow()
        {
            navigationService = new Services.NavigationService();
        }

        public override void LoadData(Task item, ListSectionColumn col)
        {
            this.item = item;
            this.col = col;

            leftPanel.BackgroundColor = PrilatixColors.DiscussionBlue;

            // It stays 0 when the action-code lookup fails, and since 0 is below 80, past dates
            // still turn red in that case.
            int status = 0;
            title.Text = item.Text;
            try
            {
                this.status.Text = col.TaskStatusesDictionary[item.status];
            }
            catch
            {
                this.status.Text = "";
            }

            // A missing status key makes the title strip transparent, and the status text colour
            // is then picked against that transparent background.
            try
            {
                status = col.TaskStatusesActionCodeDictionary[item.status];
                titleSubPanel.BackgroundColor = Request.GetStatusColor(status);
            }
            catch
            {
                titleSubPanel.BackgroundColor = Colors.Transparent;
            }
            this.status.TextColor = GetForeground(titleSubPanel.BackgroundColor);
            // The HTML description is converted to text, then trimmed of whitespace and leading or
            // trailing newlines.
            description.Text = StringUtils.HtmlConvert(item.description).Trim().Trim('\n');
            // A default DateTime has year 1 and shows as blank.
            datetime1.Text = item.valid_from.Year != 1 ? DateTimeHelper.DateWithTime(item.valid_from) : "";
            datetime2.Text = item.valid_to.Year != 1 ? DateTimeHelper.DateWithTime(item.valid_to) : "";
            datetime1.TextColor = item.valid_from < DateTime.Now && status < 80 ? Colors.Red : PrilatixColors.DefaultForeground;
            datetime2.TextColor = item.valid_to < DateTime.Now && status < 80 ? Colors.Red : PrilatixColors.DefaultForeground;
            company.Text = item.link_company_name;
            user.Text = item.user_name;
        }

        protected override void NavigateClicked(object sender, Eto.Forms.MouseEventArgs e)
        {
            // The task is reloaded by id at click time; nothing opens if it isn't in the
            // repository.
            Task task = PrilatixRepository.GetItem<Task>(item.id);
            if (task != null)
            {
                navigationService.OpenObject(task, col.OpenModal);
            }
        }
    }
}
