using System;
using System.Linq;
using Prilatix;
using RenlaVio.v2.Services;
using RenlaVio.v2.ViewModels;

namespace RenlaVio.v2.Controls.Listing
{
    /// <summary>
    /// Main toolbar button of a menu section. A click brings the section's tab to the front,
    /// opening it first when it is not open yet, and makes it the selected toolbar section.
    /// </summary>
    public class ToolbarButton : ButtonToolItem
    {
        private MenuManager.MenuSection selectedToolbarSection;
        private readonly Services.INavigationService navigationService;

        public MenuManager.MenuSection Section { get; }

        /// <summary>
        /// The section selected in the main window; the button shows itself selected while it is
        /// its own section.
        /// </summary>
        public MenuManager.MenuSection SelectedToolbarSection
        {
            get => selectedToolbarSection;
            set
            {
                selectedToolbarSection = value;
                SetSelected(value != null && value.Id == Section.Id);
            }
        }

        public ToolbarButton(MenuManager.MenuSection section)
        {
            Section = section;
            navigationService = new Services.NavigationService();
            Text = section.Title;
            ToolTip = section.Title;
            SetSelected(false);
            Click += ToolbarButton_Click;
        }

        private async void ToolbarButton_Click(object sender, EventArgs e)
        {
            var main = PrilatixApplication.PrilatixInstance.Main;
            var page = main?.TabControl.Pages.OfType<MainListPage>().FirstOrDefault(arg => arg.Section.Id == Section.Id);
            if (page != null)
            {
                main.TabControl.SelectedPage = page;
            }
            else
            {
                await navigationService.OpenModule((MenuManager.Section)Section.Id);
            }

            if (DataContext is MainViewModel viewModel)
            {
                viewModel.SelectedToolbarSection = Section;
            }
        }

        private void SetSelected(bool selected)
        {
            Style = selected ? "cdesk selected" : "cdesk unselected";
            var image = selected ? Section.ToolbarImage2 : Section.ToolbarImage1;
            if (!string.IsNullOrEmpty(image))
            {
                Image = ResourcesManager.GetImage(image);
            }
        }
    }
}
