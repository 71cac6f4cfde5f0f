/*
 * Maps a listing or detail view model, by its runtime type, to a new matching view, detail view
 * model or minimized panel. Type tests run top to bottom and the first match wins, so a subclass
 * must be tested before its base. CreateDetailView and CreateDetailViewModel return null for
 * unmatched types, and CreateDetailViewModel handles only requests. Both minimized-panel methods
 * fall back to a plain MinimizedPanel.
 */
using RenlaVio.v2.ViewModels.Detail;
using RenlaVio.v2.Views.Detail;
using RenlaVio.v2.ViewModels.Listing;
using RenlaVio.v2.Views.Minimized;

namespace RenlaVio.v2.ViewModels
{
    public static class ViewModelHelper
    {

        /// <summary>
        /// Returns null when the listing view model matches none of the twelve types, so callers
        /// must check the result.
        /// </summary>
        public static DetailView CreateDetailView(this ListingViewModel listtingViewModel)
        {
            if (listtingViewModel is RequestListingViewModel) return new RequestDetailView(true);
            if (listtingViewModel is CmdbListingViewModel) return new CmdbCiDetailView(true);
            if (listtingViewModel is FillListingViewModel) return new FillDetailView(true);
            if (listtingViewModel is TaskListingViewModel) return new TaskDetailView(true);
            if (listtingViewModel is WorkOrderListingViewModel) return new WorkOrderDetailView(true);
            if (listtingViewModel is ApprovalListingViewModel) return new ApprovalDetailView(true);
            if (listtingViewModel is CompanyListingViewModel) return new CompanyDetailView(true);
            if (listtingViewModel is ContractListingViewModel) return new ContractDetailView(true);
            if (listtingViewModel is AnnouncementListingViewModel) return new AnnouncementDetailView(true);
            if (listtingViewModel is WallListingViewModel) return new WallDetailView(true);
            if (listtingViewModel is DiscussionListingViewModel) return new DiscussionDetailView(true);
            if (listtingViewModel is ContactListingViewModel) return new ContactDetailView(true); 
            return null;
        }

        /// <summary>
        /// Any listing other than a request listing yields null.
        /// </summary>
        public static DetailViewModel CreateDetailViewModel(this ListingViewModel listtingViewModel)
        {
            if (listtingViewModel is RequestListingViewModel) return new RequestDetailViewModel(true);
            return null;
        }

        /// <summary>
        /// Only request, discussion, task and work order listings get a specific panel. The panel
        /// is returned with no DataContext set.
        /// </summary>
        public static MinimizedPanel CreateMimimizedView(this ListingViewModel listtingViewModel)
        {
            if (listtingViewModel is RequestListingViewModel) return new RequestMinimizedPanel();
            if (listtingViewModel is DiscussionListingViewModel) return new DiscussionMinimizedPanel();
            if (listtingViewModel is TaskListingViewModel) return new TaskMinimizedPanel();
            if (listtingViewModel is WorkOrderListingViewModel) return new WorkOrderMinimizedPanel();
            return new MinimizedPanel();
        }

        /// <summary>
        /// Unlike the listing overload, this sets DataContext to the given view model so the panel
        /// binds to it. Types other than the four specific ones get a plain panel.
        /// </summary>
        public static MinimizedPanel CreateMimimizedView(this DetailViewModel detailViewModel)
        {
            if (detailViewModel is RequestDetailViewModel) return new RequestMinimizedPanel() { DataContext = detailViewModel };
            if (detailViewModel is DiscussionDetailViewModel) return new DiscussionMinimizedPanel() { DataContext = detailViewModel };
            if (detailViewModel is TaskDetailViewModel) return new TaskMinimizedPanel() { DataContext = detailViewModel };
            if (detailViewModel is WorkOrderDetailViewModel) return new WorkOrderMinimizedPanel() { DataContext = detailViewModel };
            return new MinimizedPanel() { DataContext = detailViewModel };
        }
    }
}
