/*
 * Pops up a right-click menu for a task. Its disabled header is "T-" plus the task number and
 * name, with the name cut to 19 characters plus ".." when longer than 20. Whatever
 * MainListPanel.AddCopyBtn adds follows the header.
 */
using Prilatix;
using Eto.Forms;
using System;
using System.Threading.Tasks;

namespace RenlaVio
{
    public static class TaskContextMenu
    {
        public static void Show(Prilatix.Task task, Action refreshAction, Container container = null, object copyValue = null)
        {
            ContextMenu contextMenu = new ContextMenu();

            string description = task.name;
            if (description.Length > 20)
            {
                description = description.Substring(0, 19) + "..";
            }
            Command cmdHeader = new Command((s, e) => { }) { MenuText = "T-" + task.num.ToString() + ": " + description, Enabled = false };
            contextMenu.Items.Add(cmdHeader);

            MainListPanel.AddCopyBtn(copyValue, contextMenu);

            // When nothing follows the header, the menu is disposed instead of shown.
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
