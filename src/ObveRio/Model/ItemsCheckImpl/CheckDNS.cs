/*
 * Tests name resolution by looking up a fixed host with Dns.GetHostEntry. StartCheck returns 1
 * when at least one address comes back and -1 otherwise, and on failure it leaves the localized
 * failure text in ContentMsg for the caller.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Net;

namespace ObveRio.Model.ItemsCheckImpl
{
  class CheckDNS: CheckItemBase
  {
    /// <summary>
    /// This host is looked up on every run, and CheckTraceRoute probes the same name.
    /// </summary>
    private const string m_testHostName = "blob-cn.example";

        private static readonly ILog s_log = LogManager.GetLogger(typeof(CheckDNS));

        public CheckDNS()
    {
    }

    public override int StartCheck()
    {
      return CheckDNSServer();
    }

    public override string ContentMsg
    {
      get { return _contentMsg; }
      set { _contentMsg = value; }
    }

    public override string StartCheckMsg
    {
      get { return Braribex.Tellemex.Globalization.Properties.Resources.vivediag_checkitem_dns_start; }
    }

    public int CheckDNSServer()
    {
      // Both branches of the try and the catch overwrite this, so callers only ever get 1 or -1.
      int iRet = 0;

            List<string> ipAddressList = new List<string>();

            IPHostEntry hostEntry;            

            try
            {
                // Passes when the host in m_testHostName resolves to at least one address. An empty
                // result or any exception returns -1 and sets the failure message.
                hostEntry = Dns.GetHostEntry(m_testHostName);

                // Addresses are turned into strings only so they can be counted.
                foreach (IPAddress ip in hostEntry.AddressList)
                {
                    ipAddressList.Add(ip.ToString());
                }

                if (ipAddressList.Count == 0)
                {
                    s_log.Debug("[CheckDNS] Fail in " + m_testHostName);
                    ContentMsg = Braribex.Tellemex.Globalization.Properties.Resources.vivediag_checkitem_dns_fail;                    
                    iRet = -1;
                }
                else
                {
                    s_log.Debug("[CheckDNS] Pass in " + m_testHostName);
                    iRet = 1;
                }                
            }
            catch (Exception e)
            {
                // The exception text goes only to the debug log; the user gets the same message as
                // for an empty address list.
                s_log.Debug("[CheckDNS] Exception at : " + m_testHostName + " " + e.ToString());
                ContentMsg = Braribex.Tellemex.Globalization.Properties.Resources.vivediag_checkitem_dns_fail;                
                iRet = -1;
            }

            return iRet;
        }
    }
}
