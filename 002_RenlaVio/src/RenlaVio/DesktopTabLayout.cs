/*
 * Restores the stored tabs of the main form and keeps the choice of tab saved. The constructor
 * rebuilds one page per stored entry and only then subscribes to selection changes, so the rebuild
 * neither saves settings nor builds sections. Any later selection saves the settings and lets the
 * chosen page build its section.
 */
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using System;

namespace RenlaVio
{
    /// <summary>
    /// Tabs of the main form, one section in each. The stored tabs are reopened empty and each
    /// builds its section the first time it is chosen.
    /// </summary>
    public class DesktopTabLayout : CdeskTabLayout
    {
        protected override int SettingsId => (int)DbSetting.Id.GlobalCdeskDesktopTabs;

        public DesktopTabLayout(DesktoStackTab customTabsLayout) : base(customTabsLayout)
        {
            PrilatixDesktopPage selected = null;
            foreach (var item in LoadSettings())
            {
                var page = new PrilatixDesktopPage(this) { TabSettings = item };
                page.SetTitle(item.title);
                page.SetIcon(item.iconPath);
                // Inserting at Pages.Count - 1 keeps the page that was last before the rebuild at
                // the end.
                InsertTab(Pages.Count - 1, page);
                if (item.selected)
                    selected = page;
            }
            SelectedIndexChanged += DesktopTabLayout_SelectedIndexChanged;
            Inited = true;
            // With no stored selection, the first page is chosen only when some other page exists
            // besides the last one.
            if (selected != null)
                SelectedPage = selected;
            else if (Pages.Count > 1)
                SelectedIndex = 0;
        }

        private async void DesktopTabLayout_SelectedIndexChanged(object sender, EventArgs e)
        {
            HighlightPage();
            if (SelectedPage is PrilatixDesktopPage page)
            {
                SaveSettings();
                await page.InitAsync();
            }
        }

        protected override void AddNewPage()
        {
            var page = new PrilatixDesktopPage(this, NavigationService.CreateSectionPanel(MenuManager.DefaultSection));
            InsertTab(Pages.Count - 1, page);
            SelectedPage = page;
        }
    }
}
