/*
 * Adds an update-channel dropdown to a text form field, in a horizontal row beside the text box.
 * InitControls either reuses four cached controls stored under Key, stripping their previous
 * bindings, or creates them. It then binds all of them to this field. The Add extension places the
 * title and the row into a DynamicLayout, opening and closing rows as requested and choosing the
 * row width from the layout's Tag.
 */
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using TextBox = RenlaVio.v2.Controls.TextBox;

namespace RenlaVio.v2.Views.FormField
{
    public class VersionChannelField : TextField
    {
        /// <summary>
        /// Gap between the text box and the dropdown inside the row.
        /// </summary>
        private const int spacing = 5;
        private StackLayout layout;
        private UpdateChannelView updateDropDown;
        private Size imageSize = new Size(14, 14);

        public StackLayout Layout { get => layout; }

        protected override void InitControls()
        {
            // The cached array must keep the order built below: title, text box, dropdown, layout.
            if (Cache != null && Cache.TryGetValue(Key, out Control[] controls))
            {
                this.titleLbl = controls[0] as FormLabel;
                this.textBox = controls[1] as TextBox;
                this.updateDropDown = controls[2] as UpdateChannelView;
                this.layout = controls[3] as StackLayout;

                // unbind immediately on request
                this.titleLbl.Unbind();
                // Old bindings are removed first so the reused controls do not stay tied to the
                // field that used them before.
                this.layout.Unbind();
                foreach (var item in textBox.TempBindings)
                {
                    item.Unbind();
                    textBox.Bindings.Remove(item);
                }
                this.textBox.TempBindings.Clear();
                // Blanked so the previous field's value is not shown until the Data binding below
                // supplies this one.
                this.textBox.Text = "";

                Controls = controls;
            }
            else
            {
                // Controls
                titleLbl = CreateTitleLabel(true);
                //dropdown need width to calcualte arrow position
                textBox = new TextBox() { TextColor = TextColor, Font = Font, BackgroundColor = BackgroundColor, EnabledBackgroudnColor = FocusedBackgroundColor, DisabledBackgroundColor = BackgroundColor, Mode = Mode, Height = 35 };
                updateDropDown = new UpdateChannelView() { Width = 70, Height = 35, Visible = true };
                // The text box expands to fill the row, while the dropdown keeps a fixed width of
                // 70.
                layout = new StackLayout() { Orientation = Orientation.Horizontal, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Padding(0, 0, 3, 0), Width = 250, Height = 35, Spacing = spacing, Items = { new StackLayoutItem(textBox, true), updateDropDown }, Visible = Visible };
                layout.Margin(0, 0, 0, 10);
                Controls = new Control[] { titleLbl, textBox, updateDropDown, layout };
            }
            // binding
            titleLbl.Bind(c => c.Text, this, m => m.ViewTitle);
            titleLbl.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);
            layout.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);
            // Text box bindings are tracked in TempBindings so a later reuse from the cache can
            // remove exactly these; title and layout bindings are removed with Unbind instead.
            textBox.TempBindings.Add(textBox.Bind(c => c.Enabled, this, m => m.Enabled));
            textBox.TempBindings.Add(textBox.Bind(c => c.Placeholder, this, m => m.ViewTitle));
            textBox.TempBindings.Add(textBox.Bind(c => c.Text, this, m => m.Data));
            textBox.TempBindings.Add(textBox.Bind(c => c.ValueHasFocus, this, m => m.ValueHasFocus, mode: DualBindingMode.OneWayToSource));
        }
    }
    static class VersionChannelFieldExtenions
    {
        public static void Add(this VersionChannelField formField, DynamicLayout layout, bool newRow = true, bool rowEnd = true, int numOfEmptyCols = 0)
        {
            formField.Init(-1);
            /// if field has already added to layout before, bypass the add method
            if (formField.TitleLbl.Parent != layout)
            {
                // create a new row if required
                if (newRow)
                {
                    // Any exception from adding space or ending the previous horizontal group is
                    // swallowed, and a new vertical and horizontal group is begun regardless.
                    try
                    {
                        layout.AddSpace(false, false);
                        layout.EndHorizontal();
                    }
                    catch { }
                    layout.BeginVertical();
                    layout.BeginHorizontal(true);
                }
                // attach title label
                layout.AddCentered(formField.TitleLbl, null, null, false, false, false, false);
                // attach content
                // AddCentered is always correct
                layout.AddCentered(formField.Layout, null, null, false, false, false, true);
                // A Tag that is an int greater than 1 gives width 250; for example, Tag 2 gives
                // 250, while Tag 1 or a non-int Tag gives 150. This overrides the 250 set when the
                // layout was created.
                if (layout.Tag is Int32 tempTag && tempTag > 1)
                {
                    formField.Layout.Width = 250;
                }
                else
                {
                    formField.Layout.Width = 150;
                }

                // Empty columns are filled before the row is closed; with rowEnd false the row
                // stays open for the next field.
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
