// Stands in for the server half of the outside local-RPC library: listens at an interface id and
// endpoint on a local socket and answers each request with what its handler returns.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Braribex.Identity.RpcLibrary
{
    public class RpcServerApi : IDisposable
    {
        private readonly Socket _listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        private readonly Func<byte[], Task<byte[]>> _onExecute;
        private readonly string _path;

        /// <summary>
        /// Starts listening at once. A handler that throws ends the call without a reply, which
        /// the client sees as RPC_S_CALL_FAILED.
        /// </summary>
        public RpcServerApi(Guid iid, RpcProtseq protocol, string endpoint, Func<byte[], Task<byte[]>> onExecute)
        {
            _onExecute = onExecute;
            _path = RpcEndpoint.PathOf(iid, endpoint);
            File.Delete(_path);
            _listener.Bind(RpcEndpoint.Of(iid, endpoint));
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(_path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            _listener.Listen(64);
            _ = AcceptLoopAsync();
        }

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                Socket client;
                try
                {
                    client = await _listener.AcceptAsync();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return;
                }
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(Socket client)
        {
            using (var stream = new NetworkStream(client, true))
            {
                try
                {
                    var reply = await _onExecute(await RpcEndpoint.ReadAsync(stream));
                    await RpcEndpoint.WriteAsync(stream, reply);
                }
                catch (Exception e)
                {
                    Log.Verbose("call ended without reply: {0}", e.Message);
                }
            }
        }

        public void Dispose()
        {
            _listener.Dispose();
            File.Delete(_path);
        }
    }
}
