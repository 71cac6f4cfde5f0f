/*
 * Specializes the shared list panel for the contract section. It sets the section, sync key,
 * default columns, column-selection setting and cell style, turns bulk editing on, and has no
 * filter scopes and no radio group. Clicked rows are resolved by id against the
 * MainContractManager's search results and raised through ValueChanged, and any failure is logged.
 * The bulk-edit hooks forward to generic base methods typed to Contract. NewItem seeds a blank
 * contract with a temporary id, a leader and an empty file list, and ShowBulkSaveDialog hands the
 * edited contracts to a save dialog.
 */
using Prilatix;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using static Prilatix.MenuManager;
using Prilatix.EventArgs;
using System.Collections.Generic;
using static Prilatix.Enums;
using System;

namespace RenlaVio
{
    public class ContractListPanel : MainListPanel
    {
        #region Members
        public override Section Section => Section.Contract;
        public override string SyncKey => "ctr";
        protected override ColumnsConfig DefaultSectionColumns => ContractColumns.Columns;
        protected override List<ListItem> FilterScopes => null;
        protected override int ObjectFilterScope => -1;
        protected override RadioButtonList RadioGroup => null;
        protected override DbSetting.Id SelectedColsId => DbSetting.Id.ContractSelectedCols;
        protected override CellStyle SmallCell => CellStyle.Contract;
        protected override bool SupportsBulkEdit => true;
        MainContractManager Manager => BaseManager as MainContractManager;
        #endregion

        #region Constructor
        public ContractListPanel(SizeMode mode) : base(mode)
        {
        }
        #endregion

        #region Methods
        public override void GenerateTabs()
        {
            // This only reads RadioGroup, which is null here; unlike the company panel, nothing is
            // removed from the layout.
            var _ = RadioGroup;
        }

        public async override Task InitAsyncInternal()
        {
            await Init<MainContractManager>(false);
        }

        public override void RowClicked(string position, bool doubleClick)
        {
            try
            {
                // A non-numeric position throws here and ends in the logging catch below.
                int contract_id = Convert.ToInt32(position);
                // If no contract has this id, indexing [0] throws, and the failure is logged
                // instead of raising ValueChanged.
                var contract = Manager.SearchItems.Where(arg => contract_id == arg.id).ToList()[0];
                ValueChanged?.Invoke(doubleClick, new Prilatix.EventArgs.Object(contract));
            }
            catch (System.Exception e)
            {
                // Every exception from the lookup or the event handlers is logged and goes no
                // further, so the caller never sees it.
                PrilatixLogger.Log("e", e , "", false);
            }

        }

        public override void UpdateTableData()
        {
            UpdateTableData<Contract>();
        }
        /// <summary>
        /// Because this is async void, the base cannot await completion or observe failures of the
        /// generic call.
        /// </summary>
        protected async override void AddNewBulkRecord()
        {
            await AddNewBulkRecord<Contract>();
        }

        protected async override void AddNewBulkRecordFromFilter()
        {
            await AddNewBulkRecordFromFilter<Contract>();
        }

        protected override void ContinueBulkEditing()
        {
            ContinueBulkEditing<Contract>();
        }

        /// <summary>
        /// Only a Contract gets defaults; any other requested type returns default.
        /// </summary>
        protected override OBJECT NewItem<OBJECT>()
        {
            OBJECT obj = new OBJECT();
            if (obj is Contract contract)
            {
                var last = Table.EditedCells
                    .Where(arg => arg.Value.Item is Contract item && item.mobile_sync == ObjectStatus.New)
                    .Select(arg => { return arg.Value.Item as Contract; })
                    .OrderByDescending(arg => arg.id)
                    .FirstOrDefault();
                // Temporary id: two above the highest id among new contracts in the edit buffer,
                // otherwise the highest stored contract id plus 123456. With 5 as that id the
                // first new row gets 123461.
                contract.id = last != null ? last.id + 2 : PrilatixRepository.MaxId<Contract>() + 123456;
                // The New flag lets the edit-buffer search above see this row when the next
                // temporary id is chosen.
                contract.mobile_sync = ObjectStatus.New;
                // A solver user becomes the contract's leader; for any other user, id_leader is 0.
                contract.id_leader = PrilatixApp.Config.User.Is_solver ? PrilatixApp.Config.User.id : 0;
                // The contract starts with an empty attachment list rather than null.
                contract.files = new List<Attachment>();
                // The custom fields come from a new list copied from the contract configuration,
                // so the row's list is separate from it.
                contract.Properties = new List<CustomProperty>(PrilatixApp.Config.CustomFieldsCtr);
                return obj;
            }
            return default;
        }
        protected override void OnRightClick(object sender, object obj)
        {
            try
            {
                if (obj is Contract ctr)
                {
                    // The callback refreshes the list after the menu acts, and the menu is
                    // anchored on the parent control when present.
                    ContractContextMenu.Show(ctr, () =>
                    {
                        Refresh(false);
                    }, Parent ?? this, sender);
                }
            }
            catch { }
        }
        protected override void ShowBulkSaveDialog()
        {
            // Edited entries without a changed cell uuid are skipped, and only Contract items
            // remain.
            var items = Table.EditedCells.Where(arg => arg.Value.CellUuids != null && arg.Value.CellUuids.Count > 0)
                .Select(arg => { return arg.Value.Item; })
                .ToList()
                .Where(arg => arg is Contract)
                .Select(arg => { return arg as Contract; })
                .ToList();
            // The modal is not awaited, so this returns immediately; the dialog's Continue and
            // Finish actions resume or end bulk editing.
            new BulkSaveDialog<Contract, int>(ListingTitle.Text, "api/contract", "api/contract/mdevice/", items)
            {
                ContinueAction = ContinueBulkEditing,
                FinishAction = FinishBulkEditing
            }
            .ShowModalAsync(Table);
        }
        #endregion
    }
}
