/*
 * Lists help-desk requests, with scope filters, a side section of five preferential tabs showing
 * counts, a "prioritize mine" checkbox, a row height slider and bulk editing. Setting 1000 holds a
 * scope key: when it is "my", the checkbox is hidden and tabs 0 and 3 use their "my" titles. Bulk
 * editing creates new rows through NewItem with temporary ids and posts the edited requests
 * through BulkSaveDialog to the request API path. The button, filter scopes, checkbox and slider
 * are each built on first use and then cached.
 */
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenlaVio.Controls;
using static Prilatix.Acl;
using static Prilatix.Enums;
using static Prilatix.Language;
using EventArgs = System.EventArgs;

namespace RenlaVio
{
	public class RequestListPanel : MainListPanel
	{
		#region Properties

		/// <summary>
		/// API path of the requests that the bulk save posts to.
		/// </summary>
		private const string UriPrefix = "api/request";

		private Button _addBtn;

		/// <summary>
		/// Created once. Outside bulk edit a click calls AddFromCatalog, which does nothing if
		/// unset. During bulk edit it asks the user to finish editing first.
		/// </summary>
		public Button AddCatalogBtn => _addBtn ??
			(_addBtn = new Button((sender, e) =>
			{
				if (!Table.BulkEdit)
					AddFromCatalog?.Invoke();
				else
					MessageBox.Show(Language.Translate("prilatix_finish_bulk_edit"));
			})
			{
				Font = FormHelper.SansProRegular,
				Text = "+ " + Language.Translate("prilatix_req_add_from_catalog"),
				ImagePosition = ButtonImagePosition.Left,
				BackgroundColor = ColorHelper.CdeskOrange,
				TextColor = ColorHelper.White,
				Style = "mainList",
				Height = 30,
				MinimumSize = new Size(140, 30),
				ID = "addFromCatalog"
			});

		public System.Action AddFromCatalog { get; set; }
		public override MenuManager.Section Section => MenuManager.Section.Request;
		public override string SyncKey => "req";
		protected override bool AddButtonSupported => Acl.Access(Acl.Modules.request_helpdesk, Acl.Action.Create, false);
		protected override bool CategoryPanelSupported => true;
		protected override ColumnsConfig DefaultSectionColumns => RequestColumns.Columns;
		protected override CellStyle SmallCell => CellStyle.Request;
		protected override DbSetting.Id SelectedColsId => DbSetting.Id.RequestSelectedColumns;

		/// <summary>
		/// Built once. Customer accounts get no "my" scope, so they see three scopes and other
		/// accounts see four.
		/// </summary>
		protected override List<ListItem> FilterScopes
		{
			get
			{
				if (_filterScopes != null) return _filterScopes;
				_filterScopes = new List<ListItem>();
				if (!PrilatixApp.Config.IsCustomerAccount)
					_filterScopes.Add(new ListItem { Key = "my", Text = Language.Translate("prilatix_request_my_open_lbl") });
				_filterScopes.Add(new ListItem { Key = "open", Text = Language.Translate("prilatix_request_open_lbl") });
				_filterScopes.Add(new ListItem { Key = "completed", Text = Language.Translate("prilatix_request_completed_lbl") });
				_filterScopes.Add(new ListItem { Key = "all", Text = Language.Translate("prilatix_request_all_lbl") });
				return _filterScopes;
			}
		}

		protected override string LocalFilterLbl => Language.Translate("prilatix_req_status");
		protected override int ObjectFilterScope => 1000;
		protected override RadioButtonList RadioGroup => null;
		protected override string SharedFilterLbl => Language.Translate("preferential_listing_other_api");
		protected override bool SupportsBulkEdit => true;

		CheckBox _tabCheckBox;
		/// <summary>
		/// The initial state comes from RequestPrioritizeMine being "true". The box is visible only
		/// when setting 1000 exists and is not "my". A change saves the lowercased bool, "true" or
		/// "false", which matches the check above, and then refreshes the filter.
		/// </summary>
		protected override CheckBox TabCheckBox
		{
			get
			{
				if (_tabCheckBox != null)
					return _tabCheckBox;
				_tabCheckBox = new CheckBox
				{
					Text = Language.Translate("prilatix_filter_prioritize_mine"),
					TextColor = ColorHelper.CdeskDark,
				};

				var prioritizeMine = PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.RequestPrioritizeMine);
				if (prioritizeMine != null && prioritizeMine.value == "true")
					_tabCheckBox.Checked = true;
				else
					_tabCheckBox.Checked = false;
				var req1000ds = PrilatixRepository.GetItem<DbSetting>(1000);
				if (req1000ds != null && req1000ds.value != "my")
					_tabCheckBox.Visible = true;
				else
					_tabCheckBox.Visible = false;

				_tabCheckBox.CheckedChanged += (sender, e) =>
				{
					var setting = new DbSetting { id = (int)DbSetting.Id.RequestPrioritizeMine, value = _tabCheckBox.Checked.ToString().ToLower() };
					PrilatixRepository.SaveItem(setting, false, true);
					FilterRefresh(false);
				};

				return _tabCheckBox;
			}
		}

