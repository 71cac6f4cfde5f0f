/*
 * Shows a context menu for a contract. It holds a disabled header with its text, the copy entry
 * from MainListPanel.AddCopyBtn, and up to two create entries. Each create entry is added only
 * when its module section exists and is enabled and Acl grants Create. Both open a detail panel
 * modally through the one NavigationService made for this call, then run refreshAction.
 */
using Prilatix;
using Eto.Forms;
using System;

namespace RenlaVio
{
    public static class ContractContextMenu
    {
        /// <summary>
        /// Menu of a contract: copying the clicked value, and a new task or fulfilment linked to
        /// the contract where the module is enabled and the user may create one.
        /// </summary>
        public static void Show(Contract contract, Action refreshAction, Container container = null, object copyValue = null)
        {
            ContextMenu contextMenu = new ContextMenu();

            NavigationService navigationService = new NavigationService();

            string title = contract.Text ?? "";
            if (title.Length > 20)
            {
                // A 30-character title becomes its first 19 characters plus "..".
                title = title.Substring(0, 19) + "..";
            }
            Command cmdHeader = new Command((s, e) => { }) { MenuText = title, Enabled = false };
            contextMenu.Items.Add(cmdHeader);

            MainListPanel.AddCopyBtn(copyValue, contextMenu);

            // The null check on the task section comes first, so reading enabled never meets a
            // null section.
            if (PrilatixApp.Config.GlobalSettings.task != null
                && PrilatixApp.Config.GlobalSettings.task.enabled
                && Acl.Access(Acl.Modules.task_record, Acl.Action.Create))
            {
                Command c = new Command(async (s, e) =>
                {
                    TaskDetailPanel panel = new TaskDetailPanel(-1, TaskDetailPanel.TaskLink.Contract, contract.id);
                    await navigationService.NavigateToObjectModal(panel);
                    refreshAction?.Invoke();
                }) { MenuText = Language.Translate("task_new_task") };
                contextMenu.Items.Add(c);
            }

            if (PrilatixApp.Config.GlobalSettings.fill != null
                && PrilatixApp.Config.GlobalSettings.fill.enabled
                && Acl.Access(Acl.Modules.fulfillment_record_general, Acl.Action.Create))
            {
                Command c = new Command(async (s, e) =>
                {
                    // The fulfilment is linked by FillLink.Contract to contract.id and is also
                    // given the contract's id_company.
                    FillDetailPanel panel = new FillDetailPanel(-1, (int)Prilatix.FillLink.Contract, contract.id, contract.id_company);
                    await navigationService.NavigateToObjectModal(panel);
                    // Runs only after the awaited modal navigation finishes, so the caller's
                    // reload sees the new fulfilment panel's outcome.
                    refreshAction?.Invoke();
                }) { MenuText = Language.Translate("req_fulfillments_newFulfillment") };
                contextMenu.Items.Add(c);
            }

            // Only the header means no usable entry, so the menu is disposed instead of shown.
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
