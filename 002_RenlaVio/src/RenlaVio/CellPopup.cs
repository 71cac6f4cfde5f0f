using System;
using Eto;
using Eto.Forms;

namespace RenlaVio
{
    /// <summary>
    /// A drop-down anchored to this control: the platform handler shows DropDownLayout in a
    /// popup below it and closes it when the window is clicked or loses focus.
    /// </summary>
    [Handler(typeof(ICellPopupHandler))]
    public class CellPopup : Control
    {
        /// <summary>
        /// The content of the drop-down; set it before the handler shows the drop-down.
        /// </summary>
        public Control DropDownLayout { get; set; }

        /// <summary>
        /// Raised after the drop-down has been hidden.
        /// </summary>
        public event EventHandler<EventArgs> DropDownClosed;

        /// <summary>
        /// Called by the handler once it has hidden the drop-down.
        /// </summary>
        public void PopoverClosed()
        {
            DropDownClosed?.Invoke(this, EventArgs.Empty);
        }

        public interface ICellPopupHandler : Control.IHandler
        {
        }
    }
}
