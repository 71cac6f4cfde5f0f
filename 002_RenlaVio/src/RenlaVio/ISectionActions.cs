/*
 * Section tab contract: it carries identity through id, SectionId and SyncKey, a tab title and
 * icon, and detail state. Its actions add, open, refresh, collapse or close items, and InitAsync
 * is its only awaitable step.
 */
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenlaVio
{
    public interface ISectionActions
    {
        PrilatixDesktopPage PrilatixDesktopPage { get; set; }

        Action CloseAction { get; }

        bool ForceCloseTab { get; set; }

        int id { get; set; }

        bool IsDetailClosed { get; }

        bool IsNew { get; }

        Prilatix.MenuManager.Section SectionId { get; }

        string SelectedTab { get; set; }

        string SyncKey { get; }

        string TabIconPath { get; }

        string Title { get; }

        void AddNewItem();

        void CloseDetail();

        void CollapseDetail();

        Task InitAsync();

        string InitTitle();

        void OnKeyDown(object sender, KeyEventArgs e);

        /// <summary>
        /// keyValues carries extra named values along with the id of the item to open.
        /// </summary>
        void OpenItem(int id, Dictionary<string, object> keyValues);

        void Refresh();

        void RefreshDetailLists();

        bool ToggleFullscreen();
    }
}
