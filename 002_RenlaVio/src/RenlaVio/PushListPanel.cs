/*
 * Lists push notifications in the main list panel, with a radio filter (all, unread, read), a sort
 * menu whose choice is stored in setting 8001, and an image button that marks every notification
 * read. Opening or right-clicking a row picks its target from the notification's ref_type and
 * looks that object up locally as a Request or Task. Refresh runs the base refresh first and then
 * sets the row height from the selected radio key. The radio group and the tab stack are built on
 * first access and cached in fields.
 */
using System;
using Prilatix;
using Cdesk.GRPC;
using Grpc.Core;
using Eto.Drawing;
using Eto.Forms;
using RenlaVio.Controls;
using Action = System.Action;
using Application = Eto.Forms.Application;

namespace RenlaVio
{
	public class PushListPanel : MainListPanel
	{
		public override MenuManager.Section Section => MenuManager.Section.Notification;
		public override string SyncKey => "push";

		protected override bool AddButtonSupported => false;

		protected override ColumnsConfig DefaultSectionColumns => PushColumns.Columns;
		protected override CellStyle SmallCell => CellStyle.Push;
		protected override DbSetting.Id SelectedColsId => DbSetting.Id.PushSelectedCols;

		protected override System.Collections.Generic.List<ListItem> FilterScopes => null;
		protected override int ObjectFilterScope => -1;

		/// <summary>
		/// The list is created and subscribed once, on first access, so SelectedKeyChanged never
		/// gets duplicate handlers.
		/// </summary>
		protected override RadioButtonList RadioGroup
		{
			get
			{
				if (_radioGroup != null)
					return _radioGroup;

				_radioGroup = new RadioButtonList
				{
					Spacing = new Size(20, 5),
					TextColor = ColorHelper.DetailTitleColor,
				};

				_radioGroup.SelectedKeyChanged += RadioGroupSelectedKeyChanged;
				return _radioGroup;
			}
		}

		/// <summary>
		/// A new menu is built on each click. If setting 8001 is missing, it is saved as
		/// "PushNotification.read" first, so the read-state order is the default and exactly one
		/// item shows as checked.
		/// </summary>
		protected override Action SortClick => () =>
		{
			ContextMenu contextMenu=new ContextMenu();
			var helpResult = PrilatixRepository.GetItem<DbSetting>(8001);
			if(helpResult == null)
			{
				helpResult = new DbSetting
				{
					id = 8001,
					value = "PushNotification.read"
				};
				PrilatixRepository.SaveItem(helpResult, false, true);
			}
			contextMenu.Items.Add(new CheckMenuItem(new CheckCommand(ClickHandler)
			{
				MenuText = Language.Translate("prilatix_read_lbl"),
				Checked = helpResult.value == "PushNotification.read"
			}));
			contextMenu.Items.Add(new CheckMenuItem(new CheckCommand(Click)
			{
				MenuText = Language.Translate("prilatix_default_date"),
				Checked = helpResult.value == "PushNotification.idatetime"
			}));
			contextMenu.Show(SortButton);
		};

		/// <summary>
		/// Acts only when the command reports Checked. It stores the date order in setting 8001 and
		/// refreshes the filter, so the next SortClick checks this item.
		/// </summary>
		private void Click(object sender, EventArgs e)
		{
			if (!(sender as CheckCommand).Checked)
				return;
			var ds = PrilatixRepository.GetItem<DbSetting>(8001);

			ds.value = "PushNotification.idatetime";
			PrilatixRepository.SaveItem(ds, false, true);
			FilterRefresh(true);
		}
		/// <summary>
		/// The same as Click, but stores the read-state order.
		/// </summary>
		private void ClickHandler(object sender, EventArgs e)
		{
			if (!(sender as CheckCommand).Checked)
				return;
			var ds = PrilatixRepository.GetItem<DbSetting>(8001);

			ds.value = "PushNotification.read";
			PrilatixRepository.SaveItem(ds, false, true);
			FilterRefresh(true);
		}
		private StackLayout _tabStack;

		/// <summary>
		/// Built once. Releasing the mouse on the icon opens the read-all confirmation in
		/// ImageView_MouseUp.
		/// </summary>
		protected override StackLayout TabStack
		{
			get
			{
				if (_tabStack != null)
					return _tabStack;
				var imageView = new ImageView();
				imageView.Image = Bitmap.FromResource("RenlaVio.Resources.controls.accept.png");
				imageView.ToolTip = Language.Translate("prilatix_messages_readAll");
				imageView.MouseUp += ImageView_MouseUp;
				return _tabStack = new StackLayout
				{
					Items = { imageView },
					HorizontalContentAlignment = HorizontalAlignment.Center,
					ToolTip = Language.Translate("prilatix_messages_readAll")
				};
			}
		}
		#region Properties

		/// <summary>
		/// This is null when the base manager is not a MainNotificationManager.
		/// </summary>
		private MainNotificationManager Manager => BaseManager as MainNotificationManager;

		#endregion

		#region Constructor

