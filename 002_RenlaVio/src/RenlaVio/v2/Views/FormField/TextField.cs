/*
 * A single-line text field: a title label plus a TextBox bound to the field's title, data,
 * visibility, enabled state and focus. CreateControl is virtual, so TitleField builds the pair
 * with its own fonts and sizes while reusing the same cache and binding logic in InitControls.
 * InitControls reuses a cached pair for Key after undoing the bindings from its last use, or calls
 * CreateControl, and then binds again. Extension Add methods place a TextField or a TitleField
 * into a DynamicLayout, setting the text box width from the layout's column count.
 */
using Prilatix;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Controls;
using Eto.Drawing;
using Eto.Forms;
using System.Linq;
using TextBox = RenlaVio.v2.Controls.TextBox;
namespace RenlaVio.v2.Views.FormField
{
    public class TextField : FieldBase
    {
        /// <summary>
        /// Default 250. It is used when the box is built, and again by Add, but only when the
        /// layout's Tag says there is more than one column.
        /// </summary>
        public int Width { get; set; } = 250;

        /// <summary>
        /// Entry mode (like numbers only)
        /// </summary>
        public TextBox.InputMode Mode { get; set; }

        protected TextBox textBox;

        public TextBox TextBox => textBox;

        protected override Control FormControl
        {
            get
            {
                return textBox;
            }
            
        }

        /// <summary>
        /// Base load runs first. A null Data is then replaced with "" so the two-way Text binding
        /// gets a string.
        /// </summary>
        public override void LoadData()
        {
            base.LoadData();
            if (Data == null)
            {
                Data = "";
            }
        }

        /// <summary>
        /// Overrides must set titleLbl, textBox and Controls in label-then-box order. InitControls
        /// binds both controls right after this call, and later reuse reads them back by index.
        /// </summary>
        protected virtual void CreateControl()
        {
            titleLbl = CreateTitleLabel(IsFadeInPanel);

            textBox = new TextBox
            {
                TextColor = TextColor,
                Font = Font,
                BackgroundColor = BackgroundColor,
                EnabledBackgroudnColor = FocusedBackgroundColor,
                DisabledBackgroundColor = BackgroundColor,
                Mode = Mode,
                MinimumSize = new Size(0, 35),
                Height = 35,
                Width = Width,
                Visible = Visible,  IsFadeInPanel = IsFadeInPanel, PlaceholderFont = FormHelper.PoppinsItalic, 
            };
            // MinimumSize, Height and SetMaxHeight all use 35, which holds the box to a single
            // 35-pixel line.
            textBox.Margin(0, 0, 0, 10);
            textBox.SetMaxHeight(35);
            Controls = new Control[] { titleLbl, textBox };
        }
        protected override void InitControls()
        {
            // On reuse only the bindings listed in TempBindings are undone and removed from
            // Bindings. The text is cleared before new bindings are made.
            if (Cache != null && Cache.TryGetValue(Key, out Control[] array))
            {
                titleLbl = array[0] as FormLabel;
                textBox = array[1] as TextBox;
                //unbind related data
                titleLbl.Unbind();
                foreach (IBinding item in textBox.TempBindings)
                {
                    item.Unbind();
                    textBox.Bindings.Remove(item);
                }
                textBox.TempBindings.Clear();

                //fallback to defaults
                textBox.Text = "";
                Controls = array;
            }
            else
            {
                CreateControl();
            }

            // The title label's bindings are not tracked; a later reuse clears them through
            // titleLbl.Unbind().
            titleLbl.Bind(c => c.Text, this, m => m.ViewTitle, DualBindingMode.TwoWay);
            titleLbl.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);

