using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Prilatix;
using RenlaVio.v2.Views.FormField;

namespace RenlaVio.v2.Views.Detail
{
    /// <summary>
    /// Quick field of the detail toolbar: an icon and a compact editor that shows the same form
    /// cell as a field of the form below, so a change in one shows in the other.
    /// </summary>
    public abstract class ToolbarFieldBase : StackLayout
    {
        private const int EditorHeight = 30;

        private readonly ImageView iconView;

        protected ToolbarFieldBase()
        {
            iconView = new ImageView { Size = new Size(20, 20), Visible = false };
            Orientation = Orientation.Horizontal;
            VerticalContentAlignment = VerticalAlignment.Center;
            Spacing = 5;
            Items.Add(iconView);
        }

        public Image Icon
        {
            get => iconView.Image;
            set
            {
                iconView.Image = value;
                iconView.Visible = value != null;
            }
        }

        /// <summary>
        /// The cell shown, null while unbound.
        /// </summary>
        public FormCell Cell { get; private set; }

        protected abstract Control Editor { get; }

        protected abstract BindingCollection EditorBindings { get; }

        /// <summary>
        /// Shows the cell; the cell's view keeps the value, the toolbar field edits it too.
        /// </summary>
        public void Bind(FormCell cell)
        {
            UnbindField();
            Cell = cell;
            if (cell?.View is FieldBase field)
            {
                Visible = cell.IsEnabled;
                ToolTip = field.ViewTitle;
                EditorBindings.Add(Editor.Bind(c => c.Enabled, field, m => m.Enabled, DualBindingMode.OneWay));
                BindValue(field);
            }
            else
            {
                Visible = false;
            }
        }

        /// <summary>
        /// Drops the bindings to the cell of the last Bind.
        /// </summary>
        public void UnbindField()
        {
            foreach (var binding in EditorBindings.ToList())
            {
                binding.Unbind();
                Editor.Bindings.Remove(binding);
            }
            EditorBindings.Clear();
            Cell = null;
        }

        /// <summary>
        /// Opens the editor to choose a value.
        /// </summary>
        public abstract void Open();

        protected abstract void BindValue(FieldBase field);

        protected void AddEditor()
        {
            Editor.Height = EditorHeight;
            Items.Add(new StackLayoutItem(Editor, true));
        }
    }
}
