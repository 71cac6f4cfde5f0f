/*
 * Builds a collapsible side panel with an expand button on top and a tab control below, both bound
 * to a ListingViewModel data context. Each time the data context changes, the tab pages are
 * rebuilt from that view model. Filter and settings tabs appear only when their lists are
 * non-empty, and two extra side pages are added for a CmdbListingViewModel depending on app config
 * flags. While the panel is loaded, each tab change updates the title text and, for the Cmdb view
 * model, sets the check-column flag.
 */
using System.Linq;
using RenlaVio.v2.Controls.Listing;
using RenlaVio.v2.ViewModels.Listing;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Views.Listing
{
    public class ToolPanelView : DynamicLayout
    {
        private const int VeltanorDiscussionWidth = 400;
        ToolPanelExpandButton expandBtn;
        private Label titleLbl;

        private TabControl tabControl;

        /// <summary>
        /// Left 10, top 15 padding for the expand-button row.
        /// </summary>
        private Padding TitlePadding = new Padding(10, 15, 0, 0);

        /// <summary>
        /// True only while the warehouse side page is the selected tab.
        /// </summary>
        public bool IsVeltanorWarehouseSelected => tabControl.SelectedPage != null && tabControl.SelectedPage is VeltanorWarehouseSidePage;

        public ToolPanelView()
        {
            InitLayout();
        }

        public void NavigateToVeltanorWarehouse()
        {
            // Finds nothing, and so does nothing, when InitPages did not add the warehouse page
            // because the view model is not a Cmdb listing or the config flag is off.
            var targetPage = tabControl?.Pages?.FirstOrDefault(arg => arg is VeltanorWarehouseSidePage);
            if (targetPage != null)
            {
                // Skips the assignment when that page is already selected.
                if (tabControl?.SelectedPage != targetPage)
                {
                    tabControl.SelectedPage = targetPage;
                }
            }
        }

        protected override void OnDataContextChanged(System.EventArgs e)
        {
            base.OnDataContextChanged(e);
            // Pages depend on the view model's type and lists, so they are rebuilt on every data
            // context change.
            InitPages();
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            // The handler is attached only while loaded and detached in OnUnLoad, so an unloaded
            // panel stops updating the title and the view model.
            tabControl.SelectedIndexChanged += TabControl_SelectedIndexChanged;
        }


        protected override void OnUnLoad(System.EventArgs e)
        {
            tabControl.SelectedIndexChanged -= TabControl_SelectedIndexChanged;
            base.OnUnLoad(e);
        }

        private void InitLayout()
        {
            titleLbl = new Label
            {
                Font = FormHelper.PoppinsSemiBold11,
                TextColor = PrilatixColors.Text1
            };

            expandBtn = new ToolPanelExpandButton { Width = 25, Height = 25 };

            // Two-way, so clicking the button writes ToolPanelExpanded back, and view model
            // changes expand or collapse the button.
            expandBtn.BindDataContext(c => c.IsExpanded, (ListingViewModel m) => m.ToolPanelExpanded, DualBindingMode.TwoWay);
            expandBtn.BindDataContext(c => c.ProgressBar.Value, (ListingViewModel m) => m.ProgressBarValue, DualBindingMode.TwoWay);

            tabControl = new TabControl
            {
                Style = "toolPanelView",
                BackgroundColor = Colors.Transparent,
                SelectedIndex = -1
            };

            // First row: a stretching space pushes the expand button to the right edge.
            BeginVertical(TitlePadding);
            BeginHorizontal();
            AddSpace(true);
            Add(expandBtn);
            EndHorizontal();

            EndVertical();

            BeginVertical(new Padding(0, 30, 0, 0));
            // The tab control sits 30 below that row and scales in both width and height.
            Add(tabControl, true, true);
            EndVertical();

            this.BindDataContext(c => c.Width, (ListingViewModel m) => m.ToolPanelWidth, DualBindingMode.TwoWay);
            titleLbl.BindDataContext(c => c.Visible, (ListingViewModel m) => m.ToolPanelExpanded);
            // Hides the tabs when the panel is collapsed, leaving only the expand button.
            tabControl.BindDataContext(c => c.Visible, (ListingViewModel m) => m.ToolPanelExpanded, DualBindingMode.TwoWay);
        }

        private void InitPages()
        {
            // Clears first so no pages survive from the previous view model; any other context
            // type leaves the panel empty.
            tabControl.Pages.Clear();
            titleLbl.Text = "";

            if (DataContext is ListingViewModel vm)
            {
                // A null list makes ?.Count > 0 false, so a null or empty list adds no tab.
                if (vm.FilterItems?.Count > 0)
                {
                    tabControl.Pages.Add(new FilterTabPage { Text = "Filter", Style = "toolPanelView" });
                }

                if (vm.SettingItems?.Count > 0)
                {
                    tabControl.Pages.Add(new SettingsTabPage { Text = Prilatix.Language.Translate("settings"), Style = "toolPanelView" });
                }

                // Each side page is added only for the Cmdb listing and only when its own config
                // switch is on, so either can appear without the other.
                if (vm is CmdbListingViewModel)
                {
                    if (Prilatix.PrilatixApp.Config.VeltanorWarehouse)
                    {
                        tabControl.Pages.Add(new VeltanorWarehouseSidePage() { Text = "Pridať doklad", Style = "toolPanelView" });
                    }

                    if (Prilatix.PrilatixApp.Config.VeltanorDiscussion)
                    {
                        tabControl.Pages.Add(new VeltanorDiscussionSidePage() { Text = Prilatix.Language.Translate("new_discussion"), Style = "toolPanelView" });
                    }
                }

                // Uses whatever page is selected after adding, and stays empty if none is
                // selected.
                titleLbl.Text = tabControl.SelectedPage?.Text;
            }
        }

        private void TabControl_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            titleLbl.Text = tabControl.SelectedPage?.Text;

            if (DataContext is CmdbListingViewModel vm)
            {
                // Recomputed on every selection change, so the check column is shown only while
                // the warehouse page is active.
                vm.VeltanorCheckColVisible = tabControl.SelectedPage is VeltanorWarehouseSidePage;
            }
        }
    }
}
