/*
 * Shows announcements in the main list panel with a category side panel, a category filter and
 * bulk editing. Init loads a MainAnnouncementManager, and RowClicked searches that manager's
 * SearchItems to turn a clicked row id into the Announcement passed through ValueChanged. The
 * filter scopes and the status tabs are built once and then reused. For bulk editing, NewItem
 * hands out temporary ids for unsaved rows. ShowBulkSaveDialog gathers the edited announcements
 * and opens a BulkSaveDialog whose continue and finish actions call back into this panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prilatix;
using static Prilatix.Enums;
using Prilatix.EventArgs;
using Eto.Forms;

namespace RenlaVio
{
    public class AnnouncementListPanel : MainListPanel
    {
        /// <summary>
        /// The as cast gives null when BaseManager is not a MainAnnouncementManager; RowClicked
        /// then throws inside its try and raises no event.
        /// </summary>
        private MainAnnouncementManager Manager => BaseManager as MainAnnouncementManager;

        public AnnouncementListPanel(MainListPanel.SizeMode mode) : base(mode)
        {
        }

        public override MenuManager.Section Section => MenuManager.Section.Announcements;

        public override string SyncKey => "anno";

        protected override bool CategoryPanelSupported => true;

        protected override ColumnsConfig DefaultSectionColumns => AnnouncementColumns.Columns;

        protected override List<ListItem> FilterScopes
        {
            get
            {
                // Built on first read and reused for as long as _filterScopes stays set.
                if (this._filterScopes == null)
                {
                    this._filterScopes = new List<ListItem>();
                    List<ValroRo.InovaObject> inovaObjectList = EnumManager.AnnouncementCategories(-1, true);
                    this._filterScopes.Add(new ListItem()
                    {
                        Key = "all",
                        Text = Language.Translate("cdesk_task_all_lbl")
                    });
                    // The list starts with the "all" entry, and each category follows with its id
                    // as text for the key, so id 7 gives key "7"; categories with a null or empty
                    // value are skipped.
                    foreach (ValroRo.InovaObject inovaObject in inovaObjectList)
                    {
                        if (!string.IsNullOrEmpty(inovaObject.value))
                            this._filterScopes.Add(new ListItem()
                            {
                                Key = inovaObject.id.ToString(),
                                Text = inovaObject.value
                            });
                    }
                }

                return this._filterScopes;
            }
        }

        protected override string LocalFilterLbl => Language.Translate("cdesk_wall_category");

        protected override int ObjectFilterScope => 14004;

        protected override RadioButtonList RadioGroup => (RadioButtonList) null;

        protected override DbSetting.Id SelectedColsId => DbSetting.Id.AnnoSelectedCols;

        protected override CellStyle SmallCell => CellStyle.Anno;

        protected override bool SupportsBulkEdit => true;

        public override void GenerateTabs()
        {
            // Returns at once if the tabs already exist, so repeated calls never add the section
            // twice.
            if (this.tabFilter != null)
                return;
            this.tabFilter = new ListCategoryPanel.Section(Language.Translate("req_proposal_status_lbl"), "");
            ListCategoryPanel.Section.VerticalTabBar.Row row1 = new ListCategoryPanel.Section.VerticalTabBar.Row();
            row1.Title = Language.Translate("cdesk_anno_active");
            // Every row runs the same FilterRefresh(false, true); the three rows differ only in
            // their titles.
            row1.Action = (Action) (() => this.FilterRefresh(false, true));
            ListCategoryPanel.Section.VerticalTabBar.Row row2 = row1;
            this.tabFilter.AddTabItem(row2);
            row1 = new ListCategoryPanel.Section.VerticalTabBar.Row();
            row1.Title = Language.Translate("cdesk_anno_inactive");
            row1.Action = (Action) (() => this.FilterRefresh(false, true));
            ListCategoryPanel.Section.VerticalTabBar.Row row3 = row1;
            this.tabFilter.AddTabItem(row3);
            row1 = new ListCategoryPanel.Section.VerticalTabBar.Row();
            row1.Title = Language.Translate("cdesk_task_all_lbl");
            row1.Action = (Action) (() => this.FilterRefresh(false, true));
            ListCategoryPanel.Section.VerticalTabBar.Row row4 = row1;
            this.tabFilter.AddTabItem(row4);
            this.tabFilter.Refresh();
            this.CategoriesPanel.AddSection(this.tabFilter);
        }

        public override async System.Threading.Tasks.Task InitAsyncInternal()
        {
            await this.Init<MainAnnouncementManager>(false);
        }

        public override void RowClicked(string position, bool doubleClick)
        {
            try
            {
                // position holds the row's announcement id as text; a non-numeric value, or an id
                // absent from SearchItems, throws, and the catch drops the click without raising
                // ValueChanged.
                int requestId = Convert.ToInt32(position);
                Announcement sender = ((IEnumerable<Announcement>) this.Manager.SearchItems).Where<Announcement>((Func<Announcement, bool>) (arg => requestId == arg.id)).ToList<Announcement>()[0];
                // ValueChanged gets doubleClick as its sender and the matched announcement wrapped
                // in Prilatix.EventArgs.Object.
                if (this.ValueChanged == null) return;
                this.ValueChanged((object) doubleClick, new Prilatix.EventArgs.Object((object) sender));
            }
            catch
            {
            }
        }

        /// <summary>
        /// This method and the bulk methods below only hand the Announcement type to the generic
        /// base routines.
        /// </summary>
        public override void UpdateTableData()
        {
            this.UpdateTableData<Announcement>();
        }

        protected override async void AddNewBulkRecord()
        {
            await this.AddNewBulkRecord<Announcement>();
        }

        protected override async void AddNewBulkRecordFromFilter()
        {
            await this.AddNewBulkRecordFromFilter<Announcement>();
        }

        protected override void ContinueBulkEditing()
        {
            this.ContinueBulkEditing<Announcement>();
        }

        protected override OBJECT NewItem<OBJECT>()
        {
            // Only an Announcement gets an id and New status; any other OBJECT type returns
            // default, which is null for reference types.
            object obj1 = (object) Activator.CreateInstance<OBJECT>();
            if (obj1 is Announcement announcement)
            {
                // lastNew is the unsaved announcement with the highest id among the table's edited
                // rows, or null if there is none.
                Announcement lastNew = this.Table.EditedCells
                    .Where(arg => arg.Value.Item is Announcement item && item.mobile_sync == ObjectStatus.New)
                    .Select(arg => arg.Value.Item as Announcement).OrderByDescending(arg => arg.id).FirstOrDefault();
                // Temporary ids for unsaved rows step by 2 from the highest id already given to a
                // new row, so new rows in one session never share an id. With no new rows yet, the
                // first id is the highest stored announcement id plus 123456; with 10 as that id it
                // gives 123466, then 123468, 123470.
                announcement.id = lastNew != null ? lastNew.id + 2 : PrilatixRepository.MaxId<Announcement>() + 123456;
                // Marking the row New is what lets later calls find it in EditedCells as lastNew.
                announcement.mobile_sync = ObjectStatus.New;
                return (OBJECT) obj1;
            }
            return default;
        }

        /// <summary>
        /// Right-click does nothing in this panel.
        /// </summary>
        protected override void OnRightClick(object sender, object obj)
        {
        }

        protected override void ShowBulkSaveDialog()
        {
            // Only rows with at least one edited cell UUID are sent, and any item that is not an
            // Announcement is dropped.
            List<Announcement> changedItems = this.Table.EditedCells
                .Where(arg => arg.Value.CellUuids != null && arg.Value.CellUuids.Count > 0).Select(arg => arg.Value.Item)
                .ToList().Where(arg => arg is Announcement).Select(arg => arg as Announcement).ToList();
            // The dialog is given the "api/announcement" and "api/announcement/mdevice/" routes
            // and the ListingTitle text, and it opens modally over the table.
            new BulkSaveDialog<Announcement, Announcement>(this.ListingTitle.Text,
                    "api/announcement", "api/announcement/mdevice/", changedItems)
                {
                    // The dialog's continue and finish actions call back into this panel's
                    // ContinueBulkEditing and FinishBulkEditing.
                    ContinueAction = new Action(this.ContinueBulkEditing),
                    FinishAction = new Action(this.FinishBulkEditing)
                }.ShowModalAsync((Control)this.Table);
        }
    }
}
