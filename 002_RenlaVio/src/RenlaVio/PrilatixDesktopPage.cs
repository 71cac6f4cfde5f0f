/*
 * Shows a native section panel as a tab page instead of a web view. SetContent swaps in a panel,
 * disposes the old one, copies the section's identity, title and icon into TabSettings, and saves
 * the layout's settings. InitAsync builds a panel from the saved section when the page has no
 * content yet, runs the panel's own initialization, and marks that section as selected in the main
 * form, all on the UI thread.
 */
using Prilatix;
using static Prilatix.MenuManager;
using Eto.Forms;
using System;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio
{
    public class PrilatixDesktopPage : CdeskPage
    {
        private PrilatixForm MainForm => PrilatixApplication.PrilatixInstance.Form;

        public PrilatixDesktopPage(CdeskTabLayout _cdeskTabLayout) : base(_cdeskTabLayout)
        {
            Style = "unified";
            _index = (_cdeskTabLayout.Pages.Count - 1);
        }

        public PrilatixDesktopPage(CdeskTabLayout _cdeskTabLayout, Panel sectionPanel) : base(_cdeskTabLayout)
        {
            Style = "unified";
            _index = (_cdeskTabLayout.Pages.Count - 1);
            SetContent(sectionPanel);
        }

        /// <summary>
        /// InvokeAsync&lt;Task&gt; returns a task whose result is the async lambda's task. The
        /// first await gets that inner task and the second waits for it, so section initialization
        /// has finished when InitAsync completes.
        /// </summary>
        public async Task InitAsync()
        {
            await await Application.Instance.InvokeAsync<Task>(async () =>
            {
                if (Content == null)
                {
                    Content = NavigationService.CreateSectionPanel((Section)TabSettings.section, 0);
                }

                if (Content is ISectionActions section)
                {
                    await section.InitAsync();
                }

                MainForm.SelectedSection = (Section)TabSettings.section;
                MainForm?.HighlightSelectedSection();
            });
        }

        public void SetContent(Panel sectionPanel)
        {
            // The previous panel is detached and disposed before it is replaced.
            if (Content != null && Content is Panel oldPanel)
            {
                FormHelper.DetachAndDispose(oldPanel);
            }

            Content = sectionPanel;

            if (sectionPanel is ISectionActions sectionActions)
            {
                sectionActions.CloseDetail();
                // Ids of 0 or below are stored as -1. The title is taken from the section only
                // when id is exactly 0; for example, id 0 gives itemId -1 and the section's Title.
                TabSettings.itemId = sectionActions.id <= 0 ? -1 : sectionActions.id;
                TabSettings.section = (int)sectionActions.SectionId;
                TabSettings.iconPath = sectionActions.TabIconPath;
                sectionActions.PrilatixDesktopPage = this;

                if (sectionActions.id == 0)
                {
                    TabSettings.title = sectionActions.Title;
                }
            }

            // Checked after the ISectionActions block, so for a calendar these values override
            // whatever that block wrote.
            if (sectionPanel is SectionCalendar sectionCalendar)
            {
                TabSettings.section = 6;
                TabSettings.itemId = 0;
                TabSettings.iconPath = sectionCalendar.TabIconPath;
                TabSettings.title = Language.Translate("cdesk_calendar_lbl");
            }

            if (sectionPanel is SectionWeb sectionWeb)
            {
                TabSettings.section = (int)sectionWeb.section;
                TabSettings.itemId = 0;
                TabSettings.iconPath = sectionWeb.TabIconPath;
                TabSettings.title = sectionWeb.Title;
            }

            SetTitle(TabSettings.title);
            // A missing or invalid icon resource is ignored, and the icon keeps its previous
            // image.
            try
            {
                Icon.Image = Eto.Drawing.Bitmap.FromResource(TabSettings.iconPath);
            }
            catch
            {
            }

            // Settings are saved after every content change, so the saved tab state follows the
            // panel currently shown.
            cdeskTabLayout.SaveSettings();
        }
    }
}
