using System;
using System.Linq;
using System.ServiceProcess;

namespace Braribex.Vita.Core.Runtime
{
    public static class ServiceManager
    {
        /// <summary>
        /// Whether a Windows service of this name is installed; false off Windows or on failure.
        /// </summary>
        public static bool CheckIfExists(string serviceName)
        {
            try
            {
                return ServiceController.GetServices().Any(service =>
                    string.Equals(service.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
