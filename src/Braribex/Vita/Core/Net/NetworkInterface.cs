/*
 * Reports whether the machine has a usable network link by looking only at local adapter state:
 * any adapter that is up and is neither loopback nor a tunnel counts, and no host is contacted.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Braribex.Vita.Core.Net
{
    public static class NetworkInterface
    {
        /// <summary>
        /// Whether a network interface other than loopback or a tunnel is up.
        /// </summary>
        public static bool IsInternetAvailable()
        {
            try
            {
                // Fully qualified because this class has the same simple name and would otherwise
                // be resolved instead of the framework type.
                return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Any(nic =>
                    nic.OperationalStatus == OperationalStatus.Up &&
                    nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel);
            }
            catch (Exception)
            {
                // A failing adapter query is treated the same as having no connection.
                return false;
            }
        }
    }
}
