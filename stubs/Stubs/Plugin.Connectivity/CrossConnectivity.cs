// Stands in for CrossConnectivity of Xam.Plugin.Connectivity (Plugin.Connectivity): watches the
// machine's network interfaces through System.Net.NetworkInformation.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        static readonly Lazy<IConnectivity> implementation = new Lazy<IConnectivity>(() => new NetworkConnectivity(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        public static IConnectivity Current => implementation.Value;
    }

    public class NetworkConnectivity : IConnectivity
    {
        public event EventHandler<ConnectivityTypeChangedEventArgs> ConnectivityTypeChanged;

        public NetworkConnectivity()
        {
            NetworkChange.NetworkAddressChanged += (sender, e) => Raise();
            NetworkChange.NetworkAvailabilityChanged += (sender, e) => Raise();
        }

        static bool AnyInterfaceUp()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces().Any(ni =>
                    ni.OperationalStatus == OperationalStatus.Up &&
                    ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel);
            }
            catch (NetworkInformationException)
            {
                return false;
            }
        }

        void Raise()
        {
            // The arguments here carry only IsConnected; the plugin's also list the
            // ConnectionTypes.
            ConnectivityTypeChanged?.Invoke(this, new ConnectivityTypeChangedEventArgs { IsConnected = AnyInterfaceUp() });
        }
    }
}
