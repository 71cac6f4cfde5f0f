/*
 * Builds the email-with-request dialog by adding a customer row, between the sender and recipient
 * rows, to the base send-email dialog. Choosing a customer starts a background request for that
 * company's contacts. When the request returns, the recipient picker's options are replaced on the
 * UI thread with the contacts that have an email address. The plus icon opens a modal for creating
 * a company, and saving it makes that company the selected customer. SetCompanyId reads the same
 * selection into the email and reports whether a positive id was found.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;

namespace RenlaVio
{
	public class DialogSendEmailRequest : DialogSendEmail
	{
		public DialogSendEmailRequest()
		{
			
		}

		private ImageView _addCustomer;
		protected ImageView AddCustomer
		{
			get
			{
				if (_addCustomer == null)
				{
					_addCustomer = new ImageView()
					{
						Image = Bitmap.FromResource("RenlaVio.Resources.fa.small16.plus.png"),
						ToolTip = Language.Translate("cdesk_media_add"),
						BackgroundColor = Brushes.Transparent.Color
					};

					_addCustomer.MouseUp += _addCustomer_MouseUp;
				}

				return _addCustomer;
			}
		}

		private StackLayout _customerLayout;
		protected StackLayout CustomerLayout
		{
			get
			{
				if (_customerLayout == null)
				{
					// Row order is the label, the plus button in a rounded accent panel, then the
					// lookup, which takes the remaining width.
					_customerLayout = new StackLayout()
					{
						Orientation = Orientation.Horizontal,

						VerticalContentAlignment = VerticalAlignment.Center,
						HorizontalContentAlignment = HorizontalAlignment.Left,

						Padding = new Padding(0, 5),
						Spacing = 10,

						MinimumSize = new Size(0, 30),
						
						BackgroundColor = backgroundColor,

						Items =
						{
							CustomerLblb,

							new Panel()
							{
								Content = AddCustomer,
								Style = "rounded",
								BackgroundColor = accentColor
							},

							new StackLayoutItem()
							{
								Control = CustomerSelect.ControlLayout,
								Expand = true
							},
						}
					};
				}

				return _customerLayout;
			}
		}

		private Label _customerLblb;
		protected Label CustomerLblb
		{
			get
			{
				if (_customerLblb == null)
				{
					_customerLblb = new Label()
					{
						Text = Language.Translate("customer") + ": ",
						Font = FormHelper.SansProRegular,
						VerticalAlignment = VerticalAlignment.Center,
						TextAlignment = TextAlignment.Center,
						TextColor = ColorHelper.AdamS_HintColor
					};
				}

				return _customerLblb;
			}
		}

		private ApiSelectQuery _customerSelect;
		protected ApiSelectQuery CustomerSelect
		{
			get
			{
				if (_customerSelect == null)
				{
					// This is a single-selection lookup over active companies, matched on alias,
					// customer or name_nd and sorted by name. Typed entries are not accepted here.
					_customerSelect = new ApiSelectQuery()
					{
						HasPositiveButton = true,
						AllowDuplicates = false,
						AllowMultipleTokens = false,
						SupportNewRecords = false,
						AddNewRecord = (arg =>
						{
							// Only a non-empty string that passes IsValidEmail becomes an entry,
							// with the text as both id and value. Anything else yields null.
							if (string.IsNullOrEmpty(arg) || !IsValidEmail(arg))
							{
								return null;
							}

							return new InovaObject()
							{
								id = arg,
								value = arg
							};
						}),

						DbParams = new[]
						{
							"Company",
							"id, name as value",
							"status='A' and id",
							"status='A' AND (Company.alias LIKE '%#searchfor#%' OR Company.customer LIKE '%#searchfor#%' " +
							"OR Company.name_nd LIKE '%#searchfor#%')",
							"ORDER BY name ASC"
						},

						MaxWidth = 500
					};

					// Reading the property here is fine because _customerSelect is already
					// assigned, so the getter returns it instead of building another.
					CustomerSelect.SelectedItems = new List<InovaObject>();
					CustomerSelect.ControlLayout.MinimumSize = new Size(0, 20);

					CustomerSelect.ValueChanged += (s, e) =>
					{
						// The spinner goes in at index 1 of the recipient row. It is detached
						// again once the contact list arrives.
						RecepientLayout.Items.Insert(1, spinner);
						spinner.Visible = true;

						CustomerSelect.Init();

						var company_id = 0;

						try
						{
							// Takes the id of the first selected item. An empty selection, or an
							// id that is not a boxed int, throws and leaves company_id at 0, so
							// the request then goes to api/customer/0/contact.
							company_id = (int)CustomerSelect
							.SelectedItems
							.Select(arg => arg.id)
							.ToList()[0];
						}
						catch
						{
							company_id = 0;
						}

						// The contact request runs off the UI thread. Its result is applied
						// through Application.Instance.Invoke because the picker may only be
						// changed on the UI thread.
						Task.Factory.StartNew(() =>
						{
							var senders = ApiPortal.Get<List<CompanyContact>>("api/customer/" +
								company_id.ToString() + "/contact");

							// Contacts without an email are dropped. Each kept contact becomes an
							// entry keyed by contact id with the email as its text, and the
							// picker's whole item list is replaced rather than merged.
							Application.Instance.Invoke(() =>
								{
									(RecepientSelect as ApiSelectItem).Items = senders
										.Where(arg => !string.IsNullOrEmpty(arg.contact_email))
										.Select(arg =>
										{
											return new InovaObject()
											{
												id = arg.id,
												value = arg.contact_email
											};
										})
										.ToList();

									RecepientSelect.Init();

									spinner.Detach();
									spinner.Visible = false;
								});
						});
					};

					CustomerSelect.DropDownOpening += (s, e) =>
					{
						SubjectTextBox.Focus();
					};
				}

				return _customerSelect;
			}
		}

		protected override ApiSelectBase RecepientSelect
		{
			get
			{
				if (_recepientSelect == null)
				{
					// Unlike the customer lookup, this picker takes several tokens and also
					// accepts typed addresses that pass IsValidEmail, using the address itself as
					// the id.
					_recepientSelect = new ApiSelectItem(true)
					{
						AllowDuplicates = false,
						AllowMultipleTokens = true,
						SupportNewRecords = true,
						AddNewRecord = (arg =>
						{
							if (string.IsNullOrEmpty(arg) || !IsValidEmail(arg))
							{
								return null;
							}

							return new InovaObject()
							{
								id = arg,
								value = arg
							};
						}),

						Items = new List<InovaObject>(),

						MaxWidth = 500
					};

					_recepientSelect.SelectedItems = new List<InovaObject>();
					_recepientSelect.ControlLayout.MinimumSize = new Size(0, 20);

					_recepientSelect.DropDownOpening += (s, e) =>
					{
						SubjectTextBox.Focus();
					};
				}

				return _recepientSelect;
			}
		}

		protected override StackLayout Root
		{
			get
			{
				if (_root == null)
				{
					// Rows run toolbar, sender, customer, recipients, files, signature and
					// subject, each followed by a 1-pixel border line. A 10-pixel spacer comes
					// next, then the HTML editor, which expands to fill the remaining height.
					_root = new StackLayout()
					{
						Orientation = Orientation.Vertical,
						HorizontalContentAlignment = HorizontalAlignment.Stretch,
						VerticalContentAlignment = VerticalAlignment.Top,

						Padding = new Padding(10, 5),

						BackgroundColor = backgroundColor,

						Items =
						{
							Toolbar,

							new StackLayoutItem()
							{
								Control = new Panel()
								{
									BackgroundColor = ColorHelper.AdamS_BorderColor,
									Height = 1
								},
								HorizontalAlignment = HorizontalAlignment.Stretch
							},

							SenderLayout,

							new StackLayoutItem()
							{
								Control = new Panel()
								{
									BackgroundColor = ColorHelper.AdamS_BorderColor,
									Height = 1
								},
								HorizontalAlignment = HorizontalAlignment.Stretch
							},

							CustomerLayout,

							new StackLayoutItem()
							{
								Control = new Panel()
								{
									BackgroundColor = ColorHelper.AdamS_BorderColor,
									Height = 1
								},
								HorizontalAlignment = HorizontalAlignment.Stretch
							},

							RecepientLayout,

							new StackLayoutItem()
							{
								Control = new Panel()
								{
									BackgroundColor = ColorHelper.AdamS_BorderColor,
									Height = 1
								},
								HorizontalAlignment = HorizontalAlignment.Stretch
							},

							FilesLayout,

							new StackLayoutItem()
							{
								Control = new Panel()
								{
									BackgroundColor = ColorHelper.AdamS_BorderColor,
									Height = 1
								},
								HorizontalAlignment = HorizontalAlignment.Stretch
							},

							SignatureLayout,

							new StackLayoutItem()
							{
								Control = new Panel()
								{
									BackgroundColor = ColorHelper.AdamS_BorderColor,
									Height = 1
								},
								HorizontalAlignment = HorizontalAlignment.Stretch
							},

							SubjectLayout,

							new StackLayoutItem()
							{
								Control = new Panel()
								{
									BackgroundColor = ColorHelper.AdamS_BorderColor,
									Height = 1
								},
								HorizontalAlignment = HorizontalAlignment.Stretch
							},

							new StackLayoutItem()
							{
								Control = new Panel()
								{
									BackgroundColor = backgroundColor,
									Height = 10
								},
								HorizontalAlignment = HorizontalAlignment.Stretch
							},

							new StackLayoutItem()
							{
								Control = HtmlEditor,
								Expand = true
							},
						}
					};

					_root.DragDrop += Handle_DragDrop;
					_root.AllowDrop = true;
					_root.DragEnter += (object sender, DragEventArgs e) =>
					{
						e.Effects = DragEffects.Move | DragEffects.Copy | DragEffects.Link;
					};
				}

				return _root;
			}
		}

		protected override string TitleStr => Language.Translate("new_message_with_req");

		protected override string ApiPath => "api/email/request";

		/// <summary>
		/// Copies the first selected customer id into email.company_id and returns true only for a
		/// positive id. With no selection, or an id that cannot be unboxed as int, it stores 0 and
		/// returns false.
		/// </summary>
		protected override bool SetCompanyId()
		{
			try
			{
				email.company_id = (int)CustomerSelect
					.SelectedItems
					.Select(arg => arg.id).ToList()[0];
			}
			catch
			{
				email.company_id = 0;
			}

			return email.company_id > 0;
		}

		private void _addCustomer_MouseUp(object sender, MouseEventArgs e)
		{
			// Opens the company detail panel, built with -1, in a modal owned by ParentWindow.
			// Dialog_Saved runs when the modal saves.
			var dialog = new DialogObjectModal<Prilatix.Company>(new CompanyDetailPanel(-1), ParentWindow);

			dialog.Saved += Dialog_Saved;

			dialog.Show();
		}

		/// <summary>
		/// e is the id of the saved company. Its repository record replaces the whole selection and
		/// the lookup is refreshed. If the repository returns null, the selection is left
		/// unchanged.
		/// </summary>
		void Dialog_Saved(object sender, int e)
		{
			var company = PrilatixRepository.GetItem<Company>(e);

			if (company != null)
			{
				CustomerSelect.SelectedItems.Clear();

				CustomerSelect.SelectedItems.Add(new InovaObject()
				{
					id = company.id,
					value = company.name
				});

				CustomerSelect.Init();
			}
		}

		/// <summary>
		/// Shape of each item returned by the contacts endpoint. Only id and contact_email are read
		/// when filling the recipient list.
		/// </summary>
		public class CompanyContact
		{
			public string contact_email { get; set; }
			public string id { get; set; }
			public string name { get; set; }
		}
	}
}
