/*
 * Supplies store search autocomplete. The factory creates a DefaultSearchManager preset with the
 * requested target platform, and its setters change country, locale, media type or platform and
 * return the same instance so calls can be chained. Each autocomplete call first checks internet
 * availability, then joins a configured base URI with a fixed path, turns the current field values
 * into a JSON body and POSTs it. The blocking and asynchronous paths follow the same steps and map
 * the outcome to an AutoCompleteResult. Non-blank strings from the reply become candidates, HTTP
 * 400, HTTP 500 and DNS failures get their own statuses, and anything else ends in a logged
 * default result.
 */
using Braribex.Tellemex.Platform.Store;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Util;
using NetworkInterface = Braribex.Vita.Core.Net.NetworkInterface;

namespace Braribex.Tellemex.Platform.Store
{
    internal class DefaultSearchManagerFactory : SearchManagerFactory
    {
        /// <inheritdoc />
        protected override SearchManager OnGetSearchManager(TargetPlatform targetPlatform)
        {
            // Only the platform is set here, so country and locale keep their defaults and media
            // type keeps its enum default until a setter is called.
            return new DefaultSearchManager().SetTargetPlatform(targetPlatform);
        }

        public class DefaultSearchManager : SearchManager
        {
            /// <summary>
            /// Appended to the configured base URI after its trailing slashes are removed, so there
            /// is exactly one slash before "api".
            /// </summary>
            private const string AutoCompleteUriPath = "/api/search/v1/autocomplete";

            private const string DefaultCountryCode = "US";

            private const string DefaultIso639Locale = "en-US";

            private const TargetPlatform DefaultTargetPlatform = TargetPlatform.All;

            /// <summary>
            /// Country and locale start from the defaults above and are read afresh into every
            /// request body, so a setter call affects only later requests.
            /// </summary>
            private string _countryCode = DefaultCountryCode;

            private string _iso639Locale = DefaultIso639Locale;

            /// <summary>
            /// Holds the enum default until OnSetMediaType is called; only a value other than
            /// MediaType.All adds a mediaType field to the body.
            /// </summary>
            private MediaType _mediaType;

            /// <summary>
            /// Set by the factory right after construction; only Windows and Android add an appType
            /// field to the body.
            /// </summary>
            private TargetPlatform _targetPlatform;

