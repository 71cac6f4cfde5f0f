/*
 * Builds the discussion list panel. Its left category panel has three sections: message type,
 * request state and tags. Each row saves its choice as a DbSetting record and pushes filter
 * strings into the MainDiscussionManager before the list refreshes. InitFilter builds the rows and
 * sections, and SetSelected restores the saved choices. InitAsync then calls ChangeLbls once,
 * which writes per-type counts into the row titles and reselects the current type. FilterRefresh
 * does nothing before initialization and calls ChangeLbls after each refresh, so counts follow
 * every filter change. ChangeType refreshes only when the selected type id differs from lastTagId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using Prilatix.EventArgs;
using Eto.Drawing;
using Eto.Forms;
using RenlaVio.Controls;

namespace RenlaVio
{
    /// <summary>
    /// Most overrides below are fixed settings read by MainListPanel; the filtering logic sits in
    /// InitFilter, SetSelected, ChangeLbls, ChangeType and initTest.
    /// </summary>
    public class DiscussionListPanel : MainListPanel
    {
        /// <summary>
        /// Run by AddEmailWithReqBtn's click; when null the click does nothing.
        /// </summary>
        public Action AddEmailWithReq { get; set; }

        public Button AddEmailWithReqBtn
        {
            get
            {
                // Created on first access and cached in _addBtn, so every caller gets the same
                // button and handler.
                return _addBtn ??= new Button((o, e) => { AddEmailWithReq?.Invoke(); })
                {
                    Text = "+ " + Language.Translate("new_message_with_req"),
                    ImagePosition = ButtonImagePosition.Left,
                    BackgroundColor = ColorHelper.CdeskInternalFillOrange,
                    TextColor = ColorHelper.White,
                    Style = "mainList",
                    Height = 30,
                    MinimumSize = new Size(140, 30),
                    ID = "addFromCatalog",
                    Font = FormHelper.SansProRegular
                };
            }
        }

        public override Prilatix.MenuManager.Section Section => MenuManager.Section.Discussion;

        public override string SyncKey => "disc";

        protected override string AddButtonLabel => "+ " + Language.Translate("new_message");

        protected override bool AddButtonSupported => true;

        protected override bool CategoryPanelSupported => true;

        protected override ColumnsConfig DefaultSectionColumns => DiscussionColumns.Columns;

        protected override List<ListItem> FilterScopes => null;

        protected override bool IgnoreRefresh => true;
        protected override int ObjectFilterScope => -1;

        /// <summary>
        /// Null here makes GenerateTabs remove the layout item at index 4.
        /// </summary>
        protected override RadioButtonList RadioGroup => null;

        protected override DbSetting.Id SelectedColsId => DbSetting.Id.DiscussionSelectedCols;

        protected override CellStyle SmallCell => CellStyle.Discussion;

        protected override bool SupportsBulkEdit => true;

        protected override CheckBox TabCheckBox
        {
            get
            {
                // Built once. Its initial state comes from the DiscussionGroupByLast setting,
                // where only the exact string "true" counts as checked and a missing setting
                // counts as unchecked.
                if (_tabCheckBox == null)
                {
                    _tabCheckBox = new CheckBox
                    {
                        Text = Language.Translate("discussion_group_by_last_post"),
                        TextColor = ColorHelper.CdeskDark
                    };
                    
                    var setting = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.DiscussionGroupByLast);
                    if (setting != null && setting.value == "true")
                    {
                        _tabCheckBox.Checked = true;
                    }
                    else
                    {
                        _tabCheckBox.Checked = false;
                    }
                    
                    // A toggle saves the state in lowercase ("true"/"false"), the form the read
                    // above and initTest compare against. It then resets the saved type to "_all",
                    // because with grouping on initTest drops the received, sent and internal
                    // rows, and a saved choice could point at a row no longer shown.
                    _tabCheckBox.CheckedChanged += (sender, e) =>
                    {
                        PrilatixRepository.SaveItem(new DbSetting
                        {
                            id = (int)DbSetting.Id.DiscussionGroupByLast,
                            value = _tabCheckBox.Checked.ToString().ToLower()
                        });
                        
                        PrilatixRepository.SaveItem(new DbSetting
                        {
                            id = (int)DbSetting.Id.DiscussionFilterType, 
                            value = "_all"
                        });
                        
                        // _allItems is selected before initTest rebuilds the rows; FilterRefresh
                        // then reloads the list and, through ChangeLbls, the counts.
                        types.SelectItem(_allItems, true);
                        initTest();
                        FilterRefresh(false,false);
                    };
                }
                
                return _tabCheckBox;
            }
        }

        /// <summary>
        /// Null if BaseManager is not a MainDiscussionManager; InitAsyncInternal calls Init with
        /// MainDiscussionManager as its type argument.
        /// </summary>
        private MainDiscussionManager Manager => BaseManager as MainDiscussionManager;

        /// <summary>
        /// Rows of the type section; ChangeLbls pairs each with a count id: all 0, internal 3,
        /// received 1, sent 2.
        /// </summary>
        private ListCategoryPanel.Section.VerticalTabBar.Row _allItems = new ListCategoryPanel.Section.VerticalTabBar.Row();
        private ListCategoryPanel.Section.VerticalTabBar.Row _internalItems = new ListCategoryPanel.Section.VerticalTabBar.Row();
        private ListCategoryPanel.Section.VerticalTabBar.Row _receivedItems = new ListCategoryPanel.Section.VerticalTabBar.Row();
        private ListCategoryPanel.Section.VerticalTabBar.Row _sentItems = new ListCategoryPanel.Section.VerticalTabBar.Row();
        
        /// <summary>
        /// Sub-rows under _sentItems with count ids 21, 22 and 23; requestState is hidden when 22
        /// or 23 is selected.
        /// </summary>
        private ListCategoryPanel.Section.VerticalTabBar.Row _sentItems1 = new ListCategoryPanel.Section.VerticalTabBar.Row();
        private ListCategoryPanel.Section.VerticalTabBar.Row _sentItems2 = new ListCategoryPanel.Section.VerticalTabBar.Row();
        private ListCategoryPanel.Section.VerticalTabBar.Row _sentItems3 = new ListCategoryPanel.Section.VerticalTabBar.Row();

        private Button _addBtn;
        /// <summary>
        /// Rows of the request-state section; each saves a DiscussionFilterReqState value and sets
        /// Manager.RequestFilter.
        /// </summary>
        private ListCategoryPanel.Section.VerticalTabBar.Row allItems = new ListCategoryPanel.Section.VerticalTabBar.Row();
        /// <summary>
        /// Type id last handled; ChangeType compares the current selection against it to skip
        /// refreshes when nothing changed.
        /// </summary>
        private int lastTagId;
        private ListCategoryPanel.Section.VerticalTabBar.Row myOpenItems = new ListCategoryPanel.Section.VerticalTabBar.Row();
        private ListCategoryPanel.Section.VerticalTabBar.Row openItems = new ListCategoryPanel.Section.VerticalTabBar.Row();
        private RowHeightSlider rowHeightSlider;
        /// <summary>
        /// Limits the ChangeLbls call in InitAsync to the first run.
        /// </summary>
        private bool setLabels;

        private CheckBox _tabCheckBox;
        private ListCategoryPanel.Section tags;

        /// <summary>
        /// Tag row that SetSelected selects. InitFilter replaces it with the row whose id matches
        /// the saved DiscussionFilterTag value; with no match it stays a Row never added to the
        /// section.
        /// </summary>
        private ListCategoryPanel.Section.VerticalTabBar.Row tagToSelectItem = new ListCategoryPanel.Section.VerticalTabBar.Row();
        private ListCategoryPanel.Section types;

        private RowHeightSlider RowHeightSlider
        {
            get
            {
                // Created once and bound to the panel's Table before Init; InitFilter places it in
                // the request-state section.
                if (rowHeightSlider == null)
                {
                    rowHeightSlider = new RowHeightSlider("discussion_row_height")
                    {
                        Table = Table
                    };
                    rowHeightSlider.Init();
                }

                return rowHeightSlider;
            }
        }

        private ListCategoryPanel.Section requestState;

        public DiscussionListPanel(SizeMode mode) : base(mode)
        {
        }

        public override void FilterRefresh(bool tabbar = true, bool clearSearchBar = false)
        {
            // Row actions can fire while sections are still being built, so nothing refreshes
            // until initialized; after each refresh ChangeLbls rewrites the counts.
            if (IsInited)
            {
                base.FilterRefresh(tabbar, clearSearchBar);
                ChangeLbls();
            }
        }

        public override void GenerateTabs()
        {
            // RadioGroup is always null in this class, so this always removes the layout item at
            // index 4.
            if (RadioGroup == null)
            {
                Layout.Items.RemoveAt(4);
            }
        }

        public void ChangeLbls()
        {
            // Taken before the titles and selection change, so the reselect below does not count
            // as a new choice when ChangeType compares ids.
            lastTagId = GetTagId();

            // Example: if Manager.GetCount(0) returns 12, the title becomes the translated all
            // label followed by " (12)".
            _allItems.Title = Language.Translate("prilatix_all_lbl") + " (" + Manager.GetCount(0) + ")";
            _receivedItems.Title = Language.Translate("prilatix_user_folder_recieved") + " (" + Manager.GetCount(1) + ")";
            _sentItems.Title = Language.Translate("prilatix_user_folder_sent") + " (" + Manager.GetCount(2) + ")";
            _internalItems.Title = Language.Translate("prilatix_ff_internals") + " (" + Manager.GetCount(3) + ")";
            _sentItems1.Title = Language.Translate("prilatix_default_my") + " (" + Manager.GetCount(21) + ")";
            _sentItems2.Title = Language.Translate("my_sent_wo_req") + " (" + Manager.GetCount(22) + ")";
            _sentItems3.Title = Language.Translate("sent_wo_req") + " (" + Manager.GetCount(23) + ")";
            
            // Refreshed before selecting so the new titles show. The switch then restores the type
            // selected before, and unknown ids fall back to all.
            types.Refresh();
            
            switch (lastTagId)
            {
                case 0:
                    types.SelectItem(_allItems, true);
                    break;
                
                case 1:
                    types.SelectItem(_receivedItems, true);
                    break;
                
                case 2:
                    types.SelectItem(_sentItems, true);
                    break;
                case 21:
                    types.SelectItem(_sentItems1, true);
                    break;
                case 22:
                    types.SelectItem(_sentItems2, true);
                    break;
                case 23:
                    types.SelectItem(_sentItems3, true);
                    break;
                
                case 3:
                    types.SelectItem(_internalItems, true);
                    break;

                default:
                    types.SelectItem(_allItems, true);
                    break;
            }

            // Refreshes only if the selected id now differs from lastTagId.
            ChangeType();
        }

        public override async Task InitAsync()
        {
            await base.InitAsync();

            if (!setLabels)
            {
                setLabels = true;
                ChangeLbls();
            }
        }

        public override async Task InitAsyncInternal()
        {
            await Init<MainDiscussionManager>();
        }


        public override void RowClicked(string id, bool doubleClick)
        {
            try
            {
                // The clicked row is found by its key among Items, and the match is passed to
                // ValueChanged. Exceptions are logged, not rethrown to the table.
                var item = Items.FirstOrDefault(arg => id == arg.Key);

                    ValueChanged?.Invoke(doubleClick, new Prilatix.EventArgs.Object(item));
            }
            catch (Exception e)
            {
                PrilatixLogger.Log("test", e);
            }
        }

        public override void UpdateTableData()
        {
            UpdateTableData<Discussion>();
        }

        protected override async void AddNewBulkRecord()
        {
            await AddNewBulkRecord<Discussion>();
        }

        protected override async void AddNewBulkRecordFromFilter()
        {
            await AddNewBulkRecordFromFilter<Discussion>();
        }

        protected override void ContinueBulkEditing()
        {
            ContinueBulkEditing<Discussion>();
        }

        protected override int GetTagId()
        {
            // The type section's selected id also serves as the count id in ChangeLbls and the
            // visibility rule in ChangeType and SetSelected.
            return types.GetSelectedId();
        }

        protected override void InitFilter()
        {
            SmBtn.Visible = false;

            _allItems.Title = Language.Translate("prilatix_all_lbl");
            _allItems.Icon = "RenlaVio.Resources.filter.inbox.png";
            // Each type row saves its key in DiscussionFilterType, which SetSelected reads back at
            // startup, then calls ChangeType.
            _allItems.Action = () =>
            {
                PrilatixRepository.SaveItem(new DbSetting{id = (int)DbSetting.Id.DiscussionFilterType, value = "_all"});
                ChangeType();
            };

            _receivedItems.Title = Language.Translate("prilatix_user_folder_recieved");
            _receivedItems.Icon = "RenlaVio.Resources.filter.envelope-square.png";
            _receivedItems.Action = () =>
            {
                PrilatixRepository.SaveItem(new DbSetting{id = (int)DbSetting.Id.DiscussionFilterType, value = "_received"});
                ChangeType();
            };

            _sentItems.Title = Language.Translate("prilatix_user_folder_sent");
            _sentItems.Icon = "RenlaVio.Resources.filter.paper-plane.png";
            _sentItems.Action = () =>
            {
                PrilatixRepository.SaveItem(new DbSetting{id = (int)DbSetting.Id.DiscussionFilterType, value = "_sent"});
                ChangeType();
            };
            
            _sentItems1.Action = () =>
            {
                PrilatixRepository.SaveItem(new DbSetting{id = (int)DbSetting.Id.DiscussionFilterType, value = "_sent1"});
                ChangeType();
            };
            _sentItems2.Action = () =>
            {
                PrilatixRepository.SaveItem(new DbSetting{id = (int)DbSetting.Id.DiscussionFilterType, value = "_sent2"});
                ChangeType();
            };
            _sentItems3.Action = () =>
            {
                PrilatixRepository.SaveItem(new DbSetting{id = (int)DbSetting.Id.DiscussionFilterType, value = "_sent3"});
                ChangeType();
            };
            
            _sentItems1.Title = Language.Translate("prilatix_default_my");
            _sentItems2.Title = Language.Translate("my_sent_wo_req");
            _sentItems3.Title = Language.Translate("sent_wo_req");
            // The three sub-rows are attached only through _sentItems.SubItems; initTest never
            // adds them directly.
            _sentItems.SubItems = new List<ListCategoryPanel.Section.VerticalTabBar.Row>{_sentItems1, _sentItems2, _sentItems3} ;
            
            _internalItems.Title = Language.Translate("prilatix_ff_internals");
            _internalItems.Icon = "RenlaVio.Resources.filter.eye-slash.png";
            _internalItems.Action = () =>
            {
                PrilatixRepository.SaveItem(new DbSetting{id = (int)DbSetting.Id.DiscussionFilterType, value = "_internal"});
                ChangeType();
            };
            
            // types must exist before initTest, which clears and fills its vertical bar, and
            // before TabCheckBox is added to it.
            types = new ListCategoryPanel.Section(Language.Translate("default_type"), "");
            
            initTest();
            
            // The first access to TabCheckBox builds the checkbox here.
            types.AddControl(TabCheckBox);
            
            // Request state section
            requestState = new ListCategoryPanel.Section(Language.Translate("prilatix_req_status"), "");

            myOpenItems.Title = Language.Translate("prilatix_request_my_open_lbl");
            myOpenItems.Icon = "RenlaVio.Resources.filter.user-clock.png";
            myOpenItems.Action = () =>
            {
                PrilatixRepository.SaveItem(new DbSetting{id = (int)DbSetting.Id.DiscussionFilterReqState, value = "my_open"});
                // The open row below uses req_status under 80 instead, and the all row clears the
                // filter.
                Manager.RequestFilter = Request.MyOpenCondition();
                FilterRefresh(false, false);
            };
            
            openItems.Title = Language.Translate("prilatix_req_state_open");
            openItems.Icon = "RenlaVio.Resources.filter.check-circle.png";
            openItems.Action = () =>
            {
                PrilatixRepository.SaveItem(new DbSetting{id = (int)DbSetting.Id.DiscussionFilterReqState, value = "open"});
                Manager.RequestFilter = " Request.req_status < 80 ";
                FilterRefresh(false, false);
            };
            
            allItems.Title = Language.Translate("prilatix_all_lbl");
            allItems.Icon = "RenlaVio.Resources.filter.align-justify.png";
            allItems.Action = () =>
            {
                PrilatixRepository.SaveItem(new DbSetting{id = (int)DbSetting.Id.DiscussionFilterReqState, value = "all"});
                Manager.RequestFilter = "";
                FilterRefresh(false, false);
            };
            
            requestState.AddTabItem(myOpenItems);
            requestState.AddTabItem(openItems);
            requestState.AddTabItem(allItems);
            
            // Tags section
            var setting = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.DiscussionFilterTag);
            // A missing tag setting is stored as "0", so the no-tags row is selected on first run.
            if (setting == null)
            {
                setting = new DbSetting { id = (int)DbSetting.Id.DiscussionFilterTag, value = "0" };
                PrilatixRepository.SaveItem(setting);
            }
            
            tags = new ListCategoryPanel.Section(Language.Translate("prilatix_default_tags"), "");
            
            // Lists only tags with slug custom-tag and admin_id above 0; a row with id 0 for no
            // tags is inserted first.
            var tagsList = PrilatixRepository.Query<Tag>("SELECT TAG.id, TAG.name FROM TAG WHERE TAG.slug = ? AND TAG.admin_id > 0", "custom-tag");
            tagsList.Insert(0, new Tag
            {
                id = 0,
                name = Language.Translate("prilatix_no_tags")
            });

            // Each row's closure captures its own item, so its action filters by that tag's id.
            foreach (var item in tagsList)
            {
                var categoryItem = new ListCategoryPanel.Section.VerticalTabBar.Row()
                {
                    Title = item.name,
                    Icon = "RenlaVio.Resources.filter.tag.png",
                    Action = () =>
                    {
                        PrilatixRepository.SaveItem(new DbSetting { id = (int)DbSetting.Id.DiscussionFilterTag, value = item.id.ToString() });

                        // Example with id 7: the four patterns match tag_ids "[7]", "[7,…", "…,7]"
                        // and "…,7,…", that is 7 alone, first, last or in between. A plain
                        // substring match would also hit 17 or 70.
                        Manager.TagFilter = "";
                        if (item.id > 0)
                        {
                            Manager.TagFilter = PrilatixRepository.Or(Manager.TagFilter, "Request.tag_ids LIKE '[" + item.id + "]'");
                            Manager.TagFilter = PrilatixRepository.Or(Manager.TagFilter, "Request.tag_ids LIKE '[" + item.id + ",%'");
                            Manager.TagFilter = PrilatixRepository.Or(Manager.TagFilter, "Request.tag_ids LIKE '%," + item.id + "]'");
                            Manager.TagFilter = PrilatixRepository.Or(Manager.TagFilter, "Request.tag_ids LIKE '%," + item.id + ",%'");
                        }

                        // Wrapping keeps the joined patterns together as one group. For id 0
                        // TagFilter stays empty and unwrapped.
                        if (!string.IsNullOrEmpty(Manager.TagFilter))
                        {
                            Manager.TagFilter = " (" + Manager.TagFilter + ") ";
                        }

                        FilterRefresh(false, false);
                    }
                };

                tags.AddTabItem(categoryItem);

                // The saved tag is matched by comparing ids as text. The same TagFilter is built
                // as in the row action, but without saving or refreshing.
                if (item.id.ToString() == setting.value)
                {
                    tagToSelectItem = categoryItem;
                    
                    Manager.TagFilter = "";
                    if (item.id > 0)
                    {
                        Manager.TagFilter = PrilatixRepository.Or(Manager.TagFilter, "Request.tag_ids LIKE '[" + item.id + "]'");
                        Manager.TagFilter = PrilatixRepository.Or(Manager.TagFilter, "Request.tag_ids LIKE '[" + item.id + ",%'");
                        Manager.TagFilter = PrilatixRepository.Or(Manager.TagFilter, "Request.tag_ids LIKE '%," + item.id + "]'");
                        Manager.TagFilter = PrilatixRepository.Or(Manager.TagFilter, "Request.tag_ids LIKE '%," + item.id + ",%'");
                    }

                    if (!string.IsNullOrEmpty(Manager.TagFilter))
                    {
                        Manager.TagFilter = " (" + Manager.TagFilter + ") ";
                    }
                }
            }
            
            requestState.AddControl(RowHeightSlider);

            types.Refresh();
            tags.Refresh();
            requestState.Refresh();
            // Sections are added in display order: type, then request state, then tags.
            CategoriesPanel.AddSection(types);
            CategoriesPanel.AddSection(requestState);
            CategoriesPanel.AddSection(tags);
            
            // Runs last, after every row exists and every section is added, so saved selections
            // can be applied to them.
            SetSelected();
        }

        protected override OBJECT NewItem<OBJECT>()
        {
            return default;
        }

        protected override void OnRightClick(object sender, object obj)
        {
            try
            {
                // Only discussions with a Request get the menu; its callback reloads the list with
                // Refresh(false). Errors are logged with the type and method name.
                if (obj is Discussion item && item.Request != null)
                {
                    DiscussionContextMenu.Show(item.Request, () => { Refresh(false); }, Parent ?? this, sender);
                }
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, e);
            }
        }

        protected override void ShowBulkSaveDialog()
        {
            // Keeps only edited rows with at least one changed cell, and among those only
            // discussions with a Request; the dialog then saves those Request objects.
            var data = Table.EditedCells.Where(arg => arg.Value.CellUuids != null && arg.Value.CellUuids.Count > 0)
                .Select(arg => arg.Value.Item)
                .Where(arg => arg is Discussion discussion && discussion.Request != null)
                .Select(arg => arg as Discussion).ToList();

            var dialog = new BulkSaveDialog<Request, int>(ListingTitle.Text, "api/request/",
                "api/request/mdevice/",
                data.Select(arg => arg.Request).ToList())
            {
                ContinueAction = ContinueBulkEditing,
                FinishAction = FinishBulkEditing
            };

            // Not awaited, so this returns while the dialog is open; ContinueBulkEditing and
            // FinishBulkEditing are its continue and finish actions.
            dialog.ShowModalAsync(Table);
        }

        protected override void TableIndexChanged()
        {
        }

        private void ChangeType()
        {
            var id = GetTagId();
            
            if (id != lastTagId)
            {
                lastTagId = id;
                // Ids above 21 (sub-rows 22 and 23) hide the request-state section.
                requestState.Visible = lastTagId <= 21;
            
                FilterRefresh(false, false);
            }
        }

        private void initTest()
        {
            // Rebuilds the type rows. All always comes first; received, sent and internal are
            // added only when DiscussionGroupByLast is missing or not "true".
            types.VerticalBar.Clear();
            types.AddTabItem(_allItems);

            var setting = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.DiscussionGroupByLast);
            if (setting == null || setting.value != "true")
            {
                types.AddTabItem(_receivedItems);
                types.AddTabItem(_sentItems);
                types.AddTabItem(_internalItems);
            }
        }
        
        private void SetSelected()
        {
            // Applies the tag row chosen in InitFilter; the tag filter itself was already set
            // there.
            tags.SelectItem(tagToSelectItem, false);
            
            var setting = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.DiscussionFilterReqState);
            if (setting == null)
            {
                // The default stored here is "_all", which no case names, so it reaches allItems
                // through default, like "all".
                setting = new DbSetting { id = (int)DbSetting.Id.DiscussionFilterReqState, value = "_all" };
                PrilatixRepository.SaveItem(setting);
            }

            // The matching RequestFilter is restored together with the row; the all case leaves
            // RequestFilter untouched.
            switch (setting.value)
            {
                case "my_open":
                    requestState.SelectItem(myOpenItems, false);
                    Manager.RequestFilter = Request.MyOpenCondition();
                    break;
                case "open":
                    requestState.SelectItem(openItems, false);
                    Manager.RequestFilter = " Request.req_status < 80 ";
                    break;
                case "all":
                default:
                    requestState.SelectItem(allItems, false);
                    break;
            }
            
            var setting2 = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.DiscussionFilterType);
            if (setting2 == null)
            {
                setting2 = new DbSetting { id = (int)DbSetting.Id.DiscussionFilterType, value = "_all" };
                PrilatixRepository.SaveItem(setting2);
            }

            switch (setting2.value)
            {
                case "_received":
                    types.SelectItem(_receivedItems, false);
                    break;
                case "_sent":
                    types.SelectItem(_sentItems, false);
                    break;
                case "_sent1":
                    types.SelectItem(_sentItems1, false);
                    break;
                case "_sent2":
                    types.SelectItem(_sentItems2, false);
                    break;
                case "_sent3":
                    types.SelectItem(_sentItems3, false);
                    break;
                case "_internal":
                    types.SelectItem(_internalItems, false);
                    break;
                case "_all":
                default:
                    types.SelectItem(_allItems, false);
                    break;
            }

            // Same visibility rule as ChangeType, applied to the restored type.
            requestState.Visible = GetTagId() <= 21;
        }
    }
}
