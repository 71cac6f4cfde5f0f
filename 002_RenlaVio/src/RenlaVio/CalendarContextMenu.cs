/*
 * Builds a right-click menu for one calendar day and shows it only when it offers an action. It
 * holds a disabled date header, plus a "new task" entry when tasks are enabled and the user may
 * create them. That entry opens a modal task detail spanning the chosen day, then calls
 * refreshAction.
 */
using Prilatix;
using Eto.Forms;
using System;

namespace RenlaVio
{
    public static class CalendarContextMenu
    {
        /// <summary>
        /// Menu of a calendar day: a new task that starts and ends on that day, where tasks are
        /// enabled and the user may create one.
        /// </summary>
        public static void Show(DateTime dateTime, Action refreshAction, Container container = null)
        {
            ContextMenu contextMenu = new ContextMenu();

            NavigationService navigationService = new NavigationService();

            // Disabled, so it only labels the menu with the day and does nothing when clicked.
            Command cmdHeader = new Command((s, e) => { }) { MenuText = DateTimeHelper.OnlyDate(dateTime), Enabled = false };
            contextMenu.Items.Add(cmdHeader);

            if (PrilatixApp.Config.GlobalSettings.task != null
                && PrilatixApp.Config.GlobalSettings.task.enabled
                && Acl.Access(Acl.Modules.task_record, Acl.Action.Create))
            {
                Command c = new Command(async (s, e) =>
                {
                    TaskDetailPanel panel = new TaskDetailPanel(-1);
                    panel.Object.valid_from = dateTime;
                    panel.Object.valid_to = dateTime;
                    // The refresh waits for this await, so it runs only after the modal navigation
                    // completes.
                    await navigationService.NavigateToObjectModal(panel);
                    refreshAction?.Invoke();
                }) { MenuText = Language.Translate("task_new_task") };
                contextMenu.Items.Add(c);
            }

            // The header is always the first item, so a count of 1 means no action was added; such
            // a menu is disposed instead of shown.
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
