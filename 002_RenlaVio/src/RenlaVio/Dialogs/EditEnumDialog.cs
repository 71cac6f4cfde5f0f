/*
 * Borderless dialog for editing the values of a custom enum. The constructor fetches the enum by
 * id from the API and lists each value as an in-use checkbox and a name text box, both bound
 * two-way to that value. It also adds add, save and cancel buttons. Add appends a new in-use
 * value, rebuilds the list inside the scrollable and scrolls to the bottom. Save posts the whole
 * enum back to the same path; if the response carries values, it converts them to CustomEnumVal
 * records and passes them to PrilatixRepository.SaveItems, then closes.
 */
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
namespace RenlaVio.Dialogs
{
    public class EditEnumDialog : Dialog
	{
		/// <summary>
		/// Fetched in the constructor. The bound controls edit its Value objects directly, so Save
		/// posts whatever state the user has left.
		/// </summary>
		private Enum data;
		private DynamicLayout dynamicLayout;
		private int id;
		private DynamicLayout rootLayout;
		private Scrollable scrollable;

		public EditEnumDialog(int id)
		{
			this.id = id;
			Height = 300;
			base.BackgroundColor = PrilatixColors.DefaultBackground;
			// InitLayout and the add button both read data.values straight from this result.
			data = Prilatix.ApiPortal.Get<Enum>("api/cmdb/customenum/" + id, "", "", null);
			base.WindowStyle = WindowStyle.None;
			dynamicLayout = new DynamicLayout
			{
				DefaultSpacing = new Eto.Drawing.Size(5, 10)
			};
			rootLayout = new DynamicLayout
			{
				Padding = 5,
				DefaultSpacing = new Eto.Drawing.Size(10, 5)
			};
			scrollable = new Scrollable
			{
				Style = "preview",
				Content = dynamicLayout
			};
			rootLayout.Add(scrollable, xscale: true, yscale: true);
            rootLayout.BeginVertical();
            // Detaches and clears the value list, rebuilds it from data.values and reattaches it
            // to the scrollable.
            Button value = new Button(delegate
            {
                data.values.Add(new Enum.Value
                {
                    in_use = true
                });
                dynamicLayout.Detach();
                scrollable.Content = null;
                dynamicLayout.Clear();
                InitLayout();
                scrollable.Content = dynamicLayout;
                // Scrolling to the full scroll height brings the newly added last row into view.
                scrollable.ScrollPosition = new Point(0, scrollable.ScrollSize.Height);
            })
            {
                Text = Prilatix.Language.Translate("prilatix_default_add"),
                BackgroundColor = ColorHelper.PrilatixCyan,
                TextColor = Colors.White,
                Style = "rounded"
            };
            rootLayout.Add(value, xscale: true);
			rootLayout.EndVertical();
			rootLayout.BeginVertical();
			rootLayout.BeginHorizontal();
			rootLayout.Add(new Button(delegate
			{
				// Posts every value, new ones included, and converts only the values the server
				// sends back.
				Prilatix.ApiPortal.ApiResponse<Enum> apiResponse = Prilatix.ApiPortal.PostObject("api/cmdb/customenum/" + id, data);
				// Only a response that carries values updates the local store; the dialog closes
				// either way.
				if (apiResponse?.Data?.values != null)
				{
					List<Prilatix.CustomEnumVal> list = new List<Prilatix.CustomEnumVal>();
					foreach (Enum.Value value3 in apiResponse.Data.values)
					{
						list.Add(new Prilatix.CustomEnumVal
						{
							id = value3.id,
							enum_id = value3.enum_id,
							name = value3.name,
							in_use = value3.in_use
						});
					}
					Prilatix.PrilatixRepository.SaveItems(list);
				}
				Close();
			})
			{
				Text = Prilatix.Language.Translate("save"),
				BackgroundColor = ColorHelper.CdeskOrange,
				TextColor = Colors.White,
				Style = "rounded"
			}, xscale: false, yscale: false);
			// Cancel closes without posting. Edits made through the bindings remain in data but
			// are not sent.
			rootLayout.Add(new Button(delegate
			{
				Close();
			})
			{
				Text = Prilatix.Language.Translate("prilatix_default_cancel_lbl"),
				BackgroundColor = ColorHelper.CellGray,
				TextColor = Colors.White,
				Style = "rounded"
			}, xscale: false, yscale: false);
			rootLayout.EndHorizontal();
			rootLayout.EndVertical();
			InitLayout();
			base.Content = rootLayout;
		}

