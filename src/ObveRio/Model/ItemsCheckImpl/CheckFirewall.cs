/*
 * Reports whether an enabled firewall product is registered with the Windows Security Center,
 * which it queries through WMI. CheckFireWallStatus collects one line per enabled product, then
 * turns that list into ContentMsg and a CheckItemResult value; StartCheck simply returns that
 * value.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Braribex.Tellemex.Globalization.Properties;

namespace ObveRio.Model.ItemsCheckImpl
{
    class CheckFirewall : CheckItemBase
    {
        const string CLSID_FIREWALL_MANAGER = "{304CE942-6E39-40D8-943A-B913C40C9CD4}";
        public CheckFirewall() { }
        public override int StartCheck()
        {
            return CheckFireWallStatus();
        }

        public override string ContentMsg { get { return _contentMsg; } set { _contentMsg = value; } }
        public override string StartCheckMsg { get { return Resources.vivediag_checkitem_firewall_start; } }

        public int CheckFireWallStatus()
        {
            int result = 0;
            List<String> firewallInstalled = new List<String>();
            try
            {
                String temp = "";
                // Windows versions with a major number above 5 expose the SecurityCenter2
                // namespace, and older ones use SecurityCenter; with localhost the path becomes
                // \\localhost\root\SecurityCenter2.
                String scope = System.Environment.OSVersion.Version.Major > 5 ? "SecurityCenter2" : "SecurityCenter";
                ManagementScope ms = new ManagementScope(String.Format("\\\\{0}\\root\\{1}", "localhost", scope), null);
                ms.Connect();
                ObjectQuery oq = new ObjectQuery("SELECT * FROM FirewallProduct");
                ManagementObjectSearcher query1 = new ManagementObjectSearcher(ms, oq);
                foreach (ManagementObject item in query1.Get())
                {
                    temp = "";
                    temp += "Firewall: " + item["displayName"];
                    // On these older versions the enabled value is only written to the console, so
                    // no product is added to the list and the check ends as Pass.
                    if (Environment.OSVersion.Version.Major < 6)
                    {
                        Console.WriteLine("{0,-35} {1,-40}", "Enabled", item["enabled"]);
                    }
                    else
                    {
                        int fireWallStatus = Convert.ToInt32(item["productState"]);
                        // A product counts as enabled when the enabled bit of the state's middle
                        // byte is set.
                        if ((fireWallStatus & 0x1000) != 0)
                        {
                            temp += " Enable";
                            firewallInstalled.Add(temp);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any WMI failure is only logged; products found before the failure are kept, and
                // if none were found the check reports Pass.
                Console.WriteLine(String.Format("Exception {0} Trace {1}", ex.Message, ex.StackTrace));
            }


            // Finding an enabled firewall is the failing outcome: ContentMsg starts with the fail
            // text and gets one "Firewall: name Enable" line per product.
            if (firewallInstalled.Count > 0)
            {
                ContentMsg = Resources.vivediag_checkitem_firewall_fail;
                result = (int)CheckItemResult.Fail;
                foreach (var s in firewallInstalled)
                {
                    ContentMsg += Environment.NewLine + s;
                }
            }
            else
            {
                result = (int)CheckItemResult.Pass;
                ContentMsg = "No Firewall Program found";
            }

            return result;
        }
    }
}
