/*
 * Specializes the shared list panel for the customer section. It supplies the section, sync key,
 * default columns, column-selection setting and cell style, turns bulk editing on, and declares no
 * filter scopes and no radio group. InitAsyncInternal loads the data through a MainCompanyManager,
 * and clicked rows are looked up by id in its SearchItems. The bulk-edit hooks forward to generic
 * base methods typed to Company, and the base calls NewItem to seed blank rows. ShowBulkSaveDialog
 * collects the edited companies and opens a save dialog for the customer endpoints.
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
    public class CompanyListPanel : MainListPanel
    {
        #region Members
        public override Section Section => Section.Customer;
        public override string SyncKey => "cus";
        protected override ColumnsConfig DefaultSectionColumns => CompanyColumns.Columns;
        /// <summary>
        /// No filter scopes, an object filter scope of -1 and no radio group; GenerateTabs depends
        /// on RadioGroup being null.
        /// </summary>
        protected override List<ListItem> FilterScopes => null;
        protected override int ObjectFilterScope => -1;
        protected override RadioButtonList RadioGroup => null;
        protected override DbSetting.Id SelectedColsId => DbSetting.Id.CompanySelectedCols;
        protected override CellStyle SmallCell => CellStyle.Company;
        protected override bool SupportsBulkEdit => true;
        /// <summary>
        /// This is null whenever BaseManager is not a MainCompanyManager, and RowClicked would then
        /// fail into its empty catch.
        /// </summary>
        MainCompanyManager Manager => BaseManager as MainCompanyManager;
        #endregion

        #region Constructor
        public CompanyListPanel(SizeMode mode) : base(mode)
        {
        }
        #endregion

        #region Methods

        public override void GenerateTabs()
        {
            // RadioGroup is fixed to null in this class, so this branch always runs and removes
            // the layout item at index 4.
            if (RadioGroup == null)
            {
                Layout.Items.RemoveAt(4);
            }
        }

        public async override Task InitAsyncInternal()
        {
            await Init<MainCompanyManager>(false);
        }

        public override void RowClicked(string position, bool doubleClick)
        {
            try
            {
                // position holds the row's id as text; a non-numeric value throws here, and the
                // empty catch silently drops the click.
                int customer_id = Convert.ToInt32(position);
                // Only the first match is used; if no company has that id, indexing [0] throws and
                // the click is ignored the same way.
                var company = Manager.SearchItems.Where(arg => customer_id == arg.id).ToList()[0];
                ValueChanged?.Invoke(doubleClick, new Prilatix.EventArgs.Object(company));
            }
            catch { }

        }

        public override void UpdateTableData()
        {
            UpdateTableData<Company>();
        }
        /// <summary>
        /// Because this is async void, the base gets no task back, so it cannot await the generic
        /// call or observe its exceptions.
        /// </summary>
        protected async override void AddNewBulkRecord()
        {
            await AddNewBulkRecord<Company>();
        }

        protected async override void AddNewBulkRecordFromFilter()
        {
            await AddNewBulkRecordFromFilter<Company>();
        }

        protected override void ContinueBulkEditing()
        {
            ContinueBulkEditing<Company>();
        }
        /// <summary>
        /// The base calls this with whatever row type it needs; only a Company gets defaults, and
        /// any other type yields default.
        /// </summary>
        protected override OBJECT NewItem<OBJECT>()
        {
            OBJECT obj = new OBJECT();
            if (obj is Company company)
            {
                var last = Table.EditedCells
                    .Where(arg => arg.Value.Item is Company item && item.mobile_sync == ObjectStatus.New)
                    .Select(arg => { return arg.Value.Item as Company; })
                    .OrderByDescending(arg => arg.id)
                    .FirstOrDefault();
                // Temporary id for a new row: two above the highest id among new companies already
                // in the edit buffer, otherwise the highest stored company id plus 123456. With 40
                // as the highest stored id the first new row gets 123496, the next 123498.
                company.id = last != null ? last.id + 2 : PrilatixRepository.MaxId<Company>() + 123456;
                // Marking the row New is what lets the edit-buffer search above find it when the
                // next new row is created.
                company.mobile_sync = ObjectStatus.New;
                company.status = "A";
                // This is a fresh list copied from the configured customer custom fields, so
                // adding or removing entries on the row leaves the configured list unchanged.
                company.Properties = new List<CustomProperty>(PrilatixApp.Config.CustomFieldsCus);
                if (PrilatixApp.Config.Tags != null && PrilatixApp.Config.Tags.Count > 0)
                {
                    // Takes the first main "customer-type" tag; without one the row starts
                    // untagged.
                    var custType = PrilatixApp.Config.Tags.Where(arg => arg.slug == "customer-type" && arg.main_tag == 1).FirstOrDefault();
                    var vals = custType?.nodes;
                    if (vals != null)
                        company.tag_id = vals.Where(arg => arg.slug == "supplier" || arg.slug == "customer").Select(arg => { return arg.id; }).ToList(); 
                }
                return obj;
            }
            return default;
        }
        protected override void OnRightClick(object sender, object obj)
        {
            try
            {
                if (obj is Company cmp)
                {
                    // The callback reloads the list after the menu acts, and the menu is anchored
                    // on the parent control when one exists.
                    CompanyContextMenu.Show(cmp, () =>
                    {
                        Refresh(false);
                    }, Parent ?? this, sender);
                }
            }
            catch { }
        }
        protected override void ShowBulkSaveDialog()
        {
            // Only buffer entries with at least one changed cell uuid count, and non-Company items
            // are filtered out.
            var items = Table.EditedCells.Where(arg => arg.Value.CellUuids != null && arg.Value.CellUuids.Count > 0)
                .Select(arg => { return arg.Value.Item; })
                .ToList()
                .Where(arg => arg is Company)
                .Select(arg => { return arg as Company; })
                .ToList();
            // ShowModalAsync is not awaited, so this returns at once; the dialog then calls
            // ContinueAction or FinishAction to resume or end bulk editing.
            new BulkSaveDialog<Company, Company>(ListingTitle.Text, "api/customer", "api/customer/mdevice/", items)
            {
                ContinueAction = ContinueBulkEditing,
                FinishAction = FinishBulkEditing
            }
            .ShowModalAsync(Table);
        }



        #endregion
    }
}
