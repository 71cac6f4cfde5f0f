/*
 * Offers a single choice that also accepts typed text. InitControls builds a title label, a
 * single-selection MultiEntryBox and an optional icon, or reuses the set cached under Key, then
 * binds them to this field. The box takes the title, DataSet, StringValue, visibility and enabled
 * state from the field and reports its focus back. Data is bound to SelectedIntKeys or SelectedKey
 * depending on ReturnFullObject. The Add extension places the controls in a DynamicLayout row and
 * widens the box when the field spans empty columns.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using RenlaVio.v2.Controls.Select;
using RenlaVio.v2.IStyle;
using ValroRo;

namespace RenlaVio.v2.Views.FormField
{
    /// <summary>
    /// Single choice that also takes free text: typed text becomes a new entry through
    /// AddNewRecordFunc. Data holds the key of the choice, or with ReturnFullObject the chosen
    /// entries themselves.
    /// </summary>
    public class EntryField : FieldBase, IColSpanField
    {
        private MultiEntryBox entryBox;

        public Func<string, InovaObject> AddNewRecordFunc { get; set; }

        public bool ReturnFullObject { get; set; }

        public int ColSpan { get; set; } = 1;

        public MultiEntryBox EntryBox => entryBox;

        protected override Control FormControl => entryBox;

        protected override void InitControls()
        {
            // Cached controls still carry the bindings of the field that built them. Those
            // bindings are dropped, and the selection and source are cleared, before rebinding to
            // this field.
            if (Cache != null && Cache.TryGetValue(Key, out var cached))
            {
                titleLbl = cached[0] as FormLabel;
                entryBox = cached[1] as MultiEntryBox;
                // The icon slot is null when the caching field had no IconRef, hence the null
                // checks below.
                icon = cached[2] as ImageView;
                titleLbl.Unbind();
                icon?.Unbind();
                entryBox.UnbindTempBindings();
                entryBox.SelectedIntKeys = null;
                entryBox.ItemSource = null;
                Controls = cached;
            }
            else
            {
                titleLbl = CreateTitleLabel(true);
                entryBox = new MultiEntryBox
                {
                    SingleSelection = true,
                    OpenOnBackgroundClick = true,
                    TextColor = TextColor,
                    Font = Font,
                    BackgroundColor = BackgroundColor,
                    IsOpenBackgroudnColor = FocusedBackgroundColor,
                    IsClosedBackgroundColor = BackgroundColor,
                    MinimumSize = new Size(150, 35),
                    Width = 250,
                    Height = 35,
                    Visible = Visible,
                }.Margin(0, 0, 0, 10);
                InitIcon();
                Controls = new Control[] { titleLbl, entryBox, icon };
            }

            // Set on both paths, so a reused box takes this field's callback and mode instead of
            // those of its previous owner.
            entryBox.AddNewRecordFunc = AddNewRecordFunc;
            entryBox.ReturnFullObject = ReturnFullObject;

            icon?.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay);
            titleLbl.Bind(c => c.Text, this, m => m.ViewTitle);
            titleLbl.Bind(c => c.Visible, this, m => m.Visible);

            entryBox.TempBindings.Add(entryBox.Bind(c => c.Placeholder, this, m => m.ViewTitle));
            entryBox.TempBindings.Add(entryBox.Bind(c => c.InovaSource, this, m => m.DataSet));
            entryBox.TempBindings.Add(entryBox.Bind(c => c.StringValue, this, m => m.StringValue));
            entryBox.TempBindings.Add(entryBox.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay));
            entryBox.TempBindings.Add(entryBox.Bind(c => c.Enabled, this, m => m.Enabled, DualBindingMode.OneWay));
            // Focus flows only from the box to the field, where it sets FieldEditedByUser; the
            // field never moves the focus.
            entryBox.TempBindings.Add(entryBox.Bind(c => c.ValueHasFocus, this, m => m.ValueHasFocus, DualBindingMode.OneWayToSource));
            if (ReturnFullObject)
            {
                entryBox.TempBindings.Add(entryBox.Bind(c => c.SelectedIntKeys, this, m => m.Data));
            }
            else
            {
                entryBox.TempBindings.Add(entryBox.Bind(c => c.SelectedKey, this, m => m.Data));
            }
        }
    }

    static class EntryFieldExtenions
    {
        public static void Add(this EntryField formField, DynamicLayout layout, bool newRow = true, bool rowEnd = true, int numOfEmptyCols = 0)
        {
            formField.Init();
            // The title label serves as the marker, so a field already in the layout is not added
            // again.
            if (!layout.Children.Contains(formField.TitleLbl))
            {
                if (newRow)
                {
                    layout.BeginVertical();
                    layout.BeginHorizontal(true);
                }
                // A field with an icon gives the title 28 of its 150 pixels.
                formField.TitleLbl.Width = formField.Icon == null ? 150 : 122;
                layout.AddCentered(formField.TitleLbl);
                if (formField.Icon != null)
                {
                    layout.AddCentered(formField.Icon);
                }
                layout.AddCentered(formField.EntryBox, xscale: true);

                // An int Tag above 1 marks a multi-column layout. There, a field with ColSpan 3
                // and 2 empty columns gets 250 + 400 × 2 = 1050 pixels, and numOfEmptyCols becomes
                // Math.Max(1, 0) = 1 for FillEmptyCols.
                if (layout.Tag is int columns && columns > 1)
                {
                    formField.EntryBox.Width = 250;
                    var colSpan = formField.ColSpan - 1;
                    // A span wider than the empty columns left is ignored, and the box keeps its
                    // width of 250.
                    if (colSpan > 0 && colSpan <= numOfEmptyCols)
                    {
                        formField.EntryBox.Width = 250 + (400 * colSpan);
                        numOfEmptyCols = Math.Max(1, numOfEmptyCols - colSpan);
                    }
                }
                else
                {
                    formField.EntryBox.Width = 150;
                }

                // With rowEnd false the row stays open for the caller to add to; with newRow false
                // the field joins a row the caller already opened.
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
