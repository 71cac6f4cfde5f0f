/*
 * Edits a field's value through a SelectBox drop-down shown beside a title label and an optional
 * icon. InitControls reuses the controls cached under the field's Key or creates them, then binds
 * them to the field. Each SelectBox binding is kept in its TempBindings list, so the next reuse
 * can remove exactly those. Data is bound to the box's string or integer key, depending on
 * UseStringKey, while DataSet and StringValue feed the box's source and text. The Add extension
 * puts the controls into a DynamicLayout row and can widen the box over empty columns according to
 * ColSpan.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenlaVio.v2.Controls.Select;
using RenlaVio.v2.IStyle;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio.v2.Views.FormField
{
    public class SelectField : FieldBase, IColSpanField
    {
        private SelectBox selectBox;

        public SelectBox SelectBox => selectBox;

        /// <summary>
        /// Number of layout columns the box should cover. Only values above 1 widen it, and only
        /// when Add is given enough empty columns.
        /// </summary>
        public int ColSpan { get; set; } = 1;

        /// <summary>
        /// Chooses which SelectBox key is bound to Data: SelectedKey when true, SelectedIntKey
        /// otherwise. It is read when the bindings are made, so it must be set before InitControls
        /// runs.
        /// </summary>
        public bool UseStringKey { get; set; } = false;
        /// <summary>
        /// Copied to the box only when the box is created; a box taken from the cache keeps its
        /// existing setting.
        /// </summary>
        public bool Clearable { get; set; } = true;
        public bool ReturnFullObject { get; set; }

        protected override Control FormControl => selectBox;


        //Set or create the form controls (title, etc.)
        protected override void InitControls()
        {
            Control[] c = null;
            // Cached arrays hold the title, the select box and the icon in that order, matching
            // the array built below.
            var cc = Cache != null && Cache.TryGetValue(Key, out c);
            //*****************
            //*** Title label
            //*****************
            if (cc)
            {
                titleLbl = c[0] as FormLabel;
                selectBox = c[1] as SelectBox;
                icon = c[2] as ImageView;
                titleLbl.Unbind();
                icon?.Unbind();
                // Only the bindings listed in TempBindings are removed. Resetting the key to 0 and
                // clearing ItemSource drops the selection and items left by the previous field
                // before the new bindings are added.
                selectBox.UnbindTempBindings();
                selectBox.SelectedIntKey = 0;
                selectBox.ItemSource = null;

                Controls = c;
            }
            else
            {
                titleLbl = CreateTitleLabel();
                // Colours, font, size and Clearable are set only here; the reuse branch keeps
                // whatever values the box already has.
                selectBox = new SelectBox
                {
                    TextColor = TextColor,
                    Font = Font,
                    BackgroundColor = BackgroundColor,
                    IsOpenBackgroudnColor = FocusedBackgroundColor,
                    IsClosedBackgroundColor = BackgroundColor,
                    MinimumSize = new Size(150,35),
                    Width = 250,
                    Height = 35,
                    Visible = Visible,
                    Clearable = Clearable,
                };
                selectBox.Margin(0, 0, 0, 10);

                InitIcon();

                Controls = new Control[]
                {
                    titleLbl, selectBox, icon
                };
            }

            //BINDINGS
            icon?.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);
            titleLbl.Bind(c => c.Text, this, m => m.ViewTitle, DualBindingMode.TwoWay);
            titleLbl.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);
            icon?.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);

            // Placeholder follows ViewTitle, so an empty box shows the field's title.
            selectBox.TempBindings.Add(selectBox.Bind(c => c.Placeholder, this, m => m.ViewTitle, DualBindingMode.TwoWay));
            selectBox.TempBindings.Add(selectBox.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay));
            selectBox.TempBindings.Add(selectBox.Bind(c => c.Enabled, this, m => m.Enabled, DualBindingMode.OneWay));

            // ValueHasFocus is two-way, so focus changes inside the box reach the field.
            selectBox.TempBindings.Add(selectBox.Bind(c => c.ValueHasFocus, this, m => m.ValueHasFocus, DualBindingMode.TwoWay));

            // These data bindings are added on the UI thread before InitControls returns, so a
            // box reused from the cache is unbound from them by the next owner.
            Application.Instance.Invoke(() =>
            {
                selectBox.TempBindings.Add(selectBox.Bind(c => c.InovaSource, this, m => m.DataSet, DualBindingMode.TwoWay));
                selectBox.TempBindings.Add(selectBox.Bind(c => c.StringValue, this, m => m.StringValue, DualBindingMode.TwoWay));

                if (UseStringKey) selectBox.TempBindings.Add(selectBox.Bind(c => c.SelectedKey, this, m => m.Data, DualBindingMode.TwoWay));
                else selectBox.TempBindings.Add(selectBox.Bind(c => c.SelectedIntKey, this, m => m.Data, DualBindingMode.TwoWay));
            });
        }
        /// <summary>
        /// Same data bindings as the UI-thread step in InitControls, but added on the calling
        /// thread.
        /// </summary>
        private void AddDataBindings()
        {
            selectBox.TempBindings.Add(selectBox.Bind(c => c.InovaSource, this, m => m.DataSet, DualBindingMode.TwoWay));
            selectBox.TempBindings.Add(selectBox.Bind(c => c.StringValue, this, m => m.StringValue, DualBindingMode.TwoWay));

            if (UseStringKey) selectBox.TempBindings.Add(selectBox.Bind(c => c.SelectedKey, this, m => m.Data, DualBindingMode.TwoWay));
            else selectBox.TempBindings.Add(selectBox.Bind(c => c.SelectedIntKey, this, m => m.Data, DualBindingMode.TwoWay));
        }

        protected override void OnVisibleChanged()
        {
            base.OnVisibleChanged();
        }
    }

    /// <summary>
    /// Extentions to add a form field to a layout.
    /// </summary>
    static class SelectFieldExtenions
    {
        public static void Add(this SelectField formField, DynamicLayout layout,bool newRow = true, bool rowEnd = true,
            int numOfEmptyCols = 0)
        {
            formField.Init();
            // Unlike the visibility field, this one counts as already added when the layout's
            // Children contain its title label.
            if (!layout.Children.Contains(formField.TitleLbl))
            {         
                if (newRow)
                {
                    layout.BeginVertical();
                    layout.BeginHorizontal(true);
                }
                // The title takes 150 on its own and narrows to 122 when an icon follows it.
                formField.TitleLbl.Width = formField.Icon == null ? 150 : 122;
                layout.AddCentered(formField.TitleLbl);
                if (formField.Icon != null)
                    layout.AddCentered(formField.Icon);

                layout.AddCentered(formField.SelectBox, xscale: true, horizontalCenter: false);

                // Example: ColSpan 3 with numOfEmptyCols 2 gives colSpan 2, so the width becomes
                // 250 + 400*2 = 1050 and numOfEmptyCols becomes Max(1, 0) = 1, leaving one filler
                // column. With numOfEmptyCols 1, colSpan 2 is out of range and the box stays at
                // 250.
                if (layout.Tag is int i && i > 1)
                {
                    formField.SelectBox.Width = 250;
                    var colSpan = formField.ColSpan - 1;

                    if (colSpan > 0 &&  colSpan <= numOfEmptyCols)
                    {
                        formField.SelectBox.Width = 250 + (400 * (colSpan));
                        numOfEmptyCols = Math.Max(1, numOfEmptyCols - colSpan);
                    }

                }
                else
                    formField.SelectBox.Width = 150;

                if (rowEnd)
                {
                    // rowEnd closes the groups opened by this call or by an earlier Add made with
                    // newRow.
                    formField.FillEmptyCols(layout, numOfEmptyCols);
                    layout.EndHorizontal();
                    layout.EndVertical();
                }
            }


        }
    }
}
