/*
 * Shows a field's Data as tags in a TagControl under a heading label. InitControls reuses the
 * label and tag control cached under Key or creates them. It then binds the label to ViewTitle and
 * the tag control's Tags two-way to Data. The Add extension places the heading, a two-part divider
 * line and the tag control into a DynamicLayout block of their own.
 */
using RenlaVio.v2.Controls;
using RenlaVio.v2.Controls.Select;
using RenlaVio.v2.IStyle;
using Eto.Forms;

namespace RenlaVio.v2.Views.FormField
{
    public class TagsField : FieldBase
    {
        private TagControl tagControl;
        private Label label;

        /// <summary>
        /// There is no equality check, so every assignment raises a Data change on the UI thread,
        /// even when the value is unchanged.
        /// </summary>
        public override object Data
        {
            get => _data;
            set
            {
                _data = value;
                Eto.Forms.Application.Instance.Invoke(() => { OnPropertyChanged(nameof(Data)); });
            }
        }

        public TagControl TagControl => tagControl;
        public Label Label => label;

        /// <summary>
        /// No single form control is exposed; the Add extension places Label and TagControl
        /// directly.
        /// </summary>
        protected override Control FormControl => null;

        protected override void InitControls()
        {
            Control[] c = null;
            var cc = Cache != null && Cache.TryGetValue(Key, out c);
            //*****************
            //*** Title label
            //*****************
            if (cc)
            {
                // The cache holds label then tag control. Both are unbound, so the reused label
                // no longer follows the field that had it before.
                label = c[0] as Label;
                tagControl = c[1] as TagControl;
                label.Unbind();
                tagControl.Unbind();
                Controls = c;
            }
            else
            {
                // A width of -1 leaves the label's width to automatic sizing.
                label = new Label
                {
                    TextColor = TitleTextColor,
                    Font = TitleFont,
                    Width = -1,
                    Visible = Visible,
                };
                tagControl = new TagControl
                {
                    Visible = Visible,
                };

                Controls = new Control[]
                {
                    label, tagControl
                };
            }



            //BINDINGS
            label.Bind(c => c.Text, this, m => m.ViewTitle, DualBindingMode.TwoWay);
            label.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);
            tagControl.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);
            tagControl.Bind(c => c.Enabled, this, m => m.Enabled, DualBindingMode.OneWay);
            // Tags and Data are bound two-way, so changes made in the control are written back
            // into Data.
            tagControl.Bind(c => c.Tags, this, m => m.Data, DualBindingMode.TwoWay);
        }
    }

    /// <summary>
    /// Extentions to add a form field to a layout.
    /// </summary>
    static class TagsFieldExtenions
    {
        /// <summary>
        /// Init runs first, and a tag control whose parent is already this layout is skipped. The
        /// block opens and closes its own groups: an outer vertical group holds a padded heading
        /// group and then the tag control. The tag control is added with both scale flags set, so
        /// it can grow in both directions.
        /// </summary>
        public static void Add(this TagsField formField, DynamicLayout layout, bool newRow = true,
            bool rowEnd = true,
            int numOfEmptyCols = 0)
        {
            formField.Init();
            if (formField.TagControl.Parent != layout)
            {
                layout.BeginVertical();
                layout.BeginVertical(new Eto.Drawing.Padding(10,15,25,10));
                layout.Add(formField.Label);
                layout.BeginHorizontal();
                // The divider is a 2-high, 120-wide accent bar followed by a 1-high
                // border-coloured line that scales to fill the rest of the row.
                layout.Add(new Panel { Height = 2, Width = 120, BackgroundColor = PrilatixColors.AccentColor,Style = "rounded" }, false);
                layout.AddCentered(new Panel { Height = 1, BackgroundColor = PrilatixColors.DefaultBorder, Style = "rounded" }, xscale: true, horizontalCenter: false);
                layout.EndHorizontal();
                layout.EndVertical();
                layout.Add(formField.TagControl, true, true);
                layout.EndVertical();
            }
        }
    }
}