            // The placeholder follows ViewTitle, so an empty box shows the field's title.
            textBox.TempBindings.Add(textBox.Bind(c => c.Placeholder, this, m => m.ViewTitle, DualBindingMode.TwoWay));
            textBox.TempBindings.Add(textBox.Bind(c => c.Text, this, m => m.Data, DualBindingMode.TwoWay));
            textBox.TempBindings.Add(textBox.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay));
            textBox.TempBindings.Add(textBox.Bind(c => c.Enabled, this, m => m.Enabled, DualBindingMode.OneWay));
            // Focus is reported only from the box to the field.
            textBox.TempBindings.Add(textBox.Bind(c => c.ValueHasFocus, this, m => m.ValueHasFocus, DualBindingMode.OneWayToSource));
        }
    }


    static class TextFieldExtenions
    {
        /// <summary>
        /// Presence is checked by searching the layout's Children for the title label, so calling
        /// Add again does not insert the field twice.
        /// </summary>
        public static void Add(this TextField formField, DynamicLayout layout, bool newRow = true, bool rowEnd = true, int numOfEmptyCols = 0)
        {
            formField.Init();
            if (!layout.Children.Contains(formField.TitleLbl))
            {
                if (newRow)
                {
                    layout.BeginVertical();
                    layout.BeginHorizontal(true);
                }
                // The title is 150 wide, or 28 narrower (122) when the field has an Icon.
                formField.TitleLbl.Width = formField.Icon == null ? 150 : 122;
                layout.AddCentered(formField.TitleLbl);
                layout.AddCentered(formField.TextBox, xscale: true);
                // With an int Tag above 1 the box takes the field's Width. A Tag of 1 or less, or
                // no int Tag, gives 150.
                if (layout.Tag is int numberOfColumns)
                {
                    if (numberOfColumns > 1)
                    {
                        formField.TextBox.Width = formField.Width;
                    }
                    else
                    {
                        formField.TextBox.Width = 150;
                    }
                }
                else
                {
                    formField.TextBox.Width = 150;
                }
                if (rowEnd)
                {
                    formField.FillEmptyCols(layout, numOfEmptyCols);
                    layout.EndHorizontal();
                    layout.EndVertical();
                }
            }
        }
    }


    /// <summary>
    /// A TextField whose text and title use the semibold font. Its box has a fixed 250 width and a
    /// 150 minimum width, and it ignores IsFadeInPanel and the Width property.
    /// </summary>
    public class TitleField : TextField
    {
        public TitleField()
        {
            Font = FormHelper.PoppinsSemiBold;
            TitleFont = FormHelper.PoppinsSemiBold;
        }

        protected override void CreateControl()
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
                MinimumSize = new Size(150, 35),
                Height = 35,
                Width = 250,
                Visible = Visible, PlaceholderFont = FormHelper.PoppinsItalic,
            };
            textBox.Margin(0, 0, 0, 10);
            textBox.SetMaxHeight(35);
            Controls = new Control[] { titleLbl, textBox };
        }
    }
    static class TitleFieldExtenions
    {
        /// <summary>
        /// numOfEmptyCols is raised to at least 1. In a multi-column layout, 3 columns give 250*3 +
        /// 2*150 = 1050. Otherwise 150 is used per column, so 1 column gives 150.
        /// </summary>
        public static void Add(this TitleField formField, DynamicLayout layout, bool newRow = true, bool rowEnd = true, int numOfEmptyCols = 0)
        {
            formField.Init(); //call it many time and it will be initiated only once
            if (formField.TitleLbl.Parent != layout)
            {
                numOfEmptyCols = System.Math.Max(1, numOfEmptyCols); // for many colomns 
                if (layout.Tag is int numberOfColumns) //set the width for many colomns too
                {
                    if (numberOfColumns > 1)
                    {
                        formField.TextBox.Width = 250 * numOfEmptyCols + (numOfEmptyCols - 1) * 150;
                    }
                    else
                    {
                        formField.TextBox.Width = 150 * numOfEmptyCols + (numOfEmptyCols - 1) * 150;
                    }
                }
                else
                {
                    formField.TextBox.Width = 150 * numOfEmptyCols + (numOfEmptyCols - 1) * 150;
                }
                // Each TitleField gets its own padded vertical section. A trailing space follows
                // only when the box spans more than one column.
                layout.BeginVertical(FieldBase.FieldPadding);
                layout.BeginHorizontal(true);
                layout.AddCentered(formField.TitleLbl);
                layout.AddCentered(formField.TextBox, xscale: true);
                if (numOfEmptyCols > 1)
                {
                    layout.AddSpace();
                }
                layout.EndHorizontal();
                layout.EndVertical();
            }
        }
    }
}
