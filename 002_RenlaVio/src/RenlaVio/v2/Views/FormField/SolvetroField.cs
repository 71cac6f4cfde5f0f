/*
 * A single-line text field with a send button beside it; a click appends the field's current Data
 * text as one line to solvetro_codes.txt under the user's application-data folder. InitControls
 * either reuses a cached control array for Key (label, text box, button, layout), first dropping
 * the bindings and click handlers left from its last use, or builds new controls. It then binds
 * them to this field's title, visibility, enabled state, data and focus. The Add extension puts
 * the title and the horizontal layout into a DynamicLayout row and sets the layout's width from
 * the column count stored in the layout's Tag.
 */
using Prilatix;
using RenlaVio.v2.IStyle;
using RenlaVio.Controls;
using RenlaVio.v2.Controls;
using System;
using System.IO;
using Eto.Drawing;
using Eto.Forms;
using TextBox = RenlaVio.v2.Controls.TextBox;

namespace RenlaVio.v2.Views.FormField
{
    public class SolvetroField : TextField
    {
        /// <summary>
        /// Pixel gap between the text box and the send button inside the horizontal layout.
        /// </summary>
        private const int spacing = 5;
        private StackLayout layout;
        /// <summary>
        /// Records only the bindings this field makes on the layout, so reuse can remove exactly
        /// those and leave any other layout bindings alone.
        /// </summary>
        BindingCollection _tempBindings = new BindingCollection();
        private RoundedImageButton sendButton;
        /// <summary>
        /// Applied to the button's ImageView after the button is built, giving a 14x14 arrow icon.
        /// </summary>
        Size imageSize = new Size(14, 14);
        public StackLayout Layout => layout;
        public BindingCollection TempBindings => _tempBindings;

        protected override void InitControls()
        {
            // The cached array is read by index, so its order must match the array built in the
            // else branch: label, text box, button, layout.
            if (Cache != null && Cache.TryGetValue(Key, out Control[] array))
            {
                titleLbl = array[0] as FormLabel;
                textBox = array[1] as TextBox;
                sendButton = array[2] as RoundedImageButton;
                layout = array[3] as StackLayout;

                titleLbl.Unbind();
                // Clears the layout bindings held by this field from the layout's Bindings.
                foreach(var b in TempBindings)
                {
                    b.Unbind();
                    layout.Bindings.Remove(b);
                }
                TempBindings.Clear();

                // Clearing the button's click handlers before attaching this one keeps a reused
                // button from also running handlers added by an earlier use. Otherwise one click
                // could append the same code more than once.
                sendButton.RemoveClickedEvents();
                sendButton.Clicked += Button_Clicked;
                //unbind related data
                
                foreach (IBinding item in textBox.TempBindings)
                {
                    item.Unbind();
                    textBox.Bindings.Remove(item);
                }
                textBox.TempBindings.Clear();
                //fallback to defaults
                textBox.Text = "";
                // The cached array itself becomes Controls again, so its order is kept for the
                // next reuse.
                Controls = array;
            }
            else
            {
                titleLbl = CreateTitleLabel();

                textBox = new TextBox
                {
                    TextColor = TextColor,
                    Font = Font,
                    BackgroundColor = BackgroundColor,
                    EnabledBackgroudnColor = FocusedBackgroundColor,
                    DisabledBackgroundColor = BackgroundColor,
                    Mode = Mode,
                    Height = 35,
                };

                sendButton = new RoundedImageButton(3, false)
                {
                    Text = Language.Translate("req_discussion_send"),
                    Width = 90,
                    TextColor = TextColor,
                    BackgroundColor = PrilatixColors.DefaultBackground,
                    Padding = new Padding(5, 3),
                    Cursor = Cursors.Pointer,
                    Style = "DropDownPanel",
                    Image = ResourcesManager.GetImage("ico-arrow-right2")
                };
                sendButton.ImageView.Size = imageSize;
                sendButton.Clicked += Button_Clicked;

                // The text box item has Expand set, so it takes whatever width is left beside the
                // 90-wide button and the 5-pixel spacing.
                layout = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Padding = new Padding(0, 0, 3, 0),
                    Width = 250,
                    Height = 35,
                    Spacing = spacing,
                    Items =
                    {
                        new StackLayoutItem { Control = textBox, Expand = true },
                        sendButton
                    },
                    Visible = Visible
                };
                layout.Margin(0, 0, 0, 10);
                // This index order is what the cache branch relies on when it reads array[0] to
                // array[3].
                Controls = new Control[] { titleLbl, textBox, sendButton, layout };

            }

