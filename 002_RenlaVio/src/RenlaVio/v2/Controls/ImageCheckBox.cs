/*
 * An image view that acts as a check box. Checked holds the state and swaps between the two images
 * given to the constructor. A mouse release on an enabled control flips the state through the same
 * setter, so CheckedChanged fires for clicks and for changes made in code alike.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// Check box drawn as an image: one image while checked, the other while not; a click
    /// toggles it.
    /// </summary>
    public class ImageCheckBox : ImageView
    {
        private readonly Image checkedImage;
        private readonly Image uncheckedImage;
        private bool _checked;

        public event EventHandler<bool> CheckedChanged;

        public bool Checked
        {
            get => _checked;
            set
            {
                // Setting the value it already has neither swaps the image nor raises
                // CheckedChanged.
                if (_checked != value)
                {
                    _checked = value;
                    Image = value ? checkedImage : uncheckedImage;
                    CheckedChanged?.Invoke(this, value);
                }
            }
        }

        public ImageCheckBox(Image checkedImage, Image uncheckedImage)
        {
            this.checkedImage = checkedImage;
            this.uncheckedImage = uncheckedImage;
            Image = uncheckedImage;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (Enabled)
            {
                Checked = !Checked;
            }
        }
    }
}
