using Eto.Forms;

namespace RenlaVio.v2.Models
{
    /// <summary>
    /// One row of a list: holds the object shown in it, so the row can be given another object
    /// without the grid losing its reference. Text and Key are those of the object held.
    /// </summary>
    public class ObjectReference : BaseModel, IListItem
    {
        private IListItem _value;
        private bool _isLoading;
        private string _refreshManager;

        public IListItem Value
        {
            get => _value;
            set
            {
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged(nameof(Value));
                }
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    OnPropertyChanged(nameof(IsLoading));
                }
            }
        }

        /// <summary>
        /// Set while the object is being sent to the server, so it is not sent twice.
        /// </summary>
        public bool IsSendingToServer { get; set; }

        /// <summary>
        /// Key of the row's manager, set once the manager has finished loading.
        /// </summary>
        public string RefreshManager
        {
            get => _refreshManager;
            set
            {
                if (_refreshManager != value)
                {
                    _refreshManager = value;
                    OnPropertyChanged(nameof(RefreshManager));
                }
            }
        }

        public string Text
        {
            get => Value?.Text;
            set
            {
                if (Value != null)
                    Value.Text = value;
            }
        }

        public string Key => Value?.Key;

        /// <summary>
        /// Tells the bound cells to read the object again, also when it is the same instance.
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged(nameof(Value));
        }
    }
}
