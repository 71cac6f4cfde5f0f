/*
 * Backs the discussion listing screen by building its filter and setting toolbars, turning the
 * user's choices into query fragments on the shared MainDiscussionManager, and refreshing when
 * choices, saves or syncs change the data. InitFilter and InitSettings build the tool items and
 * restore earlier choices from DbSetting rows. Each filter command writes its choice to a setting,
 * updates the manager, resets LimitOffset and calls Refresh. RefreshFilter then re-derives the
 * selected and hidden state of every item from those same settings, and SetCounts writes per-type
 * counts into the item titles. OnPropertyChanged is where scope and type changes are turned into
 * the manager's RequestFilter.
 */
using Prilatix;
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using static RenlaVio.v2.Models.BaseToolGroup;
using Task = System.Threading.Tasks.Task;
using CheckToolItem = RenlaVio.v2.Models.CheckToolItem;

namespace RenlaVio.v2.ViewModels.Listing
{
    /// <summary>
    /// Listing view model for Discussion rows; it has no create-dialog, per-item save or per-item
    /// menu logic of its own, and routes creation through a context menu.
    /// </summary>
    public class DiscussionListingViewModel : ListingViewModel<Discussion>
    {
        #region properties

        /// <summary>
        /// Same object passed to the base constructor, kept typed so the discussion-specific
        /// members (RequestFilter, TagFilter, LimitOffset, GetCount) are reachable.
        /// </summary>
        Prilatix.MainDiscussionManager discussionManager;

        /// <summary>
        /// The getter defers to the base, but the setter ignores the incoming value and always
        /// stores false, so assigning true never enables bulk editing.
        /// </summary>
        public override bool BulkEdit
        {
            get
            {
                return base.BulkEdit;
            }
            set
            {
                base.BulkEdit = false;
            }
        }

        /// <summary>
        /// Count shown next to the "all" type filter; like the other count properties it lives on
        /// the DiscussionListing model and raises a change notification only when the value
        /// differs.
        /// </summary>
        public int FilterAllCount
        {
            get
            {
                return Model.FilterAllCount;
            }
            set
            {
                if (value != Model.FilterAllCount)
                {
                    Model.FilterAllCount = value;
                    OnPropertyChanged();
                }
            }
        }

        public int FilterInternalCount
        {
            get
            {
                return Model.FilterInternalCount;
            }
            set
            {
                if (value != Model.FilterInternalCount)
                {
                    Model.FilterInternalCount = value;
                    OnPropertyChanged();
                }
            }
        }

        public int FilterReceivedCount
        {
            get
            {
                return Model.FilterReceivedCount;
            }
            set
            {
                if (value != Model.FilterReceivedCount)
                {
                    Model.FilterReceivedCount = value;
                    OnPropertyChanged();
                }
            }
        }

        public int FilterSent1Count
        {
            get
            {
                return Model.FilterSent1Count;
            }
            set
            {
                if (value != Model.FilterSent1Count)
                {
                    Model.FilterSent1Count = value;
                    OnPropertyChanged();
                }
            }
        }

        public int FilterSent2Count
        {
            get
            {
                return Model.FilterSent2Count;
            }
            set
            {
                if (value != Model.FilterSent2Count)
                {
                    Model.FilterSent2Count = value;
                    OnPropertyChanged();
                }
            }
        }

