/*
 * Checks the route to a fixed host in the style of traceroute. GetTraceRouteList pings with TTL 1,
 * 2, 3 and so on, adds each answering hop's stopwatch time to m_totalSpend, and sets
 * m_reachEndPoint when the target itself replies. CheckTraceroute resets those two fields and runs
 * the trace. It returns 1 only if the target was reached and the summed time is below
 * TIME_CRITERIA; otherwise it stores the localized failure text and returns -1. The two fields
 * carry one run's state between the methods, so two runs on one instance at once would mix their
 * results.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace ObveRio.Model.ItemsCheckImpl
{
    class CheckTraceRoute : CheckItemBase
    {
        private const string TARGET_URL = "blob-cn.example";
        /// <summary>
        /// Probe payload, sent as its ASCII bytes.
        /// </summary>
        private const string DATA = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
        private bool m_reachEndPoint = false;
        private double m_totalSpend = 0;

        /// <summary>
        /// Limit in milliseconds on the sum of all recorded hop times, not on a single hop.
        /// </summary>
        private const int TIME_CRITERIA = 10000;
        /// <summary>
        /// Per-probe timeout in milliseconds, given to Ping.Send.
        /// </summary>
        private const int PING_TIMEOUT = 10000;

        /// <summary>
        /// One answering hop: its TTL as Node, the replying address, the elapsed milliseconds and
        /// the IPStatus name.
        /// </summary>
        private class TraceRouteInfo
        {
            public int Node { get; set; }
            public string Status { get; set; }
            public long Time { get; set; }
            public string IP { get; set; }
            public string HostName { get; set; }
        }

        public CheckTraceRoute()
        {
        }

        public override int StartCheck()
        {
            return CheckTraceroute();
    }

    public override string ContentMsg
    {
      get { return _contentMsg; }
      set { _contentMsg = value; }
    }

    public override string StartCheckMsg
    {
      get { return Braribex.Tellemex.Globalization.Properties.Resources.vivediag_checkitem_traceroute_start; }
    }

    private static readonly ILog s_log = LogManager.GetLogger(typeof(CheckTraceRoute));

    public int CheckTraceroute()
    {
      int iRet = 0;

            // Reset first, because GetTraceRouteList only sets or adds to these fields.
            m_reachEndPoint = false;
            m_totalSpend = 0;

            List<TraceRouteInfo> traceRouteResults = new List<TraceRouteInfo>();

            GetTraceRouteList(traceRouteResults, 1, TARGET_URL);

            try
            {
                // Example: hops timed 5, 12 and 30 ms, with the last one replying Success, sum to
                // 47 ms, which is below 10000, so the check passes. Without a Success reply the
                // check fails whatever the time.
                if (m_reachEndPoint && m_totalSpend < TIME_CRITERIA)
                    return 1;

                ContentMsg = Braribex.Tellemex.Globalization.Properties.Resources.vivediag_checkitem_traceroute_fail;
                return -1;
            }
            catch (Exception)
            {
                ContentMsg = Braribex.Tellemex.Globalization.Properties.Resources.vivediag_checkitem_traceroute_fail;
                iRet = -1;
            }

            return iRet;
        }

        /// <summary>
        /// Sends one probe with TTL = ttl and recurses with TTL + 1 while hops
        /// answer TtlExpired. Any other status, or an exception, ends the trace.
        /// </summary>
        private void GetTraceRouteList(List<TraceRouteInfo> traceRouteResults, int ttl, string targetUri = TARGET_URL)
        {
            try
            {
                Ping ping = new Ping();
                // The second argument sets the don't-fragment flag on the probe.
                PingOptions pingOptions = new PingOptions(ttl, true);
                byte[] data = Encoding.ASCII.GetBytes(DATA);

                PingReply pingReply = null;

                Stopwatch sw = new Stopwatch();
                sw.Start();

                pingReply = ping.Send(targetUri, PING_TIMEOUT, data, pingOptions);

                sw.Stop();

                if (pingReply.Status == IPStatus.Success || pingReply.Status == IPStatus.TtlExpired)
                {
                    // The time comes from the stopwatch around the whole Send call, not from the
                    // reply's RoundtripTime.
                    m_totalSpend += sw.ElapsedMilliseconds;

                    traceRouteResults.Add(new TraceRouteInfo()
                    {
                        Node = ttl,
                        IP = pingReply.Address.ToString(),
                        Time = sw.ElapsedMilliseconds,
                        Status = pingReply.Status.ToString()
                    });

                    if (pingReply.Status == IPStatus.Success)
                        m_reachEndPoint = true;

                    s_log.Debug("[TraceRoute] Node:" + ttl + 
                        ", IP:" + pingReply.Address.ToString() +
                        ", Time: " + sw.ElapsedMilliseconds + 
                        ", Status:" + pingReply.Status.ToString());
                }

                // Each TtlExpired reply adds one level of recursion. A timeout or any other status
                // ends the trace at this TTL, with m_reachEndPoint still false.
                if (pingReply.Status == IPStatus.TtlExpired)
                    GetTraceRouteList(traceRouteResults, ttl + 1, targetUri);
            }
            catch (Exception e)
            {
                s_log.Debug("[TraceRoute] Exception: " + targetUri + " " + e.ToString());
            }
        }

        /// <summary>
        /// Returns the DNS host name for an address or name, or an empty string when the lookup
        /// throws.
        /// </summary>
        private string ipConvertToHostName(string host)
        {
            string hostName = "";

            try
            {
                var result = Dns.GetHostEntry(host);
                hostName = result.HostName;

                return result.HostName;
            }
            catch (Exception)
            {
            }

            return hostName;
        }
    }
}
