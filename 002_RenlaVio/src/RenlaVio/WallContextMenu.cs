/*
 * Shows a right-click menu for a wall: a disabled header with the shortened title, then the copy
 * entry. If the current user has a WallUser row for this wall, a folder submenu is added too.
 * Picking a folder posts the assignment, mirrors it in the local row and refreshes on the UI
 * thread.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RenlaVio
{
    public static class WallContextMenu
    {
        public static void Show(Wall wall, Action refreshAction, Container container = null, object copyValue = null)
        {
            ContextMenu contextMenu = new ContextMenu();

            string title = wall.title;
            if (title.Length > 20)
            {
                title = title.Substring(0, 19) + "..";
            }
            Command cmdHeader = new Command((s, e) => { }) { MenuText = title, Enabled = false };
            contextMenu.Items.Add(cmdHeader);

            MainListPanel.AddCopyBtn(copyValue, contextMenu);

            // Looks up the row by wall id and current user id; with no match the folder submenu is
            // left out.
            WallUser wall_user = PrilatixRepository.Query<WallUser>("SELECT * FROM WallUser WHERE id_wall = ? AND id_user = ?", wall.id, PrilatixApp.Config.User.id).FirstOrDefault();
            if (wall_user != null)
            {
                var btnAssignFolder = new ButtonMenuItem
                {
                    Text = Language.Translate("prilatix_wall_asign_to_folder")
                };
                foreach (var item in PrilatixApp.Config.UserFolders)
                {
                    // The foreach variable is captured fresh on each iteration, so every command
                    // posts its own folder id. With no folders an empty submenu is still added.
                    Command cAsignFolder = new Command((s, e) =>
                    {
                        System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                            // These calls run off the UI thread. The post's result is ignored, so
                            // user_folder is updated either way.
                            ApiPortal.Post<object>("api/wall/assignfolder", new Dictionary<string, object> { { "wuid", wall_user.id }, { "folderId", item.id } });
                            wall_user.user_folder = item.id;
                            PrilatixRepository.SaveItem(wall_user, false);
                            Application.Instance.Invoke(() =>
                            {
                                refreshAction?.Invoke();
                            });
                        });
                    }) { MenuText = item.name };
                    btnAssignFolder.Items.Add(cAsignFolder);
                }

                contextMenu.Items.Add(btnAssignFolder);
            }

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
