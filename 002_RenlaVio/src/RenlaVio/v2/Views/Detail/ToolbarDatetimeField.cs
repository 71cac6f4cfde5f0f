/*
 * Shows the DateTimeField of a bound cell as a date box in the toolbar, editing the same Data as
 * the form field. The base Bind calls BindValue, and each binding goes into TempBindings so that
 * the next Bind can remove it.
 */
using Eto.Forms;
using RenlaVio.v2.Views.FormField;

namespace RenlaVio.v2.Views.Detail
{
    /// <summary>
    /// Toolbar quick field for a cell shown by a DateTimeField.
    /// </summary>
    public class ToolbarDatetimeField : ToolbarFieldBase
    {
        private readonly DateTimeBox dateTimeBox;

        public ToolbarDatetimeField()
        {
            dateTimeBox = new DateTimeBox
            {
                Width = 170,
                BackgroundColor = PrilatixColors.DefaultBorder,
                DisabledBackgroundColor = PrilatixColors.DefaultBorder,
                EnabledBackgroudnColor = PrilatixColors.HighlightColor
            };
            // Runs after dateTimeBox is set, because AddEditor reads Editor, which returns it.
            AddEditor();
        }

        protected override Control Editor => dateTimeBox;

        protected override BindingCollection EditorBindings => dateTimeBox.TempBindings;

        public override void Open()
        {
            dateTimeBox.Open();
        }

        protected override void BindValue(FieldBase field)
        {
            if (field is DateTimeField dateTimeField)
            {
                // The mode is copied once per Bind, so a later change of the field's Mode is not
                // followed.
                dateTimeBox.Mode = dateTimeField.Mode;
            }
            dateTimeBox.TempBindings.Add(dateTimeBox.Bind(c => c.Placeholder, field, m => m.ViewTitle, DualBindingMode.OneWay));
            dateTimeBox.TempBindings.Add(dateTimeBox.Bind(c => c.DateTime, field, m => m.Data));
        }
    }
}
