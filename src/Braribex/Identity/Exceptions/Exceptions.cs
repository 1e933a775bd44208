using System;
using Braribex.Identity.RpcLibrary;

namespace Braribex.Identity.Exceptions
{
    /// <summary>
    /// A failed account call, with the ResponseCode it failed with.
    /// </summary>
    public class IdentityException : Exception
    {
        public IdentityException(ResponseCode code)
            : base("account call failed: " + code)
        {
            this.code = code;
        }

        public ResponseCode code { get; private set; }
    }

    public class BadRequestException : IdentityException
    {
        public BadRequestException() : base(ResponseCode.BAD_REQUEST) { }
    }

    public class UnexpectedException : IdentityException
    {
        public UnexpectedException() : base(ResponseCode.UNEXPECTED) { }
    }

    public static class ExceptionUtil
    {
        /// <summary>
        /// Returns for SUCCESS and throws IdentityException with the service's code otherwise.
        /// </summary>
        public static void Assert(int result)
        {
            if ((ResponseCode)result != ResponseCode.SUCCESS)
            {
                throw new IdentityException((ResponseCode)result);
            }
        }

        /// <summary>
        /// An unreachable or failed service throws SERVICE_UNAVAILABLE; other codes return, so the
        /// caller rethrows its RpcException.
        /// </summary>
        public static void Assert(RpcError e)
        {
            if (e == RpcError.RPC_S_SERVER_UNAVAILABLE || e == RpcError.RPC_S_CALL_FAILED)
            {
                throw new IdentityException(ResponseCode.SERVICE_UNAVAILABLE);
            }
        }
    }
}
