/*
 * Builds the edit form for an internal fill record and supplies calendar entries drawn from
 * contracts, requests and tasks. The fill manager reads its record from the detail panel when one
 * is attached, or else from the record given to the second constructor. It loads lookup lists
 * first, then defines the form sections and their cells, and it recalculates the duration from the
 * time fields. The calendar helpers run SQL against the repository for one day or one month.
 * Unless the setting with id 28 holds the value "all", they show only the current user's items.
 */
using RenlaVio;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Views.FormField;
using Eto.Forms;
using ValroRo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilatix
{
	public class InternalFillManager : BaseFillManager
	{
		/// <summary>
		/// Null when the instance was built from a bare record; the members below check this field
		/// to choose between the panel and the stored record.
		/// </summary>
		private InternalFillDetailPanel controller;
		private StackLayout layout;

		private FormCell _invoiceFill;

		/// <summary>
		/// All reads and writes of the record pass through here, so when a panel is attached the
		/// record is the panel's live object, not the stored field.
		/// </summary>
		protected override BaseFill fill { get
			{
				return controller == null ? this._fill : controller.Object;
			} }

		public override IListItem RefItem { get => fill; protected set => _fill = value as BaseFill; }

		public InternalFillManager(InternalFillDetailPanel controller, StackLayout layout) : base(controller, layout)
		{
			this.controller = controller;
			this.layout = layout;
		}

		/// <summary>
		/// No panel or layout is passed here, so `fill` falls back to the given record and
		/// RefreshContent goes to the base class.
		/// </summary>
		public InternalFillManager(BaseFill _fill)
		{
			this._fill = _fill;
		}

		/// <summary>
		/// InitLink runs before InitInvoiceFills because it may copy company_id from the linked
		/// invoicing fill, and that company_id filters the invoice list.
		/// </summary>
		protected override void InitDataSets()
		{
			InitLinkTypes();
			InitLink();
			InitPlaces();
			InitBillItems();
			InitBillTravels();

			InitTravels();

			InitInvoiceFills();
			InitSolvers();

			InitPlaceTravel();
		}

		/// <summary>
		/// Collects every fill tied to the same company through any of five paths: the fill itself,
		/// its request, its work order's request, its contract, or its task. Each row becomes an id
		/// plus "num: description", for example id 42 with the label "F-7: Repair".
		/// </summary>
		private void InitInvoiceFills()
		{
			invoiceFills = PrilatixRepository.Query<Fill>
				("SELECT Fill.* FROM Fill LEFT JOIN Request ON Request.id = Fill.request_id " +
				"LEFT JOIN WorkOrder ON WorkOrder.id = Fill.work_order_id " +
				"LEFT JOIN Request as RequestWO on RequestWO.id = WorkOrder.request_id " +
				"LEFT JOIN Contract ON Contract.id = Fill.contract_id " +
				"LEFT JOIN Task ON Task.id = Fill.task_id " +
				"WHERE Fill.company_id = ? OR Request.id_company = ? OR RequestWO.id_company = ? OR Contract.id_company = ? OR Task.link_company_id = ?",

				fill.company_id, fill.company_id, fill.company_id, fill.company_id, fill.company_id).Select(x=>new InovaObject() { id = x.id, value = x.num+": "+x.description}).ToList();
			
		}

		protected override void InitLink()
		{
			base.InitLink();

			//Заполняем customer_ делающей заявки
			if (fill.fill_id > 0)
			{
				var invFill = PrilatixRepository.GetItem<Fill>(fill.fill_id);
				if(invFill!=null)fill.company_id = invFill.company_id;

			}

		}

		public override void InitViews()
		{
			// The sections are rebuilt from scratch each time, in the order they are added here.
			Cells = new Dictionary<FormCell.Section, List<FormCell>>();

			// Привязка

			var linkCells = new List<FormCell>()
			{
				InvoiceFill,
				LinkType,
				LinkValue,
				Customer,
			};

			// The four link cells share one FlexLayout. Each SelectField or DbSelectField becomes
			// a horizontal row of title and select box, and any other view type in the list is
			// left out of the layout.
			Cells.Add(new FormCell.Section(0, false, "")
			{
				CustomLayoutKey = "fill_link_cells",
				CreateCustomLayout = () => new FlexLayout(),
				//Данная функция в отдельный поток не выносится (Иначе рекутсия, т.к. идет обращение к UI)
				ArrangeLayoutAction = (layout, list) =>//LINK PAIR
				{
					if (layout is FlexLayout flLayout)
					{
						// The layout is cleared first so that repeated arranging does not add the
						// same rows twice.
						flLayout.Clear();

						foreach (var cell in list)
						{
							if (cell.View is SelectField select)
							{
								select.Init(-1);
								flLayout.AddControl(new StackLayout()
								{
									Orientation = Orientation.Horizontal,
									Items = { select.TitleLbl, select.SelectBox }
								});
							}
							if (cell.View is DbSelectField dbselect)
							{
								dbselect.Init(-1);
								flLayout.AddControl(new StackLayout()
								{
									Orientation = Orientation.Horizontal,
									Items = { dbselect.TitleLbl, dbselect.SelectBox }
								});
							}
						}
					}
				}
			}, linkCells);

			Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() {ChangeLinkType});

			Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Description });

			Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Solver }); //SOLVER 
			Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { SimpleDate }); //DATE

			//------------Время--------------------
			var termsCells = new List<FormCell>()
			{
				StartDate,
				Date,
				EndDate,

				Hours,
				Minutes,

				OtherHours,
				OtherMinutes,
			};

			// The time section sets out three date pickers at width 250, then a Hours/Minutes row
			// and a OtherHours/OtherMinutes row. Each of those rows is 150 + 80 + 90 + 80 = 400
			// pixels of labels and boxes.
			Cells.Add(new FormCell.Section(0, false, "")
			{
				CustomLayoutKey = "fill_terms",
				CreateCustomLayout = () =>
				{
					var l = new FlexLayout();
					l.Margin(0, 0, 0, 10);
					return l;
				},
				//Данная функция в отдельный поток не выносится (Иначе рекутсия, т.к. идет обращение к UI)
				ArrangeLayoutAction = (layout, list) =>
				{
					if (layout is FlexLayout flLayout)
					{
						flLayout.Clear();

						if (StartDate.View is DateTimeField dateTimeSd)
						{
							dateTimeSd.Init(-1);
							dateTimeSd.DateTimeBox.Width = 250;
							flLayout.AddControl(new StackLayout()
							{
								Orientation = Orientation.Horizontal,
								Items = { dateTimeSd.TitleLbl, dateTimeSd.DateTimeBox }
							});
						}
						if (Date.View is DateTimeField dateTimeD)
						{
							dateTimeD.Init(-1);
							dateTimeD.DateTimeBox.Width = 250;
							flLayout.AddControl(new StackLayout()
							{
								Orientation = Orientation.Horizontal,
								Items = { dateTimeD.TitleLbl, dateTimeD.DateTimeBox }
							});
						}
						if (EndDate.View is DateTimeField dateTimeEd)
						{
							dateTimeEd.Init(-1);
							dateTimeEd.DateTimeBox.Width = 250;
							flLayout.AddControl(new StackLayout()
							{
								Orientation = Orientation.Horizontal,
								Items = { dateTimeEd.TitleLbl, dateTimeEd.DateTimeBox }
							});
						}

						

						// Only the hours view is type-checked; the minutes view is cast with `as`
						// and used directly, so it must also be a TextField.
						if (Hours.View is TextField)
						{
							var textH = Hours.View as TextField;
							textH.Init(-1);
							textH.TitleLbl.Width = 150;
							textH.TextBox.Width = 80;

							var textMi = Minutes.View as TextField;
							textMi.Init(-1);
							textMi.TitleLbl.Width = 90;
							textMi.TextBox.Width = 80;

							flLayout.AddControl(new StackLayout()
							{
								Orientation = Orientation.Horizontal,
								Items = { textH.TitleLbl, textH.TextBox, textMi.TitleLbl, textMi.TextBox }
							});
						}

						if (OtherHours.View is TextField)
						{
							var textH = OtherHours.View as TextField;
							textH.Init(-1);
							textH.TitleLbl.Width = 150;
							textH.TextBox.Width = 80;

							var textMi = OtherMinutes.View as TextField;
							textMi.Init(-1);
							textMi.TitleLbl.Width = 90;
							textMi.TextBox.Width = 80;

							flLayout.AddControl(new StackLayout()
							{
								Orientation = Orientation.Horizontal,
								Items = { textH.TitleLbl, textH.TextBox, textMi.TitleLbl, textMi.TextBox }
							});
						}


					}
				}
			}, termsCells);
			//----------------------------------------

			Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() {FillDuration});

			Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Note }); //WORK DESCRIPTION
			Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Material }); //MATERIAL

			Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Places, Travels }); //TRAVELS
																				//------------Транспорт--------------------
			Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Transport }); //TRANSPORT

			// Distance/Duration and Fixed/Parking are arranged in pairs the same way as the hours
			// rows, with matching widths.
			var tranpondCells = new List<FormCell>()
			{
				Distance,
				Duration,

				Fixed,
				Parking,
			};

			Cells.Add(new FormCell.Section(0, false, "")
			{
				CustomLayoutKey = "fill_transport_cells",
				CreateCustomLayout = () =>
				{
					var l = new FlexLayout();
					l.Margin(0, 0, 0, 10);
					return l;
				},
				//Данная функция в отдельный поток не выносится (Иначе рекутсия, т.к. идет обращение к UI)
				ArrangeLayoutAction = (layout, list) =>
				{
					if (layout is FlexLayout flLayout)
					{
						flLayout.Clear();

						// As with the hours rows, only the first cell of each pair is type-checked
						// before its partner is cast and used.
						if (Distance.View is TextField)
						{
							var textD = Distance.View as TextField;
							textD.Init(-1);
							textD.TitleLbl.Width = 150;
							textD.TextBox.Width = 80;

							var textDu = Duration.View as TextField;
							textDu.Init(-1);
							textDu.TitleLbl.Width = 90;
							textDu.TextBox.Width = 80;

							flLayout.AddControl(new StackLayout()
							{
								Orientation = Orientation.Horizontal,
								Items = { textD.TitleLbl, textD.TextBox, textDu.TitleLbl, textDu.TextBox }
							});
						}

						if (Fixed.View is TextField)
						{
							var textF = Fixed.View as TextField;
							textF.Init(-1);
							textF.TitleLbl.Width = 150;
							textF.TextBox.Width = 80;

							var textP = Parking.View as TextField;
							textP.Init(-1);
							textP.TitleLbl.Width = 90;
							textP.TextBox.Width = 80;

							flLayout.AddControl(new StackLayout()
							{
								Orientation = Orientation.Horizontal,
								Items = { textF.TitleLbl, textF.TextBox, textP.TitleLbl, textP.TextBox }
							});
						}

					}
				}
			}, tranpondCells);
			//----------------------------------------

			Cells.Add(new FormCell.Section(0, false, "") { SkipSection = true }, new List<FormCell>() { DurationTable, OtherTimeTable });
			//------------Списание--------------------
			Cells.Add(WarehouseHeader, new List<FormCell>() { AddIssueCard, WarehouseList }); 
			//----------------------------------------
		}

		protected override void AddIssueCardAction()
		{

		}

		protected override void AddFileAction(string path)
		{
			// The attachment records only the given path; the panel is then redrawn to show it.
			fill.files.Add(new Attachment() { filename = path });
			controller.RefreshContent();
		}

		/// <summary>
		/// When a panel is attached, it does the refresh and the base refresh is skipped.
		/// </summary>
		public override void RefreshContent()
		{
			if (controller != null)
			{
				controller.RefreshContent();
				return;
			}
			base.RefreshContent();
		}

		/// <summary>
		/// The duration in seconds is the span between the two times plus other_time. For example,
		/// 09:00 to 11:30 gives 9000, and other_time 600 makes 9600.
		/// </summary>
		protected override void CalcDuration()
		{
			try
			{
				fill.duration = (long)((fill.valid_to - fill.valid_from).TotalSeconds + fill.other_time);
			}
			catch { }

			// The field update runs through Application.Instance.Invoke so the view is changed on
			// the UI thread. If the cell or its view does not exist yet, nothing is shown.
			Application.Instance.Invoke(() =>
			{
				if (FillDuration?.View != null)
				{
					FillDuration.View.Data = fill.DurationVal;
				}
			});
			if (controller != null)
				controller.SetDuration();
		}

		/// <summary>
		/// The cell is created once and kept, and it is rebuilt only when ForceReload is set.
		/// </summary>
		public FormCell InvoiceFill { get {
				if (_invoiceFill == null || ForceReload) _invoiceFill = new FormCell(controller){key = "fill_id",
					Enabled = () =>
					{
						return true;
					},
					Required = false,
					ReadOnly = (formReadOnly) =>
					{
						if (formReadOnly)
							return true;
						if (fill.fill_id == 0)
							return false;

						if (!fill.CanChangeLink) return true;

						if (fill.LinkReadonly) return true;

						return false;
					},
					Title = Language.Translate("req_fulfillments_invoicingFulfillments_lbl"),
					FieldValue = () =>
					{
						return fill.fill_id;
					},
					LoadAction = (obj) =>
					{
						(obj as FormCell.IView).DataSet = invoiceFills;
						(obj as FormCell.IView).Data = fill.fill_id;
					},
					SaveAction = (obj) =>
					{
						// The selected value must be an int; the field is only written when it
						// differs from the current fill_id.
						if(fill.fill_id!=(int)obj)
							fill.fill_id = (int)obj;
					},
					View = new SelectField(),
				};
				return _invoiceFill;
			}
		}

	}

	public static class CalendarManager
	{
		/// <summary>
		/// Id of the DbSetting row whose value "all" turns off the per-user filter in every query
		/// below.
		/// </summary>
		private const int ResponsibleViewSettingId = 28;

		public class CalendarEvent
		{
			public string company { get; set; }
			public DateTime end_date { get; set; }
			public bool fullday { get; set; }
			public bool hidden { get; set; }
			public int id { get; set; }
			public string name { get; set; }
			public string num { get; set; }
			public DateTime start_date { get; set; }
			public string type { get; set; }
		}

		/// <summary>
		/// Rows are chosen by Contract.due_date, while start_date is taken from est_due_date. Month
		/// and day are zero-padded, so m=3, d=5 compares against '03' and '05'.
		/// </summary>
		public static List<CalendarEvent> GetContracts(int mYear, int m, int d)
		{
			// A missing contract settings block counts as disabled, which gives an empty list.
			if (PrilatixApp.Config.GlobalSettings.contract?.enabled != true) return new List<CalendarEvent>();
			var month = m.ToString("D2");
			var day = d.ToString("D2");
			var meCondition = "";
			var responsible = PrilatixRepository.GetItem<DbSetting>(ResponsibleViewSettingId);
			// A missing setting or any value other than "all" restricts the results to contracts
			// led by the current user.
			if (responsible == null || responsible.value != "all")
			{
				meCondition = "id_leader = " + PrilatixApp.Config.User.id + " AND ";
			}
			return PrilatixRepository.Query<CalendarEvent>
				($"SELECT  Contract.id, Contract.rc_title as name, Contract.rc_num as num, Contract.est_due_date as start_date, Company.customer as company, 'C' as type " +
				$" FROM Contract LEFT JOIN Company ON Contract.id_company = Company.id " +
				$"WHERE {meCondition} ( strftime('%Y', Contract.due_date) = '{mYear}' AND strftime('%m', Contract.due_date) = '{month}' AND strftime('%d', Contract.due_date) = '{day}') " +
				$" ");
		}

		public static List<CalendarEvent> GetContracts(int mYear, int m)
		{
			if (PrilatixApp.Config.GlobalSettings.contract?.enabled != true) return new List<CalendarEvent>();
			var meCondition = "";
			var responsible = PrilatixRepository.GetItem<DbSetting>(ResponsibleViewSettingId);
			if (responsible == null || responsible.value != "all")
			{
				meCondition = "id_leader = " + PrilatixApp.Config.User.id + " AND ";
			}
			var month = m.ToString("D2");
			return PrilatixRepository.Query<CalendarEvent>
				($"SELECT  Contract.id, Contract.rc_title as name, Contract.rc_num as num, Contract.est_due_date as start_date, Company.customer as company, 'C' as type " +
				$" FROM Contract LEFT JOIN Company ON Contract.id_company = Company.id " +
				$"WHERE  {meCondition} ( strftime('%Y', Contract.due_date) = '{mYear}' AND strftime('%m', Contract.due_date) = '{month}' ) " +
				$" ");
		}

		/// <summary>
		/// Request rows are matched on req_due_date. The own-items filter comes from
		/// Request.MyOpenCondition and is wrapped in parentheses, then joined with AND.
		/// </summary>
		public static List<CalendarEvent> GetRequests(int mYear, int m, int d)
		{
			if (!PrilatixApp.Config.GlobalSettings.request.enabled) return new List<CalendarEvent>();
			var month = m.ToString("D2");
			var day = d.ToString("D2");
			string cond = "";
			var responsible = PrilatixRepository.GetItem<DbSetting>(ResponsibleViewSettingId);
			if (responsible == null || responsible.value != "all")
			{
				cond = $" ({Request.MyOpenCondition(cond, false)}) AND ";
			}
			return PrilatixRepository.Query<CalendarEvent>
				($"SELECT  Request.id, Request.req_title as name, Request.req_num as num, Request.req_due_date as start_date, Company.customer as company, 'R' as type" +
				$" FROM Request LEFT JOIN Company ON Request.id_company = Company.id" +
				$" WHERE {cond} ( strftime('%Y', Request.req_due_date) = '{mYear}' AND strftime('%m', Request.req_due_date) = '{month}' AND strftime('%d', Request.req_due_date) = '{day}') " +
				$" ");
		}

		public static List<CalendarEvent> GetRequests(int mYear, int m)
		{
			if (!PrilatixApp.Config.GlobalSettings.request.enabled) return new List<CalendarEvent>();
			var month = m.ToString("D2");
			string cond = "";
			var responsible = PrilatixRepository.GetItem<DbSetting>(ResponsibleViewSettingId);
			if (responsible == null || responsible.value != "all")
			{
				cond = $" ({Request.MyOpenCondition(cond, false)}) AND ";
			}
			return PrilatixRepository.Query<CalendarEvent>
				($"SELECT  Request.id, Request.req_title as name, Request.req_num as num, Request.req_due_date as start_date, Company.customer as company, 'R' as type" +
				$" FROM Request LEFT JOIN Company ON Request.id_company = Company.id " +
				$"WHERE {cond} ( strftime('%Y', Request.req_due_date) = '{mYear}' AND strftime('%m', Request.req_due_date) = '{month}' ) " +
				$" ");
		}


		/// <summary>
		/// Closed tasks are excluded only when a closed status id greater than 0 is known. DISTINCT
		/// removes duplicate task rows produced by the company join.
		/// </summary>
		public static List<CalendarEvent> GetTasks(int mYear, int m, int d)
		{
			if (!PrilatixApp.Config.GlobalSettings.task.enabled) return new List<CalendarEvent>();
			var closedStatus = EnumManager.TaskStatusClosedId;
			string statusCond = "";
			if (closedStatus > 0)
				statusCond = $" Task.status != {closedStatus} AND ";

			var month = m.ToString("D2");
			var day = d.ToString("D2");
			var meCondition = "";
			var responsible = PrilatixRepository.GetItem<DbSetting>(ResponsibleViewSettingId);
			if (responsible == null || responsible.value != "all")
			{
				// The user id is matched as a whole element of the other_solvers_blob array.
				meCondition = " ( solver_id = " + PrilatixApp.Config.User.id + " OR ',' || trim(other_solvers_blob, '[]') || ',' LIKE '%," + PrilatixApp.Config.User.id + ",%') AND ";
			}
			return PrilatixRepository.Query<CalendarEvent>
				($"SELECT DISTINCT Task.id, Task.name, Task.num, Task.fullday, Task.valid_from as start_date, Task.valid_to as end_date, Company.customer as company, 'T' as type " +
				$" FROM Task LEFT JOIN Company ON Task.company_id = Company.id " +
				$"WHERE {statusCond} {meCondition} ( ( strftime('%Y-%m-%d',datetime('"+ (new DateTime(mYear, m, d, 0, 0, 0).ToString("yyyy-MM-dd HH:mm:ss")) +"'))  BETWEEN strftime('%Y-%m-%d',Task.valid_from) AND strftime('%Y-%m-%d',Task.valid_to) ) OR " +
				$" (  strftime('%Y-%m-%d',datetime('" + (new DateTime(mYear, m, d, 0, 0, 0).ToString("yyyy-MM-dd HH:mm:ss")) + "')) =  strftime('%Y-%m-%d',Task.valid_from) ) )"+
				$" ",
				mYear.ToString(), month, day);
		}

		public static List<CalendarEvent> GetTasks(int mYear, int m)
		{
			if(!PrilatixApp.Config.GlobalSettings.task.enabled) return new List<CalendarEvent>();
			var closedStatus = EnumManager.TaskStatusClosedId;
			var month = m.ToString("D2");
			var meCondition = "";
			var responsible = PrilatixRepository.GetItem<DbSetting>(ResponsibleViewSettingId);
			if (responsible == null || responsible.value != "all")
			{
				// This condition starts with AND because it follows the status filter, which is
				// always present in the month query.
				meCondition = " AND ( solver_id = " + PrilatixApp.Config.User.id + " OR ',' || trim(other_solvers_blob, '[]') || ',' LIKE '%," + PrilatixApp.Config.User.id + ",%') ";
			}
			// The ? placeholder is bound to the year and the two-digit month as "yyyy-MM", which is
			// checked against the range of valid_from and valid_to months, and full-day tasks that
			// start in the month are also returned.
			return PrilatixRepository.Query<CalendarEvent>
				($"SELECT DISTINCT Task.id, Task.name, Task.num, Task.fullday, Task.valid_from as start_date, Task.valid_to as end_date, Company.customer as company, 'T' as type " +
				$" FROM Task LEFT JOIN Company ON Task.company_id = Company.id " +
				$"WHERE Task.status != {closedStatus}" +
				$" {meCondition} AND ( (? BETWEEN strftime('%Y-%m', Task.valid_from) AND strftime('%Y-%m', Task.valid_to)) OR " +
				$" ( (strftime('%Y', Task.valid_from) = '{mYear}' AND strftime('%m', Task.valid_from) = '{month}') AND Task.fullday=1  ) )" +
				$" ",
				mYear.ToString() + "-" + month);
		}

	}

}
