/*
 * Drives the detail form for one used-material entry, the UsedMaterialDocumentEntry held in the
 * controller's Object. InitViews places eight form cells in a single TitleHeader section.
 * InitDataSets loads the entry's warehouse card and replaces a null pn or serial_number with an
 * empty string. Most cells are lazily built FormCells whose LoadAction pushes an entry field into
 * the view and whose SaveAction writes the edited value back into the entry. Choosing a different
 * warehouse card copies that card's defaults into the entry and then refreshes the form through
 * the controller on the UI thread.
 */
using System;
using Eto.Forms;
using ValroRo;
using System.Collections.Generic;
using Unosquare.Labs.EmbedIO.Constants;
using Cdesk.GRPC;
using Google.Protobuf.Reflection;
using RenlaVio;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using ImageSharp = SixLabors.ImageSharp;

namespace Prilatix
{
	public class UsedMaterialDocumentEntryManager : ObjectBaseManager
	{
		/// <summary>
		/// Warehouse card for the current entry; it is loaded in InitDataSets and reloaded whenever
		/// the Card cell saves a different id.
		/// </summary>
		private WarehouseCard card;
		private RenlaVio.UsedMaterialDocumentEntryDetailPanel controller;
		private StackLayout layout;

		public UsedMaterialDocumentEntryManager(RenlaVio.UsedMaterialDocumentEntryDetailPanel controller, StackLayout layout) : base (controller, layout)
		{
			this.controller = controller;
			this.layout = layout;
		}

		/// <summary>
		/// Reads through to the controller on each access, so the manager always edits whatever
		/// object the controller currently holds.
		/// </summary>
		private UsedMaterialDocumentEntry entry
		{
			get
			{
				return controller.Object;
			}
		}

		public override IListItem RefItem {
			get {
				return entry;
			}

			// Assignments are ignored; RefItem always reflects the entry from the controller.
			protected set {
				
			}
		}

		public override void InitViews()
		{
			Cells = new Dictionary<FormCell.Section, List<FormCell>>();
			// All eight cells go into one section in the listed order, and reading each property
			// here builds its cell if it does not exist yet.
			Cells.Add (TitleHeader, new List<FormCell> { Card, Quantity, UnitPrice, Vat, Warranty, PN, SN, ScanSN });
		}

		protected override void InitDataSets()
		{
			card = PrilatixRepository.GetItem<WarehouseCard>(entry.warehouse_card_id);
			if (entry.pn == null) entry.pn = "";
			if (entry.serial_number == null) entry.serial_number = "";
		}

		public override void RefreshContent()
		{
			// With a controller present, the refresh is delegated to it and marshalled onto the UI
			// thread; only without one does the base refresh run.
			if (controller != null)
				UIThread(controller.RefreshContent);
			else
				base.RefreshContent();
		}

		private FormCell _card;
		public FormCell Card
		{
			get
			{
				// Every cell property follows this pattern: the FormCell is created on first read
				// and recreated whenever ForceReload is set, otherwise the cached instance is
				// returned.
				if (_card == null || ForceReload)
				{
					_card = new FormCell(controller)
					{
						Enabled = () => true,
						Required = true,
						key = "warehouse_card_id",
						Title = Language.Translate("prilatix_warehouse_card"),
						FieldValue = () => this.entry.warehouse_card_id,
						ReadOnly = form => false,
						LoadAction = obj =>
						{
							(obj as FormCell.IView).DataSet = new string[]
							{
								"WarehouseCard",
								"DISTINCT id,  CASE WHEN(WarehouseCard.pn is null) THEN name || ' []' ELSE name || ' [' || pn || ']' END  as value",
								"active = 1 and id",
								"active = 1 and (name_nd LIKE '%#searchfor#%' OR name LIKE '%#searchfor#%' OR pn LIKE '%#searchfor#%')",
								"ORDER BY name ASC",
								"active = 1 and id",
								"active = 1 and pn"
							};
							(obj as FormCell.IView).Data = this.entry.warehouse_card_id;
						},
						SaveAction = (obj) =>
						{
							// Only a change of card triggers the copy below, so re-saving the same
							// id leaves user edits to warranty, price or VAT intact.
							if (this.entry.warehouse_card_id != (int)obj)
							{
								this.entry.warehouse_card_id = (int)obj;
								// The newly selected card supplies warranty, pn, vat_id, estimated
								// unit price, unit and name, overwriting what the entry held.
								card = PrilatixRepository.GetItem<WarehouseCard>(entry.warehouse_card_id);
								this.entry.warranty = this.card.warranty;
								this.entry.pn = this.card.pn;
								this.entry.vat_id = this.card.vat_id;
								this.entry.unit_price = this.card.estimated_unit_price;
								this.entry.unit = this.card.unit;
								// A card with vat_id 0 falls back to the global billing default;
								// if that setting cannot be converted to an int, the exception is
								// swallowed and vat_id stays 0.
								if (this.entry.vat_id == 0)
								{
									try
									{
										this.entry.vat_id = Convert.ToInt32(PrilatixApp.Config.GlobalSettings.billing.vatDefault);
									}
									catch
									{
									}
								}

								this.entry.name = this.card.name;
								// Runs after every field has been set, so the refresh sees the
								// values copied from the card.
								this.RefreshContent();
							}
						},
						View = new RenlaVio.CellQueryToken(controller, layout, false)
					};
				}

				return _card;
			}
		}

