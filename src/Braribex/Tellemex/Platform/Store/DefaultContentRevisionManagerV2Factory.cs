/*
 * Keeps a per-account list of content revision records in local preferences and refreshes it from
 * a remote update service. A load first reads the cached records, checks each stored block against
 * a machine-bound checksum, and returns them at once when only the cache is wanted. Otherwise it
 * posts one or more paged requests, starting from time zero or from the oldest stored check time,
 * and lets each server entry replace any record with the same app id and branch. The merged list
 * is then written back per app id, with a timestamp, the data and its checksum. Blocking and async
 * paths follow the same steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Crypto;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Preference;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Preference;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Factory that builds the revision manager defined below and binds it to either a full account
    /// object or a plain account id and token pair.
    /// </summary>
    internal class DefaultContentRevisionManagerV2Factory : ContentRevisionManagerV2Factory
    {
        public DefaultContentRevisionManagerV2Factory(string accountId, string accountToken) : base(accountId, accountToken)
        {
        }

        public DefaultContentRevisionManagerV2Factory(Account accountIdentity) : base(accountIdentity)
        {
        }

        /// <summary>
        /// A non-null AccountIdentity takes priority; the id and token pair from the base class is
        /// used only when no account object was supplied.
        /// </summary>
        protected override ContentRevisionManagerV2 OnGetContentRevisionManager()
        {
            var manager = new DefaultContentRevisionManagerV2();
            if (AccountIdentity != null)
            {
                return manager.SetAccount(AccountIdentity);
            }
            return manager.SetAccount(AccountId, AccountToken);
        }

        /// <summary>
        /// Revision manager that caches revision records in a preferences repository named after
        /// the account and refreshes them from the update endpoint. It owns one AccountProxy, which
        /// both load paths use for the account id, token checks and service requests.
        /// </summary>
        public class DefaultContentRevisionManagerV2 : ContentRevisionManagerV2
        {
            /// <summary>
            /// Suffixes appended to one hashed per-app key to form its three preference entries.
            /// The timestamp suffix is what the cache reader scans for to find each stored block.
            /// </summary>
            private const string KeySuffixChecksum = "_ckm";
            private const string KeySuffixData = "_data";
            private const string KeySuffixTimestampInMilli = "_tms";

            /// <summary>
            /// Short keys used in the cached JSON objects, which are separate from the longer key
            /// names in server responses.
            /// </summary>
            private const string LocalCacheJsonKeyAppBranch = "abr";
            private const string LocalCacheJsonKeyAppId = "aid";
            private const string LocalCacheJsonKeyAppParent = "prid";
            private const string LocalCacheJsonKeyAppSize = "sz";
            private const string LocalCacheJsonKeyAppVersion = "ver";
            private const string LocalCacheJsonKeyCreatedTimeUtcInMilli = "ct";
            private const string LocalCacheJsonKeyExpiryTimeUtcInMilli = "et";
            private const string LocalCacheJsonKeyLicensing = "lc";
            private const string LocalCacheJsonKeyMaxPathLength = "mpl";
            private const string LocalCacheJsonKeyMaxSingleFileSize = "msfs";
            private const string LocalCacheJsonKeyPlatform = "pf";
            private const string LocalCacheJsonKeyRevoked = "rv";

            /// <summary>
            /// Start of the preferences repository name; GetRepositoryLabel appends eight hex
            /// characters taken from the hashed account id.
            /// </summary>
            private const string PrefixLabel = "content_revision2_";

            /// <summary>
            /// Field names read from each entry in the server's "updateInfos" array.
            /// </summary>
            private const string ResponseJsonKeyAction = "action";
            private const string ResponseJsonKeyAppId = "appId";
            private const string ResponseJsonKeyCreateTime = "createTime";
            private const string ResponseJsonKeyExpireTime = "expireTime";
            private const string ResponseJsonKeyOS = "os";
            private const string ResponseJsonKeyParentId = "parentId";
            private const string ResponseJsonKeyTotalSize = "totalSize";
            private const string ResponseJsonKeyVersionId = "versionId";
            private const string ResponseJsonKeyMaxPathLength = "maxPathLength";
            private const string ResponseJsonKeyMaxSingleFileSize = "maxFileSize";

            /// <summary>
            /// Path appended to the resolved base URI in GetServiceUriWith.
            /// </summary>
            private const string UpdateUriPath = "/api/update/v3/check";

            /// <summary>
            /// Created once in the constructor and reconfigured through the OnSetAccount overloads;
            /// it supplies the account id, token checks and authorized requests.
            /// </summary>
            private readonly AccountProxy _accountProxy;

            /// <summary>
            /// Fetches one page of revision data. It makes retry count + 1 attempts; with a retry
            /// count of 2 there are up to three tries. A failed token check asks for a refresh,
            /// waits and uses up an attempt. A missing request object ends the call with null at
            /// once. A non-Ok status or blank content waits and tries again. The last captured
            /// content is what gets parsed.
            /// </summary>
            private static async Task<JsonObject> GetContentRevisionDataFromUriAsync(AccountProxy accountProxy, Uri uri, long lastServerCheckTimeInMilli, string nextToken)
            {
                var clientProfile = await ClientProfileFactory.GetInstance().GetClientProfileAsync().ConfigureAwait(false);
                var tags = clientProfile?.GetTags();
                // The request body needs the client profile tags, so without any tags no request
                // is made and the caller sees null.
                if (tags == null || tags.Count <= 0)
                {
                    Logger.GetInstance(typeof(DefaultContentRevisionManagerV2)).Error("Can not find available client profile tags in async", nameof(GetContentRevisionDataFromUriAsync));
                    return null;
                }

                var responseData = string.Empty;
                var retryCount = DefaultContentRevisionManagerFactory.DefaultContentRevisionManager.GetConnectionRetryCount();
                var connectionRetryIntervalInSec = DefaultContentRevisionManagerFactory.DefaultContentRevisionManager.GetConnectionRetryIntervalInSec();
                for (var i = retryCount; i >= 0; i--)
                {
                    // The token is checked on every attempt, so a refresh requested on one attempt
                    // can take effect on the next.
                    var isTokenVerified = await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false);
                    if (!isTokenVerified)
                    {
                        accountProxy.RequestTokenRefresh();
                        // SpinUntil with a condition that is always false just waits for the full
                        // interval, and it holds the current thread while doing so.
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var request = accountProxy.GetServiceRequest(uri);
                    if (request == null)
                    {
                        return null;
                    }

                    // Each attempt rebuilds the body, so the DRM format is read again from
                    // configuration every time.
                    var response = await request
                        .SetVerb("POST")
                        .SetBody(GetRequestBody(tags, GetDrmFormat(), lastServerCheckTimeInMilli, nextToken))
                        .SetContentType("application/json")
                        .ProcessAsync().ConfigureAwait(false);
                    if (response.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        responseData = response.Content;
                    }

                    // Content counts only if an Ok response set it; a blank body from an Ok
                    // response still leads to another attempt.
                    if (!string.IsNullOrWhiteSpace(responseData))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                return JsonFactory.GetInstance().GetJsonObject(responseData);
            }

            /// <summary>
            /// Async way to load the account's repository; the filtering is shared with the
            /// blocking path through DoGetContentRevisionMapFromPreferences.
            /// </summary>
            private static async Task<Dictionary<string, KeyValuePair<long, JsonObject>>> GetContentRevisionMapFromPreferencesAsync(string accountId, string url)
            {
                var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(GetRepositoryLabel(accountId)).ConfigureAwait(false);
                return DoGetContentRevisionMapFromPreferences(preferences, accountId, url);
            }

            /// <summary>
            /// Returns the cached records for UseCache. Any other sync type also queries the
            /// server, merges the pages into the list and saves the result. A null service URI
            /// gives an empty list, and a failed first page gives the cached list unchanged.
            /// </summary>
            protected override async Task<List<ContentRevisionInfo>> OnLoadContentRevisionListAsync(SyncType syncType)
            {
                var result = new List<ContentRevisionInfo>();
                var accountId = _accountProxy.GetId();
                var serviceUri = GetServiceUriWith(_accountProxy);
                if (serviceUri == null)
                {
                    return result;
                }

                // The service URI string is part of every hashed key, so a different endpoint
                // reads a different set of cached entries.
                var contentRevisionMap = await GetContentRevisionMapFromPreferencesAsync(accountId, serviceUri.ToString()).ConfigureAwait(false);
                // Despite its name, this ends up as the smallest positive stored timestamp. For
                // blocks stamped 500, 300 and 800 it becomes 300, and the order of the dictionary
                // does not change that.
                var maxLastUpdatedInMilli = 0L;
                foreach (var revisionKey in contentRevisionMap.Keys)
                {
                    if (string.IsNullOrWhiteSpace(revisionKey))
                    {
                        continue;
                    }

                    var keyPair = contentRevisionMap[revisionKey];
                    var lastUpdatedInMilli = keyPair.Key;
                    var json = keyPair.Value;
                    // Entries with a zero timestamp are left out of the result completely. That
                    // includes negative stored values, which the reader clamps to zero.
                    if (lastUpdatedInMilli <= 0 || json == null)
                    {
                        continue;
                    }

                    if (maxLastUpdatedInMilli <= 0L)
                    {
                        if (lastUpdatedInMilli > 0L)
                        {
                            maxLastUpdatedInMilli = lastUpdatedInMilli;
                        }
                    }
                    else
                    {
                        maxLastUpdatedInMilli = Math.Min(maxLastUpdatedInMilli, lastUpdatedInMilli);
                    }

                    // The map key is built as appId + "_" + branch. "app1_beta" gives AppId "app1"
                    // and branch "beta", while "app1_" gives branch "" because Split keeps the
                    // empty trailing element.
                    var keyArray = revisionKey.Split('_');
                    if (keyArray.Length < 2)
                    {
                        Logger.GetInstance(typeof(DefaultContentRevisionManagerV2)).Error("Can not parse content revision key in async: " + revisionKey, nameof(OnLoadContentRevisionListAsync));
                        continue;
                    }

                    var info = new ContentRevisionInfo
                    {
                        AppId = keyArray[0],
                        AppBranch = keyArray[1],
                        AppParent = json.ParseString(LocalCacheJsonKeyAppParent),
                        AppSize = json.ParseLong(LocalCacheJsonKeyAppSize),
                        AppVersion = json.ParseLong(LocalCacheJsonKeyAppVersion),
                        CreatedTimeUtcInMilli = json.ParseLong(LocalCacheJsonKeyCreatedTimeUtcInMilli),
                        Licensing = ConvertLicensingFrom(json.ParseString(LocalCacheJsonKeyLicensing)),
                        MaxPathLength = json.ParseInt(LocalCacheJsonKeyMaxPathLength),
                        MaxSingleFileSize = json.ParseLong(LocalCacheJsonKeyMaxSingleFileSize),
                        Platform = ConvertPlatformFrom(json.ParseString(LocalCacheJsonKeyPlatform)),
                        Revoked = ParseRevokedFromCache(json)
                    };
                    if (info.Licensing == LicensingType.RecurringSubscriptionUser)
                    {
                        // The expiry is stored as an encrypted hex string for subscription entries
                        // only, so it is decrypted before being converted to a number.
                        info.ExpiryTimeUtcInMilli = Braribex.Vita.Core.Util.Convert.ToInt64(json.ParseString(LocalCacheJsonKeyExpiryTimeUtcInMilli).DecryptFromHex());
                    }
                    result.Add(info);
                }

                if (syncType == SyncType.UseCache)
                {
                    return result;
                }

                // FullSync sends zero and DiffSync sends the oldest stored check time. Any other
                // value keeps zero as well.
                var lastCheckTimestampInMilli = 0L;
                if (syncType == SyncType.FullSync)
                {
                    Logger.GetInstance(typeof(DefaultContentRevisionManagerV2)).Info("Try to full sync content revisions in async.", nameof(OnLoadContentRevisionListAsync));
                    lastCheckTimestampInMilli = 0L;
                }

                if (syncType == SyncType.DiffSync)
                {
                    lastCheckTimestampInMilli = maxLastUpdatedInMilli;
                }

                // A null token marks the first page, so the failure check below can tell a failed
                // first page from a failed later one.
                string nextToken = null;
                long checkedTime = 0;
                do
                {
                    var json = await GetContentRevisionDataFromUriAsync(_accountProxy, serviceUri, lastCheckTimestampInMilli, nextToken).ConfigureAwait(false);
                    // A failed page stops paging. If the first page fails, the cache is left as it
                    // is; otherwise entries merged from earlier pages and from the cache are still
                    // saved below.
                    if (json == null)
                    {
                        if (nextToken == null)
                        {
                            return result;
                        }
                        break;
                    }

                    // This is overwritten on each page, so the saved timestamp is the one from the
                    // last page that was parsed.
                    checkedTime = json.ParseLong("checkedTime");
                    var jsonInfoArray = json.ParseJsonArray("updateInfos");
                    if (jsonInfoArray == null)
                    {
                        // A page without "updateInfos" stops paging, but whatever was merged so
                        // far is still saved with that page's checkedTime.
                        break;
                    }

                    var size = jsonInfoArray.Size();
                    for (var i = 0; i < size; i++)
                    {
                        var jsonInfo = jsonInfoArray.ParseJsonObject(i);
                        if (jsonInfo == null)
                        {
                            continue;
                        }

                        var info = ConvertContentRevisionInfoFromResponse(jsonInfo);
                        if (info == null)
                        {
                            continue;
                        }

                        // Records are matched on AppId and AppBranch. Every cached or earlier-page
                        // record with that pair is dropped and the server entry is appended, so
                        // the list keeps at most one record per pair. Revoked entries are kept,
                        // with their flag set.
                        var removeList = new List<ContentRevisionInfo>();
                        foreach (var item in result)
                        {
                            if (item != null && item.AppId.Equals(info.AppId) && item.AppBranch.Equals(info.AppBranch))
                            {
                                removeList.Add(item);
                            }
                        }

                        foreach (var item in removeList)
                        {
                            if (item != null)
                            {
                                result.Remove(item);
                            }
                        }
                        result.Add(info);
                    }
                    // A missing or blank token ends the loop once this page has been handled.
                    nextToken = json.ParseString("nextPageToken");
                } while (!string.IsNullOrWhiteSpace(nextToken));

                // Turns each merged record back into the compact cache form. Blank branch and
                // parent values are left out, and on reading a missing branch defaults to empty.
                var jsonList = new List<JsonObject>();
                foreach (var item in result)
                {
                    var json = JsonFactory.GetInstance().CreateJsonObject().Put(LocalCacheJsonKeyAppId, item.AppId);

                    var appBranch = item.AppBranch;
                    if (!string.IsNullOrWhiteSpace(appBranch))
                    {
                        json.Put(LocalCacheJsonKeyAppBranch, appBranch);
                    }

                    var appParent = item.AppParent;
                    if (!string.IsNullOrWhiteSpace(appParent))
                    {
                        json.Put(LocalCacheJsonKeyAppParent, appParent);
                    }

                    json.Put(LocalCacheJsonKeyAppSize, item.AppSize)
                        .Put(LocalCacheJsonKeyAppVersion, item.AppVersion)
                        .Put(LocalCacheJsonKeyCreatedTimeUtcInMilli, item.CreatedTimeUtcInMilli)
                        .Put(LocalCacheJsonKeyLicensing, item.Licensing.GetDescription())
                        .Put(LocalCacheJsonKeyMaxPathLength, item.MaxPathLength)
                        .Put(LocalCacheJsonKeyMaxSingleFileSize, item.MaxSingleFileSize);

                    // Only subscription records carry an expiry, and it is encrypted in the same
                    // way the cache reader decrypts it.
                    if (item.Licensing == LicensingType.RecurringSubscriptionUser)
                    {
                        json.Put(LocalCacheJsonKeyExpiryTimeUtcInMilli, (item.ExpiryTimeUtcInMilli.ToString() ?? string.Empty).EncryptToHex());
                    }
                    json.Put(LocalCacheJsonKeyPlatform, item.Platform.GetDescription());

                    // The revoked key is written only when true; ParseRevokedFromCache treats a
                    // missing key as false.
                    if (item.Revoked)
                    {
                        json.Put(LocalCacheJsonKeyRevoked, item.Revoked);
                    }

                    jsonList.Add(json);
                }

                // The save needs the same service URI string that was used when reading, so the
                // hashed keys match. A failed save is only logged, and the merged list is still
                // returned.
                var isSuccess = await SetContentRevisionListToPreferencesAsync(accountId, jsonList, serviceUri.ToString(), checkedTime).ConfigureAwait(false);
                if (!isSuccess)
                {
                    Logger.GetInstance(typeof(DefaultContentRevisionManagerV2)).Error("Can not save content revision info in async", nameof(OnLoadContentRevisionListAsync));
                }
                return result;
            }

            /// <summary>
            /// Groups the records by app id and writes three entries per app into the account's
            /// repository, then commits once. Every app gets the same checkedTime. Apps that are
            /// absent from the list keep whatever they had stored before.
            /// </summary>
            private static async Task<bool> SetContentRevisionListToPreferencesAsync(string accountId, List<JsonObject> data, string url, long checkedTime)
            {
                // With a blank account id nothing is written and false comes back, so the caller
                // logs a save error.
                if (string.IsNullOrWhiteSpace(accountId) || data == null)
                {
                    return false;
                }

                var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(GetRepositoryLabel(accountId)).ConfigureAwait(false);
                // Several branches of one app, such as "" and "beta", end up in one JSON array
                // under that app's key.
                var dictionary = new Dictionary<string, JsonArray>();
                foreach (var json in data)
                {
                    var appId = json.ParseString(LocalCacheJsonKeyAppId);
                    if (string.IsNullOrWhiteSpace(appId))
                    {
                        continue;
                    }

                    if (dictionary.ContainsKey(appId))
                    {
                        dictionary[appId].Append(json);
                    }
                    else
                    {
                        dictionary[appId] = JsonFactory.GetInstance().CreateJsonArray().Append(json);
                    }
                }

                foreach (var appId in dictionary.Keys)
                {
                    // The key hashes the account, app and URL together, which is the same rule the
                    // reader checks each loaded object against.
                    var preferenceKey = GetChecksumKey(accountId, appId, url);
                    var preferenceData = dictionary[appId].ToString();
                    // The checksum is computed over the exact string stored as data, so the reader
                    // can recompute it and compare.
                    preferences
                        .Put(preferenceKey + KeySuffixTimestampInMilli, checkedTime)
                        .Put(preferenceKey + KeySuffixData, preferenceData)
                        .Put(preferenceKey + KeySuffixChecksum, GetDataChecksum(preferenceData));
                }

                return await preferences.CommitAsync().ConfigureAwait(false);
            }

            /// <summary>
            /// The proxy starts without an account; one of the OnSetAccount overloads has to run
            /// before any load uses it.
            /// </summary>
            public DefaultContentRevisionManagerV2()
            {
                _accountProxy = new AccountProxy();
            }

            /// <summary>
            /// Builds a record from one server entry and returns null when appId is missing.
            /// Branch, revoked state and licensing all come from the response fields parsed below.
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
                    var info = new ContentRevisionInfo
                    {
                        AppId = appId,
                        AppBranch = ParseAppBranchFromResponse(data),
                        AppParent = ParseAppParentFromResponse(data),
                        AppSize = ParseAppSizeFromResponse(data),
                        AppVersion = ParseAppVersionFromResponse(data),
                        CreatedTimeUtcInMilli = ParseCreatedTimeUtcInMilliFromResponse(data),
                        ExpiryTimeUtcInMilli = ParseExpiryTimeUtcInMilliFromResponse(data),
                        MaxPathLength = ParseAppMaxPathLengthFromResponse(data),
                        MaxSingleFileSize = ParseAppMaxSingleFileSizeFromResponse(data),
                        Platform = ParsePlatformFromResponse(data),
                        Revoked = ParseRevokedFromResponse(data)
                    };
                    // Having an expireTime field at all is what makes an entry a subscription;
                    // otherwise it is treated as a one-time purchase.
                    if (data.HasKey(ResponseJsonKeyExpireTime))
                    {
                        info.ExpiryTimeUtcInMilli = data.ParseLong(ResponseJsonKeyExpireTime);
                        info.Licensing = LicensingType.RecurringSubscriptionUser;
                    }
                    else
                    {
                        info.Licensing = LicensingType.OneTimePurchaseUser;
                    }
                    return info;
                }

                Logger.GetInstance(typeof(DefaultContentRevisionManagerV2)).Error("Can not convert to content revision with content: " + data, nameof(ConvertContentRevisionInfoFromResponse));
                return null;
            }

            /// <summary>
            /// Compares the stored string with each enum value's description. An exact match is
            /// required, and anything else, blank included, maps to Unknown.
            /// </summary>
            private static LicensingType ConvertLicensingFrom(string type)
            {
                if (string.IsNullOrWhiteSpace(type))
                {
                    return LicensingType.Unknown;
                }

                if (LicensingType.OneTimePurchaseUser.GetDescription().Equals(type))
                {
                    return LicensingType.OneTimePurchaseUser;
                }

                if (LicensingType.RecurringSubscriptionUser.GetDescription().Equals(type))
                {
                    return LicensingType.RecurringSubscriptionUser;
                }

                return LicensingType.Unknown;
            }

            /// <summary>
            /// Only the Windows description is recognized, so every other platform string becomes
            /// Unknown.
            /// </summary>
            private static PlatformType ConvertPlatformFrom(string type)
            {
                if (string.IsNullOrWhiteSpace(type))
                {
                    return PlatformType.Unknown;
                }

                if (PlatformType.Windows.GetDescription().Equals(type))
                {
                    return PlatformType.Windows;
                }

                return PlatformType.Unknown;
            }

            /// <summary>
            /// Rebuilds the cache map from one repository, keyed "appId_branch" and holding each
            /// record with the timestamp of its block. If two objects share a key, the one read
            /// later overwrites the earlier one.
            /// </summary>
            private static Dictionary<string, KeyValuePair<long, JsonObject>> DoGetContentRevisionMapFromPreferences(Preferences preferences, string accountId, string url)
            {
                var result = new Dictionary<string, KeyValuePair<long, JsonObject>>();
                if (string.IsNullOrWhiteSpace(accountId))
                {
                    return result;
                }

                var allKeys = preferences.AllKeys();
                foreach (var key in allKeys)
                {
                    // Each stored block is found through its timestamp entry, and the other two
                    // keys are derived from the same prefix.
                    if (string.IsNullOrEmpty(key) || !key.EndsWith(KeySuffixTimestampInMilli))
                    {
                        continue;
                    }

                    // A negative timestamp is clamped to zero here, which makes the loader skip it
                    // later.
                    var lastUpdatedInMilli = preferences.ParseLong(key);
                    if (lastUpdatedInMilli < 0)
                    {
                        lastUpdatedInMilli = 0L;
                    }

                    var prefix = key.Substring(0, key.Length - KeySuffixTimestampInMilli.Length);
                    var expectedChecksum = preferences.ParseString(prefix + KeySuffixChecksum);
                    var dataKey = prefix + KeySuffixData;
                    var data = preferences.ParseString(dataKey);
                    // The checksum mixes in the machine id, so preferences copied from another
                    // machine fail this check and are skipped.
                    var actualChecksum = GetDataChecksum(data);
                    if (!actualChecksum.Equals(expectedChecksum))
                    {
                        Logger.GetInstance(typeof(DefaultContentRevisionManagerV2)).Error("Data " + prefix + " is corrupted. Expected: " + expectedChecksum + ", actual: " + actualChecksum, nameof(DoGetContentRevisionMapFromPreferences));
                        continue;
                    }

                    // A block whose data cannot be parsed as an array is skipped without logging.
                    var jsonArray = JsonFactory.GetInstance().GetJsonArray(data);
                    if (jsonArray == null)
                    {
                        continue;
                    }

                    var size = jsonArray.Size();
                    for (var i = 0; i < size; i++)
                    {
                        var json = jsonArray.ParseJsonObject(i);
                        if (json != null)
                        {
                            var appId = json.ParseString(LocalCacheJsonKeyAppId);
                            var appBranch = json.ParseString(LocalCacheJsonKeyAppBranch, string.Empty);
                            // Recomputing the key from this account, this app id and this URL
                            // keeps only objects that belong to the current endpoint and account.
                            // Blocks written for another service URI fail this comparison.
                            if (dataKey.Equals(GetChecksumKey(accountId, appId, url) + KeySuffixData))
                            {
                                result[appId + "_" + appBranch] = new KeyValuePair<long, JsonObject>(lastUpdatedInMilli, json);
                            }
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// Hex SHA-1 of account id, app id and URL joined by underscores; it is the shared
            /// prefix of an app's three preference entries.
            /// </summary>
            private static string GetChecksumKey(string accountId, string appId, string url)
            {
                return Sha1.GetInstance().GenerateInHex(accountId + "_" + appId + "_" + url);
            }

            /// <summary>
            /// Blocking twin of GetContentRevisionDataFromUriAsync, with the same attempt count,
            /// the same waits and the same early null returns.
            /// </summary>
            private static JsonObject GetContentRevisionDataFromUri(AccountProxy accountProxy, Uri uri, long lastServerCheckTimeInMilli, string nextToken)
            {
                var clientProfile = ClientProfileFactory.GetInstance().GetClientProfile();
                var tags = clientProfile?.GetTags();
                if (tags == null || tags.Count <= 0)
                {
                    Logger.GetInstance(typeof(DefaultContentRevisionManagerV2)).Error("Can not find available client profile tags", nameof(GetContentRevisionDataFromUri));
                    return null;
                }

                var responseData = string.Empty;
                var retryCount = DefaultContentRevisionManagerFactory.DefaultContentRevisionManager.GetConnectionRetryCount();
                var connectionRetryIntervalInSec = DefaultContentRevisionManagerFactory.DefaultContentRevisionManager.GetConnectionRetryIntervalInSec();
                for (var i = retryCount; i >= 0; i--)
                {
                    // A failed check triggers a refresh and uses up an attempt, in the same way as
                    // on the async path.
                    if (!accountProxy.TokenVerifyManually())
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var request = accountProxy.GetServiceRequest(uri);
                    if (request == null)
                    {
                        return null;
                    }

                    var response = request
                        .SetVerb("POST")
                        .SetBody(GetRequestBody(tags, GetDrmFormat(), lastServerCheckTimeInMilli, nextToken))
                        .SetContentType("application/json")
                        .Process();
                    if (response.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        responseData = response.Content;
                    }

                    if (!string.IsNullOrWhiteSpace(responseData))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                return JsonFactory.GetInstance().GetJsonObject(responseData);
            }

            /// <summary>
            /// Blocking way to load the repository, using the same filtering as the async path.
            /// </summary>
            private static Dictionary<string, KeyValuePair<long, JsonObject>> GetContentRevisionMapFromPreferences(string accountId, string url)
            {
                var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(GetRepositoryLabel(accountId));
                return DoGetContentRevisionMapFromPreferences(preferences, accountId, url);
            }

            /// <summary>
            /// Hex SHA-1 of the machine id, an underscore and the data. It ties the cached data to
            /// the machine that wrote it.
            /// </summary>
            private static string GetDataChecksum(string data)
            {
                return Sha1.GetInstance().GenerateInHex(Braribex.Vita.Core.Runtime.Platform.GetMachineId() + "_" + data);
            }

            /// <summary>
            /// Unknown adds no drmVendor field to the request body; each of the two other values
            /// maps to its own vendor string.
            /// </summary>
            internal enum DrmFormat
            {
                Unknown = 0,
                InsideSecureWinV1,
                InsideSecureWinV2,
            }

            /// <summary>
            /// Configuration can override the built-in default, and a blank value falls back to
            /// that default. The value must match an enum name exactly, case included, and anything
            /// unmatched yields InsideSecureWinV2.
            /// </summary>
            internal static DrmFormat GetDrmFormat()
            {
                var defaultDrmFormat = FeatureFactory.Internal.StoreUpdateDrmFormat;
                var definedDrmFormat = Config.GetInstance().Get("BraribexTellemexPlatformStoreUpdateDrmFormat", defaultDrmFormat);
                if (string.IsNullOrWhiteSpace(definedDrmFormat))
                {
                    definedDrmFormat = defaultDrmFormat;
                }

                foreach (DrmFormat format in Enum.GetValues(typeof(DrmFormat)))
                {
                    if (definedDrmFormat.Equals(format.ToString()))
                    {
                        return format;
                    }
                }
                // This is also the result when the default itself matches no enum name.
                return DrmFormat.InsideSecureWinV2;
            }

            /// <summary>
            /// A null account id is hashed as an empty string. Only the first eight hex characters
            /// are kept, so several accounts could in principle share one repository, and the key
            /// check in the reader keeps them apart.
            /// </summary>
            private static string GetRepositoryLabel(string accountId)
            {
                var id = accountId ?? string.Empty;
                return PrefixLabel + Sha1.GetInstance().GenerateInHex(id).Substring(0, 8);
            }

            /// <summary>
            /// Builds the JSON body for one page request. Missing tags give an empty array, and the
            /// page token is added only when it is non-blank.
            /// </summary>
            private static string GetRequestBody(List<string> ecTags, DrmFormat drmFormat, long lastServerCheckTimeInMilli, string nextToken)
            {
                var ecTagArray = JsonFactory.GetInstance().CreateJsonArray();
                if (ecTags != null && ecTags.Count > 0)
                {
                    foreach (var item in ecTags)
                    {
                        ecTagArray.Append(item);
                    }
                }

                // A negative time is sent as zero, which is the same value a full sync sends.
                var lastCheckedTime = lastServerCheckTimeInMilli;
                if (lastCheckedTime < 0)
                {
                    lastCheckedTime = 0L;
                }

                var json = JsonFactory.GetInstance().CreateJsonObject()
                    .Put("ecTags", ecTagArray)
                    .Put("lastCheckedTime", lastCheckedTime);

                switch (drmFormat)
                {
                    case DrmFormat.InsideSecureWinV1:
                        json.Put("drmVendor", "inside_secure_v1");
                        break;
                    case DrmFormat.InsideSecureWinV2:
                        json.Put("drmVendor", "inside_secure_v2");
                        break;
                }

                if (!string.IsNullOrWhiteSpace(nextToken))
                {
                    json.Put("nextPageToken", nextToken);
                }

                return json.ToString();
            }

            /// <summary>
            /// Order of precedence: the configured base URI, then the country-specific "update"
            /// service URI, then the built-in default.
            /// </summary>
            private static Uri GetServiceUriWith(AccountProxy accountProxy)
            {
                var countrySettingManager = CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager();
                var countrySettings = countrySettingManager.GetCountrySettings();
                var uri = Config.GetInstance().Get("BraribexTellemexPlatformStoreUpdateBaseUri", countrySettings?.GetServiceBaseUri("update")?.ToString());
                if (string.IsNullOrWhiteSpace(uri))
                {
                    uri = FeatureFactory.Internal.StoreUpdateBaseUri;
                }
                // TrimEnd removes every trailing slash, so a base with one or more slashes at the
                // end still produces exactly one slash before the path.
                return new Uri(uri.TrimEnd('/') + UpdateUriPath);
            }

            /// <summary>
            /// Blocking twin of OnLoadContentRevisionListAsync: it reads the cache, optionally
            /// pages the server, merges, saves and returns the list.
            /// </summary>
            protected override List<ContentRevisionInfo> OnLoadContentRevisionList(SyncType syncType)
            {
                var result = new List<ContentRevisionInfo>();
                var accountId = _accountProxy.GetId();
                var serviceUri = GetServiceUriWith(_accountProxy);
                if (serviceUri == null)
                {
                    return result;
                }

                // The cache is always read first; UseCache stops right after it.
                var contentRevisionMap = GetContentRevisionMapFromPreferences(accountId, serviceUri.ToString());
                var maxLastUpdatedInMilli = 0L;
                foreach (var revisionKey in contentRevisionMap.Keys)
                {
                    if (string.IsNullOrWhiteSpace(revisionKey))
                    {
                        continue;
                    }

                    var keyPair = contentRevisionMap[revisionKey];
                    var lastUpdatedInMilli = keyPair.Key;
                    var json = keyPair.Value;
                    if (lastUpdatedInMilli <= 0 || json == null)
                    {
                        continue;
                    }

                    // Keeps the smallest positive stored timestamp, as on the async path.
                    if (maxLastUpdatedInMilli <= 0)
                    {
                        if (lastUpdatedInMilli > 0)
                        {
                            maxLastUpdatedInMilli = lastUpdatedInMilli;
                        }
                    }
                    else
                    {
                        maxLastUpdatedInMilli = Math.Min(maxLastUpdatedInMilli, lastUpdatedInMilli);
                    }

                    var keyArray = revisionKey.Split('_');
                    if (keyArray.Length < 2)
                    {
                        Logger.GetInstance(typeof(DefaultContentRevisionManagerV2)).Error("Can not parse content revision key: " + revisionKey, nameof(OnLoadContentRevisionList));
                        continue;
                    }

                    var info = new ContentRevisionInfo
                    {
                        AppId = keyArray[0],
                        AppBranch = keyArray[1],
                        AppParent = json.ParseString(LocalCacheJsonKeyAppParent),
                        AppSize = json.ParseLong(LocalCacheJsonKeyAppSize),
                        AppVersion = json.ParseLong(LocalCacheJsonKeyAppVersion),
                        CreatedTimeUtcInMilli = json.ParseLong(LocalCacheJsonKeyCreatedTimeUtcInMilli),
                        Licensing = ConvertLicensingFrom(json.ParseString(LocalCacheJsonKeyLicensing)),
                        MaxPathLength = json.ParseInt(LocalCacheJsonKeyMaxPathLength),
                        MaxSingleFileSize = json.ParseLong(LocalCacheJsonKeyMaxSingleFileSize),
                        Platform = ConvertPlatformFrom(json.ParseString(LocalCacheJsonKeyPlatform)),
                        Revoked = ParseRevokedFromCache(json)
                    };
                    if (info.Licensing == LicensingType.RecurringSubscriptionUser)
                    {
                        info.ExpiryTimeUtcInMilli = Braribex.Vita.Core.Util.Convert.ToInt64(json.ParseString(LocalCacheJsonKeyExpiryTimeUtcInMilli).DecryptFromHex());
                    }
                    result.Add(info);
                }

                if (syncType == SyncType.UseCache)
                {
                    return result;
                }

                var lastCheckTimestampInMilli = 0L;
                if (syncType == SyncType.FullSync)
                {
                    Logger.GetInstance(typeof(DefaultContentRevisionManagerV2)).Info("Try to full sync content revisions.", nameof(OnLoadContentRevisionList));
                    lastCheckTimestampInMilli = 0L;
                }

                // DiffSync asks only for changes since the oldest stored check time.
                if (syncType == SyncType.DiffSync)
                {
                    lastCheckTimestampInMilli = maxLastUpdatedInMilli;
                }

                string nextToken = null;
                long checkedTime = 0;
                do
                {
                    // A failed first page returns the cache unchanged. A failure on a later page
                    // stops paging and keeps what was merged, so it still gets saved.
                    var json = GetContentRevisionDataFromUri(_accountProxy, serviceUri, lastCheckTimestampInMilli, nextToken);
                    if (json == null)
                    {
                        if (nextToken == null)
                        {
                            return result;
                        }
                        break;
                    }

                    // The checkedTime from the last parsed page becomes the stored timestamp for
                    // every app.
                    checkedTime = json.ParseLong("checkedTime");
                    var jsonInfoArray = json.ParseJsonArray("updateInfos");
                    if (jsonInfoArray == null)
                    {
                        break;
                    }

                    var size = jsonInfoArray.Size();
                    for (var i = 0; i < size; i++)
                    {
                        var jsonInfo = jsonInfoArray.ParseJsonObject(i);
                        if (jsonInfo == null)
                        {
                            continue;
                        }

                        var info = ConvertContentRevisionInfoFromResponse(jsonInfo);
                        if (info == null)
                        {
                            continue;
                        }

                        // Records are replaced by AppId and AppBranch, so each pair ends up with
                        // at most one record.
                        var removeList = new List<ContentRevisionInfo>();
                        foreach (var item in result)
                        {
                            if (item != null && item.AppId.Equals(info.AppId) && item.AppBranch.Equals(info.AppBranch))
                            {
                                removeList.Add(item);
                            }
                        }

                        foreach (var item in removeList)
                        {
                            if (item != null)
                            {
                                result.Remove(item);
                            }
                        }
                        result.Add(info);
                    }
                    nextToken = json.ParseString("nextPageToken");
                } while (!string.IsNullOrWhiteSpace(nextToken));

                // Writes records in the same compact form the cache reader expects.
                var jsonList = new List<JsonObject>();
                foreach (var item in result)
                {
                    var json = JsonFactory.GetInstance().CreateJsonObject().Put(LocalCacheJsonKeyAppId, item.AppId);

                    var appBranch = item.AppBranch;
                    if (!string.IsNullOrWhiteSpace(appBranch))
                    {
                        json.Put(LocalCacheJsonKeyAppBranch, appBranch);
                    }

                    var appParent = item.AppParent;
                    if (!string.IsNullOrWhiteSpace(appParent))
                    {
                        json.Put(LocalCacheJsonKeyAppParent, appParent);
                    }

                    json.Put(LocalCacheJsonKeyAppSize, item.AppSize)
                        .Put(LocalCacheJsonKeyAppVersion, item.AppVersion)
                        .Put(LocalCacheJsonKeyCreatedTimeUtcInMilli, item.CreatedTimeUtcInMilli)
                        .Put(LocalCacheJsonKeyLicensing, item.Licensing.GetDescription())
                        .Put(LocalCacheJsonKeyMaxPathLength, item.MaxPathLength)
                        .Put(LocalCacheJsonKeyMaxSingleFileSize, item.MaxSingleFileSize);

                    if (item.Licensing == LicensingType.RecurringSubscriptionUser)
                    {
                        json.Put(LocalCacheJsonKeyExpiryTimeUtcInMilli, (item.ExpiryTimeUtcInMilli.ToString() ?? string.Empty).EncryptToHex());
                    }
                    json.Put(LocalCacheJsonKeyPlatform, item.Platform.GetDescription());

                    if (item.Revoked)
                    {
                        json.Put(LocalCacheJsonKeyRevoked, item.Revoked);
                    }

                    jsonList.Add(json);
                }

                // Save failures are logged and the merged list is still returned.
                var isSuccess = SetContentRevisionListToPreferences(accountId, jsonList, serviceUri.ToString(), checkedTime);
                if (!isSuccess)
                {
                    Logger.GetInstance(typeof(DefaultContentRevisionManagerV2)).Error("Can not save content revision info", nameof(OnLoadContentRevisionList));
                }
                return result;
            }

            /// <summary>
            /// Binds the proxy to a full account object.
            /// </summary>
            protected override ContentRevisionManagerV2 OnSetAccount(Account account)
            {
                _accountProxy.SetAccount(account);
                return this;
            }

            /// <summary>
            /// Supplies a fallback id and token to the proxy when no account object is available.
            /// </summary>
            protected override ContentRevisionManagerV2 OnSetAccount(string accountId, string accountToken)
            {
                _accountProxy
                    .SetFallbackAccountId(accountId)
                    .SetFallbackAccessToken(accountToken);
                return this;
            }

            /// <summary>
            /// Returns null when the field is absent, which makes the caller reject the entry.
            /// </summary>
            private static string ParseAppIdFromResponse(JsonObject data)
            {
                return data?.ParseString(ResponseJsonKeyAppId);
            }

            /// <summary>
            /// An action beginning with "beta-" marks the beta branch; every other action, or none,
            /// gives the empty branch.
            /// </summary>
            private static string ParseAppBranchFromResponse(JsonObject data)
            {
                if (data == null)
                {
                    return string.Empty;
                }

                var action = data.ParseString(ResponseJsonKeyAction);
                return action != null && action.StartsWith("beta-") ? "beta" : string.Empty;
            }

            /// <summary>
            /// The parent id stays null when absent, and such a value is left out of the cache.
            /// </summary>
            private static string ParseAppParentFromResponse(JsonObject data)
            {
                return data?.ParseString(ResponseJsonKeyParentId);
            }

            /// <summary>
            /// The numeric parsers below fall back to zero only when data itself is null.
            /// </summary>
            private static long ParseAppSizeFromResponse(JsonObject data)
            {
                return data?.ParseLong(ResponseJsonKeyTotalSize) ?? 0L;
            }

            private static int ParseAppMaxPathLengthFromResponse(JsonObject data)
            {
                return data?.ParseInt(ResponseJsonKeyMaxPathLength) ?? 0;
            }

            private static long ParseAppMaxSingleFileSizeFromResponse(JsonObject data)
            {
                return data?.ParseLong(ResponseJsonKeyMaxSingleFileSize) ?? 0L;
            }

            private static long ParseAppVersionFromResponse(JsonObject data)
            {
                return data?.ParseLong(ResponseJsonKeyVersionId) ?? 0L;
            }

            private static long ParseCreatedTimeUtcInMilliFromResponse(JsonObject data)
            {
                return data?.ParseLong(ResponseJsonKeyCreateTime) ?? 0L;
            }

            /// <summary>
            /// Returns zero when the expireTime field is absent, which matches how licensing is
            /// decided in the converter.
            /// </summary>
            private static long ParseExpiryTimeUtcInMilliFromResponse(JsonObject data)
            {
                if (data == null || !data.HasKey(ResponseJsonKeyExpireTime))
                {
                    return 0L;
                }

                return data.ParseLong(ResponseJsonKeyExpireTime);
            }

            /// <summary>
            /// Unknown values, or a null data object, map to PlatformType.Unknown.
            /// </summary>
            private static PlatformType ParsePlatformFromResponse(JsonObject data)
            {
                var osType = data?.ParseString(ResponseJsonKeyOS);
                return ConvertPlatformFrom(osType);
            }

            /// <summary>
            /// Missing key or null object means not revoked; the writer stores the key only for
            /// revoked records.
            /// </summary>
            private static bool ParseRevokedFromCache(JsonObject data)
            {
                if (data == null || !data.HasKey(LocalCacheJsonKeyRevoked))
                {
                    return false;
                }

                return data.ParseBool(LocalCacheJsonKeyRevoked);
            }

            /// <summary>
            /// An action ending in "delete" marks the entry revoked. This check is separate from
            /// the "beta-" prefix test, so an action can set both.
            /// </summary>
            private static bool ParseRevokedFromResponse(JsonObject data)
            {
                if (data == null)
                {
                    return false;
                }

                var action = data.ParseString(ResponseJsonKeyAction);
                if (string.IsNullOrWhiteSpace(action))
                {
                    return false;
                }

                return action.EndsWith("delete");
            }

            /// <summary>
            /// Blocking twin of SetContentRevisionListToPreferencesAsync, with the same grouping by
            /// app id, the same three entries per app and a single commit.
            /// </summary>
            private static bool SetContentRevisionListToPreferences(string accountId, List<JsonObject> data, string url, long checkedTime)
            {
                if (string.IsNullOrWhiteSpace(accountId) || data == null)
                {
                    return false;
                }

                var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(GetRepositoryLabel(accountId));
                var dictionary = new Dictionary<string, JsonArray>();
                foreach (var json in data)
                {
                    var appId = json.ParseString(LocalCacheJsonKeyAppId);
                    if (string.IsNullOrWhiteSpace(appId))
                    {
                        continue;
                    }

                    if (dictionary.ContainsKey(appId))
                    {
                        dictionary[appId].Append(json);
                    }
                    else
                    {
                        dictionary[appId] = JsonFactory.GetInstance().CreateJsonArray().Append(json);
                    }
                }

                foreach (var appId in dictionary.Keys)
                {
                    var preferenceKey = GetChecksumKey(accountId, appId, url);
                    var preferenceData = dictionary[appId].ToString();
                    // The timestamp, data and checksum share one hashed prefix, so the reader can
                    // find all three from the timestamp key.
                    preferences
                        .Put(preferenceKey + KeySuffixTimestampInMilli, checkedTime)
                        .Put(preferenceKey + KeySuffixData, preferenceData)
                        .Put(preferenceKey + KeySuffixChecksum, GetDataChecksum(preferenceData));
                }

                // The commit result is returned, and the caller only logs it when it is false.
                return preferences.Commit();
            }
        }
    }
}
