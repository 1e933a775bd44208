/*
 * Classifies the running Windows installation as a client or a server edition.
 * CheckOsProductTypeInPlatform calls GetVersionExW first and queries WMI's Win32_OperatingSystem
 * only when that call fails. IsClientProduct builds on CheckOsProductType, so it is false off
 * Windows and whenever the type stays Unknown.
 */
namespace Braribex.Tellemex.Platform.Diagnostics.System
{
    using global::System;
    using global::System.Management;
    using global::System.Runtime.InteropServices;
    using Braribex.Vita.Core.Log;
    using Braribex.Vita.Core.Runtime;
    using WindowsInterop = Braribex.Tellemex.Platform.Interop.Windows;

    internal static class PlatformManager
    {
        public static OsProductType CheckOsProductType()
        {
            return Platform.IsWindows ? Windows.CheckOsProductTypeInPlatform() : OsProductType.Unknown;
        }

        public static bool IsClientProduct()
        {
            return CheckOsProductType() == OsProductType.Client;
        }

        public enum OsProductType
        {
            Unknown,
            Client,
            Server
        }

        internal static class Windows
        {
            internal static OsProductType CheckOsProductTypeInPlatform()
            {
                var detectedProductType = CheckOsProductTypeFromPlatformApi();
                if (detectedProductType == OsProductType.Unknown)
                {
                    detectedProductType = CheckOsProductTypeFromManagementObject();
                }
                return detectedProductType;
            }

            private static OsProductType CheckOsProductTypeFromManagementObject()
            {
                try
                {
                    // Both the searcher and the result collection are disposed by their using
                    // blocks, and the object that is read is disposed once its ProductType has
                    // been taken.
                    using (var querySearcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                    {
                        using (var results = querySearcher.Get())
                        {
                            foreach (var result in results)
                            {
                                var managementObject = result as ManagementObject;
                                if (managementObject == null)
                                {
                                    continue;
                                }

                                // The property is unboxed to uint, so a null or differently typed
                                // value throws here and ends in the catch below, which yields
                                // Unknown.
                                var productType = (uint)managementObject.GetPropertyValue("ProductType");
                                managementObject.Dispose();
                                // Only the first ManagementObject is examined. Product type 1
                                // marks a workstation, and every other value, such as a domain
                                // controller or server, maps to Server.
                                if (productType == 1U)
                                {
                                    return OsProductType.Client;
                                }
                                return OsProductType.Server;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(PlatformManager)).Error("Can not detect product type via management object. ", e, "CheckOsProductTypeFromManagementObject");
                }
                return OsProductType.Unknown;
            }

            private static OsProductType CheckOsProductTypeFromPlatformApi()
            {
                // The size field must hold the struct size before the call so the API knows which
                // structure layout it is filling.
                var osVer = new WindowsInterop.OsVersionInfoExW
                {
                    dwOSVersionInfoSize = Marshal.SizeOf(typeof (WindowsInterop.OsVersionInfoExW))
                };

                if (WindowsInterop.GetVersionExW(ref osVer))
                {
                    // This follows the same rule as the WMI path: 1 means a workstation, and
                    // anything else is treated as a server.
                    if (osVer.wProductType == 1)
                    {
                        return OsProductType.Client;
                    }
                    return OsProductType.Server;
                }
                // Returning Unknown here is what triggers the WMI fallback in
                // CheckOsProductTypeInPlatform.
                Logger.GetInstance(typeof(PlatformManager)).Error("Can not detect product type via platform API. GLE: " + Marshal.GetLastWin32Error(), "CheckOsProductTypeFromPlatformApi");
                return OsProductType.Unknown;
            }
        }
    }
}
