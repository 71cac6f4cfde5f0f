/*
 * A multi-line text field: a title label plus a TextArea bound to the field's Data, Visible,
 * Enabled and focus state. LoadData replaces a null Data with an empty string. InitControls reuses
 * a cached label/text-area pair for Key after undoing the bindings from its last use, or builds a
 * new pair, and then binds again. The Add extension puts the field in its own vertical section and
 * widens the area so it can span several columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Controls;
using TextArea = RenlaVio.v2.Controls.TextArea;

namespace RenlaVio.v2.Views.FormField
{
    public class TextAreaField : FieldBase
    {
        protected TextArea textArea;
        public TextArea TextArea => textArea;
        protected override Control FormControl => textArea;

        /// <summary>
        /// The base load runs first. A null Data is then replaced with "" so the two-way Text
        /// binding always gets a string.
        /// </summary>
        public override void LoadData()
        {
            base.LoadData();
            if (Data == null)
            {
                Data = "";
            }
        }


        protected override void InitControls()
        {
            // Cached controls are read by index: label at 0, text area at 1, matching the array
            // built below.
            if (Cache != null && Cache.TryGetValue(Key, out Control[] array))
            {
                titleLbl = array[0] as FormLabel;
                textArea = array[1] as TextArea;


                //unbind related data
                titleLbl.Unbind();
                // Only bindings recorded in TempBindings are undone and removed. Other bindings on
                // the text area stay in place.
                foreach (IBinding item in textArea.TempBindings)
                {
                    item.Unbind();
                    textArea.Bindings.Remove(item);
                }
                textArea.TempBindings.Clear();

                //fallback to defaults
                textArea.Text = "";
                Controls = array;
            }
            else
            {
                titleLbl = CreateTitleLabel();

                // Height 105 with a 150x35 minimum. Add later overrides the 250 width according to
                // the layout's columns.
                textArea = new TextArea
                {
                    TextColor = TextColor,
                    Font = Font,
                    BackgroundColor = BackgroundColor,
                    EnabledBackgroudnColor = FocusedBackgroundColor,
                    DisabledBackgroundColor = BackgroundColor,
                    MinimumSize = new Size(150, 35),
                    Height = 105,
                    Width = 250,
                    Visible = Visible,
                };
                textArea.Margin(0, 0, 0, 10);

                Controls = new Control[] { titleLbl, textArea };
            }

            // The title bindings are not tracked; a later reuse drops them through
            // titleLbl.Unbind().
            titleLbl.Bind(c => c.Text, this, m => m.ViewTitle, DualBindingMode.TwoWay);
            titleLbl.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);

            // Each binding is stored in TempBindings so the next reuse of this cached text area
            // can undo it.
            textArea.TempBindings.Add(textArea.Bind(c => c.Text, this, m => m.Data, DualBindingMode.TwoWay));
            textArea.TempBindings.Add(textArea.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay));
            textArea.TempBindings.Add(textArea.Bind(c => c.Enabled, this, m => m.Enabled, DualBindingMode.OneWay));
            // Focus flows only from the text area to the field, never back.
            textArea.TempBindings.Add(textArea.Bind(c => c.ValueHasFocus, this, m => m.ValueHasFocus, DualBindingMode.OneWayToSource));
        }
    }

    /// <summary>
    /// Add skips placement if the title label is already in this layout. numOfEmptyCols is raised
    /// to at least 1 and sets how many columns the text area spans.
    /// </summary>
    static class TextAreaExtenions
    {
        /// <summary>
        /// numOfEmptyCols: number of extra empty following
        /// </summary>
        public static void Add(this TextAreaField formField, DynamicLayout layout, int numOfEmptyCols = 1)
        {

            formField.Init(); //call it many time and it will be initiated only once

            if (formField.TitleLbl.Parent != layout)
            {
                numOfEmptyCols = Math.Max(1, numOfEmptyCols); // for many colomns 
                if (layout.Tag is int numberOfColumns ) //set the width for many colomns too
                {
                    if (numberOfColumns > 1)
                    {
                        // Width is one 250 unit per column plus 150 for each gap. With
                        // numOfEmptyCols 2: 250*2 + 1*150 = 650. With 1 it is just 250.
                        formField.TextArea.Width = 250 * numOfEmptyCols + (numOfEmptyCols - 1) * 150;
                    }
                    else
                    {
                        // With one column or no int Tag, each unit is 150. Two columns give 150*2
                        // + 150 = 450; one column gives 150.
                        formField.TextArea.Width = 150 * numOfEmptyCols + (numOfEmptyCols - 1) * 150;
                    }
                }
                else
                {
                    formField.TextArea.Width = 150 * numOfEmptyCols + (numOfEmptyCols - 1) * 150;
                }
                layout.BeginVertical(FieldBase.FieldPadding);

                layout.BeginHorizontal(true);          
                layout.Add(formField.TitleLbl, false, true);
                layout.Add(formField.TextArea);
                // A trailing space is added only when the area spans more than one column.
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
