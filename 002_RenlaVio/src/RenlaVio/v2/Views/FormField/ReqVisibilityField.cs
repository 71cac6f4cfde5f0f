/*
 * Edits a requirement's visibility through two checkboxes, regular and internal, and stores the
 * result as a string in Data. The checkboxes bind two-way to IsInternal and IsRegular. Setting
 * either flag to true writes a fixed string into Data, and OnDataChanged maps Data back onto both
 * flags. InitControls either reuses the control array cached under the field's Key or builds new
 * controls, then binds them to the field. The Add extension places the title, the optional icon
 * and the checkbox layout into a DynamicLayout row.
 */
using Prilatix;
using RenlaVio.v2.Controls.Select;
using RenlaVio.v2.IStyle;
using Eto.Forms;

namespace RenlaVio.v2.Views.FormField
{
    public class ReqVisibilityField : FieldBase
    {
        private bool _isInternal;
        private bool _isRegular;
        private CheckBox internalCheckBox;
        private StackLayout layout;
        private CheckBox regularCheckBox;

        /// <summary>
        /// The early return compares object references, because both sides are typed object, so an
        /// equal string held in a different instance still counts as a change.
        /// </summary>
        public override object Data
        {
            get => _data;
            set
            {
                if (_data == value) return;
                _data = value;
                Eto.Forms.Application.Instance.Invoke(() => { OnPropertyChanged(nameof(Data)); });
            }
        }

        public bool IsInternal
        {
            get => _isInternal;
            set
            {
                if (_isInternal == value) return;
                _isInternal = value;
                // Only a true value writes Data: checking internal stores "hidden", while
                // unchecking it leaves Data as it was. This setter does not clear IsRegular;
                // OnDataChanged sets both flags together.
                if (value) Data = "hidden";
                Eto.Forms.Application.Instance.Invoke(() => { OnPropertyChanged(nameof(IsInternal)); });
            }
        }

        public bool IsRegular
        {
            get => _isRegular;
            set
            {
                if (_isRegular == value) return;
                _isRegular = value;
                // Checking regular stores an empty string, which OnDataChanged reads as not
                // internal.
                if (value) Data = "";
                Eto.Forms.Application.Instance.Invoke(() => { OnPropertyChanged(nameof(IsRegular)); });
            }
        }

        /// <summary>
        /// Exposed so the Add extension can set the width of the checkbox block.
        /// </summary>
        public StackLayout Layout => layout;

        protected override Control FormControl => layout;

        public override void LoadData()
        {
            base.LoadData();
        }

        //Set or create the form controls (title, etc.)
        protected override void InitControls()
        {
            Control[] c = null;
            // cc is true only when a cache exists and holds controls under this field's Key. c is
            // then an array saved earlier, in the order title, layout, internal box, regular box,
            // icon.
            var cc = Cache != null && Cache.TryGetValue(Key, out c);
            //*****************
            //*** Title label
            //*****************
            if (cc)
            {
                titleLbl = c[0] as FormLabel;
                layout = c[1] as StackLayout;
                internalCheckBox = c[2] as CheckBox;
                regularCheckBox = c[3] as CheckBox;
                icon = c[4] as ImageView;
                // Old bindings are removed and both boxes are unchecked before the bindings below
                // are added, so a reused control no longer tracks the field that used it before.
                titleLbl.Unbind();
                layout.Unbind();
                internalCheckBox.Unbind();
                regularCheckBox.Unbind();
                regularCheckBox.Checked = false;
                internalCheckBox.Checked = false;
                Controls = c;
            }
            else
            {
                titleLbl = CreateTitleLabel();
                regularCheckBox = new CheckBox
                {
                    Text = Language.Translate("regular"),
                    Style = "reqVisibility"
                };
                internalCheckBox = new CheckBox
                {
                    Text = Language.Translate("prilatix_ff_internals"),
                    Style = "reqVisibility"
                };

                // Width 250 is only a starting value; the Add extension replaces it with 250 or
                // 150.
                layout = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    Width = 250,
                    Spacing = 20,
                    Padding = new Eto.Drawing.Padding(10, 7, 0, 0),
                    Items =
                    {
                        new StackLayoutItem
                            { Control = regularCheckBox, HorizontalAlignment = HorizontalAlignment.Center },
                        new StackLayoutItem
                            { Control = internalCheckBox, HorizontalAlignment = HorizontalAlignment.Center }
                    }
                };

                InitIcon();

                layout.MinimumSize = new Eto.Drawing.Size(0, 35);
                layout.SetMaxHeight(35);
                layout.Margin(0, 0, 0, 10);

                // This order must match the indexes read in the cached branch above, or reuse will
                // cast the wrong controls.
                Controls = new Control[]
                {
                    titleLbl, layout, internalCheckBox, regularCheckBox, icon
                };
            }

