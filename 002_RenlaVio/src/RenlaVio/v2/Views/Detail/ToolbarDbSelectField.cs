/*
 * Shows a cell's DbSelectField in the toolbar as a DbSelectBox that edits the same Data as the
 * form field. BindValue is called from the base Bind. It passes the title and the field's DataSet
 * (as DbParams) one way and binds the key in the form the field uses. Every binding is kept in
 * TempBindings so the next Bind can drop it.
 */
using Eto.Forms;
using RenlaVio.v2.Controls.Select;
using RenlaVio.v2.Views.FormField;

namespace RenlaVio.v2.Views.Detail
{
    /// <summary>
    /// Toolbar quick field for a cell shown by a DbSelectField.
    /// </summary>
    public class ToolbarDbSelectField : ToolbarFieldBase
    {
        private readonly DbSelectBox selectBox;

        public ToolbarDbSelectField()
        {
            selectBox = new DbSelectBox
            {
                Width = 220,
                BackgroundColor = PrilatixColors.DefaultBorder,
                IsClosedBackgroundColor = PrilatixColors.DefaultBorder,
                IsOpenBackgroudnColor = PrilatixColors.HighlightColor
            };
            // Needs selectBox set first, because AddEditor reads Editor.
            AddEditor();
        }

        protected override Control Editor => selectBox;

        protected override BindingCollection EditorBindings => selectBox.TempBindings;

        public override void Open()
        {
            selectBox.IsDropDownOpen = true;
        }

        protected override void BindValue(FieldBase field)
        {
            selectBox.TempBindings.Add(selectBox.Bind(c => c.Placeholder, field, m => m.ViewTitle, DualBindingMode.OneWay));
            selectBox.TempBindings.Add(selectBox.Bind(c => c.DbParams, field, m => m.DataSet, DualBindingMode.OneWay));
            // A string key binds SelectedKey. Any other field, including one that is not a
            // DbSelectField, falls back to SelectedIntKey.
            if (field is DbSelectField selectField && selectField.UseStringKey)
            {
                selectBox.TempBindings.Add(selectBox.Bind(c => c.SelectedKey, field, m => m.Data));
            }
            else
            {
                selectBox.TempBindings.Add(selectBox.Bind(c => c.SelectedIntKey, field, m => m.Data));
            }
        }
    }
}
