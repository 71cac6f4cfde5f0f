/*
 * Edits one wall post through form cells. The post comes from the detail panel's current object
 * when a controller is given, and from a stored Wall otherwise. InitDataSets builds the option
 * lists for type, category and users. InitViews groups the lazily built FormCells into a title
 * header and three sections. Each cell has a LoadAction that copies a wall field into its view and
 * a SaveAction that writes the edited value back. Every lambda reads the wall property when it
 * runs, so with a controller it always sees the panel's current object.
 */
namespace Prilatix
{
    using System;
    using System.Collections.Generic;
    using Eto.Forms;
    using ValroRo;
    using Newtonsoft.Json;

	/// <summary>
	/// Wall post manager.
	/// 2 main purposes:
	/// 1) Manage the wall post content
	/// 2) Construct form sections (Forms), and getters/setters for views in the specified section
	/// </summary>
	public class WallManager : ObjectBaseManager
    {
		/// <summary>
		/// The controller.
		/// </summary>
		RenlaVio.WallDetailPanel controller;

		/// <summary>
		/// Root layout
		/// </summary>
		StackLayout layout;

		/// <summary>
		/// The wall post used when no controller is present.
		/// </summary>
		Wall _wall;

		/// <summary>
		/// Checks the controller on every read, so a WallManager built with a controller never
		/// reads _wall.
		/// </summary>
		public Wall wall
		{
			get
			{
				return controller != null ? controller.Object : _wall;
			}
		}

		/// <summary>
		/// The setter keeps the value only when it is a Wall; any other type sets _wall to null.
		/// The getter returns wall, which ignores _wall when a controller is present.
		/// </summary>
		public override IListItem RefItem { get => wall; protected set => _wall = value as Wall; }

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Prilatix.WallManager"/> class.
		/// </summary>
		/// <param name="controller">Controller.</param>
		/// <param name="layout">Layout.</param>
		public WallManager(RenlaVio.WallDetailPanel controller, StackLayout layout) : base(controller, layout)
		{
			this.controller = controller;
			this.layout = layout;
		}

		/// <summary>
		/// Without a controller, both controller and layout stay null, so the cells here are built
		/// with a null controller.
		/// </summary>
		public WallManager(Wall _wall)
		{
			this._wall = _wall;
		}

		/// <summary>
		/// Option lists filled by InitDataSets; the category and type cells hand them to their
		/// select views in LoadAction, so InitDataSets must run first for those selects to have
		/// options.
		/// </summary>
		List<InovaObject> categories;
		List<InovaObject> types;
		List<InovaObject> solvers;

		/// <summary>
		/// Initializes the Data sets: e.g types, categories, solvers, etc
		/// </summary>
		protected override void InitDataSets()
		{
			InitTypes();
			InitCategories();
			InitSolvers();
		}

		/// <summary>
		/// Inis the categories.
		/// </summary>
		void InitCategories()
		{
			// A null category converts to 0, while an empty or non-numeric one throws and is
			// swallowed, leaving -1; for example "7" passes 7.
			int _category = -1;
			try
			{
				_category = Convert.ToInt32(wall.category);
			}
			catch { }

			// The converted value is passed to EnumManager.WallCategories together with the list
			// request.
			categories = EnumManager.WallCategories(_category, true);
		}

		/// <summary>
		/// Inis the types.
		/// </summary>
		void InitTypes()
		{
			// Same conversion as for categories: "3" passes 3, while "" or "abc" leave -1.
			int _type = -1;
			try
			{
				_type = Convert.ToInt32(wall.type);
			}
			catch { }
			types = EnumManager.WallTypes(_type, true);
		}

		/// <summary>
		/// Inis the solvers.
		/// </summary>
		void InitSolvers()
		{
			solvers = InovaObjectManager.Users(new int[0], false, null);
		}

		/// <summary>
		/// Refreshs the content. The detail controller may not be present when refreshing.
		/// </summary>
		public override void RefreshContent()
		{
			// With a panel, the refresh goes to the panel; without one, the base refresh handles
			// it.
			if (controller != null)
				controller.RefreshContent();
			else
				base.RefreshContent();
		}

