using System;
using System.Management;

namespace Braribex.Vita.Core.Runtime
{
    public static class UserManager
    {
        /// <summary>
        /// The user signed in at the console (DOMAIN\name), or null when there is none or off
        /// Windows.
        /// </summary>
        public static string GetFirstActiveUser()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem"))
                using (var results = searcher.Get())
                {
                    foreach (var result in results)
                    {
                        var userName = result["UserName"] as string;
                        if (!string.IsNullOrWhiteSpace(userName))
                        {
                            return userName;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // WMI is Windows-only.
            }
            return null;
        }
    }
}
