/*
 * A grid cell that chooses a card control by the runtime type of each row item and fills the card
 * with that item. OnGetIdentifier gives every supported type its own class name as an identifier
 * and all other types the shared "other" one, so the grid reuses a card only for items of the same
 * kind. OnCreateCell builds the card, and OnConfigureCell loads the item into it each time the
 * cell is bound. Several cards are given this column, through which they reach OpenModal and the
 * lookup tables. Those tables are fetched from EnumManager on first access and then kept for the
 * column's lifetime.
 */
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.v2.Services;
using RenlaVio.v2.Views.ListRow;
using ValroRo;

namespace RenlaVio.v2.Controls.Detail
{
    /// <summary>
    /// Cell of the list of a ListSection: each record is drawn as a card of its kind (task,
    /// fulfilment, work order, related request or configuration item, place, contact, reader of
    /// a wall post). The lookup tables the cards show names from are read once per list.
    /// </summary>
    public class ListSectionColumn : CustomCell
    {
        /// <summary>
        /// Shared identifier for every unsupported item type, so all of them reuse OtherRow cards.
        /// </summary>
        private const string OtherIdentifier = "other";

        /// <summary>
        /// Owning section, read for its open-in-window switch.
        /// </summary>
        private readonly ListSection section;
        private List<InovaObject> requestTypes;
        private Dictionary<int, string> requestStatuses;
        private Dictionary<int, int> taskStatusesActionCode;
        private Dictionary<int, string> taskStatuses;

        public ListSectionColumn(ListSection section)
        {
            this.section = section;
        }

        /// <summary>
        /// Records opened from the list open in a window of their own.
        /// </summary>
        public bool OpenModal => section.OpenModal;

        /// <summary>
        /// Filled on first access and kept afterwards; later reads do not ask EnumManager again.
        /// </summary>
        public Dictionary<int, string> RequestStatusesDictionary => requestStatuses ??= EnumManager.RequestStatusesDictionary;

        /// <summary>
        /// Fetched once with the arguments -1 and true, then cached like the dictionaries.
        /// </summary>
        public List<InovaObject> RequestTypes => requestTypes ??= EnumManager.RequestTypes(-1, true);

        public Dictionary<int, string> TaskStatusesDictionary => taskStatuses ??= EnumManager.TaskStatusesDictionary;

        public Dictionary<int, int> TaskStatusesActionCodeDictionary => taskStatusesActionCode ??= EnumManager.TaskStatusesActionCodeDictionary;

        /// <summary>
        /// The identifier decides which created cards the grid may reuse for an item, so it has to
        /// follow the same type split as OnCreateCell.
        /// </summary>
        protected override string OnGetIdentifier(CellEventArgs args)
        {
            // Arms are tested in order, so an item matching several listed types takes the first
            // one.
            switch (args.Item)
            {
                case Task _:
                case BaseFill _:
                case WorkOrder _:
                case RequestToRequestRelations _:
                case RequestToCIRelations _:
                case DeviceObject _:
                case CmdbCi _:
                case Contact _:
                case WallUser _:
                    return args.Item.GetType().Name;
                default:
                    return OtherIdentifier;
            }
        }

        protected override Control OnCreateCell(CellEventArgs args)
        {
            switch (args.Item)
            {
                case Task _:
                    return new TaskListRow();
                case BaseFill _:
                    return new FillListRow();
                case WorkOrder _:
                    return new WorkOrderListRow();
                case RequestToRequestRelations _:
                    return new ReqRelationListRow();
                case RequestToCIRelations _:
                    return new CiReqListRow();
                case DeviceObject _:
                    return new CiListRow();
                case CmdbCi _:
                    return new PlaceListRow();
                case Contact _:
                    return new ContactListRow();
                case WallUser _:
                    return new WallUserListRow();
                default:
                    return new OtherRow();
            }
        }

        protected override void OnConfigureCell(CellEventArgs args, Control control)
        {
            // The base configuration runs first. After that, a card is filled only when both the
            // card type and the item type match the same arm; otherwise it is left as it was.
            base.OnConfigureCell(args, control);
            switch (control)
            {
                case TaskListRow row when args.Item is Task task:
                    row.LoadData(task, this);
                    break;
                case FillListRow row when args.Item is BaseFill fill:
                    row.LoadData(fill, this);
                    break;
                case WorkOrderListRow row when args.Item is WorkOrder workOrder:
                    row.LoadData(workOrder, this);
                    break;
                case ReqRelationListRow row when args.Item is RequestToRequestRelations relation:
                    row.LoadData(relation, this);
                    break;
                case CiReqListRow row when args.Item is RequestToCIRelations relation:
                    row.LoadData(relation, this);
                    break;
                case CiListRow row when args.Item is CmdbCi ci:
                    row.LoadData(ci, this);
                    break;
                case PlaceListRow row when args.Item is CmdbCi place:
                    row.LoadData(place);
                    break;
                case ContactListRow row when args.Item is Contact contact:
                    row.LoadData(contact);
                    break;
                case WallUserListRow row when args.Item is WallUser user:
                    row.LoadData(user);
                    break;
                case OtherRow row:
                    // The item is passed as IListItem, or null if it is not one, together with the
                    // switch's value at this moment.
                    row.LoadData(args.Item as IListItem, OpenModal);
                    break;
            }
        }

        /// <summary>
        /// Card of a record without a card of its own kind: its text; a double click opens it.
        /// </summary>
        private class OtherRow : Panel
        {
            private readonly Label label;
            private IListItem item;
            private bool openModal;

            public OtherRow()
            {
                label = new Label
                {
                    Font = FormHelper.PoppinsRegular,
                    TextColor = PrilatixColors.DefaultForeground,
                    VerticalAlignment = VerticalAlignment.Center,
                    Wrap = WrapMode.Word
                };
                Padding = new Padding(10, 5);
                Style = "BaseListRow";
                Content = label;
            }

            public void LoadData(IListItem listItem, bool modal)
            {
                item = listItem;
                // The value is taken when the card is configured, so toggling the switch reaches
                // this card only after it is configured again.
                openModal = modal;
                // A null item leaves the label empty.
                label.Text = listItem?.Text;
            }

            protected override async void OnMouseDoubleClick(MouseEventArgs e)
            {
                base.OnMouseDoubleClick(e);
                // Only items that are also IOfflineObject open; a double click on any other item
                // does nothing.
                if (item is IOfflineObject offline)
                {
                    // A new NavigationService is created for each double click, and the handler is
                    // async void, so the event returns before the object has opened.
                    await new Services.NavigationService().OpenObject(offline, openModal);
                }
            }
        }
    }
}
