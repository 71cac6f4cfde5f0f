/*
 * Shows a boolean form field as a checkbox followed by its title label, inside a fixed-height
 * horizontal StackLayout. InitControls builds or reuses the label, checkbox and layout, then binds
 * visibility and enabled state, and keeps the checked value two-way in step with Data. Clicking
 * the title toggles the checkbox when the field is enabled. The Add extension calls Init and
 * places the stack layout in a DynamicLayout row, setting its width from the layout's Tag.
 */
using Eto.Forms;
using Eto.Drawing;
using RenlaVio.v2.IStyle;

namespace RenlaVio.v2.Views.FormField
{
    public class CheckField : FieldBase
    {

        CheckBox checkBox;
        public CheckBox CheckBox { get { return checkBox; } }

        StackLayout checkLayout;
        public StackLayout CheckLayout { get { return checkLayout; } }

        protected override Control FormControl { get { return checkBox; } }

        /// <summary>
        /// Init all the controls that will be needed to set, but do not add them yet to a form (layout)
        /// </summary>
        protected override void InitControls()
        {
            // 1. Try and use a cached set of controls
            Control[] cachedControls;
            // Cached order is title label, checkbox, stack layout, matching the array built below.
            // Each control is unbound and the checkbox is cleared, so no state from the previous
            // owner remains before the new bindings are made.
            if (Cache != null && Cache.TryGetValue(Key, out cachedControls))
            {
                titleLbl = cachedControls[0] as FormLabel;
                checkBox = cachedControls[1] as CheckBox;
                checkLayout = cachedControls[2] as StackLayout;
                titleLbl.Unbind();
                checkBox.Unbind();
                checkLayout.Unbind();
                checkBox.Checked = false;
                Controls = cachedControls;
            }
            else
            {
                titleLbl = CreateTitleLabel();
                // Width -1 leaves the label at its natural width inside the horizontal stack.
                titleLbl.Width = -1;
                titleLbl.FormFieldCheckBox();
                titleLbl.VerticalAlignment = VerticalAlignment.Center;
                titleLbl.Cursor = Cursors.Pointer;

                // Clicking the title toggles the checkbox, so the label acts as part of the check
                // target.
                titleLbl.MouseUp += TitleLbl_MouseUp;

                checkBox = new CheckBox() { TextColor = TextColor, Font = Font, BackgroundColor = Colors.Transparent, Cursor = Cursors.Pointer };

                checkLayout = new StackLayout()
                {
                    Orientation = Orientation.Horizontal,
                    Width = 400,
                    Spacing = 5,
                    Padding = new Padding(10, 0, 0, 00),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items = { new StackLayoutItem() { Control = checkBox, VerticalAlignment = VerticalAlignment.Center }, titleLbl },
                    Height = 35,
                    Visible = this.Visible,
                };

                Controls = new Control[] { titleLbl, checkBox, checkLayout };
            }

            checkLayout.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);
            titleLbl.Bind(c => c.Text, this, m => m.ViewTitle, DualBindingMode.TwoWay);
            titleLbl.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);
            checkBox.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);
            checkBox.Bind(c => c.Enabled, this, m => m.Enabled, DualBindingMode.OneWay);
            // TwoWay: ticking the box, either directly or through the title, writes the boolean
            // into Data.
            checkBox.Bind(c => c.Checked, this, m => m.Data, DualBindingMode.TwoWay);
        }

        private void TitleLbl_MouseUp(object sender, MouseEventArgs e)
        {
            // A disabled field ignores clicks on the title; the toggle reaches Data through the
            // Checked binding.
            if (Enabled)
                checkBox.Checked = !checkBox.Checked;
        }
    }

    static class CheckFieldExtenions
    {
        public static void Add(this CheckField formField, DynamicLayout layout, bool newRow = true, bool rowEnd = true, int numOfEmptyCols = 0)
        {
            formField.Init();

            // Adds only when the stack layout's parent is not already this layout, so repeated
            // calls do not place it twice.
            if (formField.CheckLayout.Parent != layout)
            {
                if (newRow)
                {
                    layout.BeginVertical();
                    layout.BeginHorizontal(true);
                }

                layout.AddCentered(formField.CheckLayout, null, null, false, false, false, true);


                int tag;
                try
                {
                    // A Tag above 1 gives width 400, and anything else gives 300. A null or
                    // non-int Tag throws on the cast, and the catch uses 300. The width is set
                    // after the control has been added.
                    tag = (int)layout.Tag;
                    formField.CheckLayout.Width = tag > 1 ? 400 : 300;
                }
                catch
                {
                    formField.CheckLayout.Width = 300;
                }

                // Closes the row opened by a call with newRow. Pass rowEnd false to keep adding
                // fields to the same horizontal row.
                if (rowEnd)
                {
                    formField.FillEmptyCols(layout, numOfEmptyCols);
                    layout.EndHorizontal();
                    layout.EndVertical();
                }
            }
        }
    }


}