		/// <summary>
		/// Constructs UI component setters/getters
		/// </summary>
		public override void InitViews()
		{
			// Reading each property here reuses its cached FormCell or builds a new one when
			// ForceReload is set.
			Cells = new Dictionary<FormCell.Section, List<FormCell>>();
			Cells.Add(TitleHeader, new List<FormCell>() { Title });
			Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Description });
			Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Type, Category, InsertedBy });
			Cells.Add(new FormCell.Section(0, false, ""), new List<FormCell>() { Recipients });
		}

		/// <summary>
		/// The title.
		/// </summary>
		private FormCell _title;

		/// <summary>
		/// Gets the title.
		/// </summary>
		/// <value>The title.</value>
		public FormCell Title
		{
			get
			{
				// The cell is cached. ForceReload replaces it, along with its view and captured
				// settings.
				if (_title == null || ForceReload)
				{
					_title = new FormCell(controller)
					{
						key = "title",
						Enabled = () => { return true; },
						Required = true,
						Title = Language.Translate("prilatix_wall_title"),
						FieldValue = () =>
						{
							return wall.title;
						},

						LoadAction = (obj) =>
						{
							(obj as FormCell.IView).Data = wall.title;
						},

						SaveAction = (obj) =>
						{
							wall.title = (string)obj;
							// The title is stored on the wall before OnTitleChanged is told of it.
							OnTitleChanged((string)obj);
						},
						View =  new RenlaVio.v2.Views.FormField.TitleField()
					};
				}

				return _title;
			}
		}

		/// <summary>
		/// The description.
		/// </summary>
		private FormCell _description;

		/// <summary>
		/// Gets the description.
		/// </summary>
		/// <value>The description.</value>
		public FormCell Description
		{
			get
			{
				if (_description == null || ForceReload)
				{
					_description = new FormCell(controller)
					{
						key = "text",
						Enabled = () => { return true; },
						Required = true,
						CheckRequiredField = () => { return !string.IsNullOrEmpty(wall.text); },
						Title = Language.Translate("prilatix_default_post_content"),
						FieldValue = () =>
						{
							// Line breaks, carriage returns and spaces are removed after HTML
							// conversion, so texts that differ only in these give the same value.
							return StringUtils.HtmlConvert(wall.text).Replace("\n", "").Replace("\r", "").Replace(" ", "");
						},

						LoadAction = (obj) =>
						{
							(obj as FormCell.IView).Data = wall.text;
						},

						SaveAction = (obj) =>
						{
							wall.text = (string)obj;
						},
						View = new RenlaVio.v2.Views.FormField.HtmlField()
					};
				}

				return _description;
			}
		}

		/// <summary>
		/// The recipients.
		/// </summary>
		private FormCell _recipients;

		/// <summary>
		/// Gets the recipients.
		/// </summary>
		/// <value>The recipients.</value>
		public FormCell Recipients
		{
			get
			{
				if (_recipients == null || ForceReload)
				{
					_recipients = new FormCell(controller)
					{
						key = "recipients",
						Enabled = () => { return true; },
						Required = true,
						CheckRequiredField = () =>
						{
							// A null or empty recipient list fails the required check.
							if (wall.recipients == null || wall.recipients.Count == 0)
							{
								return false;
							}
							return true;
						},
						Title = Language.Translate("prilatix_wall_recipients"),
						FieldValue = () =>
						{
							return (wall.recipients);
						},

						LoadAction = (obj) =>
						{
							(obj as FormCell.IView).DataSet = new string[] { "User", "id, name as value",
										"status='A' AND type NOT IN ('C','X','U') AND length(name) > 0 AND is_main_group != 1 AND id", "status='A' AND type NOT IN ('C','X','U') AND length(name) > 0 AND is_main_group != 1 AND name_nd", "ORDER BY name ASC"};

							(obj as FormCell.IView).Data = wall.recipients;
						},

						SaveAction = (obj) =>
						{
							// Assumes the view returns a List<int>; any other non-null type makes
							// this cast throw.
							wall.recipients = (System.Collections.Generic.List<int>)obj;
						},
						View = new RenlaVio.v2.Views.FormField.DbMultiSelectField()
					};
				}

				return _recipients;
			}
		}

		/// <summary>
		/// The category.
		/// </summary>
		private FormCell _category;

		public FormCell Category
		{
			get
			{
				if (_category == null || ForceReload)
				{
					// Read once when the cell is built. A status above 0 enables the field, and 2
					// also makes it required. A later settings change only takes effect after a
					// rebuild via ForceReload.
					int _typeConfig = PrilatixApp.Config.GlobalSettings.wall.category.status;

					_category = new FormCell(controller)
					{
						key = "category",
						Enabled = () => { return _typeConfig > 0; },
						Required = _typeConfig == 2,
						Title = Language.Translate("prilatix_wall_category"),
						FieldValue = () =>
						{
							return wall.category;
						},

						LoadAction = (obj) =>
						{
							(obj as FormCell.IView).DataSet = categories;
							// Defaults to 0 rather than -1. An empty or invalid category shows as
							// selection 0, and saving 0 writes "" back, so no category round-trips
							// as an empty string.
							int _category = 0;
							try
							{
								_category = Convert.ToInt32(wall.category);
							}
							catch { }
							(obj as FormCell.IView).Data = _category;
						},

						SaveAction = (obj) =>
						{
							// Unboxes to int, so the select view must return a boxed int. For
							// example, 5 saves "5" and 0 saves "".
							if ((int)obj != 0)
							{
								wall.category = ((int)obj).ToString();
							} else {
								wall.category = "";	
							}
						},
						View = new RenlaVio.v2.Views.FormField.SelectField()
					};
				}

				return _category;
			}
		}

		/// <summary>
		/// The type.
		/// </summary>
		private FormCell _type;

		public FormCell Type
		{
			get
			{
				if (_type == null || ForceReload)
				{
					// Same status rule as the category cell: above 0 enables the field, and 2 also
					// makes it required.
					int _typeConfig = PrilatixApp.Config.GlobalSettings.wall.type.status;

					_type = new FormCell(controller)
					{
						key = "type",
						Enabled = () => { return _typeConfig > 0; },
						Required = _typeConfig == 2,
						Title = Language.Translate("cdeks_wall_type"),
						FieldValue = () =>
						{
							return wall.type;
						},

						LoadAction = (obj) =>
						{
							(obj as FormCell.IView).DataSet = types;
							// Same conversion as the category cell: "" or non-numeric text shows
							// 0, and saving 0 writes "".
							int _type = 0;
							try
							{
								_type = Convert.ToInt32(wall.type);
							}
							catch { }
							(obj as FormCell.IView).Data = _type;
						},

						SaveAction = (obj) =>
						{
							if ((int)obj != 0)
                            {
								wall.type = ((int)obj).ToString();
							} else {
								wall.type = "";
							}
						},
						View = new RenlaVio.v2.Views.FormField.SelectField()
					};
				}

				return _type;
			}
		}

		/// <summary>
		/// The InsertedBy.
		/// </summary>
		private FormCell _insertedBy;

		/// <summary>
		/// Gets the inserted by.
		/// </summary>
		/// <value>The inserted By.</value>
		public FormCell InsertedBy
		{
			get
			{
				if (_insertedBy == null || ForceReload)
				{
					_insertedBy = new FormCell(controller)
					{
						key = "insertedby",
						ReadOnly = (bool obj) => { return true; },
						Enabled = () => { return wall.mobile_sync != Enums.ObjectStatus.New; },
						Required = false,
						Title = Language.Translate("prilatix_default_created_by"),
						FieldValue = () =>
						{
							return "";
						},

						LoadAction = (obj) =>
						{
							(obj as FormCell.IView).Data = PrilatixRepository.GetItem<User>(wall.insertedby)?.name;
							// Disables the view after every load, in addition to the read-only
							// flag.
							_insertedBy.ViewEnabled = false;
						},

						SaveAction = (obj) =>
						{
						},
						View = new RenlaVio.CellText(controller, layout)
					};
				}

				return _insertedBy;
			}
		}

		/// <summary>
		/// The attachment browser.
		/// </summary>
		private FormCell _attachmentBrowser;

		/// <summary>
		/// Gets the attachment browser.
		/// </summary>
		/// <value>The attachment browser.</value>
		public FormCell AttachmentBrowser
		{
			get
			{
				if (_attachmentBrowser == null || ForceReload)
				{
					_attachmentBrowser = new FormCell(null)
					{
						key = "files",
						Enabled = () => { return true; },
						Required = false,
						Title = Language.Translate("req_fulfillments_files_lbl"),

						LoadAction = (obj) =>
						{
							(obj as FormCell.IView).Data = wall.files;
						},

						SaveAction = (obj) =>
						{
							// A value that is not a List<Attachment> leaves wall.files unchanged.
							var _files = obj as List<Attachment>;
							if (_files != null)
								wall.files = _files;
						},

						FieldValue = () => 1,
						View = new  RenlaVio.v2.Views.FormField.AttachmentField()
						{
							HardDelete = true
						}
					};
				}

				return _attachmentBrowser;
			}
		}
	}
}