            // The title label's bindings are not recorded. On reuse they are removed through
            // titleLbl.Unbind() instead.
            titleLbl.Bind(c => c.Text, this, m => m.ViewTitle, DualBindingMode.TwoWay);
            titleLbl.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);
            // Layout bindings go into TempBindings so the next InitControls on a cached layout can
            // unbind them and remove them from layout.Bindings.
            TempBindings.Add(layout.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay));
            TempBindings.Add(layout.Bind(c => c.Enabled, this, m => m.Enabled, DualBindingMode.OneWay));
            
            
            // The placeholder and the title label both follow ViewTitle, so an empty box shows the
            // field's title.
            textBox.TempBindings.Add(textBox.Bind(c => c.Placeholder, this, m => m.ViewTitle, DualBindingMode.TwoWay));
            textBox.TempBindings.Add(textBox.Bind(c => c.Text, this, m => m.Data, DualBindingMode.TwoWay));
            // OneWayToSource only pushes the box's focus state into the field; the field never
            // sets the box's focus.
            textBox.TempBindings.Add(textBox.Bind(c => c.ValueHasFocus, this, m => m.ValueHasFocus, DualBindingMode.OneWayToSource));
        }

        private void Button_Clicked(object sender, EventArgs e)
        {
            // Data may be null or not a string. A null Data, or one that renders as empty, writes
            // nothing.
            string solvetroCode = Data?.ToString();
            if (!string.IsNullOrEmpty(solvetroCode))
            {
                var appfolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PRILATIX Desktop client");
                var f = Path.Combine(appfolder, "solvetro_codes.txt");
                
                // Each click appends one line ending in CR LF, and AppendAllText creates the file
                // if it is not there yet. Clicking twice with the same code writes it twice.
                File.AppendAllText(f, solvetroCode + "\r\n");
            }

        }
    }

    static class SolvetroFieldExtenions
    {
        /// <summary>
        /// Add does nothing if the title label is already a child of this layout. newRow starts a
        /// new vertical section, and rowEnd closes it. With rowEnd false the row stays open, so the
        /// next field's Add with newRow false can continue it.
        /// </summary>
        public static void Add(this SolvetroField formField, Eto.Forms.DynamicLayout layout, bool newRow = true, bool rowEnd = true, int numOfEmptyCols = 0)
        {
            formField.Init();
            if (formField.TitleLbl.Parent != layout)
            {
                if (newRow)
                {
                    // Any exception from padding and closing a row that may still be open is
                    // discarded, so the new vertical section is begun either way.
                    try
                    {
                        layout.AddSpace();
                        layout.EndHorizontal();
                    }
                    catch { }
                    layout.BeginVertical();
                    layout.BeginHorizontal(true);
                }
                layout.AddCentered(formField.TitleLbl);
                layout.AddCentered(formField.Layout, xscale: true);
                // A Tag that is an int greater than 1 (multiple columns) gives the layout a width
                // of 250. A Tag of 1 or less, or a Tag that is not an int, gives 150.
                if (layout.Tag is int numberOfColumns)
                {
                    if (numberOfColumns > 1)
                    {
                        formField.Layout.Width = 250;
                    }
                    else
                    {
                        formField.Layout.Width = 150;
                    }
                }
                else
                {
                    formField.Layout.Width = 150;
                }
                if (rowEnd)
                {
                    // FillEmptyCols runs before the row is closed, so any placeholder columns end
                    // up in this row.
                    formField.FillEmptyCols(layout, numOfEmptyCols);
                    layout.EndHorizontal();
                    layout.EndVertical();
                }
            }
        }
    }
    
}
