/*
 * Builds and maintains the filter panel of the request listing, and creates new requests straight
 * from that panel. InitFilter fills the RequestListing model with three groups: status scopes,
 * preferential filters with their "my" sub-scopes, and check filters stored in DbSetting rows.
 * RefreshFilter then shows, hides and selects those items from the selected scope, the filter tag
 * id, the manager's MyFilterScope and the stored settings. SetCounts reads the counts from
 * MainRequestManager on a worker thread and applies them on the UI thread. Item commands change
 * the filter state, reset LimitOffset and call Refresh(false); InitFilter must run first, because
 * the other methods dereference the items it creates.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Prilatix;
using RenlaVio.v2.Models;
using RenlaVio.v2.Services;
using Eto.Forms;
using ValroRo;
using Task = System.Threading.Tasks.Task;
using CheckToolItem = RenlaVio.v2.Models.CheckToolItem;

namespace RenlaVio.v2.ViewModels.Listing
{
    /// <summary>
    /// Request listing that adds request-specific filter groups, per-filter counts and
    /// create-from-filter support to the generic listing base.
    /// </summary>
    public class RequestListingViewModel : ListingViewModel<Request>
    {
        /// <summary>
        /// Backing value for MyFilterScope. The "my" sub-scope commands write
        /// requestManager.MyFilterScope instead, and RefreshFilter reads that value, not this one.
        /// </summary>
        public int _myFilterScope;
        /// <summary>
        /// Tags separate the two kinds of segment items that share PreferentialSections, so
        /// RefreshFilter's two loops can select each kind by its own id source.
        /// </summary>
        private const string MyFilterTag = "myFilter";
        private const string PreferentialFilterTag = "preferential";

        /// <summary>
        /// Typed copy of the manager passed to the base, kept for counts, LimitOffset,
        /// MyFilterScope and the quick-filter state.
        /// </summary>
        private MainRequestManager requestManager;

        protected override bool SupportAddFromFilter
        {
            get { return true; }
        }
        
        /// <summary>
        /// Casts with "as", so this is null when _model holds anything other than a RequestListing,
        /// and every filter method here would then throw.
        /// </summary>
        public new RequestListing Model
        {
            get { return _model as RequestListing; }
        }

        /// <summary>
        /// Raises a property change only when the value really changes, so assigning the same
        /// number does nothing.
        /// </summary>
        public int MyFilterScope
        {
            get { return _myFilterScope; }
            set
            {
                if (_myFilterScope != value)
                {
                    _myFilterScope = value;
                    OnPropertyChanged();
                }
            }
        }
        
        /// <summary>
        /// Hides the base service with a typed view; the getter returns null when the base holds a
        /// service that is not an IRequestService.
        /// </summary>
        protected new IRequestService service
        {
            get => base.service as IRequestService;
            set => base.service = value;
        }
        
        /// <summary>
        /// Kept so RefreshFilter can toggle its visibility; it stays null until InitFilter adds it
        /// to PreferentialSections.
        /// </summary>
        private Divider Divider { get; set; }

        public RequestListingViewModel(MainRequestManager manager) : base(manager)
        {
            requestManager = manager;
            service = new RequestService();
            // Record creation is offered only when the ACL grants Create on the request helpdesk
            // module.
            CanCreateRecord = Acl.Access(Acl.Modules.request_helpdesk, Acl.Action.Create, false);
            
        }

        protected override async Task<ColumnsConfig> CreateColumnsConfig()
        {
            // Builds the column configuration on the thread pool so the caller's thread is not
            // blocked.
            return await Task.Run(() => RequestColumns.Create());
        }

        protected override async Task<Request> CreateReturnItem(bool notify = true)
        {
            // Creates an empty request through the service and stores it locally before returning
            // it; CreateItemFromFilter passes notify false, so that path saves without
            // notification.
            Request req = await service.Create(0, 0, 0);

            await service.SaveLocal(req, notify, false);

            return req;
        }

        protected override void InitFilter()
        {
            // Each call replaces the whole group list, and the groups are added in display order:
            // scopes, preferential filters, then other filters.
            Model.FilterItems = new List<BaseToolGroup>();

            #region Scopes
            
            // Scope items carry string ids ("my", "open", "completed", "all"), which RefreshFilter
            // compares with Model.SelectedScope.
            Model.Scopes = new SegmentToolGroup
            {
                Title = Language.Translate("prilatix_req_status"),
                TableAction = BaseToolGroup.TableClickAction.Refresh,
                Items = new List<BaseToolItem>()
            };
            
            Model.FilterMyOpen = CreateScopeItem("my", "prilatix_request_my_open_lbl", "ico-filter-folder");
            Model.FilterOpen = CreateScopeItem("open", "prilatix_request_open_lbl", "ico-filter-folder");
            Model.FilterCompleted = CreateScopeItem("completed", "prilatix_request_completed_lbl", "ico-filter-folder");
            Model.FilterAll = CreateScopeItem("all", "prilatix_request_all_lbl", "ico-filter-folder");
            
            Model.Scopes.Items.Add(Model.FilterMyOpen);
            Model.Scopes.Items.Add(Model.FilterOpen);
            Model.Scopes.Items.Add(Model.FilterCompleted);
            Model.Scopes.Items.Add(Model.FilterAll);
            
            Model.FilterItems.Add(Model.Scopes);
            
            #endregion

            // The last chosen scope is kept in the DbSetting row FilterScope.Value. When that row
            // is missing, "my" is stored, so the next load finds a value and the panel opens on
            // "my".
            Model.SelectedScope = PrilatixRepository.GetItem<DbSetting>((int)FilterScope.Value)?.value;
            if (Model.SelectedScope == null)
            {
                PrilatixRepository.SaveItem(new DbSetting
                {
                    id = (int)FilterScope.Value,
                    value = "my"
                });
                Model.SelectedScope = "my";
            }
            
            #region Preferential Filter

            Model.PreferentialSections = new SegmentToolGroup
            {
                Title = Language.Translate("main_request_setting_sort_preferentialListing_lbl"),
                TableAction = BaseToolGroup.TableClickAction.Refresh,
                Items = new List<BaseToolItem>()
            };

            // Preferential ids are shared by pairs: 0 all, 10 awaiting response, 11 missed
            // completion. The "my" variants reuse 0, 10 and 11 and add 12 (missed reaction) and 13
            // (completion today or tomorrow). Only one variant of a pair is shown in a given
            // scope, so one FilterTagId keeps its meaning across scopes.
            Model.PreferentialAll =
                CreatePreferentialItem(0, "prilatix_request_all_lbl", "ico-filter-my", PrilatixColors.DefaultForeground);
            Model.PreferentialAwaiting =
                CreatePreferentialItem(10, "preferential_listing_response_api", "ico-filter-awaiting", PrilatixColors.DefaultForeground);
            Model.PreferentialMissedCompletion = CreatePreferentialItem(11,
                "preferential_listing_completion", "ico-filter-missed", PrilatixColors.NotificationBoxError);

            // The "my" variants pass setMargin true, which indents them by 10 on the left. The two
            // missed items also pass highlightCountOnly false, and that makes them the only items
            // whose IconAllowed SetCounts switches.
            Model.PreferentialMy =
                CreatePreferentialItem(0, "prilatix_default_my", "ico-filter-my", PrilatixColors.DefaultForeground, true);
            Model.PreferentialMyAwaiting = CreatePreferentialItem(10,
                "preferential_listing_response_api", "ico-filter-awaiting", PrilatixColors.DefaultForeground, true);
            Model.PreferentialMyMissedCompletion = CreatePreferentialItem(11,
                "preferential_listing_completion", "ico-filter-missed", PrilatixColors.NotificationBoxError, true, false);
            Model.PreferentialMyMissedReaction = CreatePreferentialItem(12,
                "preferential_listing_reaction", "ico-filter-missed", PrilatixColors.NotificationBoxError, true, false);
            Model.PreferentialMyTodo = CreatePreferentialItem(13,
                "req_completion_today_tomorrow", "ico-filter-awaiting", PrilatixColors.DefaultForeground, true);

            // Sub-scope ids 100 to 102 go to requestManager.MyFilterScope, not to FilterTagId, so
            // a sub-scope and a preferential tag can be active together.
            Model.MyFilterAll = CreateMyFilterScopeItem(100, "my_all", "ico-filter-my");
            Model.MyFilterSolver = CreateMyFilterScopeItem(101, "preferential_listing_my_assignee_me", "ico-filter-my");
            Model.MyFilterOther = CreateMyFilterScopeItem(102, "my_other", "ico-filter-other");
            
            // The prioritize toggle writes "true" or "false" only when that differs from the
            // stored value, and refreshes only then. Repeating the current state triggers no
            // reload.
            Model.PreferentialPrioritizeMy = new CheckToolItem
            {
                Title = Language.Translate("prilatix_filter_prioritize_mine"),
                Command = new Command
                {
                    ExecuteCmd = async obj =>
                    {
                        // Command arguments that are not a bool are ignored.
                        if (obj is bool value)
                        {
                            if (PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.RequestPrioritizeMine)
                                ?.value != value.ToString().ToLower())
                            {
                                PrilatixRepository.SaveItem(new DbSetting
                                {
                                    id = (int)DbSetting.Id.RequestPrioritizeMine,
                                    value = value.ToString().ToLower()
                                });
                                await Refresh(false);
                            }
                        }
                    }
                }
            };

            // The order of insertion is the display order. The Divider separates the three "my"
            // sub-scopes from the preferential items that follow.
            Model.PreferentialSections.Items.Add(Model.MyFilterAll);
            Model.PreferentialSections.Items.Add(Model.MyFilterSolver);
            Model.PreferentialSections.Items.Add(Model.MyFilterOther);
            Model.PreferentialSections.Items.Add(Divider = new Divider());
            Model.PreferentialSections.Items.Add(Model.PreferentialAll);
            Model.PreferentialSections.Items.Add(Model.PreferentialAwaiting);
            Model.PreferentialSections.Items.Add(Model.PreferentialMissedCompletion);
            Model.PreferentialSections.Items.Add(Model.PreferentialMy);
            Model.PreferentialSections.Items.Add(Model.PreferentialMyAwaiting);
            Model.PreferentialSections.Items.Add(Model.PreferentialMyTodo);
            Model.PreferentialSections.Items.Add(Model.PreferentialMyMissedReaction);
            Model.PreferentialSections.Items.Add(Model.PreferentialMyMissedCompletion);
            Model.PreferentialSections.Items.Add(Model.PreferentialPrioritizeMy);

            Model.FilterItems.Add(Model.PreferentialSections);
            
            #endregion

            #region Other
            // Each of these check filters persists its own DbSetting row, and RefreshFilter
            // restores them from those rows.
            Model.OtherFilters = new SegmentToolGroup
            {
                Title = Language.Translate("preferential_listing_other_api"),
                TableAction = BaseToolGroup.TableClickAction.Refresh,
                Items = new List<BaseToolItem>()
            };

            // CreateFilterItem wires each checkbox to its DbSetting id; the with-tasks and
            // without-tasks pair is kept exclusive inside that method.
            Model.RequestFilterEnteredByMe =
                CreateFilterItem(DbSetting.Id.RequestFilterEnteredByMe, "prilatix_request_enteredByMe");
            Model.RequestFilterNoCompletionDate =
                CreateFilterItem(DbSetting.Id.RequestFilterNoCompletionDate, "prilatix_request_noCompletionDate");
            Model.RequestFilterWTasks =
                CreateFilterItem(DbSetting.Id.RequestFilterWTasks, "prilatix_request_onlyWithTask");
            Model.RequestFilterWOTasks =
                CreateFilterItem(DbSetting.Id.RequestFilterWOTasks, "prilatix_request_onlyWithoutTask");

            Model.OtherFilters.Items.Add(Model.RequestFilterEnteredByMe);
            Model.OtherFilters.Items.Add(Model.RequestFilterNoCompletionDate);
            Model.OtherFilters.Items.Add(Model.RequestFilterWTasks);
            Model.OtherFilters.Items.Add(Model.RequestFilterWOTasks);

            Model.FilterItems.Add(Model.OtherFilters);
            #endregion
        }

        // Jen u požadavků chceme dynamicky měnit stav podle toho, jak se mění risposta_dokdy
        protected override void ObjectSaved(object sender, ObjectSavedEventArgs e)
        {
            // Objects that are not a Request never reach the base handler. For a refreshing save,
            // the cached RequestBasicManager found under the original id string gets the saved
            // status as its lastState before the base processes the event.
            if (e.Object is Request r)
            {
                if (e.Refresh)
                {
                    if (ManagerCache.TryGetValue(e.OriginalId.ToString(), out var m))
                    {
                        if (m is RequestBasicManager basicManager)
                        {
                           basicManager.lastState = r.req_status;
                        }
                    }
                }
                base.ObjectSaved(sender, e);
            }
        }
        
        protected override void RefreshFilter()
        {
            foreach (var item in Model.Scopes.Items)
            {
                if (item is SegmentToolItem seg)
                {
                    // Exactly the scope item whose string id equals Model.SelectedScope is
                    // selected; the others are cleared.
                    seg.Selected = seg.Id is string i && i == Model.SelectedScope;
                }
            }

            // The completed scope shows only "All" and the prioritize toggle. FilterTagId is reset
            // to 0, so "All" (id 0) becomes the selected preferential item.
            if (SelectedScope == "completed")
            {
                Model.PreferentialAll.Hidden = false;
                Model.PreferentialPrioritizeMy.Hidden = false;

                Model.PreferentialAwaiting.Hidden = true;
                Model.PreferentialMissedCompletion.Hidden = true;
                Model.PreferentialMy.Hidden = true;
                Model.PreferentialMyMissedReaction.Hidden = true;
                Model.PreferentialMyTodo.Hidden = true;
                Model.PreferentialMyAwaiting.Hidden = true;
                Model.PreferentialMyMissedCompletion.Hidden = true;

                Model.MyFilterAll.Hidden = true;
                Model.MyFilterSolver.Hidden = true;
                Model.MyFilterOther.Hidden = true;
                Divider.Hidden = true;

                FilterTagId = 0;
            }
            else
            {
                // In the "my" scope the general items are hidden and the indented "my" variants,
                // the sub-scopes and the Divider are shown; "open" and "all" show the reverse.
                // PreferentialMy stays hidden in every scope.
                Model.PreferentialAll.Hidden = SelectedScope == "my";
                Model.PreferentialAwaiting.Hidden = SelectedScope == "my";
                Model.PreferentialMissedCompletion.Hidden = SelectedScope == "my";
                Model.PreferentialPrioritizeMy.Hidden = SelectedScope == "my";

                Model.MyFilterAll.Hidden = SelectedScope != "my";
                Model.MyFilterSolver.Hidden = SelectedScope != "my";
                Model.MyFilterOther.Hidden = SelectedScope != "my";

                Model.PreferentialMy.Hidden = true;
                Model.PreferentialMyMissedReaction.Hidden = SelectedScope != "my";
                Model.PreferentialMyTodo.Hidden = SelectedScope != "my";
                Model.PreferentialMyAwaiting.Hidden = SelectedScope != "my";
                Model.PreferentialMyMissedCompletion.Hidden = SelectedScope != "my";
                Divider.Hidden = SelectedScope != "my";
                // Ids 12 and 13 exist only among the "my" variants, so leaving "my" drops them
                // back to 0. Ids 10 and 11 survive: with tag 11 active in "my", switching to
                // "open" selects the general missed-completion item.
                if (SelectedScope != "my")
                {
                    if (FilterTagId == 12 ||
                        FilterTagId == 13)
                        FilterTagId = 0;
                }
            }

            // The stored prioritize flag is read only while its toggle is visible; a hidden toggle
            // keeps whatever Selected it had.
            if (!Model.PreferentialPrioritizeMy.Hidden)
            {
                Model.PreferentialPrioritizeMy.Selected = PrilatixRepository
                        .GetItem<DbSetting>((int) DbSetting.Id.RequestPrioritizeMine)?.value == "true";
            }
            
            // Hidden preferential items are always deselected, so only the visible variant whose
            // int id matches Model.FilterTagId can be selected.
            foreach (var item in Model.PreferentialSections.Items)
            {
                if (item is SegmentToolItem seg && seg.Tag == PreferentialFilterTag)
                {
                    if (seg.Hidden)
                    {
                        seg.Selected = false;
                    }
                    else
                    {
                        seg.Selected = seg.Id is int filterId && filterId == Model.FilterTagId;
                    }
                }
            }

            // Sub-scope items are matched against the manager's MyFilterScope rather than the tag
            // id.
            foreach (var item in Model.PreferentialSections.Items)
            {
                if (item is SegmentToolItem seg && seg.Tag == MyFilterTag)
                {
                    if (seg.Hidden)
                    {
                        seg.Selected = false;
                    }
                    else
                    {
                        // A sub-scope keeps its strong highlight only while no preferential tag is
                        // active. For example, with tag 12 chosen in "my", the selected sub-scope
                        // is drawn with the default border colour instead.
                        seg.HighlightColor = Model.FilterTagId > 0
                            ? PrilatixColors.DefaultBorder
                            : PrilatixColors.HighlightColor;
                        seg.Selected = seg.Id is int filterId && filterId == requestManager.MyFilterScope;
                    }
                }
            }

            // Each check filter is selected only when its stored value is exactly "true"; a
            // missing row counts as unchecked.
            Model.RequestFilterEnteredByMe.Selected =
                PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.RequestFilterEnteredByMe)?.value == "true";
            Model.RequestFilterNoCompletionDate.Selected =
                PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.RequestFilterNoCompletionDate)?.value == "true";
            Model.RequestFilterWTasks.Selected =
                PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.RequestFilterWTasks)?.value == "true";
            Model.RequestFilterWOTasks.Selected =
                PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.RequestFilterWOTasks)?.value == "true";
            
        }
        
        /// <summary>
        /// Copies the listed fields from the reloaded item onto the listed one and returns true
        /// when any was copied. The collections are compared by Count only, so equal-sized but
        /// different contents are not copied. A null list and an empty one differ, because
        /// null?.Count is null while the empty list gives 0.
        /// </summary>
        protected override bool RefreshVirtualField(Request originalItem, Request newItem)
        {
            bool updated = false;

            if (originalItem.devices?.Count != newItem.devices?.Count)
            {
                updated = true;
                originalItem.devices = newItem.devices;
            }

            if (originalItem.ReqToReqRelations?.Count != newItem.ReqToReqRelations?.Count)
            {
                updated = true;
                originalItem.ReqToReqRelations = newItem.ReqToReqRelations;
            }

            if (originalItem.LastAction != newItem.LastAction)
            {
                updated = true;
                originalItem.LastAction = newItem.LastAction;
            }

            if (originalItem.Offers?.Count != newItem.Offers?.Count)
            {
                updated = true;
                originalItem.Offers = newItem.Offers;
            }

            return updated;
        }
        
        protected override async Task SetCounts(CancellationToken cancelToken)
        {
            // The counts are gathered on a worker thread, and only the final assignment goes to
            // the UI thread. A hidden item's local count stays null.
            await Task.Run(() =>
            {
                try
                {
                    int? PreferentialAllCount = null;
                    int? PreferentialAwaitingCount = null;
                    int? PreferentialMissedCompletionCount = null;

                    int? PreferentialMyCount = null;
                    int? PreferentialMyAwaitingCount = null;
                    int? PreferentialMyMissedCompletionCount = null;
                    int? PreferentialMyMissedReactionCount = null;
                    int? PreferentialMyTodoCount = null;

                    int? MyFilterAllCount = null;
                    int? MyFilterSolverCount = null;
                    int? MyFilterOtherCount = null;

                    HandleCancelationToken(cancelToken);

                    if (!Model.PreferentialAll.Hidden)
                    {
                        PreferentialAllCount = requestManager.AllCount;
                    }

                    if (!Model.PreferentialAwaiting.Hidden)
                    {
                        PreferentialAwaitingCount = requestManager.FILTER_AWAIT_RESPONSE_COUNT;
                    }

                    if (!Model.PreferentialMissedCompletion.Hidden)
                    {
                        PreferentialMissedCompletionCount = requestManager.FILTER_MISSED_COMPLETTION_COUNT;
                    }

                    if (!Model.PreferentialMy.Hidden)
                    {
                        PreferentialMyCount = requestManager.AllCount;
                    }

                    if (!Model.PreferentialMyAwaiting.Hidden)
                    {
                        PreferentialMyAwaitingCount = requestManager.FILTER_AWAIT_RESPONSE_COUNT;
                    }

                    if (!Model.PreferentialMyMissedCompletion.Hidden)
                    {
                        PreferentialMyMissedCompletionCount = requestManager.FILTER_MISSED_COMPLETTION_COUNT;
                    }

                    if (!Model.PreferentialMyMissedReaction.Hidden)
                    {
                        PreferentialMyMissedReactionCount = requestManager.FILTER_MISSED_REACTION_COUNT;
                    }

                    if (!Model.PreferentialMyTodo.Hidden)
                    {
                        PreferentialMyTodoCount = requestManager.FILTER_TODO_COUNT;
                    }

                    if (!Model.MyFilterAll.Hidden)
                    {
                        MyFilterAllCount = requestManager.FILTER_MY_ALL_COUNT;
                    }

                    if (!Model.MyFilterSolver.Hidden)
                    {
                        MyFilterSolverCount = requestManager.FILTER_MY_SOLVER_COUNT;
                    }

                    if (!Model.MyFilterOther.Hidden)
                    {
                        MyFilterOtherCount = requestManager.FILTER_MY_OTHER_COUNT;
                    }

                    // A cancelled run stops here, before touching the UI, so it cannot overwrite
                    // counts from a newer run.
                    cancelToken.ThrowIfCancellationRequested();

                    // Item properties are changed only inside Application.Instance.Invoke, on the
                    // UI thread.
                    Application.Instance.Invoke(() =>
                    {
                        // Only visible items get a new Count; hidden ones keep what they had.
                        if (!Model.PreferentialAll.Hidden)
                        {
                            Model.PreferentialAll.Count = PreferentialAllCount;
                        }

                        if (!Model.PreferentialAwaiting.Hidden)
                        {
                            Model.PreferentialAwaiting.Count = PreferentialAwaitingCount;
                        }

                        if (!Model.PreferentialMissedCompletion.Hidden)
                        {
                            Model.PreferentialMissedCompletion.Count = PreferentialMissedCompletionCount;
                        }

                        if (!Model.PreferentialMy.Hidden)
                        {
                            Model.PreferentialMy.Count = PreferentialMyCount;
                        }

                        if (!Model.PreferentialMyAwaiting.Hidden)
                        {
                            Model.PreferentialMyAwaiting.Count = PreferentialMyAwaitingCount;
                        }

                        if (!Model.PreferentialMyMissedCompletion.Hidden)
                        {
                            Model.PreferentialMyMissedCompletion.Count = PreferentialMyMissedCompletionCount;
                        }

                        if (!Model.PreferentialMyMissedReaction.Hidden)
                        {
                            Model.PreferentialMyMissedReaction.Count = PreferentialMyMissedReactionCount;
                        }

                        if (!Model.PreferentialMyTodo.Hidden)
                        {
                            Model.PreferentialMyTodo.Count = PreferentialMyTodoCount;
                        }

                        if (!Model.MyFilterAll.Hidden)
                        {
                            // The sub-scopes show their count in the title, for example "Mine
                            // (5)". A null count gives empty parentheses, and DefaultTitle keeps
                            // the text untouched, so repeated runs do not stack counts.
                            Model.MyFilterAll.Title = $"{Model.MyFilterAll.DefaultTitle} ({MyFilterAllCount})";
                        }

                        if (!Model.MyFilterSolver.Hidden)
                        {
                            Model.MyFilterSolver.Title = $"{Model.MyFilterSolver.DefaultTitle} ({MyFilterSolverCount})";
                        }

                        if (!Model.MyFilterOther.Hidden)
                        {
                            Model.MyFilterOther.Title = $"{Model.MyFilterOther.DefaultTitle} ({MyFilterOtherCount})";
                        }

                        // Counts stay enabled unless all four check filters are selected, a quick
                        // filter text is set, or only unsynced records are shown. For example,
                        // with all four checked, enableCounts is false.
                        bool enableCounts = (!Model.RequestFilterEnteredByMe.Selected ||
                                             !Model.RequestFilterNoCompletionDate.Selected ||
                                             !Model.RequestFilterWTasks.Selected ||
                                             !Model.RequestFilterWOTasks.Selected)
                                            && string.IsNullOrEmpty(requestManager.QuickFilter)
                                            && !requestManager.FilterOnlyNotSynced;
                        foreach (var item in Model.PreferentialSections.Items)
                        {
                            // Only the two "my" missed items have HighlightCountOnly false, so
                            // they are the only items affected.
                            if (item is SegmentCountToolItem seg && !seg.HighlightCountOnly)
                            {
                                seg.IconAllowed = enableCounts;
                            }
                        }
                    });
                }
                catch (OperationCanceledException)
                {
                    // On cancellation every count item is cleared and every sub-scope title is
                    // restored, visible or not. Exceptions other than cancellation are not caught
                    // here and reach the awaiting caller.
                    Application.Instance.Invoke(() =>
                    {
                        Model.PreferentialAll.Count = null;
                        Model.PreferentialAwaiting.Count = null;
                        Model.PreferentialMissedCompletion.Count = null;
                        Model.PreferentialMy.Count = null;
                        Model.PreferentialMyAwaiting.Count = null;
                        Model.PreferentialMyMissedCompletion.Count = null;
                        Model.PreferentialMyMissedReaction.Count = null;
                        Model.PreferentialMyTodo.Count = null;
                        Model.MyFilterAll.Title = Model.MyFilterAll.DefaultTitle;
                        Model.MyFilterSolver.Title = Model.MyFilterSolver.DefaultTitle;
                        Model.MyFilterOther.Title = Model.MyFilterOther.DefaultTitle;
                    });
                }
            });
        }

        protected override void SetCounts()
        {
            // Starts the token-based overload with default, a token that never cancels, and does
            // not await it, so this returns before the counts are applied.
            SetCounts(default);
        }

        private CheckToolItem CreateFilterItem(DbSetting.Id id, string stringRef)
        {
            // Builds a check filter bound to one DbSetting id. Each toggle saves the new value,
            // resets paging and refreshes, even when the value has not changed.
            return new CheckToolItem
            {
                Title = Language.Translate(stringRef),
                Command = new Command
                {
                    ExecuteCmd = async obj =>
                    {
                        if (obj is bool value)
                        {
                            // LimitOffset goes back to 0 so the filtered result starts from its
                            // first page.
                            requestManager.LimitOffset = 0;
                            PrilatixRepository.SaveItem(new DbSetting
                            {
                                id = (int)id,
                                value = value.ToString().ToLower()
                            });
                            // "With tasks" and "without tasks" exclude each other: checking one
                            // stores "false" for the other. Unchecking one leaves the other
                            // unchanged.
                            if (id == DbSetting.Id.RequestFilterWTasks && value == true)
                            {
                                PrilatixRepository.SaveItem(new DbSetting
                                {
                                    id = (int)DbSetting.Id.RequestFilterWOTasks,
                                    value = (!value).ToString().ToLower()
                                });
                            }

                            if (id == DbSetting.Id.RequestFilterWOTasks && value == true)
                            {
                                PrilatixRepository.SaveItem(new DbSetting
                                {
                                    id = (int)DbSetting.Id.RequestFilterWTasks,
                                    value = (!value).ToString().ToLower()
                                });
                            }

                            await Refresh(false);
                        }
                    }
                }
            };
        }

        private SegmentToolItem CreateMyFilterScopeItem(int id, string stringRef, string imageRef)
        {
            // A "my" sub-scope command clears the preferential tag, so a sub-scope click always
            // shows the whole sub-scope, then stores the id (100 to 102) on the manager and
            // reloads from the first page.
            return new SegmentToolItem
            {
                Id = id,
                Tag = MyFilterTag,
                DefaultTitle = Language.Translate(stringRef),
                Title = Language.Translate(stringRef),
                IconResource = imageRef,
                Command = new Command
                {
                    ExecuteCmd = async _ =>
                    {
                        Model.FilterTagId = 0;
                        requestManager.LimitOffset = 0;
                        requestManager.MyFilterScope = id;
                        await Refresh(false);
                    }
                }
            };
        }

        private SegmentCountToolItem CreatePreferentialItem(int id,
            string stringRef,
            string imageRef,
            Eto.Drawing.Color countColor,
            bool setMargin = false,
            bool highlightCountOnly = true)
        {
            // A preferential command sets the tag id and reloads from the first page. It leaves
            // MyFilterScope unchanged, so in "my" the tag narrows within the chosen sub-scope.
            return new SegmentCountToolItem
            {
                Id = id,
                Tag = PreferentialFilterTag,
                CountColor = countColor,
                HighlightCountOnly = highlightCountOnly,
                DefaultTitle = Language.Translate(stringRef),
                Title = Language.Translate(stringRef),
                IconResource = imageRef,
                Margin = setMargin ? new Eto.Drawing.Padding(10, 0, 0, 0) : Eto.Drawing.Padding.Empty,
                Command = new Command
                {
                    ExecuteCmd = async _ =>
                    {
                        Model.FilterTagId = id;
                        requestManager.LimitOffset = 0;
                        await Refresh(false);
                    }
                }
            };
        }

        public override Task CreateItemFromFilter()
        {
            // Runs on the thread pool and marshals only the loading flag to the UI thread.
            return Task.Run(async () =>
            {
                try
                {
                    Application.Instance.Invoke(() => { IsLoading = true; });

                    // The new request is wrapped in a RequestBasicManager and cached under its Key
                    // before AddFromFilter runs, so the listing can find its manager when the item
                    // appears.
                    Request item = await CreateReturnItem(false);
                    if (item != null)
                    {
                        RequestBasicManager manager = new RequestBasicManager(item);
                        await manager.SetObject(item, true);

                        ManagerCache.Add(item.Key, manager);

                        await AddFromFilter(manager, item);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the creation quietly, with no error shown.
                    return;
                }
                catch (Exception e)
                {
                    // Any other failure is shown as an error notification using the exception
                    // message.
                    ErrorNotification = e.Message;
                }
                finally
                {
                    // Runs on success, cancellation and error alike, so the loading indicator is
                    // always cleared.
                    Application.Instance.Invoke(() => { IsLoading = false; });
                }
            });
        }
    }
}
