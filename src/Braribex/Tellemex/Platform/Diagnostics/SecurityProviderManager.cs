/*
 * Collects the security products registered with Windows Security Center by querying WMI for
 * antivirus, antispyware and firewall product classes in turn. Each instance contributes its
 * instance GUID as Id and its display name as Name. A GUID already listed from an earlier class is
 * not added again. Off Windows, the public method returns an empty list.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Runtime;

namespace Braribex.Tellemex.Platform.Diagnostics
{
    internal class SecurityProviderManager
    {
        public class SecurityProviderInfo
        {
            public string Id { get; set; }

            public string Name { get; set; }
        }

        public static List<SecurityProviderInfo> GetProviderList()
        {
            List<SecurityProviderInfo> list = null;
            if (Braribex.Vita.Core.Runtime.Platform.IsWindows)
            {
                list = Windows.GetProviderListInPlatform();
            }
            return list ?? new List<SecurityProviderInfo>();
        }

        internal class Windows
        {
            internal static List<SecurityProviderInfo> GetProviderListInPlatform()
            {
                var list = new List<SecurityProviderInfo>();
                // Queried in this order, so when one product is registered under several classes
                // the name from the first class wins.
                string[] wmiClasses =
                {
                    "AntivirusProduct",
                    "AntiSpywareProduct",
                    "FirewallProduct"
                };
                var listedIds = new HashSet<string>();
                foreach (string wmiClass in wmiClasses)
                {
                    // Each class has its own try, so a failed query is logged and the remaining
                    // classes are still queried, leaving partial results.
                    try
                    {
                        using (var managementObjectSearcher = new ManagementObjectSearcher("root\\SecurityCenter2", "SELECT * FROM " + wmiClass))
                        {
                            using (var managementObjectCollection = managementObjectSearcher.Get())
                            {
                                foreach (var managementBaseObject in managementObjectCollection)
                                {
                                    var managementObject = managementBaseObject as ManagementObject;
                                    if (managementObject != null)
                                    {
                                        // A property value that is not a string makes the cast
                                        // throw, which abandons the rest of this class's instances
                                        // through the catch.
                                        string instanceGuid = (string)managementObject.GetPropertyValue("instanceGuid");
                                        string displayName = (string)managementObject.GetPropertyValue("displayName");
                                        managementObject.Dispose();
                                        // Instances lacking either value are skipped; listedIds
                                        // removes duplicates across all three classes.
                                        if (!string.IsNullOrWhiteSpace(instanceGuid) && !string.IsNullOrWhiteSpace(displayName) && !listedIds.Contains(instanceGuid))
                                        {
                                            var item = new SecurityProviderInfo
                                            {
                                                Id = instanceGuid,
                                                Name = displayName
                                            };
                                            list.Add(item);
                                            listedIds.Add(instanceGuid);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.GetInstance(typeof(SecurityProviderManager)).Error("Can not detect security provider via management object. ", ex, "GetProviderListInPlatform");
                    }
                }
                return list;
            }
        }
    }
}
