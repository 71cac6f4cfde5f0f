/*
 * Manages fulfillment records, which must be tied to one of several link types when created.
 * GetLinks builds the choices from global settings. When more than one is available, a
 * radio-button dialog lets the user pick; otherwise the single entry is used directly. The same
 * choice feeds three paths: regular fills opened modally after a Create permission check, internal
 * fills opened from the list panel's AddInteral callback, and new detail panels made by
 * CreateDetailPanel.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using Prilatix;
using Newtonsoft.Json;
using Grpc.Core;
using System.Net.Http;
using static Prilatix.ApiPortal;
using ValroRo;
using System.IO;
using Prilatix.EventArgs;

namespace RenlaVio
{
	public class SectionFulfillment : SectionPanel<Fill>
	{
		public override MenuManager.Section SectionId { get { return MenuManager.Section.Fulfillment; } }
		public override string TabIconPath { get { return "RenlaVio.Resources.fa_black.small.cube.png"; } }
		public override string Title { get { return Language.Translate("req_fulfillments_section"); } }

		protected override MainListPanel ListPanel
		{
			get
			{
				if (_listPanel == null)
				{
					_listPanel = new FillListPanel(initWithMode)
					{
						AddInteral = () =>
						{
							if (Acl.Access(Acl.Modules.fulfillment_record_internal, Acl.Action.Create))
							{
								var links = GetLinks();

								if (links.Count > 1)
								{
									var dialog = new DialogRadioButton(Language.Translate("req_fulfillments_newFulfillment"), Language.Translate("cdesk_fill_link_to"),
										links);

									dialog.SavePressed += (sender, e) => {
										// e.Data, converted to int, takes the place of links[0].id
										// used in the single-link branch.
										var panel = new FormObjectModal<InteralFill>(new InternalFillDetailPanel(System.Convert.ToInt32(e.Data), 0, 0));
										panel.Show();
									};

									dialog.ShowModal();
								}
								else
								{
									var panel = new FormObjectModal<InteralFill>(new InternalFillDetailPanel((int)links[0].id, 0, 0));
									panel.Show();
								}
							}
							else
								MessageBox.Show(Language.Translate("cdesk_default_perm_denied"), MessageBoxType.Information);
						}
					};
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

		public SectionFulfillment(FillDetailPanel detailPanel) : base(detailPanel)
		{
		}
		public SectionFulfillment(int id = 0, Dictionary<string, object> keyValues = null) : base(id, keyValues)
		{
		}

		public static List<InovaObject> GetLinks()
		{
			// The id 1 entry is always added, so the list is never empty and links[0] is safe for
			// callers. Entries follow the order they are added (1, 3, 2, 4, 5), and each later one
			// appears only when its settings block exists and is enabled. For example, with only
			// request and task enabled the list is 1, 3, 5 and the dialog is shown.
			var links = new List<InovaObject>();


			links.Add(
				new InovaObject
				{
					id = 1,
					value = Language.Translate("cdesk_tasks_assign_c")
				});

			if (PrilatixApp.Config.GlobalSettings.request != null && PrilatixApp.Config.GlobalSettings.request.enabled)
			{
				links.Add(
					new InovaObject
					{
						id = 3,
						value = Language.Translate("cdesk_tasks_assign_r")
					});
			}

			if (PrilatixApp.Config.GlobalSettings.contract != null && PrilatixApp.Config.GlobalSettings.contract.enabled)
			{
				links.Add(
					new InovaObject
					{
						id = 2,
						value = Language.Translate("task_case_lbl")
					});
			}

			if (PrilatixApp.Config.GlobalSettings.workorder != null && PrilatixApp.Config.GlobalSettings.workorder.enabled)
			{
				links.Add(
					new InovaObject
					{
						id = 4,
						value = Language.Translate("cdesk_work_order")
					});
			}

			if (PrilatixApp.Config.GlobalSettings.task != null && PrilatixApp.Config.GlobalSettings.task.enabled)
			{
				links.Add(
					new InovaObject
					{
						id = 5,
						value = Language.Translate("req_task_section")
					});
			}

			return links;
		}

		/// <summary>
		/// Static so it can run without a section instance, and it creates its own
		/// NavigationService. A denied panel is detached and disposed before the message and is
		/// never navigated to.
		/// </summary>
		public static async void CheckCreateAcl(FillDetailPanel content)
		{
			NavigationService nav = new NavigationService(); 

			if (!Acl.Access(content.AclModule, Acl.Action.Create))
			{
				FormHelper.DetachAndDispose(content, true);
				MessageBox.Show(Language.Translate("cdesk_default_perm_denied"), MessageBoxType.Information);
			}
			else
			{
				await nav.NavigateToObjectModal<Fill>(content);
			}
		}

		public void AddInternal()
		{
			// Runs the callback set in ListPanel. Nothing happens if the panel is not a
			// FillListPanel or the callback is unset.
			var panel = ListPanel as FillListPanel;
			if (panel != null)
			{
				panel.AddInteral?.Invoke();
			}
		}

		public override void AddNewItem()
		{
			var links = GetLinks();

			if (links.Count > 1)
			{
				var dialog = new DialogRadioButton(Language.Translate("req_fulfillments_newFulfillment"), Language.Translate("cdesk_fill_link_to"),
					links);

				dialog.SavePressed += (sender, e) => {
					CheckCreateAcl(new FillDetailPanel(null, -1, System.Convert.ToInt32(e.Data), 0, 0));
				};

				dialog.ShowModal();
			}
			else
			{
				CheckCreateAcl(new FillDetailPanel(null, -1, (int)links[0].id, 0, 0));
			}
		}

		protected override void CreateDetailPanel(int id, Dictionary<string, object> keyValues)
		{
			// Id -1 means a new fill that needs a link type. If the dialog closes without
			// SavePressed firing, detailPanel is not assigned here.
			if (id == -1)
			{
				var links = GetLinks();

				if (links.Count > 1)
				{
					var dialog = new DialogRadioButton(Language.Translate("req_fulfillments_newFulfillment"), Language.Translate("cdesk_fill_link_to"),
						links);

					dialog.SavePressed += (sender, e) => {
						detailPanel = new FillDetailPanel(this, -1, System.Convert.ToInt32(e.Data), 0, 0);
					};

					dialog.ShowModal();
				}
				else
				{
					detailPanel = new FillDetailPanel(this, -1, (int)links[0].id, 0, 0);
				}
			}
			else
			{
				// Existing fills pass 0 as the link type, so no choice is made.
				detailPanel = new FillDetailPanel(this, id, 0, 0, 0);
			}
		}

		void _listPanel_AddClicked(object sender, string e)
		{
			AddNewItem();
		}
	}
}
