/*
 * Shows a context menu for a contact: a disabled header with its text, cut to 19 characters plus
 * ".." when longer than 20, and the copy entry that MainListPanel.AddCopyBtn may add.
 */
using Prilatix;
using Eto.Forms;
using System;

namespace RenlaVio
{
    public static class ContactContextMenu
    {
        /// <summary>
        /// Menu of a contact: the contact as a header and copying the clicked value.
        /// </summary>
        public static void Show(Contact contact, Action refreshAction, Container container = null, object copyValue = null)
        {
            ContextMenu contextMenu = new ContextMenu();

            string name = contact.Text ?? "";
            if (name.Length > 20)
            {
                name = name.Substring(0, 19) + "..";
            }
            Command cmdHeader = new Command((s, e) => { }) { MenuText = name, Enabled = false };
            contextMenu.Items.Add(cmdHeader);

            MainListPanel.AddCopyBtn(copyValue, contextMenu);

            // With only the header, the menu would offer nothing, so it is disposed without being
            // shown.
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
