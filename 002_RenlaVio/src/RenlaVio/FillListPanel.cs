/*
 * Lists fulfillment records in a MainListPanel with a category panel and no bulk editing, and
 * offers a second, orange add button whose click runs AddInteral. Row clicks and right clicks look
 * up the Fill behind a row and pass it to ValueChanged or FillContextMenu. Any exception in either
 * handler is swallowed, so the click just does nothing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using Prilatix.EventArgs;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    public class FillListPanel : MainListPanel
    {
        private Button _addBtn;

        public Action AddInteral { get; set; }

        public Button AddInteralBtn
        {
            get
            {
                // Built once on first access; its click runs AddInteral if one is set.
                return _addBtn ??= new Button((o, e) => { AddInteral?.Invoke(); })
                {
                    Text = "+ " + Language.Translate("req_fulfillments_internalListControladd_lbl"),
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

        public override Prilatix.MenuManager.Section Section => MenuManager.Section.Fulfillment;
        
        public override string SyncKey => "fill";

        protected override string AddButtonLabel => "+ " + Language.Translate("main_add_ff");

        protected override bool CategoryPanelSupported => true;

        protected override ColumnsConfig DefaultSectionColumns => FillColumns.Columns;

        protected override System.Collections.Generic.List<ListItem> FilterScopes => null;

        protected override bool ForceRowStyle => true;

        protected override int ObjectFilterScope => -1;

        protected override RadioButtonList RadioGroup => null;

        protected override DbSetting.Id SelectedColsId => DbSetting.Id.FillSelectedCols;

        protected override CellStyle SmallCell => CellStyle.Fill;

        protected override bool SupportsBulkEdit => false;

        private MainFillManager Manager => BaseManager as MainFillManager;

        public FillListPanel(SizeMode mode) : base(mode)
        {
        }

        /// <summary>
        /// Adds no tabs and leaves the layout unchanged.
        /// </summary>
        public override void GenerateTabs()
        {
        }
        
        public override async Task InitAsyncInternal()
        {
            await Init<MainFillManager>();
        }

        public override void RowClicked(string position, bool doubleClick)
        {
            try
            {
                // The row key is parsed as the Fill id. A non-numeric key, or no SearchItems entry
                // with that id (index 0 of an empty list), throws and ends in the empty catch.
                var id = Convert.ToInt32(position);

                var fill = Manager.SearchItems.Where(arg => id == arg.id).ToList()[0];

                ValueChanged?.Invoke(doubleClick, new Prilatix.EventArgs.Object(fill));
            }
            catch
            {
                // ignored
            }
        }

        public override void UpdateTableData()
        {
            UpdateTableData<Fill>();
        }

        protected override async void AddNewBulkRecord()
        {
            await AddNewBulkRecord<Fill>();
        }

        protected override async void AddNewBulkRecordFromFilter()
        {
           await AddNewBulkRecordFromFilter<Fill>();
        }

        protected override void ContinueBulkEditing()
        {
            ContinueBulkEditing<Fill>();
        }

        protected override void OnRightClick(object sender, object obj)
        {
            try
            {
                // Only Fill objects open the menu; its callback reloads the list with
                // Refresh(false).
                if (obj is Fill fill)
                    FillContextMenu.Show(fill, () => { Refresh(false); }, Parent ?? this, sender);
            }
            catch
            {
                // ignored
            }
        }
    }
}
