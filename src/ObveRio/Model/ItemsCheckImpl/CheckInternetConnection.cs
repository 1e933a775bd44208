/*
 * Tests internet access with a single ICMP ping. A successful reply maps to Pass, and anything
 * else, including exceptions, maps to Fail with a localized message.
 */
using System;
using Braribex.Tellemex.Globalization.Properties;

namespace ObveRio.Model.ItemsCheckImpl
{
    class CheckInternetConnection : CheckItemBase
    {
        public CheckInternetConnection() { }

        public override int StartCheck()
        {
            return CheckInternetStatus();
        }

        public override string ContentMsg { get { return _contentMsg; } set { _contentMsg = value; } }
        public override string StartCheckMsg { get { return Resources.vivediag_checkitem_internet_start; } }

        public int CheckInternetStatus()
        {
            int result = 0;
            try
            {
                System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
                String host = "google.com";
                // Sends a 32-byte zero-filled payload and waits at most 1000 milliseconds, so a
                // slower reply counts as a failure.
                byte[] buffer = new byte[32];
                int timeout = 1000;
                System.Net.NetworkInformation.PingOptions pingOptions = new System.Net.NetworkInformation.PingOptions();
                // Ping.Send with a host name resolves it first; a resolution failure throws and is
                // handled by the catch below as Fail.
                System.Net.NetworkInformation.PingReply reply = ping.Send(host, timeout, buffer, pingOptions);
                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    result = (int)CheckItemResult.Pass;
                    // On success the message is a fixed non-localized word rather than a resource
                    // string.
                    ContentMsg = "Internet";
                }
                else
                {
                    result = (int)CheckItemResult.Fail;
                    ContentMsg = Resources.vivediag_checkitem_internet_fail;
                }
            }
            catch (Exception)
            {
                ContentMsg = Resources.vivediag_checkitem_internet_fail;
                result = (int)CheckItemResult.Fail;
            }

            return result;
        }
    }
}
