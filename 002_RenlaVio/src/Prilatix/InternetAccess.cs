using System;
using System.Threading.Tasks;
using Prilatix.Services;

namespace Prilatix
{
    /// <summary>
    /// Whether the configured server can be reached. The answer comes from the server
    /// availability check, which runs every 30 seconds and whenever CheckConnection is called.
    /// </summary>
    public static class InternetAccess
    {
        private static readonly ServerAvailabilityService service;
        private static bool offlineMode;

        /// <summary>
        /// The server became reachable (true) or unreachable (false).
        /// </summary>
        public static event EventHandler<bool> ConnectionChanged;

        static InternetAccess()
        {
            service = new ServerAvailabilityService();
            // A server that answers again ends an offline mode set by SetClientMode.
            service.ConnectionChanged += (sender, connected) =>
            {
                if (connected)
                {
                    offlineMode = false;
                }
                ConnectionChanged?.Invoke(null, connected);
            };
            _ = service.CheckConnection();
        }

        public static bool HasInternetAccess
        {
            get { return !offlineMode && service.HasConnection; }
        }

        public static Task<bool> CheckConnection()
        {
            return service.CheckConnection();
        }

        /// <summary>
        /// Points the check at the server of the current configuration.
        /// </summary>
        public static void SetUrl()
        {
            service.SetUrl();
        }

        /// <summary>
        /// The main window starts the client online or offline; offline lasts until the server
        /// answers again.
        /// </summary>
        public static void SetClientMode(bool connected)
        {
            offlineMode = !connected;
        }
    }
}
