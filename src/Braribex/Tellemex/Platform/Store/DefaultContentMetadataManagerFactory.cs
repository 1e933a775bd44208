/*
 * Builds content metadata managers for a list of application ids, fetches their store metadata
 * from a CMS service and caches it per account in preferences. The factory binds either an Account
 * or an id and token pair to each new manager. A load resolves the service URI from config or
 * country settings, then reads cached entries keyed by a SHA-1 of account, app id, URL and locale.
 * Unless only the cache is asked for, it posts the app ids lacking a fresh entry and stores the
 * sanitized reply. Synchronous and asynchronous paths repeat the same steps, and the define keeps
 * the conditional JetBrains annotation attributes.
 */
#define JETBRAINS_ANNOTATIONS

using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Crypto;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;
using Braribex.Vita.Core.Preference;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Preference;
using Braribex.Tellemex.Platform.Util;
using JetBrains.Annotations;
using Convert = Braribex.Vita.Core.Util.Convert;
using Logger = Braribex.Vita.Core.Log.Logger;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// <para xml:lang="en">Content metadata manager factory</para>
    /// <para xml:lang="zh-TW">內容詮釋管理員工廠</para>
    /// </summary>
    internal class DefaultContentMetadataManagerFactory : ContentMetadataManagerFactory
    {
        /// <summary>
        /// <para xml:lang="en">Content metadata manager</para>
        /// <para xml:lang="zh-TW">內容詮釋管理員</para>
        /// </summary>
        public class DefaultContentMetadataManager : ContentMetadataManager
        {
            /// <summary>
            /// Path used whenever a branch is set; the locale and country query is also added only
            /// in that case.
            /// </summary>
            private const string CmsUriPathBeta = "/api/cms/v3/private-beta/app/a";

            /// <summary>
            /// Path used when no branch is set, joined to the base URI after its trailing slashes
            /// are trimmed in DoGetServiceUriWith.
            /// </summary>
            private const string CmsUriPathPublic = "/api/cms/v4/products/a/content";

            /// <summary>
            /// Posts the JSON body from GetRequestBody to uri and returns the parsed reply,
            /// retrying until a non-blank body arrives or the attempts run out. With a null uri or
            /// no app ids it returns null without sending anything; otherwise it returns whatever
            /// the JSON factory makes of the last content read, which stays empty if every attempt
            /// failed.
            /// </summary>
            private static async Task<JsonObject> GetContentMetadataDataFromUriAsync(Uri uri,
                [NotNull] List<string> appIds, string locale)
            {
                if (uri == null || appIds == null || appIds.Count <= 0)
                {
                    return null;
                }

                var content = string.Empty;
                // The index counts down from the retry count to zero, so a count of 2 gives three
                // attempts (2, 1, 0) and a count of 0 still gives one.
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();
                for (var connectionRetryIndex = connectionRetryCount;
                     connectionRetryIndex >= 0;
                     --connectionRetryIndex)
                {
                    // A new request is built for every attempt because an HttpWebRequest cannot be
                    // sent a second time once its response was requested; a null request ends the
                    // whole fetch at once instead of retrying.
                    var request = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
                    if (request == null)
                    {
                        return null;
                    }

                    request.Method = "POST";
                    request.ContentType = "application/json";
                    // ContentLength is set from the UTF-8 byte count rather than the string
                    // length, so ids or a locale with multibyte characters still match the bytes
                    // written below.
                    var requestBodyInBytes = Encoding.UTF8.GetBytes(GetRequestBody(appIds, locale));
                    request.ContentLength = requestBodyInBytes.Length;
                    try
                    {
                        // The request stream is disposed before the response is requested, so the
                        // body is complete when the server reads it.
                        using (var requestStream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                        {
                            await requestStream.WriteAsync(requestBodyInBytes, 0, requestBodyInBytes.Length)
                                .ConfigureAwait(false);
                        }

                        using (var response = await request.GetResponseAsync().ConfigureAwait(false))
                        {
                            // A continue skips both the content check and the wait below, so the
                            // next attempt starts at once.
                            if (response == null)
                            {
                                continue;
                            }

                            using (var inputStream = response.GetResponseStream())
                            {
                                if (inputStream == null)
                                {
                                    continue;
                                }

                                using (var streamReader = new System.IO.StreamReader(inputStream, Encoding.UTF8))
                                {
                                    // content holds the last body read; a later attempt runs only
                                    // when this one gave blank text.
                                    content = await streamReader.ReadToEndAsync().ConfigureAwait(false);
                                }
                            }
                        }
                    }
                    catch (WebException e)
                    {
                        // Failures are logged only on the final attempt (index 0), so earlier
                        // transient errors pass silently into the next retry.
                        if (connectionRetryIndex <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultContentMetadataManager)).Error(
                                "Cannot get successful response in async with uri: " + request.RequestUri?.ToString() +
                                ". " + e.Message, nameof(GetContentMetadataDataFromUriAsync));
                        }
                        // The error response carried by a WebException is disposed so its
                        // connection is released before the next attempt.
                        e.Response?.Dispose();
                    }
                    catch (Exception e)
                    {
                        if (connectionRetryIndex <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultContentMetadataManager)).Error(e.ToString(),
                                nameof(GetContentMetadataDataFromUriAsync));
                        }
                    }

                    // Any non-blank body counts as success even if it is not valid JSON; parsing
                    // happens only after the loop.
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }

                    var timeoutInSec = connectionRetryIntervalInSec;
                    // SpinUntil with a predicate that never turns true blocks the current thread
                    // for the whole interval; it also runs after the last failed attempt, just
                    // before the loop ends.
                    SpinWait.SpinUntil(() => { return false; },
                        TimeSpan.FromSeconds(timeoutInSec));
                }

                return JsonFactory.GetInstance().GetJsonObject(content);
            }

            /// <summary>
            /// Reads the cached entry for each app id from the preferences set named by Label and
            /// returns only ids whose stored data parses as JSON. Each value pairs the stored save
            /// time in milliseconds with that JSON. With a blank account id nothing is read and the
            /// map comes back empty, so calls without an account never use the cache.
            /// </summary>
            private static async
                Task<Dictionary<string, KeyValuePair<long, JsonObject>>
                > GetContentMetadataPairListFromPreferencesAsync(
                    [NotNull] List<string> appIds, string accountId, string url, string locale)
            {
                var result = new Dictionary<string, KeyValuePair<long, JsonObject>>();
                if (string.IsNullOrWhiteSpace(accountId))
                {
                    return result;
                }

                var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                    .LoadPreferencesAsync(Label).ConfigureAwait(false);
                foreach (var appId in appIds)
                {
                    // Keys must match those written by SetContentMetadataListToPreferencesAsync
                    // exactly, with the same account, id, URL string and locale, or the lookup
                    // misses. A repeated app id that has data makes Add below throw an
                    // ArgumentException.
                    var checksumKey = GetChecksumKey(accountId, appId, url, locale);
                    var data = JsonFactory.GetInstance().GetJsonObject(
                        preferences.ParseString(checksumKey + KeySuffixData));
                    if (data != null)
                    {
                        var timestampInMilli = preferences.ParseLong(checksumKey + KeySuffixTimestampInMilli);
                        if (timestampInMilli < 0)
                        {
                            // The loaders skip any entry whose time is 0 or less, so a negative
                            // stored time ends up meaning no usable cache.
                            timestampInMilli = 0;
                        }

                        result.Add(appId, new KeyValuePair<long, JsonObject>(timestampInMilli, data));
                    }
                }

                return result;
            }

            /// <summary>
            /// Fetches country settings through the account's country setting manager and hands
            /// them to DoGetServiceUriWith, awaiting instead of blocking.
            /// </summary>
            private static async Task<Uri> GetServiceUriWithAsync(AccountProxy accountProxy, string branch)
            {
                var countrySettingManager =
                    CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager();
                var countrySettings = await countrySettingManager
                    .GetCountrySettingsAsync().ConfigureAwait(false);
                return DoGetServiceUriWith(countrySettings, branch);
            }

            /// <summary>
            /// Empty means the public path and no query string; OnSetBranch replaces it.
            /// </summary>
            private string _branch = string.Empty;

            /// <summary>
            /// Each manager owns its own proxy; the OnSetAccount overrides fill it, and the account
            /// id and country settings are read from it at load time.
            /// </summary>
            private readonly AccountProxy _accountProxy;

            /// <summary>
            /// Used as given as the key in every localized map of ContentMetadataInfo and inside
            /// the cache key, while a lowercased copy goes to the service.
            /// </summary>
            private string _iso639Locale = "en_US";

            public DefaultContentMetadataManager(List<string> applicationIds) : base(applicationIds)
            {
                _accountProxy = new AccountProxy();
            }

            private const string DefaultIso639Locale = "en_US";

            /// <summary>
            /// Both suffixes are appended to the same checksum key: one entry holds the sanitized
            /// JSON, the other the save time in milliseconds.
            /// </summary>
            private const string KeySuffixData = "_data";

            private const string KeySuffixTimestampInMilli = "_tms";

            /// <summary>
            /// Name of the preferences set that holds every cache entry of every manager built
            /// here.
            /// </summary>
            private const string Label = "content_metadata";

            /// <summary>
            /// Asks config for the key below, passing the country settings' cms service URI as the
            /// default, and falls back to the feature preset when that still yields a blank string.
            /// The branch then picks the beta or public path.
            /// </summary>
            private static Uri DoGetServiceUriWith(
                CountrySettingManager.CountrySettings countrySettings, string branch)
            {
                var baseUriString = Config.GetInstance().Get(
                    "BraribexTellemexPlatformStoreCmsBaseUri", countrySettings?.GetServiceBaseUri("cms")?.ToString());
                if (string.IsNullOrWhiteSpace(baseUriString))
                {
                    baseUriString = FeatureFactory.Internal.StoreCmsBaseUri;
                }

                var uriPath = CmsUriPathPublic;
                if (!string.IsNullOrWhiteSpace(branch))
                {
                    uriPath = CmsUriPathBeta;
                }

                // TrimEnd removes trailing slashes from the base, so a base ending in "/" joins
                // the path with a single slash.
                return new Uri(baseUriString.TrimEnd('/') + uriPath);
            }

            private static string GetChecksumKey(string accountId, string appId, string url, string locale)
            {
                // The four parts are joined with underscores and hashed to a fixed-length hex key
                // whatever the URL length; a change in any part, such as the locale or the query
                // carried in the URL, points to a different entry.
                return Sha1.GetInstance().GenerateInHex(accountId + "_" + appId + "_" + url + "_" + locale);
            }

            /// <summary>
            /// A configured count is accepted only within 0 to ten times the preset; anything else
            /// falls back to the preset. Example: with a preset of 3, a config of 30 gives 30,
            /// while 50 or -1 gives 3.
            /// </summary>
            private static int GetConnectionRetryCount()
            {
                var fallback = FeatureFactory.Internal.PresetStoreCmsConnectionRetryCount;
                var connectionRetryCount =
                    Config.GetInstance().GetInt("BraribexTellemexPlatformStoreCmsConnectionRetryCount", fallback);
                if ((connectionRetryCount < 0) || (connectionRetryCount > (fallback * 10)))
                {
                    connectionRetryCount = fallback;
                }

                return connectionRetryCount;
            }

            /// <summary>
            /// Same clamping as the retry count with a bound of a thousand times the preset.
            /// Example: a preset of 2 seconds accepts 0 to 2000, and a configured 5000 falls back
            /// to 2.
            /// </summary>
            private static int GetConnectionRetryIntervalInSec()
            {
                var fallback = FeatureFactory.Internal.PresetStoreCmsConnectionRetryIntervalInSec;
                var connectionRetryIntervalInSec =
                    Config.GetInstance()
                        .GetInt("BraribexTellemexPlatformStoreCmsConnectionRetryIntervalInSec", fallback);
                if ((connectionRetryIntervalInSec < 0) || (connectionRetryIntervalInSec > (fallback * 1000)))
                {
                    connectionRetryIntervalInSec = fallback;
                }

                return connectionRetryIntervalInSec;
            }

            /// <summary>
            /// Blocking form of GetContentMetadataDataFromUriAsync with the same countdown,
            /// final-attempt logging and wait; only the stream and response calls differ, and the
            /// response is not checked for null here.
            /// </summary>
            [CanBeNull]
            private static JsonObject GetContentMetadataDataFromUri(Uri uri, [NotNull] List<string> appIds,
                string locale)
            {
                if (uri == null || appIds == null || appIds.Count <= 0)
                {
                    return null;
                }

                var content = string.Empty;
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();
                for (var connectionRetryIndex = connectionRetryCount;
                    connectionRetryIndex >= 0;
                    connectionRetryIndex--)
                {
                    var request = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
                    if (request == null)
                    {
                        return null;
                    }

                    request.Method = "POST";
                    request.ContentType = "application/json";
                    var requestBodyInBytes = Encoding.UTF8.GetBytes(GetRequestBody(appIds, locale));
                    request.ContentLength = requestBodyInBytes.Length;
                    try
                    {
                        using (var requestStream = request.GetRequestStream())
                        {
                            requestStream.Write(requestBodyInBytes, 0, requestBodyInBytes.Length);
                        }

                        using (var response = request.GetResponse())
                        {
                            using (var inputStream = response.GetResponseStream())
                            {
                                if (inputStream == null)
                                {
                                    // Retries at once without the wait, as in the async path.
                                    continue;
                                }

                                using (var streamReader = new System.IO.StreamReader(inputStream, Encoding.UTF8))
                                {
                                    content = streamReader.ReadToEnd();
                                }
                            }
                        }
                    }
                    catch (WebException e)
                    {
                        if (connectionRetryIndex <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultContentMetadataManager)).Error(
                                "Cannot get successful response with uri: " + request.RequestUri?.ToString() +
                                ". " + e.Message, nameof(GetContentMetadataDataFromUri));
                        }
                        e.Response?.Dispose();
                    }
                    catch (Exception e)
                    {
                        if (connectionRetryIndex <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultContentMetadataManager)).Error(e.ToString(),
                                nameof(GetContentMetadataDataFromUri));
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }

                    var timeoutInSec = connectionRetryIntervalInSec;
                    SpinWait.SpinUntil(() => { return false; },
                        TimeSpan.FromSeconds(timeoutInSec));
                }

                return JsonFactory.GetInstance().GetJsonObject(content);
            }

            /// <summary>
            /// Blocking form of GetContentMetadataPairListFromPreferencesAsync; it loads
            /// preferences synchronously but builds keys and clamps times the same way.
            /// </summary>
            [NotNull]
            private static Dictionary<string, KeyValuePair<long, JsonObject>
                > GetContentMetadataPairListFromPreferences([NotNull] List<string> appIds,
                    string accountId, string url, string locale)
            {
                var result = new Dictionary<string, KeyValuePair<long, JsonObject>>();
                if (string.IsNullOrWhiteSpace(accountId))
                {
                    return result;
                }

                var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
                foreach (var appId in appIds)
                {
                    var checksumKey = GetChecksumKey(accountId, appId, url, locale);
                    var data = JsonFactory.GetInstance().GetJsonObject(
                        preferences.ParseString(checksumKey + KeySuffixData));
                    if (data != null)
                    {
                        var timestampInMilli = preferences.ParseLong(checksumKey + KeySuffixTimestampInMilli);
                        if (timestampInMilli < 0)
                        {
                            timestampInMilli = 0;
                        }

                        result.Add(appId, new KeyValuePair<long, JsonObject>(timestampInMilli, data));
                    }
                }

                return result;
            }

            /// <summary>
            /// Builds an encoded query string, dropping pairs whose value is null or empty and
            /// joining the rest with "&amp;". Example: locale "en_us" and a null cnty give
            /// "locale=en_us"; with cnty "de" as well the result has both pairs, in the
            /// dictionary's enumeration order.
            /// </summary>
            [NotNull]
            private static string GetEncodedUriQueryParameters(Dictionary<string, string> queryParams)
            {
                var stringBuilder = new StringBuilder();
                var first = true;
                foreach (var queryKey in queryParams.Keys)
                {
                    var queryValue = queryParams[queryKey];
                    if (string.IsNullOrEmpty(queryValue))
                    {
                        continue;
                    }

                    // first stays true until a pair is written, so skipped leading pairs leave no
                    // stray separator.
                    if (!first)
                    {
                        stringBuilder.Append("&");
                    }

                    stringBuilder.Append(WebUtility.UrlEncode(queryKey))
                        .Append("=")
                        .Append(WebUtility.UrlEncode(queryValue));
                    first = false;
                }

                return stringBuilder.ToString();
            }

            /// <summary>
            /// Body layout: the app ids as a JSON array under "app_ids", a fixed "content_genus" of
            /// "all", and "locale" only when it is not blank. Example: ids a and b with locale
            /// "en_us" give app_ids ["a","b"], content_genus "all" and locale "en_us".
            /// </summary>
            [NotNull]
            private static string GetRequestBody([NotNull] List<string> appIds, string locale)
            {
                var appIdArray = JsonFactory.GetInstance().CreateJsonArray();
                if (appIds != null && appIds.Count > 0)
                {
                    foreach (var appId in appIds)
                    {
                        appIdArray.Append(appId);
                    }
                }

                var jsonObject =
                    JsonFactory.GetInstance().CreateJsonObject().Put("app_ids", appIdArray)
                        .Put("content_genus", "all");
                if (!string.IsNullOrWhiteSpace(locale))
                {
                    jsonObject.Put("locale", locale);
                }

                return jsonObject.ToString();
            }

            /// <summary>
            /// Blocking lookup of country settings that feeds DoGetServiceUriWith under the same
            /// branch rules.
            /// </summary>
            [CanBeNull]
            private static Uri GetServiceUriWith(AccountProxy accountProxy, string branch)
            {
                var countrySettingManager =
                    CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager();
                var countrySettings = countrySettingManager
                    .GetCountrySettings();
                return DoGetServiceUriWith(countrySettings, branch);
            }

            /// <summary>
            /// How long a cached entry counts as fresh, read from config with the feature preset as
            /// default; unlike the retry settings it is not range-checked.
            /// </summary>
            private static int GetValidTimeInMilli()
            {
                return Config.GetInstance().GetInt("BraribexTellemexPlatformStoreCmsContentValidTimeInMilli",
                    FeatureFactory.Internal.StoreCmsContentValidTimeInMilli);
            }

            /// <summary>
            /// Works in two passes. First every cached entry becomes a ContentMetadataInfo and the
            /// app ids that are still fresh are noted; with UseCache the method stops there and
            /// returns stale entries as well. Otherwise it posts only the ids that are not fresh,
            /// replaces matching results with the reply's data and writes the reply back to the
            /// cache. Every exit returns a new list copied from the set.
            /// </summary>
            [NotNull]
            protected override List<ContentMetadataInfo> OnLoadContentMetadataList(SyncType syncType)
            {
                var result = new HashSet<ContentMetadataInfo>();
                var accountId = _accountProxy.GetId();
                // Without a service URI there is nothing to key the cache by, so an empty list is
                // returned before any cache read.
                var serviceUri = GetServiceUriWith(_accountProxy, _branch);
                if (serviceUri == null)
                {
                    return new List<ContentMetadataInfo>(result);
                }

                var countrySettingManager =
                    CountrySettingManagerFactory.GetInstance(_accountProxy).GetCountrySettingManager();
                var countrySettings = countrySettingManager.GetCountrySettings();
                // The country code only feeds the query; a blank one is logged as a warning and
                // the load goes on, and a null or empty value is dropped by
                // GetEncodedUriQueryParameters.
                var countryCode = countrySettings?.GetCountryCode().ToLower();
                if (string.IsNullOrWhiteSpace(countryCode))
                {
                    Logger.GetInstance(typeof(DefaultContentMetadataManager))
                        .Warn("Can not find country code from country settings", nameof(OnLoadContentMetadataList));
                }

                var uriBuilder = new UriBuilder(serviceUri);
                var appendedQueryMap = new Dictionary<string, string>
                {
                    {"locale", _iso639Locale.ToLower()},
                    {"cnty", countryCode}
                };
                // The query is added only when a branch is set, so a public path URL, and the
                // cache key built from it, carries no locale or country.
                if (!string.IsNullOrWhiteSpace(_branch))
                {
                    uriBuilder.Query = GetEncodedUriQueryParameters(appendedQueryMap);
                }

                // This rebuilt URL string is part of every cache key, so the cache read below and
                // the final write both use it.
                serviceUri = new Uri(uriBuilder.ToString());
                var pairList =
                    GetContentMetadataPairListFromPreferences(ApplicationIds, accountId, serviceUri.ToString(),
                        _iso639Locale);
                // App ids whose cached entry is still inside the valid window; only ids absent
                // from this set are fetched again.
                var metadataIdsInCache = new HashSet<string>();
                foreach (var appId in pairList.Keys)
                {
                    if (string.IsNullOrEmpty(appId))
                    {
                        continue;
                    }

                    var timestampInMilli = pairList[appId].Key;
                    var jsonObject = pairList[appId].Value;
                    // Entries with a zero or negative save time are skipped outright and are
                    // fetched again later.
                    if (timestampInMilli <= 0 || jsonObject == null)
                    {
                        continue;
                    }

                    var id = jsonObject.ParseString("id");
                    var title = jsonObject.ParseString("title");
                    var author = jsonObject.ParseString("authorName");
                    var imageUrl = jsonObject.ParseString("imageUrl");
                    var supportedDeviceTypes = jsonObject.ParseJsonArray("deviceTypes");
                    var imageUrlArray =
                        jsonObject.ParseJsonArray("imageUrls");
                    // Cached entries are the sanitized form written by the fetch pass, so every
                    // field, imageUrls included, is required; an incomplete entry is logged and
                    // left out of the result.
                    if (id == null || title == null || author == null || imageUrl == null ||
                        supportedDeviceTypes == null || imageUrlArray == null)
                    {
                        Logger.GetInstance(typeof(DefaultContentMetadataManager)).Error(
                            "Cannot get all required data with content: " + jsonObject,
                            nameof(OnLoadContentMetadataList));
                        continue;
                    }

                    // A malformed imageUrl only loses the single image URI; the entry is still
                    // added with a null ImageUri.
                    Uri imageUri = null;
                    if (!string.IsNullOrWhiteSpace(imageUrl))
                    {
                        try
                        {
                            imageUri = new Uri(imageUrl);
                        }
                        catch (Exception)
                        {
                            Logger.GetInstance(typeof(DefaultContentMetadataManager)).Error(
                                "Cannot parse URI: \"" + imageUrl + "\"",
                                nameof(OnLoadContentMetadataList));
                        }
                    }

                    var imageUriMap = ParseImageUrlMap(imageUrlArray);

                    // Fresh means saved in the past and within the valid time. Example: saved at
                    // 1,000,000 ms with a valid time of 600,000 ms, a now of 1,300,000 is fresh
                    // while 1,700,000 is not, and a save time later than now is not fresh either.
                    var nowInTimestampInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);
                    if (timestampInMilli < nowInTimestampInMilli &&
                        nowInTimestampInMilli < (timestampInMilli + GetValidTimeInMilli()))
                    {
                        if (!metadataIdsInCache.Contains(appId))
                        {
                            metadataIdsInCache.Add(appId);
                        }
                    }

                    // Stale entries are added too, so UseCache and failed fetches still return old
                    // data; each localized map holds only the current locale's value.
                    result.Add(new ContentMetadataInfo(id)
                    {
                        Title =
                        {
                            [_iso639Locale] = title
                        },
                        Author =
                        {
                            [_iso639Locale] = author
                        },
                        ImageUri =
                        {
                            [_iso639Locale] = imageUri
                        },
                        SupportedDeviceTypes = ParseDeviceTypes(supportedDeviceTypes),
                        ImageUriMap =
                        {
                            [_iso639Locale] = imageUriMap
                        }
                    });
                }

                // UseCache returns the cached view without any network call.
                if (syncType == SyncType.UseCache)
                {
                    return new List<ContentMetadataInfo>(result);
                }

                // Blank ids are never sent. If every id is fresh this list stays empty, the fetch
                // returns null without a request, and the cached result is returned as is.
                var appIdsInConnect = new List<string>();
                foreach (var appId in ApplicationIds)
                {
                    if (!string.IsNullOrWhiteSpace(appId) && !metadataIdsInCache.Contains(appId))
                    {
                        appIdsInConnect.Add(appId);
                    }
                }

                var contentObject = GetContentMetadataDataFromUri(serviceUri, appIdsInConnect,
                    _iso639Locale.ToLower());
                if (contentObject == null)
                {
                    return new List<ContentMetadataInfo>(result);
                }

                // A reply without a parseable "contents" array leaves the cached result unchanged
                // and writes nothing to the cache.
                var contentArray = contentObject.ParseJsonArray("contents");
                if (contentArray == null)
                {
                    return new List<ContentMetadataInfo>(result);
                }

                var size = contentArray.Size();
                var sanitizedContentJsonObjectList = new List<JsonObject>();
                for (var i = 0; i < size; i++)
                {
                    var jsonObject = contentArray.ParseJsonObject(i);
                    if (jsonObject == null)
                    {
                        continue;
                    }

                    // Fields come from the service's nested layout (author name, thumbnails,
                    // hw_matrix headsets) and are flattened below into the shape the cache pass
                    // reads.
                    var id = ParseContentId(jsonObject);
                    var title = ParseContentTitle(jsonObject);
                    var author = ParseContentAuthorName(jsonObject);
                    var imageUrl = ParseContentImageUrl(jsonObject);
                    var supportedDeviceTypes = ParseContentSupportedDeviceTypes(jsonObject);
                    var imageUrlArray = ParseContentImageUrls(jsonObject);

                    // An item missing a required field is logged and dropped, so it is neither
                    // returned nor cached.
                    if (id == null || title == null || author == null || imageUrl == null ||
                        supportedDeviceTypes == null)
                    {
                        Logger.GetInstance(typeof(DefaultContentMetadataManager)).Error(
                            "Cannot get all required data with content: " + jsonObject,
                            nameof(OnLoadContentMetadataList));
                        continue;
                    }

                    // The sanitized object uses the flat keys that the cache pass parses (id,
                    // title, authorName, imageUrl, deviceTypes, imageUrls), so a key renamed on
                    // one side must be renamed on the other.
                    sanitizedContentJsonObjectList.Add(JsonFactory.GetInstance().CreateJsonObject().Put("id", id)
                        .Put("title", title).Put("authorName", author).Put("imageUrl", imageUrl)
                        .Put("deviceTypes", supportedDeviceTypes).Put("imageUrls", imageUrlArray));

                    Uri imageUri = null;
                    if (!string.IsNullOrWhiteSpace(imageUrl))
                    {
                        try
                        {
                            imageUri = new Uri(imageUrl);
                        }
                        catch (Exception)
                        {
                            Logger.GetInstance(typeof(DefaultContentMetadataManager)).Error(
                                "Cannot parse URI: \"" + imageUrl + "\"",
                                nameof(OnLoadContentMetadataList));
                        }
                    }

                    Dictionary<string, Uri> imageUriMap = null;
                    if (imageUrlArray != null)
                    {
                        imageUriMap = ParseImageUrlMap(imageUrlArray);
                    }

                    // Removing first lets the fetched item replace a cached one the set treats as
                    // equal, because HashSet.Add alone keeps the existing item and ignores the new
                    // one.
                    result.Remove(new ContentMetadataInfo(id));
                    result.Add(new ContentMetadataInfo(id)
                    {
                        Title =
                        {
                            [_iso639Locale] = title
                        },
                        Author =
                        {
                            [_iso639Locale] = author
                        },
                        ImageUri =
                        {
                            [_iso639Locale] = imageUri
                        },
                        SupportedDeviceTypes = ParseDeviceTypes(supportedDeviceTypes),
                        ImageUriMap =
                        {
                            [_iso639Locale] = imageUriMap
                        }
                    });
                }

                // Saves every sanitized item stamped with the current time; a failed commit or a
                // blank account id is only logged, and the fetched list is returned either way.
                if (SetContentMetadataListToPreferences(accountId, sanitizedContentJsonObjectList,
                        serviceUri.ToString(), _iso639Locale))
                {
                    return new List<ContentMetadataInfo>(result);
                }

                Logger.GetInstance(typeof(DefaultContentMetadataManager)).Error(
                    "Can not save cms content info", nameof(OnLoadContentMetadataList));
                return new List<ContentMetadataInfo>(result);
            }

            /// <summary>
            /// Same two passes, freshness rule, cache keys and return values as
            /// OnLoadContentMetadataList, with the service URI, country settings, preferences and
            /// fetch awaited.
            /// </summary>
            [NotNull]
            protected override async Task<List<ContentMetadataInfo>> OnLoadContentMetadataListAsync(SyncType syncType)
            {
                var result = new HashSet<ContentMetadataInfo>();
                var accountId = _accountProxy.GetId();
                // ConfigureAwait(false) on every await lets the rest of the method resume on a
                // pool thread rather than the caller's context.
                var serviceUri = await GetServiceUriWithAsync(_accountProxy, _branch).ConfigureAwait(false);
                if (serviceUri == null)
                {
                    return new List<ContentMetadataInfo>(result);
                }

                var countrySettingManager =
                    CountrySettingManagerFactory.GetInstance(_accountProxy).GetCountrySettingManager();
                var countrySettings = await countrySettingManager
                    .GetCountrySettingsAsync().ConfigureAwait(false);
                var countryCode = countrySettings?.GetCountryCode().ToLower();
                if (string.IsNullOrWhiteSpace(countryCode))
                {
                    Logger.GetInstance(typeof(DefaultContentMetadataManager)).Warn(
                        "Can not find country code from country settings in async",
                        nameof(OnLoadContentMetadataListAsync));
                }

                var uriBuilder = new UriBuilder(serviceUri);
                var appendedQueryMap = new Dictionary<string, string>
                {
                    {"locale", _iso639Locale.ToLower()},
                    {"cnty", countryCode}
                };
                if (!string.IsNullOrWhiteSpace(_branch))
                {
                    uriBuilder.Query = GetEncodedUriQueryParameters(appendedQueryMap);
                }

                // Built exactly as in the blocking path, so entries saved by either path are found
                // by both.
                serviceUri = new Uri(uriBuilder.ToString());
                var pairList =
                    await GetContentMetadataPairListFromPreferencesAsync(ApplicationIds, accountId,
                        serviceUri.ToString(), _iso639Locale).ConfigureAwait(false);
                var metadataIdsInCache = new HashSet<string>();
                foreach (var appId in pairList.Keys)
                {
                    if (string.IsNullOrEmpty(appId))
                    {
                        continue;
                    }

                    var timestampInMilli = pairList[appId].Key;
                    var jsonObject = pairList[appId].Value;
                    if (timestampInMilli <= 0 || jsonObject == null)
                    {
                        continue;
                    }

                    var id = jsonObject.ParseString("id");
                    var title = jsonObject.ParseString("title");
                    var author = jsonObject.ParseString("authorName");
                    var imageUrl = jsonObject.ParseString("imageUrl");
                    var supportedDeviceTypes = jsonObject.ParseJsonArray("deviceTypes");
                    var imageUrlArray =
                        jsonObject.ParseJsonArray("imageUrls");
                    if (id == null || title == null || author == null || imageUrl == null ||
                        supportedDeviceTypes == null || imageUrlArray == null)
                    {
                        Logger.GetInstance(typeof(DefaultContentMetadataManager)).Error(
                            "Cannot get all required data in async with content: " + jsonObject,
                            nameof(OnLoadContentMetadataListAsync));
                        continue;
                    }

                    Uri imageUri = null;
                    if (!string.IsNullOrWhiteSpace(imageUrl))
                    {
                        try
                        {
                            imageUri = new Uri(imageUrl);
                        }
                        catch (Exception)
                        {
                            Logger.GetInstance(typeof(DefaultContentMetadataManager)).Error(
                                "Cannot parse URI: \"" + imageUrl + "\"",
                                nameof(OnLoadContentMetadataListAsync));
                        }
                    }

                    var imageUriMap = ParseImageUrlMap(imageUrlArray);

                    // Freshness is judged on the current UTC time with the same window check as
                    // the blocking path.
                    var nowInTimestampInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);
                    if (timestampInMilli < nowInTimestampInMilli &&
                        nowInTimestampInMilli < (timestampInMilli + GetValidTimeInMilli()))
                    {
                        if (!metadataIdsInCache.Contains(appId))
                        {
                            metadataIdsInCache.Add(appId);
                        }
                    }

                    result.Add(new ContentMetadataInfo(id)
                    {
                        Title =
                        {
                            [_iso639Locale] = title
                        },
                        Author =
                        {
                            [_iso639Locale] = author
                        },
                        ImageUri =
                        {
                            [_iso639Locale] = imageUri
                        },
                        SupportedDeviceTypes = ParseDeviceTypes(supportedDeviceTypes),
                        ImageUriMap =
                        {
                            [_iso639Locale] = imageUriMap
                        }
                    });
                }

                if (syncType == SyncType.UseCache)
                {
                    return new List<ContentMetadataInfo>(result);
                }

                var appIdsInConnect = new List<string>();
                foreach (var appId in ApplicationIds)
                {
                    if (!string.IsNullOrWhiteSpace(appId) && !metadataIdsInCache.Contains(appId))
                    {
                        appIdsInConnect.Add(appId);
                    }
                }

                // The awaited fetch still blocks its thread between retries, because the wait
                // inside it is a spin wait and not a delay.
                var contentObject =
                    await GetContentMetadataDataFromUriAsync(serviceUri, appIdsInConnect,
                        _iso639Locale.ToLower()).ConfigureAwait(false);
                if (contentObject == null)
                {
                    return new List<ContentMetadataInfo>(result);
                }

                var contentArray = contentObject.ParseJsonArray("contents");
                if (contentArray == null)
                {
                    return new List<ContentMetadataInfo>(result);
                }

                var size = contentArray.Size();
                var sanitizedContentJsonObjectList = new List<JsonObject>();
                for (var i = 0; i < size; i++)
                {
                    var jsonObject = contentArray.ParseJsonObject(i);
                    if (jsonObject == null)
                    {
                        continue;
                    }

                    var id = ParseContentId(jsonObject);
                    var title = ParseContentTitle(jsonObject);
                    var author = ParseContentAuthorName(jsonObject);
                    var imageUrl = ParseContentImageUrl(jsonObject);
                    var supportedDeviceTypes = ParseContentSupportedDeviceTypes(jsonObject);
                    var imageUrlArray = ParseContentImageUrls(jsonObject);

                    if (id == null || title == null || author == null || imageUrl == null ||
                        supportedDeviceTypes == null)
                    {
                        Logger.GetInstance(typeof(DefaultContentMetadataManager)).Error(
                            "Cannot get all required data with content: " + jsonObject,
                            nameof(OnLoadContentMetadataListAsync));
                        continue;
                    }

                    sanitizedContentJsonObjectList.Add(JsonFactory.GetInstance().CreateJsonObject().Put("id", id)
                        .Put("title", title).Put("authorName", author).Put("imageUrl", imageUrl)
                        .Put("deviceTypes", supportedDeviceTypes).Put("imageUrls", imageUrlArray));

                    Uri imageUri = null;
                    if (!string.IsNullOrWhiteSpace(imageUrl))
                    {
                        try
                        {
                            imageUri = new Uri(imageUrl);
                        }
                        catch (Exception)
                        {
                            Logger.GetInstance(typeof(DefaultContentMetadataManager)).Error(
                                "Cannot parse URI: \"" + imageUrl + "\"",
                                nameof(OnLoadContentMetadataListAsync));
                        }
                    }

                    Dictionary<string, Uri> imageUriMap = null;
                    if (imageUrlArray != null)
                    {
                        imageUriMap = ParseImageUrlMap(imageUrlArray);
                    }

                    result.Remove(new ContentMetadataInfo(id));
                    result.Add(new ContentMetadataInfo(id)
                    {
                        Title =
                        {
                            [_iso639Locale] = title
                        },
                        Author =
                        {
                            [_iso639Locale] = author
                        },
                        ImageUri =
                        {
                            [_iso639Locale] = imageUri
                        },
                        SupportedDeviceTypes = ParseDeviceTypes(supportedDeviceTypes),
                        ImageUriMap =
                        {
                            [_iso639Locale] = imageUriMap
                        }
                    });
                }

                // The commit result only decides whether an error is logged; the list is returned
                // in both cases.
                if (await SetContentMetadataListToPreferencesAsync(accountId, sanitizedContentJsonObjectList,
                    serviceUri.ToString(), _iso639Locale).ConfigureAwait(false))
                {
                    return new List<ContentMetadataInfo>(result);
                }

                Logger.GetInstance(typeof(DefaultContentMetadataManager)).Error(
                    "Can not save content metadata info in async", nameof(OnLoadContentMetadataListAsync));
                return new List<ContentMetadataInfo>(result);
            }

            /// <summary>
            /// Binds a full Account to this manager's proxy and returns the manager for chaining.
            /// </summary>
            [NotNull]
            protected override ContentMetadataManager OnSetAccount(Account account)
            {
                _accountProxy.SetAccount(account);
                return this;
            }

            /// <summary>
            /// Stores the id and token as the proxy's fallback account id and access token and
            /// returns the manager for chaining.
            /// </summary>
            [NotNull]
            protected override ContentMetadataManager OnSetAccount(string accountId, string accountToken)
            {
                _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
                return this;
            }

            /// <summary>
            /// Any non-blank branch switches to the beta path and adds the query; empty or null
            /// restores the public path.
            /// </summary>
            [NotNull]
            protected override ContentMetadataManager OnSetBranch(string branch)
            {
                _branch = branch;
                return this;
            }

            /// <summary>
            /// The locale is used as given for map and cache keys and lowercased for the service,
            /// so it must not be null: loads call ToLower on it.
            /// </summary>
            [NotNull]
            protected override ContentMetadataManager OnSetLocale(string iso639Locale)
            {
                _iso639Locale = iso639Locale;
                return this;
            }

            /// <summary>
            /// Reads the name inside the "author" object; null when any step of the chain yields
            /// null.
            /// </summary>
            [CanBeNull]
            private static string ParseContentAuthorName(JsonObject jsonObject)
            {
                return jsonObject?.ParseJsonObject("author")?.ParseString("name");
            }

            [CanBeNull]
            private static string ParseContentId(JsonObject jsonObject)
            {
                return jsonObject?.ParseString("id");
            }

            /// <summary>
            /// Prefers the small thumbnail URL and falls back to medium only when small is blank;
            /// large and square are never used here.
            /// </summary>
            [CanBeNull]
            private static string ParseContentImageUrl(JsonObject jsonObject)
            {
                var imageUrl = jsonObject?.ParseJsonObject("thumbnails")?.ParseJsonObject("small")
                    ?.ParseString("url");
                if (string.IsNullOrWhiteSpace(imageUrl))
                {
                    imageUrl = jsonObject?.ParseJsonObject("thumbnails")?.ParseJsonObject("medium")
                        ?.ParseString("url");
                }

                return imageUrl;
            }

            /// <summary>
            /// Device type strings sit in the "headsets" array inside "hw_matrix" of the reply.
            /// </summary>
            [CanBeNull]
            private static JsonArray ParseContentSupportedDeviceTypes(JsonObject jsonObject)
            {
                return jsonObject?.ParseJsonObject("hw_matrix")?.ParseJsonArray("headsets");
            }

            [CanBeNull]
            private static string ParseContentTitle(JsonObject jsonObject)
            {
                return jsonObject?.ParseString("title");
            }

            /// <summary>
            /// Maps each string to every DeviceType whose description equals it; unmatched strings
            /// are dropped and a repeated string adds its type again. Example: a string equal to
            /// one type's description listed twice gives that type twice.
            /// </summary>
            [NotNull]
            private static List<DeviceType> ParseDeviceTypes([CanBeNull] JsonArray jsonArray)
            {
                var result = new List<DeviceType>();
                if (jsonArray == null)
                {
                    return result;
                }

                var size = jsonArray.Size();
                for (var i = 0; i < size; i++)
                {
                    var deviceTypeString = jsonArray.ParseString(i);
                    foreach (var type in (DeviceType[])Enum.GetValues(typeof(DeviceType)))
                    {
                        if (type.GetDescription().Equals(deviceTypeString))
                        {
                            result.Add(type);
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// Writes each item under the key built from its own id, stamped with the current UTC
            /// time, then commits once. Items with a blank id are skipped, and a blank account id
            /// or null list returns false with nothing written. An empty list still reaches the
            /// commit, whose result is returned.
            /// </summary>
            private static bool SetContentMetadataListToPreferences(string accountId,
                [NotNull] List<JsonObject> data, string url, string locale)
            {
                if (string.IsNullOrWhiteSpace(accountId) || data == null)
                {
                    return false;
                }

                var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
                foreach (var jsonObject in data)
                {
                    var id = jsonObject.ParseString("id");
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        continue;
                    }

                    // The reply's id takes the place of the app id in the key, so the cache pass
                    // finds this entry only when that id equals a requested app id.
                    var checksumKey = GetChecksumKey(accountId, id, url, locale);
                    preferences
                        .Put(checksumKey + KeySuffixTimestampInMilli, Convert.ToTimestampInMilli(DateTime.UtcNow))
                        .Put(checksumKey + KeySuffixData, jsonObject.ToString());
                }

                return preferences.Commit();
            }

            /// <summary>
            /// Same keys, stamps and skips as SetContentMetadataListToPreferences, with preferences
            /// loaded and committed asynchronously.
            /// </summary>
            private static async Task<bool> SetContentMetadataListToPreferencesAsync(string accountId,
                [NotNull] List<JsonObject> data, string url, string locale)
            {
                if (string.IsNullOrWhiteSpace(accountId) || data == null)
                {
                    return false;
                }

                var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                    .LoadPreferencesAsync(Label).ConfigureAwait(false);
                foreach (var jsonObject in data)
                {
                    var id = jsonObject.ParseString("id");
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        continue;
                    }

                    var checksumKey = GetChecksumKey(accountId, id, url, locale);
                    preferences
                        .Put(checksumKey + KeySuffixTimestampInMilli, Convert.ToTimestampInMilli(DateTime.UtcNow))
                        .Put(checksumKey + KeySuffixData, jsonObject.ToString());
                }

                return await preferences.CommitAsync().ConfigureAwait(false);
            }
        }

        public DefaultContentMetadataManagerFactory(string accountId, string accountToken) : base(accountId,
            accountToken)
        {
        }

        public DefaultContentMetadataManagerFactory(Account accountIdentity) : base(accountIdentity)
        {
        }

        /// <summary>
        /// Creates a manager for the ids and binds credentials: the Account when the factory holds
        /// one, otherwise the id and token pair; whatever SetAccount returns is passed back.
        /// </summary>
        [CanBeNull]
        protected override ContentMetadataManager OnGetContentMetadataManager([NotNull] List<string> applicationIds)
        {
            var factory = new DefaultContentMetadataManager(applicationIds);
            if (AccountIdentity != null)
            {
                return factory.SetAccount(AccountIdentity);
            }

            return factory.SetAccount(AccountId, AccountToken);
        }

        /// <summary>
        /// Rebuilds the thumbnails object into a four-slot array in the fixed order small, medium,
        /// large, square. Returns null only when the thumbnails object is absent.
        /// </summary>
        [CanBeNull]
        private static JsonArray ParseContentImageUrls(JsonObject jsonObject)
        {
            var thumbnailsJsonObject = jsonObject?.ParseJsonObject("thumbnails");
            if (thumbnailsJsonObject == null)
            {
                return null;
            }

            var imageSmallUrl = thumbnailsJsonObject.ParseJsonObject("small")?.ParseString("url");
            var imageMediumUrl = thumbnailsJsonObject.ParseJsonObject("medium")?.ParseString("url");
            var imageLargeUrl = thumbnailsJsonObject.ParseJsonObject("large")?.ParseString("url");
            var imageSquareUrl = thumbnailsJsonObject.ParseJsonObject("square")?.ParseString("url");
            // Each size gets an object even when its URL is empty, so the array always has four
            // slots; empty ones lack a name and are skipped by ParseImageUrlMap.
            var imageSmallData = JsonFactory.GetInstance().CreateJsonObject();
            if (!string.IsNullOrEmpty(imageSmallUrl))
            {
                imageSmallData.Put("name", "small").Put("url", imageSmallUrl);
            }

            var imageMediumData = JsonFactory.GetInstance().CreateJsonObject();
            if (!string.IsNullOrEmpty(imageMediumUrl))
            {
                imageMediumData.Put("name", "medium").Put("url", imageMediumUrl);
            }

            var imageLargeData = JsonFactory.GetInstance().CreateJsonObject();
            if (!string.IsNullOrEmpty(imageLargeUrl))
            {
                imageLargeData.Put("name", "large").Put("url", imageLargeUrl);
            }

            var imageSquareData = JsonFactory.GetInstance().CreateJsonObject();
            if (!string.IsNullOrEmpty(imageSquareUrl))
            {
                imageSquareData.Put("name", "square").Put("url", imageSquareUrl);
            }

            var imageUrls = JsonFactory.GetInstance().CreateJsonArray();
            imageUrls.Append(imageSmallData).Append(imageMediumData).Append(imageLargeData)
                .Append(imageSquareData);

            return imageUrls;
        }

        /// <summary>
        /// Turns an array of name and url objects into a map from name to Uri, skipping null items
        /// and blank names and logging blank or malformed URLs.
        /// </summary>
        [NotNull]
        private static Dictionary<string, Uri> ParseImageUrlMap([NotNull] JsonArray jsonArray)
        {
            var result = new Dictionary<string, Uri>();
            var size = jsonArray.Size();
            for (var i = 0; i < size; i++)
            {
                var jsonObject = jsonArray.ParseJsonObject(i);
                if (jsonObject == null)
                {
                    continue;
                }

                var name = jsonObject.ParseString("name");
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                var uriString = jsonObject.ParseString("url");
                if (string.IsNullOrWhiteSpace(uriString))
                {
                    Logger.GetInstance(typeof(DefaultContentMetadataManager)).Error(
                        string.Format("Cannot find URI for JSON Object: \"{0}\"", jsonObject),
                        nameof(ParseImageUrlMap));
                    continue;
                }

                try
                {
                    var uri = new Uri(uriString);
                    // A repeated name makes Add throw inside the try; the catch logs it with the
                    // URI message, and the first URI for that name is kept.
                    result.Add(name, uri);
                }
                catch (Exception)
                {
                    Logger.GetInstance(typeof(DefaultContentMetadataManager)).Error(
                        "Cannot parse URI: \"" + uriString + "\"",
                        nameof(ParseImageUrlMap));
                }
            }

            return result;
        }
    }
}
