using Prilatix;
using Eto.Drawing;
using Eto.Forms;

namespace RenlaVio
{
    /// <summary>
    /// Changes one field of the request shown in a detail panel, such as its solver, state or
    /// tags. The field's own view edits the value; saving stores and posts the request through the
    /// panel.
    /// </summary>
    public class RequestChangeFieldDialog : Dialog
    {
        private readonly MainDetailPanel<Request> panel;
        private readonly FormCell cell;
        private readonly Control fieldControl;

        public RequestChangeFieldDialog(MainDetailPanel<Request> panel, FormCell cell)
        {
            this.panel = panel;
            this.cell = cell;

            Title = cell.Title?.Replace("•", "");
            Owner = PrilatixApplication.PrilatixInstance.Form;
            ShowInTaskbar = false;
            MinimumSize = new Size(400, 150);
            BackgroundColor = ColorHelper.White;

            var layout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Padding(10),
                Spacing = 10
            };
            fieldControl = cell.View == null ? null : FormHelper.ViewControl(cell.View);
            if (fieldControl != null)
                layout.Items.Add(new StackLayoutItem(fieldControl, true));
            Content = layout;

            FormHelper.AddDialogButtons(this, Language.Translate("save"), Save, Cancel);
        }

        protected override void OnShown(System.EventArgs e)
        {
            base.OnShown(e);
            cell.Reload();
        }

        private void Save()
        {
            fieldControl?.Detach();
            Close();
            panel.SaveObject();
        }

        /// <summary>
        /// Puts the record's own value back into the field, so nothing of the edit stays.
        /// </summary>
        private void Cancel()
        {
            fieldControl?.Detach();
            Close();
            panel.SyncObject();
        }
    }
}
