using System.ComponentModel;
using System.Runtime.CompilerServices;
using Eto.Forms;

namespace RenlaVio.v2.Models
{
    /// <summary>
    /// A row of a listing or the record of a detail view: it holds the object and the state the
    /// grid cells bind to, so a row keeps its identity while the object inside it is replaced.
    /// </summary>
    public class ObjectReference : IListItem, INotifyPropertyChanged
    {
        private bool _isLoading;
        private bool _isSendingToServer;
        private string _refreshManager;
        private IListItem _value;

        public event PropertyChangedEventHandler PropertyChanged;

        public IListItem Value
        {
            get => _value;
            set
            {
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(Key));
                    OnPropertyChanged(nameof(Text));
                }
            }
        }

        public string Key => _value?.Key;

        public string Text
        {
            get => _value?.Text;
            set
            {
                if (_value != null)
                {
                    _value.Text = value;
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
                    OnPropertyChanged();
                }
            }
        }

        public bool IsSendingToServer
        {
            get => _isSendingToServer;
            set
            {
                if (_isSendingToServer != value)
                {
                    _isSendingToServer = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Key of the manager that edits this row in the grid; cells bound to it redraw when the
        /// manager is ready.
        /// </summary>
        public string RefreshManager
        {
            get => _refreshManager;
            set
            {
                if (_refreshManager != value)
                {
                    _refreshManager = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Tells the bound cells that the object changed in place.
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged(nameof(Value));
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