		/// <summary>
		/// The layout is built before TempAction is assigned. The action runs on the UI thread.
		/// Request, note and chat notifications open the Request section, and task notifications
		/// open the Task section. A missing local object shows a warning instead, and an unknown
		/// ref_type does nothing.
		/// </summary>
		public PushListPanel() : base(SizeMode.Undefined)
		{
			ChangeStyle();
			TempAction = (obj) =>
			{
				var item = obj as PushNotification;

				if (item != null)
				{
					Application.Instance.Invoke(() =>
					{
						switch (item.ref_type)
						{
							case "req_api":
							case "note_api":
							case "chat_api":
								if (PrilatixRepository.GetItem<Request>(item.ref_id) == null)
								{
									MessageBox.Show(Language.Translate("prilatix_error_loading_object"), MessageBoxType.Warning);
									return;
								}
								PrilatixApplication.PrilatixInstance.OpenPrilatix(MenuManager.Section.Request, item.ref_id, null);
								break;

							case "task_api":
								if (PrilatixRepository.GetItem<Task>(item.ref_id) == null)
								{
									MessageBox.Show(Language.Translate("prilatix_error_loading_object"), MessageBoxType.Warning);
									return;
								}
								PrilatixApplication.PrilatixInstance.OpenPrilatix(MenuManager.Section.Task, item.ref_id, null);
								break;
						}
					});
				}
			};
		}

		#endregion

		#region Methods

		/// <summary>
		/// The keys "-1", "0" and "1" are the values SetRowHeight compares against, where "0" means
		/// unread.
		/// </summary>
		public override void GenerateTabs()
		{
			RadioGroup.Items.Clear();
			RadioGroup.Items.Add(Language.Translate("prilatix_all_lbl"), "-1");
			RadioGroup.Items.Add(Language.Translate("prilatix_unread_lbl"), "0");
			RadioGroup.Items.Add(Language.Translate("prilatix_read_lbl"), "1");
		}

		/// <summary>
		/// All three layouts are cleared first, so calling this again rebuilds the layout without
		/// duplicating items. Items are stacked in the order they are added.
		/// </summary>
		public override void ChangeStyle()
		{
			SearchLayout.Items.Clear();
			TitleLayout.Items.Clear();
			Layout.Items.Clear();

			InitControlsLayout();
			TitleLayout.Items.Add(BulkEditLayoutItem);
			SearchLayout.Items.Add(SearchBoxItem);

			Layout.Items.Add(SearchLayout);
			Layout.Items.Add(TableFilterScrollable);
			SearchLayout.Items.Add(ControlsLayout);
			Layout.Items.Add(TabLayout);
			Layout.Items.Add(ListMainPanelItem);
		}

		public async override System.Threading.Tasks.Task InitAsyncInternal()
		{
			await this.Init<MainNotificationManager>(false);
		}

		/// <summary>
		/// Row height is adjusted after the base refresh, so it follows whichever radio key is
		/// selected now.
		/// </summary>
		public override async System.Threading.Tasks.Task Refresh(bool tabbar = false)
		{
			await base.Refresh(tabbar);
			await SetRowHeight();
		}

		public override void RowClicked(string position, bool doubleClick)
		{
		}

		/// <summary>
		/// Runs on the UI thread. When the manager has no search results, a single placeholder row
		/// is shown instead. The progress bar is hidden in both cases.
		/// </summary>
		public override void UpdateTableData()
		{
			Application.Instance.Invoke(() =>
			{
				Items.Clear();
				if (Manager.SearchItems != null && Manager.SearchItems.Count > 0)
				{
					SetRowStyle();
					Items.AddRange(Manager.SearchItems);
				}
				else
				{
					Items.Add(new ListItem
					{
						Text = Language.Translate("cm_no_items_filter")
					});
				}
				HideProgressBar();
			});
		}

		protected override void AddNewBulkRecord()
		{
		}

		protected override void AddNewBulkRecordFromFilter()
		{
		}

		protected override void ContinueBulkEditing()
		{
		}

		/// <summary>
		/// Only Request and Task targets get a context menu, owned by the parent or by this panel.
		/// Closing it refreshes the list. Any exception is caught and ignored.
		/// </summary>
		protected override void OnRightClick(object sender, object obj)
		{
			try
			{
				var item = obj as PushNotification;
				if (item != null)
				{
					switch (item.ref_type)
					{
						case "req_api":
						case "note_api":
						case "chat_api":
							var request = PrilatixRepository.GetItem<Request>(item.ref_id);
							if (request != null)
								RequestContextMenu.Show(request, () =>
								{
									Refresh();
								}, (this.Parent ?? this));
							break;
						case "task_api":
							var task = PrilatixRepository.GetItem<Task>(item.ref_id);
							if (task != null)
								TaskContextMenu.Show(task, () =>
								{
									Refresh();
								}, (this.Parent ?? this));
							break;
					}
				}
			}
			catch
			{
			}
		}

		#endregion

		/// <summary>
		/// On "yes", SetReadAll runs on a worker thread, and Refresh then runs back on the UI
		/// thread.
		/// </summary>
		private void ImageView_MouseUp(object sender, MouseEventArgs e)
		{
			var dialog = new DialogOkCancel(Language.Translate("prilatix_lbl_warning"), Language.Translate("prilatix_messages_readAll"), positiveButtonLbl: Language.Translate("yes"), negativeButtonLbl: Language.Translate("no"))
			{
				PositiveAction = async () =>
				{
					await System.Threading.Tasks.Task.Run(() => PushNotification.SetReadAll(true));
					await Application.Instance.Invoke(() => Refresh());
				},
				ShowNeutralButton = false
			};
			dialog.ShowModal();
		}

		/// <summary>
		/// For example, choosing unread while rows are 30 high sets the height to 200 and rebuilds
		/// the columns. A height that already matches skips the rebuild.
		/// </summary>
		private async System.Threading.Tasks.Task SetRowHeight()
		{
			if (RadioGroup.SelectedKey == "0" && Table.CustomRowHeight != 200)
			{
				Table.CustomRowHeight = 200;
				await Table.BuildColumns(true);
			}
			else if (RadioGroup.SelectedKey != "0" && Table.CustomRowHeight != 30)
			{
				Table.CustomRowHeight = 30;
				await Table.BuildColumns(true);
			}
		}
	}
}
