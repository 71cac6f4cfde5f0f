// Stands in for ConnectivityTypeChangedEventArgs of Xam.Plugin.Connectivity
// (Plugin.Connectivity.Abstractions).
using System;

namespace Plugin.Connectivity.Abstractions
{
    public class ConnectivityTypeChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Whether any network interface other than loopback or tunnel was up at the change.
        /// </summary>
        public bool IsConnected { get; set; }
    }
}
