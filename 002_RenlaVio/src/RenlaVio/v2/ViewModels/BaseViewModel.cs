/*
 * Base for view models: each property-change notification is recorded through LogHistory before
 * subscribers are told, and subclasses override InitializeAsync to set up from passed data.
 */
using Prilatix;
using Plugin.Connectivity;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace RenlaVio.v2.ViewModels
{
    /// <summary>
    /// Base view model - used for all view models.
    /// </summary>
    public class BaseViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        public virtual Task InitializeAsync(object data)
        {
            // Returns an already-completed task, so callers can await this without an override.
            return Task.FromResult(false);
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Logged before invoking subscribers, so the entry exists even if a handler throws;
            // the name comes from the calling setter when omitted.
            LogHistory.AddPropertyChange(propertyName, this);
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
