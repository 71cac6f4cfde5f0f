/*
 * Edits the contact values of one type, held in a List<ContactValue> in Data. Each entry whose
 * type equals Type and whose status is not "D" gets a row with value and note boxes bound two-way,
 * plus a delete icon. The add icon appends a new entry with status "A" to the same list, adds its
 * row and calls OnDataChanged. The delete icon marks the entry "D" and detaches its row, leaving
 * the entry in the list. InitControls reuses or builds the five controls, binds them to the field
 * and rebuilds the rows through Populate. The extension Add puts the title block and the row block
 * side by side in a DynamicLayout row.
 */
using RenlaVio.v2.Controls;
using Eto.Drawing;
using Eto.Forms;
using TextBox = Eto.Forms.TextBox;
using System;
using System.Collections.Generic;
using Prilatix;
using static RenlaVio.v2.IStyle.TextControlStyleExtenstions;
using RenlaVio.v2.IStyle;

namespace RenlaVio.v2.Views.FormField
{
    public class ContactValuesField : FieldBase
    {
        const int addCornerRadius = 5;

        private Panel addBorder;
        private ImageView addIcon;
        /// <summary>
        /// With the 32×32 button below, 8 of padding on each side leaves a 16×16 area for the icon.
        /// </summary>
        private Padding addBtnIconPadding = new Padding(8);
        private StackLayout layout;
        private Size addSize = new Size(32, 32);
        private StackLayout titleLayout;

        public Panel AddBtn { get { return addBorder; } }

        public StackLayout Layout { get { return layout; } }

        public StackLayout TitleLayout { get { return titleLayout; } }

        public string Type { get; set; }

        protected override Control FormControl { get { return layout; } }

        public ContactValuesField()
        {
        }

        /// <summary>
        /// Only the add button handler is removed here; each row removes its own handlers when it
        /// unloads.
        /// </summary>
        public override void Dispose()
        {
            addBorder.MouseUp -= AddBorder_MouseUp;
            base.Dispose();
        }

        protected override void InitControls()
        {
            // Cached controls come in the order icon, add button, title label, title layout,
            // layout, which matches the array stored in Controls in the other branch.
            if (Cache != null && Cache.TryGetValue(Key, out var controls))
            {
                addIcon = controls[0] as ImageView;
                addBorder = controls[1] as Panel;
                titleLbl = controls[2] as FormLabel;
                titleLayout = controls[3] as StackLayout;
                layout = controls[4] as StackLayout;
                layout?.Unbind();
                addBorder?.Unbind();
                addIcon?.Unbind();
                titleLbl?.Unbind();
                titleLayout?.Unbind();
                Controls = controls;
                // Dispose takes this handler off, so it is added again for each field that takes
                // over the cached button.
                if (addBorder != null)
                    addBorder.MouseUp += AddBorder_MouseUp;
            }
            else
            {
                titleLbl = CreateTitleLabel(true);
                // Setting -1 lets the label size itself to its text instead of using a fixed width
                // and height.
                titleLbl.Width = -1;
                titleLbl.Height = -1;

                addIcon = new ImageView { Image = ResourcesManager.GetImage("ico-plus") };

                addBorder = new Panel
                {
                    Content = addIcon,
                    Size = addSize,
                    BackgroundColor = PrilatixColors.ButtonBackground1,
                    Cursor = Cursors.Pointer,
                    Padding = addBtnIconPadding,
                };
                addBorder.Rounded(addCornerRadius);

                // The title label stretches across the 150 width and the add button sits after it;
                // the extension Add places this block in its own cell, before the rows.
                titleLayout = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    VerticalContentAlignment = VerticalAlignment.Top,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Width = 150,
                    Padding = new Padding(0, 0, 5, 0),
                    Items =
                    {
                    new StackLayoutItem{Control=titleLbl,Expand=true},
                    addBorder
                    }
                };

                // Rows are added by Populate and by the add handler; MinimumSize keeps the block
                // 35 high when it has no rows.
                layout = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Width = 250,
                    BackgroundColor = BackgroundColor,
                    Padding = ControlBoxUtils.DefaultPadding,
                    MinimumSize = new Size(250, 35)
                };

