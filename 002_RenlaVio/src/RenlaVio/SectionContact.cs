/*
 * Shows contacts through the shared SectionPanel logic, with a ContactListingPanel as the list and
 * ContactDetailPanel as the detail view. Adding a contact first checks create permission.
 */
using Prilatix;
using System.Collections.Generic;

namespace RenlaVio
{
    public class SectionContact : SectionPanel<Contact>
    {
        public override MenuManager.Section SectionId => MenuManager.Section.Contact;

        public override string TabIconPath => "RenlaVio.Resources.fa_black.small.phone.png";

        public override string Title => Language.Translate("prilatix_contact_lbl");

        /// <summary>
        /// Built on first access, with its size, selection, add, close and layout events forwarded
        /// to the base class's handlers.
        /// </summary>
        protected override MainListPanel ListPanel
        {
            get
            {
                if (_listPanel == null)
                {
                    _listPanel = new ContactListingPanel(initWithMode);
                    _listPanel.SizeChanged += Resize;
                    _listPanel.ValueChanged += ValueChanged;
                    _listPanel.AddClicked += _listPanel_AddClicked;
                    _listPanel.CloseDetail += _listPanel_CloseDetail;
                    _listPanel.LayoutModeChanged += (sender, e) => SetLayoutMode(_listPanel.ListingMode);
                }

                return _listPanel;
            }
        }

        public SectionContact(ContactDetailPanel detailPanel) : base(detailPanel)
        {
        }

        public SectionContact(int id = 0, Dictionary<string, object> keyValues = null)
            : base(id, keyValues)
        {
        }

        /// <summary>
        /// The id -1 panel supplies the AclModule for the create check. It is disposed and a
        /// message is shown when access is denied; otherwise it is opened as a modal.
        /// </summary>
        public override async void AddNewItem()
        {
            ContactDetailPanel panel = new ContactDetailPanel(-1);
            if (Acl.Access(panel.AclModule, Acl.Action.Create) == false)
            {
                panel.DetachAndDispose(true);
                Eto.Forms.MessageBox.Show(Language.Translate("prilatix_default_perm_denied"), Eto.Forms.MessageBoxType.Information);
                return;
            }
            await navigationService.NavigateToObjectModal<Contact>(panel);
        }

        /// <summary>
        /// Builds the detail panel for the given id; keyValues is ignored.
        /// </summary>
        protected override void CreateDetailPanel(int id, Dictionary<string, object> keyValues)
        {
            detailPanel = new ContactDetailPanel(this, id);
        }

        private void _listPanel_AddClicked(object sender, string e)
        {
            AddNewItem();
        }
    }
}
