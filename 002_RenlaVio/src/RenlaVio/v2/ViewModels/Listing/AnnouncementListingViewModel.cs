/*
 * A listing view model for announcements that builds two segment filter groups, one for state and
 * one for category scope, and shows a count in each state item's title. State items use the
 * integer ids 0, 1 and 2, the same values passed to the manager's GetCount. Clicking a state item
 * stores its id in FilterTagId, resets the manager's offset and refreshes the listing. Scope items
 * use string ids, and the selected scope comes from a stored setting. InitFilter must run before
 * RefreshFilter and SetCounts, because both use the groups and items it stores on the model.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Prilatix;
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using Eto.Forms;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels.Listing
{
    public class AnnouncementListingViewModel : ListingViewModel<Announcement>
    {
        /// <summary>
        /// Keeps the manager with its concrete type so GetCount and LimitOffset can be reached; the
        /// base class receives the same instance.
        /// </summary>
        private readonly MainAnnouncementManager annoManager;

        public AnnouncementListingViewModel(MainAnnouncementManager manager) : base(manager)
        {
            annoManager = manager;
            service = new AnnouncementService();
            CanCreateRecord = Acl.Access(Acl.Modules.announcement_record, Acl.Action.Create, false);
        }

        /// <summary>
        /// Backed by the listing model rather than a field, and change is raised only when the
        /// value differs, so SetCounts with unchanged numbers raises nothing.
        /// </summary>
        public int ActiveCount
        {
            get { return Model.ActiveCount; }
            set
            {
                if (value != Model.ActiveCount)
                {
                    Model.ActiveCount = value;
                    OnPropertyChanged(nameof(ActiveCount));
                }
            }
        }

        public int AllCount
        {
            get { return Model.AllCount; }
            set
            {
                if (value != Model.AllCount)
                {
                    Model.AllCount = value;
                    OnPropertyChanged(nameof(AllCount));
                }
            }
        }

        public int InactiveCount
        {
            get { return Model.InactiveCount; }
            set
            {
                if (value != Model.InactiveCount)
                {
                    Model.InactiveCount = value;
                    OnPropertyChanged(nameof(InactiveCount));
                }
            }
        }

        /// <summary>
        /// Casts the base model with as, so it yields null when the model is of another type.
        /// </summary>
        public new AnnouncementListing Model => _model as AnnouncementListing;

        /// <summary>
        /// Hides the base service with a typed view; the setter writes through to base, so both see
        /// the same object.
        /// </summary>
        protected new IAnnouncementService service
        {
            get => base.service as IAnnouncementService;
            set => base.service = value;
        }

        protected override async Task<ColumnsConfig> CreateColumnsConfig()
        {
            return await Task.Run(() => AnnouncementColumns.Create());
        }

        /// <summary>
        /// Creates the record through the service, saves it locally with notify passed through,
        /// then returns it.
        /// </summary>
        protected override async Task<Announcement> CreateReturnItem(bool notify = true)
        {
            var r = await service.Create();
            await service.SaveLocal(r, notify);
            return r;
        }

        protected override void InitFilter()
        {
            Model.FilterItems = new List<BaseToolGroup>();

            // State Filter group
            Model.States = new SegmentToolGroup
            {
                Title = Language.Translate("req_proposal_status_lbl"),
                TableAction = BaseToolGroup.TableClickAction.Refresh,
                Items = new List<BaseToolItem>()
            };
            // Each assignment inside Add also stores the item on the model so SetCounts can
            // retitle it; ids 0, 1 and 2 are compared with FilterTagId in RefreshFilter.
            Model.States.Items.Add(Model.StateActive = CreateStateFilterItem(0, "cdesk_anno_active", "ico-filter-folder-open"));
            Model.States.Items.Add(Model.StateInactive = CreateStateFilterItem(1, "cdesk_anno_inactive", "ico-filter-folder"));
            Model.States.Items.Add(Model.StateAll = CreateStateFilterItem(2, "cdesk_task_all_lbl", "ico-filter-archive"));
            Model.FilterItems.Add(Model.States);

            // Scope Filter group
            Model.Scopes = new SegmentToolGroup
            {
                Title = Language.Translate("cdesk_wall_category"),
                TableAction = BaseToolGroup.TableClickAction.Refresh,
                Items = new List<BaseToolItem>()
            };

            // The "all" item comes first; categories whose value is empty are skipped.
            Model.Scopes.Items.Add(CreateScopeItem("all", "cdesk_request_all_lbl", "ico-filter-folder"));
            foreach (var r in EnumManager.AnnouncementCategories(-1, true))
            {
                if (!string.IsNullOrEmpty(r.value))
                {
                    Model.Scopes.Items.Add(CreateScopeItem(r.id.ToString(), r.value, "ico-filter-folder"));
                }
            }

            // Null when no stored setting exists, and then no scope item matches in RefreshFilter.
            Model.SelectedScope = PrilatixRepository.GetItem<DbSetting>((int)FilterScope.Value)?.value;
            Model.FilterItems.Add(Model.Scopes);
        }

        protected override void RefreshFilter()
        {
            foreach (var item in Model.Scopes.Items)
            {
                if (item is SegmentToolItem sitem)
                {
                    // The type check is needed because item ids are objects, so the string cast
                    // cannot throw on a non-string id.
                    sitem.Selected = sitem.Id is string && (string)sitem.Id == Model.SelectedScope;
                }
            }

            foreach (var item in Model.States.Items)
            {
                if (item is SegmentToolItem sitem)
                {
                    // A hidden state item is never selected, even when its id equals FilterTagId.
                    if (sitem.Hidden)
                    {
                        sitem.Selected = false;
                    }
                    else
                    {
                        sitem.Selected = sitem.Id is int && (int)sitem.Id == Model.FilterTagId;
                    }
                }
            }
        }

        protected override void SetCounts()
        {
            AllCount = annoManager.GetCount(2);
            ActiveCount = annoManager.GetCount(0);
            InactiveCount = annoManager.GetCount(1);

            // Titles are rebuilt from DefaultTitle so repeated calls don't stack suffixes, e.g.
            // DefaultTitle "Active" with a count of 5 gives "Active (5)".
            Model.StateAll.Title = Model.StateAll.DefaultTitle + " (" + AllCount + ")";
            Model.StateActive.Title = Model.StateActive.DefaultTitle + " (" + ActiveCount + ")";
            Model.StateInactive.Title = Model.StateInactive.DefaultTitle + " (" + InactiveCount + ")";
        }

        private SegmentToolItem CreateStateFilterItem(int id, string stringRef, string imageRef = null)
        {
            return new SegmentToolItem
            {
                Id = id,
                DefaultTitle = Language.Translate(stringRef),
                Title = Language.Translate(stringRef),
                IconResource = imageRef,
                Command = new Command
                {
                    ExecuteCmd = async obj =>
                    {
                        Model.FilterTagId = id;
                        // The offset goes back to 0 so the newly filtered listing starts at its
                        // first page.
                        annoManager.LimitOffset = 0;
                        await Refresh(false);
                    }
                }
            };
        }
    }
}
