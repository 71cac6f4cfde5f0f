/*
 * Announcements section of the main window. It supplies the section id, tab icon and translated
 * title. It lazily builds an AnnouncementListPanel whose events feed the base section's handlers.
 * New items open modally only after a create-permission check. Existing items get a detail panel
 * built for their id.
 */
using Prilatix;
using Eto.Forms;
using System;
using System.Collections.Generic;

namespace RenlaVio
{
    public class SectionAnnouncement : SectionPanel<Announcement>
    {
        public override MenuManager.Section SectionId => MenuManager.Section.Announcements;
        public override string TabIconPath => "RenlaVio.Resources.fa_black.small.bullhorn.png";

        public override string Title => Language.Translate("cdesk_section_announcements");

        /// <summary>
        /// The first get creates the list and subscribes each handler once; later gets return the
        /// same instance. A layout change passes the list's ListingMode on to the section.
        /// </summary>
        protected override MainListPanel ListPanel
        {
            get
            {
                if (_listPanel == null)
                {
                    _listPanel = new AnnouncementListPanel(initWithMode);
                    _listPanel.SizeChanged += Resize;
                    _listPanel.ValueChanged += ValueChanged;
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
        public SectionAnnouncement(AnnouncementsDetailPanel detailPanel)
            : base(detailPanel)
        {
        }

        public SectionAnnouncement(int id = default, Dictionary<string, object> keyValues = null)
            : base(id, keyValues)
        {
        }

        /// <summary>
        /// A detail panel for id -1 serves as the new item. If create access is denied, it is
        /// disposed before the message is shown and nothing is opened.
        /// </summary>
        public async override void AddNewItem()
        {
            var detailPanel = new AnnouncementsDetailPanel(-1);

            if (!Acl.Access(detailPanel.AclModule, Acl.Action.Create, false))
            {
                FormHelper.DetachAndDispose(detailPanel, true);
                MessageBox.Show(Language.Translate("cdesk_default_perm_denied"));
                return;
            }

            await navigationService.NavigateToObjectModal(detailPanel);
        }

        protected override void CreateDetailPanel(int id, Dictionary<string, object> keyValues)
        {
            // Builds the detail panel bound to this section for the given id.
            detailPanel = new AnnouncementsDetailPanel(this, id);
        }

        /// <summary>
        /// The list's add button goes through the same permission-checked AddNewItem path.
        /// </summary>
        private void _listPanel_AddClicked(object sender, string e)
        {
            AddNewItem();
        }
    }
}