            /// <summary>
            /// Posts the request without blocking and turns the reply into a result. A null request
            /// gives InvalidUri. A JSON array with at least one non-blank string gives Ok with
            /// those strings, and an empty array gives Ok with no candidates. Failures are mapped
            /// to InvalidRequest, ServerError or NetworkError where recognised. Everything else,
            /// including an array holding only blank strings, falls through to the logged default
            /// result at the end.
            /// </summary>
            private static async Task<AutoCompleteResult> GetAutoCompleteCandidatesFromUriAsync(Uri uri,
                TargetPlatform targetPlatform, MediaType mediaType, string countryCode, string locale, string keyword)
            {
                // Declared outside the try so the final log line can show whatever body was read,
                // or an empty string if reading never finished.
                var content = string.Empty;
                var httpWebRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
                if (null == httpWebRequest)
                {
                    return new AutoCompleteResult {Status = AutoCompleteStatus.InvalidUri};
                }

                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";

                var requestBodyInBytes = Encoding.UTF8.GetBytes(GetAutoCompleteRequestBody(targetPlatform, mediaType,
                    countryCode, locale, keyword));
                // ContentLength counts UTF-8 bytes, not characters; a keyword with non-ASCII
                // letters makes the two differ.
                httpWebRequest.ContentLength = requestBodyInBytes.Length;

                try
                {
                    // The whole body is written and its stream closed before GetResponseAsync is
                    // called.
                    using (var requestStream = await httpWebRequest.GetRequestStreamAsync().ConfigureAwait(false))
                    {
                        await requestStream.WriteAsync(requestBodyInBytes, 0, requestBodyInBytes.Length)
                            .ConfigureAwait(false);
                    }

                    using (var webResponse = await httpWebRequest.GetResponseAsync().ConfigureAwait(false))
                    {
                        // Null checks on the response and its stream both give NetworkError, the
                        // same status as a DNS failure below.
                        if (null == webResponse)
                        {
                            return new AutoCompleteResult {Status = AutoCompleteStatus.NetworkError};
                        }

                        // ReSharper disable AssignNullToNotNullAttribute
                        using (var responseStream = webResponse.GetResponseStream())
                            // ReSharper restore AssignNullToNotNullAttribute
                        {
                            if (null == responseStream)
                            {
                                return new AutoCompleteResult {Status = AutoCompleteStatus.NetworkError};
                            }

                            using (var streamReader = new StreamReader(responseStream, Encoding.UTF8))
                            {
                                content = await streamReader.ReadToEndAsync().ConfigureAwait(false);
                            }
                        }
                    }

                    // The reply is read as a JSON array of strings: ["cat"," ","car"] yields
                    // candidates cat and car, and the blank entry is skipped.
                    var result = JsonFactory.GetInstance().GetJsonArray(content);
                    var size = result.Size();
                    // An empty array is a valid answer meaning no suggestions, so it returns Ok
                    // and leaves Candidates unset.
                    if (size <= 0)
                    {
                        return new AutoCompleteResult {Status = AutoCompleteStatus.Ok};
                    }

                    var candidates = new List<string>();
                    for (var i = 0; i < size; i++)
                    {
                        var candidate = result.ParseString(i);
                        if (string.IsNullOrWhiteSpace(candidate))
                        {
                            continue;
                        }

                        candidates.Add(candidate);
                    }

                    // When every entry was blank nothing is returned here, and control reaches the
                    // logged default result below.
                    if (candidates.Count > 0)
                    {
                        return new AutoCompleteResult {Candidates = candidates, Status = AutoCompleteStatus.Ok};
                    }
                }
                catch (WebException e)
                {
                    // WebException covers HTTP error status codes as well as transport failures.
                    // It is logged first, and then a status is chosen where one fits.
                    Logger.GetInstance(typeof(DefaultSearchManager))
                        .Error(
                            "Cannot get successful response in async with uri: " +
                            httpWebRequest.RequestUri + ". " + e.Message, "GetAutoCompleteCandidatesFromUriAsync");

                    // ProtocolError means the server answered with an error code. Only 400 and 500
                    // get their own statuses, and other codes fall through to the default result.
                    if (e.Status == WebExceptionStatus.ProtocolError)
                    {
                        // The response attached to the exception is disposed here, which releases
                        // it whichever branch is taken.
                        using (var httpResponse = e.Response as HttpWebResponse)
                        {
                            if (null == httpResponse)
                            {
                                Logger.GetInstance(typeof(DefaultSearchManager))
                                    .Error(
                                        "Cannot get http web response in async with uri: " +
                                        httpWebRequest.RequestUri, "GetAutoCompleteCandidatesFromUriAsync");
                            }
                            else
                            {
                                switch (httpResponse.StatusCode)
                                {
                                    case HttpStatusCode.BadRequest:
                                        return new AutoCompleteResult {Status = AutoCompleteStatus.InvalidRequest};
                                    case HttpStatusCode.InternalServerError:
                                        return new AutoCompleteResult {Status = AutoCompleteStatus.ServerError};
                                }
                            }
                        }
                    }

                    // Other WebException statuses, such as timeouts, are not matched here and end
                    // in the default result.
                    if (e.Status == WebExceptionStatus.NameResolutionFailure)
                    {
                        return new AutoCompleteResult {Status = AutoCompleteStatus.NetworkError};
                    }
                }
                catch (Exception e)
                {
                    // Any non-web exception is logged with its full text and also ends in the
                    // default result.
                    Logger.GetInstance(typeof(DefaultSearchManager)).Error(e.ToString(),
                        "GetAutoCompleteCandidatesFromUriAsync");
                }

                // Reached after any failure not mapped above or a reply with no usable candidates;
                // the returned result carries AutoCompleteResult's own default status.
                Logger.GetInstance(typeof(DefaultSearchManager))
                    .Error("Unexpected response in async: " + content, "GetAutoCompleteCandidatesFromUriAsync");
                return new AutoCompleteResult();
            }

