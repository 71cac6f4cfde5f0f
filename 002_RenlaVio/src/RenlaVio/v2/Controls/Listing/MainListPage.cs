/*
 * Builds the content of a main menu tab from its section. The section's Id is cast to the Section
 * enum, and CreateContent picks the matching control. For list sections, CreateListing pairs a new
 * listing view model, built around its manager, with a listing model. It attaches the view model
 * to a ListingView and starts loading without waiting for it.
 */
using Eto.Forms;
using Prilatix;
using RenlaVio.v2.Models;
using RenlaVio.v2.ViewModels.Listing;
using RenlaVio.v2.Views.Listing;

namespace RenlaVio.v2.Controls.Listing
{
    /// <summary>
    /// Tab of a main menu section. List sections get a listing with the section's view model and
    /// list model; the calendar and message processing show the portal page, and the warehouse
    /// shows the warehouse application.
    /// </summary>
    public class MainListPage : MainTabPage
    {
        public MenuManager.MenuSection Section { get; }

        /// <summary>
        /// Section is kept so that MainTabControl and ToolbarButton can match this tab to its menu
        /// section by Id.
        /// </summary>
        public MainListPage(MenuManager.MenuSection section)
        {
            Section = section;
            Text = section.Title;
            // An Id that matches none of the cases in CreateContent leaves the tab with null
            // Content.
            Content = CreateContent((MenuManager.Section)section.Id);
        }

        private static Control CreateContent(MenuManager.Section section)
        {
            switch (section)
            {
                // Every list section follows the same pattern: a view model around that section's
                // Main…Manager, plus that section's listing model. Each call builds new instances,
                // so every tab gets its own.
                case MenuManager.Section.Request:
                    return CreateListing(new RequestListingViewModel(new MainRequestManager()), new RequestListing());
                case MenuManager.Section.Task:
                    return CreateListing(new TaskListingViewModel(new MainTaskManager()), new TaskListing());
                case MenuManager.Section.Customer:
                    return CreateListing(new CompanyListingViewModel(new MainCompanyManager()), new CompanyListing());
                case MenuManager.Section.Contact:
                    return CreateListing(new ContactListingViewModel(new MainContactManager()), new ContactListing());
                case MenuManager.Section.Contract:
                    return CreateListing(new ContractListingViewModel(new MainContractManager()), new ContractListing());
                case MenuManager.Section.Fulfillment:
                    return CreateListing(new FillListingViewModel(new MainFillManager()), new FillListing());
                case MenuManager.Section.WorkOrder:
                    return CreateListing(new WorkOrderListingViewModel(new MainWorkOrderManager()), new WorkOrderListing());
                case MenuManager.Section.Noticeboard:
                    return CreateListing(new WallListingViewModel(new MainWallManager()), new WallListing());
                case MenuManager.Section.Announcements:
                    return CreateListing(new AnnouncementListingViewModel(new MainAnnouncementManager()), new AnnouncementListing());
                case MenuManager.Section.CmdbCi:
                    return CreateListing(new CmdbListingViewModel(new MainCmdbCiManager()), new CmdbListing());
                case MenuManager.Section.Discussion:
                    return CreateListing(new DiscussionListingViewModel(new MainDiscussionManager()), new DiscussionListing());
                case MenuManager.Section.Approvals:
                    return CreateListing(new ApprovalListingViewModel(new MainApprovalManager()), new ApprovalListing());
                case MenuManager.Section.Offer:
                    return CreateListing(new OfferListingViewModel(new MainOfferManager()), new OfferListing());
                // Calendar and message processing share one portal view, which is given the
                // section it shows.
                case MenuManager.Section.Calendar:
                case MenuManager.Section.MsgProccesing:
                    return new ListingPortalView(section);
                case MenuManager.Section.VeltanorWarehouse:
                    return new VeltanorWarehouseMainView();
            }
            return null;
        }

        /// <summary>
        /// The view gets its view model first, so it is bound when the model starts loading.
        /// </summary>
        private static Control CreateListing(ListingViewModel viewModel, IListingModel model)
        {
            var view = new ListingView { DataContext = viewModel };
            // The returned task is discarded rather than awaited, so the tab is returned at once
            // and fills in as loading progresses.
            _ = viewModel.InitializeAsync(model);
            return view;
        }
    }
}
