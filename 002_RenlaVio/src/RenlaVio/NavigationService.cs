/*
 * Turns a menu section into the panel that shows it and places that panel in the main form.
 * CreateSectionPanel is the single factory. NavigateToSection calls it either to fill an existing
 * tab that has no content yet or to build a panel for a new page. The modal helpers open separate
 * forms around a detail panel or a web section. NavigateToObject and NavigateToSectionModal only
 * throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using Eto.Forms;
using MenuManager = Prilatix.MenuManager;

namespace RenlaVio
{
    public class NavigationService : INavigationService
    {
        /// <summary>
        /// Maps each section to a new panel and passes id and keyValues to the sections that take
        /// them; ReqCatalog, Calendar and MsgProccesing ignore both. A section without a case falls
        /// to default, so the caller gets null rather than an exception.
        /// </summary>
        public static Panel CreateSectionPanel(MenuManager.Section section, int id = 0, Dictionary<string, object> keyValues = null)
        {
            switch (section)
            {
                case MenuManager.Section.Request:
                    return new SectionRequest(id, keyValues);

                case MenuManager.Section.ReqCatalog:
                    return new SectionRequestCatalog();

                case MenuManager.Section.Task:
                    return new SectionTask(id, keyValues);

                case MenuManager.Section.Customer:
                    return new SectionCompany(id, keyValues);

                case MenuManager.Section.Fulfillment:
                    return new SectionFulfillment(id, keyValues);

                case MenuManager.Section.Contract:
                    return new SectionContract(id, keyValues);

                case MenuManager.Section.WorkOrder:
                    return new SectionWorkOrder(id, keyValues);

                case MenuManager.Section.Contact:
                    return new SectionContact(id, keyValues);

                case MenuManager.Section.CmdbCi:
                    return new SectionCmdbCI(id, keyValues);

                case MenuManager.Section.Discussion:
                    return new SectionDiscussion(id, keyValues);

                case MenuManager.Section.Noticeboard:
                    return new SectionWall(id, keyValues);

                case MenuManager.Section.Announcements:
                    return new SectionAnnouncement(id, keyValues);

                case MenuManager.Section.Approvals:
                    return new SectionApproval(id, keyValues);

                // Connectivity is checked at call time: with internet access the web calendar is
                // shown, otherwise the local SectionCalendar panel.
                case MenuManager.Section.Calendar:
                    {
                        if (Prilatix.InternetAccess.HasInternetAccess)
                        {
                            return new SectionWeb(section);
                        }
                        else
                        {
                            return new SectionCalendar();
                        }
                    }

                case MenuManager.Section.MsgProccesing:
                    return new SectionWeb(section);

                default:
                    break;
            }
            return null;
        }

        public Task NavigateToObject(MenuManager.Section section)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Show returns without waiting for the form to close, so the task completes as soon as the
        /// form opens.
        /// </summary>
        public async Task NavigateToObjectModal<T>(MainDetailPanel<T> detailPanel) where T : class, IDatabaseObject, IOfflineObject, new()
        {
            // show dialog
            new FormObjectModal<T>(detailPanel) { ShowInTaskbar = true }.Show();
            return;
        }

        public async Task NavigateToSection(MenuManager.Section section, bool forceNewTab = false, int id = 0, Dictionary<string, object> keyValues = null)
        {
            // Without a main form nothing happens, not even panel creation.
            if (PrilatixForm.Main == null)
            {
                return;
            }
            if (!PrilatixForm.Main.Visible)
            {
                PrilatixForm.Main.Show();
            }
            // Unless a new tab is forced, an existing tab for the section is reused, so a repeated
            // call selects it instead of adding another.
            if (!forceNewTab)
            {
                var SectionTab = PrilatixForm.Main.FindSection(section);
                if (SectionTab != null)
                {
                    // A tab can exist before its panel is built. A failure is logged and
                    // swallowed, which leaves Content null so a later call tries again.
                    if (SectionTab.Content == null)
                    {

                        try
                        {
                            SectionTab.Content = CreateSectionPanel(section, id, keyValues);
                        }
                        catch (Exception e)
                        {
                            PrilatixLogger.Log("", e);
                        }
                    }
                    else
                    {
                        // A negative id such as -1 asks the existing panel to start a new item
                        // through ISectionActions; ids of 0 or above leave it unchanged.
                        if (id < 0)
                        {
                            if (SectionTab.Content is ISectionActions actions)
                            {
                                actions.AddNewItem();
                            }
                        }
                    }
                    PrilatixForm.Main.SetContentPage(SectionTab);
                    return;
                }
            }
            Panel sectionPanel = null;
            // Invoke runs the delegate on the UI thread and blocks until it finishes, so
            // sectionPanel is set before the next line uses it.
            Application.Instance.Invoke(() => {
                sectionPanel = CreateSectionPanel(section, id, keyValues);
            });
            PrilatixForm.Main.SetContentPage(sectionPanel);
        }

        public Task NavigateToSectionModal(MenuManager.Section section)
        {
            throw new NotSupportedException();
        }

        public async Task NavigateToWebModal(SectionWeb sectionWeb, string title = "")
        {
            // show web dialog
            new FormWebModal(sectionWeb, title).Show();
            return;
        }
    }
}