		void FocusQuantity()
		{
			System.Threading.Tasks.Task.Factory.StartNew(() =>
			{
				System.Threading.Thread.Sleep(500);
				UIThread(() =>
				{
				});
			});
		}


		private FormCell _vat;
		public FormCell Vat
		{
			get
			{
				if (_vat == null || ForceReload)
				{
					// The choice list is built from the configured vat_id enum entries, each shown
					// by its name and keyed by its id.
					_vat = new FormCell(controller)
					{
						Enabled = () => true,
						Required = true,
						DoNotFormatTitlle = true,
						Title = Language.Translate("vat"),
						FieldValue = () => this.entry.vat_id,
						ReadOnly = form => false,
						LoadAction = obj =>
						{
							(obj as FormCell.IView).DataSet = PrilatixApp.Config.Enums.vat_id.Select(arg => new InovaObject()
							{
								id = arg.id,
								value = arg.name
							}).ToList();
							(obj as FormCell.IView).Data = this.entry.vat_id;
						},
						SaveAction = (obj) =>
						{
							if (this.entry.vat_id != (int)obj)
							{
								this.entry.vat_id = (int)obj;
							}
						},
						View = new RenlaVio.CellToken(controller, layout, false)
					};
				}

				return _vat;
			}
		}

		private FormCell _quantity;
		public FormCell Quantity
		{
			get
			{
				if (_quantity == null || ForceReload)
				{
					_quantity = new FormCell(controller)
					{
						Enabled = () => true,
						Required = true,

						Title = Language.Translate("req_proposal_quantity_lbl"),
						FieldValue = () => this.entry.quantity,
						LoadAction = obj =>
						{
							(obj as FormCell.IView).Data = this.entry.quantity;
						},
						SaveAction = (obj) =>
						{
							// _updateString starts true so that a failed parse still reloads the
							// view; it is cleared only when the parsed number equals the stored
							// one, which skips a redundant refresh.
							bool _updateString = true;
							try
							{
								// Commas become dots and spaces are removed before conversion, so
								// typing "1 250,5" is converted as "1250.5". A null value throws
								// at Replace and lands in the catch like any other unparsable
								// text.
								double q = Convert.ToDouble((obj as string).Replace(",", ".").Replace(" ", ""));
								if (q == this.entry.quantity)
									_updateString = false;
								this.entry.quantity = q;
							}
							catch
							{
								// Empty or null input raises no alert and leaves quantity
								// unchanged; any other unparsable text shows an alert and resets
								// quantity to 0 on the UI thread.
								if (!string.IsNullOrEmpty((string)obj))
									UIThread(() =>
									{
										ShowAlertMsg(Language.Translate("prilatix_wrong_format"), "");
										this.entry.quantity = 0;
									});
							}
							finally
							{
								// Rewriting the view with the stored value shows the normalised
								// number, or restores the previous value after empty input.
								if (_updateString)
									this.UIThread(() =>
									{
										this.Quantity.View.Data = this.entry.quantity;
										this.Quantity.View.LoadData();
									});
							}
						},
						View = new RenlaVio.CellEditText(controller, layout)
					};
				}

				return _quantity;
			}
		}

