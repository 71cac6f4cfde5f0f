/*
 * Shows a small dialog that links the request given to the constructor to another request through
 * a chosen relation type. The relation box lists the relation types and starts on the first one.
 * The request box searches the REQUEST table and leaves out requests already linked from this one.
 * The save button stores the link through the request service and then closes the dialog, while
 * cancel just closes it. Losing focus also closes it until a save starts.
 */
using System.Linq;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Select;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Views
{
	public class LinkRequestDialog : TransparentDialog
	{
		private GridPanel gridPanel;
		private DynamicLayout layout;
		private Label relationLabel, requestLabel;
		private SelectBox relationSelectBox;
		/// <summary>
		/// Id of the request the new relation starts from; it is used both to exclude existing
		/// links and in CreateRelation.
		/// </summary>
		private int request_id = 0;
		private DbSelectBox requestSelectBox;
		private Services.IRequestService requestService;

		public LinkRequestDialog(int request_id)
		{
			this.request_id = request_id;
			requestService = new Services.RequestService();

			CloseOnDeactivated = true;
			Size = new Size(350, 150);
			ClientSize = new Size(350, 150);

			InitLayout();
		}

		private void InitLayout()
		{
			layout = new DynamicLayout();

			relationLabel = new Label { Text = Prilatix.Language.Translate("task_link_lbl"), Width = 100, Height = 35, Font = FormHelper.PoppinsSemiBold, TextColor = PrilatixColors.DefaultForeground };
			requestLabel = new Label { Text = Prilatix.Language.Translate("cdesk_tasks_assign_r"), Width = 100, Height = 35, Font = FormHelper.PoppinsSemiBold, TextColor = PrilatixColors.DefaultForeground };

			//relation type
			relationSelectBox = new SelectBox
			{
				TextColor = PrilatixColors.DefaultForeground,
				Width = 200,
				Height = 35,
				Font = FormHelper.PoppinsRegular,
				ItemSource = Prilatix.RequestToRequestRelations.GetTypes().OfType<Eto.Forms.IListItem>().ToList(),
				BackgroundColor = PrilatixColors.FieldBackground,
				IsClosedBackgroundColor = PrilatixColors.FieldBackground,
				IsOpenBackgroudnColor = PrilatixColors.HighlightColor,
			};

			// Preselects the first relation type, which requires GetTypes to yield at least one
			// item.
			relationSelectBox.SelectedKey = relationSelectBox.ItemSource[0].Key;

			//request
			string notIn = "";
			// Only relations where this request is request_id are read. If the query returns null,
			// linkedIds is null, the null-conditional Count fails the test and notIn stays empty.
			// With related ids 4 and 9, notIn becomes "id NOT IN (4,9) AND ".
			var linkedIds = Prilatix.PrilatixRepository.Query<Prilatix.RequestToRequestRelations>("SELECT * FROM RequestToRequestRelations WHERE request_id = ? ", request_id)?.Select(arg => arg.related_request_id);
			if (linkedIds?.Count() > 0)
				notIn = "id NOT IN (" + string.Join(",", linkedIds) + ") AND ";

			// The notIn prefix goes in front of both the third and the fourth entry, so both
			// conditions exclude already linked requests. The display value uses the request
			// number when req_num is above zero, so req_num 12 with title Printer gives "CD-12:
			// Printer"; otherwise it uses the year and the year number.
			var requestDbParam = new string[]
			{
				"REQUEST",
				"DISTINCT id, CASE WHEN (req_num > 0) THEN 'CD-' || req_num || ': '|| req_title  ELSE 'CD-' || req_year || '-' || req_year_num || ': ' || req_title END as value ",
				notIn + "id",
				notIn + "(req_title LIKE '%#searchfor#%' OR req_num LIKE '%#searchfor#%' OR req_year_num LIKE '%#searchfor#%')",
				"ORDER BY idatetime DESC",
				"id"
			};

			requestSelectBox = new DbSelectBox
			{
				TextColor = PrilatixColors.DefaultForeground,
				Width = 200,
				Height = 35,
				Font = FormHelper.PoppinsRegular,
				DbParams = requestDbParam,
				BackgroundColor = PrilatixColors.FieldBackground,
				IsClosedBackgroundColor = PrilatixColors.FieldBackground,
				IsOpenBackgroudnColor = PrilatixColors.HighlightColor,
			};

			var okBtn = new Button(async (s, e) =>
			{
				var relationSelectedKey = relationSelectBox.SelectedKey;
				var requestSelectedKey = requestSelectBox.SelectedIntKey;

				// Nothing happens and the dialog stays open if no relation type is chosen, no
				// request is chosen, or the request key is 0.
				if (string.IsNullOrEmpty(relationSelectedKey) || requestSelectedKey == null || requestSelectedKey == 0) return;

				// Disabling the dialog and turning off CloseOnDeactivated keeps it open and blocks
				// a second click while CreateRelation is awaited; Close runs only after that call
				// completes.
				Enabled = false;
				CloseOnDeactivated = false;

				await requestService.CreateRelation(request_id, relationSelectedKey, requestSelectedKey.Value);
				Close();
			})
			{
				Style = "MaterialDesignRaisedDarkButton",
				Text = Prilatix.Language.Translate("save"),
				BackgroundColor = PrilatixColors.AccentColor,
				TextColor = Colors.White
			};

			var cancelBtn = new Button((s, e) =>
			{
				Close();

			})
			{
				Style = "MaterialDesignRaisedDarkButton",
				Text = Prilatix.Language.Translate("cdesk_default_cancel_lbl"),
				BackgroundColor = PrilatixColors.ButtonBackground1,
				TextColor = PrilatixColors.DefaultForeground
			};


			relationSelectBox.SetMaxHeight(35);
			requestSelectBox.SetMaxHeight(35);

			// The first group holds the two label-and-select rows; the second holds the buttons,
			// pushed to the right by the leading space.
			layout.BeginVertical(new Padding(10), new Size(5, 5), null, null);
			layout.BeginHorizontal();
			layout.Add(relationLabel, false, true);
			layout.Add(relationSelectBox, false, false);
			layout.EndHorizontal();
			layout.BeginHorizontal();
			layout.Add(requestLabel, false, true);
			layout.Add(requestSelectBox, false, false);
			layout.EndHorizontal();
			layout.EndVertical();

			layout.BeginVertical(new Padding(10), new Size(5, 5), null, null);
			layout.BeginHorizontal();
			layout.AddSpace(true, false);
			layout.Add(okBtn, false, false);
			layout.Add(cancelBtn, false, false);
			layout.EndHorizontal();
			layout.EndVertical();

			gridPanel = new GridPanel();

			var panel = new Panel { BackgroundColor = PrilatixColors.DefaultBackground };
			panel.Style = "DropDownPanel";
			panel.Margin(2, 1, 2, 2);
			layout.Margin(2, 1, 2, 2);

			// The styled panel and the layout become the grid panel's two panels, and the grid
			// panel becomes the dialog's content.
			gridPanel.Panel1 = panel;
			gridPanel.Panel2 = layout;
			Content = gridPanel;
		}
	}
}
