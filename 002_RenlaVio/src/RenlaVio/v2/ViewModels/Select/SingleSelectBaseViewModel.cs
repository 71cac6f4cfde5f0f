/*
 * A base for single selection that keeps SelectedKey and SelectedValue in step. Setting the key
 * calls LoadSelectedValue, and setting the value copies its Key into SelectedKey, or null when the
 * value is null. The inequality checks in both setters end the round trip: once the key set by a
 * value equals the current one, no further change fires.
 */
using System.Runtime.CompilerServices;
using Eto.Forms;

namespace RenlaVio.v2.ViewModels.Select
{
    public abstract class SingleSelectBaseViewModel : SelectBaseViewModel
    {
        private string _selectedKey;
        private IListItem _selectedValue;

        public string SelectedKey
        {
            get { return _selectedKey; }
            set
            {
                if (_selectedKey != value)
                {
                    _selectedKey = value;
                    OnPropertyChanged(nameof(SelectedKey));
                }
            }
        }

        public IListItem SelectedValue
        {
            get { return _selectedValue; }
            set
            {
                if (_selectedValue != value)
                {
                    _selectedValue = value;
                    OnPropertyChanged(nameof(SelectedValue));
                }
            }
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            switch (propertyName)
            {
                case nameof(SelectedKey):
                    LoadSelectedValue();
                    break;
                case nameof(SelectedValue):
                    SelectedKey = SelectedValue?.Key;
                    break;
            }
        }
    }
}
