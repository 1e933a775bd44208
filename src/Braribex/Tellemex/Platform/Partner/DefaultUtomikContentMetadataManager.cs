/*
 * Serves the partner catalog in two steps: a list of application ids, then the title, image and
 * slug for chosen ids. Each step is read from a local preferences cache or fetched as JSON over
 * HTTP GET from one configured service URI. The four On... entry points load the cache first. With
 * SyncType.AsAvailable they return the cache at once and, when it is stale, start a background
 * fetch that rewrites it; other sync types fetch, save and return fresh data. Cache entries use a
 * SHA-1 of id, URL and locale as a key, with one data key and one timestamp key each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Crypto;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;
using Braribex.Vita.Core.Preference;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Preference;
using Braribex.Tellemex.Platform.Util;
using Convert = Braribex.Vita.Core.Util.Convert;

namespace Braribex.Tellemex.Platform.Partner
{
    /// <summary>
    /// The only instance state is the account proxy and the current locale. Every cache and network
    /// helper is static and receives the URL and locale as arguments. The locale a call uses is
    /// therefore the field's value at the moment the helper is invoked.
    /// </summary>
    internal class DefaultUtomikContentMetadataManager : UtomikContentMetadataManager
    {
        /// <summary>
        /// Locale used for cache keys and for the keys of title and image in results, until
        /// OnSetLocale replaces it.
        /// </summary>
        private const string DefaultIso639Locale = "en_US";

        // Preferences

        private const string KeySuffixData = "_data";
        /// <summary>
        /// Suffixes appended to a checksum key: one entry holds the JSON payload, the other the
        /// millisecond timestamp of its save. The app list needs both. A content entry with no
        /// valid timestamp is still used, with time 0.
        /// </summary>
        private const string KeySuffixTimestampInMilli = "_tms";
        /// <summary>
        /// Name of the preferences store that every read and commit in this class loads.
        /// </summary>
        private const string Label = "utomik_content_metadata";

        // Manager

        private readonly AccountProxy _accountProxy;

        /// <summary>
        /// Background refresh tasks read this field when they run, not when they are started. A
        /// locale change in between therefore decides which cache keys they fetch for and write.
        /// </summary>
        private string _iso639Locale = DefaultIso639Locale;

        public DefaultUtomikContentMetadataManager()
        {
            // The proxy is created empty here and configured later only through the OnSetAccount
            // overloads.
            _accountProxy = new AccountProxy();
        }

        /// <summary>
        /// Reads the cached app list stored under the fixed key built from "ALL", the URL and
        /// "ALL". Returns InvalidData when the payload is blank, the timestamp is negative or the
        /// payload is not a JSON array. Otherwise returns Ok with the stored timestamp, even when
        /// the array is empty.
        /// </summary>
        private static GetAppListResult DoGetAppListFromPreferences(Preferences preferences, string url)
        {
            var checksumKey = GetChecksumKey("ALL", url, "ALL");
            var data = preferences.ParseString(checksumKey + KeySuffixData);
            if (string.IsNullOrWhiteSpace(data))
            {
                // No cache
                return new GetAppListResult {Status = ServiceManagerFactory.ResultStatus.InvalidData};
            }

            // A negative value is taken as no stored time, so a payload without a timestamp is
            // ignored as a whole.
            var checkedTime = preferences.ParseLong(checksumKey + KeySuffixTimestampInMilli);
            if (checkedTime < 0)
            {
                // No cache
                return new GetAppListResult {Status = ServiceManagerFactory.ResultStatus.InvalidData};
            }

            var appListJsonArray = JsonFactory.GetInstance().GetJsonArray(data);
            if (appListJsonArray == null)
            {
                return new GetAppListResult {Status = ServiceManagerFactory.ResultStatus.InvalidData};
            }

            var result = new GetAppListResult
            {
                CheckedTimeInMilli = checkedTime,
                Status = ServiceManagerFactory.ResultStatus.Ok
            };
            // Blank ids are dropped: an array of "12", "" and "7" yields a list of two ids.
            for (int i = 0, size = appListJsonArray.Size(); i < size; i++)
            {
                var applicationId = appListJsonArray.ParseString(i);
                if (string.IsNullOrWhiteSpace(applicationId))
                {
                    continue;
                }

                result.AppList.Add(applicationId);
            }

            return result;
        }

        /// <summary>
        /// Builds the cached metadata list one requested id at a time. Ids with no entry, or with
        /// any unusable field, are left out instead of failing the call. The status is Ok even when
        /// nothing was cached, so status alone does not tell a partial list from a full one.
        /// </summary>
        private static GetContentMetadataListResult DoGetContentMetadataListFromPreferences(Preferences preferences,
            List<string> applicationIds, string url, string locale)
        {
            var result = new GetContentMetadataListResult {Status = ServiceManagerFactory.ResultStatus.Ok};
            foreach (var applicationId in applicationIds)
            {
                var checksumKey = GetChecksumKey(applicationId, url, locale);
                var contentMetadataJsonObject = JsonFactory.GetInstance()
                    .GetJsonObject(preferences.ParseString(checksumKey + KeySuffixData));
                if (contentMetadataJsonObject == null)
                {
                    //No cache
                    continue;
                }

                // A missing or negative timestamp counts as 0 rather than dropping the entry.
                var checkedTime = preferences.ParseLong(checksumKey + KeySuffixTimestampInMilli);
                if (checkedTime < 0)
                {
                    checkedTime = 0;
                }

                var title = contentMetadataJsonObject.ParseString("title");
                if (string.IsNullOrWhiteSpace(title))
                {
                    continue;
                }

                var imageUrl = contentMetadataJsonObject.ParseString("imageUrl");
                if (string.IsNullOrWhiteSpace(imageUrl))
                {
                    continue;
                }

                // The Uri constructor throws on a malformed URL. Here the exception is only
                // logged, and the null check below then skips the entry.
                Uri imageUri = null;
                try
                {
                    imageUri = new Uri(imageUrl);
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager))
                        .Error("Cannot get parse image uri: " + e.Message);
                }

                if (imageUri == null)
                {
                    continue;
                }

                var slug = contentMetadataJsonObject.ParseString("slug");
                if (string.IsNullOrWhiteSpace(slug))
                {
                    continue;
                }

                // Title and image are keyed by the locale used for the lookup, because each cache
                // key covers a single locale.
                var contentMetadataInfo = new UtomikContentMetadataInfo
                {
                    Id = applicationId, ImageUri = {[locale] = imageUri}, Slug = slug, Title = {[locale] = title}
                };
                result.ContentMetadataList.Add(contentMetadataInfo);
                // Keeps the oldest timestamp among the entries, so one old entry makes the whole
                // list look stale. While the value is 0 or less, the next entry's time overwrites
                // it. Starting from 0, times 0, 500, 300 give 0, then 500, then 300. Times 500, 0
                // give 500, then 0.
                if (result.CheckedTimeInMilli <= 0)
                {
                    result.CheckedTimeInMilli = checkedTime;
                }
                else
                {
                    result.CheckedTimeInMilli = Math.Min(result.CheckedTimeInMilli, checkedTime);
                }
            }

            return result;
        }

        /// <summary>
        /// Serializes the id list as a JSON array string and queues it with the given timestamp
        /// under the key plus the two suffixes. Nothing is saved until the caller commits. A null
        /// list leaves the preferences untouched, so the old cache stays.
        /// </summary>
        private static Preferences DoSetAppListToPreferences(Preferences preferences, List<string> data, string key,
            long checkedTime)
        {
            if (data == null)
            {
                return preferences;
            }

            var appListJsonArray = JsonFactory.GetInstance().CreateJsonArray();
            foreach (var value in data)
            {
                appListJsonArray.Append(value);
            }

            var appListData = appListJsonArray.ToString();
            // The timestamp is the caller's checkedTime, taken before the fetch started, not the
            // moment of writing.
            return preferences.Put(key + KeySuffixTimestampInMilli, checkedTime).Put(key + KeySuffixData, appListData);
        }

        /// <summary>
        /// Writes one entry per item under a key built from that item's own id, the URL and the
        /// locale, skipping items with a blank id. Ids not in this list keep whatever entry they
        /// already had.
        /// </summary>
        private static Preferences DoSetContentMetadataListToPreferences(Preferences preferences,
            List<UtomikContentMetadataInfo> data, string url, string locale)
        {
            if (data == null)
            {
                return preferences;
            }

            foreach (var contentMetadataInfo in data)
            {
                var contentId = contentMetadataInfo.Id;
                if (string.IsNullOrWhiteSpace(contentId))
                {
                    continue;
                }

                var checksumKey = GetChecksumKey(contentId, url, locale);
                // Title and image are looked up by the given locale, so each item must carry
                // values under that key. The image is stored as the URI's string form, which the
                // cache reader parses back with new Uri.
                var contentMetadata = JsonFactory.GetInstance().CreateJsonObject()
                    .Put("title", contentMetadataInfo.Title[locale])
                    .Put("imageUrl", contentMetadataInfo.ImageUri[locale].ToString())
                    .Put("slug", contentMetadataInfo.Slug).ToString();

                // Each entry is stamped with the current time at writing, unlike the app list,
                // which gets the caller's time. The value Put returns is not used, so the writes
                // must land on this instance for the caller's Commit to save them.
                preferences
                    .Put(checksumKey + KeySuffixTimestampInMilli, Convert.ToTimestampInMilli(DateTime.UtcNow))
                    .Put(checksumKey + KeySuffixData, contentMetadata);
            }

            return preferences;
        }

        /// <summary>
        /// Loads the store named by Label synchronously, then applies the shared parsing in
        /// DoGetAppListFromPreferences.
        /// </summary>
        private static GetAppListResult GetAppListFromPreferences(string url)
        {
            return DoGetAppListFromPreferences(
                PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label), url);
        }

        /// <summary>
        /// Fetches the app list with up to retryCount + 1 GET attempts, counting i down to 0: with
        /// retryCount 2, attempts run at i = 2, 1 and 0. The loop stops at the first non-blank
        /// body, which ParseGetAppListResultFrom turns into a result. If every attempt fails, the
        /// content stays blank and the result is InvalidResponse.
        /// </summary>
        private static GetAppListResult GetAppListFromUri(Uri uri)
        {
            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager)).Error("Invalid app list service URI");
                return new GetAppListResult {Status = ServiceManagerFactory.ResultStatus.InvalidUri};
            }

            var content = string.Empty;
            // Both settings come from feature configuration and are read once per call, not once
            // per attempt.
            var retryCount = FeatureFactory.Internal.GetPartnerUtomikConnectionRetryCount();
            var retryIntervalInSec = FeatureFactory.Internal.GetPartnerUtomikConnectionRetryIntervalInSec();
            for (var i = retryCount; i >= 0; i--)
            {
                // A fresh request is built on every attempt. A null request ends the call as
                // InvalidUri, without using the remaining attempts.
                var request = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
                if (request == null)
                {
                    return new GetAppListResult {Status = ServiceManagerFactory.ResultStatus.InvalidUri};
                }

                request.Method = "GET";
                request.ContentType = "application/json";
                try
                {
                    using (var response = request.GetResponse())
                    using (var stream = response.GetResponseStream())
                    {
                        // continue goes straight to the next attempt, skipping the content check
                        // and the interval wait below.
                        if (stream == null)
                        {
                            continue;
                        }

                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            content = reader.ReadToEnd();
                        }
                    }
                }
                catch (WebException e)
                {
                    // An HTTP error status surfaces as ProtocolError. 404 and 500 end the call at
                    // once with NotAvailable or ServerError. Any other status, such as 503, falls
                    // through and is retried.
                    if (e.Status == WebExceptionStatus.ProtocolError)
                    {
                        using (var response = e.Response as HttpWebResponse)
                        {
                            if (response == null)
                            {
                                Logger.GetInstance(typeof(ServiceRequest))
                                    .Error("Cannot get http web response with uri: " + request.RequestUri);
                                // Without a response object, the result carries the result type's
                                // default status.
                                return new GetAppListResult();
                            }

                            var httpStatusCode = response.StatusCode;
                            if (httpStatusCode == HttpStatusCode.NotFound)
                            {
                                return new GetAppListResult {Status = ServiceManagerFactory.ResultStatus.NotAvailable};
                            }

                            if (httpStatusCode == HttpStatusCode.InternalServerError)
                            {
                                return new GetAppListResult {Status = ServiceManagerFactory.ResultStatus.ServerError};
                            }
                        }
                    }

                    // A name lookup failure ends the call as NetworkError, without using the
                    // remaining attempts.
                    if (e.Status == WebExceptionStatus.NameResolutionFailure)
                    {
                        return new GetAppListResult {Status = ServiceManagerFactory.ResultStatus.NetworkError};
                    }

                    // Errors are logged only on the last attempt, when i has reached 0, so
                    // failures on earlier attempts leave no log line.
                    if (i <= 0)
                    {
                        Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager)).Error(
                            "Cannot get successful response with uri: " + request.RequestUri + ". " + e.Message);
                    }
                }
                catch (Exception e)
                {
                    // Any other exception is handled the same way: logged on the last attempt and
                    // otherwise retried.
                    if (i <= 0)
                    {
                        Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager)).Error(e.ToString());
                    }
                }

                if (!string.IsNullOrWhiteSpace(content))
                {
                    break;
                }

                // SpinUntil with a condition that never holds waits out the full interval and
                // blocks the calling thread. The wait also follows the last failed attempt before
                // the method returns.
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            // Parsing runs after the retry loop, so a body that arrives but is not a JSON array is
            // not retried and yields InvalidResponse.
            return ParseGetAppListResultFrom(content);
        }

        /// <summary>
        /// Hashes the three parts, joined with underscores, into a hex string. Changing the service
        /// URL or the locale therefore looks up different keys, and entries under the old values
        /// stay in the store.
        /// </summary>
        private static string GetChecksumKey(string appId, string url, string locale)
        {
            return Sha1.GetInstance().GenerateInHex(appId + "_" + url + "_" + locale);
        }

        /// <summary>
        /// Synchronous loader: each requested id is looked up under its own key for the given URL
        /// and locale.
        /// </summary>
        private static GetContentMetadataListResult GetContentMetadataListFromPreferences(
            List<string> applicationIds, string url, string locale)
        {
            return DoGetContentMetadataListFromPreferences(
                PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label), applicationIds, url,
                locale);
        }

        /// <summary>
        /// Uses the same attempts, wait and status mapping as GetAppListFromUri. The requested ids
        /// and locale do not change the request; they are used only to filter and key the parsed
        /// response.
        /// </summary>
        private static GetContentMetadataListResult GetContentMetadataListFromUri(Uri uri,
            List<string> applicationIds,
            string locale)
        {
            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager))
                    .Error("Invalid content metadata list service URI");
                return new GetContentMetadataListResult {Status = ServiceManagerFactory.ResultStatus.InvalidUri};
            }

            var content = string.Empty;
            var retryCount = FeatureFactory.Internal.GetPartnerUtomikConnectionRetryCount();
            var retryIntervalInSec = FeatureFactory.Internal.GetPartnerUtomikConnectionRetryIntervalInSec();
            for (var i = retryCount; i >= 0; i--)
            {
                var request = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
                if (request == null)
                {
                    return new GetContentMetadataListResult {Status = ServiceManagerFactory.ResultStatus.InvalidUri};
                }

                request.Method = "GET";
                request.ContentType = "application/json";
                try
                {
                    using (var response = request.GetResponse())
                    using (var stream = response.GetResponseStream())
                    {
                        if (stream == null)
                        {
                            continue;
                        }

                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            content = reader.ReadToEnd();
                        }
                    }
                }
                catch (WebException e)
                {
                    // Status mapping matches the app list fetch: 404 gives NotAvailable, 500 gives
                    // ServerError, and other statuses are retried.
                    if (e.Status == WebExceptionStatus.ProtocolError)
                    {
                        using (var response = e.Response as HttpWebResponse)
                        {
                            if (response == null)
                            {
                                Logger.GetInstance(typeof(ServiceRequest))
                                    .Error("Cannot get http web response with uri: " + request.RequestUri);
                                return new GetContentMetadataListResult();
                            }

                            var httpStatusCode = response.StatusCode;
                            if (httpStatusCode == HttpStatusCode.NotFound)
                            {
                                return new GetContentMetadataListResult
                                    {Status = ServiceManagerFactory.ResultStatus.NotAvailable};
                            }

                            if (httpStatusCode == HttpStatusCode.InternalServerError)
                            {
                                return new GetContentMetadataListResult
                                    {Status = ServiceManagerFactory.ResultStatus.ServerError};
                            }
                        }
                    }

                    if (e.Status == WebExceptionStatus.NameResolutionFailure)
                    {
                        return new GetContentMetadataListResult
                            {Status = ServiceManagerFactory.ResultStatus.NetworkError};
                    }

                    if (i <= 0)
                    {
                        Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager)).Error(
                            "Cannot get successful response with uri: " + request.RequestUri + ". " + e.Message);
                    }
                }
                catch (Exception e)
                {
                    if (i <= 0)
                    {
                        Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager)).Error(e.ToString());
                    }
                }

                if (!string.IsNullOrWhiteSpace(content))
                {
                    break;
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            // The filter by requested ids happens here, after the whole body has been read.
            return ParseGetContentMetadataListResultFrom(content, applicationIds, locale);
        }

        /// <summary>
        /// Async load of the same store. ConfigureAwait(false) lets the parsing resume on a pool
        /// thread rather than on the caller's context.
        /// </summary>
        private static async Task<GetAppListResult> GetAppListFromPreferencesAsync(string url)
        {
            return DoGetAppListFromPreferences(
                await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label)
                    .ConfigureAwait(false), url);
        }

        /// <summary>
        /// Async twin of GetAppListFromUri, with the same attempt count, status mapping and final
        /// parse. Only the request and the body read are awaited.
        /// </summary>
        private static async Task<GetAppListResult> GetAppListFromUriAsync(Uri uri)
        {
            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager))
                    .Error("Invalid app list service URI in async");
                return new GetAppListResult {Status = ServiceManagerFactory.ResultStatus.InvalidUri};
            }

            var content = string.Empty;
            var retryCount = FeatureFactory.Internal.GetPartnerUtomikConnectionRetryCount();
            var retryIntervalInSec = FeatureFactory.Internal.GetPartnerUtomikConnectionRetryIntervalInSec();
            for (var i = retryCount; i >= 0; i--)
            {
                var request = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
                if (request == null)
                {
                    return new GetAppListResult {Status = ServiceManagerFactory.ResultStatus.InvalidUri};
                }

                request.Method = "GET";
                request.ContentType = "application/json";
                try
                {
                    using (var response = await request.GetResponseAsync().ConfigureAwait(false))
                    using (var stream = response.GetResponseStream())
                    {
                        if (stream == null)
                        {
                            // As in the sync version, this skips the wait before the next attempt.
                            continue;
                        }

                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            content = await reader.ReadToEndAsync().ConfigureAwait(false);
                        }
                    }
                }
                catch (WebException e)
                {
                    if (e.Status == WebExceptionStatus.ProtocolError)
                    {
                        using (var response = e.Response as HttpWebResponse)
                        {
                            if (response == null)
                            {
                                Logger.GetInstance(typeof(ServiceRequest))
                                    .Error("Cannot get http web response with uri in async: " + request.RequestUri);
                                return new GetAppListResult();
                            }

                            var httpStatusCode = response.StatusCode;
                            if (httpStatusCode == HttpStatusCode.NotFound)
                            {
                                return new GetAppListResult {Status = ServiceManagerFactory.ResultStatus.NotAvailable};
                            }

                            if (httpStatusCode == HttpStatusCode.InternalServerError)
                            {
                                return new GetAppListResult {Status = ServiceManagerFactory.ResultStatus.ServerError};
                            }
                        }
                    }

                    if (e.Status == WebExceptionStatus.NameResolutionFailure)
                    {
                        return new GetAppListResult {Status = ServiceManagerFactory.ResultStatus.NetworkError};
                    }

                    if (i <= 0)
                    {
                        Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager)).Error(
                            "Cannot get successful response with uri: " + request.RequestUri + ". " + e.Message);
                    }
                }
                catch (Exception e)
                {
                    if (i <= 0)
                    {
                        Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager)).Error(e.ToString());
                    }
                }

                if (!string.IsNullOrWhiteSpace(content))
                {
                    break;
                }

                // This wait is not awaited, so it blocks the thread running the async method for
                // the full interval.
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            return ParseGetAppListResultFrom(content);
        }

        /// <summary>
        /// Async loader for the per-id cache entries; the parsing is shared with the sync path.
        /// </summary>
        private static async Task<GetContentMetadataListResult> GetContentMetadataListFromPreferencesAsync(
            List<string> applicationIds, string url, string locale)
        {
            return DoGetContentMetadataListFromPreferences(
                await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label)
                    .ConfigureAwait(false), applicationIds, url,
                locale);
        }

        /// <summary>
        /// Async twin of GetContentMetadataListFromUri. Its log messages differ only by the words
        /// "in async".
        /// </summary>
        private static async Task<GetContentMetadataListResult> GetContentMetadataListFromUriAsync(Uri uri,
            List<string> applicationIds,
            string locale)
        {
            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager))
                    .Error("Invalid content metadata list service URI in async");
                return new GetContentMetadataListResult {Status = ServiceManagerFactory.ResultStatus.InvalidUri};
            }

            var content = string.Empty;
            var retryCount = FeatureFactory.Internal.GetPartnerUtomikConnectionRetryCount();
            var retryIntervalInSec = FeatureFactory.Internal.GetPartnerUtomikConnectionRetryIntervalInSec();
            for (var i = retryCount; i >= 0; i--)
            {
                var request = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
                if (request == null)
                {
                    return new GetContentMetadataListResult {Status = ServiceManagerFactory.ResultStatus.InvalidUri};
                }

                request.Method = "GET";
                request.ContentType = "application/json";
                try
                {
                    using (var response = await request.GetResponseAsync().ConfigureAwait(false))
                    using (var stream = response.GetResponseStream())
                    {
                        if (stream == null)
                        {
                            continue;
                        }

                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            content = await reader.ReadToEndAsync().ConfigureAwait(false);
                        }
                    }
                }
                catch (WebException e)
                {
                    if (e.Status == WebExceptionStatus.ProtocolError)
                    {
                        using (var response = e.Response as HttpWebResponse)
                        {
                            if (response == null)
                            {
                                Logger.GetInstance(typeof(ServiceRequest))
                                    .Error("Cannot get http web response with uri in async: " + request.RequestUri);
                                return new GetContentMetadataListResult();
                            }

                            var httpStatusCode = response.StatusCode;
                            if (httpStatusCode == HttpStatusCode.NotFound)
                            {
                                return new GetContentMetadataListResult
                                    {Status = ServiceManagerFactory.ResultStatus.NotAvailable};
                            }

                            if (httpStatusCode == HttpStatusCode.InternalServerError)
                            {
                                return new GetContentMetadataListResult
                                    {Status = ServiceManagerFactory.ResultStatus.ServerError};
                            }
                        }
                    }

                    if (e.Status == WebExceptionStatus.NameResolutionFailure)
                    {
                        return new GetContentMetadataListResult
                            {Status = ServiceManagerFactory.ResultStatus.NetworkError};
                    }

                    if (i <= 0)
                    {
                        Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager)).Error(
                            "Cannot get successful response with uri in async: " + request.RequestUri + ". " +
                            e.Message);
                    }
                }
                catch (Exception e)
                {
                    if (i <= 0)
                    {
                        Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager)).Error(e.ToString());
                    }
                }

                if (!string.IsNullOrWhiteSpace(content))
                {
                    break;
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            return ParseGetContentMetadataListResultFrom(content, applicationIds, locale);
        }

        /// <summary>
        /// Reads the cached list first in every case. With AsAvailable it returns that cached
        /// result, whatever its status, and may start a background refresh. With any other sync
        /// type it fetches from the service, saves on Ok and returns the fetched result, leaving
        /// the cache untouched on failure.
        /// </summary>
        protected override GetAppListResult OnGetAppList(ServiceManagerFactory.SyncType syncType)
        {
            var serviceUri = FeatureFactory.Internal.GetPartnerUtomikContentServiceUri();
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager)).Error("Invalid app list service URI");
                return new GetAppListResult {Status = ServiceManagerFactory.ResultStatus.InvalidUri};
            }

            var getAppListResult = GetAppListFromPreferences(serviceUri.ToString());
            // Taken before any fetch, so it serves both as "now" in the freshness check and as the
            // timestamp stored with a fresh list.
            var checkedTime = Convert.ToTimestampInMilli(DateTime.UtcNow);
            if (syncType == ServiceManagerFactory.SyncType.AsAvailable)
            {
                // Refreshes when the cache has expired or its time lies in the future. With a
                // stored time of 1000, a valid time of 500 and now at 1600, 1500 < 1600, so a
                // refresh starts. With now at 1400, none starts. With now at 900, the second test
                // fires because the clock is behind the stored time.
                if (getAppListResult.CheckedTimeInMilli +
                    FeatureFactory.Internal.GetPartnerUtomikContentValidTimeInMilli() <
                    checkedTime || checkedTime < getAppListResult.CheckedTimeInMilli)
                {
                    // Not awaited: the caller gets the cached result now, including an InvalidData
                    // one on first use. Only a later call sees what this task saves, and a failed
                    // fetch leaves the old cache in place.
                    Task.Run(() =>
                    {
                        var result = GetAppListFromUri(serviceUri);
                        if (result.Status != ServiceManagerFactory.ResultStatus.Ok)
                        {
                            return;
                        }

                        if (!SetAppListToPreferences(result.AppList, serviceUri.ToString(), checkedTime))
                        {
                            Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager))
                                .Error("Can not save app list");
                        }
                    });
                }

                return getAppListResult;
            }

            // Fetches directly; the cached result read above is discarded on this path.
            getAppListResult = GetAppListFromUri(serviceUri);
            if (getAppListResult.Status != ServiceManagerFactory.ResultStatus.Ok)
            {
                return getAppListResult;
            }

            // A failed save is only logged, and the fetched list is still returned with its Ok
            // status.
            if (!SetAppListToPreferences(getAppListResult.AppList, serviceUri.ToString(), checkedTime))
            {
                Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager))
                    .Error("Can not save application list");
            }

            return getAppListResult;
        }

        /// <summary>
        /// Same flow as OnGetAppList, for metadata of the given ids, using the current locale for
        /// keys. Unlike the app list, a missing service URI is returned as InvalidUri without a log
        /// line.
        /// </summary>
        protected override GetContentMetadataListResult OnGetContentMetadataList(
            ServiceManagerFactory.SyncType syncType, List<string> applicationIds)
        {
            var serviceUri = FeatureFactory.Internal.GetPartnerUtomikContentServiceUri();
            if (serviceUri == null)
            {
                return new GetContentMetadataListResult {Status = ServiceManagerFactory.ResultStatus.InvalidUri};
            }

            var result = GetContentMetadataListFromPreferences(applicationIds, serviceUri.ToString(), _iso639Locale);
            var checkedTime = Convert.ToTimestampInMilli(DateTime.UtcNow);
            if (syncType == ServiceManagerFactory.SyncType.AsAvailable)
            {
                // Ids that were never cached add no timestamp to the minimum. A list that is fresh
                // for some ids but missing others can therefore pass this test without a refresh.
                if (result.CheckedTimeInMilli +
                    FeatureFactory.Internal.GetPartnerUtomikContentValidTimeInMilli() < checkedTime ||
                    checkedTime < result.CheckedTimeInMilli)
                {
                    // The task reads _iso639Locale when it runs, for both the fetch and the save.
                    Task.Run(() =>
                    {
                        var resultInUri = GetContentMetadataListFromUri(serviceUri, applicationIds, _iso639Locale);
                        if (resultInUri.Status != ServiceManagerFactory.ResultStatus.Ok)
                        {
                            return;
                        }

                        if (!SetContentMetadataListToPreferences(resultInUri.ContentMetadataList,
                                serviceUri.ToString(), _iso639Locale))
                        {
                            Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager))
                                .Error("Can not save app list");
                        }
                    });
                }

                return result;
            }

            // The cached result read above is replaced by the fetched one here.
            result = GetContentMetadataListFromUri(serviceUri, applicationIds, _iso639Locale);
            if (result.Status != ServiceManagerFactory.ResultStatus.Ok)
            {
                return result;
            }

            // Saving stamps each entry with the time of writing, not with checkedTime.
            if (!SetContentMetadataListToPreferences(result.ContentMetadataList, serviceUri.ToString(), _iso639Locale))
            {
                Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager))
                    .Error("Can not save application list");
            }

            return result;
        }

        /// <summary>
        /// Async twin of OnGetAppList. The freshness test, status handling and save rules are the
        /// same.
        /// </summary>
        protected override async Task<GetAppListResult> OnGetAppListAsync(ServiceManagerFactory.SyncType syncType)
        {
            var serviceUri = FeatureFactory.Internal.GetPartnerUtomikContentServiceUri();
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager))
                    .Error("Invalid app list service URI in async");
                return new GetAppListResult {Status = ServiceManagerFactory.ResultStatus.InvalidUri};
            }

            var getAppListResult =
                await GetAppListFromPreferencesAsync(serviceUri.ToString()).ConfigureAwait(false);
            var checkedTime = Convert.ToTimestampInMilli(DateTime.UtcNow);
            if (syncType == ServiceManagerFactory.SyncType.AsAvailable)
            {
                if (getAppListResult.CheckedTimeInMilli +
                    FeatureFactory.Internal.GetPartnerUtomikContentValidTimeInMilli() <
                    checkedTime || checkedTime < getAppListResult.CheckedTimeInMilli)
                {
                    // The refresh runs in the background, so the caller does not wait for the fetch
                    // and save. It receives the cached result read above, not the fetched one.
                    Task.Run(async () =>
                    {
                        var result = await GetAppListFromUriAsync(serviceUri).ConfigureAwait(false);
                        if (result.Status != ServiceManagerFactory.ResultStatus.Ok)
                        {
                            return;
                        }

                        if (!await SetAppListToPreferencesAsync(result.AppList, serviceUri.ToString(), checkedTime)
                            .ConfigureAwait(false))
                        {
                            Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager))
                                .Error("Can not save app list in async");
                        }
                    });
                }

                return getAppListResult;
            }

            // On this path the fetch and the save are both awaited, so the caller gets the fetched
            // list only after the commit attempt.
            getAppListResult = await GetAppListFromUriAsync(serviceUri).ConfigureAwait(false);
            if (getAppListResult.Status != ServiceManagerFactory.ResultStatus.Ok)
            {
                return getAppListResult;
            }

            if (!await SetAppListToPreferencesAsync(getAppListResult.AppList, serviceUri.ToString(), checkedTime)
                .ConfigureAwait(false))
            {
                Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager))
                    .Error("Can not save application list");
            }

            return getAppListResult;
        }

        /// <summary>
        /// Async twin of OnGetContentMetadataList, with the same locale handling and freshness test
        /// based on the oldest cached entry.
        /// </summary>
        protected override async
            Task<GetContentMetadataListResult> OnGetContentMetadataListAsync(
            ServiceManagerFactory.SyncType syncType, List<string> applicationIds)
        {
            var serviceUri = FeatureFactory.Internal.GetPartnerUtomikContentServiceUri();
            if (serviceUri == null)
            {
                return new GetContentMetadataListResult {Status = ServiceManagerFactory.ResultStatus.InvalidUri};
            }

            var result = await GetContentMetadataListFromPreferencesAsync(applicationIds, serviceUri.ToString(),
                    _iso639Locale)
                .ConfigureAwait(false);
            var checkedTime = Convert.ToTimestampInMilli(DateTime.UtcNow);
            if (syncType == ServiceManagerFactory.SyncType.AsAvailable)
            {
                if (result.CheckedTimeInMilli + FeatureFactory.Internal.GetPartnerUtomikContentValidTimeInMilli() <
                    checkedTime ||
                    checkedTime < result.CheckedTimeInMilli)
                {
                    // The refresh runs in the background, and the result returned is the one read
                    // from the cache before it.
                    Task.Run(async () =>
                    {
                        var resultInUri = await GetContentMetadataListFromUriAsync(serviceUri, applicationIds,
                                _iso639Locale)
                            .ConfigureAwait(false);
                        if (resultInUri.Status != ServiceManagerFactory.ResultStatus.Ok)
                        {
                            return;
                        }

                        if (!await SetContentMetadataListToPreferencesAsync(resultInUri.ContentMetadataList,
                                serviceUri.ToString(),
                                _iso639Locale).ConfigureAwait(false))
                        {
                            Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager))
                                .Error("Can not save app list");
                        }
                    });
                }

                return result;
            }

            // Both the fetch and the save are awaited here, unlike the AsAvailable branch above.
            result = await GetContentMetadataListFromUriAsync(serviceUri, applicationIds, _iso639Locale)
                .ConfigureAwait(false);
            if (result.Status != ServiceManagerFactory.ResultStatus.Ok)
            {
                return result;
            }

            if (!await SetContentMetadataListToPreferencesAsync(result.ContentMetadataList, serviceUri.ToString(),
                    _iso639Locale).ConfigureAwait(false))
            {
                Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager))
                    .Error("Can not save application list");
            }

            return result;
        }

        /// <summary>
        /// Hands the account to the proxy and returns this so calls can be chained.
        /// </summary>
        protected override UtomikContentMetadataManager OnSetAccount(Account account)
        {
            _accountProxy.SetAccount(account);
            return this;
        }

        /// <summary>
        /// Sets the id and token as the proxy's fallback values through its own chained setters.
        /// </summary>
        protected override UtomikContentMetadataManager OnSetAccount(string accountId, string accountToken)
        {
            _accountProxy
                .SetFallbackAccountId(accountId)
                .SetFallbackAccessToken(accountToken);
            return this;
        }

        /// <summary>
        /// Replaces the locale used for later cache keys and result keys. The value is not checked,
        /// and entries cached under the previous locale stay stored.
        /// </summary>
        protected override UtomikContentMetadataManager OnSetLocale(string iso639Locale)
        {
            _iso639Locale = iso639Locale;
            return this;
        }

        /// <summary>
        /// Reads the numeric id and returns its string form so it can be compared with the string
        /// ids passed in. An id of 42 matches "42" but not "042".
        /// </summary>
        private static string ParseContentId(JsonObject jsonObject)
        {
            return (jsonObject?.ParseInt("id")).ToString() ?? "";
        }

        /// <summary>
        /// Returns the download_url of the first element of the images array whose tag equals "BI"
        /// and whose URL is not blank. Later matches are ignored, and null means no element
        /// qualified.
        /// </summary>
        private static string ParseContentImageUrl(JsonObject jsonObject)
        {
            var jsonArray = jsonObject?.ParseJsonArray("images");
            if (jsonArray == null)
            {
                return null;
            }

            for (int i = 0, size = jsonArray.Size(); i < size; i++)
            {
                var imageJsonObject = jsonArray.ParseJsonObject(i);
                if (imageJsonObject == null)
                {
                    continue;
                }

                var tag = imageJsonObject.ParseString("tag");
                if ("BI".Equals(tag))
                {
                    var imageUrl = imageJsonObject.ParseString("download_url");
                    if (!string.IsNullOrWhiteSpace(imageUrl))
                    {
                        return imageUrl;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Null when the object is null or has no slug; the caller drops such entries.
        /// </summary>
        private static string ParseContentSlug(JsonObject jsonObject)
        {
            return jsonObject?.ParseString("slug");
        }

        private static string ParseContentTitle(JsonObject jsonObject)
        {
            // Always takes the "en" value of the name object, whatever locale the request uses.
            // The caller then stores it under its own locale key.
            return jsonObject?.ParseJsonObject("name")?.ParseString("en");
        }

        /// <summary>
        /// Turns the app list body into ids. Elements that are not objects or lack an id key are
        /// skipped. The ids keep the response order, duplicates included.
        /// </summary>
        private static GetAppListResult ParseGetAppListResultFrom(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return new GetAppListResult {Status = ServiceManagerFactory.ResultStatus.InvalidResponse};
            }

            var jsonArray = JsonFactory.GetInstance().GetJsonArray(content);
            if (jsonArray == null)
            {
                Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager))
                    .Error("Can not parse app list result: " + content);
                return new GetAppListResult {Status = ServiceManagerFactory.ResultStatus.InvalidResponse};
            }

            var result = new GetAppListResult {Status = ServiceManagerFactory.ResultStatus.Ok};
            for (int i = 0, size = jsonArray.Size(); i < size; i++)
            {
                var jsonObject = jsonArray.ParseJsonObject(i);
                if (jsonObject == null || !jsonObject.HasKey("id"))
                {
                    continue;
                }

                // The id is stored as the decimal string of its integer value, the same form
                // ParseContentId produces for the metadata lookup.
                var appId = (jsonObject.ParseInt("id")).ToString() ?? "";
                result.AppList.Add(appId);
            }

            return result;
        }

        /// <summary>
        /// Parses the metadata body and keeps only objects whose id is among the requested ids and
        /// that have an image, a slug and a title. Any missing field drops the object.
        /// </summary>
        private static GetContentMetadataListResult ParseGetContentMetadataListResultFrom(string content,
            List<string> applicationIds, string locale)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return new GetContentMetadataListResult {Status = ServiceManagerFactory.ResultStatus.InvalidResponse};
            }

            var jsonArray = JsonFactory.GetInstance().GetJsonArray(content);
            if (jsonArray == null)
            {
                Logger.GetInstance(typeof(DefaultUtomikContentMetadataManager))
                    .Error("Can not parse content metadata list result: " + content);
                return new GetContentMetadataListResult {Status = ServiceManagerFactory.ResultStatus.InvalidResponse};
            }

            // Blank and repeated ids are dropped before matching, and the set gives a quick
            // membership check for each response element.
            var filterApplicationIds = new HashSet<string>();
            foreach (var applicationId in applicationIds)
            {
                if (string.IsNullOrWhiteSpace(applicationId))
                {
                    continue;
                }

                if (filterApplicationIds.Contains(applicationId))
                {
                    continue;
                }

                filterApplicationIds.Add(applicationId);
            }

            var result = new GetContentMetadataListResult {Status = ServiceManagerFactory.ResultStatus.Ok};
            for (int i = 0, size = jsonArray.Size(); i < size; i++)
            {
                var jsonObject = jsonArray.ParseJsonObject(i);
                if (jsonObject == null)
                {
                    continue;
                }

                var contentId = ParseContentId(jsonObject);
                // Response entries for ids not requested are ignored. Requested ids missing from
                // the response are simply absent from the result, which still has status Ok.
                if (!filterApplicationIds.Contains(contentId))
                {
                    continue;
                }

                var imageUrl = ParseContentImageUrl(jsonObject);
                if (string.IsNullOrWhiteSpace(imageUrl))
                {
                    continue;
                }

                var slug = ParseContentSlug(jsonObject);
                if (string.IsNullOrWhiteSpace(slug))
                {
                    continue;
                }

                var title = ParseContentTitle(jsonObject);
                if (string.IsNullOrWhiteSpace(title))
                {
                    continue;
                }

                // The result follows the order of the response, not the order of the requested
                // ids.
                result.ContentMetadataList.Add(new UtomikContentMetadataInfo
                {
                    Id = contentId, ImageUri = {[locale] = new Uri(imageUrl)}, Slug = slug, Title = {[locale] = title}
                });
            }

            return result;
        }

        /// <summary>
        /// Loads the store, queues the list under the "ALL" key with the given time and commits.
        /// Returns false when no preferences come back, otherwise whatever Commit reports. A null
        /// list still leads to a Commit with nothing new queued.
        /// </summary>
        private static bool SetAppListToPreferences(List<string> data, string url, long checkedTime)
        {
            var preferences = DoSetAppListToPreferences(
                PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label), data,
                GetChecksumKey("ALL", url, "ALL"),
                checkedTime);
            if (preferences == null)
            {
                return false;
            }

            return preferences.Commit();
        }

        /// <summary>
        /// Loads the store, queues every entry and commits, so one Commit covers all entries
        /// written in the call. Returns false only when no preferences come back.
        /// </summary>
        private static bool SetContentMetadataListToPreferences(List<UtomikContentMetadataInfo> data, string url,
            string locale)
        {
            var preferences = DoSetContentMetadataListToPreferences(
                PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label), data, url, locale);
            if (preferences == null)
            {
                return false;
            }

            return preferences.Commit();
        }

        /// <summary>
        /// Async twin of SetAppListToPreferences: the load and the commit are awaited, and the
        /// queuing step is shared.
        /// </summary>
        private static async Task<bool> SetAppListToPreferencesAsync(List<string> data, string url, long checkedTime)
        {
            var preferences = DoSetAppListToPreferences(
                await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label)
                    .ConfigureAwait(false), data,
                GetChecksumKey("ALL", url, "ALL"),
                checkedTime);
            if (preferences == null)
            {
                return false;
            }

            return await preferences.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Async twin of SetContentMetadataListToPreferences; each entry gets the time at which it
        /// is queued.
        /// </summary>
        private static async Task<bool> SetContentMetadataListToPreferencesAsync(List<UtomikContentMetadataInfo> data,
            string url,
            string locale)
        {
            var preferences = DoSetContentMetadataListToPreferences(
                await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label)
                    .ConfigureAwait(false), data, url, locale);
            if (preferences == null)
            {
                return false;
            }

            return await preferences.CommitAsync().ConfigureAwait(false);
        }
    }
}
