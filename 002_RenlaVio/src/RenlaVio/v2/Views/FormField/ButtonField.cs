/*
 * Shows a clickable rounded image button whose click runs the Action held in Data. InitControls
 * builds or reuses a grid panel with a styled left panel and the button on the right. It can wrap
 * the panel in a fixed-size ButtonLayout that shifts it sideways, and it binds visibility, text
 * and enabled state to this field. The Add extension calls Init, then places either the wrapper or
 * the bare grid panel into a DynamicLayout. It picks the wrapper width from the layout's Tag and
 * opens or closes the row as asked.
 */
using System;
using System.Linq;

using System.Runtime.CompilerServices;


using Eto.Forms;
using Eto.Drawing;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;

namespace RenlaVio.v2.Views.FormField
{
    public class ButtonField : FieldBase
    {

        private Size imageSize = new Size(14, 14);

        ButtonLayout btnLayout;
        public ButtonLayout BtnLayout { get { return btnLayout; } }

        RenlaVio.Controls.RoundedImageButton button;
        GridPanel gridPanel;
        /// <summary>
        /// Exposes the grid panel that holds both the spacer panel and the button, not the button
        /// control itself.
        /// </summary>
        public GridPanel Button { get { return gridPanel; } }

        /// <summary>
        /// When true, InitControls wraps the grid panel in a ButtonLayout and Add places that
        /// wrapper; when false, Add places the grid panel directly.
        /// </summary>
        public bool UsePixelLayout { get; set; } = true;

        public Image Icon { get; set; }

        protected override Control FormControl { get { return null; } }

        /// <summary>
        /// Init all the controls that will be needed to set, but do not add them yet to a form (layout)
        /// </summary>
        protected override void InitControls()
        {
            // 1. Try and use a cached set of controls
            Control[] cachedControls;
            // The cached array order is fixed as built below: wrapper layout, button, grid panel.
            // The wrapper slot can be null, which is why it is accessed with null-conditional
            // calls.
            if (Cache != null && Cache.TryGetValue(Key, out cachedControls))
            {
                btnLayout = cachedControls[0] as ButtonLayout;
                button = cachedControls[1] as RenlaVio.Controls.RoundedImageButton;
                gridPanel = cachedControls[2] as GridPanel;
                // Click handlers are cleared before this field's handler is attached, so a reused
                // button runs only this field's Action and not the previous owner's.
                button.RemoveClickedEvents();
                button.Clicked += Button_Clicked;
                btnLayout?.Unbind();
                button.Unbind();
                gridPanel?.Unbind();
                Controls = cachedControls;
            }
            else
            {
                Panel panel1 = new Panel() { Style = "DropDownPanel", BackgroundColor = PrilatixColors.DefaultBackground };
                panel1.Margin(2, 2, 2, 2);

                gridPanel = new GridPanel() { };
                RenlaVio.Controls.RoundedImageButton end = new RenlaVio.Controls.RoundedImageButton(3, false) { TextColor = TextColor, Padding = new Padding(10, 4), Cursor = Cursors.Pointer, Image = Icon };
                end.ImageView.Size = imageSize;
                end.Clicked += Button_Clicked;

                gridPanel.Panel1 = panel1;
                gridPanel.Panel2 = end;

                if (UsePixelLayout)
                {
                    btnLayout = new ButtonLayout(gridPanel) { Width = 400,Height = 35, Style = "BottomMargin5"};
                }

                // The stored order must match the indexes read in the cached branch above.
                Controls = new Control[] { btnLayout, end, gridPanel };

                button = end;
            }

            btnLayout?.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);
            gridPanel.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);
            button.Bind(c => c.Text, this, m => m.ViewTitle, DualBindingMode.OneWay);
            button.Bind(c => c.Enabled, this, m => m.Enabled, DualBindingMode.OneWay);
        }

        /// <summary>
        /// Empty override: the base implementation is not called, so a change of Data triggers
        /// nothing here. The Action is only read at click time.
        /// </summary>
        protected override void OnDataChanged()
        {
        }

        /// <summary>
        /// Runs Data only when it is an Action; any other value, or null, makes the click do
        /// nothing.
        /// </summary>
        private void Button_Clicked(object sender, EventArgs e)
        {
            (Data as Action)?.Invoke();
        }

        public class ButtonLayout : PixelLayout
        {
            const int Leftpadding = 10;

            public Control Button { get; private set; }
            
            public ButtonLayout(Control btn)
            {
                Button = btn;
                base.Add(Button, 0, 0);
            }

            protected override void OnSizeChanged(EventArgs e)
            {
                base.OnSizeChanged(e);
                // After each resize, the wrapped control is moved back to x = 160, y = 0 inside
                // the pixel layout.
                Move(Button, 160, 0);
            }
        }
    }

    static class ButtonFieldExtenions
    {
        public static void Add(this ButtonField formField, DynamicLayout layout, bool newRow = true, bool rowEnd = true, int numOfEmptyCols = 0)
        {
            formField.Init();

            // && binds tighter than ||, so each clause checks the control that matches the chosen
            // layout mode. If that control is already among the layout's Children, nothing is
            // added again.
            if (formField.UsePixelLayout == true && layout.Children.Contains(formField.BtnLayout) ||
                formField.UsePixelLayout == false && layout.Children.Contains(formField.Button))
                return;

            if (formField.UsePixelLayout == false)
            {
                layout.BeginVertical(new Padding(20, 5));
                layout.Add(formField.Button, true, false);
                layout.EndVertical();
            }
            else
            {
                try
                {
                    // Width comes from an int Tag: Tag 2 gives 400, and Tag 1 or 0 gives 300. A
                    // null or non-int Tag makes the unboxing cast throw, and the catch falls back
                    // to 300.
                    var tag = (int)layout.Tag;
                    formField.BtnLayout.Width = tag > 1 ? 400 : 300;
                }
                catch
                {
                    formField.BtnLayout.Width = 300;
                }

                // newRow opens a vertical and a horizontal section and rowEnd closes them. A
                // caller can therefore put several fields on one row by passing newRow true on the
                // first and rowEnd true on the last; the begin and end calls must pair up across
                // those calls.
                if (newRow)
                {
                    layout.BeginVertical();
                    layout.BeginHorizontal(true);
                }
                layout.AddCentered(formField.BtnLayout, null, null, false, false, true, true);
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
