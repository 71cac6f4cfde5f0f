/*
 * Shows discussions as a list with an optional preview pane. The lazily built DiscussionListPanel
 * feeds selection changes into ValueChanged, which docks, reuses or removes a single
 * DiscussionPreview in the splitter's second panel. Sending an email opens a modal dialog, then
 * SyncMessages pulls emails from the API on a worker thread and stores them, and only then is the
 * list filter refreshed. Edited rows re-initialise the preview while it is docked.
 */
using Eto.Forms;
using System;
using System.Collections.Generic;
using Prilatix;
using Eto.Drawing;
using ApiPortal = Prilatix.ApiPortal;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Threading;
using Prilatix.EventArgs;

namespace RenlaVio
{
	public class SectionDiscussion : SectionPanel<Discussion>
	{
		public override MenuManager.Section SectionId { get { return MenuManager.Section.Discussion; } }
		public override string TabIconPath { get { return "RenlaVio.Resources.fa_black.small.envelope.png"; } }
		public override string Title { get { return Language.Translate("req_discussion_section"); } }

		protected override MainListPanel ListPanel
		{
			get
			{
				if (_listPanel == null)
				{

					_listPanel = new DiscussionListPanel(initWithMode) { AddEmailWithReq = () => { new DialogSendEmailRequest().ShowModal(); } };
					_listPanel.SizeChanged += Resize;

					_listPanel.ValueChanged += ValueChanged;
					_listPanel.AddClicked += _listPanel_AddClicked;
					_listPanel.CloseDetail += _listPanel_CloseDetail;
					_listPanel.RowEdited += _listPanel_RowEdited;

					_listPanel.LayoutModeChanged += (sender, e) =>
					{
						SetLayoutMode(_listPanel.ListingMode);
					};
				}
				return _listPanel;
			}
		}

		public SectionDiscussion(int id = 0, Dictionary<string, object> keyValues = null) : base(id, keyValues)
		{
		}

		public override void AddNewItem()
		{
		}

		public async Task SyncMessages()
		{
			await Task.Run(() =>
			{
				// Both stored settings fall back to an empty string when missing, so the request
				// is still sent without them.
				var s = PrilatixRepository.GetItem<DbSetting>(5);
				var globalSettingsHash = s is null ? "" : s.value;

				var i = PrilatixRepository.GetItem<DbSetting>(0);
				var otherClientToken = i is null || string.IsNullOrEmpty(i.value) ? "" : i.value;

				// Requests page 1 with "all" per page, limited to email objects. Nothing is saved
				// when the result, its email list or its count is empty.
				ApiPortal.MdeviceSync result = ApiPortal.Get<ApiPortal.MdeviceSync>(
					"api/mdevice/pg:" + 1 + "/pp:" + "all",
					otherClientToken,
					"objects=" + "email" + "&globalSettingsHash=" + globalSettingsHash
				);

				if (result != null && result.email != null && result.email.Count > 0)
				{
					PrilatixRepository.SaveItems<Email>(result.email);
				}
			});
		}

		protected override void CreateDetailPanel(int id, Dictionary<string, object> keyValues)
		{
		}


		protected override async void ValueChanged(object sender, Prilatix.EventArgs.Object e)
		{

			Discussion item = (Discussion)e.Data;


			// A null selection undocks the preview. The minimum size and width are zeroed before
			// Panel2 is cleared, so the splitter does not keep space for it.
			if (item == null)
			{
				if (Splitter.Panel2 != null)
				{
					Splitter.Panel2.Visible = false;
					Splitter.Panel2MinimumSize = 0;
					Splitter.Panel2.Width = 0;
					Splitter.Panel2 = null;
				}
			}
			else
			{
				// Created once and then reused, so its three event handlers are subscribed only
				// one time.
				if (previewPanel == null)
				{
					previewPanel = new RenlaVio.Preview.DiscussionPreview();

					previewPanel.ExpandClicked += PreviewPanel_ExpandClicked;
					previewPanel.ObjectSaved += PreviewPanel_ObjectSaved;
					previewPanel.CloseClicked += PreviewPanel_CloseClicked;
				}


				// Docks the preview only if it is not already in place. It stays hidden while the
				// minimum sizes and the 400 width are set, then is made visible, so reselecting a
				// row only re-initialises it.
				if (!(Splitter.Panel2 is RenlaVio.Preview.DiscussionPreview))
				{
					Splitter.Panel2 = previewPanel;
					Splitter.Panel2.Visible = false;
					Splitter.Panel1MinimumSize = 400;
					Splitter.Panel2MinimumSize = 350;

					Splitter.Panel2.Width = 400;
					Splitter.Panel2.Visible = true;
				}

				await previewPanel.InitAsync(item, new CancellationTokenSource().Token);
			}
		}

		private async void _listPanel_AddClicked(object sender, string e)
		{
			// ShowModal blocks until the dialog closes. After that the sync finishes before
			// FilterRefresh runs, so the list includes any emails just fetched.
			DialogSendEmail dialog = new DialogSendEmail();
			dialog.ShowModal();

			await SyncMessages();
			ListPanel.FilterRefresh();
		}

		private async void _listPanel_RowEdited(object sender, int row)
		{
			// Does nothing unless a preview is docked and the data store can be read as
			// IList<IListItem>.
			var panel = Splitter.Panel2 as RenlaVio.Preview.DiscussionPreview;
			if (panel != null)
			{
				var store = ListPanel.Table.DataStore as IList<IListItem>;
				if (store != null)
				{
					Discussion item = null;
					// An out-of-range row or a non-Discussion item leaves item null, and the
					// preview is left unchanged.
					try
					{
						item = store[row] as Discussion;
					}
					catch { }

					if (item != null)
					{
						await panel.InitAsync(item, new CancellationTokenSource().Token);
					}
				}
			}
		}

		private void PreviewPanel_CloseClicked(object sender, EventArgs e)
		{
			// Same teardown as a null selection. The previewPanel field keeps its instance, so
			// ValueChanged docks that same object again later.
			Splitter.Panel2.Visible = false;
			Splitter.Panel2MinimumSize = 0;
			Splitter.Panel2.Width = 0;
			Splitter.Panel2 = null;
		}

		private void PreviewPanel_ExpandClicked(object sender, Discussion e)
		{
		}

		private void PreviewPanel_ObjectSaved(object sender, Discussion item)
		{
			var panel = ListPanel as DiscussionListPanel;
			panel.ContinueBulkEditing<Request>();
		}
	}
}
