/*
 * Builds content revision managers that keep, per account, a list of app ids, branches, versions
 * and file URLs, cached in a preferences store and refreshed from an update service. The factory
 * creates the nested manager and binds it either to an account object or to an id and token pair.
 * Loading reads the cache first and returns it for cache-only syncs. Otherwise it posts the cached
 * list (or, for a full sync, an empty one) and a checked time to the service, retrying on failure.
 * Server entries replace cached ones with the same app id and branch, and the merged list is
 * written back under hashed keys before it is returned. Blocking and async forms of each step
 * share the same parsing, request and key helpers.
 */
namespace Braribex.Tellemex.Platform.Store
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Braribex.Vita.Core.Config;
    using Braribex.Vita.Core.Crypto;
    using Braribex.Vita.Core.Json;
    using Braribex.Vita.Core.Log;
    using Braribex.Vita.Core.Preference;
    using Braribex.Tellemex.Platform.Identity;
    using Braribex.Tellemex.Platform.Preference;
    using Braribex.Tellemex.Platform.Util;

    /// <summary>
    ///     Class DefaultContentRevisionManagerFactory.
    /// </summary>
    /// <seealso cref="ContentRevisionManagerFactory" />
    internal class DefaultContentRevisionManagerFactory : ContentRevisionManagerFactory
    {
        public DefaultContentRevisionManagerFactory(string accountId, string accountToken) : base(accountId, accountToken)
        {
        }

        public DefaultContentRevisionManagerFactory(Account accountIdentity) : base(accountIdentity)
        {
        }

        /// <summary>
        /// Prefers the full account object when one is present and only otherwise falls back to the
        /// separate id and token. SetAccount returns the manager itself, so the configured instance
        /// is what callers receive.
        /// </summary>
        protected override ContentRevisionManager OnGetContentRevisionManager(List<ContentRevisionManager.ContentRevisionInfo> contentRevisions)
        {
            var manager = new DefaultContentRevisionManager(contentRevisions);
            if (AccountIdentity != null)
            {
                return manager.SetAccount(AccountIdentity);
            }

            return manager.SetAccount(AccountId, AccountToken);
        }

        /// <summary>
        ///     Class DefaultContentRevisionManager.
        /// </summary>
        /// <seealso cref="ContentRevisionManager" />
        public class DefaultContentRevisionManager : ContentRevisionManager
        {
            /// <summary>
            /// Each cache entry is stored under a hashed key plus one of these suffixes. The _tms
            /// entry holds the server checked time in milliseconds and the _data entry holds a JSON
            /// array string of revisions; both are written together for each app id.
            /// </summary>
            private const string KeySuffixData = "_data";
            private const string KeySuffixTimestampInMilli = "_tms";
            /// <summary>
            /// Name of the preferences store that both the cache readers and the cache writers
            /// open, so the two always work on the same store.
            /// </summary>
            private const string Label = "content_revision";
            /// <summary>
            /// Key names inside each cached revision object. Renaming any of them makes that field
            /// unreadable in caches already stored under the old name.
            /// </summary>
            private const string LocalCacheJsonKeyAppBranch = "appBranch";
            private const string LocalCacheJsonKeyAppId = "appId";
            private const string LocalCacheJsonKeyAppVersion = "appVersion";
            private const string LocalCacheJsonKeyInternalFilesUrl = "internalFilesUrl";
            private const string LocalCacheJsonKeySubAppList = "subAppList";
            /// <summary>
            /// Field names used in each appVersions entry of the request body built by
            /// GetRequestBody.
            /// </summary>
            private const string RequestJsonKeyAppId = "appId";
            private const string RequestJsonKeyBranchName = "branchName";
            private const string RequestJsonKeyVersionId = "versionId";
            /// <summary>
            /// Field names read from each update entry in the response. The action field only feeds
            /// the branch; see ParseAppBranchFromResponse.
            /// </summary>
            private const string ResponseJsonKeyAction = "action";
            private const string ResponseJsonKeyAppId = "appId";
            private const string ResponseJsonKeyDlcs = "dlcs";
            private const string ResponseJsonKeyFilesUrl = "filesUrl";
            private const string ResponseJsonKeyVersionId = "versionId";
            /// <summary>
            /// Appended to the trimmed service base URI in DoGetServiceUriWith.
            /// </summary>
            private const string UpdateUriPath = "/api/update/v2/u/notices/full";

            /// <summary>
            /// Created in the constructor and given its account by the OnSetAccount overrides.
            /// Every request, and the account id used in cache keys, comes from it.
            /// </summary>
            private readonly AccountProxy _accountProxy;

            /// <summary>
            /// Posts the app list to the update URI and returns the parsed response. It returns
            /// null when the list is null, when no client profile tags exist, or when no service
            /// request can be built. The loop runs retryCount + 1 times, so a count of 2 allows at
            /// most three attempts. An attempt whose token check fails asks for a refresh, waits
            /// the interval and uses up that attempt without posting.
            /// </summary>
            private static async Task<JsonObject> GetContentRevisionDataFromUriAsync(AccountProxy accountProxy, Uri uri, List<ContentRevisionInfo> appRevisions, long lastServerCheckTimeInMilli)
            {
                if (appRevisions == null)
                {
                    return null;
                }

                // Profile tags are required because they become the ecTags array of the request
                // body; without them nothing is sent.
                var clientProfile = await ClientProfileFactory.GetInstance().GetClientProfileAsync().ConfigureAwait(false);
                var clientProfileTags = clientProfile?.GetTags();
                if (clientProfileTags == null || clientProfileTags.Count <= 0)
                {
                    Logger.GetInstance(typeof(DefaultContentRevisionManager)).Error("Can not find available client profile tags in async", nameof(GetContentRevisionDataFromUriAsync));
                    return null;
                }

                var content = string.Empty;
                // Both values are read once per call, so a configuration change applies from the
                // next call onward.
                var retryCount = GetConnectionRetryCount();
                var retryIntervalInSec = GetConnectionRetryIntervalInSec();
                for (var count = retryCount; count >= 0; count--)
                {
                    if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                    {
                        accountProxy.RequestTokenRefresh();
                        // SpinUntil with a condition that never becomes true blocks the current
                        // thread for the whole interval, which gives the token refresh time before
                        // the next attempt.
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                        continue;
                    }

                    // A missing request ends the call at once, with no further attempts.
                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        return null;
                    }

                    var response = await serviceRequest.SetVerb("POST")
                                                       .SetBody(GetRequestBody(appRevisions, clientProfileTags, GetDrmFormat(), lastServerCheckTimeInMilli))
                                                       .SetContentType("application/json")
                                                       .ProcessAsync().ConfigureAwait(false);
                    // Content is taken only from an Ok response. Any other status leaves it empty,
                    // so the loop waits and tries again.
                    if (response.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = response.Content;
                    }

                    // An Ok response with a blank body also counts as a failed attempt.
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                }

                // Reached either after a non-blank body or once every attempt is used up, in which
                // case content is still empty.
                return JsonFactory.GetInstance().GetJsonObject(content);
            }

            /// <summary>
            /// Async form of the cache read; the parsing itself is done in
            /// DoGetContentRevisionMapFromPreferences.
            /// </summary>
            private static async Task<Dictionary<string, KeyValuePair<long, JsonObject>>> GetContentRevisionMapFromPreferencesAsync(string accountId, string url)
            {
                return DoGetContentRevisionMapFromPreferences(await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false), accountId, url);
            }

            /// <summary>
            /// Fetches the country settings asynchronously and leaves the choice of URI to
            /// DoGetServiceUriWith.
            /// </summary>
            private static async Task<Uri> GetServiceUriWithAsync(AccountProxy accountProxy)
            {
                return DoGetServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false));
            }

            /// <summary>
            /// Returns the merged revision list. Every early exit returns what has been read from
            /// the cache so far, so a failed service call still yields cached data. The service URI
            /// is resolved first because it is part of the cache key, so entries cached for a
            /// different URI are never seen.
            /// </summary>
            protected override async Task<List<ContentRevisionInfo>> OnLoadContentRevisionListAsync(SyncType syncType)
            {
                var contentRevisions = new List<ContentRevisionInfo>();

                var accountId = _accountProxy.GetId();
                var serviceUri = await GetServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
                if (serviceUri == null)
                {
                    return contentRevisions;
                }

                // Keys of this map are appId_branch strings; each value pairs the stored checked
                // time with the cached revision object.
                var localContentRevisions = await GetContentRevisionMapFromPreferencesAsync(accountId, serviceUri.ToString()).ConfigureAwait(false);
                var maxCheckedTime = (long) 0;
                foreach (var key in localContentRevisions.Keys)
                {
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        continue;
                    }

                    var checkedTime = localContentRevisions[key].Key;
                    var localData = localContentRevisions[key].Value;
                    // Entries whose stored time is zero are dropped, including negative times that
                    // were clamped to zero when read. Such entries neither enter the result nor
                    // affect the diff time.
                    if (checkedTime <= 0 || localData == null)
                    {
                        continue;
                    }

                    // maxCheckedTime ends up holding the smallest positive checked time: the first
                    // valid time seeds it and each later one goes through Math.Min. For times 5000
                    // and 3000 the value is 3000.
                    if (maxCheckedTime <= 0)
                    {
                        if (checkedTime > 0)
                        {
                            maxCheckedTime = checkedTime;
                        }
                    }
                    else
                    {
                        maxCheckedTime = Math.Min(maxCheckedTime, checkedTime);
                    }

                    // The map key was built as appId + "_" + branch, so "app1_beta" gives app id
                    // app1 and branch beta, and "app1_" gives an empty branch. A key without an
                    // underscore has fewer than two parts and is logged and skipped.
                    var valueParts = key.Split('_');
                    if (valueParts.Length < 2)
                    {
                        Logger.GetInstance(typeof(DefaultContentRevisionManager)).Error("Can not parse content revision key in async: " + key, nameof(OnLoadContentRevisionListAsync));
                        continue;
                    }

                    contentRevisions.Add(new ContentRevisionInfo
                    {
                        AppId = valueParts[0],
                        AppBranch = valueParts[1],
                        AppVersion = localData.ParseLong(LocalCacheJsonKeyAppVersion),
                        InternalFilesUrl = localData.ParseString(LocalCacheJsonKeyInternalFilesUrl),
                        SubAppList = ConvertContentRevisionInfoListFromLocalCache(localData.ParseJsonArray(LocalCacheJsonKeySubAppList))
                    });
                }

                // Cache-only mode stops here, without contacting the service or writing the cache.
                if (syncType == SyncType.UseCache)
                {
                    return contentRevisions;
                }

                var lastServerCheckTimeInMilli = (long) 0;
                var appRevisions = contentRevisions;
                // A full sync sends no app list and a zero checked time. The cached entries still
                // stay in contentRevisions and are merged with the response below.
                if (syncType == SyncType.FullSync)
                {
                    Logger.GetInstance(typeof(DefaultContentRevisionManager)).Info("Try to full sync content revisions in async.", nameof(OnLoadContentRevisionListAsync));
                    lastServerCheckTimeInMilli = 0;
                    appRevisions = new List<ContentRevisionInfo>();
                }

                // A diff sync sends the cached list together with the derived checked time. Any
                // other sync type sends the cached list with a zero time.
                if (syncType == SyncType.DiffSync)
                {
                    lastServerCheckTimeInMilli = maxCheckedTime;
                }

                var serverContentRevisionJson = await GetContentRevisionDataFromUriAsync(_accountProxy, serviceUri, appRevisions, lastServerCheckTimeInMilli).ConfigureAwait(false);
                if (serverContentRevisionJson == null)
                {
                    // When the service call fails or runs out of attempts, the cached list is
                    // returned unchanged and nothing is written.
                    return contentRevisions;
                }

                // The server's checked time is stored with every cache entry written below, so it
                // becomes the time used by the next diff sync.
                var checkedTimeInMilli = serverContentRevisionJson.ParseLong("checkedTime");
                var updateInfos = serverContentRevisionJson.ParseJsonArray("updateInfos");
                if (updateInfos == null)
                {
                    return contentRevisions;
                }

                var serverContentRevisionSize = updateInfos.Size();
                for (var i = 0; i < serverContentRevisionSize; i++)
                {
                    // Each update entry replaces every result entry with the same app id and
                    // branch. Matches are gathered first and removed afterwards, because removing
                    // items while enumerating the list would throw.
                    var eachServerContentRevisionJson = updateInfos.ParseJsonObject(i);
                    var serverContentRevision = ConvertContentRevisionInfoFromResponse(eachServerContentRevisionJson);
                    if (serverContentRevision == null)
                    {
                        continue;
                    }

                    // remove same element from result 
                    var removedContentRevisions = new List<ContentRevisionInfo>();
                    foreach (var contentRevision in contentRevisions)
                    {
                        if (contentRevision == null)
                        {
                            continue;
                        }

                        // Both fields are compared with ordinal string equality, so an entry for
                        // another branch of the same app is kept.
                        if (!contentRevision.AppId.Equals(serverContentRevision.AppId) || !contentRevision.AppBranch.Equals(serverContentRevision.AppBranch))
                        {
                            continue;
                        }

                        removedContentRevisions.Add(contentRevision);
                    }

                    foreach (var removedContentRevision in removedContentRevisions)
                    {
                        if (removedContentRevision == null)
                        {
                            continue;
                        }

                        contentRevisions.Remove(removedContentRevision);
                    }

                    // Added after the removals, so the result ends up with one entry for this app
                    // id and branch. Cached entries that the server did not mention stay in the
                    // list.
                    contentRevisions.Add(serverContentRevision);
                    // Items listed under dlcs become the sub-app list of the new entry. Items that
                    // cannot be parsed are skipped, and a list with no valid items leaves
                    // SubAppList unset.
                    var dlcRevisionList = eachServerContentRevisionJson.ParseJsonArray(ResponseJsonKeyDlcs);
                    if (dlcRevisionList != null)
                    {
                        var dlcRevisionListSize = dlcRevisionList.Size();
                        var subAppList = new List<ContentRevisionInfo>();
                        for (var j = 0; j < dlcRevisionListSize; j++)
                        {
                            var dlc = ConvertContentRevisionInfoFromResponse(dlcRevisionList.ParseJsonObject(j));
                            if (dlc != null)
                            {
                                subAppList.Add(dlc);
                            }
                        }

                        if (subAppList.Count > 0)
                        {
                            serverContentRevision.SubAppList = subAppList;
                        }
                    }
                }

                // Rebuilds the cache objects from the merged list. A blank branch or file URL is
                // left out of the object, and the cache reader reads a missing branch back as an
                // empty string.
                var localCacheDatas = new List<JsonObject>();
                foreach (var eachContentRevision in contentRevisions)
                {
                    var jsonObject = JsonFactory.GetInstance()
                                                .CreateJsonObject()
                                                .Put(LocalCacheJsonKeyAppId, eachContentRevision.AppId);
                    var appBranch = eachContentRevision.AppBranch;
                    if (!string.IsNullOrWhiteSpace(appBranch))
                    {
                        jsonObject.Put(LocalCacheJsonKeyAppBranch, appBranch);
                    }

                    var internalFileUrl = eachContentRevision.InternalFilesUrl;
                    if (!string.IsNullOrWhiteSpace(internalFileUrl))
                    {
                        jsonObject.Put(LocalCacheJsonKeyInternalFilesUrl, internalFileUrl);
                    }

                    var subAppList = eachContentRevision.SubAppList;
                    if (subAppList != null)
                    {
                        jsonObject.Put(LocalCacheJsonKeySubAppList, ConvertJsonArrayFrom(subAppList));
                    }

                    jsonObject.Put(LocalCacheJsonKeyAppVersion, eachContentRevision.AppVersion);

                    localCacheDatas.Add(jsonObject);
                }

                // A failed save is only logged; the merged list is returned either way.
                if (!await SetContentRevisionListToPreferencesAsync(accountId, localCacheDatas, serviceUri.ToString(), checkedTimeInMilli).ConfigureAwait(false))
                {
                    Logger.GetInstance(typeof(DefaultContentRevisionManager)).Error("Can not save content revision info in async", nameof(OnLoadContentRevisionListAsync));
                }

                return contentRevisions;
            }

            /// <summary>
            /// Groups the cache objects by app id and writes one _tms and one _data entry per app,
            /// so all branches of one app share a single JSON array. Objects with a blank app id
            /// are dropped. Returns false for a blank account id or null data, otherwise the commit
            /// result. Two objects for app1 (branches beta and empty) plus one for app2 give two
            /// key pairs, each stamped with the same checked time.
            /// </summary>
            private static async Task<bool> SetContentRevisionListToPreferencesAsync(string accountId, List<JsonObject> data, string url, long checkedTime)
            {
                if (string.IsNullOrWhiteSpace(accountId) || data == null)
                {
                    return false;
                }

                var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false);
                var appRevisions = new Dictionary<string, JsonArray>();
                foreach (var eachContentRevision in data)
                {
                    var eachAppId = eachContentRevision.ParseString(LocalCacheJsonKeyAppId);
                    if (string.IsNullOrWhiteSpace(eachAppId))
                    {
                        continue;
                    }

                    if (appRevisions.ContainsKey(eachAppId))
                    {
                        appRevisions[eachAppId].Append(eachContentRevision);
                    }
                    else
                    {
                        appRevisions[eachAppId] = JsonFactory.GetInstance().CreateJsonArray().Append(eachContentRevision);
                    }
                }

                foreach (var appId in appRevisions.Keys)
                {
                    var eachChecksumKey = GetChecksumKey(accountId, appId, url);
                    preferences.Put(eachChecksumKey + KeySuffixTimestampInMilli, checkedTime)
                               .Put(eachChecksumKey + KeySuffixData, appRevisions[appId].ToString());
                }

                return await preferences.CommitAsync().ConfigureAwait(false);
            }

            /// <summary>
            /// The proxy starts without an account; the factory supplies one through SetAccount
            /// right after construction.
            /// </summary>
            public DefaultContentRevisionManager(List<ContentRevisionInfo> contentRevisions) : base(contentRevisions)
            {
                _accountProxy = new AccountProxy();
            }

            /// <summary>
            /// Reads one nested sub-app entry back from the cache. A null object or a blank app id
            /// gives null, and a missing branch or file URL becomes an empty string. Sub-app lists
            /// nested below this level are not read here.
            /// </summary>
            private static ContentRevisionInfo ConvertContentRevisionInfoFromLocalCache(JsonObject data)
            {
                if (data == null)
                {
                    return null;
                }

                var appId = data.ParseString(LocalCacheJsonKeyAppId);
                if (string.IsNullOrWhiteSpace(appId))
                {
                    return null;
                }

                var appBranch = data.ParseString(LocalCacheJsonKeyAppBranch, string.Empty);
                var appVersion = data.ParseLong(LocalCacheJsonKeyAppVersion);
                var internalFilesUrl = data.ParseString(LocalCacheJsonKeyInternalFilesUrl, string.Empty);
                return new ContentRevisionInfo
                {
                    AppId = appId,
                    AppBranch = appBranch,
                    AppVersion = appVersion,
                    InternalFilesUrl = internalFilesUrl
                };
            }

            /// <summary>
            /// Builds an entry from one response object. Only a missing app id rejects the object,
            /// and that case is logged together with the whole object. The branch comes from the
            /// action field, not from a branch field.
            /// </summary>
            private static ContentRevisionInfo ConvertContentRevisionInfoFromResponse(JsonObject data)
            {
                if (data == null)
                {
                    return null;
                }

                var appId = ParseAppIdFromResponse(data);
                if (appId != null)
                {
                    return new ContentRevisionInfo
                    {
                        AppId = appId,
                        AppBranch = ParseAppBranchFromResponse(data),
                        AppVersion = ParseAppVersionFromResponse(data),
                        InternalFilesUrl = ParseInternalFilesUrlFromResponse(data)
                    };
                }

                Logger.GetInstance(typeof(DefaultContentRevisionManager)).Error("Can not convert to content revision with content: " + data, nameof(ConvertContentRevisionInfoFromResponse));
                return null;
            }

            /// <summary>
            /// Returns null rather than an empty list when the array is missing, is empty, or holds
            /// no valid entries, so SubAppList stays null in all those cases.
            /// </summary>
            private static List<ContentRevisionInfo> ConvertContentRevisionInfoListFromLocalCache(JsonArray data)
            {
                if (data == null || data.Size() <= 0)
                {
                    return null;
                }

                var size = data.Size();
                var appList = new List<ContentRevisionInfo>();
                for (var i = 0; i < size; i++)
                {
                    var each = ConvertContentRevisionInfoFromLocalCache(data.ParseJsonObject(i));
                    if (each != null)
                    {
                        appList.Add(each);
                    }
                }

                return appList.Count > 0 ? appList : null;
            }

            /// <summary>
            /// Serialises sub-app lists for the cache, recursing into each entry's own SubAppList.
            /// Entries with a blank app id are skipped, and a result with no items is returned as
            /// null so that nested callers can leave the field out.
            /// </summary>
            private static JsonArray ConvertJsonArrayFrom(List<ContentRevisionInfo> data)
            {
                if (data == null || data.Count <= 0)
                {
                    return null;
                }

                var jsonArray = JsonFactory.GetInstance().CreateJsonArray();
                foreach (var eachContentRevision in data)
                {
                    var eachAppId = eachContentRevision.AppId;
                    if (string.IsNullOrWhiteSpace(eachAppId))
                    {
                        continue;
                    }

                    var eachAppVersion = eachContentRevision.AppVersion;
                    var eachJson = JsonFactory.GetInstance()
                                              .CreateJsonObject()
                                              .Put(LocalCacheJsonKeyAppId, eachAppId)
                                              .Put(LocalCacheJsonKeyAppVersion, eachAppVersion);
                    var eachAppBranch = eachContentRevision.AppBranch;
                    if (!string.IsNullOrWhiteSpace(eachAppBranch))
                    {
                        eachJson.Put(LocalCacheJsonKeyAppBranch, eachAppBranch);
                    }

                    var eachInternalFilesUrl = eachContentRevision.InternalFilesUrl;
                    if (!string.IsNullOrWhiteSpace(eachInternalFilesUrl))
                    {
                        eachJson.Put(LocalCacheJsonKeyInternalFilesUrl, eachInternalFilesUrl);
                    }

                    var eachSubAppList = ConvertJsonArrayFrom(eachContentRevision.SubAppList);
                    if (eachSubAppList != null)
                    {
                        eachJson.Put(LocalCacheJsonKeySubAppList, eachSubAppList);
                    }

                    jsonArray.Append(eachJson);
                }

                return jsonArray.Size() > 0 ? jsonArray : null;
            }

            /// <summary>
            /// Scans every key in the store that ends in _tms, derives its _data key and parses
            /// that JSON array. An object is kept only when hashing the account id, the object's
            /// own app id and the URL reproduces the key it was read from; this filters out entries
            /// for other accounts and URLs sharing the store. Kept objects are indexed as
            /// appId_branch, and a later object with the same pair overwrites an earlier one. A
            /// blank account id yields an empty map.
            /// </summary>
            private static Dictionary<string, KeyValuePair<long, JsonObject>> DoGetContentRevisionMapFromPreferences(Preferences preferences, string accountId, string url)
            {
                var result = new Dictionary<string, KeyValuePair<long, JsonObject>>();
                if (string.IsNullOrWhiteSpace(accountId))
                {
                    return result;
                }

                var prefKeys = preferences.AllKeys();
                foreach (var key in prefKeys)
                {
                    if (string.IsNullOrEmpty(key) || !key.EndsWith(KeySuffixTimestampInMilli))
                    {
                        continue;
                    }

                    // Negative stored times are clamped to zero, which the loaders then treat as
                    // invalid.
                    var checkedTimeInMilli = preferences.ParseLong(key);
                    if (checkedTimeInMilli < 0)
                    {
                        checkedTimeInMilli = 0;
                    }

                    // For a key H_tms this gives H_data: the _tms suffix is cut off and the _data
                    // suffix is appended.
                    var localAppRevisionsKeyData = key.Substring(0, key.Length - KeySuffixTimestampInMilli.Length) + KeySuffixData;
                    var localAppRevisionsValue = preferences.ParseString(localAppRevisionsKeyData);
                    var jsonArray = JsonFactory.GetInstance().GetJsonArray(localAppRevisionsValue);
                    var localAppRevisionsSize = jsonArray.Size();
                    for (var i = 0; i < localAppRevisionsSize; i++)
                    {
                        var localEachAppRevisions = jsonArray.ParseJsonObject(i);
                        if (localEachAppRevisions == null)
                        {
                            continue;
                        }

                        var appId = localEachAppRevisions.ParseString(LocalCacheJsonKeyAppId);
                        var appBranch = localEachAppRevisions.ParseString(LocalCacheJsonKeyAppBranch, string.Empty);
                        // Compares the full data key, so an object moved under another app's key,
                        // or stored for another account or URL, does not match.
                        if (localAppRevisionsKeyData.Equals(GetChecksumKey(accountId, appId, url) + KeySuffixData))
                        {
                            result[appId + "_" + appBranch] = new KeyValuePair<long, JsonObject>(checkedTimeInMilli, localEachAppRevisions);
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// Picks the update base URI. The configuration value wins and defaults to the country
            /// settings' update URI; if both are blank, the feature default is used. Trailing
            /// slashes are trimmed before the fixed path is added, so "base/" and "base" both
            /// become base/api/update/v2/u/notices/full.
            /// </summary>
            private static Uri DoGetServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
            {
                var storeUpdateBaseUrl = Config.GetInstance().Get("BraribexTellemexPlatformStoreUpdateBaseUri", countrySettings?.GetServiceBaseUri("update")?.ToString());
                if (string.IsNullOrWhiteSpace(storeUpdateBaseUrl))
                {
                    storeUpdateBaseUrl = FeatureFactory.Internal.StoreUpdateBaseUri;
                }

                return new Uri(storeUpdateBaseUrl.TrimEnd('/') + UpdateUriPath);
            }

            /// <summary>
            /// Joins the account id, app id and URL with underscores and hashes the result to hex.
            /// The reader and the writer both build keys here, which is what lets cached entries
            /// match again on the next load.
            /// </summary>
            private static string GetChecksumKey(string accountId, string appId, string url)
            {
                return Sha1.GetInstance().GenerateInHex(accountId + "_" + appId + "_" + url);
            }

            /// <summary>
            /// Uses the configured count only when it lies between zero and ten times the feature
            /// default. With a default of 3, a configured 20 is kept, while 40 or -1 falls back to
            /// 3.
            /// </summary>
            internal static int GetConnectionRetryCount()
            {
                var defaultRetryCount = FeatureFactory.Internal.StoreUpdateConnectionRetryCount;
                var configRetryCount = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreUpdateConnectionRetryCount", defaultRetryCount);
                if (configRetryCount < 0 || configRetryCount > defaultRetryCount * 10)
                {
                    configRetryCount = defaultRetryCount;
                }

                return configRetryCount;
            }

            /// <summary>
            /// Applies the same range check as the retry count but with a factor of 1000. With a
            /// default of 2 seconds, any value from 0 to 2000 is accepted; anything else falls back
            /// to 2.
            /// </summary>
            internal static int GetConnectionRetryIntervalInSec()
            {
                var defaultRetryIntervalInSec = FeatureFactory.Internal.StoreUpdateConnectionRetryIntervalInSec;
                var configRetryIntervalInSec = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreStoreUpdateConnectionRetryIntervalInSec", defaultRetryIntervalInSec);
                if (configRetryIntervalInSec < 0 || configRetryIntervalInSec > defaultRetryIntervalInSec * 1000)
                {
                    configRetryIntervalInSec = defaultRetryIntervalInSec;
                }

                return configRetryIntervalInSec;
            }

            /// <summary>
            /// Blocking counterpart of GetContentRevisionDataFromUriAsync, with the same attempt
            /// count, token handling, waits and body. The token check, profile lookup and request
            /// run synchronously.
            /// </summary>
            private static JsonObject GetContentRevisionDataFromUri(AccountProxy accountProxy, Uri uri, List<ContentRevisionInfo> appRevisions, long lastServerCheckTimeInMilli)
            {
                if (appRevisions == null)
                {
                    return null;
                }

                var clientProfile = ClientProfileFactory.GetInstance().GetClientProfile();
                var clientProfileTags = clientProfile?.GetTags();
                if (clientProfileTags == null || clientProfileTags.Count <= 0)
                {
                    Logger.GetInstance(typeof(DefaultContentRevisionManager)).Error("Can not find available client profile tags", nameof(GetContentRevisionDataFromUri));
                    return null;
                }

                var content = string.Empty;
                var retryCount = GetConnectionRetryCount();
                var retryIntervalInSec = GetConnectionRetryIntervalInSec();
                for (var count = retryCount; count >= 0; count--)
                {
                    if (!accountProxy.TokenVerifyManually())
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        return null;
                    }

                    var response = serviceRequest.SetVerb("POST")
                                                 .SetBody(GetRequestBody(appRevisions, clientProfileTags, GetDrmFormat(), lastServerCheckTimeInMilli))
                                                 .SetContentType("application/json")
                                                 .Process();
                    if (response.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = response.Content;
                    }

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                }

                return JsonFactory.GetInstance().GetJsonObject(content);
            }

            /// <summary>
            /// Blocking form of the cache read, sharing the same parsing and key filtering.
            /// </summary>
            private static Dictionary<string, KeyValuePair<long, JsonObject>> GetContentRevisionMapFromPreferences(string accountId, string url)
            {
                return DoGetContentRevisionMapFromPreferences(PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label), accountId, url);
            }

            /// <summary>
            /// Resolves the format from configuration, using the feature default when the setting
            /// is missing or blank. The string must equal an enum member name exactly, case
            /// included. InsideSecureWinV1 selects that member, while insidesecurewinv1 or any
            /// unknown name falls back to InsideSecureWinV2.
            /// </summary>
            internal static DrmFormat GetDrmFormat()
            {
                var defaultDrmFormat = FeatureFactory.Internal.StoreUpdateDrmFormat;
                var configDrmFormat = Config.GetInstance().Get("BraribexTellemexPlatformStoreUpdateDrmFormat", defaultDrmFormat);
                if (string.IsNullOrWhiteSpace(configDrmFormat))
                {
                    configDrmFormat = defaultDrmFormat;
                }

                foreach (DrmFormat each in Enum.GetValues(typeof(DrmFormat)))
                {
                    if (configDrmFormat.Equals(each.ToString()))
                    {
                        return each;
                    }
                }

                return DrmFormat.InsideSecureWinV2;
            }

            /// <summary>
            /// Builds the JSON body. appVersions holds one object per revision with a non-blank app
            /// id; its version is clamped to at least 0 and branchName is added only when it is not
            /// blank. ecTags copies the profile tags, and lastCheckedTime is clamped to at least 0.
            /// A revision with version -5 is sent as versionId 0. Sub-app lists are not included.
            /// </summary>
            private static string GetRequestBody(List<ContentRevisionInfo> appRevisions, List<string> ecTags, DrmFormat drmFormat, long lastServerCheckTimeInMilli)
            {
                var appVersions = JsonFactory.GetInstance().CreateJsonArray();
                if (appRevisions != null && appRevisions.Count > 0)
                {
                    foreach (var appRevision in appRevisions)
                    {
                        var appId = appRevision.AppId;
                        if (string.IsNullOrWhiteSpace(appId))
                        {
                            continue;
                        }

                        var versionId = appRevision.AppVersion;
                        if (versionId < 0)
                        {
                            versionId = 0;
                        }

                        var json = JsonFactory.GetInstance()
                                              .CreateJsonObject()
                                              .Put(RequestJsonKeyAppId, appId)
                                              .Put(RequestJsonKeyVersionId, versionId);
                        var branchName = appRevision.AppBranch;
                        if (!string.IsNullOrWhiteSpace(branchName))
                        {
                            json.Put(RequestJsonKeyBranchName, branchName);
                        }

                        appVersions.Append(json);
                    }
                }

                var ecTagArray = JsonFactory.GetInstance().CreateJsonArray();
                if (ecTags != null && ecTags.Count > 0)
                {
                    foreach (var tag in ecTags)
                    {
                        ecTagArray.Append(tag);
                    }
                }

                var lastCheckedTime = lastServerCheckTimeInMilli;
                if (lastCheckedTime < 0)
                {
                    lastCheckedTime = 0;
                }

                var jsonObject = JsonFactory.GetInstance()
                                            .CreateJsonObject()
                                            .Put("appVersions", appVersions)
                                            .Put("ecTags", ecTagArray)
                                            .Put("lastCheckedTime", lastCheckedTime);

                // Only the V2 format adds a drmVendor field; requests for any other format carry
                // no vendor.
                if (drmFormat == DrmFormat.InsideSecureWinV2)
                {
                    jsonObject.Put("drmVendor", "inside_secure_v2");
                }

                return jsonObject.ToString();
            }

            /// <summary>
            /// Blocking form of GetServiceUriWithAsync; the URI is chosen by the same rules.
            /// </summary>
            private static Uri GetServiceUriWith(AccountProxy accountProxy)
            {
                return DoGetServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings());
            }

            /// <summary>
            /// Blocking counterpart of OnLoadContentRevisionListAsync. The cache read, sync-type
            /// handling, merge by app id and branch, and cache write follow the same steps with
            /// synchronous calls.
            /// </summary>
            protected override List<ContentRevisionInfo> OnLoadContentRevisionList(SyncType syncType)
            {
                var contentRevisions = new List<ContentRevisionInfo>();

                var accountId = _accountProxy.GetId();
                var serviceUri = GetServiceUriWith(_accountProxy);
                if (serviceUri == null)
                {
                    return contentRevisions;
                }

                var localContentRevisions = GetContentRevisionMapFromPreferences(accountId, serviceUri.ToString());
                var maxCheckedTime = (long) 0;
                foreach (var key in localContentRevisions.Keys)
                {
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        continue;
                    }

                    var checkedTime = localContentRevisions[key].Key;
                    var localData = localContentRevisions[key].Value;
                    if (checkedTime <= 0 || localData == null)
                    {
                        continue;
                    }

                    // Keeps the smallest positive checked time, as the async loader does; a diff
                    // sync sends it below.
                    if (maxCheckedTime <= 0)
                    {
                        if (checkedTime > 0)
                        {
                            maxCheckedTime = checkedTime;
                        }
                    }
                    else
                    {
                        maxCheckedTime = Math.Min(maxCheckedTime, checkedTime);
                    }

                    var valueParts = key.Split('_');
                    if (valueParts.Length < 2)
                    {
                        Logger.GetInstance(typeof(DefaultContentRevisionManager)).Error("Can not parse content revision key: " + key, nameof(OnLoadContentRevisionList));
                        continue;
                    }

                    contentRevisions.Add(new ContentRevisionInfo
                    {
                        AppId = valueParts[0],
                        AppBranch = valueParts[1],
                        AppVersion = localData.ParseLong(LocalCacheJsonKeyAppVersion),
                        InternalFilesUrl = localData.ParseString(LocalCacheJsonKeyInternalFilesUrl),
                        SubAppList = ConvertContentRevisionInfoListFromLocalCache(localData.ParseJsonArray(LocalCacheJsonKeySubAppList))
                    });
                }

                // Cache-only mode returns here without a service call or a cache write.
                if (syncType == SyncType.UseCache)
                {
                    return contentRevisions;
                }

                var lastServerCheckTimeInMilli = (long) 0;
                var appRevisions = contentRevisions;
                if (syncType == SyncType.FullSync)
                {
                    Logger.GetInstance(typeof(DefaultContentRevisionManager)).Info("Try to full sync content revisions.", nameof(OnLoadContentRevisionList));
                    lastServerCheckTimeInMilli = 0;
                    appRevisions = new List<ContentRevisionInfo>();
                }

                if (syncType == SyncType.DiffSync)
                {
                    lastServerCheckTimeInMilli = maxCheckedTime;
                }

                // A null result means the call failed or ran out of attempts, and the cached list
                // is returned as is.
                var serverContentRevisionJson = GetContentRevisionDataFromUri(_accountProxy, serviceUri, appRevisions, lastServerCheckTimeInMilli);
                if (serverContentRevisionJson == null)
                {
                    return contentRevisions;
                }

                var checkedTimeInMilli = serverContentRevisionJson.ParseLong("checkedTime");
                var updateInfos = serverContentRevisionJson.ParseJsonArray("updateInfos");
                if (updateInfos == null)
                {
                    return contentRevisions;
                }

                var serverContentRevisionSize = updateInfos.Size();
                for (var i = 0; i < serverContentRevisionSize; i++)
                {
                    var eachServerContentRevisionJson = updateInfos.ParseJsonObject(i);
                    var serverContentRevision = ConvertContentRevisionInfoFromResponse(eachServerContentRevisionJson);
                    if (serverContentRevision == null)
                    {
                        continue;
                    }

                    // remove same element from result 
                    var removedContentRevisions = new List<ContentRevisionInfo>();
                    foreach (var contentRevision in contentRevisions)
                    {
                        if (contentRevision == null)
                        {
                            continue;
                        }

                        if (!contentRevision.AppId.Equals(serverContentRevision.AppId) || !contentRevision.AppBranch.Equals(serverContentRevision.AppBranch))
                        {
                            continue;
                        }

                        removedContentRevisions.Add(contentRevision);
                    }

                    foreach (var removedContentRevision in removedContentRevisions)
                    {
                        if (removedContentRevision == null)
                        {
                            continue;
                        }

                        contentRevisions.Remove(removedContentRevision);
                    }

                    // Same replacement rule as the async merge: the list ends up with one entry
                    // per app id and branch from this response.
                    contentRevisions.Add(serverContentRevision);
                    var dlcRevisionList = eachServerContentRevisionJson.ParseJsonArray(ResponseJsonKeyDlcs);
                    if (dlcRevisionList != null)
                    {
                        var dlcRevisionListSize = dlcRevisionList.Size();
                        var subAppList = new List<ContentRevisionInfo>();
                        for (var j = 0; j < dlcRevisionListSize; j++)
                        {
                            var dlc = ConvertContentRevisionInfoFromResponse(dlcRevisionList.ParseJsonObject(j));
                            if (dlc != null)
                            {
                                subAppList.Add(dlc);
                            }
                        }

                        if (subAppList.Count > 0)
                        {
                            serverContentRevision.SubAppList = subAppList;
                        }
                    }
                }

                var localCacheDatas = new List<JsonObject>();
                foreach (var eachContentRevision in contentRevisions)
                {
                    var jsonObject = JsonFactory.GetInstance()
                                                .CreateJsonObject()
                                                .Put(LocalCacheJsonKeyAppId, eachContentRevision.AppId);
                    var appBranch = eachContentRevision.AppBranch;
                    if (!string.IsNullOrWhiteSpace(appBranch))
                    {
                        jsonObject.Put(LocalCacheJsonKeyAppBranch, appBranch);
                    }

                    var internalFileUrl = eachContentRevision.InternalFilesUrl;
                    if (!string.IsNullOrWhiteSpace(internalFileUrl))
                    {
                        jsonObject.Put(LocalCacheJsonKeyInternalFilesUrl, internalFileUrl);
                    }

                    var subAppList = eachContentRevision.SubAppList;
                    if (subAppList != null)
                    {
                        jsonObject.Put(LocalCacheJsonKeySubAppList, ConvertJsonArrayFrom(subAppList));
                    }

                    jsonObject.Put(LocalCacheJsonKeyAppVersion, eachContentRevision.AppVersion);

                    localCacheDatas.Add(jsonObject);
                }

                // A failed save is only logged; the caller still gets the merged list.
                if (!SetContentRevisionListToPreferences(accountId, localCacheDatas, serviceUri.ToString(), checkedTimeInMilli))
                {
                    Logger.GetInstance(typeof(DefaultContentRevisionManager)).Error("Can not save content revision info", nameof(OnLoadContentRevisionList));
                }

                return contentRevisions;
            }

            /// <summary>
            /// Binds the full account to the proxy and returns this manager, so the factory can
            /// return the SetAccount result directly.
            /// </summary>
            protected override ContentRevisionManager OnSetAccount(Account account)
            {
                _accountProxy.SetAccount(account);
                return this;
            }

            /// <summary>
            /// Stores the id and token as the proxy's fallback values rather than as an account
            /// object.
            /// </summary>
            protected override ContentRevisionManager OnSetAccount(string accountId, string accountToken)
            {
                _accountProxy.SetFallbackAccountId(accountId)
                             .SetFallbackAccessToken(accountToken);
                return this;
            }

            /// <summary>
            /// Null input gives null, and ConvertContentRevisionInfoFromResponse rejects any object
            /// without an app id.
            /// </summary>
            private static string ParseAppIdFromResponse(JsonObject data)
            {
                return data?.ParseString(ResponseJsonKeyAppId);
            }

            /// <summary>
            /// The response carries no branch field. An action starting with beta- maps to the beta
            /// branch, and anything else, including a missing action, maps to the empty branch. For
            /// example, the action beta-update gives branch beta.
            /// </summary>
            private static string ParseAppBranchFromResponse(JsonObject data)
            {
                if (data == null)
                {
                    return string.Empty;
                }


                return (data.ParseString(ResponseJsonKeyAction) ?? string.Empty).StartsWith("beta-") ? "beta" : string.Empty;
            }

            /// <summary>
            /// A null object gives version 0.
            /// </summary>
            private static long ParseAppVersionFromResponse(JsonObject data)
            {
                return data?.ParseLong(ResponseJsonKeyVersionId) ?? 0;
            }

            /// <summary>
            /// A null object gives an empty URL, so cache writing leaves the field out.
            /// </summary>
            private static string ParseInternalFilesUrlFromResponse(JsonObject data)
            {
                return data?.ParseString(ResponseJsonKeyFilesUrl) ?? string.Empty;
            }

            /// <summary>
            /// Blocking counterpart of SetContentRevisionListToPreferencesAsync, with the same
            /// grouping by app id, the same key layout and the same return rules.
            /// </summary>
            private static bool SetContentRevisionListToPreferences(string accountId, List<JsonObject> data, string url, long checkedTime)
            {
                if (string.IsNullOrWhiteSpace(accountId) || data == null)
                {
                    return false;
                }

                var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
                var appRevisions = new Dictionary<string, JsonArray>();
                foreach (var eachContentRevision in data)
                {
                    var eachAppId = eachContentRevision.ParseString(LocalCacheJsonKeyAppId);
                    if (string.IsNullOrWhiteSpace(eachAppId))
                    {
                        continue;
                    }

                    if (appRevisions.ContainsKey(eachAppId))
                    {
                        appRevisions[eachAppId].Append(eachContentRevision);
                    }
                    else
                    {
                        appRevisions[eachAppId] = JsonFactory.GetInstance().CreateJsonArray().Append(eachContentRevision);
                    }
                }

                foreach (var appId in appRevisions.Keys)
                {
                    var eachChecksumKey = GetChecksumKey(accountId, appId, url);
                    preferences.Put(eachChecksumKey + KeySuffixTimestampInMilli, checkedTime)
                               .Put(eachChecksumKey + KeySuffixData, appRevisions[appId].ToString());
                }

                return preferences.Commit();
            }

            /// <summary>
            /// GetDrmFormat compares the configuration setting against these member names, so
            /// renaming a member changes which setting strings are accepted.
            /// </summary>
            internal enum DrmFormat
            {
                Unknown = 0,

                InsideSecureWinV1 = 1,

                InsideSecureWinV2 = 2
            }
        }
    }
}
