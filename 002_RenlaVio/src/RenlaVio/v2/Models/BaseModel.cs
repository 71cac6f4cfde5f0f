using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RenlaVio.v2.Models
{
    /// <summary>
    /// Base for the list and tool panel models: raises PropertyChanged for the views bound to
    /// them.
    /// </summary>
    public abstract class BaseModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