                layout.Margin(0, 0, 0, 5);
                layout.Rounded(5);
                

                addBorder.MouseUp += AddBorder_MouseUp;

                Controls = new Control[] { addIcon, addBorder, titleLbl, titleLayout, layout };
            }

            // The add button answers only the field that set it up last; a field whose controls
            // were taken over from the cache keeps its handler but no longer adds rows.
            addBorder.Tag = this;
            titleLbl.Bind(c => c.Text, this, m => m.ViewTitle, DualBindingMode.OneWay);
            titleLayout.Bind(c => c.Visible, this, m => m.Visible);
            layout.Bind(c => c.Enabled, this, m => m.Enabled);
            layout.Bind(c => c.Visible, this, m => m.Visible);

            // Populate runs in both branches, so cached controls show the rows of the current Data
            // and not those of the field that used them before.
            Populate();
        }

        protected override void SetBackgroundColor()
        {
        }

        /// <summary>
        /// Does nothing when Data is not a List&lt;ContactValue&gt;. The new entry takes this
        /// field's Type so that later Populate calls keep showing it; its row is appended directly
        /// instead of rebuilding every row.
        /// </summary>
        private void AddBorder_MouseUp(object sender, MouseEventArgs e)
        {
            if (layout != null && addBorder.Tag == this)
            {
                var datas = Data as List<ContactValue>;

                if (datas != null)
                {
                    var item = new ContactValue { status = "A", type = Type };
                    datas.Add(item);

                    var contactValueItem = new ContactValueRow();
                    layout.Items.Add(new StackLayoutItem { Control = contactValueItem, Expand = true });
                    contactValueItem.BindContactValue(item, ViewTitle);

                    OnDataChanged();
                }
            }
        }

        

        /// <summary>
        /// Clears every row and adds one per matching entry, in list order. Entries marked "D" or
        /// of another type stay in the list but get no row: with Type "phone", entries phone/"A",
        /// email/"A" and phone/"D" give one row.
        /// </summary>
        private void Populate()
        {
            if (layout != null)
            {
                var datas = Data as List<ContactValue>;

                if (datas != null)
                {
                    layout.Items.Clear();
                    layout.Invalidate();

                    foreach (var item in datas)
                    {
                        if (item.status == "D" || item.type != Type)
                            continue;

                        var contactValueItem = new ContactValueRow();
                        layout.Items.Add(new StackLayoutItem { Control = contactValueItem, Expand = true });
                        contactValueItem.BindContactValue(item, ViewTitle);
                    }
                }
            }
        }

        /// <summary>
        /// One editable line for a ContactValue: a value box and a note box sharing the width, then
        /// a delete icon at its natural size.
        /// </summary>
        class ContactValueRow : StackLayout
        {
            private ContactValue contactValue;
            private ImageView delBtn;
            private TextBox note;
            private TextBox value;

            public ContactValueRow()
            {
                InitLayout();
            }

            /// <summary>
            /// The field's title becomes the placeholder of the value box, so an empty row shows
            /// what kind of value belongs there.
            /// </summary>
            public void BindContactValue(ContactValue _contactValue, string placeholder)
            {
                contactValue = _contactValue;
                this.value.PlaceholderText = placeholder;
                // Bindings are two-way, so text typed here is written back to the entry through
                // these bindings.
                this.value.Bind(c => c.Text, contactValue, m => m.value, DualBindingMode.TwoWay);
                this.note.Bind(c => c.Text, contactValue, m => m.note, DualBindingMode.TwoWay);
                // Called after the bindings so the style matches the text the bindings just
                // loaded; later edits restyle through the TextChanged handlers.
                SetFont(this.value);
                SetFont(this.note);
            }

            /// <summary>
            /// Handlers are attached only while the row is loaded, and OnUnLoad removes the same
            /// three, so a detached row keeps no subscriptions.
            /// </summary>
            protected override void OnLoad(EventArgs e)
            {
                base.OnLoad(e);
                delBtn.MouseUp += DelBtn_MouseUp;
                note.TextChanged += Note_TextChanged;
                value.TextChanged += Value_TextChanged;
            }

            protected override void OnUnLoad(EventArgs e)
            {
                note.TextChanged -= Note_TextChanged;
                value.TextChanged -= Value_TextChanged;
                delBtn.MouseUp -= DelBtn_MouseUp;
                base.OnUnLoad(e);
            }

            /// <summary>
            /// Deletion only marks the entry "D"; the entry stays in the list the field shares, and
            /// Populate skips it. Detach takes the row out of its parent layout.
            /// </summary>
            private void DelBtn_MouseUp(object sender, MouseEventArgs e)
            {
                if (contactValue != null)
                    contactValue.status = "D";

                Detach();
            }
            
            private void InitLayout()
            {
                Orientation = Orientation.Horizontal;
                VerticalContentAlignment = VerticalAlignment.Center;
                HorizontalContentAlignment = HorizontalAlignment.Stretch;
                Spacing = 5;
                Padding = new Padding(0, 2);
                
                Items.Add(new StackLayoutItem { Control = new Panel { Content = value = new TextBox { BackgroundColor = Colors.Transparent }, Padding = new Padding(3, 1, 0, 1), BackgroundColor = PrilatixColors.DefaultBackground, Style = "rounded" }, Expand = true, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch });
                Items.Add(new StackLayoutItem { Control = new Panel { Content = note = new TextBox { BackgroundColor = Colors.Transparent, PlaceholderText = Language.Translate("contact_basic_note_lbl") }, Padding = new Padding(3, 1, 0, 1), BackgroundColor = PrilatixColors.DefaultBackground, Style = "rounded" }, Expand = true, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch });
                Items.Add(new StackLayoutItem { Control = delBtn = new ImageView { Image = ResourcesManager.GetImage("ico-close"), Cursor = Cursors.Pointer } });

                value.SetPlainEditableStyle();
                note.SetPlainEditableStyle();

                SetFont(this.value);
                SetFont(this.note);
            }

            private void Note_TextChanged(object sender, EventArgs e)
            {
                SetFont(note);
            }

            /// <summary>
            /// Empty or whitespace-only text gets the italic font and placeholder colour, so a box
            /// with "  " looks like an empty one, while "a" gets the regular font and colour.
            /// </summary>
            private void SetFont(TextBox tb)
            {
                if (string.IsNullOrWhiteSpace(tb.Text))
                {
                    tb.Font = FormHelper.PoppinsItalic;
                    tb.TextColor = PrilatixColors.PlaceholderForeground;
                }
                else
                {
                    tb.Font = FormHelper.PoppinsRegular;
                    tb.TextColor = PrilatixColors.DefaultForeground;
                }
            }

            private void Value_TextChanged(object sender, EventArgs e)
            {
                SetFont(this.value);
            }
        }
    }

    static class ContactValuesFieldExtenions
    {
        /// <summary>
        /// Init(-1) runs on every call, and placement happens only when the layout is not yet a
        /// child. Two cells are added: the title block, which may scale vertically, then the row
        /// block.
        /// </summary>
        public static void Add(this ContactValuesField formField, DynamicLayout layout, bool newRow = true, bool rowEnd = true, int numOfEmptyCols = 0)
        {
            formField.Init(-1);

            if (formField.Layout.Parent != layout)
            {
                if (newRow)
                {
                    layout.BeginVertical();
                    layout.BeginHorizontal(true);
                }
                layout.Add(formField.TitleLayout, false, true);
                layout.Add(formField.Layout, false, false);

                // A Tag int of 2 or more gives the row block a width of 250; otherwise it gets
                // 150, the same width as the title block.
                if (layout.Tag is int cols && cols > 1)
                    formField.Layout.Width = 250;
                else
                    formField.Layout.Width = 150;

                // rowEnd closes the row opened by an earlier newRow call, after FillEmptyCols is
                // given numOfEmptyCols.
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
