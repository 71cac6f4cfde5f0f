/*
 * Shows a Contact as a row made of a read-only text box, holding the contact's id, name and
 * contact values, and a link image on the right that opens the contact. The class does not derive
 * from BaseListRow; its own InitLayout builds the same pairing of a border in Panel1 and content
 * in Panel2. The image's click handler is attached in OnLoad and detached in OnUnLoad.
 */
using Prilatix;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Services;
using Eto.Drawing;
using Eto.Forms;
using TextBox = Eto.Forms.TextBox;

namespace RenlaVio.v2.Views.ListRow
{
    public class ContactListRow : GridPanel
    {
        /// <summary>
        /// Loaded once and shared by every ContactListRow instance.
        /// </summary>
        private static Image linkMore = ResourcesManager.GetImage("link-more");
        
        private Panel border;
        private readonly IContactService contactService;
        private ImageView imageView;
        private Contact item;
        private TextBox label;
        private StackLayout layout;
        private readonly Services.INavigationService navigationService;
        
        
        
        
        public ContactListRow()
        {
            navigationService = new Services.NavigationService();
            contactService = new ContactService();
            InitLayout();
        }

        /// <summary>
        /// Builds the text as "id: fullname", then adds one line for each non-empty value, with its
        /// note in brackets when there is one. For example, id 7 with values "555" (note "desk")
        /// and "" gives the first line plus "\n555 (desk)". ContactValues must be non-null because
        /// it is enumerated directly.
        /// </summary>
        public void LoadData(Contact item)
        {
            this.label.Text = item.id + ": " + item.fullname;
            
            foreach (var cv in item.ContactValues)
            {
                if (!string.IsNullOrEmpty(cv.value))
                {
                    this.label.Text += "\n" + cv.value;
                    if (!string.IsNullOrEmpty(cv.note))
                    {
                        this.label.Text += " (" + cv.note + ")";
                    }
                }
            }
            
            // item is set after the text and stays null until the first call, and while it is null
            // the click handler does nothing.
            this.item = item;
        }


        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            // Subscribing here and removing the handler in OnUnLoad keeps one handler per load, so
            // a row that is loaded again does not open the contact twice.
            imageView.MouseUp += this.ImageView_MouseUp;
        }

        protected override void OnUnLoad(System.EventArgs e)
        {
            imageView.MouseUp -= this.ImageView_MouseUp;
            base.OnUnLoad(e);
        }

        /// <summary>
        /// Fetches the contact again by id and reloads it before opening it; contacts always open
        /// modally here.
        /// </summary>
        private async void ImageView_MouseUp(object sender, MouseEventArgs e)
        {
            if (this.item != null)
            {
                var req = PrilatixRepository.GetItem<Contact>(this.item.id);
                req = await contactService.ReloadFromLocalDB(req);
                await this.navigationService.OpenObject(req, true);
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
            this.label = new TextBox
            {
                Font = FormHelper.PoppinsRegular,
                TextColor = PrilatixColors.DefaultForeground,
                ReadOnly = true
            };

            this.label.SetPlainEditableStyle();
            
            imageView = new ImageView()
            {
                Image = linkMore,
                Cursor = Cursors.Pointer
            };

            // The label takes all spare width, which pushes the image to the right edge.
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

            this.Panel1 = border;
            this.Panel2 = layout;
        }
    }
}
