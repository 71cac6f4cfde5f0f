/*
 * Shows a right-click menu for a work order: a "WO-" numbered header, then the copy entry. If
 * fills are enabled and the user may create them, a command is added that opens a new fill panel
 * linked to the work order. The refresh follows the awaited modal navigation.
 */
using Prilatix;
using Eto.Forms;
using System;

namespace RenlaVio
{
    public static class WorkOrderContextMenu
    {
        public static void Show(WorkOrder workOrder, Action refreshAction, Container container = null, object copyValue = null)
        {
            ContextMenu contextMenu = new ContextMenu();

            NavigationService navigationService = new NavigationService();

            string name = workOrder.name;
            if (name.Length > 20)
            {
                name = name.Substring(0, 19) + "..";
            }
            Command cmdHeader = new Command((s, e) => { }) { MenuText = "WO-"+ workOrder.number + ": " + name, Enabled = false };
            contextMenu.Items.Add(cmdHeader);

            MainListPanel.AddCopyBtn(copyValue, contextMenu);

            if (PrilatixApp.Config.GlobalSettings.fill != null
                && PrilatixApp.Config.GlobalSettings.fill.enabled
                && Acl.Access(Acl.Modules.fulfillment_record_general, Acl.Action.Create))
            {
                Command c = new Command(async (s, e) =>
                {
                    // The work order supplies no company id, so the parent request is read from
                    // the local repository by request_id. If that request is missing, the command
                    // returns without opening a panel or refreshing.
                    Request requestWo = PrilatixRepository.GetItem<Request>(workOrder.request_id);
                    if (requestWo == null)
                    {
                        return;
                    }
                    FillDetailPanel panel = new FillDetailPanel(-1, (int)Prilatix.FillLink.WorkOrder, workOrder.id, requestWo.id_company);
                    await navigationService.NavigateToObjectModal(panel);
                    refreshAction?.Invoke();
                }) { MenuText = Language.Translate("req_fulfillments_newFulfillment") };
                contextMenu.Items.Add(c);
            }

            // With only the header present, the menu is disposed without being shown.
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