            //BINDINGS
            titleLbl.Bind(c => c.Text, this, m => m.ViewTitle, DualBindingMode.TwoWay);
            titleLbl.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);
            layout.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);
            layout.Bind(c => c.Enabled, this, m => m.Enabled, DualBindingMode.OneWay);
            // Two-way bindings let a click on either box run the IsInternal or IsRegular setter,
            // which in turn writes Data.
            internalCheckBox.Bind(c => c.Checked, this, m => m.IsInternal, DualBindingMode.TwoWay);
            regularCheckBox.Bind(c => c.Checked, this, m => m.IsRegular, DualBindingMode.TwoWay);
        }

        protected override void OnDataChanged()
        {
            base.OnDataChanged();
            // Any Data other than the strings "internal" or "hidden" selects regular, including
            // null, empty or a non-string value. Example: with IsInternal false, Data "internal"
            // sets IsInternal to true, whose setter replaces Data with "hidden"; IsRegular is then
            // set to false.
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                var internalValue = Data as string;
                if (internalValue == "internal" || internalValue == "hidden")
                {
                    IsInternal = true;
                    IsRegular = false;
                }
                else
                {
                    IsInternal = false;
                    IsRegular = true;
                }
            });
        }

        /// <summary>
        /// Overridden with an empty body, so no background colour is applied for this field.
        /// </summary>
        protected override void SetBackgroundColor()
        {
        }
    }

    /// <summary>
    /// Extentions to add a form field to a layout.
    /// </summary>
    static class ReqVisibilityFieldExtenions
    {
        /// <summary>
        /// Init runs first so TitleLbl, Icon and Layout exist. If the title label's parent is
        /// already this layout, nothing is added, so repeated calls add the field once. newRow
        /// opens a vertical and a horizontal group. rowEnd adds numOfEmptyCols filler columns and
        /// closes both groups, so one row can span several Add calls.
        /// </summary>
        public static void Add(this ReqVisibilityField formField, DynamicLayout layout, bool newRow = true,
            bool rowEnd = true,
            int numOfEmptyCols = 0)
        {
            formField.Init();
            if (formField.TitleLbl.Parent != layout)
            {
                if (newRow)
                {
                    layout.BeginVertical();
                    layout.BeginHorizontal(true);
                }

                layout.AddCentered(formField.TitleLbl);
                if (formField.Icon != null)
                    layout.AddCentered(formField.Icon);

                // A layout whose Tag is an int above 1 gets the 250 width. Any other Tag,
                // including null, gets 150.
                if (layout.Tag is int i && i > 1)
                    formField.Layout.Width = 250;
                else
                    formField.Layout.Width = 150;

                layout.AddCentered(formField.Layout, xscale: true, horizontalCenter: false);

                if (rowEnd)
                {
                    formField.FillEmptyCols(layout, numOfEmptyCols);

                    // Any exception from EndHorizontal is discarded, so EndVertical still runs and
                    // the vertical group is closed.
                    try
                    {
                        layout.EndHorizontal();
                    }
                    catch 
                    { }

                    layout.EndVertical();
                }
            }
        }
    }
}
