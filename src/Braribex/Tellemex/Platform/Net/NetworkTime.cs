/*
 * Fetches the current time from a configured HTTP time server and exposes it as a status plus a
 * UTC value, so callers can fall back to the local clock when Status is not Ok. Check and
 * CheckAsync run the same sequence: resolve the server URI through GetServerUri, test internet
 * availability, build a request through WebRequestFactory, read the whole body as UTF-8 text, and
 * hand it to the private constructor. That constructor parses a JSON "unixdecimal" field and sets
 * Status and UtcTime. Each early failure returns a placeholder whose Status names the stage that
 * failed, while an exception during the request leaves Status at Unknown and UtcTime at
 * DateTime.MinValue.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Net
{
    /// <summary>
    ///     Network time.
    /// </summary>
    /// <remarks>
    ///     <example>
    ///         <code>
    ///             // Usage
    ///             // check whether the network time is ok before just using it. 
    ///             
    ///             var networkTime = NetworkTime.Check();
    ///             
    ///             if (networkTime.Status == NetworkTime.NetworkTimeStatus.Ok)
    ///             {
    ///                 Logger.GetInstance(typeof(NetworkTime))
    ///                         .Debug($"Network time utc time: {networkTime.UtcTime}");
    ///                 
    ///                 result.TimeUtc = networkTime.UtcTime;
    ///             }
    ///             else
    ///             {
    ///                 result.TimeUtc = DateTime.UtcNow;
    ///             }
    ///         </code>
    ///     </example>
    /// </remarks>
    internal class NetworkTime
    {
        #region Enum

        /// <summary>
        ///     Network time status.
        /// </summary>
        public enum NetworkTimeStatus
        {
            /// <summary>
            ///     Unknown.
            /// </summary>
            Unknown = 0,

            /// <summary>
            ///     Ok.
            /// </summary>
            Ok,

            /// <summary>
            ///     Internet unavailable.
            /// </summary>
            InternetUnavailable,

            /// <summary>
            ///     Invalid response.
            /// </summary>
            InvalidResponse,

            /// <summary>
            ///     Network error.
            /// </summary>
            NetworkError,

            /// <summary>
            ///     Server error.
            /// </summary>
            ServerError
        }

        #endregion

        #region Methods

        /// <summary>
        ///     Check in async.
        /// </summary>
        /// <returns>
        ///     <see cref="NetworkTime"/>
        /// </returns>
        public static async Task<NetworkTime> CheckAsync()
        {
            // An empty string makes the constructor return at once, so this placeholder starts
            // with Status Unknown and UtcTime DateTime.MinValue, and each failure branch below
            // only overwrites Status.
            var result = new NetworkTime(string.Empty);

            var serverUri = GetServerUri();
            if (serverUri == null)
            {
                Logger.GetInstance(typeof(NetworkTime))
                    .Error("Cannot create request uri in async", "CheckAsync");
                result.Status = NetworkTimeStatus.NetworkError;

                return result;
            }

            // Because this runs after the URI check, a bad configured URI is reported as
            // NetworkError even when offline.
            if (!Braribex.Vita.Core.Net.NetworkInterface.IsInternetAvailable())
            {
                result.Status = NetworkTimeStatus.InternetUnavailable;

                return result;
            }

            var httpWebRequest = WebRequestFactory
                .GetInstance().GetHttpWebRequest(serverUri);
            if (httpWebRequest == null)
            {
                Logger.GetInstance(typeof(NetworkTime))
                    .Error("Cannot create request with uri in async: " + serverUri, "CheckAsync");
                result.Status = NetworkTimeStatus.NetworkError;

                return result;
            }

            try
            {
                // ConfigureAwait(false) lets both awaits resume without the caller's
                // synchronization context. Any exception from the request, the read or the
                // constructor lands in the catch below.
                using (var httpWebResponse = await httpWebRequest.GetResponseAsync()
                    .ConfigureAwait(false))
                {
                    if (httpWebResponse == null)
                    {
                        Logger.GetInstance(typeof(NetworkTime))
                            .Error("Cannot get response with uri in async: " + serverUri, "CheckAsync");
                        result.Status = NetworkTimeStatus.ServerError;

                        return result;
                    }

                    using (var responseStream = httpWebResponse.GetResponseStream())
                    {
                        if (responseStream == null)
                        {
                            Logger.GetInstance(typeof(NetworkTime))
                                .Error("Cannot get response stream with uri in async: " + serverUri, "CheckAsync");
                            result.Status = NetworkTimeStatus.InvalidResponse;

                            return result;
                        }

                        using (var streamReader = new StreamReader(responseStream, Encoding.UTF8))
                        {
                            var response = await streamReader.ReadToEndAsync()
                                .ConfigureAwait(false);

                            // Replaces the placeholder only after the whole body has been read, so
                            // from here on Status comes from parsing rather than from the
                            // transport.
                            result = new NetworkTime(response);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged, and result is still the placeholder, so the caller
                // sees Status Unknown rather than NetworkError or ServerError.
                Logger.GetInstance(typeof(NetworkTime))
                    .Error(ex.ToString(), "CheckAsync");
            }

            return result;
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Gets or sets the status.
        /// </summary>
        public NetworkTimeStatus Status { get; set; }

        /// <summary>
        ///     Gets or sets the time UTC.
        /// </summary>
        public DateTime UtcTime { get; set; } = DateTime.MinValue;

        #endregion

        #region Constructors

        /// <summary>
        /// Parses a JSON body whose "unixdecimal" field holds Unix time in seconds with a fraction.
        /// For example, 12.3456 becomes 12345.6, which the long cast truncates to 12345
        /// milliseconds, and Status becomes Ok. Null, empty or whitespace data leaves the defaults
        /// (Unknown, MinValue) untouched.
        /// </summary>
        private NetworkTime(string data)
        {
            if (string.IsNullOrWhiteSpace(data))
            {
                return;
            }

            var dataObject = JsonFactory.GetInstance().GetJsonObject(data);
            // If the JSON factory returns null, the null-conditional yields null and ?? turns it
            // into 0, which the next check reports as InvalidResponse.
            var unixDecimal = dataObject?.ParseDouble("unixdecimal") ?? 0;
            if (unixDecimal <= 0)
            {
                Logger.GetInstance(typeof(NetworkTime))
                    .Error($"unixDecimal: {unixDecimal} <= 0, origin response: {data}",
                        ".ctor");

                Status = NetworkTimeStatus.InvalidResponse;

                return;
            }

            var unixTimestampInMilli = (long) (unixDecimal * 1e3);
            // A positive value below 0.001 passes the first check but truncates to 0 here. For
            // example, 0.0004 becomes 0.4 and then 0, so it is also rejected as InvalidResponse.
            if (unixTimestampInMilli <= 0)
            {
                Logger.GetInstance(typeof(NetworkTime))
                    .Error($"unixTimestampInMilli: {unixTimestampInMilli} <= 0",
                        ".ctor");

                Status = NetworkTimeStatus.InvalidResponse;

                return;
            }

            Status = NetworkTimeStatus.Ok;
            // The millisecond count is passed as text to the ToDateTime string extension. Status
            // is already Ok before this conversion runs.
            UtcTime = unixTimestampInMilli.ToString().ToDateTime();
        }

        #endregion

        #region Methods (Common)

        /// <summary>
        ///     Check.
        /// </summary>
        /// <returns>
        ///     <see cref="NetworkTime"/>
        /// </returns>
        public static NetworkTime Check()
        {
            // Synchronous counterpart of CheckAsync with the same failure statuses, except that a
            // null response object is not tested here. A failure inside GetResponse reaches the
            // catch and leaves Status Unknown.
            var result = new NetworkTime(string.Empty);

            var serverUri = GetServerUri();
            if (serverUri == null)
            {
                Logger.GetInstance(typeof(NetworkTime))
                    .Error("Cannot create request uri", "Check");
                result.Status = NetworkTimeStatus.NetworkError;

                return result;
            }

            if (!Braribex.Vita.Core.Net.NetworkInterface.IsInternetAvailable())
            {
                result.Status = NetworkTimeStatus.InternetUnavailable;

                return result;
            }

            var httpWebRequest = WebRequestFactory
                .GetInstance().GetHttpWebRequest(serverUri);
            if (httpWebRequest == null)
            {
                Logger.GetInstance(typeof(NetworkTime))
                    .Error("Cannot create request with uri: " + serverUri, "Check");
                result.Status = NetworkTimeStatus.NetworkError;

                return result;
            }

            try
            {
                using (var httpWebResponse = httpWebRequest.GetResponse())
                {
                    using (var responseStream = httpWebResponse.GetResponseStream())
                    {
                        if (responseStream == null)
                        {
                            Logger.GetInstance(typeof(NetworkTime))
                                .Error("Cannot get response stream with uri: " + serverUri, "Check");
                            result.Status = NetworkTimeStatus.InvalidResponse;

                            return result;
                        }

                        using (var streamReader = new StreamReader(responseStream, Encoding.UTF8))
                        {
                            // The constructor parses the body only after ReadToEnd has consumed
                            // the whole stream.
                            result = new NetworkTime(streamReader.ReadToEnd());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(NetworkTime))
                    .Error(ex.ToString(), "Check");
            }

            return result;
        }

        /// <summary>
        /// Reads the server address from configuration under its own key, falling back to the
        /// built-in default from FeatureFactory.Internal. It returns null instead of throwing when
        /// the string is null or not a valid absolute URI, and both Check methods map that null to
        /// NetworkError.
        /// </summary>
        private static Uri GetServerUri()
        {
            var serverUriString = Config.GetInstance()
                .Get("BraribexTellemexPlatformNetNetworkTimeUri",
                    FeatureFactory.Internal.NetNetworkTimeUri);
            Uri serverUri = null;

            try
            {
                serverUri = new Uri(serverUriString);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(NetworkTime))
                    .Error(ex.ToString(), "GetServerUri");
            }

            return serverUri;
        }
        #endregion
    }
}
