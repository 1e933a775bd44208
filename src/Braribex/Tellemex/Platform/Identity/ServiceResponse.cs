/*
 * Result of one ServiceRequest: the classified outcome, the HTTP status and headers when a reply
 * was received, the body text, and any caught exception.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Braribex.Tellemex.Platform.Identity
{
    internal class ServiceResponse
    {
        public enum ResponseStatus
        {
            /// <summary>
            /// As the first member, Unknown is the value of a response whose status is never
            /// assigned.
            /// </summary>
            Unknown,
            Ok,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            NotAvailable,
            InsufficientPermission,
        }

        public string Content { get; set; }

        public Exception Error { get; set; }

        public HttpStatusCode HttpStatus { get; set; }

        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        public ResponseStatus Status { get; set; }
    }
}
