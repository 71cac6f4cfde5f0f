/*
 * Shows approvals in the main list panel, with no category side panel, filter scopes, radio group
 * or bulk editing. Init loads a MainApprovalManager. RowClicked looks up the clicked row's id in
 * that manager's SearchItems and passes the matching Approval to ValueChanged, with doubleClick as
 * the sender. The remaining overrides hand the Approval type to the generic base routines.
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
    public class ApprovalListPanel : MainListPanel
    {
        /// <summary>
        /// Null when BaseManager is not a MainApprovalManager; RowClicked then throws inside its
        /// try and raises no event.
        /// </summary>
        private MainApprovalManager Manager => this.BaseManager as MainApprovalManager;
        
        public ApprovalListPanel(MainListPanel.SizeMode mode) : base(mode)
        {
        }
        
        public override MenuManager.Section Section => MenuManager.Section.Approvals;

        public override string SyncKey => "approvals";

        protected override bool CategoryPanelSupported => false;

        protected override ColumnsConfig DefaultSectionColumns => ApprovalColumns.Columns;

        protected override List<ListItem> FilterScopes => (List<ListItem>) null;
        
        protected override int ObjectFilterScope => 20005;

        protected override RadioButtonList RadioGroup => (RadioButtonList) null;

        protected override DbSetting.Id SelectedColsId => DbSetting.Id.ApprovalSelectedCols;

        protected override CellStyle SmallCell => CellStyle.Default;

        protected override bool SupportsBulkEdit => false;

        /// <summary>
        /// Adds no tabs, matching CategoryPanelSupported being false for this panel.
        /// </summary>
        public override void GenerateTabs()
        {
        }
        public override async System.Threading.Tasks.Task InitAsyncInternal()
        {
            await this.Init<MainApprovalManager>(false);
        }

        public override void RowClicked(string position, bool doubleClick)
        {
            try
            {
                // A non-numeric position, or an id not found in SearchItems, throws, and the catch
                // drops the click with no event.
                int requestId = Convert.ToInt32(position);
                Approval sender = ((IEnumerable<Approval>) this.Manager.SearchItems).Where<Approval>((Func<Approval, bool>) (arg => requestId == arg.id)).ToList<Approval>()[0];
                if (this.ValueChanged == null) return;
                this.ValueChanged((object) doubleClick, new Prilatix.EventArgs.Object((object) sender));
            }
            catch
            {
            }
        }

        public override void UpdateTableData()
        {
            this.UpdateTableData<Approval>();
        }
        /// <summary>
        /// The bulk methods still pass the Approval type to the base routines even though
        /// SupportsBulkEdit is false.
        /// </summary>
        protected override async void AddNewBulkRecord()
        {
            await this.AddNewBulkRecord<Approval>();
        }

        protected override async void AddNewBulkRecordFromFilter()
        {
            await this.AddNewBulkRecordFromFilter<Approval>();
        }

        protected override void ContinueBulkEditing()
        {
            this.ContinueBulkEditing<Approval>();
        }

        /// <summary>
        /// Right-click does nothing in this panel.
        /// </summary>
        protected override void OnRightClick(object sender, object obj)
        {
        }
    }
}
