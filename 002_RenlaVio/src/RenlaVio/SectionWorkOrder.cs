/*
 * Connects the work order section, a SectionPanel over WorkOrder records, to its list panel, its
 * inline detail panel and a modal form for new work orders.
 */
using System;
using System.Collections.Generic;

namespace RenlaVio
{
    public class SectionWorkOrder : SectionPanel<Prilatix.WorkOrder>
    {
        public override Prilatix.MenuManager.Section SectionId => Prilatix.MenuManager.Section.WorkOrder;

        /// <summary>
        /// Tab Icon Path resource ID for this section
        /// </summary>
        public override string TabIconPath => "RenlaVio.Resources.fa_black.small.superpowers.png";
        public override string Title => Prilatix.Language.Translate("prilatix_work_orders_lbl");

        /// <summary>
        /// Built on first read, so the handlers are attached only once. The list's AddClicked and
        /// ValueChanged events are forwarded, so the list's add action reaches AddNewItem.
        /// </summary>
        protected override MainListPanel ListPanel
        {
            get
            {
                if (_listPanel == null)
                {
                    _listPanel = new WorkOrderListPanel(initWithMode);
                    _listPanel.ValueChanged += ValueChanged;
                    _listPanel.SizeChanged += Resize;
                    _listPanel.AddClicked += _listPanel_AddClicked;
                    _listPanel.CloseDetail += _listPanel_CloseDetail;
                    _listPanel.LayoutModeChanged += (sender, e) =>
                    {
                        SetLayoutMode(_listPanel.ListingMode);
                    };
                }
                return _listPanel;
            }
        }

        public SectionWorkOrder(WorkOrderDetailPanel detailPanel)
            : base(detailPanel)
        {
        }

        public SectionWorkOrder(int id = 0, Dictionary<string, object> keyValues = null)
            : base(id, keyValues)
        {
        }

        public override async void AddNewItem()
        {

            // Both ids are -1. The panel is created before the permission check because its
            // AclModule names the module to test.
            var detailPanel = new WorkOrderDetailPanel(-1, -1);

            // If create rights are missing, the panel is detached and disposed before the
            // translated message is shown; otherwise that same panel is opened modally.
            if (!Prilatix.Acl.Access(detailPanel.AclModule, Prilatix.Acl.Action.Create))
            {
                FormHelper.DetachAndDispose(detailPanel);
                Eto.Forms.MessageBox.Show(Prilatix.Language.Translate("prilatix_default_perm_denied"), Eto.Forms.MessageBoxType.Information);
                return;
            }
            await navigationService.NavigateToObjectModal(detailPanel);
        }

        protected override void CreateDetailPanel(int id, Dictionary<string, object> keyValues)
        {
            // The trailing -1 matches the second argument AddNewItem uses; only the id differs
            // here.
            detailPanel = new WorkOrderDetailPanel(this, id, -1);
        }

        private void _listPanel_AddClicked(object sender, string e)
        {
            this.AddNewItem();
        }
    }
}
