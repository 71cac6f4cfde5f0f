/*
 * A dialog that lets the user pick devices from a given list and posts them to the server for a
 * request, contract, work order or fill object. What the table shows is narrowed in two steps:
 * from `selectableAll` to `objects` by the optional main group and CI type dropdowns, then to
 * `objectsSearch` by the typed text. Picks build up in `selected` and appear as clickable labels
 * in TokenLayout. Saving goes through PostManager, which calls back into Post, PostSuccess and the
 * progress-bar methods of the controller interface. The second constructor switches to supply
 * mode, where picks become supplies of the object or of one given device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
	public class DialogAddDevices<T> : DialogToken, ValroRo.IObjectController
	{
		/// <summary>
		/// Target object; its runtime type decides the endpoint and payload in Post.
		/// </summary>
		private T Object;

		public int Id_obj { get; set; }
		public string Original_object { get; set; }

		/// <summary>
		/// List after dropdown filtering, either selectableAll itself or a filtered copy;
		/// PerformSearch searches within it.
		/// </summary>
		protected List<DeviceObject> objects;
		private List<DeviceObject> selectableAll;
		/// <summary>
		/// Rows currently in the table; Save indexes it by Table.SelectedIndex, so it must match
		/// the table's order.
		/// </summary>
		protected List<DeviceObject> objectsSearch;
		private PostManager _postManager;

		protected List<DeviceObject> selected;
		private ApiPortal.ApiResponse<int> response;
		private DeviceObject device;
		private bool isSupply;
		private List<ListItem> maingroups;
		private List<ListItem> ciTypes;
		private int selectedMaingroup;
		private int selectedType;
		private DropDown maingroupField;
		private DropDown ciTypeField;
		private bool showCategory;

		protected override int DialogHeight
		{
			get
			{
				return 400;
			}
		}

		/// <summary>
		/// Created on first use so both constructors share one instance, with this dialog as its
		/// controller.
		/// </summary>
		private PostManager PostManager
		{
			get
			{
				if (_postManager == null)
				{
					_postManager = new PostManager(this, false);
				}
				return _postManager;
			}
		}
		/// <summary>
		/// objects must be set before InitDefault, because Init runs PerformSearch, which reads it.
		/// </summary>
		public DialogAddDevices(Control parentView, T o, List<DeviceObject> selectableAll) : base(parentView, new List<ValroRo.InovaObject>(), new List<ValroRo.InovaObject>())
		{
			this.Object = o;
			this.selectableAll = selectableAll;
			this.objects = selectableAll;
			InitDefault();

			this.maingroups = new List<ListItem>();
			this.ciTypes = new List<ListItem>();
			// The filter dropdowns exist only when the global CMDB settings are present and have
			// main group/CI type filtering enabled.
			this.showCategory = PrilatixApp.Config.GlobalSettings.cmdb != null && PrilatixApp.Config.GlobalSettings.cmdb.mainGroupCiTypeFiltering.enabled;
			if (showCategory)
			{
				// Collects distinct main group ids, e.g. devices with groups 3, 3, 5 give [3, 5],
				// so only groups that have devices are offered.
				var mainIds = new List<int>();
				foreach (var item in selectableAll)
				{
					if (!mainIds.Contains(item.maingroup_id))
					{
						mainIds.Add(item.maingroup_id);
					}
				}
				var ms = CmdbMaingroup.GetMaingroups(mainIds);
				this.maingroups = ms.Select(arg => new ListItem { Key = arg.id.ToString(), Text = arg.name }).ToList();
				// Key "0" means "all" in both dropdowns; the handlers treat a parsed 0 as no
				// filter.
				this.maingroups.Insert(0, new ListItem { Key = "0", Text = Language.Translate("prilatix_all_lbl") });
				this.ciTypes.Insert(0, new ListItem { Key = "0", Text = Language.Translate("prilatix_all_lbl") });

				this.maingroupField = new DropDown();
				this.maingroupField.Items.AddRange(maingroups);

				this.ciTypeField = new DropDown();
				this.ciTypeField.Items.AddRange(ciTypes);

				this.FilterLayout.Items.Add(new StackLayoutItem
				{
					Control = this.maingroupField,
					Expand = true
				});

				this.FilterLayout.Items.Add(new StackLayoutItem
				{
					Control = this.ciTypeField,
					Expand = true
				});

				// A new main group filters objects by group alone and reloads the type list for
				// that group, or all types for 0.
				this.maingroupField.SelectedKeyChanged += (s, e) =>
				{
					this.selectedMaingroup = 0;
					try
					{
						// A null or unparsable key leaves selectedMaingroup at 0, meaning all
						// groups.
						this.selectedMaingroup = Convert.ToInt32(this.maingroupField.SelectedKey);
					}
					catch { }

					this.ciTypes = new List<ListItem>();
					if (this.selectedMaingroup == 0)
					{
						this.objects = this.selectableAll;
						this.ciTypes = CmdbType.GetTypes().Select(arg => new ListItem { Key = arg.id.ToString(), Text = arg.name }).ToList();
					}
					else
					{
						this.objects = this.selectableAll.Where(arg => arg.maingroup_id == this.selectedMaingroup).ToList();
						this.ciTypes = CmdbType.GetTypes(this.selectedMaingroup).Select(arg => new ListItem { Key = arg.id.ToString(), Text = arg.name }).ToList();
					}
					this.ciTypes.Insert(0, new ListItem { Key = "0", Text = Language.Translate("prilatix_all_lbl") });

					ciTypeField.Items.Clear();
					ciTypeField.Items.AddRange(this.ciTypes);
					// Resetting the type key to "0" can fire the type handler, which recomputes
					// objects for the new group with type 0.
					ciTypeField.SelectedKey = "0";

					// Clearing the text makes PerformSearch show the whole filtered list.
					this.AutoCompleteTextView.Text = "";
					PerformSearch();
				};
				this.ciTypeField.SelectedKeyChanged += (s, e) =>
				{
					this.selectedType = 0;
					try
					{
						this.selectedType = Convert.ToInt32(this.ciTypeField.SelectedKey);
					}
					catch { }


					// Four cases combine the filters; e.g. group 5 with type 8 keeps only devices
					// where maingroup_id is 5 and type_id is 8.
					if (this.selectedMaingroup == 0)
					{
						if (this.selectedType == 0)
						{
							this.objects = this.selectableAll;
						}
						else
						{
							this.objects = this.selectableAll.Where(arg => arg.type_id == this.selectedType).ToList();
						}
					}
					else
					{
						if (this.selectedType == 0)
						{
							this.objects = this.selectableAll.Where(arg => arg.maingroup_id == this.selectedMaingroup).ToList();
						}
						else
						{
							this.objects = this.selectableAll.Where(arg => arg.maingroup_id == this.selectedMaingroup && arg.type_id == this.selectedType).ToList();
						}
					}
					this.AutoCompleteTextView.Text = "";
					PerformSearch();
				};
				// Setting the initial keys triggers the handlers, which fill the type list and run
				// the first search.
				this.maingroupField.SelectedKey = "0";
				this.ciTypeField.SelectedKey = "0";
			}
		}

        /// <summary>
        /// Supply-mode constructor; a non-null device receives the picked items as its supplies in
        /// Post.
        /// </summary>
        public DialogAddDevices(Control parentView, T o, List<DeviceObject> selectableAll, DeviceObject device) : base(parentView, new List<ValroRo.InovaObject>(), new List<ValroRo.InovaObject>())
		{
			this.Object = o;
			this.device = device;
			this.selectableAll = selectableAll;
			this.objects = selectableAll;
			InitSupply();
		}

		/// <summary>
		/// Adds a pick to selected and shows it as a label; clicking the label removes both the
		/// pick and the label.
		/// </summary>
		public void AddDevice(DeviceObject item)
		{
			// The duplicate check relies on List.Contains, so it uses DeviceObject's equality.
			if (!allowDuplicates)
			{
				if (this.selected.Contains(item))
				{
					//Device already added
					return;
				}
			}

			// In single-token mode a new pick replaces the previous one.
			if (!allowMultipleTokens)
			{
				this.selected = new List<DeviceObject>();
				TokenLayout.Items.Clear();
			}
			this.selected.Add(item);
			var token = new Label
			{
				Text = item.name,
				TextColor = ColorHelper.Black,
				ID = item.id.ToString(),
				Font = FormHelper.CellValueFont,
				TextAlignment = TextAlignment.Left
			};
			token.MouseUp += (sender, e) =>
			{
				this.selected.Remove(item);
				// Finds the label whose ID equals the device id as text and removes the first
				// match.
				int index = 0;
				foreach (var lItem in TokenLayout.Items)
				{
					if (lItem.Control.ID == token.ID)
					{
						TokenLayout.Items.RemoveAt(index);
						break;
					}
					index += 1;
				}
			};
			TokenLayout.Items.Add(token);
		}

		public void HideProgressBar()
		{
			this.PostManager.HideProgressBar();
		}

		public void HighlightRow()
		{
		}

		public void InitObject()
		{
		}

		/// <summary>
		/// Builds the payload and posts it; PostManager uses the returned message. Every payload
		/// starts with empty device and supply lists and carries the object's UPDATED_AT.
		/// </summary>
		public ValroRo.InovaMsg Post()
		{
			this.response = null;
			// Only ids are taken from the picks; the posted objects are looked up again in
			// selectableAll by id.
			var objs = this.selected.Select(arg2 => arg2.id).ToList();

			BaseDevices devices = null;
			var url = "";
			if (this.Object is Request r)
			{
				url = "api/request/" + r.id.ToString();
				devices = new RequestDevices(r.UPDATED_AT)
				{
					id_req = r.id,
					devices = new List<DeviceObject>(),
					supplies = new List<DeviceObject>()
				};
			}
			if (this.Object is Contract c)
			{
				url = "api/contract/" + c.id.ToString();
				devices = new ContractDevices(c.UPDATED_AT)
				{
					id_rc = c.id,
					devices = new List<DeviceObject>(),
					supplies = new List<DeviceObject>()
				};
			}
			if (this.Object is WorkOrder wo)
			{
				url = "api/workorder/" + wo.id.ToString();
				devices = new IdDevices(wo.UPDATED_AT)
				{
					id = wo.id,
					devices = new List<DeviceObject>(),
					supplies = new List<DeviceObject>()
				};
			}
			if (this.Object is Fill f)
			{
				url = "api/fill/" + f.id.ToString();
				devices = new IdDevices(f.UPDATED_AT)
				{
					id = f.id,
					devices = new List<DeviceObject>(),
					supplies = new List<DeviceObject>()
				};
			}

			// Without a device, picks become supplies of the object; with one, they become that
			// device's supplies and the device alone is sent in devices.
			if (isSupply)
			{
				if (device == null)
				{
					devices.supplies = selectableAll.Where(arg => objs.Contains(arg.id)).ToList();
				}
				else
				{
					device.supplies = selectableAll.Where(arg => objs.Contains(arg.id)).ToList();
					devices.devices.Add(device);
				}
			}
			else
			{
				// Picks are split by category: category_id 11 goes to supplies, everything else to
				// devices.
				devices.devices = selectableAll.Where(arg => objs.Contains(arg.id) && arg.category_id != 11).ToList();
				devices.supplies = selectableAll.Where(arg => objs.Contains(arg.id) && arg.category_id == 11).ToList();
			}

			this.response = ApiPortal.PostObject<int>(url, devices);
			return this.response.Msg;
		}

		public void PostError()
		{
		}

		/// <summary>
		/// Raises SavePressed with the server message, then closes; an exception from Close is
		/// ignored.
		/// </summary>
		public void PostSuccess()
		{
			SavePressed?.Invoke(this.response.Msg.GetMsg(), new EventArgs());
			try
			{
				Close();
			}
			catch { }
		}

		public void SaveObject()
		{
			this.PostManager.SaveObject();
		}

		public void SaveOffline()
		{
		}

		public void ShowProgressBar(string title)
		{
			this.PostManager.ShowProgressBar(title);
		}

		public void SyncObject()
		{
		}

		protected override void ItemClicked()
		{
			Save();
		}

		/// <summary>
		/// Case- and diacritic-insensitive substring match on name; e.g. typing "cafe" matches a
		/// device named "Café Printer".
		/// </summary>
		protected override void PerformSearch()
		{
			if (string.IsNullOrEmpty(AutoCompleteTextView.Text))
			{
				this.objectsSearch = this.objects;
			}
			else
			{
				var searchFor = this.AutoCompleteTextView.Text.ToLower();
				searchFor = StringUtils.RemoveDiacritics(searchFor);
				this.objectsSearch = this.objects.Where(arg => StringUtils.RemoveDiacritics(arg.name.ToLower()).Contains(searchFor)).ToList();
			}

			// The table is rebuilt from scratch; with no matches, one placeholder row with the
			// translated message is shown in large-text style.
			Table.Items.Clear();
			if (this.objectsSearch != null)
			{
				Table.Items.AddRange(this.objectsSearch);
			}

			if (Table.Items != null && Table.Items.Count > 0)
			{
				Table.ChangeCellStyle(CellStyle.Columns, false);
			}
			else
			{
				Table.ChangeCellStyle(CellStyle.LargeText, false);
			}

			if (Table.Items == null || Table.Items.Count == 0)
			{
				Table.Items.Add(new ListItem
				{
					Text = Language.Translate("cm_no_items_filter")
				});
			}
		}

		/// <summary>
		/// Adds the highlighted row to the picks if valid, then saves when there is at least one
		/// pick, otherwise just closes.
		/// </summary>
		protected override void Save()
		{
			// With no matches objectsSearch is empty, so the index check keeps the placeholder row
			// from being picked.
			if (!string.IsNullOrEmpty(Table.SelectedKey) && this.objectsSearch != null && Table.SelectedIndex >= 0 && Table.SelectedIndex < this.objectsSearch.Count)
			{
				AddDevice(this.objectsSearch[Table.SelectedIndex]);
			}
			if (this.selected != null && this.selected.Count > 0)
			{
				SaveObject();
			}
			else
			{
				Close();
			}
		}

		private void Init()
		{
			this.Table.ColumnsConfig = DeviceColumns.Columns;
			Table.BackgroundColor = ColorHelper.White;
			PerformSearch();
		}

		private void InitDefault()
		{
			this.selected = new List<DeviceObject>();
			Init();
		}

		private void InitSupply()
		{
			this.selected = new List<DeviceObject>();
			this.isSupply = true;
			Init();
		}
	}
}
