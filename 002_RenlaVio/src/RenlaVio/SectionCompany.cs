/*
 * Shows companies through the shared SectionPanel logic, with a CompanyListPanel as the list and
 * CompanyDetailPanel as the detail view. Adding a company first checks create permission.
 */
using Prilatix;
using System.Collections.Generic;

namespace RenlaVio
{
    public class SectionCompany : SectionPanel<Company>
    {
        public override MenuManager.Section SectionId => MenuManager.Section.Customer;

        public override string TabIconPath => "RenlaVio.Resources.fa_black.small.user-o.png";

        public override string Title => Language.Translate("companies");

        /// <summary>
        /// Created once, with its events wired to the base class's handlers; the add button routes
        /// to AddNewItem.
        /// </summary>
        protected override MainListPanel ListPanel
        {
            get
            {
                if (_listPanel == null)
                {
                    _listPanel = new CompanyListPanel(initWithMode);
                    _listPanel.SizeChanged += Resize;
                    _listPanel.ValueChanged += ValueChanged;
                    _listPanel.AddClicked += _listPanel_AddClicked;
                    _listPanel.CloseDetail += _listPanel_CloseDetail;
                    _listPanel.LayoutModeChanged += (sender, e) => SetLayoutMode(_listPanel.ListingMode);
                }

                return _listPanel;
            }
        }

        public SectionCompany(CompanyDetailPanel detailPanel) : base(detailPanel)
        {
        }

        public SectionCompany(int id = 0, Dictionary<string, object> keyValues = null)
            : base(id, keyValues)
        {
        }

        /// <summary>
        /// A panel with id -1 is built only to read its AclModule. Without create rights it is
        /// disposed and a message is shown; otherwise it is opened modally.
        /// </summary>
        public override async void AddNewItem()
        {
            CompanyDetailPanel panel = new CompanyDetailPanel(-1);
            if (Acl.Access(panel.AclModule, Acl.Action.Create) == false)
            {
                panel.DetachAndDispose(true);
                Eto.Forms.MessageBox.Show(Language.Translate("prilatix_default_perm_denied"), Eto.Forms.MessageBoxType.Information);
                return;
            }
            await navigationService.NavigateToObjectModal<Company>(panel);
        }

        /// <summary>
        /// Builds the detail panel for the requested id; keyValues is not used here.
        /// </summary>
        protected override void CreateDetailPanel(int id, Dictionary<string, object> keyValues)
        {
            detailPanel = new CompanyDetailPanel(this, id);
        }

        private void _listPanel_AddClicked(object sender, string e)
        {
            AddNewItem();
        }
    }
}
