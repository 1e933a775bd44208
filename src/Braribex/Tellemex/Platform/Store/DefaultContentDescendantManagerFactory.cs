/*
 * Builds content-descendant managers bound to an account, and in the nested manager looks up the
 * list of sub-app ids that belong to a parent app id. Each lookup resolves a CMS service URI from
 * config or country settings, reads a cached list from the "content_descendant" preferences under
 * a SHA-1 key of account id, app id and URL, and returns that cache at once for SyncType.UseCache.
 * Otherwise it POSTs the parent app id with a bounded retry loop, keeps the distinct non-null ids
 * found under "head"."ids", writes them and a timestamp back to preferences, and returns them. The
 * synchronous and async paths mirror each other step for step and share the key, URI, request-body
 * and config helpers. OnSetAccount fills the shared AccountProxy whose id keys the cache; a blank
 * id means the cache is neither read nor written.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
using Braribex.Tellemex.Platform.Util;
using Convert = Braribex.Vita.Core.Util.Convert;
using PreferenceFactoryImpl = Braribex.Tellemex.Platform.Preference.PreferenceFactoryImpl;

namespace Braribex.Tellemex.Platform.Store {
    /// <summary>
    /// Factory whose managers are bound either to a full Account or to a bare id and token pair
    /// held by the base class.
    /// </summary>
    internal class DefaultContentDescendantManagerFactory : ContentDescendantManagerFactory {

        public DefaultContentDescendantManagerFactory(string accountId, string accountToken)
            : base(accountId, accountToken) {
        }

        public DefaultContentDescendantManagerFactory(Account accountIdentity)
            : base(accountIdentity) {
        }

        /// <summary>
        /// A set AccountIdentity takes priority; only when it is null is the manager bound through
        /// the id and token pair instead.
        /// </summary>
        protected override ContentDescendantManager OnGetContentDescendantManager() {
            var contentDescendantManager = new DefaultContentDescendantManager();

            return AccountIdentity != null
                ? contentDescendantManager.SetAccount(AccountIdentity)
                : contentDescendantManager.SetAccount(AccountId, AccountToken);
        }

        public class DefaultContentDescendantManager : ContentDescendantManager {
            /// <summary>
            /// Appended to the resolved base URI after its trailing slashes are trimmed.
            /// </summary>
            private const string CmsUriPath = "/api/cms/v4/apps/dlc_list";

            /// <summary>
            /// Suffix for the preference key that holds the cached id list as a JSON array string.
            /// </summary>
            private const string KeySuffixData = "_data";

            /// <summary>
            /// Suffix for the preference key that holds the time of the last successful network
            /// check, in milliseconds.
            /// </summary>
            private const string KeySuffixTimestampInMilli = "_tms";

            /// <summary>
            /// Name of the preferences store; reads and writes in both paths load this same store.
            /// </summary>
            private const string Label = "content_descendant";

            private const string ResponseJsonKeyHead = "head";

            private const string ResponseJsonKeyIds = "ids";

            /// <summary>
            /// Shared by every load; it supplies the account id for cache keys and is handed to the
            /// country-setting lookup.
            /// </summary>
            private readonly AccountProxy _accountProxy;

            public DefaultContentDescendantManager() {
                _accountProxy = new AccountProxy();
            }

            /// <summary>
            /// Wraps the retrying string fetch with retry settings from config and parses the reply
            /// as a JSON object.
            /// </summary>
            private static async Task<JsonObject> GetContentDescendantDataFromUriAsync(Uri uri,
                string appId) {
                var jsonFactory = JsonFactory.GetInstance();
                var responseString = await GetContentDescendantDataFromUriAsync(uri, appId,
                   GetConnectionRetryCount(),
                   GetConnectionRetryIntervalInSec()).ConfigureAwait(false);
                return jsonFactory.GetJsonObject(responseString);
            }

            private static async Task<string> GetContentDescendantDataFromUriAsync(Uri uri, string appId,
                int retryCount, int retryIntervalInSec) {
                // Invalid input yields null without any request being made.
                if (uri == null || string.IsNullOrWhiteSpace(appId) || retryCount < 0 || retryIntervalInSec < 0) {
                    return null;
                }

                var responseString = string.Empty;
                // Counts down from retryCount to 0, so the body runs retryCount + 1 times; a retry
                // count of 2 gives three attempts.
                for (var i = retryCount; i >= 0; i--) {
                    var httpWebRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
                    // A null request from the factory ends the whole fetch at once; no further
                    // attempts are made.
                    if (httpWebRequest == null) {
                        return null;
                    }

                    httpWebRequest.Method = "POST";
                    httpWebRequest.ContentType = "application/json";
                    // The body is rebuilt for every attempt because each attempt uses a new
                    // request object.
                    var requestBodyInBytes = Encoding.UTF8.GetBytes(GetRequestBody(appId));
                    httpWebRequest.ContentLength = requestBodyInBytes.Length;
                    try {
                        using (var requestStream = await httpWebRequest.GetRequestStreamAsync().ConfigureAwait(false)) {
                            await requestStream.WriteAsync(requestBodyInBytes, 0, requestBodyInBytes.Length)
                               .ConfigureAwait(false);
                        }

                        using (var webResponse = await httpWebRequest.GetResponseAsync().ConfigureAwait(false)) {
                            // A null response or stream jumps to the next attempt and skips the
                            // wait at the end of the loop body.
                            if (webResponse == null) {
                                continue;
                            }

                            using (var responseStream = webResponse.GetResponseStream()) {
                                if (responseStream == null) {
                                    continue;
                                }

                                using (var streamReader = new StreamReader(responseStream, Encoding.UTF8)) {
                                    responseString = await streamReader.ReadToEndAsync().ConfigureAwait(false);
                                }
                            }
                        }
                    } catch (WebException webException) {
                        // Failures are logged only on the final attempt, so earlier retries stay
                        // silent.
                        if (i <= 0) {
                            Logger.GetInstance(typeof(DefaultContentDescendantManager))
                               .Error("Cannot get successful response in async with uri: " +
                                  httpWebRequest.RequestUri +
                                  ". " + webException.Message, "GetContentDescendantDataFromUriAsync");
                        }
                        // Disposing the error response releases the connection before the next
                        // attempt.
                        webException.Response?.Dispose();
                    } catch (Exception exception) {
                        if (i <= 0) {
                            Logger.GetInstance(typeof(DefaultContentDescendantManager))
                               .Error(exception.ToString(), "GetContentDescendantDataFromUriAsync");
                        }
                    }

                    // Any non-blank body counts as success; its content is not checked here.
                    if (!string.IsNullOrWhiteSpace(responseString)) {
                        break;
                    }

                    // With a predicate that never holds, SpinUntil simply waits the full interval,
                    // and it blocks the calling thread while it does so.
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                }

                // After every attempt fails this is the empty string rather than null.
                return responseString;
            }

            /// <summary>
            /// Loads the preferences store asynchronously, then reads the cached timestamp and id
            /// list through the shared helper.
            /// </summary>
            private static async Task<KeyValuePair<long, JsonArray>> GetContentDescendantPairFromPreferencesAsync(
                string accountId, string url, string appId) {
                var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                    .LoadPreferencesAsync(Label).ConfigureAwait(false);
                return DoGetContentDescendantPairFromPreferences(preferences, accountId, url, appId);
            }

            /// <summary>
            /// Fetches country settings for the proxy's account and turns them into the CMS
            /// endpoint URI.
            /// </summary>
            private static async Task<Uri> GetContentServiceUriWithAsync(AccountProxy accountProxy) {
                var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy)
                    .GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false);
                return DoGetServiceUriWith(countrySettings);
            }

            /// <summary>
            /// The URI is resolved first because it is part of the cache key; without it nothing is
            /// read or fetched and only the app id is returned.
            /// </summary>
            protected override async Task<ContentDescendantInfo> OnLoadContentDescendantAsync(string appId,
                SyncType syncType) {
                var result = new ContentDescendantInfo {
                   AppId = appId
                };
                var accountId = _accountProxy.GetId();
                var serviceUri = await GetContentServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
                if (serviceUri == null) {
                    return result;
                }

                // The URL string passed here must match the one used when saving, or the key
                // differs and the cache misses.
                var pair = await GetContentDescendantPairFromPreferencesAsync(accountId,
                   serviceUri.ToString(), appId).ConfigureAwait(false);
                var data = pair.Value;
                var cachedSubAppList = new List<string>();
                // Cached entries are copied as stored; blank ids were already dropped when the
                // list was saved.
                if (data != null) {
                    for (int i = 0, ii = data.Size(); i < ii; i++) {
                        cachedSubAppList.Add(data.ParseString(i));
                    }
                }

                // Setting the cached list before any network call means every later failure still
                // returns the cached result.
                result.SubAppList = cachedSubAppList;
                // UseCache answers from the cache alone and makes no network request.
                if (syncType == SyncType.UseCache) {
                    return result;
                }

                var responseData = await GetContentDescendantDataFromUriAsync(serviceUri, appId)
                    .ConfigureAwait(false);
                // A null response, or one lacking "head" or "ids", leaves the cached list in place
                // and writes nothing.
                var headJsonObject = responseData?.ParseJsonObject(ResponseJsonKeyHead);
                var idsJsonArray = headJsonObject?.ParseJsonArray(ResponseJsonKeyIds);
                if (idsJsonArray == null) {
                    return result;
                }

                var subAppList = new List<string>();
                // The timestamp is taken before the ids are parsed, so it marks when the server
                // reply was processed.
                var timestampInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);
                for (int i = 0, ii = idsJsonArray.Size(); i < ii; i++) {
                    var subAppId = idsJsonArray.ParseString(i);
                    // Null and repeated ids are dropped while keeping first-seen order; for
                    // ["a","b","a",null] the list becomes ["a","b"].
                    if (subAppId == null || subAppList.Contains(subAppId)) {
                        continue;
                    }

                    subAppList.Add(subAppId);
                }

                result.SubAppList = subAppList;
                // An empty ids array still overwrites the cache, so a server reply with no ids
                // clears the cached list.
                var setResult = await SetContentDescendantToPreferencesAsync(accountId,
                   serviceUri.ToString(), result,
                   timestampInMilli).ConfigureAwait(false);
                // A failed save is logged but does not change the returned result.
                if (!setResult) {
                    Logger.GetInstance(typeof(DefaultContentDescendantManager))
                       .Error("Can not save content descendant info", "OnLoadContentDescendantAsync");
                }

                return result;
            }

            /// <summary>
            /// Writes the id list as a JSON array string plus the check time under two keys derived
            /// from the same checksum; returns the commit result.
            /// </summary>
            private static async Task<bool> SetContentDescendantToPreferencesAsync(string accountId, string url,
                ContentDescendantInfo data,
                long checkedTime) {
                // A blank account id or null data rejects the write before the store is loaded.
                if (string.IsNullOrWhiteSpace(accountId) || data == null) {
                    return false;
                }

                var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                    .LoadPreferencesAsync(Label).ConfigureAwait(false);
                var appId = data.AppId;
                if (string.IsNullOrWhiteSpace(appId)) {
                    return false;
                }

                var subAppList = data.SubAppList;
                var jsonArray = JsonFactory.GetInstance().CreateJsonArray();
                // Blank ids are left out, so reading the cache back never yields blank entries
                // from this writer.
                foreach (var subAppId in subAppList) {
                    if (string.IsNullOrWhiteSpace(subAppId)) {
                        continue;
                    }

                    jsonArray.Append(subAppId);
                }

                var checksumKey = GetChecksumKey(accountId, appId, url);
                // Both keys share one checksum prefix and are committed together in a single call.
                preferences.Put(checksumKey + KeySuffixTimestampInMilli, checkedTime)
                   .Put(checksumKey + KeySuffixData, jsonArray.ToString());
                return await preferences.CommitAsync().ConfigureAwait(false);
            }

            /// <summary>
            /// Shared by both paths to read the cached pair: key is the stored timestamp, value is
            /// the parsed id array.
            /// </summary>
            private static KeyValuePair<long, JsonArray> DoGetContentDescendantPairFromPreferences(
                Preferences preferences, string accountId, string url, string appid) {
                // Without an account id or a store it returns the default pair, timestamp 0 and a
                // null array, which callers treat as an empty cache.
                if (string.IsNullOrWhiteSpace(accountId) || preferences == null) {
                    return new KeyValuePair<long, JsonArray>();
                }

                var checksumKey = GetChecksumKey(accountId, appid, url);
                var timestampInMilli = preferences.ParseLong(checksumKey + KeySuffixTimestampInMilli);
                // A negative stored value is clamped to 0, so the timestamp returned is never
                // negative.
                if (timestampInMilli < 0) {
                    timestampInMilli = 0;
                }

                var data = JsonFactory.GetInstance().GetJsonArray(preferences.ParseString(checksumKey + KeySuffixData));
                return new KeyValuePair<long, JsonArray>(timestampInMilli, data);
            }

            private static Uri DoGetServiceUriWith(CountrySettingManager.CountrySettings countrySettings) {
                // A configured base URI overrides the one from country settings; the
                // country-setting value is only the default passed to the config lookup.
                var uriString = Config.GetInstance().Get("BraribexTellemexPlatformStoreCmsBaseUri",
                   countrySettings?.GetServiceBaseUri("cms")?.ToString());
                if (string.IsNullOrWhiteSpace(uriString)) {
                    // If neither source gives a non-blank URI, the built-in store CMS base URI is
                    // used.
                    uriString = FeatureFactory.Internal.StoreCmsBaseUri;
                }

                return new Uri(uriString.TrimEnd(new[] {
                       '/'
                    }) +
                   CmsUriPath);
            }

            /// <summary>
            /// The request body is a JSON object with the single field "parent_app_id".
            /// </summary>
            private static string GetRequestBody(string appId) {
                var jsonObject = JsonFactory.GetInstance().CreateJsonObject();
                jsonObject.Put("parent_app_id", appId);
                return jsonObject.ToString();
            }

            /// <summary>
            /// Hashing the seed gives a fixed-length hex key, so each account, app and endpoint
            /// gets its own cache entry.
            /// </summary>
            private static string GetChecksumKey(string accountId, string appId, string url) {
                // The URL is part of the seed, so switching service endpoints starts from an empty
                // cache.
                var seed = accountId + "_" + appId + "_" + url;
                return Sha1.GetInstance().GenerateInHex(seed);
            }

            /// <summary>
            /// Reads the retry count from config, falling back to the preset when the value is
            /// negative or above ten times the preset; a preset of 3 allows 0 to 30.
            /// </summary>
            private static int GetConnectionRetryCount() {
                var preset = FeatureFactory.Internal.PresetStoreCmsConnectionRetryCount;
                var result = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreCmsConnectionRetryCount", preset);
                if (result < 0 || result > preset * 10) {
                    result = preset;
                }

                return result;
            }

            /// <summary>
            /// Same rule as the retry count, but the upper bound is a thousand times the preset
            /// interval in seconds.
            /// </summary>
            private static int GetConnectionRetryIntervalInSec() {
                var preset = FeatureFactory.Internal.PresetStoreCmsConnectionRetryIntervalInSec;
                var result = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreCmsConnectionRetryIntervalInSec",
                   preset);
                if (result < 0 || result > preset * 1000) {
                    result = preset;
                }

                return result;
            }

            /// <summary>
            /// Blocking twin of the async fetch and parse, using the same retry settings.
            /// </summary>
            private static JsonObject GetContentDescendantDataFromUri(Uri uri, string appId) {
                var responseString = GetContentDescendantDataFromUri(uri, appId,
                   GetConnectionRetryCount(),
                   GetConnectionRetryIntervalInSec());
                return JsonFactory.GetInstance().GetJsonObject(responseString);
            }

            /// <summary>
            /// Mirrors the async loop, including the retryCount + 1 attempts, the silent early
            /// retries and the empty-string result when every attempt fails.
            /// </summary>
            private static string GetContentDescendantDataFromUri(Uri uri, string appId, int retryCount,
                int retryIntervalInSec) {
                if (uri == null || string.IsNullOrWhiteSpace(appId) || retryCount < 0 || retryIntervalInSec < 0) {
                    return null;
                }

                var responseString = string.Empty;
                for (var i = retryCount; i >= 0; i--) {
                    var httpWebRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
                    if (httpWebRequest == null) {
                        return null;
                    }

                    httpWebRequest.Method = "POST";
                    httpWebRequest.ContentType = "application/json";
                    var requestBodyInBytes = Encoding.UTF8.GetBytes(GetRequestBody(appId));
                    httpWebRequest.ContentLength = requestBodyInBytes.Length;
                    try {
                        // Sending the body and reading the response both block the calling thread.
                        using (var requestStream = httpWebRequest.GetRequestStream()) {
                            requestStream.Write(requestBodyInBytes, 0, requestBodyInBytes.Length);
                        }

                        using (var webResponse = httpWebRequest.GetResponse()) {
                            using (var responseStream = webResponse.GetResponseStream()) {
                                if (responseStream == null) {
                                    continue;
                                }

                                using (var streamReader = new StreamReader(responseStream, Encoding.UTF8)) {
                                    responseString = streamReader.ReadToEnd();
                                }
                            }
                        }
                    } catch (WebException webException) {
                        if (i <= 0) {
                            Logger.GetInstance(typeof(DefaultContentDescendantManager))
                               .Error("Cannot get successful response with uri: " + httpWebRequest.RequestUri +
                                  ". " + webException.Message, "GetContentDescendantDataFromUri");
                        }
                        webException.Response?.Dispose();
                    } catch (Exception exception) {
                        if (i <= 0) {
                            Logger.GetInstance(typeof(DefaultContentDescendantManager))
                               .Error(exception.ToString(), "GetContentDescendantDataFromUri");
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(responseString)) {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                }

                return responseString;
            }

            /// <summary>
            /// Blocking counterpart of the async cache read, using the same store and key helper.
            /// </summary>
            private static KeyValuePair<long, JsonArray> GetContentDescendantPairFromPreferences(string accountId,
                string url, string appId) {
                var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
                return DoGetContentDescendantPairFromPreferences(preferences, accountId, url, appId);
            }

            /// <summary>
            /// Blocking counterpart of the async URI lookup, sharing the same URI builder.
            /// </summary>
            private static Uri GetContentServiceUriWith(AccountProxy accountProxy) {
                var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy)
                   .GetCountrySettingManager().GetCountrySettings();
                return DoGetServiceUriWith(countrySettings);
            }

            /// <summary>
            /// Follows the same steps as OnLoadContentDescendantAsync: resolve URI, read cache,
            /// stop for UseCache, otherwise fetch, deduplicate, save and return.
            /// </summary>
            protected override ContentDescendantInfo OnLoadContentDescendant(string appId, SyncType syncType) {
                var result = new ContentDescendantInfo {
                   AppId = appId
                };
                var accountId = _accountProxy.GetId();
                var serviceUri = GetContentServiceUriWith(_accountProxy);
                if (serviceUri == null) {
                    return result;
                }

                var pair = GetContentDescendantPairFromPreferences(accountId, serviceUri.ToString(), appId);
                var data = pair.Value;
                var cachedSubAppList = new List<string>();
                if (data != null) {
                    for (int i = 0, ii = data.Size(); i < ii; i++) {
                        cachedSubAppList.Add(data.ParseString(i));
                    }
                }

                result.SubAppList = cachedSubAppList;
                // UseCache answers from the cache alone, even when that cache is empty.
                if (syncType == SyncType.UseCache) {
                    return result;
                }

                var responseData = GetContentDescendantDataFromUri(serviceUri, appId);
                var headJsonObject = responseData?.ParseJsonObject(ResponseJsonKeyHead);
                var idsJsonArray = headJsonObject?.ParseJsonArray(ResponseJsonKeyIds);
                if (idsJsonArray == null) {
                    return result;
                }

                var subAppList = new List<string>();
                var timestampInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);
                for (int i = 0, ii = idsJsonArray.Size(); i < ii; i++) {
                    var subAppId = idsJsonArray.ParseString(i);
                    if (subAppId == null || subAppList.Contains(subAppId)) {
                        continue;
                    }

                    subAppList.Add(subAppId);
                }

                result.SubAppList = subAppList;
                // The cache is overwritten only after a reply with a usable ids array, as in the
                // async path.
                var setResult = SetContentDescendantToPreferences(accountId, serviceUri.ToString(), result,
                   timestampInMilli);
                if (!setResult) {
                    Logger.GetInstance(typeof(DefaultContentDescendantManager))
                       .Error("Can not save content descendant info", "OnLoadContentDescendant");
                }

                return result;
            }

            /// <summary>
            /// Binds the shared proxy to a full account; returning this allows the factory to chain
            /// the call.
            /// </summary>
            protected override ContentDescendantManager OnSetAccount(Account account) {
                _accountProxy.SetAccount(account);
                return this;
            }

            /// <summary>
            /// Stores the id and token as fallbacks on the proxy rather than as a full account.
            /// </summary>
            protected override ContentDescendantManager OnSetAccount(string accountId, string accountToken) {
                _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
                return this;
            }

            /// <summary>
            /// Blocking counterpart of the async save; the same keys and blank-id filtering apply,
            /// and the result is that of Commit.
            /// </summary>
            private static bool SetContentDescendantToPreferences(string accountId, string url,
                ContentDescendantInfo data,
                long checkedTime) {
                if (string.IsNullOrWhiteSpace(accountId) || data == null) {
                    return false;
                }

                var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
                var appId = data.AppId;
                if (string.IsNullOrWhiteSpace(appId)) {
                    return false;
                }

                var subAppList = data.SubAppList;
                var jsonArray = JsonFactory.GetInstance().CreateJsonArray();
                // Only non-blank ids are appended, so blank entries never reach the stored array.
                foreach (var subAppId in subAppList) {
                    if (string.IsNullOrWhiteSpace(subAppId)) {
                        continue;
                    }

                    jsonArray.Append(subAppId);
                }

                var checksumKey = GetChecksumKey(accountId, appId, url);
                preferences.Put(checksumKey + KeySuffixTimestampInMilli, checkedTime)
                   .Put(checksumKey + KeySuffixData, jsonArray.ToString());
                return preferences.Commit();
            }
        }
    }
}
