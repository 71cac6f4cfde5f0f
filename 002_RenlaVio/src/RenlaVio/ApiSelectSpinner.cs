/*
 * A horizontal loading indicator made of a spinner and a "Loading" label, padded 10 on the left
 * and right and 1 on the top and bottom.
 */
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    public class ApiSelectSpinner: StackLayout
    {
        private Label label = new Label()
        {
            Text = "Loading",
        };
        private Spinner spinner = new Spinner();
        public ApiSelectSpinner()
        {
            Orientation = Orientation.Horizontal;
            Padding = new Padding(10, 1);
            Spacing = 10;
            // The spinner keeps its natural width and only the label takes up the extra space, so
            // the spinner stays at the left edge.
            Items.Add(new StackLayoutItem()
            {
                Control = spinner,
                Expand = false,
            });
            Items.Add(new StackLayoutItem()
            {
                 Control = label,
                 Expand = true,
            });
        }
    }
}
