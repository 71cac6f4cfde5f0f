/*
 * Shows a multi-select list field as a title label plus a MultiSelectBox. InitControls takes both
 * controls from Cache under Key when they are there and creates them otherwise, then binds them to
 * the field's ViewTitle, Visible, DataSet, Data, StringValue, Enabled and ValueHasFocus. The Add
 * extension calls Init(-1), places the pair in a DynamicLayout row and sets the box width from the
 * layout's Tag and the field's ColSpan.
 */
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using RenlaVio.Controls;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using Prilatix;
using System.Runtime.CompilerServices;
using RenlaVio.v2.Controls.Select;

namespace RenlaVio.v2.Views.FormField
{
    public class MultiSelectField : MultiFieldBase
    {
        MultiSelectBox selectBox;
        public MultiSelectBox SelectBox => selectBox;

        protected override Control FormControl => selectBox;



        /// <summary>
        /// Raising PropertyChanged for Data after the base load makes the SelectedIntKeys binding
        /// set up in InitControls pull the freshly loaded keys into the box.
        /// </summary>
        public override void LoadData()
        {
            base.LoadData();
            OnPropertyChanged(nameof(Data));
        }

        protected override void InitControls()
        {
            // A cached pair still holds the bindings and values of its earlier use, so these are
            // removed before the shared rebinding below runs.
            if (Cache != null && Cache.TryGetValue(Key, out var values))
            {
                titleLbl = values[0] as FormLabel;
                selectBox = values[1] as MultiSelectBox;
                titleLbl.Unbind();
                selectBox.UnbindTempBindings();
                selectBox.SelectedIntKeys = null;
                selectBox.ItemSource = null;
                Controls = values;
            }
            else
            {
                titleLbl = CreateTitleLabel(true);
                selectBox = new MultiSelectBox
                {
                    TextColor = TextColor,
                    Font = Font,
                    BackgroundColor = BackgroundColor,
                    IsOpenBackgroudnColor = FocusedBackgroundColor,
                    IsClosedBackgroundColor = BackgroundColor,
                    MinimumSize = new Size(150, 35),

                    Width = 250,
                    Visible = Visible,
                }.Margin(0, 0, 0, 10);

                Controls = new Control[] { titleLbl, selectBox };
            }
            titleLbl.Bind(c => c.Text, this, m => m.ViewTitle);
            titleLbl.Bind(c => c.Visible, this, m => m.Visible);
            // Box bindings go into TempBindings so that UnbindTempBindings can detach exactly
            // these when the control is next taken from the cache.
            selectBox.TempBindings.Add(selectBox.Bind(c => c.Placeholder, this, m => m.ViewTitle));
            selectBox.TempBindings.Add(selectBox.Bind(c => c.InovaSource, this, m => m.DataSet));
            selectBox.TempBindings.Add(selectBox.Bind(c => c.SelectedIntKeys, this, m => m.Data));
            selectBox.TempBindings.Add(selectBox.Bind(c => c.StringValue, this, m => m.StringValue));
            selectBox.TempBindings.Add(selectBox.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay));
            selectBox.TempBindings.Add(selectBox.Bind(c => c.Enabled, this, m => m.Enabled, DualBindingMode.OneWay));
            // OneWayToSource pushes the box's focus state into the field and never the reverse;
            // Visible and Enabled above flow only from field to box.
            selectBox.TempBindings.Add(selectBox.Bind(c => c.ValueHasFocus, this, m => m.ValueHasFocus, DualBindingMode.OneWayToSource));

        }

    }

    static class MultiSelectFieldExtenions
    {
        public static void Add(this MultiSelectField formField, DynamicLayout layout, bool newRow = true, bool rowEnd = true, int numOfEmptyCols = 0)
        {
            formField.Init(-1);

            // A field already parented to this layout is skipped, so repeated Add calls do not
            // insert its controls twice.
            if (formField.TitleLbl.Parent != layout)
            {
                // The newRow and rowEnd flags must pair up across consecutive calls so that every
                // BeginVertical and BeginHorizontal gets its matching End.
                if (newRow)
                {
                    layout.BeginVertical();
                    layout.BeginHorizontal(true);
                }
                
                layout.AddCentered(formField.TitleLbl, xscale: false, yscale: false, horizontalCenter: false, verticalCenter: false);
                layout.AddCentered(formField.SelectBox, xscale: false, yscale: false, horizontalCenter: false, verticalCenter: true);

                if (layout.Tag is int tag && tag > 1)
                {
                    formField.SelectBox.Width = 250;
                    var c = formField.ColSpan - 1;
                    // Example: ColSpan 3 with numOfEmptyCols 2 gives c = 2, a width of 250 + 400·2
                    // = 1050, and leaves max(1, 0) = 1 column to fill.
                    if (c > 0 && c <= numOfEmptyCols)
                    {
                        formField.SelectBox.Width = 250 + 400 * c;
                        numOfEmptyCols = System.Math.Max(1, numOfEmptyCols - c);
                    }
                }
                else
                {
                    // Without an int Tag greater than 1 the box always gets the narrow 150 width,
                    // and ColSpan is ignored.
                    formField.SelectBox.Width = 150;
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
}
