/*
 * Registers contract records in the shared section framework. It supplies the section id, the
 * embedded icon path and a translated title, and lazily builds a ContractListPanel wired to the
 * base section's handlers. It creates detail panels for existing or new contracts, and adding a
 * new one requires Create permission before a modal opens.
 */
using Prilatix;
using Eto.Forms;
using System.Collections.Generic;
using System;
using ValroRo;
using System.IO;
using Prilatix.EventArgs;

namespace RenlaVio
{
	public class SectionContract : SectionPanel<Contract>
	{
		public override MenuManager.Section SectionId { get { return MenuManager.Section.Contract; } }
		public override string TabIconPath { get { return "RenlaVio.Resources.fa_black.small.suitcase.png"; } }
		public override string Title { get { return Language.Translate("cdesk_deals_lbl"); } }

		protected override MainListPanel ListPanel
		{
			get
			{
				// Built once on first access, so the subscriptions below are attached only once
				// and each list event reaches the section handlers a single time.
				if (_listPanel == null)
				{
					_listPanel = new ContractListPanel(initWithMode);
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

		public SectionContract(ContractDetailPanel detailPanel) : base(detailPanel)
		{
		}
		public SectionContract(int id = 0, Dictionary<string, object> keyValues = null) : base(id, keyValues)
		{
		}

		public override async void AddNewItem()
		{
			// Id -1 asks for an unsaved contract. The panel's own AclModule drives the Create
			// check, and a denied panel is detached and disposed before the message appears, so it
			// is never shown.
			ContractDetailPanel content = new ContractDetailPanel(-1);
			if (!Acl.Access(content.AclModule, Acl.Action.Create))
			{
				FormHelper.DetachAndDispose(content, true);
				MessageBox.Show(Language.Translate("cdesk_default_perm_denied"), MessageBoxType.Information);
			}
			else
			{
				await navigationService.NavigateToObjectModal<Contract>(content);
			}
		}

		protected override void CreateDetailPanel(int id, Dictionary<string, object> keyValues)
		{
			detailPanel = new ContractDetailPanel(this, id);
		}

		void _listPanel_AddClicked(object sender, string e)
		{
			AddNewItem();
		}
	}
}
