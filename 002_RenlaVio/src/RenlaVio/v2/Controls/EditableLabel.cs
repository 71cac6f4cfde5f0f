using System;

namespace RenlaVio.v2.Controls
{
    /// <summary>
    /// Single-line text box that looks like a label while read-only; ReadOnlyChanged tells when
    /// editing starts or ends.
    /// </summary>
    public class EditableLabel : Eto.Forms.TextBox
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
