/*
 * Builds a new context menu for a company on each call. It holds a disabled header with the
 * company's name, the copy entry that MainListPanel.AddCopyBtn may add, and a new-task entry shown
 * only when tasks are configured and enabled and Acl grants Create. The menu opens only when
 * something besides the header was added; otherwise it is disposed.
 */
using Prilatix;
using Eto.Forms;
using System;

namespace RenlaVio
{
    public static class CompanyContextMenu
    {
        /// <summary>
        /// Menu of a company: copying the clicked value, and a new task linked to the company where
        /// tasks are enabled and the user may create one.
        /// </summary>
        public static void Show(Company company, Action refreshAction, Container container = null, object copyValue = null)
        {
            ContextMenu contextMenu = new ContextMenu();

            NavigationService navigationService = new NavigationService();

            string name = company.name ?? "";
            if (name.Length > 20)
            {
                // Names over 20 characters are cut to 19 plus "..", so a 25-character name becomes
                // 21 characters; a null name gives an empty header.
                name = name.Substring(0, 19) + "..";
            }
            Command cmdHeader = new Command((s, e) => { }) { MenuText = name, Enabled = false };
            contextMenu.Items.Add(cmdHeader);

            MainListPanel.AddCopyBtn(copyValue, contextMenu);

            if (PrilatixApp.Config.GlobalSettings.task != null
                && PrilatixApp.Config.GlobalSettings.task.enabled
                && Acl.Access(Acl.Modules.task_record, Acl.Action.Create))
            {
                Command c = new Command(async (s, e) =>
                {
                    TaskDetailPanel panel = new TaskDetailPanel(-1, TaskDetailPanel.TaskLink.Company, company.id);
                    await navigationService.NavigateToObjectModal(panel);
                    // refreshAction runs only after the awaited modal navigation finishes, so the
                    // caller reloads after the task panel is done.
                    refreshAction?.Invoke();
                }) { MenuText = Language.Translate("task_new_task") };
                contextMenu.Items.Add(c);
            }

            // A count above 1 means at least one entry besides the header exists.
            if (contextMenu.Items.Count > 1)
            {
                contextMenu.Show();
            }
            else
            {
                contextMenu.Dispose();
            }
        }
    }
}
