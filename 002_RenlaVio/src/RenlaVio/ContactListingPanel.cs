/*
 * Specializes the shared list panel for the contact section. It sets the section, sync key,
 * default columns, column-selection setting and cell style, turns bulk editing on, and uses a
 * lazily built radio group whose two options GenerateTabs fills in. Clicked rows are resolved by
 * id against the MainContactManager's search results and raised through ValueChanged. The
 * bulk-edit hooks forward to generic base methods typed to Contact, and NewItem seeds blank
 * contacts with a temporary id. ShowBulkSaveDialog sends the edited contacts to a save dialog for
 * the contact endpoints.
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
    public class ContactListingPanel : MainListPanel
    {
        #region Members
        public override Section Section => Section.Contact;
        public override string SyncKey => "cnt";
        protected override ColumnsConfig DefaultSectionColumns => ContactColumns.Columns;
        protected override List<ListItem> FilterScopes => null;
        protected override int ObjectFilterScope => -1;
        protected override RadioButtonList RadioGroup
        {
            get
            {
                // The list is created on first read and kept in _radioGroup, so the key-changed
                // handler is attached once, when the list is built here.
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
        protected override DbSetting.Id SelectedColsId => DbSetting.Id.ContactSelectedCols;
        protected override CellStyle SmallCell => CellStyle.Contact;
        protected override bool SupportsBulkEdit => true;
        MainContactManager Manager => BaseManager as MainContactManager;
        #endregion

        #region Constructor
        public ContactListingPanel(SizeMode mode) : base(mode)
        {
        }
        #endregion

        #region Methods
        public override void GenerateTabs()
        {
            // Clearing first stops repeated calls from stacking duplicate options; the two entries
            // carry the keys "0" and "1".
            RadioGroup.Items.Clear();
            RadioGroup.Items.Add("CDESK", "0");
            RadioGroup.Items.Add("C-Monitor", "1");
        }

        public async override Task InitAsyncInternal()
        {
            await Init<MainContactManager>(false);
        }

        public override void RowClicked(string position, bool doubleClick)
        {
            try
            {
                // A position that is not numeric throws here, and the empty catch ignores the
                // click.
                int contact_id = Convert.ToInt32(position);
                // If no contact matches the id, [0] throws and the click is silently dropped.
                var contact = Manager.SearchItems.Where(arg => contact_id == arg.id).ToList()[0];
                // The first argument tells listeners whether this was a double click; the event is
                // raised only when something has subscribed.
                ValueChanged?.Invoke(doubleClick, new Prilatix.EventArgs.Object(contact));
            }
            catch { }

        }

        public override void UpdateTableData()
        {
            UpdateTableData<Contact>();
        }

        /// <summary>
        /// Because this is async void, the caller cannot await the generic base call or catch its
        /// exceptions.
        /// </summary>
        protected async override void AddNewBulkRecord()
        {
            await AddNewBulkRecord<Contact>();
        }

        protected async override void AddNewBulkRecordFromFilter()
        {
            await AddNewBulkRecordFromFilter<Contact>();
        }

        protected override void ContinueBulkEditing()
        {
            ContinueBulkEditing<Contact>();
        }

        /// <summary>
        /// Only a Contact receives defaults; for any other requested type the result is default.
        /// </summary>
        protected override OBJECT NewItem<OBJECT>()
        {
            OBJECT obj = new OBJECT();
            if (obj is Contact contact)
            {
                var last = Table.EditedCells
                    .Where(arg => arg.Value.Item is Contact item && item.mobile_sync == ObjectStatus.New)
                    .Select(arg => { return arg.Value.Item as Contact; })
                    .OrderByDescending(arg => arg.id)
                    .FirstOrDefault();
                // Temporary id: two above the highest id among new contacts in the edit buffer,
                // otherwise the highest stored contact id plus 123456. With 10 as that id the
                // first new row gets 123466, the next 123468.
                contact.id = last != null ? last.id + 2 : PrilatixRepository.MaxId<Contact>() + 123456;
                // The New flag is what the edit-buffer search above relies on to pick the next
                // temporary id.
                contact.mobile_sync = ObjectStatus.New;
                contact.type = "G";
                // The new row gets its own copy of the configured contact custom fields list, so
                // changing it does not touch the configuration.
                contact.Properties = new List<CustomProperty>(PrilatixApp.Config.CustomFieldsCnt);
                return obj;
            }
            return default;
        }
        protected override void OnRightClick(object sender, object obj)
        {
            try
            {
                if (obj is Contact cnt)
                {
                    // After a menu action, the callback refreshes the listing; the menu is
                    // anchored on Parent, or on this panel when there is no parent.
                    ContactContextMenu.Show(cnt, () =>
                    {
                        Refresh(false);
                    }, Parent ?? this, sender);
                }
            }
            catch { }
        }
        protected override void ShowBulkSaveDialog()
        {
            // Only entries with at least one changed cell uuid are sent, and anything that is not
            // a Contact is dropped.
            var items = Table.EditedCells.Where(arg => arg.Value.CellUuids != null && arg.Value.CellUuids.Count > 0)
                .Select(arg => { return arg.Value.Item; })
                .ToList()
                .Where(arg => arg is Contact)
                .Select(arg => { return arg as Contact; })
                .ToList();
            // The dialog is shown without awaiting; its Continue and Finish actions either resume
            // editing or close bulk editing.
            new BulkSaveDialog<Contact, Contact>(ListingTitle.Text, "api/contact", "api/contact/mdevice/", items)
            {
                ContinueAction = ContinueBulkEditing,
                FinishAction = FinishBulkEditing
            }
            .ShowModalAsync(Table);
        }

        #endregion
    }
}