		private void InitLayout()
		{
			dynamicLayout.BeginVertical();
            dynamicLayout.BeginHorizontal();
            dynamicLayout.Add(new Label
            {
                Text = Prilatix.Language.Translate("task_status_lbl"),
                Font = FormHelper.SansProBold
            }, xscale: false, yscale: false);
            dynamicLayout.Add(new Label
            {
                Text = Prilatix.Language.Translate("cdkes_default_title"),
                Font = FormHelper.SansProBold
            }, xscale: true);
			dynamicLayout.EndHorizontal();
			foreach (Enum.Value value in data.values)
			{
				dynamicLayout.BeginHorizontal();
                TextBox value2 = new TextBox
                {
                    ShowBorder = true,
                    Font = FormHelper.SansProRegular
                };
                value2.TextBinding.Bind(value, (Enum.Value m) => m.name, DualBindingMode.TwoWay);
                CheckBox checkBox = new CheckBox();
                checkBox.CheckedBinding.Bind(value, (Enum.Value m) => m.in_use, DualBindingMode.TwoWay);
                dynamicLayout.Add(checkBox);
				dynamicLayout.Add(value2);
				dynamicLayout.EndHorizontal();
			}
			// Two null entries add empty cells after the value rows.
			dynamicLayout.Add(null);
			dynamicLayout.Add(null);
			dynamicLayout.EndVertical();
		}

		/// <summary>
		/// Shape of the customenum object exchanged with the API. timestamp_check simply returns
		/// updated_at.
		/// </summary>
		public class Enum
		{
			public int admin_id { get; set; }

            public int? default_value { get; set; }

			public string description { get; set; }

			public int id { get; set; }

			public string name { get; set; }

			public DateTime timestamp_check => updated_at;

			public DateTime updated_at { get; set; }

			public List<Value> values { get; set; }

			/// <summary>
			/// Setters raise PropertyChanged only when the value actually differs, so the two-way
			/// bound controls are notified only of real changes.
			/// </summary>
			public class Value : INotifyPropertyChanged
			{
				private string _description;

				private bool _in_use;

				private string _name;

				public string description
				{
					get
					{
						return _description;
					}
					set
					{
						if (_description != value)
						{
							_description = value;
							OnPropertyChanged();
						}
					}
				}

				public int enum_id { get; set; }

				public int id { get; set; }

				public bool in_use
				{
					get
					{
						return _in_use;
					}
					set
					{
						if (_in_use != value)
						{
							_in_use = value;
							OnPropertyChanged();
						}
					}
				}

				public string name
				{
					get
					{
						return _name;
					}
					set
					{
						if (_name != value)
						{
							_name = value;
							OnPropertyChanged();
						}
					}
				}

				public int position { get; set; }

				public event PropertyChangedEventHandler PropertyChanged;

				/// <summary>
				/// Each of these methods returns true only for a positive value. A new value whose
				/// id, enum_id or position is 0 therefore returns false.
				/// </summary>
				public bool ShouldSerializeenum_id()
				{
					return enum_id > 0;
				}

				public bool ShouldSerializeid()
				{
					return id > 0;
				}

				public bool ShouldSerializeposition()
				{
					return position > 0;
				}

				/// <summary>
				/// CallerMemberName supplies the calling property's name; for example, setting name
				/// raises PropertyChanged for "name".
				/// </summary>
				private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string memberName = null)
				{
					this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(memberName));
				}
			}
		}
    }
}
