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
        new ICellPopupHandler Handler => (ICellPopupHandler)base.Handler;

        /// <summary>
        /// The content of the drop-down; set it before ShowDropDown.
        /// </summary>
        public Control DropDownLayout { get; set; }

        public bool IsDropDownOpen => Handler.IsDropDownOpen;

        /// <summary>
        /// Raised after the drop-down has been hidden.
        /// </summary>
        public event EventHandler<EventArgs> DropDownClosed;

        public void ShowDropDown()
        {
            Handler.ShowDropDown();
        }

        public void HideDropDown()
        {
            Handler.HideDropDown();
        }

        /// <summary>
        /// Called by the handler once it has hidden the drop-down.
        /// </summary>
        public void PopoverClosed()
        {
            DropDownClosed?.Invoke(this, EventArgs.Empty);
        }

        public interface ICellPopupHandler : Control.IHandler
        {
            Control DropDownLayout { get; }

            bool IsDropDownOpen { get; }

            void ShowDropDown();

            void HideDropDown();

            void DisposeDropDown();
        }
    }
}
