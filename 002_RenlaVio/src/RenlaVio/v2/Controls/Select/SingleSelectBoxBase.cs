/*
 * Adapts the shared select box to a view model that holds one choice. The base reads ViewModel,
 * which is the subclass's SingleViewModel, and every public property here reads and writes that
 * view model rather than local fields. Picking an item stores it in the view model and closes the
 * drop-down. The view model's change notices come back through OnViewModelPropertyChanged, which
 * redraws the shown text and raises the control's own property notices.
 */
using Eto.Forms;
using RenlaVio.v2.ViewModels.Select;

namespace RenlaVio.v2.Controls.Select
{
    /// <summary>
    /// Select box that holds one chosen entry, by string key (SelectedKey) or by number
    /// (SelectedIntKey).
    /// </summary>
    public abstract class SingleSelectBoxBase : SelectBoxBase
    {
        protected abstract SingleSelectBaseViewModel SingleViewModel { get; }

        protected override SelectBaseViewModel ViewModel => SingleViewModel;

        public string SelectedKey
        {
            get => SingleViewModel.SelectedKey;
            set => SingleViewModel.SelectedKey = value;
        }

        public int? SelectedIntKey
        {
            // A null key or one that does not parse reads as null: "42" gives 42, "A7" gives null.
            get => int.TryParse(SingleViewModel.SelectedKey, out var key) ? key : (int?)null;
            set => SingleViewModel.SelectedKey = value?.ToString();
        }

        public IListItem SelectedValue
        {
            get => SingleViewModel.SelectedValue;
            set => SingleViewModel.SelectedValue = value;
        }

        protected override string DisplayText => SingleViewModel.SelectedValue?.Text;

        protected override void OnItemPicked(IListItem item)
        {
            SingleViewModel.SelectedValue = item;
            IsDropDownOpen = false;
        }

        protected override void ClearValue()
        {
            SingleViewModel.SelectedValue = null;
            SingleViewModel.SelectedKey = null;
        }

        protected override void OnViewModelPropertyChanged(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(SingleSelectBaseViewModel.SelectedKey):
                    // Both key properties come from the one string key, so a change to it is
                    // announced for each of them.
                    OnPropertyChanged(nameof(SelectedKey));
                    OnPropertyChanged(nameof(SelectedIntKey));
                    break;
                case nameof(SingleSelectBaseViewModel.SelectedValue):
                    ShowValue();
                    OnPropertyChanged(nameof(SelectedValue));
                    OnPropertyChanged(nameof(StringValue));
                    break;
            }
        }
    }
}
