/*
 * Approvals section of the main window. It supplies the section id, tab icon and translated title.
 * It lazily builds an ApprovalListPanel wired to the base section's resize, value, close and
 * layout handlers. It creates an ApprovalDetailPanel for a given id. No add-button handler is
 * attached to this list.
 */
using Prilatix;
using System.Collections.Generic;

namespace RenlaVio
{
    public class SectionApproval : SectionPanel<Approval>
    {
        public override MenuManager.Section SectionId => MenuManager.Section.Approvals;
        public override string TabIconPath => "RenlaVio.Resources.fa_black.small.compress.png";

        public override string Title => Language.Translate("approvals");

        /// <summary>
        /// Created and wired once on first access. A layout change passes the list's ListingMode on
        /// to the section.
        /// </summary>
        protected override MainListPanel ListPanel
        {
            get
            {
                if (_listPanel == null)
                {
                    _listPanel = new ApprovalListPanel(initWithMode);
                    _listPanel.SizeChanged += Resize;
                    _listPanel.ValueChanged += ValueChanged;
                    _listPanel.CloseDetail += _listPanel_CloseDetail;
                    _listPanel.LayoutModeChanged += (sender, e) =>
                    {
                        SetLayoutMode(_listPanel.ListingMode);
                    };
                }
                return _listPanel;
            }
        }

        public SectionApproval(ApprovalDetailPanel detailPanel)
            : base(detailPanel)
        {
        }

        public SectionApproval(int id = default, Dictionary<string, object> keyValues = null)
            : base(id, keyValues)
        {
        }

        protected override void CreateDetailPanel(int id, Dictionary<string, object> keyValues)
        {
            // Builds the detail panel bound to this section for the given id.
            detailPanel = new ApprovalDetailPanel(this, id);
        }
    }
}
