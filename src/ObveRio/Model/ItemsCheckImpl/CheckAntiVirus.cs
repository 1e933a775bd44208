/*
 * Queries WMI SecurityCenter2 on the local machine for anti-virus products, keeps those whose
 * product state passes a hex test, and turns the result into a check outcome and message. Finding
 * any such product yields Fail with the product names listed, and finding none yields Pass.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Braribex.Tellemex.Globalization.Properties;

namespace ObveRio.Model.ItemsCheckImpl
{
    class CheckAntiVirus : CheckItemBase
    {
        public CheckAntiVirus() { }
        public override int StartCheck()
        {
           return  CheckAntivirusInstalled();
        }

        private static List<String> AntivirusInstalled()
        {
            List<String> installedAntiVirus = new List<String>();

            // Builds a path of the form \\MACHINE\root\SecurityCenter2 from the local machine
            // name.
            string wmipathstr = @"\\" + Environment.MachineName + @"\root\SecurityCenter2";

            try
            {
                String temp = "";
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmipathstr, "SELECT * FROM AntivirusProduct");
                foreach (ManagementObject av in searcher.Get())
                {
                    temp = "";
                    temp += av["displayName"];
                    int number = Convert.ToInt32(av["productState"]);
                    // productState is formatted as uppercase hex, and the characters at index 1
                    // and 2 are compared with 10 and 11; a product is kept only on a match.
                    String result = number.ToString("X");
                    String subString = result.Substring(1, 2);
                    if (subString.Equals("10") || subString.Equals("11"))
                    {
                        installedAntiVirus.Add(temp);
                    }
                }
            }
            catch (Exception)
            {
            }
            // Any exception, including a hex string too short for Substring, ends the loop and
            // returns the names collected so far, so a failed query can still lead to Pass.
            return installedAntiVirus;
        }

        public override string ContentMsg { get { return _contentMsg; } set { _contentMsg = value; } }

        public override string StartCheckMsg { get { return Resources.vivediag_checkitem_antivirus_start; } }

        public int CheckAntivirusInstalled()
        {
            int result = 0;
            List<String> antiVirusInstalled = AntivirusInstalled();
            if (antiVirusInstalled.Count > 0)
            {
                ContentMsg = Resources.vivediag_checkitem_antivirus_fail;
                result = (int)CheckItemResult.Fail;
                foreach (var s in antiVirusInstalled)
                {
                    ContentMsg += Environment.NewLine + s;
                }
            }
            else
            {
                result = (int)CheckItemResult.Pass;
                ContentMsg = "No AntiVirus Program found";
            }

            return result;
        }
    }
}
