/*
 * Shows Wall records under the noticeboard section, using the same MainListPanel machinery as the
 * task listing plus a delete button, three folder scopes and a folder tab section. Deleting takes
 * the rows marked selectedInList from the manager's SearchItems and asks the server to delete them
 * all in one request. Only when the reply is clean are those rows removed from the local Wall
 * table and the list reloaded. The tab actions and SetSelectedFilters share local setting 13005:
 * the actions write it, and SetSelectedFilters reads it back to reselect the matching row. Bulk
 * edits gather in Table.EditedCells and go through BulkSaveDialog to the wall API endpoints.
 */
using Prilatix;
using Eto.Forms;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Control = Eto.Forms.Control;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio
{
    public class WallListPanel : MainListPanel
    {

        /// <summary>
        /// DelButton creates this lazily and then keeps it, so the click handler and the styling
        /// are applied only once.
        /// </summary>
        Button _delButton;
        public Button DelButton
        {
            get
            {
                if (_delButton == null)
                {
                    _delButton = new Button((sender, e) =>
                    {
                        // The delete work runs on a background task. Every UI call inside it, such
                        // as a message box or the progress dialog, is marshalled back through
                        // Application.Instance.Invoke.
                        Task.Factory.StartNew(() =>
                        {
                            // These are the ids of the rows ticked in the list. If none are
                            // ticked, the user gets a no-changes notice and no request is sent.
                            var toBeDeleted = Manager.SearchItems.Where(arg=>arg.selectedInList).Select(arg => arg.id).ToList();
                            if (toBeDeleted == null || toBeDeleted.Count == 0)
                            {
                                Application.Instance.Invoke(() =>
                                {
                                    MessageBox.Show(Language.Translate("prilatix_no_changes"), MessageBoxType.Information);
                                });
                            }
                            else
                            {
                                // The progress dialog is created on the UI thread and captured in
                                // this variable so the final Invoke can close it.
                                DialogProgressBar progress = null;
                                Application.Instance.Invoke(() =>
                                {
                                    progress = new DialogProgressBar(Language.Translate("prilatix_sebding_request_lbl"));
                                    progress.ShowModalAsync();
                                });
                                // All ids go into one path segment, joined by commas. For ids 3, 7
                                // and 12 the request path is api/wall/3,7,12, sent with an empty
                                // parameter dictionary.
                                IRestResponse<ApiPortal.ApiResponse<int>> response = ApiPortal.Delete<int>("api/wall/" + string.Join(',', toBeDeleted), new Dictionary<string, object>());
                                // The local rows are removed only after the server reply contains
                                // a message with no error text. If the reply has no data or no Msg,
                                // nothing is deleted locally and the user sees no message.
                                if (response.Data?.Msg!=null)
                                {
                                    string err = response.Data.Msg.GetErr();
                                    if (string.IsNullOrEmpty(err))
                                    {
                                        // The same comma-joined list forms the IN clause, for
                                        // example id in (3,7,12), so the local rows removed match
                                        // the ids sent to the server.
                                        PrilatixRepository.Execute("DELETE  FROM Wall WHERE id in ("+ string.Join(',', toBeDeleted)+")");
                                        Refresh();
                                    }
                                    else
                                    {
                                        // A non-empty error text from the server is shown to the
                                        // user, and the local rows stay as they were.
                                        Application.Instance.Invoke(() =>
                                        {
                                            MessageBox.Show(err, MessageBoxType.Information);
                                        });
                                    }
                                }
                                // This step runs on every path that reached the request, including
                                // error replies and replies without a message, so the progress
                                // dialog is always closed.
                                Application.Instance.Invoke(() =>
                                {
                                    if (progress != null)
                                    {
                                        progress.Close();
                                        progress.Dispose();
                                        progress = null;
                                    }
                                });
                            }
                        });
                    })
                    {
                        Text = Language.Translate("server_conflict_deleteBtn_lbl")
                    };
                    _delButton.BackgroundColor = ColorHelper.CellRed;
                    _delButton.TextColor = ColorHelper.White;
                    _delButton.Style = "mainList";
                    _delButton.Height = 30;
                    _delButton.Font = FormHelper.SansProRegular;
                }
                return _delButton;
            }
        }
        public override MenuManager.Section Section => MenuManager.Section.Noticeboard;

        public override string SyncKey => "wall";
        protected override bool CategoryPanelSupported => true;
        protected override ColumnsConfig DefaultSectionColumns => WallColumns.Columns;
        /// <summary>
        /// The scopes are built on first read and cached in _filterScopes. The keys received, sent
        /// and unassigned identify the scopes, and their texts are translated only at that first
        /// read.
        /// </summary>
        protected override List<ListItem> FilterScopes
        {
            get
            {
                if (_filterScopes == null)
                {
                    _filterScopes = new List<ListItem>();
                    _filterScopes.Add(new ListItem { Key = "received", Text = Language.Translate("prilatix_user_folder_recieved") });
                    _filterScopes.Add(new ListItem { Key = "sent", Text = Language.Translate("prilatix_user_folder_sent") });
                    _filterScopes.Add(new ListItem { Key = "unassigned", Text = Language.Translate("prilatix_user_folder_unassigned") });
                }
                return _filterScopes;
            }
        }
        protected override string LocalFilterLbl => Language.Translate("req_proposal_status_lbl");
        protected override int ObjectFilterScope => 13004;
        protected override RadioButtonList RadioGroup => null;
        protected override DbSetting.Id SelectedColsId => DbSetting.Id.WallSelectedCols;
        protected override string SharedFilterLbl => Language.Translate("prilatix_wall_categoryxx");
        protected override CellStyle SmallCell => CellStyle.Wall;
        protected override bool SupportsBulkEdit => true;
        /// <summary>
        /// This is null when BaseManager is not a MainWallManager, which is why InitAsyncInternal
        /// must run before any row or delete action.
        /// </summary>
        MainWallManager Manager => BaseManager as MainWallManager;

        public WallListPanel(SizeMode mode)
           : base(mode)
        {
        }

        /// <summary>
        /// The first row is "all", followed by one row per configured user folder. Each row resets
        /// setting 13005 to "0" before refreshing; the folder choice is stored locally and is
        /// re-read by SetSelectedFilters.
        /// </summary>
        public override void GenerateTabs()
        {
            if (tabFilter == null)
            {
                tabFilter = new ListCategoryPanel.Section(Language.Translate("prilatix_wall_user_folders"));
                var row = new ListCategoryPanel.Section.VerticalTabBar.Row();
                row.Title = Language.Translate("prilatix_task_all_lbl");
                row.Action = (() =>
                {
                    // SaveItem runs before FilterRefresh, so the stored folder value is already in
                    // place when the refresh runs.
                    PrilatixRepository.SaveItem( new DbSetting() { id = 13005, value = "0" }, false, true);
                    this.FilterRefresh(false);
                });
                // A row object is created for each entry in PrilatixApp.Config.UserFolders and
                // titled with the folder's name.
                foreach (var folder in PrilatixApp.Config.UserFolders)
                {
                    row = new ListCategoryPanel.Section.VerticalTabBar.Row();
                    row.Title = folder.name;
                    row.Action = (() =>
                    {
                        PrilatixRepository.SaveItem( new DbSetting() { id = 13005, value = "0" }, false, true);
                        this.FilterRefresh(false);
                    });
                }
                // The section is refreshed once after the loop and then attached to the categories
                // panel, and the tabFilter null check keeps this to a single build.
                tabFilter.Refresh();
                CategoriesPanel.AddSection(tabFilter);
            }
        }

        public override async Task InitAsyncInternal()
        {
            await Init<MainWallManager>();
        }

        public override void RowClicked(string position, bool doubleClick)
        {
            try
            {
                // A non-numeric position throws, and the empty catch drops the click.
                int id = Convert.ToInt32(position);
                // If no item has the parsed id, the [0] index throws and no ValueChanged event is
                // raised.
                var item = Manager.SearchItems.Where(arg => id == arg.id).ToList()[0];
                this.ValueChanged?.Invoke(doubleClick, new Prilatix.EventArgs.Object(item));
            }
            catch { }
        }

        public override void UpdateTableData()
        {
            UpdateTableData<Prilatix.Wall>();
        }

        protected override async void AddNewBulkRecord()
        {
            await AddNewBulkRecord<Wall>();
        }

        protected override async void AddNewBulkRecordFromFilter()
        {
            await AddNewBulkRecordFromFilter<Wall>();
        }

        protected override void ContinueBulkEditing()
        {
            ContinueBulkEditing<Wall>();
        }

        /// <summary>
        /// Returns null for any type other than Wall. New posts get a temporary id and are marked
        /// New, with the same id scheme as tasks: the highest pending id plus 2, or the highest
        /// stored id plus 123456.
        /// </summary>
        protected override OBJECT NewItem<OBJECT>()
        {
            OBJECT item = new OBJECT();
            if (item is Wall)
            {
                // Only edited items that are Wall records with mobile_sync New are considered when
                // choosing the next temporary id.
                var filteredTasks = Table.EditedCells.Where(arg => (arg.Value.Item as Wall)?.mobile_sync == Enums.ObjectStatus.New).Select(arg => arg.Value.Item as Wall);
                var orderedTasks = filteredTasks.OrderByDescending(arg => arg.id);
                var lastTask = orderedTasks.FirstOrDefault();
                (item as Wall).id = lastTask != null ? lastTask.id + 2 : PrilatixRepository.MaxId<Prilatix.Wall>() + 123456;
                (item as Wall).mobile_sync = Enums.ObjectStatus.New;
                return item;
            }
            else
                return default;
        }

        protected override void OnRightClick(object sender, object obj)
        {
            try
            {
                if (obj is Prilatix.Wall item)
                {
                    WallContextMenu.Show(item, () => Refresh(), this.Parent ?? this, sender);
                }
            }
            catch (Exception ex)
            {
                // Failures here are logged under the declaring type and method name, for example
                // RenlaVio.WallListPanel/OnRightClick, while failed row clicks are silently
                // ignored.
                PrilatixLogger.Log($"{MethodBase.GetCurrentMethod().DeclaringType?.ToString()}/{MethodBase.GetCurrentMethod().Name}", ex);
            }
        }
        protected override void SetSelectedFilters()
        {
            // The base selection runs first, and then the folder tab is reselected from setting
            // 13005.
            base.SetSelectedFilters();

            if (tabFilter != null)
            {
                DbSetting folderSetting = PrilatixRepository.GetItem<DbSetting>(13005);
                // A row is selected when its Id is a string equal to the stored value. With the
                // value "0", only a row whose Id is "0" matches, and when the setting is missing,
                // nothing is selected.
                foreach (ListCategoryPanel.Section.VerticalTabBar.Row obj in localFilter.VerticalBar.controls)
                {
                    if (folderSetting != null && obj.Id is string folderId && folderId == folderSetting.value)
                        localFilter.SelectItem(obj, true);
                }
            }
        }

        protected override void ShowBulkSaveDialog()
        {
            // Only Wall records with at least one changed cell are offered for saving.
            var recordsToShow = Table.EditedCells.Where(arg => arg.Value.CellUuids != null && arg.Value.CellUuids.Count > 0).Select(arg => arg.Value.Item).ToList().Where(arg => arg is Wall).Select(arg => arg as Wall).ToList();
            // The wall dialog takes Wall as its second type argument, where the task dialog takes
            // int, and both use the same continue and finish callbacks.
            var dlg = new BulkSaveDialog<Wall, Wall>(ListingTitle.Text, "api/wall", "api/wall/mdevice/", recordsToShow) { ContinueAction = ContinueBulkEditing, FinishAction = FinishBulkEditing };
            dlg.ShowModalAsync(Table);
        }

    }
}
