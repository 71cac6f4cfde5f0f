/*
 * Lets a user start a new request by choosing a company and then browsing a category tree of
 * request catalog templates. The constructor loads the tree first and then builds the header, the
 * company selector and a wrap panel of tiles. Choosing a company, or having exactly one stored
 * locally, loads that company's templates. GenerateTiles then redraws the tiles for currentNode. A
 * category tile is shown only when it or a descendant references a loaded template. Leaf
 * categories show their templates as tiles that open the request through the section. prevNode
 * records the parent of the shown category and is found by searching the tree, which drives the
 * Back button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using ValroRo;
using static RenlaVio.ColorHelper;

namespace RenlaVio
{
    public class RequestCatalogPanel : DynamicLayout
	{
		private const int 		  ToolbarLayoutHeight = 35;
		private Label 			  _detailTitle;
		private ImageView		  _dropDown;
		private StackLayout       _navBar;
		private Label 			  _title;
		private StackLayout 	  _toolbarLayout;
		private ApiSelectQuery    _value;
		private WrapPanel         _wrapPanel;
		private Panel 			  border;
		/// <summary>
		/// 0 means no company is selected; GetTemplates then clears the tiles instead of loading
		/// templates.
		/// </summary>
		private int 			  company_id = 0;
		/// <summary>
		/// currentNode is the category whose children and templates are shown, and prevNode is
		/// where Back goes.
		/// </summary>
		private RequestCatalogTag currentNode;
		private List<RequestCatalogTag> nodes;
		private RequestCatalogTag prevNode;
		private SectionRequest section;
		/// <summary>
		/// NodeIsEnabled and GetItems read this list, so it must be assigned before tiles are
		/// generated.
		/// </summary>
		private List<RequestCatalog> templates;

		public Label DetailTitle
		{
			get
			{
				if (_detailTitle == null)
				{
					_detailTitle = new Label
					{
						BackgroundColor   = ColorHelper.White,
						TextColor         = ColorHelper.CdeskDark,
						Font              = FormHelper.SectionTitleFont,
						VerticalAlignment = VerticalAlignment.Center,
						TextAlignment     = TextAlignment.Left,
                        Text              = Language.Translate("req_request_newTitle_lbl")
					};
				}
                return _detailTitle;
			}
		}

		public Label TitleView
		{
			get
			{
				if (_title == null)
				{
					_title = new Label()
					{
						TextAlignment     = TextAlignment.Left,
						VerticalAlignment = VerticalAlignment.Top,
						Font              = FormHelper.CelltitleFont,
						TextColor         = ColorHelper.DetailTitleColor,
						Width             = 150,
						Wrap              = WrapMode.Word,
						Text              = Language.Translate("customer")
                    };
				}
				return _title;
			}
		}

		public StackLayout ToolbarLayout
		{
			get
			{
				if (_toolbarLayout == null)
				{
					_toolbarLayout = new StackLayout
					{
						Orientation               = Orientation.Horizontal,
						HorizontalContentAlignment= HorizontalAlignment.Right,
						VerticalContentAlignment  = VerticalAlignment.Center,
						Padding                   = new Padding(5, 10, 5, 5),
						Spacing                   = 1,
						BackgroundColor           = ColorHelper.White,
						Items = 
						{
							DetailLayout.GenerateMenuItem(Language.Translate("cdesk_browser_back"), 
											 "RenlaVio.Resources.fa.small.arrow-left.png", 
											 Brushes.Gray.Color, () =>
											 {
												// Back moves to prevNode and then searches for that
												// node's parent to become the next Back target.
												// Example: at B(9, parent 5) under A(5, parent 1)
												// under root(1), Back shows A and sets prevNode to
												// root. From root, parent_id null becomes 0, so
												// unless a node has id 0 the search fails and
												// prevNode is cleared.
												if (prevNode != null)
												{
                                                    currentNode = prevNode;
                                                    if (!SetPrevNode(nodes, currentNode.parent_id ?? 0))
                                                    {
                                                        prevNode = null;
                                                    }
                                                    GenerateTiles();
                                                }
											 }),
							DetailLayout.GenerateMenuItem(Language.Translate("cdesk_default_close"), 
											 "RenlaVio.Resources.fa.small.close.png", 
											 Brushes.Gray.Color, section.CloseAction)
						}
					};
				}
				return _toolbarLayout;
			}
		}

		public ApiSelectQuery ValueView
		{
			get
			{
				if (_value == null)
				{
					// Company picker that allows a single token and lists rows with the company
					// columns.
					_value = new ApiSelectQuery(false)
					{
						AllowMultipleTokens = false
					};
					_value.CdeskListBox.ColumnsConfig = CompanyColumns.Columns;
					_value.CellStyle = CellStyle.Columns;
                    _value.SelectedItems = new List<InovaObject>();
					// When exactly one company is stored locally it is preselected, and its
					// templates load at once; any exception here is discarded.
					if (PrilatixRepository.Count<Company>() == 1)
					{
						try
						{
							var item = PrilatixRepository.GetItems<Company>()[0];
							_value.SelectedItems.Add(new InovaObject()
							{
								id    = item.id,
								value = item.name
							});
							company_id = item.id;
							GetTemplates();
						}
						catch { }
					}
					// Any selection change resets navigation to the first tree node on a
					// background task. A missing token, or an id that cannot be cast to int, gives
					// company 0. GetTemplates always runs on the UI thread through Invoke.
					_value.ValueChanged += delegate(object sender, EventArgs e)
					{
						Task.Factory.StartNew(() =>
						{
							Tokens = _value.SelectedItems;
							currentNode = nodes[0];
							prevNode = null;
							InovaObject token = null;
							try
							{
								token = Tokens[0];
							}
							catch { }
							if (token == null)
							{
								company_id = 0;
								Application.Instance.Invoke(GetTemplates);
								return;
							}
							else
							{
								try
								{
									company_id = (int)Tokens[0].id;
								}
								catch
								{
									company_id = 0;
								}
							}
							Application.Instance.Invoke(GetTemplates);
						});
					};
					// The five most often chosen companies are listed first. Example: top [3,7]
					// gives "ORDER BY case when id in (3,7) then -1 else id end,name ASC".
					// Companies 3 and 7 share the key -1 and are sorted by name, and the rest
					// follow in id order.
					List<int> top = ObjectSelectedCounter.GetTop("company", 5);
					string s = string.Join(",", top);
					var order_query = "ORDER BY name ASC";
					if (!string.IsNullOrEmpty(s))
					{
						order_query = "ORDER BY case when id in (" + s + ") then -1 else id end,name ASC";
					}
					// The query parameters must be set before Init, which prepares the selector
					// from them.
					_value.DbParams = new string[]
					{
						"Company",
						"id, name as value",
						"status='A' and id",
						"status='A' AND name_nd",
						order_query
					};
					_value.Init();
					_value.Enabled = true;
					_value.ControlLayout.Enabled = true;
				}
				return _value;
			}
		}

		protected ImageView DropDown
		{
			get
			{
				if (_dropDown == null)
				{
					_dropDown = new ImageView()
					{
						Image = Bitmap.FromResource("RenlaVio.Resources.fa_orange.small.angle-down.png"),
						Size = new Size(16, 16)
					};
					_dropDown.MouseUp += delegate(object sender, MouseEventArgs e)
					{
						ValueView.ShowDropDown();
					};
				}
				return _dropDown;
			}
		}

        /// <summary>
        /// Created empty on first read. The change handler replaces it with the selector's
        /// SelectedItems.
        /// </summary>
        protected List<InovaObject> Tokens
        {
            get
            {
                if (_tokens == null)
                {
                    _tokens = new List<InovaObject>();
                }
                return _tokens;
            }
            set
            {
                _tokens = value;
            }
        }
        private List<InovaObject> _tokens { get; set; }

		private StackLayout NavBar
		{
			get
			{
				if (_navBar == null)
				{
					_navBar    = new StackLayout
					{
						Orientation               = Orientation.Horizontal,
						HorizontalContentAlignment= HorizontalAlignment.Stretch,
						VerticalContentAlignment  = VerticalAlignment.Center,
						MinimumSize               = new Size(1, 30),
						Padding                   = new Padding(20, 0, 20, 20),
						BackgroundColor           = ColorHelper.White,
						Items =
						{
							new StackLayoutItem{Control = DetailTitle, Expand = true},
							ToolbarLayout,
						}
					};
				}
				return _navBar;
			}
		}

		private WrapPanel WrapPanel
		{
			get
			{
				if (_wrapPanel == null)
				{
					_wrapPanel = new WrapPanel
					{
						BackgroundColor   = ColorHelper.White,
						Padding           = new Padding(20)
				    };
				}
				return _wrapPanel;
			}
		}

		/// <summary>
		/// The section is stored first because ToolbarLayout's Close button reads it. GetTree runs
		/// before ValueView is built, because a single preselected company triggers GetTemplates
		/// and GenerateTiles, which need nodes and currentNode.
		/// </summary>
		public RequestCatalogPanel(SectionRequest section)
		{
			this.section = section;
			GetTree();
			Padding = new Padding(10, 10, 10,  10);
			BackgroundColor = WelvaVik_BackgorundColor;
			BeginVertical();

            Add(new Panel()
			{
				BackgroundColor = ColorHelper.CdeskOrange,
				Height = 3
			}, true);

			Add(NavBar, true);

			border = new Panel()
			{
				Padding = new Padding(5),
				BackgroundColor = ColorHelper.White
			};
			DynamicLayout synLayout = new DynamicLayout();
			synLayout.BeginHorizontal();
			synLayout.Spacing = new Size(5, 0);
			synLayout.Add(ValueView.ControlLayout, true);
			synLayout.Add(DropDown);
			border.Content = synLayout;

			border.Style = "border";

			Add(new StackLayout
			{
				Orientation = Orientation.Horizontal,
				Padding     = new Padding(20, 10),
				Spacing     = 5,
				Items =
				{
					TitleView,
					new StackLayoutItem{Control = border, Expand = true},
				},
				BackgroundColor =  ColorHelper.White
			}, true);

			Add(WrapPanel, true, true);
		}

		/// <summary>
		/// The panel is cleared and rebuilt each time. Divider nodes become a gray line, and
		/// categories with no reachable template are left out. Template tiles for the current node
		/// are appended after the category tiles.
		/// </summary>
		private void GenerateTiles()
		{
			WrapPanel.Items.Controls.Clear();
			if (currentNode.nodes != null)
			{
				foreach (var node in currentNode.nodes)
				{
					if (node.divider)
					{
                        WrapPanel.Items.Add(new WrapPanel.Divider()
                        {
							Size = new Size(1024, 1),
							BackgroundColor = Brushes.Gray.Color,
							Padding = new Padding(0, 50),
						});
						continue;
					}
					var enabled = NodeIsEnabled(node);
					if (!enabled && !node.divider) continue;
					var tile = new CatalogTile(node);
					tile.Enabled = enabled;
					tile.MouseUp += delegate(object sender, MouseEventArgs e)
					{
						// A leaf category with exactly one template runs that template's open
						// action directly instead of navigating to a page with a single tile.
						if (node.nodes == null || node.nodes.Count == 0)
						{
							var items = GetItems(node);
							if (items != null && items.Count == 1)
							{
								var catalogTile = items[0];
								if (catalogTile != null)
								{
									var action = catalogTile.Tag as Action;
									if (action != null)
									{
										action();
										return;
									}
								}
							}
						}
						// Otherwise the clicked category becomes current and its parent becomes
						// the Back target, or Back is cleared if the parent is not found.
						currentNode = node;
						if (!SetPrevNode(nodes, node.parent_id ?? 0))
						{
							prevNode = null;
						}
						GenerateTiles();
					};
					WrapPanel.Items.Add(tile);
				}
			}
			foreach (var item in GetItems(currentNode))
			{
				WrapPanel.Items.Add(item);
			}
		}

		/// <summary>
		/// Returns tiles only for leaf categories. Tiles follow the order of request_catalog_id,
		/// and a repeated id gives a repeated tile. Each tile keeps its open action in Tag so the
		/// category click handler can invoke it.
		/// </summary>
		private List<CatalogTile> GetItems (RequestCatalogTag item)
		{
			List<CatalogTile> tiles = new List<CatalogTile>();
            if (item.nodes == null || item.nodes.Count == 0)
            {
                if (item.request_catalog_id != null && item.request_catalog_id.Count > 0)
                {
                    foreach (var catalog_id in item.request_catalog_id)
                    {
                        foreach (var template in templates)
                        {
                            if (template.id == catalog_id)
                            {
                                var list_item = new CatalogTile(template.name);
                                Action act = new Action(() =>
                                {
                                    section.OpenFromCatalog(template.id, company_id);
                                });
                                list_item.Tag = act;
                                list_item.MouseUp += delegate (object sender, MouseEventArgs e)
                                {
                                    act();
                                };
                                tiles.Add(list_item);
                            }
                        }
                    }
                }
            }
            return tiles;
        }

		/// <summary>
		/// Company 0 empties the templates and clears the tiles without regenerating them. Any
		/// other id fetches that company's catalog and redraws.
		/// </summary>
		private void GetTemplates()
		{
			if (company_id == 0)
			{
                templates = new List<RequestCatalog>();
                WrapPanel.Items.Controls.Clear();
            }
			else
			{
                templates = ApiPortal.GetList<RequestCatalog>("api/requestcatalog/company/" + company_id);
                GenerateTiles();
            }
		}

		/// <summary>
		/// The first returned node becomes the starting category, so an empty result throws here.
		/// </summary>
		private void GetTree()
		{
            nodes = ApiPortal.GetList<RequestCatalogTag>("api/tag/request-catalog-category?relation=rt&loadIcons=true");
			currentNode = nodes[0];
        }

		/// <summary>
		/// A category is enabled if one of its catalog ids matches a loaded template, or if any
		/// descendant is enabled, checked recursively. Example: a parent with no ids whose child
		/// lists id 12 is enabled when template 12 is loaded.
		/// </summary>
		private Boolean NodeIsEnabled (RequestCatalogTag item)
		{
			if (item.request_catalog_id != null)
			{
                foreach (int catalog_id in item.request_catalog_id)
                {
                    if (templates.Any(arg => arg.id == catalog_id))
                    {
                        return true;
                    }
                }
            }
            if (item.nodes != null)
            {
                foreach (RequestCatalogTag node in item.nodes)
                {
                    if (NodeIsEnabled(node))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

		/// <summary>
		/// Depth-first search that stores the first node with the given id in prevNode. On failure
		/// prevNode is left unchanged, which is why callers clear it themselves.
		/// </summary>
		private Boolean SetPrevNode(List<RequestCatalogTag> ns, Int32 id)
		{
			foreach (RequestCatalogTag n in ns)
            {
                if (n.id == id)
                {
					prevNode = n;
					return true;
				}
				else if (n.nodes != null && n.nodes.Count > 0)
				{
					if(SetPrevNode(n.nodes, id))
					{
						return true;
					}
				}
            }
			return false;
		}

		static Color 			  ToolbarBackground   = ColorHelper.White;
	}
}
