// Stands in for the outside local-RPC library (Windows ncalrpc) that the sign-in client in
// src/Braribex/Identity talks through: its status codes, protocol sequence, exception and log switch.
using System;

namespace Braribex.Identity.RpcLibrary
{
    /// <summary>
    /// Win32 RPC status codes, with their Windows values.
    /// </summary>
    public enum RpcError
    {
        RPC_S_OK = 0,
        RPC_S_SERVER_UNAVAILABLE = 1722,
        RPC_S_CALL_FAILED = 1726,
    }

    /// <summary>
    /// Protocol sequence; only local RPC is carried, over a local socket of this machine.
    /// </summary>
    public enum RpcProtseq
    {
        ncalrpc,
    }

    public class RpcException : Exception
    {
        public RpcException(RpcError error, Exception inner = null)
            : base("RPC call failed: " + error, inner)
        {
            RpcError = error;
        }

        public RpcError RpcError { get; private set; }
    }

    public static class Log
    {
        /// <summary>
        /// When set, each call and its outcome is written to the trace listeners.
        /// </summary>
        public static bool VerboseEnabled;

        internal static void Verbose(string format, params object[] args)
        {
            if (VerboseEnabled)
            {
                System.Diagnostics.Trace.WriteLine(string.Format(format, args), "RPC");
            }
        }
    }
}
