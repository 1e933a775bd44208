// Stands in for the outside local-RPC library's client (Windows ncalrpc): each request's bytes go
// to the listener of its interface id and endpoint over a local socket, and the reply comes back.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Braribex.Identity.RpcLibrary;

namespace Braribex.Identity.RpcTransport
{
    public class RpcClientApi
    {
        /// <summary>
        /// The calling user. A local socket file is reached only by users its permissions allow.
        /// </summary>
        public static readonly NetworkCredential Self = CredentialCache.DefaultNetworkCredentials;

        private readonly Guid _iid;
        private readonly string _endpoint;

        public RpcClientApi(Guid iid, RpcProtseq protocol, string server, string endpoint)
        {
            _iid = iid;
            _endpoint = endpoint;
        }

        /// <summary>
        /// Only the calling user (Self) is supported, which a local socket always is.
        /// </summary>
        public void AuthenticateAs(NetworkCredential credentials)
        {
            if (credentials != Self)
            {
                throw new NotSupportedException("only RpcClientApi.Self is supported");
            }
        }

        /// <summary>
        /// Throws RpcException: RPC_S_SERVER_UNAVAILABLE when nothing listens at the endpoint,
        /// RPC_S_CALL_FAILED when the call breaks off before the reply.
        /// </summary>
        public byte[] Execute(byte[] input)
        {
            return CallAsync(input).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Never faults: the outcome is in the response's result.
        /// </summary>
        public async Task<ExecuteAsyncResponse> ExecuteAsync(byte[] input)
        {
            try
            {
                return new ExecuteAsyncResponse { result = RpcError.RPC_S_OK, response = await CallAsync(input) };
            }
            catch (RpcException e)
            {
                return new ExecuteAsyncResponse { result = e.RpcError };
            }
        }

        private async Task<byte[]> CallAsync(byte[] input)
        {
            Log.Verbose("call {0} endpoint={1}, {2} bytes", _iid, _endpoint, input.Length);
            using (var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
            {
                try
                {
                    await socket.ConnectAsync(RpcEndpoint.Of(_iid, _endpoint));
                }
                catch (SocketException e)
                {
                    Log.Verbose("endpoint={0} unavailable: {1}", _endpoint, e.Message);
                    throw new RpcException(RpcError.RPC_S_SERVER_UNAVAILABLE, e);
                }
                try
                {
                    using (var stream = new NetworkStream(socket))
                    {
                        await RpcEndpoint.WriteAsync(stream, input);
                        return await RpcEndpoint.ReadAsync(stream);
                    }
                }
                catch (Exception e) when (e is System.IO.IOException || e is SocketException)
                {
                    Log.Verbose("endpoint={0} call failed: {1}", _endpoint, e.Message);
                    throw new RpcException(RpcError.RPC_S_CALL_FAILED, e);
                }
            }
        }

        public class ExecuteAsyncResponse
        {
            public RpcError result;
            public byte[] response;
        }
    }
}