            /// <inheritdoc />
            protected override async Task<AutoCompleteResult> OnGetAutoCompleteCandidatesAsync(string keyword)
            {
                // Returns InternetUnavailable before any URI or request is built.
                if (!NetworkInterface.IsInternetAvailable())
                {
                    return new AutoCompleteResult {Status = AutoCompleteStatus.InternetUnavailable};
                }

                // The current field values are passed as arguments, so the static helper reads no
                // manager state.
                return await GetAutoCompleteCandidatesFromUriAsync(
                    GetAutoCompleteServiceUri(),
                    _targetPlatform,
                    _mediaType,
                    _countryCode,
                    _iso639Locale,
                    keyword
                ).ConfigureAwait(false);
            }

            /// <summary>
            /// Blocking version of GetAutoCompleteCandidatesFromUriAsync with the same body,
            /// parsing and status mapping; a change to either path usually belongs in both.
            /// </summary>
            private static AutoCompleteResult GetAutoCompleteCandidatesFromUri(Uri uri, TargetPlatform targetPlatform,
                MediaType mediaType, string countryCode, string locale, string keyword)
            {
                var content = string.Empty;
                var httpWebRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
                if (null == httpWebRequest)
                {
                    return new AutoCompleteResult {Status = AutoCompleteStatus.InvalidUri};
                }

                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";

                var requestBodyInBytes = Encoding.UTF8.GetBytes(GetAutoCompleteRequestBody(targetPlatform, mediaType,
                    countryCode, locale, keyword));
                httpWebRequest.ContentLength = requestBodyInBytes.Length;

                try
                {
                    // Blocks the calling thread while the body is written and again while
                    // GetResponse waits for the reply.
                    using (var requestStream = httpWebRequest.GetRequestStream())
                    {
                        requestStream.Write(requestBodyInBytes, 0, requestBodyInBytes.Length);
                    }

                    using (var webResponse = httpWebRequest.GetResponse())
                    {
                        // ReSharper disable AssignNullToNotNullAttribute
                        using (var responseStream = webResponse.GetResponseStream())
                            // ReSharper restore AssignNullToNotNullAttribute
                        {
                            if (null == responseStream)
                            {
                                return new AutoCompleteResult {Status = AutoCompleteStatus.NetworkError};
                            }

                            using (var streamReader = new StreamReader(responseStream, Encoding.UTF8))
                            {
                                content = streamReader.ReadToEnd();
                            }
                        }
                    }

                    // Parsing matches the async path: blank entries are skipped, and an array
                    // holding only blank strings ends in the default result.
                    var result = JsonFactory.GetInstance().GetJsonArray(content);
                    var size = result.Size();
                    if (size <= 0)
                    {
                        return new AutoCompleteResult {Status = AutoCompleteStatus.Ok};
                    }

                    var candidates = new List<string>();
                    for (var i = 0; i < size; i++)
                    {
                        var candidate = result.ParseString(i);
                        if (string.IsNullOrWhiteSpace(candidate))
                        {
                            continue;
                        }

                        candidates.Add(candidate);
                    }

                    if (candidates.Count > 0)
                    {
                        return new AutoCompleteResult {Candidates = candidates, Status = AutoCompleteStatus.Ok};
                    }
                }
                catch (WebException e)
                {
                    Logger.GetInstance(typeof(DefaultSearchManager))
                        .Error(
                            "Cannot get successful response with uri: " + httpWebRequest.RequestUri +
                            ". " + e.Message,
                            "GetAutoCompleteCandidatesFromUri");
                    // Same mapping as the async path: 400 gives InvalidRequest and 500 gives
                    // ServerError. A DNS failure gives NetworkError, and anything else gives the
                    // default result.
                    if (e.Status == WebExceptionStatus.ProtocolError)
                    {
                        using (var httpResponse = e.Response as HttpWebResponse)
                        {
                            if (null == httpResponse)
                            {
                                Logger.GetInstance(typeof(DefaultSearchManager))
                                    .Error("Cannot get http web response with uri: " + httpWebRequest.RequestUri,
                                        "GetAutoCompleteCandidatesFromUri");
                            }
                            else
                            {
                                switch (httpResponse.StatusCode)
                                {
                                    case HttpStatusCode.BadRequest:
                                        return new AutoCompleteResult {Status = AutoCompleteStatus.InvalidRequest};
                                    case HttpStatusCode.InternalServerError:
                                        return new AutoCompleteResult {Status = AutoCompleteStatus.ServerError};
                                }
                            }
                        }
                    }

                    if (e.Status == WebExceptionStatus.NameResolutionFailure)
                    {
                        return new AutoCompleteResult {Status = AutoCompleteStatus.NetworkError};
                    }
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(DefaultSearchManager)).Error(e.ToString(),
                        "GetAutoCompleteCandidatesFromUri");
                }

