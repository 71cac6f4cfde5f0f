/*
 * Drives the wall listing with two filter groups. Scope segments are keyed by the strings
 * "received", "sent" and "unassigned"; folder segments are keyed by int, with 0 for all folders
 * followed by one per configured user folder. Building the filters reads the selected scope and
 * the last chosen folder back from stored DbSetting rows. Choosing a folder stores it, resets
 * paging on the shared MainWallManager and refreshes. SetCounts fetches per-scope counts from the
 * same manager and appends them to the scope titles, and new walls are created and saved locally
 * through the wall service.
 */
using Prilatix;
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using Eto.Forms;
using Grpc.Core;
using ValroRo;
using Plugin.Connectivity.Abstractions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Listing
{
    public class WallListingViewModel : ListingViewModel<Prilatix.Wall>
    {
        /// <summary>
        /// The same manager passed to the base constructor; used here for counts and LimitOffset.
        /// </summary>
        private MainWallManager wallManaer;

        public WallListingViewModel(MainWallManager manager) : base(manager)
        {
            wallManaer = manager;
            service = new WallService();
            CanCreateRecord = Acl.Access(Acl.Modules.wall, Acl.Action.Create);
        }
        protected new IWallService service
        {
            get { return base.service as IWallService; }
            set { base.service = value; }
        }

        protected override async Task<ColumnsConfig> CreateColumnsConfig()
        {
            return await Task.Run(() =>
            {
                return WallColumns.Create();
            });
        }
        protected override async Task<Prilatix.Wall> CreateReturnItem(bool notify = true)
        {
            var wall = await service.Create();
            await service.SaveLocal(wall, notify, false);
            return wall;
        }
        protected override void InitFilter()
        {
            Model.FilterItems = new List<BaseToolGroup>();
            Model.Scopes = new SegmentToolGroup()
            {
                Title = Language.Translate("req_proposal_status_lbl"),
                TableAction = BaseToolGroup.TableClickAction.Refresh,
                Items = new List<BaseToolItem>()
            };
            // These scope strings must equal the values held in Model.SelectedScope and the keys
            // passed to GetCount in SetCounts.
            Model.Scopes.Items.Add(Model.FilterReceived = CreateScopeItem("received", "prilatix_user_folder_recieved", "ico-filter-inbox"));
            Model.Scopes.Items.Add(Model.FilterSent = CreateScopeItem("sent", "prilatix_user_folder_sent", "ico-filter-send"));
            Model.Scopes.Items.Add(Model.FilterUnassigned = CreateScopeItem("unassigned", "prilatix_user_folder_unassigned", "ico-filter-internal"));
            Model.FilterItems.Add(Model.Scopes);
            // SelectedScope is null when no setting row exists, and then RefreshFilter selects no
            // scope segment.
            Model.SelectedScope = PrilatixRepository.GetItem<DbSetting>((int)FilterScope.Value)?.value;

            Model.Folders = new SegmentToolGroup()
            {
                Title = Language.Translate("prilatix_wall_user_folders"),
                TableAction = BaseToolGroup.TableClickAction.Refresh,
                Items = new List<BaseToolItem>()
            };
            // Folder 0 is the all-folders entry and matches the fallback used when the stored
            // folder setting cannot be parsed.
            Model.Folders.Items.Add(CreateFolderFilterItem(0, "prilatix_request_all_lbl", "ico-filter-folder"));
            foreach (UserFolder folder in PrilatixApp.Config.UserFolders)
            {
                // User folder names pass through Language.Translate just as the fixed resource
                // keys do.
                Model.Folders.Items.Add(CreateFolderFilterItem(folder.id, folder.name, "ico-filter-folder"));
            }
            Model.FilterItems.Add(Model.Folders);
            try
            {
                // Reads the folder setting saved in CreateFolderFilterItem; an empty string or a non-numeric value
                // makes Convert throw, and the catch falls back to 0, the "all" folder.
                FilterTagId = Convert.ToInt32(PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.WallFilterFolderScope)?.value);
            }
            catch
            {
                FilterTagId = 0;
            }
        }
        protected override void RefreshFilter()
        {
            foreach (var item in Model.Scopes.Items)
            {
                SegmentToolItem ci = item as SegmentToolItem;
                if (ci != null)
                    ci.Selected = (ci.Id is string && (string)ci.Id == Model.SelectedScope);
            }
            foreach (var item in Model.Folders.Items)
            {
                SegmentToolItem ci = item as SegmentToolItem;
                if (ci == null) continue;
                // Hidden folder segments are always deselected, even when their id matches
                // FilterTagId.
                if (ci.Hidden)
                    ci.Selected = false;
                else
                    ci.Selected = (ci.Id is int && (int)ci.Id == Model.FilterTagId);
            }
        }
        protected override void SetCounts()
        {
            ReceivedCount = wallManaer.GetCount("received");
            SentCount = wallManaer.GetCount("sent");
            UnassignedCount = wallManaer.GetCount("unassigned");
            // DefaultTitle keeps the bare label, so a scope "X" with 3 received items reads "X
            // (3)" however often counts are set.
            Model.FilterReceived.Title = Model.FilterReceived.DefaultTitle + " (" + ReceivedCount.ToString() + ")";
            Model.FilterSent.Title = Model.FilterSent.DefaultTitle + " (" + SentCount.ToString() + ")";
            Model.FilterUnassigned.Title = Model.FilterUnassigned.DefaultTitle + " (" + UnassignedCount.ToString() + ")";
        }

        public new WallListing Model { get { return _model as WallListing; } }
        public int ReceivedCount
        {
            get { return Model.ReceivedCount; }
            // Each count setter writes through to the WallListing model and notifies only on
            // change.
            set { if (value != Model.ReceivedCount) { Model.ReceivedCount = value; OnPropertyChanged("ReceivedCount"); } }
        }
        public int SentCount
        {
            get { return Model.SentCount; }
            set { if (value != Model.SentCount) { Model.SentCount = value; OnPropertyChanged("SentCount"); } }
        }
        public int UnassignedCount
        {
            get { return Model.UnassignedCount; }
            set { if (value != Model.UnassignedCount) { Model.UnassignedCount = value; OnPropertyChanged("UnassignedCount"); } }
        }

        private SegmentToolItem CreateFolderFilterItem(int id, string stringRef, string imageRef = null)
        {
            return new SegmentToolItem()
            {
                Id = id,
                DefaultTitle = Language.Translate(stringRef),
                Title = Language.Translate(stringRef),
                IconResource = imageRef,
                Command = new Command()
                {
                    ExecuteCmd = async (obj) =>
                    {
                        // The choice is saved before filtering, so the next InitFilter restores
                        // it. Folder 0 is stored as an empty string, which that read turns back
                        // into 0.
                        PrilatixRepository.SaveItem<DbSetting>(new DbSetting() { id = 13005, value = id == 0 ? "" : id.ToString() }, false, true);
                        FilterTagId = id;
                        // Resetting the offset makes the refresh start at the first page of the
                        // chosen folder.
                        wallManaer.LimitOffset = 0;
                        await Refresh(false);
                    }
                }
            };
        }
    }
}