        public int FilterSent3Count
        {
            get
            {
                return Model.FilterSent3Count;
            }
            set
            {
                if (value != Model.FilterSent3Count)
                {
                    Model.FilterSent3Count = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Count for the parent "sent" item, fetched separately from its three sub-item counts
        /// rather than summed from them.
        /// </summary>
        public int FilterSentCount
        {
            get
            {
                return Model.FilterSentCount;
            }
            set
            {
                if (value != Model.FilterSentCount)
                {
                    Model.FilterSentCount = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Hides the base Model with a typed view; the as-cast yields null if _model is not a
        /// DiscussionListing, and every filter member below relies on it.
        /// </summary>
        public new DiscussionListing Model { get { return _model as DiscussionListing; } }

        /// <summary>
        /// Typed wrapper over the base service field; reads return null if the stored service is
        /// not an IDiscussionService.
        /// </summary>
        protected new IDiscussionService service
        {
            get
            {
                return base.service as IDiscussionService;
            }
            set
            {
                base.service = value;
            }
        }

        #endregion properties

        public DiscussionListingViewModel(MainDiscussionManager manager) : base(manager)
        {
            discussionManager = manager;
            // A DiscussionService is created here, so the base receives a concrete service before
            // any overridden call needs it.
            service = new DiscussionService();
        }

        /// <summary>
        /// Instead of opening an editor, shows a two-entry context menu (plain new message, or new
        /// message with request); it is built inside InvokeAsync so the Eto menu is created and
        /// shown on the UI thread.
        /// </summary>
        public override async Task CreateItem()
        {
            await Application.Instance.InvokeAsync(() =>
            {
                var menu = new ContextMenu();
                menu.Items.Add(new Eto.Forms.Command((s, e) => navigationService.NewEmail()) { MenuText = Language.Translate("new_message") });
                menu.Items.Add(new Eto.Forms.Command((s, e) => navigationService.NewEmailWithReq()) { MenuText = Language.Translate("new_message_with_req") });
                menu.Show();
            });
        }

        public override async Task ReSyncItem(IListItem item)
        {
            //nothing to update here
        }

        /// <summary>
        /// Reports success with an empty message without touching the item; SaveLocal below behaves
        /// the same.
        /// </summary>
        public override async Task<(bool success, string message)> Save(IListItem item, bool silent = false)
        {
            return (true, "");
        }

        public override async Task<(bool success, string message)> SaveLocal(IListItem item, bool notify = true, bool resetTimestamps = false)
        {
            return (true, "");
        }

        protected override async Task<ColumnsConfig> CreateColumnsConfig()
        {
            // DiscussionColumns.Create runs on the thread pool; the awaited result is the
            // listing's column layout.
            return await Task.Run(() =>
            {
                return DiscussionColumns.Create();
            });
        }

        protected override Task<Discussion> CreateReturnItem(bool notify = true)
        {
            return null;
        }

        protected override void InitFilter()
        {
            // Rebuilds the whole filter tree, so the Model.Filter*, Scope* and Tags references are
            // replaced on each call and any older references go stale.
            Model.FilterItems = new List<BaseToolGroup>();

            Model.FilterType = new SegmentToolGroup
            {
                Title = Language.Translate("default_type"),
                TableAction = TableClickAction.Refresh,
                Items = new List<BaseToolItem>()
            };
            //filter by all
            Model.FilterType.Items.Add(Model.FilterAll = CreateTypeFilterItem(0, "_all", "prilatix_all_lbl", "ico-filter-all-inbox"));
            //filter by received
            Model.FilterType.Items.Add(Model.FilterReceived = CreateTypeFilterItem(1, "_received", "prilatix_user_folder_recieved", "ico-filter-inbox"));
            //filter by sent
            Model.FilterType.Items.Add(Model.FilterSent = CreateTypeFilterItem(2, "_sent", "prilatix_user_folder_sent", "ico-filter-send"));
            //sub types
            Model.FilterSent.SubItems = new List<SegmentToolItem>();
            // Sub-item ids 21–23 sit beside top-level ids 0–3 in the same FilterTagId space;
            // GetSaveTypeId, SetCounts and the "> 21" checks all depend on these exact numbers.
            Model.FilterSent.SubItems.Add(Model.FilterSent1 = CreateTypeFilterItem(21, "_sent1", "prilatix_default_my", "ico-filter-my"));
            Model.FilterSent.SubItems.Add(Model.FilterSent2 = CreateTypeFilterItem(22, "_sent2", "my_sent_wo_req", "ico-filter-my-sent"));
            Model.FilterSent.SubItems.Add(Model.FilterSent3 = CreateTypeFilterItem(23, "_sent3", "sent_wo_req", "ico-filter-all-sent"));
            //filter by internal
            Model.FilterType.Items.Add(Model.FilterInternal = CreateTypeFilterItem(3, "_internal", "prilatix_ff_internals", "ico-filter-internal"));
            // Restores the last chosen type from its saved key; the key string is mapped back to
            // the numeric id, so an unknown or missing key selects "all" (0).
            FilterTagId = GetSaveTypeId();

            // Checkbox for grouping by last post; its command only acts on a bool argument and
            // only when the saved value actually changes, stored as lowercase "true"/"false".
            Model.FilterType.Items.Add(Model.FilterGroupByRequest = new CheckToolItem
            {
                Title = Language.Translate("discussion_group_by_last_post"),
                Command = new Command
                {
                    ExecuteCmd = async (obj) =>
                    {
                        if (obj is bool newValue)
                        {
                            var checkItem = PrilatixRepository.GetItem<DbSetting>(17011);
                            if (checkItem?.value != newValue.ToString().ToLower())
                            {
                                PrilatixRepository.SaveItem(new DbSetting { id = 17011, value = newValue.ToString().ToLower() });
                                // Turning grouping on resets the type filter to "all" (the stored
                                // key "all" falls to GetSaveTypeId's default, giving 0), because
                                // RefreshFilter hides the per-type items while grouping is on.
                                if (newValue)
                                {
                                    PrilatixRepository.SaveItem(new DbSetting { id = 17008, value = "all" });
                                    FilterTagId = 0;
                                }
                                // Restarts the listing from offset zero so the changed result set
                                // is not read from a later page.
                                discussionManager.LimitOffset = 0;
                                await Refresh();
                            }
                        }
                    }
                }
            });
            Model.FilterItems.Add(Model.FilterType);
            //my open
            Model.Scopes = new SegmentToolGroup
            {
                Title = Language.Translate("prilatix_req_status"),
                TableAction = TableClickAction.Refresh,
                Items = new List<BaseToolItem>()
            };
            Model.Scopes.Items.Add(Model.ScopeMyOpen = CreateScopeItem("my_open", "prilatix_request_my_open_lbl", "ico-filter-folder"));
            //open
            Model.Scopes.Items.Add(Model.ScopeOpen = CreateScopeItem("open", "prilatix_req_state_open", "ico-filter-folder"));
            //all
            Model.Scopes.Items.Add(Model.ScopeAll = CreateScopeItem("all", "prilatix_all_lbl", "ico-filter-folder"));
            // Scope is restored from the setting whose id is FilterScope.Value; assigning it
            // reaches OnPropertyChanged, which sets the manager's RequestFilter for that scope.
            SelectedScope = PrilatixRepository.GetItem<DbSetting>((int)FilterScope.Value)?.value;
            Model.FilterItems.Add(Model.Scopes);
            //filter tags
            Model.Tags = new SegmentToolGroup
            {
                Title = Language.Translate("prilatix_default_tags"),
                TableAction = TableClickAction.Refresh,
                Items = new List<BaseToolItem>()
            };
            // Only tags with slug "custom-tag" and a positive admin_id are offered.
            var tags = PrilatixRepository.Query<Tag>("SELECT TAG.id, TAG.name FROM TAG WHERE TAG.slug = ? AND TAG.admin_id > 0", "custom-tag");
            //empty meta version
            tags.Insert(0, new Tag { id = 0, name = Language.Translate("prilatix_no_tags") });
            // DistinctBy keeps the first row per id, so the synthetic entry wins over any database
            // tag that also has id 0, and duplicate rows from the query show once.
            foreach (var tag in tags?.DistinctBy(arg => arg.id).ToList())
            {
                Model.Tags.Items.Add(CreateTagFilterItem(tag.id, tag.name, "ico-filter-tag"));
            }
            // Reapplies the saved tag id to the manager; a missing or non-numeric value yields no
            // tag filter.
            SetTagFilter(PrilatixRepository.GetItem<DbSetting>(17010)?.value);
            Model.FilterItems.Add(Model.Tags);
        }

        protected override void InitSettings()
        {
            // Settings group holds two 30–200 sliders whose commands write the new height both to
            // the view model and to KeyValueDb under ColumnsConfigId.
            Model.SettingItems = new List<BaseToolGroup>();
            KeyValueDb.AutoSaveToDb((int)ColumnsConfigId);
            KeyValueDb.AutoSyncToServer((int)ColumnsConfigId);
            var tableGroup = new SegmentToolGroup
            {
                Items = new List<BaseToolItem>(),
                TableAction = TableClickAction.None,
                Title = Language.Translate("preferential_listing_other_api")
            };
            var ctRowHeight = new SliderToolItem
            {
                MinValue = 30,
                MaxValue = 200,
                Title = Language.Translate("row_height"),
                IconResource = "ico-line-text",
                Command = new Command
                {
                    ExecuteCmd = (obj) =>
                    {
                        if (obj is int intValue)
                        {
                            RowHeight = intValue;
                            KeyValueDb.RowHeight((int)ColumnsConfigId, intValue);
                        }
                    }
                },
                Value = KeyValueDb.RowHeight((int)ColumnsConfigId)
            };
            // Copies the stored value into RowHeight so the table starts at the persisted height
            // before the slider is ever moved; HeaderHeight is handled the same way below.
            RowHeight = ctRowHeight.Value;
            var ctRowHeader = new SliderToolItem
            {
                MinValue = 30,
                MaxValue = 200,
                Title = Language.Translate("header_height"),
                IconResource = "ico-line-text",
                Command = new Command
                {
                    ExecuteCmd = (obj) =>
                    {
                        if (obj is int intValue)
                        {
                            HeaderHeight = intValue;
                            KeyValueDb.HeaderHeight((int)ColumnsConfigId, intValue);
                        }
                    }
                },
                Value = KeyValueDb.HeaderHeight((int)ColumnsConfigId)
            };
            HeaderHeight = ctRowHeader.Value;
            // Header slider is added before the row slider, so it is listed first even though it
            // is built second.
            tableGroup.Items.Add(ctRowHeader);
            tableGroup.Items.Add(ctRowHeight);
            Model.SettingItems.Add(tableGroup);
        }

        /// <summary>
        /// Async void event handler: saves of requests, emails or discussions can all change what
        /// the listing shows, so any of them triggers a full Refresh.
        /// </summary>
        protected override async void ObjectSaved(object sender, ObjectSavedEventArgs e)
        {
            if (e.Object is Request || e.Object is Email || e.Object is Discussion)
            {
                await Refresh();
            }
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Base notification runs first; the switch then turns scope and type changes into
            // manager query state.
            base.OnPropertyChanged(propertyName);
            switch (propertyName)
            {
                case (nameof(SelectedScope)):
                    switch (SelectedScope)
                    {
                        case "my_open":
                            // Each scope maps to a RequestFilter fragment: "my_open" takes
                            // Request.MyOpenCondition(), "open" a req_status bound, "all" an empty
                            // filter; any other value leaves the filter unchanged.
                            discussionManager.RequestFilter = Request.MyOpenCondition();
                            break;

                        case "open":
                            discussionManager.RequestFilter = " Request.req_status < 80 ";
                            break;

                        case "all":
                            discussionManager.RequestFilter = "";
                            break;
                    }
                    break;
                // Type ids above 21 (22 and 23) cannot be combined with an open-state scope, so
                // the scope is saved, set and applied as "all"; e.g. choosing id 23 while on
                // "open" switches to "all", while id 21 keeps the scope.
                case (nameof(FilterTagId)):
                    //post özel tipler seçildiğinde scope'u hepsine al
                    if (FilterTagId > 21 && SelectedScope != "all")
                    {
                        PrilatixRepository.SaveItem(new DbSetting { id = (int)FilterScope.Value, value = "all" });
                        SelectedScope = "all";
                        discussionManager.RequestFilter = "";
                    }
                    break;
            }
        }

        protected override void RefreshFilter()
        {
            // Rebuilds selection state purely from saved settings and current fields, so it can
            // run after any refresh without depending on what the user last clicked.
            var groupByRequest = PrilatixRepository.GetItem<DbSetting>(17011)?.value == "true";
            Model.FilterGroupByRequest.Selected = groupByRequest;
            Model.FilterAll.Selected = groupByRequest;
            //genel post filtreleri last post'a göre anlamlı değil
            Model.FilterAll.Hidden = groupByRequest;
            Model.FilterReceived.Hidden = groupByRequest;
            Model.FilterSent.Hidden = groupByRequest;
            Model.FilterInternal.Hidden = groupByRequest;
            //sub open state change depends on sub tag selection
            Model.ScopeMyOpen.Hidden = FilterTagId > 21;
            Model.ScopeOpen.Hidden = FilterTagId > 21;
            //scope
            foreach (var scope in Model.Scopes.Items)
            {
                // Within each group, hidden items are always deselected; visible ones are selected
                // by comparing their Id with the current value, and items that are not
                // SegmentToolItems are left untouched.
                if (scope is SegmentToolItem toolItem)
                {
                    if (toolItem.Hidden)
                    {
                        toolItem.Selected = false;
                    }
                    else
                    {
                        toolItem.Selected = (toolItem.Id is string stringValue && stringValue == SelectedScope);
                    }
                }
            }
            //type
            foreach (var type in Model.FilterType.Items)
            {
                if (type is SegmentToolItem toolItem)
                {
                    if (toolItem.Hidden)
                    {
                        toolItem.Selected = false;
                    }
                    else
                    {
                        toolItem.Selected = (toolItem.Id is int intValue && intValue == FilterTagId);
                        // A parent is also marked selected when one of its sub-items matches; e.g.
                        // FilterTagId 22 leaves "sent" (id 2) unmatched by id, but its sub-item 22
                        // matches, so "sent" ends up selected.
                        if (toolItem.SubItems != null && toolItem.SubItems.Count > 0)
                        {
                            foreach (var subType in toolItem.SubItems)
                            {
                                subType.Selected = (subType.Id is int intValue2 && intValue2 == FilterTagId);
                                if (subType.Selected)
                                {
                                    toolItem.Selected = true;
                                }
                            }
                        }
                    }
                }
            }
            //tag
            var filterTagIdStr = PrilatixRepository.GetItem<DbSetting>(17010)?.value;
            // Tags are matched as strings against the raw saved value, so when no tag setting
            // exists no tag item is selected, not even the id 0 entry.
            foreach (var tagItem in Model.Tags.Items)
            {
                if (tagItem is SegmentToolItem toolItem)
                {
                    if (toolItem.Hidden)
                    {
                        toolItem.Selected = false;
                    }
                    else
                    {
                        toolItem.Selected = toolItem.Id is int intValue && intValue.ToString() == filterTagIdStr;
                    }
                }
            }
        }

        /// <summary>
        /// Counts use the same ids as the type items, one GetCount call each.
        /// </summary>
        protected override void SetCounts()
        {
            FilterAllCount = discussionManager.GetCount(0);
            FilterReceivedCount = discussionManager.GetCount(1);
            FilterSentCount = discussionManager.GetCount(2);
            FilterSent1Count = discussionManager.GetCount(21);
            FilterSent2Count = discussionManager.GetCount(22);
            FilterSent3Count = discussionManager.GetCount(23);
            FilterInternalCount = discussionManager.GetCount(3);
            // Titles are rebuilt from DefaultTitle rather than the current Title, so repeated
            // calls give "Sent (5)" and not "Sent (3) (5)".
            Model.FilterAll.Title = $"{Model.FilterAll.DefaultTitle} ({FilterAllCount.ToString()})";
            Model.FilterReceived.Title = $"{Model.FilterReceived.DefaultTitle} ({FilterReceivedCount.ToString()})";
            Model.FilterSent.Title = $"{Model.FilterSent.DefaultTitle} ({FilterSentCount.ToString()})";
            Model.FilterSent1.Title = $"{Model.FilterSent1.DefaultTitle} ({FilterSent1Count.ToString()})";
            Model.FilterSent2.Title = $"{Model.FilterSent2.DefaultTitle} ({FilterSent2Count.ToString()})";
            Model.FilterSent3.Title = $"{Model.FilterSent3.DefaultTitle} ({FilterSent3Count.ToString()})";
            Model.FilterInternal.Title = $"{Model.FilterInternal.DefaultTitle} ({FilterInternalCount.ToString()})";
        }

        /// <summary>
        /// Refreshes when the sync message is null or empty, or when it contains any of the model's
        /// PrilatixSyncKey strings; other syncs are ignored.
        /// </summary>
        protected override async void SyncCompleted(object sender, string e)
        {
            if (string.IsNullOrEmpty(e) || Model.PrilatixSyncKey.Any(arg => e.Contains(arg)))
            {
                await Refresh();
            }
        }

        /// <summary>
        /// Tag items keep their name as given, without translation, and carry the tag id as an int.
        /// </summary>
        private SegmentToolItem CreateTagFilterItem(int id, string val, string imageRef = null)
        {
            return new SegmentToolItem
            {
                Id = id,
                Title = val,
                IconResource = imageRef,
                Command = new Command
                {
                    ExecuteCmd = async (obj) =>
                    {
                        //save tag filter
                        PrilatixRepository.SaveItem(new DbSetting { id = 17010, value = id.ToString() });
                        // Writes the clicked tag into the manager directly, so the following
                        // Refresh already uses it.
                        SetTagFilter(id);
                        discussionManager.LimitOffset = 0;
                        await Refresh();
                    }
                }
            };
        }

        /// <summary>
        /// DefaultTitle and Title start equal; SetCounts later appends counts to Title while
        /// DefaultTitle stays clean.
        /// </summary>
        private SegmentToolItem CreateTypeFilterItem(int id, string val, string stringRef, string imageRef = null)
        {
            return new SegmentToolItem
            {
                Id = id,
                DefaultTitle = Language.Translate(stringRef),
                Title = Language.Translate(stringRef),
                IconResource = imageRef,
                Command = new Command
                {
                    ExecuteCmd = async (obj) =>
                    {
                        // The string key is what gets persisted and GetSaveTypeId maps it back on
                        // startup; FilterTagId is assigned before Refresh so OnPropertyChanged can
                        // adjust the scope first.
                        PrilatixRepository.SaveItem(new DbSetting { id = 17008, value = val });
                        FilterTagId = id;
                        discussionManager.LimitOffset = 0;
                        await Refresh();
                    }
                }
            };
        }

        /// <summary>
        /// Inverse of the keys passed to CreateTypeFilterItem; "_all", a missing setting or any
        /// unknown key returns 0.
        /// </summary>
        private int GetSaveTypeId()
        {
            var savedTypeId = PrilatixRepository.GetItem<DbSetting>(17008)?.value;
            switch (savedTypeId)
            {
                case "_received":
                    return 1;

                case "_sent":
                    return 2;

                case "_sent1":
                    return 21;

                case "_sent2":
                    return 22;

                case "_sent3":
                    return 23;

                case "_internal":
                    return 3;

                default:
                    return 0;
            }
        }

        /// <summary>
        /// Accepts either an int (from a tag click) or a stored string; null converts to 0 and an
        /// unconvertible value is caught and treated as 0, and any id of 0 or below leaves
        /// TagFilter empty.
        /// </summary>
        private void SetTagFilter(object val)
        {
            int tagId = 0;
            try
            {
                tagId = Convert.ToInt32(val);
            }
            catch
            {
                tagId = 0;
            }
            discussionManager.TagFilter = "";
            if (tagId > 0)
            {
                // tag_ids is matched as a bracketed, comma-separated list in four shapes; for tag
                // 5: "[5]" alone, "[5,…" first, "…,5]" last, "…,5,…" in the middle, so 5 does not
                // match 15 or 51.
                discussionManager.TagFilter = PrilatixRepository.Or(discussionManager.TagFilter, "Request.tag_ids LIKE '[" + tagId.ToString() + "]'");
                discussionManager.TagFilter = PrilatixRepository.Or(discussionManager.TagFilter, "Request.tag_ids LIKE '[" + tagId.ToString() + ",%'");
                discussionManager.TagFilter = PrilatixRepository.Or(discussionManager.TagFilter, "Request.tag_ids LIKE '%," + tagId.ToString() + "]'");
                discussionManager.TagFilter = PrilatixRepository.Or(discussionManager.TagFilter, "Request.tag_ids LIKE '%," + tagId.ToString() + ",%'");
            }
            // Wraps the joined alternatives in parentheses so they stay grouped as one term
            // wherever TagFilter is used.
            if (!string.IsNullOrEmpty(discussionManager.TagFilter))
            {
                discussionManager.TagFilter = $" ({discussionManager.TagFilter}) ";
            }
        }

        public override ContextMenu CreateItemOptions()
        {
            return null;
        }
    }
}
