using System;

namespace RenlaVio.v2.Controls.Text
{
    /// <summary>
    /// Multi-line counterpart of EditableLabel. It reports changes of ReadOnly, which the plain
    /// text area does not.
    /// </summary>
    public class EditableMultiText : Eto.Forms.TextArea
    {
        public event EventHandler ReadOnlyChanged;

        public new bool ReadOnly
        {
            get => base.ReadOnly;
            set
            {
                if (base.ReadOnly != value)
                {
                    base.ReadOnly = value;
                    ReadOnlyChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
