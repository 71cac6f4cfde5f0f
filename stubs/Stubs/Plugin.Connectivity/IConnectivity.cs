// Stands in for the IConnectivity interface of Xam.Plugin.Connectivity
// (Plugin.Connectivity.Abstractions), with the member the application uses.
using System;

namespace Plugin.Connectivity.Abstractions
{
    public interface IConnectivity
    {
        /// <summary>
        /// Raised when the machine's network interfaces or addresses change.
        /// </summary>
        event EventHandler<ConnectivityTypeChangedEventArgs> ConnectivityTypeChanged;
    }
}
