/*
 * Wires the noticeboard section, a SectionPanel over Wall records, to its list panel, its inline
 * detail panel and a modal form for new entries.
 */
using System;
using System.Collections.Generic;

namespace RenlaVio
{
    public class SectionWall : SectionPanel<Prilatix.Wall>
    {
        public override Prilatix.MenuManager.Section SectionId => Prilatix.MenuManager.Section.Noticeboard;

        /// <summary>
        /// Tab Icon Path resource ID for this section
        /// </summary>
        public override string TabIconPath => "RenlaVio.Resources.fa_black.small.paper-plane.png";
        public override string Title => Prilatix.Language.Translate("prilatix_section_noticeboard");

        /// <summary>
        /// Created on first read; the null check keeps the handlers from being attached more than
        /// once. Layout mode changes on the list are copied to the section through SetLayoutMode.
        /// </summary>
        protected override MainListPanel ListPanel
        {
            get
            {
                if (_listPanel == null)
                {
                    _listPanel = new WallListPanel(initWithMode);
                    _listPanel.SizeChanged += Resize;
                    _listPanel.CloseDetail += _listPanel_CloseDetail;
                    _listPanel.LayoutModeChanged += (sender, e) =>
                    {
                        SetLayoutMode(_listPanel.ListingMode);
                    };
                }
                return _listPanel;
            }
        }

        public SectionWall(WallDetailPanel detailPanel)
            : base(detailPanel)
        {
        }

        public SectionWall(int id = 0, Dictionary<string, object> keyValues = null)
            : base(id, keyValues)
        {
        }

        /// <summary>
        /// An unsaved detail panel with id -1 is built first so its AclModule can be checked.
        /// Without create permission the panel is detached and disposed and a translated message is
        /// shown; otherwise the same panel opens in a modal form.
        /// </summary>
        public override async void AddNewItem()
        {

            var detailPanel = new WallDetailPanel(-1);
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
            // Detail panels created here get this section as owner, unlike the one built in
            // AddNewItem.
            detailPanel = new WallDetailPanel(this, id);
        }

        private void _listPanel_AddClicked(object sender, string e)
        {
            this.AddNewItem();
        }
    }
}
