/*
 * Shows a CmdbCi as a compact row holding an "id: name" label and a link image that opens the CI.
 * Like ContactListRow, it builds its own border and content pair instead of using BaseListRow. The
 * image's click handler is attached in OnLoad and removed in OnUnLoad.
 */
using Prilatix;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Services;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Views.ListRow
{
    public class PlaceListRow : GridPanel
    {
        /// <summary>
        /// Loaded once and shared by every PlaceListRow instance.
        /// </summary>
        private static Image linkMore = ResourcesManager.GetImage("link-more");
        private Panel border;
        private readonly ICmdbService cmdbService;
        private ImageView imageView;
        private CmdbCi item;
        private Label label;
        private StackLayout layout;
        private readonly Services.INavigationService navigationService;
        
        
        public PlaceListRow()
        {
            navigationService = new Services.NavigationService();
            cmdbService = new CmdbService();
            InitLayout();
        }

        /// <summary>
        /// For id 42 the label reads "42: " followed by the name. item is stored after the text and
        /// stays null until the first call, so a click before that does nothing.
        /// </summary>
        public void LoadData(CmdbCi item)
        {
            this.label.Text = item.id + ": " + item.name;
            
            this.item = item;
        }


        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            imageView.MouseUp += this.ImageView_MouseUp;
        }

        protected override void OnUnLoad(System.EventArgs e)
        {
            imageView.MouseUp -= this.ImageView_MouseUp;
            base.OnUnLoad(e);
        }

        /// <summary>
        /// Fetches the CI again by id, reloads it through CmdbService and always opens it modally,
        /// whereas ItemListRow1 rows follow col.OpenModal.
        /// </summary>
        private async void ImageView_MouseUp(object sender, MouseEventArgs e)
        {
            if (this.item != null)
            {
                var ci = PrilatixRepository.GetItem<CmdbCi>(this.item.id);
                ci = await cmdbService.ReloadFromLocalDB(ci);
                await this.navigationService.OpenObject(ci, true);
            }
        }

        private void InitLayout()
        {
            this.border = new Panel
            {
                BackgroundColor = PrilatixColors.DefaultBackground,
                Style = "BaseListRow"
            };

            this.border.Margin(2, 2, 2, 2);
            // A plain Label is used here, where ContactListRow uses a read-only TextBox.
            this.label = new Label
            {
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.DefaultForeground
            };
            imageView = new ImageView()
            {
                Image = linkMore,
                Cursor = Cursors.Pointer
            };

            // The label expands to fill the row, while the image keeps its own size at the right;
            // both are centred vertically.
            this.layout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Padding(10, 5),
                Items =
                {
                    new StackLayoutItem
                    {
                        Control = label,
                        Expand = true
                    },
                    imageView
                }
            };

            layout.Margin(2, 2, 2, 2);

            // border goes to Panel1 and the content to Panel2, the same pairing BaseListRow uses.
            this.Panel1 = border;
            this.Panel2 = layout;
        }
    }
}
