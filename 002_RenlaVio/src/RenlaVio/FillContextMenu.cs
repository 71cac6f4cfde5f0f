/*
 * Builds and pops up a right-click menu for a fill: a disabled header with its number and
 * shortened description, then whatever MainListPanel.AddCopyBtn adds. The menu is shown only when
 * something besides the header was added; otherwise it is disposed unshown.
 */
using Prilatix;
using Eto.Forms;
using System;

namespace RenlaVio
{
    public static class FillContextMenu
    {
        public static void Show(BaseFill fill, Action refreshAction, Container container = null, object copyValue = null)
        {
            ContextMenu contextMenu = new ContextMenu();
            string description = fill.description;
            // The description must be non-null. A longer one, say 25 characters, keeps its first
            // 19 plus "..", so 21 in all.
            if (description.Length > 20)
            {
                description = description.Substring(0, 19) + "..";
            }
            Command cmdHeader = new Command((s, e) => { }) { MenuText = fill.num.ToString() + ": " + description, Enabled = false };
            contextMenu.Items.Add(cmdHeader);

            MainListPanel.AddCopyBtn(copyValue, contextMenu);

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