		private FormCell _unitPrice;
		public FormCell UnitPrice
		{
			get
			{
				if (_unitPrice == null || ForceReload)
				{
					_unitPrice = new FormCell(controller)
					{
						Enabled = () => true,
						Required = false,

						Title = Language.Translate("req_proposal_unitPrice_lbl"),
						FieldValue = () => this.entry.unit_price,
						LoadAction = obj =>
						{
							(obj as FormCell.IView).Data = this.entry.unit_price;
						},
						SaveAction = (obj) =>
						{
							// Parsed the same way as Quantity: separators are normalised, an
							// unchanged value skips the view reload, and bad non-empty text raises
							// an alert and sets unit_price to 0.
							bool _updateString = true;
							try
							{
								double q = Convert.ToDouble((obj as string).Replace(",", ".").Replace(" ", ""));
								if (q == this.entry.unit_price)
									_updateString = false;
								this.entry.unit_price = q;
							}
							catch
							{
								if (!string.IsNullOrEmpty((string)obj))
									UIThread(() =>
									{
										ShowAlertMsg(Language.Translate("prilatix_wrong_format"), "");
										this.entry.unit_price = 0;
									});
							}
							finally
							{
								if (_updateString)
									this.UIThread(() =>
									{
										this.UnitPrice.View.Data = this.entry.unit_price;
										this.UnitPrice.View.LoadData();
									});
							}
						},
						View = new RenlaVio.CellEditText(controller, layout)
					};
				}

				return _unitPrice;
			}
		}


		private FormCell _warranty;
		public FormCell Warranty
		{
			get
			{
				if (_warranty == null || ForceReload)
				{
					_warranty = new FormCell(controller)
					{
						Enabled = () => true,
						Required = false,

						Title = Language.Translate("prilatix_warranty"),
						FieldValue = () => this.entry.warranty,
						LoadAction = obj =>
						{
							(obj as FormCell.IView).Data = this.entry.warranty;
						},
						SaveAction = (obj) =>
						{
							// Non-numeric text throws from Convert.ToInt32. Empty text keeps the
							// current warranty; any other unparsable text raises an alert.
							try
							{
								this.entry.warranty = Convert.ToInt32(obj);
							}
							catch
							{
								if (!string.IsNullOrEmpty(obj as string))
									UIThread(() => ShowAlertMsg(Language.Translate("prilatix_wrong_format"), ""));
							}
						},
						View = new RenlaVio.CellEditText(controller, layout)
					};
				}

				return _warranty;
			}
		}

		private FormCell _pn;
		public FormCell PN
		{
			get
			{
				if (_pn == null || ForceReload)
				{
					// The cell is read-only; pn is filled from the warehouse card whenever the
					// Card cell saves a different card.
					_pn = new FormCell(controller)
					{
						Enabled = () => true,
						ReadOnly = form => true,
						Required = false,

						Title = "P/N",
						FieldValue = () => this.entry.pn,
						LoadAction = obj =>
						{
							(obj as FormCell.IView).Data = this.entry.pn;
						},
						SaveAction = (obj) =>
						{
							this.entry.pn = (string)obj;
						},
						View = new RenlaVio.CellEditText(controller, layout)
					};
				}

				return _pn;
			}
		}

		private FormCell _sn;
		public FormCell SN
		{
			get
			{
				if (_sn == null || ForceReload)
				{
					_sn = new FormCell(controller)
					{
						Enabled = () => true,
						Required = false,

						Title = "S/N",
						FieldValue = () => this.entry.serial_number,
						LoadAction = obj =>
						{
							(obj as FormCell.IView).Data = this.entry.serial_number;
						},
						SaveAction = (obj) =>
						{
							// Serial number text is stored as entered, with no parsing or
							// trimming.
							this.entry.serial_number = (string)obj;
						},
						View = new RenlaVio.CellEditText(controller, layout)
					};
				}

				return _sn;
			}
		}


		private FormCell _scanSN;
		public FormCell ScanSN
		{
			get
			{
				if (_scanSN == null || ForceReload)
				{
					// The scan cell is disabled and always passes the required-field check, since
					// CheckRequiredField returns true.
					_scanSN = new FormCell(controller)
					{
						Enabled = () => false,
						Required = false,
						DoNotFormatTitlle = true,
						Title = Language.Translate("scan_serial"),
						FieldValue = () => true,
						CheckRequiredField = () => true,

						LoadAction = obj =>
						{
						},
						SaveAction = (obj) =>
						{
						},
						View = new RenlaVio.CompanyTags(controller, layout)
					};
				}

				return _scanSN;
			}
		}

	}
}
