/*
 * Lets the user pick a customer, browse the request catalog's category tree as tiles, and create a
 * request from a template. The customer box feeds viewModel.CustomerId. Changes to the view
 * model's CurrentNode or Templates post a full rebuild of the tiles to the UI thread. Navigation
 * keeps only the current node and a single PrevNode, recomputed from the parent id at each step;
 * the back button is enabled exactly when PrevNode is set. A template click calls
 * requestService.Create and raises CreateRequest with the result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Select;
using RenlaVio.v2.Services;
using RenlaVio.v2.ViewModels.Detail;

namespace RenlaVio.v2.Views
{
    /// <summary>
    /// Tiles of the request catalog for a chosen customer. The category tiles walk down the tag
    /// tree (only the categories holding a template of the customer are enabled); a template tile
    /// creates the new request from that template and hands it on through CreateRequest. A leaf
    /// category with a single template creates the request at once.
    /// </summary>
    public class RequestCatalogView : Panel
    {
        /// <summary>
        /// Every category and template tile has the same fixed 150×75 size.
        /// </summary>
        private const int TileHeight = 75;
        private const int TileWidth = 150;

        private ImageView backBtn;
        private ImageView closeBtn;
        private DbSelectBox customerBox;
        /// <summary>
        /// Creates requests from templates; it is built in the constructor and used only by
        /// OpenTemplate.
        /// </summary>
        private IRequestService requestService;
        private FlexLayout tilesLayout;
        private Label titleLbl;
        /// <summary>
        /// Holds the customer, the tag tree, the templates and the current and previous nodes. Tile
        /// rebuilds are driven by its PropertyChanged.
        /// </summary>
        private RequestCatalogViewModel viewModel;

        /// <summary>
        /// Raised only with a non-null request returned by the service.
        /// </summary>
        public event EventHandler<Request> CreateRequest;

        public RequestCatalogView()
        {
            requestService = new RequestService();
            viewModel = new RequestCatalogViewModel();
            InitLayout();
        }

        /// <summary>
        /// async void so that OnLoad can await initialization. The handlers are attached before
        /// InitializeAsync, so property changes it raises already rebuild the tiles.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
            customerBox.PropertyChanged += CustomerBox_PropertyChanged;
            backBtn.MouseUp += BackBtn_MouseUp;
            closeBtn.MouseUp += CloseBtn_MouseUp;

            await viewModel.InitializeAsync(null);
            // With a single customer there is nothing to choose: it is taken at once.
            if (PrilatixRepository.Count<Company>() == 1)
            {
                // The handler attached above turns the new SelectedIntKey into
                // viewModel.CustomerId, resetting the back step on the way.
                customerBox.SelectedIntKey = PrilatixRepository.GetItems<Company>()[0].id;
            }
        }

        protected override void OnUnLoad(EventArgs e)
        {
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            customerBox.PropertyChanged -= CustomerBox_PropertyChanged;
            backBtn.MouseUp -= BackBtn_MouseUp;
            closeBtn.MouseUp -= CloseBtn_MouseUp;
            base.OnUnLoad(e);
        }

        private void InitLayout()
        {
            BackgroundColor = PrilatixColors.DefaultBackground;

            titleLbl = new Label
            {
                Font = FormHelper.PoppinsSemiBold,
                TextColor = PrilatixColors.Text1,
                VerticalAlignment = VerticalAlignment.Center,
                Text = Language.Translate("req_request_newTitle_lbl")
            };
            // Starts disabled; GenerateTiles enables it whenever a PrevNode exists.
            backBtn = new ImageView
            {
                Image = ResourcesManager.GetImage("ico-arrow-left3"),
                ToolTip = Language.Translate("cdesk_browser_back"),
                Cursor = Cursors.Pointer,
                Enabled = false
            };
            closeBtn = new ImageView
            {
                Image = ResourcesManager.GetImage("ico-close"),
                ToolTip = Language.Translate("cdesk_default_close"),
                Cursor = Cursors.Pointer
            };
            customerBox = new DbSelectBox
            {
                Placeholder = Language.Translate("customer"),
                Height = 30,
                DbParams = new string[]
                {
                    "Company",
                    "id, name as value",
                    "status='A' and id",
                    "status='A' AND name_nd LIKE '%#searchfor#%'",
                    "ORDER BY name ASC"
                }
            };
            // Rebuilt from scratch by GenerateTiles; it holds dividers, category tiles and
            // template tiles.
            tilesLayout = new FlexLayout();

            var layout = new DynamicLayout { Padding = new Padding(20), Spacing = new Size(10, 15) };
            layout.BeginHorizontal();
            layout.Add(backBtn, false, false);
            layout.Add(titleLbl, true, false);
            layout.Add(closeBtn, false, false);
            layout.EndHorizontal();
            layout.BeginVertical(spacing: new Size(10, 0));
            layout.BeginHorizontal();
            layout.Add(new Label
            {
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.Text2,
                VerticalAlignment = VerticalAlignment.Center,
                Text = Language.Translate("customer")
            }, false, false);
            layout.Add(customerBox, true, false);
            layout.EndHorizontal();
            layout.EndVertical();
            // The tiles scroll when they overflow; the header and the customer row stay in place.
            layout.Add(new Scrollable { Border = BorderType.None, Content = tilesLayout }, true, true);
            Content = layout;
        }

        private void BackBtn_MouseUp(object sender, MouseEventArgs e)
        {
            // The remembered parent becomes current, and its own parent the next step back.
            var prev = viewModel.PrevNode;
            // Without a remembered parent there is nowhere to go back to.
            if (prev == null)
            {
                return;
            }
            // PrevNode moves one level up by looking up prev's parent id (0 when it has none) in
            // the tree. When no match is found, PrevNode is cleared and the back button turns off
            // after the rebuild.
            if (!viewModel.SetPrevNode(viewModel.Nodes, prev.parent_id ?? 0))
            {
                viewModel.PrevNode = null;
            }
            // Set last: its change notification triggers GenerateTiles, which reads PrevNode to
            // enable the back button, so PrevNode must already hold its new value.
            viewModel.CurrentNode = prev;
        }

        private void CloseBtn_MouseUp(object sender, MouseEventArgs e)
        {
            // Closes the hosting window, if there is one, and nothing else.
            ParentWindow?.Close();
        }

        private void CustomerBox_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DbSelectBox.SelectedIntKey))
            {
                // A new customer starts without a back step. No selection gives CustomerId 0.
                viewModel.PrevNode = null;
                viewModel.CustomerId = customerBox.SelectedIntKey ?? 0;
            }
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(RequestCatalogViewModel.CurrentNode):
                case nameof(RequestCatalogViewModel.Templates):
                    // Both properties can change in one step, queuing two rebuilds. Each rebuild
                    // clears the layout first, so the last one leaves a consistent set of tiles.
                    Application.Instance.AsyncInvoke(GenerateTiles);
                    break;
            }
        }

        /// <summary>
        /// Dividers always show; a category only when it or a category below it holds a template
        /// of the customer. Template tiles come from the leaf categories.
        /// </summary>
        private void GenerateTiles()
        {
            tilesLayout.Clear();
            // Refreshed on every rebuild, even when the method returns early below.
            backBtn.Enabled = viewModel.PrevNode != null;
            var node = viewModel.CurrentNode;
            // Until the node and the templates are both loaded, the tiles stay empty.
            if (node == null || viewModel.Templates == null)
            {
                return;
            }
            if (node.nodes != null)
            {
                foreach (var child in node.nodes)
                {
                    if (child.divider)
                    {
                        // A thin 1 px line, 1024 px wide, separates groups of tiles.
                        tilesLayout.AddControl(new Panel { Size = new Size(1024, 1), BackgroundColor = PrilatixColors.DefaultBorder });
                        continue;
                    }
                    if (!viewModel.NodeIsEnabled(child))
                    {
                        continue;
                    }
                    var tile = CreateCategoryTile(child);
                    // Each tile's handler captures its own child node.
                    tile.MouseUp += (s, a) => CategoryClicked(child);
                    tilesLayout.AddControl(tile);
                }
            }
            // Only a leaf yields templates, so a node with children shows just category tiles and
            // dividers.
            foreach (var template in GetTemplates(node))
            {
                var tile = CreateTemplateTile(template);
                tile.MouseUp += (s, a) => OpenTemplate(template);
                tilesLayout.AddControl(tile);
            }
        }

        private void CategoryClicked(RequestCatalogTag node)
        {
            // A leaf with exactly one template creates the request right away. A leaf with none or
            // several is entered instead, and its template tiles are shown.
            if (node.nodes == null || node.nodes.Count == 0)
            {
                var templates = GetTemplates(node);
                if (templates.Count == 1)
                {
                    OpenTemplate(templates[0]);
                    return;
                }
            }
            // As with the back button, PrevNode becomes the clicked node's parent, or is cleared
            // when that parent is not found. CurrentNode is set afterwards so the rebuild sees the
            // new PrevNode.
            if (!viewModel.SetPrevNode(viewModel.Nodes, node.parent_id ?? 0))
            {
                viewModel.PrevNode = null;
            }
            viewModel.CurrentNode = node;
        }

        /// <summary>
        /// The templates of a leaf category, in the order of its catalog ids.
        /// </summary>
        private List<RequestCatalog> GetTemplates(RequestCatalogTag node)
        {
            var result = new List<RequestCatalog>();
            // Categories that have children, or no catalog ids, give an empty list.
            if ((node.nodes == null || node.nodes.Count == 0) && node.request_catalog_id != null)
            {
                foreach (var id in node.request_catalog_id)
                {
                    // Templates follow the id order: ids [7, 3] give template 7, then 3. An id
                    // with no loaded template adds nothing.
                    result.AddRange(viewModel.Templates.Where(t => t.id == id));
                }
            }
            return result;
        }

        private async void OpenTemplate(RequestCatalog template)
        {
            // Called with the current customer, 0, and the template id. A null result leaves the
            // view as it is.
            var request = await requestService.Create(viewModel.CustomerId, 0, template.id);
            if (request != null)
            {
                CreateRequest?.Invoke(this, request);
            }
        }

        private static Panel CreateCategoryTile(RequestCatalogTag tag)
        {
            // A missing or unknown colour class falls back to the highlight colour.
            Color color = PrilatixColors.HighlightColor;
            if (tag.color_class != null && ColorHelper.BackgroundColors.TryGetValue(tag.color_class, out var c))
            {
                color = c;
            }
            // Dark text and icon on a light tile, light ones on a dark tile.
            bool black = color.Rb * 0.299 + color.Gb * 0.587 + color.Bb * 0.114 > 186;
            // Weighted brightness above 186 selects black text. For example, white (255, 255, 255)
            // scores 255 and gets black, while pure blue (0, 0, 255) scores about 29 and gets
            // white.
            var textColor = black ? Colors.Black : Colors.White;

            var layout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center,
                Spacing = 10
            };
            // The icon variant matches the text colour. It is a Base64-encoded image that is
            // decoded here.
            var icon = black ? tag.icon_black : tag.icon_white;
            if (!string.IsNullOrEmpty(icon))
            {
                // If decoding or loading the image fails, the tile is built without an icon and
                // still shows its texts.
                try
                {
                    layout.Items.Add(new ImageView { Image = new Bitmap(Convert.FromBase64String(icon)) });
                }
                catch
                {
                }
            }
            // The name and the short description fill the width left beside the icon and wrap by
            // word.
            layout.Items.Add(new StackLayoutItem(new StackLayout
            {
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new Label { Font = FormHelper.PoppinsSemiBold, TextColor = textColor, Wrap = WrapMode.Word, Text = tag.name },
                    new Label { Font = FormHelper.PoppinsRegular8, TextColor = textColor, Wrap = WrapMode.Word, Text = tag.desc_short }
                }
            }, true));

            // The long description appears only as a tooltip.
            return new Panel
            {
                Style = "CatalogTile1",
                BackgroundColor = color,
                Size = new Size(TileWidth, TileHeight),
                Padding = new Padding(10, 5),
                Cursor = Cursors.Pointer,
                ToolTip = tag.desc_long,
                Content = layout
            };
        }

        /// <summary>
        /// Template tiles use the default background, unlike the coloured category tiles, and show
        /// only the template's name.
        /// </summary>
        private static Panel CreateTemplateTile(RequestCatalog template)
        {
            return new Panel
            {
                Style = "CatalogTile2",
                BackgroundColor = PrilatixColors.DefaultBackground,
                Size = new Size(TileWidth, TileHeight),
                Padding = new Padding(10, 5),
                Cursor = Cursors.Pointer,
                ToolTip = template.name,
                Content = new Label
                {
                    Font = FormHelper.PoppinsRegular,
                    TextColor = PrilatixColors.DefaultForeground,
                    VerticalAlignment = VerticalAlignment.Center,
                    Wrap = WrapMode.Word,
                    Text = template.name
                }
            };
        }
    }
}
