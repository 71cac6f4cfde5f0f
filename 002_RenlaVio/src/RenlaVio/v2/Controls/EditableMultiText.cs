using System;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// Multi-line counterpart of EditableLabel: a text area that looks like plain text while
    /// read-only and raises ReadOnlyChanged when that changes.
    /// </summary>
    public class EditableMultiText : Eto.Forms.TextArea
    {
        public event EventHandler<EventArgs> ReadOnlyChanged;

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
