/*
 * Sends a chosen-ad notification as an HTTP POST to a configured free-add service, using a manager
 * bound to an account. The factory creates a DefaultContentAdsManager and attaches either an
 * Account or an id/token pair, both of which land in the manager's AccountProxy. Each send builds
 * the service URI from configuration and the ads app id, and adds the optional running app and
 * placement ids as query parameters. A retry loop, in matching sync and async forms, turns
 * transport and HTTP outcomes into SendStatus values and asks the proxy for a token refresh when a
 * 400 reports a bad auth key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;

namespace Braribex.Tellemex.Platform.Advertisement
{
    /// <summary>
    /// Default content ads manager factory.
    /// </summary>
    internal class DefaultContentAdsManagerFactory : ContentAdsManagerFactory
    {
        public DefaultContentAdsManagerFactory(string accountId, string accountToken) : base(accountId, accountToken)
        {
        }

        public DefaultContentAdsManagerFactory(Account accountIdentity) : base(accountIdentity)
        {
        }

        /// <summary>
        /// A non-null AccountIdentity wins over the id/token pair. Each call builds a fresh
        /// manager, so managers share no proxy state.
        /// </summary>
        protected override ContentAdsManager OnGetContentAdsManager()
        {
            var result = new DefaultContentAdsManager();
            return AccountIdentity != null
                ? result.SetAccount(AccountIdentity)
                : result.SetAccount(AccountId, AccountToken);
        }

        /// <summary>
        /// Default content ads manager.
        /// </summary>
        public class DefaultContentAdsManager : ContentAdsManager
        {
            /// <summary>
            /// Composite format string whose {0} receives the ads app id. It is appended to the
            /// configured base URI after trailing slashes are trimmed.
            /// </summary>
            private const string FreeAddUriPathTemplate = "/api/adservice/v1/freeadd/{0}";

            /// <summary>
            /// Holds the account or the fallback id/token set through OnSetAccount. Both send paths
            /// pass it to the static retry loops so a 400 auth error can request a token refresh.
            /// </summary>
            private readonly AccountProxy _accountProxy;

            /// <summary>
            /// Awaiting counterpart of OnSendChosenAds: it builds the same URI and query, then
            /// awaits SendChosenAdsToUriAsync with ConfigureAwait(false) instead of calling the
            /// blocking loop.
            /// </summary>
            protected override async Task<SendStatus> OnSendChosenAdsAsync(string adsAppId, string runningAppId,
                string placementId)
            {
                var serviceUri = GetFreeAddServiceUriWith(adsAppId);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentAdsManager)).Error("Invalid free add service URI in async",
                        "OnSendChosenAdsAsync");
                    return SendStatus.InvalidUri;
                }

                // Blank or whitespace ids are left out entirely, so with neither id present the
                // query ends up empty.
                var builder = new UriBuilder(serviceUri);
                var queryParams = new Dictionary<string, string>();
                if (!string.IsNullOrWhiteSpace(runningAppId))
                {
                    queryParams["fromappid"] = runningAppId;
                }

                if (!string.IsNullOrWhiteSpace(placementId))
                {
                    queryParams["frompid"] = placementId;
                }

                builder.Query = GetEncodedUriQueryParameters(queryParams);
                serviceUri = new Uri(builder.ToString());
                return await SendChosenAdsToUriAsync(serviceUri, _accountProxy).ConfigureAwait(false);
            }

            /// <summary>
            /// Makes up to retry count + 1 attempts. Ok comes only from a readable success
            /// response, ServerError from a 500, and NetworkError from a missing request or a DNS
            /// failure. A 400 with a body, or running out of attempts, ends in Unknown.
            /// </summary>
            private static async Task<SendStatus> SendChosenAdsToUriAsync(Uri serviceUri, AccountProxy accountProxy)
            {
                if (serviceUri == null)
                {
                    return SendStatus.InvalidUri;
                }

                var responseString = string.Empty;
                var retryCountMax = GetConnectionRetryCount();
                var retryInterval = GetConnectionRetryIntervalInSec();
                // Counts down to 0 inclusive. For example, a configured count of 3 gives attempts
                // at 3, 2, 1 and 0, which is four POSTs.
                for (var retryCount = retryCountMax; retryCount >= 0; retryCount--)
                {
                    var request = WebRequestFactory.GetInstance().GetHttpWebRequest(serviceUri);
                    if (request == null)
                    {
                        // A missing request object ends the send at once, without using up the
                        // remaining retries.
                        return SendStatus.NetworkError;
                    }

                    request.Method = "POST";
                    request.ContentType = "application/json";
                    var content = Encoding.UTF8.GetBytes("");
                    request.ContentLength = content.Length;
                    try
                    {
                        using (var requestStream =
                            await request.GetRequestStreamAsync().ConfigureAwait(false)
                        )
                        {
                            await requestStream.WriteAsync(content, 0, content.Length).ConfigureAwait(false);
                        }

                        // Any status that GetResponseAsync returns without throwing counts as
                        // success once the body has been read.
                        using (var response = await request.GetResponseAsync().ConfigureAwait(false))
                        {
                            using (var responseStream = response?.GetResponseStream())
                            {
                                if (responseStream == null)
                                {
                                    // A null body stream uses up this attempt and goes straight to
                                    // the next one, with no wait.
                                    continue;
                                }

                                using (var streamReader = new StreamReader(responseStream, Encoding.UTF8))
                                {
                                    responseString = await streamReader.ReadToEndAsync().ConfigureAwait(false);
                                }
                            }
                        }

                        return SendStatus.Ok;
                    }
                    catch (WebException ex)
                    {
                        // Failures are logged only on the last attempt, so earlier retries stay
                        // silent.
                        if (retryCount <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultContentAdsManager)).Error(
                                "Cannot get successful response in async with uri: " + request.RequestUri?.ToString() + ". " +
                                ex.Message, "SendChosenAdsToUriAsync");
                        }

                        if (ex.Status == WebExceptionStatus.ProtocolError)
                        {
                            using (var errorResponse = ex.Response as HttpWebResponse)
                            {
                                if (errorResponse == null)
                                {
                                    Logger.GetInstance(typeof(DefaultContentAdsManager)).Error(
                                        "Cannot get http web response in async with uri: " +
                                        request.RequestUri?.ToString(),
                                        "SendChosenAdsToUriAsync");
                                }
                                else if (errorResponse.StatusCode == HttpStatusCode.BadRequest)
                                {
                                    // Only a 400 body is read. Its JSON "message" decides whether
                                    // the proxy's token is refreshed before the loop continues.
                                    using (var responseStream = errorResponse.GetResponseStream())
                                    {
                                        if (responseStream == null)
                                        {
                                            // Here as well, a null error stream skips the wait and
                                            // moves to the next attempt.
                                            continue;
                                        }

                                        using (var streamReader = new StreamReader(responseStream, Encoding.UTF8))
                                        {
                                            responseString = await streamReader.ReadToEndAsync().ConfigureAwait(false);
                                        }
                                    }

                                    var jsonResponse =
                                        JsonFactory.GetInstance().GetJsonObject(responseString);
                                    var message = jsonResponse?.ParseString("message");
                                    // When a token refresh is requested, responseString is not
                                    // blank, so the check after the catch ends the loop and the
                                    // send returns Unknown rather than retrying with the refreshed
                                    // token.
                                    if ("Invalid auth key".Equals(message) || "Expired auth key".Equals(message))
                                    {
                                        accountProxy?.RequestTokenRefresh();
                                    }
                                }
                                else if (errorResponse.StatusCode == HttpStatusCode.InternalServerError)
                                {
                                    // A 500 stops retrying and is reported as a server error.
                                    return SendStatus.ServerError;
                                }
                            }
                        }

                        // A DNS failure is treated as a network error and is not retried. Other
                        // WebException statuses fall through to the wait and the next attempt.
                        if (ex.Status == WebExceptionStatus.NameResolutionFailure)
                        {
                            return SendStatus.NetworkError;
                        }
                    }
                    catch (Exception exception)
                    {
                        if (retryCount <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultContentAdsManager))
                                .Error(exception.ToString(), "SendChosenAdsToUriAsync");
                        }
                    }

                    // A non-blank body kept from a 400 stops retrying. Because success returns
                    // earlier, reaching this point with a body means an unexpected response.
                    if (!string.IsNullOrWhiteSpace(responseString))
                    {
                        break;
                    }

                    // Spins with a condition that is never true, so the thread blocks for the full
                    // interval in seconds between attempts.
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryInterval));
                }

                // Reached after a break on an unexpected body or after the last attempt fails.
                // responseString is empty in the second case.
                Logger.GetInstance(typeof(DefaultContentAdsManager))
                    .Error("Unexpected response in async: " + responseString, "SendChosenAdsToUriAsync");
                return SendStatus.Unknown;
            }

            public DefaultContentAdsManager()
            {
                _accountProxy = new AccountProxy();
            }

            private static int GetConnectionRetryCount()
            {
                // The feature default sets the allowed range. Config values outside 0 to default ×
                // 10 fall back to it, so with a default of 3 a configured 50 becomes 3 and -1 also
                // becomes 3.
                var defaultValue = FeatureFactory.Internal.AdvertisementAdsConnectionRetryCount;
                var count = Config.GetInstance().GetInt(
                    "BraribexTellemexPlatformAdvertisementAdsConnectionRetryCount",
                    defaultValue);
                return count >= 0 && count <= defaultValue * 10 ? count : defaultValue;
            }

            private static int GetConnectionRetryIntervalInSec()
            {
                // Same bounding as the retry count but with a ×1000 ceiling. With a default of 2,
                // a configured 5000 is rejected and 2 seconds is used.
                var defaultValue = FeatureFactory.Internal.AdvertisementAdsConnectionRetryIntervalInSec;
                var interval = Config.GetInstance().GetInt(
                    "BraribexTellemexPlatformAdvertisementAdsConnectionRetryIntervalInSec",
                    defaultValue);
                return interval >= 0 && interval <= defaultValue * 1000 ? interval : defaultValue;
            }

            /// <summary>
            /// Joins the pairs as key=value with '&amp;', URL-encoding both sides in dictionary
            /// enumeration order. For example, fromappid "a b" and frompid "p1" give
            /// "fromappid=a+b&amp;frompid=p1". An empty dictionary gives an empty string.
            /// </summary>
            private static string GetEncodedUriQueryParameters(Dictionary<string, string> queryParams)
            {
                var query = new StringBuilder();
                var isFirst = true;
                foreach (var key in queryParams.Keys)
                {
                    if (!isFirst)
                    {
                        query.Append("&");
                    }

                    var value = queryParams[key];
                    // Entries with empty values add no pair. The callers only add non-blank
                    // values, so each entry produces one.
                    if (!string.IsNullOrEmpty(value))
                    {
                        query.Append(WebUtility.UrlEncode(key)).Append("=")
                            .Append(WebUtility.UrlEncode(value));
                        isFirst = false;
                    }
                }

                return query.ToString();
            }

            private static Uri GetFreeAddServiceUriWith(string adsAppId)
            {
                // Trims trailing slashes from the configured base, or from the feature default, so
                // the template's leading '/' does not double. A base ending in "/" followed by ads
                // app id 42 yields ".../api/adservice/v1/freeadd/42".
                return new Uri(string.Format(Config.GetInstance()
                    .Get("BraribexTellemexPlatformAdvertisementAdsBaseUri",
                        FeatureFactory.Internal.AdvertisementAdsBaseUri).TrimEnd('/') + FreeAddUriPathTemplate,
                    adsAppId));
            }

            /// <summary>
            /// Blocking send: builds the free-add URI for adsAppId, adds the non-blank caller ids
            /// as query parameters, and runs the synchronous retry loop with this manager's proxy.
            /// </summary>
            protected override SendStatus OnSendChosenAds(string adsAppId, string runningAppId, string placementId)
            {
                var serviceUri = GetFreeAddServiceUriWith(adsAppId);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentAdsManager)).Error("Invalid free add service URI",
                        "OnSendChosenAds");
                    return SendStatus.InvalidUri;
                }

                var builder = new UriBuilder(serviceUri);
                var queryParams = new Dictionary<string, string>();
                if (!string.IsNullOrWhiteSpace(runningAppId))
                {
                    queryParams["fromappid"] = runningAppId;
                }

                if (!string.IsNullOrWhiteSpace(placementId))
                {
                    queryParams["frompid"] = placementId;
                }

                builder.Query = GetEncodedUriQueryParameters(queryParams);
                serviceUri = new Uri(builder.ToString());
                return SendChosenAdsToUri(serviceUri, _accountProxy);
            }

            /// <summary>
            /// Returns this so the call can be chained, as the factory does when it returns the
            /// result of SetAccount.
            /// </summary>
            protected override ContentAdsManager OnSetAccount(Account account)
            {
                _accountProxy.SetAccount(account);
                return this;
            }

            /// <summary>
            /// Stores the id and token as fallbacks on the proxy and does not replace an Account
            /// already set.
            /// </summary>
            protected override ContentAdsManager OnSetAccount(string accountId, string accountToken)
            {
                _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
                return this;
            }

            /// <summary>
            /// Blocking twin of SendChosenAdsToUriAsync with the same attempt count, status
            /// mapping, token-refresh trigger and waits.
            /// </summary>
            private static SendStatus SendChosenAdsToUri(Uri serviceUri, AccountProxy accountProxy)
            {
                if (serviceUri == null)
                {
                    return SendStatus.InvalidUri;
                }

                var responseString = string.Empty;
                var retryCountMax = GetConnectionRetryCount();
                var retryInterval = GetConnectionRetryIntervalInSec();
                for (var retryCount = retryCountMax; retryCount >= 0; retryCount--)
                {
                    var request = WebRequestFactory.GetInstance().GetHttpWebRequest(serviceUri);
                    if (request == null)
                    {
                        return SendStatus.NetworkError;
                    }

                    request.Method = "POST";
                    request.ContentType = "application/json";
                    const string content = "";
                    var bytes = Encoding.UTF8.GetBytes(content);
                    request.ContentLength = bytes.Length;
                    try
                    {
                        using (var requestStream = request.GetRequestStream())
                        {
                            requestStream.Write(bytes, 0, bytes.Length);
                        }

                        using (var response = request.GetResponse())
                        {
                            using (var responseStream = response.GetResponseStream())
                            {
                                if (responseStream == null)
                                {
                                    // A null body stream uses up this attempt without waiting.
                                    continue;
                                }

                                using (var streamReader = new StreamReader(responseStream, Encoding.UTF8))
                                {
                                    responseString = streamReader.ReadToEnd();
                                }
                            }
                        }

                        return SendStatus.Ok;
                    }
                    catch (WebException ex)
                    {
                        if (retryCount <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultContentAdsManager)).Error(
                                "Cannot get successful response with uri: " + request.RequestUri?.ToString() + ". " +
                                ex.Message, "SendChosenAdsToUri");
                        }

                        if (ex.Status == WebExceptionStatus.ProtocolError)
                        {
                            using (var errorResponse = ex.Response as HttpWebResponse)
                            {
                                if (errorResponse == null)
                                {
                                    Logger.GetInstance(typeof(DefaultContentAdsManager)).Error(
                                        "Cannot get http web response with uri: " + request.RequestUri?.ToString(),
                                        "SendChosenAdsToUri");
                                }
                                else if (errorResponse.StatusCode == HttpStatusCode.BadRequest)
                                {
                                    using (var responseStream = errorResponse.GetResponseStream())
                                    {
                                        if (responseStream == null)
                                        {
                                            continue;
                                        }

                                        using (var streamReader = new StreamReader(responseStream, Encoding.UTF8))
                                        {
                                            responseString = streamReader.ReadToEnd();
                                        }
                                    }

                                    var jsonResponse =
                                        JsonFactory.GetInstance().GetJsonObject(responseString);
                                    var message = jsonResponse?.ParseString("message");
                                    // A refresh here also leaves a non-blank body, so the loop
                                    // ends and Unknown is returned.
                                    if ("Invalid auth key".Equals(message) || "Expired auth key".Equals(message))
                                    {
                                        accountProxy?.RequestTokenRefresh();
                                    }
                                }
                                else if (errorResponse.StatusCode == HttpStatusCode.InternalServerError)
                                {
                                    return SendStatus.ServerError;
                                }
                            }
                        }

                        if (ex.Status == WebExceptionStatus.NameResolutionFailure)
                        {
                            return SendStatus.NetworkError;
                        }
                    }
                    catch (Exception exception)
                    {
                        if (retryCount <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultContentAdsManager))
                                .Error(exception.ToString(), "SendChosenAdsToUri");
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(responseString))
                    {
                        break;
                    }

                    // Blocks the calling thread for the configured interval before the next
                    // attempt.
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryInterval));
                }

                Logger.GetInstance(typeof(DefaultContentAdsManager))
                    .Error("Unexpected response: " + responseString, "SendChosenAdsToUri");
                return SendStatus.Unknown;
            }
        }
    }
}
