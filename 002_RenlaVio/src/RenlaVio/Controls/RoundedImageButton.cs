/*
 * Clickable button made of an image and a label, laid out horizontally in a rounded StackLayout.
 * Mouse handlers give press and hover feedback. Pressing narrows the image, and releasing or
 * leaving restores its automatic width. Hovering swaps the label to a bolder font when
 * BoldHighlighted is set. Clicked is raised from mouse-up rather than from a separate click event.
 */
using System;
using Eto.Forms;
using Eto.Drawing;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;

namespace RenlaVio.Controls
{
    public class RoundedImageButton : StackLayout
    {
        public event EventHandler Clicked;

        private ImageView imageView;
        private Label label;
        public object Object { get; set; }
        private Panel imageBorder;
        public bool BoldHighlighted { get; set; } = true;
        public bool Disabled
        {
            get => !Enabled;
            // Enabled is changed through Application.Invoke so that this setter can be called from
            // a thread other than the UI thread.
            set
            {
                Eto.Forms.Application.Instance.Invoke(()=> {
                    Enabled = !value;
                });
            }
        }
        

        public string Text { get=>label.Text; set { label.Text = value; label.ToolTip = value; } }
        
        public Image Image { get => imageView.Image; set => imageView.Image = value; }

        public Color TextColor { get=> label.TextColor; set => label.TextColor = value; }
        public Panel ImageBorder { get => imageBorder; }
        public ImageView ImageView { get => imageView; }
        public Label Label { get => label; }

        public RoundedImageButton(int rounded = 5, bool onlyImage = false)
        {
            Orientation = Orientation.Horizontal;
            VerticalContentAlignment = VerticalAlignment.Stretch;
            Spacing = 5;
            this.Rounded(rounded);
            Tag = rounded;
            Padding = new Padding(0, 0, 10, 0);

            imageView = new ImageView();
            label = new Label()
            {
                Font = FormHelper.PoppinsRegular,
                Style = "RoundedImageButton"
            };
            imageBorder = new Panel() { Content = imageView, };

            // In image-only mode the image view is added directly and expands. The border panel
            // and the label are built but left out of the layout, so changes to Text or
            // ImageBorder are not shown.
            if (onlyImage)
            {
                Items.Add(new StackLayoutItem() { Control = imageView, Expand = true });
            }
            else
            {                
                imageBorder.Content = imageView;
                this.Items.Add(imageBorder);
                this.Items.Add(new StackLayoutItem() { Control = label, Expand = true });
            }

        }
        /// <summary>
        /// Detaches every handler in Clicked's invocation list, leaving the event with no
        /// subscribers.
        /// </summary>
        public void RemoveClickedEvents()
        {
            if (Clicked != null)
            {
                foreach (Delegate d in Clicked.GetInvocationList())
                {
                    this.Clicked -= d as EventHandler;
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            if (this.imageView.Image != null)
            {
                // Shrinks the image by 8 pixels as a press effect, never below 1; a 24-pixel-wide
                // image becomes 16, and a 5-pixel one becomes 1.
                int newWidth = Math.Max(1, this.imageView.Width - 8);
                this.imageView.Width = newWidth;
            }
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            if (this.BoldHighlighted)
            {
                // V2 uses the Poppins fonts, otherwise the SansPro ones; OnMouseLeave switches
                // back to the matching regular face.
                this.label.Font = PrilatixApplication.IsV2 ? FormHelper.PoppinsSemiBold : FormHelper.SansProBold;
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (this.BoldHighlighted)
            {
                this.label.Font = PrilatixApplication.IsV2 ? FormHelper.PoppinsRegular : FormHelper.SansProRegular;
            }
            if (this.imageView.Image != null)
            {
                // Width -1 returns the image to its automatic size, undoing the shrink from
                // OnMouseDown.
                this.imageView.Width = -1;
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Clicked fires on every mouse-up, before the image width is restored.
            this.Clicked?.Invoke(this, new System.EventArgs());

            if (this.imageView.Image != null)
            {
                this.imageView.Width = -1;
            }
        }
       
    }
}
