using System;
using System.Net;
using System.Net.Sockets;

namespace Braribex.Vita.Core.Net
{
    public static class LocalPortManager
    {
        /// <summary>
        /// A loopback TCP port that is free now, or -1 when none could be had.
        /// </summary>
        public static int GetRandomUnusedPort()
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint) listener.LocalEndpoint).Port;
                listener.Stop();
                return port;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
