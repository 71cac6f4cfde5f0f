/*
 * Shows log entries in a read-only list panel built on MainListPanel, with a right-click menu to
 * copy or delete one entry. The constructor lays out the controls through ChangeStyle,
 * InitAsyncInternal sets up a MainLogManager, and UpdateTableData later copies that manager's
 * SearchItems into the list on the UI thread. The radio group is created lazily and offers three
 * filter choices with the keys "-1", "0" and "1". Adding, sorting, row clicks and bulk editing are
 * left as empty overrides.
 */
using System;
using System.Collections.Generic;
using static RenlaVio.MainListPanel;
using Prilatix;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Eto.Drawing;
using Eto.Forms;
using static Prilatix.MenuManager;

namespace RenlaVio
{
    public class LogListPanel : MainListPanel
    {
        public override Section Section => Section.Log;
        public override string SyncKey => "";
        protected override bool AddButtonSupported => false;
        protected override ColumnsConfig DefaultSectionColumns => LogColumns.Columns; 
        protected override List<ListItem> FilterScopes => null;
        protected override int ObjectFilterScope => -1;
        protected override RadioButtonList RadioGroup
        {
            get
            {
                // The radio list is built on first access only, so the SelectedKeyChanged handler
                // is attached exactly once however often the property is read.
                if (_radioGroup == null)
                {
                    _radioGroup = new RadioButtonList
                    {
                        Spacing = new Size(20, 5),
                        TextColor = ColorHelper.DetailTitleColor
                    };
                    _radioGroup.SelectedKeyChanged += RadioGroupSelectedKeyChanged;
                }
                return _radioGroup;
            }
        }
        protected override DbSetting.Id SelectedColsId => DbSetting.Id.LogSelectedCols;
        protected override CellStyle SmallCell => CellStyle.Log;
        protected override Action SortClick => () => { };
        /// <summary>
        /// The `as` cast yields null when BaseManager is not a MainLogManager, and UpdateTableData
        /// dereferences it without a check.
        /// </summary>
        private MainLogManager Manager => BaseManager as MainLogManager;
        public LogListPanel() : base(SizeMode.Undefined)
        {
            // Runs the layout build at construction, so the panel has its controls before any
            // async initialisation.
            ChangeStyle();
        }

        public override void GenerateTabs()
        {
            // Clearing first lets this run again without duplicating the three choices.
            RadioGroup.Items.Clear();
            RadioGroup.Items.Add(Language.Translate("cdesk_all_lbl"), "-1");
            RadioGroup.Items.Add("Http", "0");
            RadioGroup.Items.Add("Local", "1");
        }
        public override void ChangeStyle()
        {
            // All three layouts are emptied before rebuilding, so a repeated call replaces the
            // controls instead of stacking them; InitControlsLayout runs before ControlsLayout is
            // added.
            SearchLayout.Items.Clear();
            TitleLayout.Items.Clear();
            Layout.Items.Clear();
            InitControlsLayout();
            TitleLayout.Items.Add(BulkEditLayoutItem);
            SearchLayout.Items.Add(SearchBoxItem);
            Layout.Items.Add(SearchLayout);
            Layout.Items.Add(TableFilterScrollable);
            Layout.Items.Add(ControlsLayout);
            Layout.Items.Add(TabLayout);
            Layout.Items.Add(ListMainPanelItem);
        }

        public override async Task InitAsyncInternal()
        {
            // The type argument must match the MainLogManager that the Manager property casts to.
            await this.Init<MainLogManager>(false);
        }

        public override void RowClicked(string position, bool doubleClick)
        {
        }

        public override void UpdateTableData()
        {
            // Invoke runs the update on the UI thread, so this can be called from background work.
            Application.Instance.Invoke(() =>
            {
                Items.Clear();
                // A null or empty result yields one translated placeholder row instead of an empty
                // list.
                if (Manager.SearchItems != null && Manager.SearchItems.Count > 0)
                {
                    SetRowStyle(); 
                    Items.AddRange(Manager.SearchItems);
                }
                else
                {
                    Items.Add(new ListItem() { Text = Language.Translate("cm_no_items_filter") });
                }

                // Runs in both branches, so the progress bar is hidden even when nothing was
                // found.
                HideProgressBar();
            });
        }

        protected override void AddNewBulkRecord()
        {

        }

        protected override void AddNewBulkRecordFromFilter()
        {

        }
        protected override void ContinueBulkEditing() { }

        protected override void OnRightClick(object sender, object obj)
        {
            // Any exception while building or showing the menu is swallowed, so a failed
            // right-click does nothing.
            try
            {
                // Only PrilatixLog rows get a menu; any other object, such as the placeholder row,
                // opens nothing.
                if (obj is PrilatixLog item)
                {
                    ContextMenu Menu = new ContextMenu();
                    Command CopyCommand = new Command((commandSender, e) =>
                    {
                        // The clipboard is cleared before the entry's text is set.
                        Clipboard.Instance.Clear();
                        Clipboard.Instance.Text = item.text;
                    })
                    { MenuText = Language.Translate("cdesk_default_copy") };

                    Command DeleteCommand = new Command((commandSender, e) =>
                    {
                        PrilatixRepository.DeleteItem<PrilatixLog>(item.id);
                        // After the repository deletes the entry by id, the list is refreshed so
                        // the row disappears.
                        Refresh(false);
                    })
                    { MenuText = Language.Translate("server_conflict_deleteBtn_lbl") };
                    Menu.Items.Add(CopyCommand);
                    Menu.Items.Add(DeleteCommand);
                    
                    Menu.Show();
                }
            }
            catch { }
        }

    }
}