		private MainRequestManager Manager => BaseManager as MainRequestManager;

		RowHeightSlider rowHeightSlider;
		/// <summary>
		/// The table is assigned before Init, and the slider's value is kept under
		/// "request_row_height".
		/// </summary>
		RowHeightSlider RowHeightSlider
		{get {
				if (rowHeightSlider != null)
					return rowHeightSlider;

				rowHeightSlider = new RowHeightSlider("request_row_height")
				{
					Table = Table
				};
				rowHeightSlider.Init();
				return rowHeightSlider;
			}
		}
		#endregion Properties

		#region Constructor
		public RequestListPanel(SizeMode mode) : base(mode)
		{
		}
		#endregion Constructor

		#region Methods
		/// <summary>
		/// Runs on the UI thread. The section and its five rows, ids 0 to 4, are created only on
		/// the first call, and each row refreshes the filter when clicked. Every call re-reads
		/// setting 1000 and rewrites the titles with the manager's counts. For example, a "my"
		/// scope with AllCount 7 gives row 0 the "my" label followed by "(7)". A row whose Id is
		/// not an int maps to -1 and is left unchanged.
		/// </summary>
		public override void GenerateTabs()
		{
			Application.Instance.Invoke(() =>
			{
				DbSetting setting;
				if (tabFilter == null)
				{
					tabFilter = new ListCategoryPanel.Section(Language.Translate("main_request_setting_sort_preferentialListing_lbl"), "");

					for (int i = 0; i < 5; i++)
					{
						tabFilter.AddTabItem(new ListCategoryPanel.Section.VerticalTabBar.Row
						{
							Action = () => FilterRefresh(false),
							Id = i
						});
					}
					var stack = new StackLayout() { Padding = new Padding(0, 5), Items = { TabCheckBox }, Height = 30, VerticalContentAlignment = VerticalAlignment.Center };
					tabFilter.AddControl(stack);
					tabFilter.AddControl(RowHeightSlider);
					tabFilter.Refresh();
					CategoriesPanel.AddSection(tabFilter);
				}
				setting = PrilatixRepository.GetItem<DbSetting>(1000);
				if (setting != null && setting.value != "my")
					TabCheckBox.Visible = true;
				else
					TabCheckBox.Visible = false;

				foreach (ListCategoryPanel.Section.VerticalTabBar.Row row in tabFilter.VerticalBar.controls)
				{
					switch (row.Id as int? ?? -1)
					{
						case 0:
							row.Title = ((setting?.value == "my" ? Language.Translate("prilatix_default_my") : Language.Translate("prilatix_request_all_lbl"))) + " (" + Manager.AllCount + ")";
							row.Icon = "RenlaVio.Resources.filter.user.png";
							break;
						case 1:
							row.Title = Language.Translate("preferential_listing_response_api") + " (" + Manager.AwaitingCount + ")";
							row.Icon = "RenlaVio.Resources.filter.user-clock.png";
							break;
						case 2:
							row.Title = Language.Translate("preferential_listing_completion") + " (" + Manager.MissedCount + ")";
							row.Icon = "RenlaVio.Resources.filter.user-minus.png";
							break;
						case 3:
							row.Title = (setting?.value == "my" ? Language.Translate("preferential_listing_my_other_api") + " (" + Manager.OtherCount + ")" : Language.Translate("preferential_listing_other_api") + "(" + Manager.OtherCount + ")");
							row.Icon = "RenlaVio.Resources.filter.users.png";
							break;
						case 4:
							row.Title = Language.Translate("prilatix_drafts") + " (" + Manager.DraftCount + ")";
							row.Icon = "RenlaVio.Resources.filter.user-edit.png";
							break;
					}
				}
				tabFilter.Refresh();
			});
		}

		public async override System.Threading.Tasks.Task InitAsyncInternal()
		{
			await this.Init<MainRequestManager>(false);
		}

