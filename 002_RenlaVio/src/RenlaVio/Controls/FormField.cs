/*
 * Horizontal row that shows an image beside a label, with the label expanding to fill the spare
 * width. Image, Text and TextColor read and write the inner ImageView and Label directly.
 */
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.Controls
{
    public class FormField : StackLayout
    {
        private ImageView imageView;
        private Label label;

        public Image Image
        {
            get
            {
                return imageView.Image;
            }
            set
            {
                imageView.Image = value;
            }
        }
        public string Text
        {
            get => label.Text;

            set
            {
                label.Text = value;
                // The tooltip is kept equal to the text, so setting Text updates both.
                label.ToolTip = value;
                
            }
        }

        public Color TextColor
        {
            get => label.TextColor;
            set
            {
                label.TextColor = value;
            }
            
        }

        public FormField()
        {
            Orientation = Orientation.Horizontal;
            // Bottom alignment lines the image and label up at their lower edges, while the
            // label's own text is aligned to its top.
            VerticalContentAlignment = VerticalAlignment.Bottom;
            Spacing = 5;
            Padding = 10;
            imageView = new ImageView();
            label = new Label()
            {
                Font = FormHelper.VerdanaFont9,
                Style = "RoundedImageButton",
                VerticalAlignment = VerticalAlignment.Top
            };
            Items.Add(imageView);
            Items.Add(new StackLayoutItem
            {
                Control = label,
                Expand = true
            });
        }
    }
}
