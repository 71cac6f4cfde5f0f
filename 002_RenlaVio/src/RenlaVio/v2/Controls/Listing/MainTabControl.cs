using System;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.v2.ViewModels;
using RenlaVio.v2.ViewModels.Listing;

namespace RenlaVio.v2.Controls.Listing
{
    /// <summary>
    /// Tab bar of the main window. Its style places RefreshButton and AddButton in the bar:
    /// refresh reloads the listing of the selected tab, add opens the menu of new records.
    /// </summary>
    public class MainTabControl : TabControl
    {
        private MenuManager.MenuSection _selectedToolbarSection;

        public MainTabControl()
        {
            Style = "cdesk";
            RefreshButton = new RefreshButton { Size = new Size(20, 20) };
            AddButton = new AddTabButton { Cursor = Cursors.Pointer };
        }

        public RefreshButton RefreshButton { get; }

        public AddTabButton AddButton { get; }

        /// <summary>
        /// The section of the main toolbar that is selected; switching tabs selects the section
        /// of the new tab.
        /// </summary>
        public MenuManager.MenuSection SelectedToolbarSection
        {
            get => _selectedToolbarSection;
            set => _selectedToolbarSection = value;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            RefreshButton.MouseUp += RefreshButton_MouseUp;
            AddButton.MouseUp += AddButton_MouseUp;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            RefreshButton.MouseUp -= RefreshButton_MouseUp;
            AddButton.MouseUp -= AddButton_MouseUp;
            base.OnUnLoad(e);
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            if (SelectedPage is MainListPage page && DataContext is MainViewModel viewModel)
            {
                viewModel.SelectedToolbarSection = page.Section;
            }
        }

        private void AddButton_MouseUp(object sender, MouseEventArgs e)
        {
            if (DataContext is MainViewModel viewModel)
            {
                viewModel.ShowCreateMenu(AddButton, new PointF(0, AddButton.Height));
            }
        }

        private async void RefreshButton_MouseUp(object sender, MouseEventArgs e)
        {
            if (SelectedPage?.Content?.DataContext is ListingViewModel viewModel && !RefreshButton.IsLoading)
            {
                RefreshButton.IsLoading = true;
                try
                {
                    await viewModel.Refresh();
                }
                finally
                {
                    RefreshButton.IsLoading = false;
                }
            }
        }
    }
}
