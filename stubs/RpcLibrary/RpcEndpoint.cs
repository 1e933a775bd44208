// Part of the stand-in for the outside local-RPC library: where an (interface, endpoint) pair
// listens, and how one request and its reply travel over the local socket.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Braribex.Identity.RpcLibrary
{
    internal static class RpcEndpoint
    {
        /// <summary>
        /// A Unix domain socket file in the temp folder, named from the interface id and endpoint.
        /// </summary>
        public static UnixDomainSocketEndPoint Of(Guid iid, string endpoint)
        {
            return new UnixDomainSocketEndPoint(PathOf(iid, endpoint));
        }

        public static string PathOf(Guid iid, string endpoint)
        {
            return Path.Combine(Path.GetTempPath(), "rpc-" + iid.ToString("N") + "-" + endpoint + ".sock");
        }

        /// <summary>
        /// A message is its length (4 bytes, little endian) followed by its bytes.
        /// </summary>
        public static async Task WriteAsync(Stream stream, byte[] message)
        {
            await stream.WriteAsync(BitConverter.GetBytes(message.Length));
            await stream.WriteAsync(message);
            await stream.FlushAsync();
        }

        public static async Task<byte[]> ReadAsync(Stream stream)
        {
            var length = new byte[4];
            await stream.ReadExactlyAsync(length);
            var message = new byte[BitConverter.ToInt32(length)];
            await stream.ReadExactlyAsync(message);
            return message;
        }
    }
}