                Logger.GetInstance(typeof(DefaultSearchManager)).Error("Unexpected response: " + content,
                    "GetAutoCompleteCandidatesFromUri");
                return new AutoCompleteResult();
            }

            /// <summary>
            /// Built on every call, so a configuration change applies to the next request.
            /// </summary>
            private static Uri GetAutoCompleteServiceUri()
            {
                var autoCompleteServiceBaseUri = Config.GetInstance().Get(
                    "BraribexTellemexPlatformStoreSearchBaseUri",
                    FeatureFactory.Internal.StoreSearchBaseUri
                ).TrimEnd('/');

                // Throws UriFormatException if the joined string is not an absolute URI. The URI
                // is built before the helpers' try blocks, so that exception leaves the manager's
                // autocomplete methods.
                return new Uri(autoCompleteServiceBaseUri + AutoCompleteUriPath);
            }

            /// <summary>
            /// Always sends country, keyword, locale and a fixed page size of 5, then adds optional
            /// fields.
            /// </summary>
            private static string GetAutoCompleteRequestBody(TargetPlatform targetPlatform, MediaType mediaType,
                string countryCode, string locale, string keyword)
            {
                var requestBody = JsonFactory.GetInstance().CreateJsonObject()
                    .Put("country", countryCode)
                    .Put("keyword", keyword)
                    .Put("locale", locale)
                    .Put("perPage", 5);

                // Windows maps to appType 0 and Android to 1; any other value, including All,
                // sends no appType.
                if (targetPlatform == TargetPlatform.Windows)
                {
                    requestBody.Put("appType", 0);
                }

                if (targetPlatform == TargetPlatform.Android)
                {
                    requestBody.Put("appType", 1);
                }

                // The media type is sent as its description text rather than its numeric value.
                if (mediaType != MediaType.All)
                {
                    requestBody.Put("mediaType", mediaType.GetDescription());
                }

                return requestBody.ToString();
            }

            /// <inheritdoc />
            protected override AutoCompleteResult OnGetAutoCompleteCandidates(string keyword)
            {
                // Same connectivity check as the async path; the request then runs on the calling
                // thread.
                if (!NetworkInterface.IsInternetAvailable())
                {
                    return new AutoCompleteResult {Status = AutoCompleteStatus.InternetUnavailable};
                }

                return GetAutoCompleteCandidatesFromUri(
                    GetAutoCompleteServiceUri(),
                    _targetPlatform,
                    _mediaType,
                    _countryCode,
                    _iso639Locale,
                    keyword
                );
            }

            /// <inheritdoc />
            protected override SearchManager OnSetCountryCode(string countryCode)
            {
                // Stored as given without checks and read when the next request body is built.
                _countryCode = countryCode;
                return this;
            }

            /// <inheritdoc />
            protected override SearchManager OnSetLocale(string iso639Locale)
            {
                // Sent as the locale field of later requests; returns this for chaining like the
                // other setters.
                _iso639Locale = iso639Locale;
                return this;
            }

            /// <inheritdoc />
            protected override SearchManager OnSetMediaType(MediaType mediaType)
            {
                _mediaType = mediaType;
                return this;
            }

            /// <inheritdoc />
            protected override SearchManager OnSetTargetPlatform(TargetPlatform targetPlatform)
            {
                _targetPlatform = targetPlatform;
                return this;
            }
        }
    }
}
