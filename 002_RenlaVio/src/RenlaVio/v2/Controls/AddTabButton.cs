/*
 * Panel that shows a plus icon with 5 px padding in the rounded style, and that is lit with the
 * tab highlight color while the pointer is over it.
 */
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Controls
{
    public class AddTabButton : Panel
    {
        private ImageView addButton;

        public AddTabButton()
        {
            InitLayout();
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            this.BackgroundColor = PrilatixColors.TabItemHighlight;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            // The background is reset to transparent before the base handler runs, so anything
            // reacting to the leave event already sees the un-highlighted state.
            this.BackgroundColor = Colors.Transparent;
            base.OnMouseLeave(e);
        }

        private void InitLayout()
        {
            Padding = 5;
            this.Style = "rounded";
            addButton = new ImageView { Image = ResourcesManager.GetImage("ico-plus") };

            Content = addButton;
        }
    }
}