		/// <summary>
		/// A key with no match passes a null item to ValueChanged. Exceptions are logged rather
		/// than thrown.
		/// </summary>
		public override void RowClicked(string id, bool doubleClick)
		{
			try
			{
				var item = Items.FirstOrDefault(arg => id == arg.Key);
				ValueChanged?.Invoke(doubleClick, new Prilatix.EventArgs.Object(item));
			}
			catch (Exception e)
			{
				PrilatixLogger.Log("test", e);
			}
		}

		public override void UpdateTableData()
		{
			UpdateTableData<Request>();
		}

		protected async override void AddNewBulkRecord()
		{
			await AddNewBulkRecord<Request>();
		}
		protected async override void AddNewBulkRecordFromFilter()
		{
			await AddNewBulkRecordFromFilter<Request>();
		}

		protected override void ContinueBulkEditing()
		{
			ContinueBulkEditing<Request>();
		}

		/// <summary>
		/// The with-tasks and without-tasks filters exclude each other. Turning one on while the
		/// other is stored as "true" shows a message and returns false. Turning a filter off is
		/// always allowed.
		/// </summary>
		protected override bool CheckFilterClick(int id, bool isChecked)
		{
			if (id == (int)DbSetting.Id.RequestFilterWTasks && PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.RequestFilterWOTasks)?.value == "true" && isChecked)
			{
				MessageBox.Show(Language.Translate("prilatix_invalid_settings"));
				return false;
			}
			if (id == (int)DbSetting.Id.RequestFilterWOTasks && PrilatixRepository.GetItem<DbSetting>((int)DbSetting.Id.RequestFilterWTasks)?.value == "true" && isChecked)
			{
				MessageBox.Show(Language.Translate("prilatix_invalid_settings"));
				return false;
			}
			return true;
		}

		/// <summary>
		/// Only Request is filled in, and any other type gets its default value. The last item is
		/// the new request with the highest id among the edited cells. A new request gets the
		/// current user as solver if that user is a solver (otherwise 0), status 10, type "H", and
		/// a new list holding the configured custom fields.
		/// </summary>
		protected override OBJECT NewItem<OBJECT>()
		{
			var newItem = new OBJECT();
			if (newItem is Request request)
			{
				var lastItem = Table.EditedCells
					.Where(arg => arg.Value.Item as Request != null && ((Request)arg.Value.Item).mobile_sync == ObjectStatus.New)
					.Select(arg => arg.Value.Item as Request).OrderByDescending(arg => arg.id).FirstOrDefault();

				// Ids step by 2 from the last new request, for example 123460 gives 123462; with
				// none yet, the start is the highest local request id plus 123456, for example 5
				// gives 123461.
				request.id = lastItem?.id + 2 ?? PrilatixRepository.MaxId<Request>() + 123456;
				request.mobile_sync = ObjectStatus.New;
				request.id_solver = PrilatixApp.Config.User.Is_solver ? PrilatixApp.Config.User.id : 0;
				request.req_status = 10;
				request.type = "H";
				request.Properties = new List<CustomProperty>(PrilatixApp.Config.CustomFieldsReq);

				return newItem;
			}
			return default(OBJECT);
		}

		/// <summary>
		/// Closing the context menu refreshes the list. Errors are logged under the declaring type
		/// and method name.
		/// </summary>
		protected override void OnRightClick(object sender, object obj)
		{
			try
			{
				var item = obj as Request;
				if (item != null)
					RequestContextMenu.Show(item, () =>
					{
						Refresh();
					}, (this.Parent ?? this), sender);
			}
			catch (Exception e)
			{
				PrilatixLogger.Log(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType + "/" +
					System.Reflection.MethodInfo.GetCurrentMethod().Name, e);
			}
		}
		/// <summary>
		/// Only edited entries with at least one cell uuid and a Request item are sent. The dialog
		/// gets the listing title, the API path and that path plus "/mdevice/", and hands control
		/// back through the continue and finish actions. The modal call is not awaited.
		/// </summary>
		protected override void ShowBulkSaveDialog()
		{
			var items = Table.EditedCells.Where(arg => arg.Value.CellUuids != null && arg.Value.CellUuids.Count > 0).ToList().Select(arg => arg.Value.Item).Where(arg => arg is Request).Select(arg => arg as Request).ToList();

			new BulkSaveDialog<Request, int>(ListingTitle.Text, UriPrefix, UriPrefix + "/mdevice/", items)
			{
				ContinueAction = ContinueBulkEditing,
				FinishAction = FinishBulkEditing
			}.ShowModalAsync(Table);
		}
		#endregion Methods
	}
}
