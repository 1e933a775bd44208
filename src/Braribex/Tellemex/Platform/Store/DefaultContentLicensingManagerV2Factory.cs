/*
 * Keeps the list of apps an account holds, drawn from a release service and a beta service, and
 * hides or unhides an app through the release service. Each list is first read from a local
 * preference cache that is keyed by a hash of the account id and the service URL and guarded by a
 * checksum. Unless the caller asks for cache only, the service is then queried with retries, and a
 * usable answer replaces both the returned list and the cached copy. The combined list holds
 * release items first and beta items after them. Every operation comes in a blocking form and an
 * async form, and both forms share the same cache layout and helpers; the factory sets the account
 * on each new manager before handing it out.
 */
using System;
using System.Collections.Generic;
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
using Braribex.Tellemex.Platform.Store;
using Braribex.Tellemex.Platform.Util;
using Convert = Braribex.Vita.Core.Util.Convert;

// ReSharper disable once CheckNamespace
namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Creates the default manager and gives it whichever account form the base factory holds.
    /// </summary>
    internal class DefaultContentLicensingManagerV2Factory : ContentLicensingManagerV2Factory
    {
        /// <summary>
        /// Passes an id and token pair to the base; OnGetContentLicensingManager uses them when no
        /// Account object is held.
        /// </summary>
        public DefaultContentLicensingManagerV2Factory(string accountId, string accountToken) : base(accountId, accountToken)
        {
        }

        /// <summary>
        /// Passes a full Account to the base; when it is non-null, OnGetContentLicensingManager
        /// prefers it over the id and token.
        /// </summary>
        public DefaultContentLicensingManagerV2Factory(Account accountIdentity) : base(accountIdentity)
        {
        }

        /// <summary>
        /// A new manager, with its own account proxy, is made on every call.
        /// </summary>
        protected override ContentLicensingManagerV2 OnGetContentLicensingManager()
        {
            var instance = new DefaultContentLicensingManagerV2();
            // An Account object takes precedence over the id and token. Both SetAccount forms
            // return the manager itself, so the configured instance is what comes back.
            return AccountIdentity != null ? instance.SetAccount(AccountIdentity) : instance.SetAccount(AccountId, AccountToken);
        }

        /// <summary>
        /// Uses two sources: the userapps release list, which also serves hide and unhide, and the
        /// cms beta list. Both sources go through one shared account proxy and one preference
        /// store.
        /// </summary>
        public class DefaultContentLicensingManagerV2 : ContentLicensingManagerV2
        {
            /// <summary>
            /// Appended to the cms base URI to fetch the beta list; that response is a JSON object
            /// holding an "apps" array.
            /// </summary>
            private const string CmsUserUriPath = "/api/cms-user/v1/user/apps";

            /// <summary>
            /// These three suffixes are added to the hashed cache key to name the entries of one
            /// cached list: its checksum, its serialized JSON array, and the time of the fetch that
            /// wrote it.
            /// </summary>
            private const string KeySuffixChecksum = "_ckm";

            private const string KeySuffixData = "_data";

            private const string KeySuffixTimestampInMilli = "_tms";

            /// <summary>
            /// The preference store loaded for every cache read and write. Beta and release lists
            /// share it and are told apart only by their hashed keys.
            /// </summary>
            private const string Label = "content_licensing2";

            /// <summary>
            /// Field names inside each cached JSON object. appBranch is written only for beta
            /// items; isHidden, appParent, expiryTime and ownershipEndTime are written only for
            /// release items.
            /// </summary>
            private const string LocalCacheJsonKeyAppBranch = "appBranch";

            private const string LocalCacheJsonKeyAppId = "appId";

            private const string LocalCacheJsonKeyAppParent = "appParent";

            private const string LocalCacheJsonKeyCreatedTime = "createdTime";

            private const string LocalCacheJsonKeyExpiryTime = "expiryTime";

            private const string LocalCacheJsonKeyIsHidden = "isHidden";

            private const string LocalCacheJsonKeyLicensing = "licensing";

            private const string LocalCacheJsonKeyOwnershipEndTime = "ownershipEndTime";

            /// <summary>
            /// Field names in each element of the beta "apps" array; update_time is cached and
            /// reported as the created time.
            /// </summary>
            private const string ResponseJsonKeyBetaAppId = "app_id";

            private const string ResponseJsonKeyBetaUpdateTime = "update_time";

            /// <summary>
            /// Field names in each element of the release response array. Whether isHidden,
            /// expireDate and parentId are present decides which optional fields are filled and
            /// cached.
            /// </summary>
            private const string ResponseJsonKeyReleaseAppId = "appId";

            private const string ResponseJsonKeyReleaseCreatedDate = "createdDate";

            private const string ResponseJsonKeyReleaseExpireDate = "expireDate";

            private const string ResponseJsonKeyReleaseIsHidden = "isHidden";

            private const string ResponseJsonKeyReleaseOwnershipEndDate = "ownershipEndDate";

            private const string ResponseJsonKeyReleaseParentId = "parentId";

            /// <summary>
            /// Path and fixed query for the release list, whose response is a bare JSON array.
            /// </summary>
            private const string UserAppsGetAppIdListUriPath = "/api/userapps/v1/u/appidlist?dlcOption=1&includeExpired=true&includeGroup=true";

            /// <summary>
            /// Paths for hiding and unhiding one app; string.Format puts the app id in place of
            /// {0}.
            /// </summary>
            private const string UserAppsHideAppIdUriPathTemplate = "/api/userapps/v1/app/{0}/hide";

            private const string UserAppsUnhideAppIdUriPathTemplate = "/api/userapps/v1/app/{0}/unhide";

            /// <summary>
            /// Holds the account and builds authorized requests. It is created in the constructor,
            /// filled by the OnSetAccount overloads, and used by every instance method.
            /// </summary>
            private readonly AccountProxy _accountProxy;

            /// <summary>
            /// Loads the country settings through the account proxy and derives the beta URI from
            /// them; the order in which sources are tried is set in DoGetBetaContentServiceUriWith.
            /// </summary>
            private static async Task<Uri> GetBetaContentServiceUriWithAsync(AccountProxy accountProxy)
            {
                var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy)
                    .GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false);
                return DoGetBetaContentServiceUriWith(countrySettings);
            }

            /// <summary>
            /// Uses the cms retry settings and parses the raw body as a JSON object. The caller
            /// treats a null result as "no fresh data".
            /// </summary>
            private static async Task<JsonObject> GetContentLicensingDataFromBetaUriAsync(AccountProxy accountProxy, Uri uri)
            {
                var factory = JsonFactory.GetInstance();
                var content = await GetContentLicensingDataFromUriAsync(accountProxy, uri, GetCmsUserConnectionRetryCount(), GetCmsUserConnectionRetryIntervalInSec()).ConfigureAwait(false);
                return factory.GetJsonObject(content);
            }

            /// <summary>
            /// Works like the beta fetch but uses the userapps retry settings and parses the body
            /// as a JSON array.
            /// </summary>
            private static async Task<JsonArray> GetContentLicensingDataFromReleaseUriAsync(AccountProxy accountProxy, Uri uri)
            {
                var factory = JsonFactory.GetInstance();
                var content = await GetContentLicensingDataFromUriAsync(accountProxy, uri, GetUserAppsConnectionRetryCount(), GetUserAppsConnectionRetryIntervalInSec()).ConfigureAwait(false);
                return factory.GetJsonArray(content);
            }

            /// <summary>
            /// Makes up to retryCount + 1 attempts: with retryCount 2 the loop runs for 2, 1 and 0.
            /// Returns null for a negative setting or when no request can be built. Returns the
            /// first non-blank Ok body, and otherwise whatever blank string is left after the last
            /// attempt.
            /// </summary>
            private static async Task<string> GetContentLicensingDataFromUriAsync(AccountProxy accountProxy, Uri uri, int retryCount, int retryIntervalInSec)
            {
                if (retryCount < 0 || retryIntervalInSec < 0)
                {
                    return null;
                }

                // Starts empty, so a run in which no attempt succeeds returns a blank string
                // instead of null.
                var content = string.Empty;
                for (var retry = retryCount; retry >= 0; retry--)
                {
                    // The token is checked before each attempt, not once per call, so a token that
                    // expires between retries is caught.
                    var verified = await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false);
                    if (!verified)
                    {
                        accountProxy.RequestTokenRefresh();
                        // SpinUntil with a condition that never becomes true waits the full
                        // interval on the current thread; the loop then moves on without sending a
                        // request for this attempt.
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        // A null request ends all retries at once, because the retries cover only
                        // token and response failures.
                        return null;
                    }
                    var serviceResponse = await serviceRequest.ProcessAsync().ConfigureAwait(false);
                    // A non-Ok status leaves content unchanged, so an error body never becomes the
                    // result.
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = serviceResponse.Content;
                    }

                    // An Ok status with blank content also counts as failure and is retried.
                    if (!string.IsNullOrWhiteSpace(content))
                        break;

                    // This wait also runs after the final attempt, so a run that fails completely
                    // ends with one more interval.
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                }

                return content;
            }

            /// <summary>
            /// Loads the shared store asynchronously and passes it to the same parser the blocking
            /// path uses.
            /// </summary>
            private static async Task<Dictionary<string, KeyValuePair<long, JsonObject>>> GetContentLicensingMapFromPreferencesAsync(string accountId, string url)
            {
                var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false);
                return DoGetContentLicensingMapFromPreferences(preferences, accountId, url);
            }

            /// <summary>
            /// Yields null for a blank app id, and OnSetContentVisibilityAsync turns that into
            /// false without sending a request.
            /// </summary>
            private static async Task<Uri> GetContentVisibilityServiceUriWithAsync(AccountProxy accountProxy, string appId, Visibility visibility)
            {
                var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy)
                    .GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false);
                return DoGetAppVisibilityServiceUriWith(countrySettings, appId, visibility);
            }

            private static async Task<Uri> GetReleaseContentServiceUriWithAsync(AccountProxy accountProxy)
            {
                var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy)
                    .GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false);
                return DoGetReleaseContentServiceUriWith(countrySettings);
            }

            /// <summary>
            /// Builds the beta list in two stages. First it reads the cache, which is what UseCache
            /// returns and what any failed refresh falls back to. Then, for other sync types, it
            /// reads the service, whose list replaces the cached one in both the result and the
            /// store.
            /// </summary>
            private async Task<List<ContentLicensingInfo>> LoadBetaContentLicensingListAsync(SyncType syncType)
            {
                var result = new List<ContentLicensingInfo>();

                var accountId = _accountProxy.GetId();
                var serviceUri = await GetBetaContentServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
                // A null URI yields an empty list without touching the cache.
                if (serviceUri == null)
                {
                    return result;
                }

                // The cache key hashes the service URL. If the configured base URI changes,
                // earlier cached data is no longer found and this first stage yields nothing.
                var localInfoMap = await GetContentLicensingMapFromPreferencesAsync(accountId, serviceUri.ToString()).ConfigureAwait(false);
                foreach (var appId in localInfoMap.Keys)
                {
                    if (string.IsNullOrWhiteSpace(appId))
                        continue;

                    // Every entry carries the same stored checked time.
                    // DoGetContentLicensingMapFromPreferences clamps a negative time to 0, and
                    // this check then skips every entry, so such a cache is ignored as a whole.
                    var localCheckedTime = localInfoMap[appId].Key;
                    var item = localInfoMap[appId].Value;
                    if (!(localCheckedTime > 0 && item != null))
                        continue;

                    var contentLicensingInfo = new ContentLicensingInfo
                    {
                        AppId = appId,
                        CreatedTimeUtcInMilli = item.ParseLong(LocalCacheJsonKeyCreatedTime),
                        Licensing = ConvertFrom(item.ParseString(LocalCacheJsonKeyLicensing))
                    };
                    // A blank cached branch leaves AppBranch at the default of
                    // ContentLicensingInfo.
                    var localInfoAppBranch = item.ParseString(LocalCacheJsonKeyAppBranch);
                    if (!string.IsNullOrWhiteSpace(localInfoAppBranch))
                    {
                        contentLicensingInfo.AppBranch = localInfoAppBranch;
                    }

                    // Expiry fields are read only for subscriptions, and ownership end is never
                    // earlier than expiry: a cached expiry of 2000 and an ownership end of 1500
                    // give 2000.
                    if (contentLicensingInfo.Licensing ==
                        LicensingType.RecurringSubscriptionUser)
                    {
                        contentLicensingInfo.ExpiryTimeUtcInMilli = item.ParseLong(LocalCacheJsonKeyExpiryTime);
                        contentLicensingInfo.OwnershipEndTimeUtcInMilli = Math.Max(item.ParseLong(LocalCacheJsonKeyOwnershipEndTime),
                            contentLicensingInfo.ExpiryTimeUtcInMilli);
                    }

                    result.Add(contentLicensingInfo);
                }

                // UseCache stops here with cached data only and writes nothing.
                if (syncType == SyncType.UseCache)
                {
                    return result;
                }

                // From here on, a null object, or one without an "apps" array, keeps the cached
                // result and leaves the store untouched.
                var serviceResponseJsonObject = await GetContentLicensingDataFromBetaUriAsync(_accountProxy, serviceUri).ConfigureAwait(false);
                if (serviceResponseJsonObject == null)
                {
                    return result;
                }

                var contentLicensingArray = serviceResponseJsonObject.ParseJsonArray("apps");
                if (contentLicensingArray == null)
                {
                    return result;
                }

                // A usable response replaces the cached result completely, even when the array is
                // empty. Apps the service no longer lists therefore drop out of both the result
                // and the cache.
                result = new List<ContentLicensingInfo>();
                // Recorded as the list's checked time; a later cache read needs it to be above 0.
                var checkedTime = Convert.ToTimestampInMilli(DateTime.UtcNow);
                var newJsonList = new List<JsonObject>();
                var arraySize = contentLicensingArray.Size();
                for (var i = 0; i < arraySize; i++)
                {
                    var newJsonObject = contentLicensingArray.ParseJsonObject(i);
                    if (newJsonObject == null)
                        continue;

                    var appId = newJsonObject.ParseString(ResponseJsonKeyBetaAppId);
                    if (string.IsNullOrWhiteSpace(appId))
                        continue;

                    var createdTime = newJsonObject.ParseLong(ResponseJsonKeyBetaUpdateTime);
                    // Entries with a negative time are left out of both the result and the new
                    // cache.
                    if (createdTime < 0)
                        continue;

                    // Every fresh beta entry gets the branch "beta" and BetaTestingUser licensing.
                    // The same values go into its cache object, so a later cache read rebuilds
                    // them through ConvertFrom.
                    var contentLicensingInfo = new ContentLicensingInfo
                    {
                        AppId = appId,
                        AppBranch = "beta",
                        CreatedTimeUtcInMilli = createdTime
                    };
                    var newJsonObjectForCache = JsonFactory.GetInstance().CreateJsonObject().Put(LocalCacheJsonKeyAppId, contentLicensingInfo.AppId)
                        .Put(LocalCacheJsonKeyAppBranch, contentLicensingInfo.AppBranch).Put(LocalCacheJsonKeyCreatedTime, contentLicensingInfo.CreatedTimeUtcInMilli);

                    contentLicensingInfo.Licensing = LicensingType.BetaTestingUser;
                    newJsonObjectForCache.Put(LocalCacheJsonKeyLicensing,
                        LicensingType.BetaTestingUser.GetDescription());

                    result.Add(contentLicensingInfo);

                    newJsonList.Add(newJsonObjectForCache);
                }

                // A failed write is only logged; the fresh list is still returned, and the older
                // cache stays until the next successful write.
                var operationResult = await SetContentLicensingListToPreferencesAsync(accountId, newJsonList, serviceUri.ToString(), checkedTime).ConfigureAwait(false);
                if (!operationResult)
                {
                    Logger.GetInstance(typeof(DefaultContentLicensingManagerV2)).Error("Can not save beta content licensing info in async", "LoadBetaContentLicensingListAsync");
                }

                return result;
            }

            /// <summary>
            /// Follows the same two-stage flow as the beta loader, but against the userapps list,
            /// and the licensing type is inferred from each element's fields.
            /// </summary>
            private async Task<List<ContentLicensingInfo>> LoadReleaseContentLicensingListAsync(SyncType syncType)
            {
                var result = new List<ContentLicensingInfo>();

                var accountId = _accountProxy.GetId();
                var serviceUri = await GetReleaseContentServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
                if (serviceUri == null)
                {
                    return result;
                }

                var localInfoMap = await GetContentLicensingMapFromPreferencesAsync(accountId, serviceUri.ToString()).ConfigureAwait(false);
                foreach (var appId in localInfoMap.Keys)
                {
                    if (string.IsNullOrWhiteSpace(appId))
                        continue;

                    var localCheckedTime = localInfoMap[appId].Key;
                    var item = localInfoMap[appId].Value;
                    if (!(localCheckedTime > 0 && item != null))
                        continue;

                    // appParent is parsed even when the cached object lacks it, because release
                    // cache objects carry it only when the response had parentId.
                    var contentLicensingInfo = new ContentLicensingInfo
                    {
                        AppId = appId,
                        AppParent = item.ParseString(LocalCacheJsonKeyAppParent),
                        CreatedTimeUtcInMilli = item.ParseLong(LocalCacheJsonKeyCreatedTime),
                        Licensing = ConvertFrom(item.ParseString(LocalCacheJsonKeyLicensing))
                    };

                    // IsHidden is set only when the key exists, so entries cached without it keep
                    // the default.
                    if (item.HasKey(LocalCacheJsonKeyIsHidden))
                    {
                        contentLicensingInfo.IsHidden = item.ParseBool(LocalCacheJsonKeyIsHidden);
                    }

                    // Only entries whose cached licensing decodes to a subscription get expiry
                    // fields; Unknown and one-time entries do not.
                    if (contentLicensingInfo.Licensing ==
                        LicensingType.RecurringSubscriptionUser)
                    {
                        contentLicensingInfo.ExpiryTimeUtcInMilli = item.ParseLong(LocalCacheJsonKeyExpiryTime);
                        contentLicensingInfo.OwnershipEndTimeUtcInMilli = Math.Max(item.ParseLong(LocalCacheJsonKeyOwnershipEndTime),
                            contentLicensingInfo.ExpiryTimeUtcInMilli);
                    }

                    result.Add(contentLicensingInfo);
                }

                // With UseCache no request is made and the store is left as it was.
                if (syncType == SyncType.UseCache)
                {
                    return result;
                }

                // A null array keeps the cached result. Unlike the beta path there is no wrapper
                // object to check.
                var serviceResponseJsonArray = await GetContentLicensingDataFromReleaseUriAsync(_accountProxy, serviceUri).ConfigureAwait(false);
                if (serviceResponseJsonArray == null)
                {
                    return result;
                }

                // As in the beta loader, a usable response replaces the cached result even when it
                // is empty.
                result = new List<ContentLicensingInfo>();
                var checkedTime = Convert.ToTimestampInMilli(DateTime.UtcNow);
                var newJsonList = new List<JsonObject>();
                var arraySize = serviceResponseJsonArray.Size();
                for (var i = 0; i < arraySize; i++)
                {
                    var newJsonObject = serviceResponseJsonArray.ParseJsonObject(i);
                    if (newJsonObject == null)
                        continue;

                    var appId = newJsonObject.ParseString(ResponseJsonKeyReleaseAppId);
                    if (string.IsNullOrWhiteSpace(appId))
                        continue;

                    var createdDate = newJsonObject.ParseLong(ResponseJsonKeyReleaseCreatedDate);
                    // Elements with a negative created date are dropped from both the result and
                    // the new cache.
                    if (createdDate < 0)
                        continue;

                    var contentLicensingInfo = new ContentLicensingInfo
                    {
                        AppId = appId,
                        CreatedTimeUtcInMilli = createdDate
                    };
                    var newJsonObjectForCache = JsonFactory.GetInstance().CreateJsonObject().Put(LocalCacheJsonKeyAppId, contentLicensingInfo.AppId)
                        .Put(LocalCacheJsonKeyCreatedTime, contentLicensingInfo.CreatedTimeUtcInMilli);

                    // isHidden is copied only when present, so the cache holds the same optional
                    // keys as the response.
                    if (newJsonObject.HasKey(ResponseJsonKeyReleaseIsHidden))
                    {
                        contentLicensingInfo.IsHidden = newJsonObject.ParseBool(ResponseJsonKeyReleaseIsHidden);
                        newJsonObjectForCache.Put(LocalCacheJsonKeyIsHidden, contentLicensingInfo.IsHidden);
                    }

                    // The presence of expireDate alone marks a recurring subscription; without it
                    // the app is treated as a one-time purchase. Ownership end becomes the larger
                    // of ownershipEndDate and expireDate, so 5000 and 7000 give 7000.
                    if (newJsonObject.HasKey(ResponseJsonKeyReleaseExpireDate))
                    {
                        contentLicensingInfo.ExpiryTimeUtcInMilli = newJsonObject.ParseLong(ResponseJsonKeyReleaseExpireDate);
                        contentLicensingInfo.OwnershipEndTimeUtcInMilli = Math.Max(newJsonObject.ParseLong(ResponseJsonKeyReleaseOwnershipEndDate),
                            contentLicensingInfo.ExpiryTimeUtcInMilli);

                        contentLicensingInfo.Licensing = LicensingType.RecurringSubscriptionUser;
                        newJsonObjectForCache.Put(LocalCacheJsonKeyExpiryTime, contentLicensingInfo.ExpiryTimeUtcInMilli)
                            .Put(LocalCacheJsonKeyOwnershipEndTime, contentLicensingInfo.OwnershipEndTimeUtcInMilli)
                            .Put(LocalCacheJsonKeyLicensing, LicensingType.RecurringSubscriptionUser.GetDescription());
                    }
                    else
                    {
                        contentLicensingInfo.Licensing = LicensingType.OneTimePurchaseUser;
                        newJsonObjectForCache.Put(LocalCacheJsonKeyLicensing, LicensingType.OneTimePurchaseUser.GetDescription());
                    }

                    // parentId is cached only when present; the cache read parses appParent
                    // whether or not it was stored.
                    if (newJsonObject.HasKey(ResponseJsonKeyReleaseParentId))
                    {
                        contentLicensingInfo.AppParent = newJsonObject.ParseString(ResponseJsonKeyReleaseParentId);
                        newJsonObjectForCache.Put(LocalCacheJsonKeyAppParent, contentLicensingInfo.AppParent);
                    }

                    result.Add(contentLicensingInfo);

                    newJsonList.Add(newJsonObjectForCache);
                }

                // Written under the userapps URL key, separate from the beta list under the cms
                // URL key.
                var operationResult = await SetContentLicensingListToPreferencesAsync(accountId, newJsonList, serviceUri.ToString(), checkedTime).ConfigureAwait(false);
                if (!operationResult)
                {
                    Logger.GetInstance(typeof(DefaultContentLicensingManagerV2)).Error("Can not save release content licensing info in async", "LoadReleaseContentLicensingListAsync");
                }

                return result;
            }

            /// <summary>
            /// Release items come first and beta items are appended to that same list. Each half
            /// falls back to its own cache, so a failure in one service does not empty the other
            /// half.
            /// </summary>
            protected override async Task<List<ContentLicensingInfo>> OnLoadContentLicensingListAsync(SyncType syncType)
            {
                var result = await LoadReleaseContentLicensingListAsync(syncType).ConfigureAwait(false);
                var betaResult = await LoadBetaContentLicensingListAsync(syncType).ConfigureAwait(false);
                result.AddRange(betaResult);
                return result;
            }

            /// <summary>
            /// A blank app id or a null URI gives false before any network call; otherwise the
            /// userapps retry settings govern the POST.
            /// </summary>
            protected override async Task<bool> OnSetContentVisibilityAsync(string appId, Visibility visibility)
            {
                var serviceUri = await GetContentVisibilityServiceUriWithAsync(_accountProxy, appId, visibility).ConfigureAwait(false);
                if (serviceUri == null)
                {
                    return false;
                }

                return await SetContentVisibilityToUriAsync(_accountProxy, serviceUri, GetUserAppsConnectionRetryCount(), GetUserAppsConnectionRetryIntervalInSec()).ConfigureAwait(false);
            }

            /// <summary>
            /// Returns false for a blank account id or a null list; otherwise true only when
            /// CommitAsync reports that the store was committed.
            /// </summary>
            private static async Task<bool> SetContentLicensingListToPreferencesAsync(string accountId, List<JsonObject> data, string url, long checkedTime)
            {
                if (string.IsNullOrWhiteSpace(accountId) || data == null)
                {
                    return false;
                }

                var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false);
                var modifiedPreferences = DoSetContentLicensingListToPreferences(preferences, data, accountId, url, checkedTime);
                if (modifiedPreferences == null)
                {
                    return false;
                }

                return await modifiedPreferences.CommitAsync().ConfigureAwait(false);
            }

            /// <summary>
            /// Each attempt sends a POST with an empty JSON body, and the first Ok returns true. It
            /// makes up to retryCount + 1 attempts, as the fetch loop does; a negative setting or a
            /// null request returns false at once.
            /// </summary>
            private static async Task<bool> SetContentVisibilityToUriAsync(AccountProxy accountProxy, Uri uri, int retryCount, int retryIntervalInSec)
            {
                if (retryCount < 0 || retryIntervalInSec < 0)
                {
                    return false;
                }

                var content = string.Empty;
                for (var retry = retryCount; retry >= 0; retry--)
                {
                    var verified = await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false);
                    if (!verified)
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        return false;
                    }
                    // Verb, headers and body are set on every new request object, because
                    // GetServiceRequest is called again for each attempt.
                    var serviceResponse = await serviceRequest.SetVerb("POST")
                        .SetAccept("application/json").SetBody("")
                        .SetContentType("application/json").ProcessAsync().ConfigureAwait(false);
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        return true;
                    }

                    // Keeps the body of the latest non-Ok response for the warning below. Attempts
                    // lost to the token check do not change it, so if every attempt failed that
                    // check, nothing is logged.
                    content = serviceResponse.Content;
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                }

                if (!string.IsNullOrWhiteSpace(content))
                {
                    Logger.GetInstance(typeof(DefaultContentLicensingManagerV2)).Warn("Unexpected result on setting visibility in async: " + content, "SetContentVisibilityToUriAsync");
                }

                return false;
            }

            /// <summary>
            /// Each manager owns one AccountProxy; the account is supplied afterwards through
            /// OnSetAccount.
            /// </summary>
            public DefaultContentLicensingManagerV2()
            {
                _accountProxy = new AccountProxy();
            }

            /// <summary>
            /// Turns a cached description back into a LicensingType by exact, case-sensitive
            /// equality with each type's GetDescription. Blank or unmatched text gives Unknown.
            /// </summary>
            private static LicensingType ConvertFrom(string type)
            {
                if (string.IsNullOrWhiteSpace(type))
                {
                    return LicensingType.Unknown;
                }

                if (LicensingType.OneTimePurchaseUser.GetDescription().Equals(type))
                {
                    return LicensingType.OneTimePurchaseUser;
                }

                if (LicensingType.BetaTestingUser.GetDescription().Equals(type))
                {
                    return LicensingType.BetaTestingUser;
                }

                return LicensingType.RecurringSubscriptionUser.GetDescription().Equals(type)
                    ? LicensingType.RecurringSubscriptionUser
                    : LicensingType.Unknown;
            }

            /// <summary>
            /// Base URI precedence: a configured value under the userapps key, with the country
            /// settings' userapps URI passed as that lookup's default, and if that is blank too,
            /// the built-in StoreUserAppsBaseUri.
            /// </summary>
            private static Uri DoGetAppVisibilityServiceUriWith(CountrySettingManager.CountrySettings countrySettings, string appId, Visibility visibility)
            {
                if (string.IsNullOrWhiteSpace(appId))
                {
                    return null;
                }

                var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreUserAppsBaseUri", countrySettings?.GetServiceBaseUri("userapps")?.ToString());
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = FeatureFactory.Internal.StoreUserAppsBaseUri;
                }

                // Visible selects unhide; every other Visibility value hides.
                var pathTemplate = UserAppsHideAppIdUriPathTemplate;
                if (Visibility.Visible == visibility)
                {
                    pathTemplate = UserAppsUnhideAppIdUriPathTemplate;
                }

                // Trailing slashes on the base are removed so the path, which starts with one, is
                // not doubled. string.Format then fills {0}, so app id x gives .../app/x/hide.
                return new Uri(string.Format(baseUri.TrimEnd('/') + pathTemplate, appId));
            }

            /// <summary>
            /// Uses the same precedence as the userapps URI, but with the cms config key and
            /// service name, then the built-in cms base.
            /// </summary>
            private static Uri DoGetBetaContentServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
            {
                var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreCmsUserBaseUri", countrySettings?.GetServiceBaseUri("cms")?.ToString());
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = FeatureFactory.Internal.StoreCmsUserBaseUri;
                }

                return new Uri(baseUri.TrimEnd('/') + CmsUserUriPath);
            }

            /// <summary>
            /// Reads the cached list for one account and service URL into a map from app id to the
            /// pair of checked time and cached object. Returns an empty map for a blank account id,
            /// a null store, stored data that is not a JSON array, or a checksum mismatch.
            /// </summary>
            private static Dictionary<string, KeyValuePair<long, JsonObject>> DoGetContentLicensingMapFromPreferences(Preferences preferences, string accountId, string url)
            {
                var result = new Dictionary<string, KeyValuePair<long, JsonObject>>();
                if (string.IsNullOrWhiteSpace(accountId) || null == preferences)
                {
                    return result;
                }

                // The three entries are named key + _tms, key + _data and key + _ckm, matching
                // what DoSetContentLicensingListToPreferences writes.
                var key = GetChecksumKey(accountId, url);
                var localCheckedTime = preferences.ParseLong(key + KeySuffixTimestampInMilli);
                // A negative stored time is clamped to 0, which the loaders then treat as
                // unusable.
                if (localCheckedTime < 0)
                {
                    localCheckedTime = 0;
                }

                var localData = preferences.ParseString(key + KeySuffixData);
                // If the data entry is missing or is not a JSON array, the method returns before
                // the checksum is looked at.
                var localInfoArray = JsonFactory.GetInstance().GetJsonArray(localData);
                if (localInfoArray == null)
                {
                    return result;
                }

                var localChecksum = preferences.ParseString(key + KeySuffixChecksum);
                // The checksum is recomputed over the exact stored string. Any change to that
                // text, or a Platform.GetMachineId value different from the one at write time,
                // makes the comparison fail, and the whole list is discarded after logging.
                var checksum = GetDataChecksum(localData);
                if (!checksum.Equals(localChecksum))
                {
                    Logger.GetInstance(typeof(DefaultContentLicensingManagerV2)).Error("Data " + key + " is corrupted. Expected: " + localChecksum + ", actual: " + checksum, "DoGetContentLicensingMapFromPreferences");
                    return result;
                }

                var arraySize = localInfoArray.Size();
                for (var i = 0; i < arraySize; i++)
                {
                    var localInfo = localInfoArray.ParseJsonObject(i);
                    if (localInfo == null)
                        continue;

                    var appId = localInfo.ParseString(LocalCacheJsonKeyAppId);
                    if (string.IsNullOrWhiteSpace(appId))
                        continue;

                    // Because entries are indexed by app id, a duplicate app id keeps the later
                    // array element.
                    result[appId] = new KeyValuePair<long, JsonObject>(localCheckedTime, localInfo);
                }

                return result;
            }

            private static Uri DoGetReleaseContentServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
            {
                var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreUserAppsBaseUri", countrySettings?.GetServiceBaseUri("userapps")?.ToString());
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = FeatureFactory.Internal.StoreUserAppsBaseUri;
                }

                return new Uri(baseUri.TrimEnd('/') + UserAppsGetAppIdListUriPath);
            }

            /// <summary>
            /// Serializes the list and puts all three entries on the given store without
            /// committing; the caller commits. Null elements are skipped.
            /// </summary>
            private static Preferences DoSetContentLicensingListToPreferences(Preferences preferences, List<JsonObject> data, string accountId, string url, long checkedTime)
            {
                if (data == null)
                {
                    return preferences;
                }

                var localInfoArray = JsonFactory.GetInstance().CreateJsonArray();
                foreach (var localInfo in data)
                {
                    if (localInfo == null)
                        continue;

                    localInfoArray.Append(localInfo);
                }

                var key = GetChecksumKey(accountId, url);
                // The checksum is computed from this same string, so a later read, which hashes
                // the stored text, gets a match.
                var localData = localInfoArray.ToString();
                // All three entries go into the same store before the commit, which keeps data,
                // checksum and time together.
                preferences.Put(key + KeySuffixTimestampInMilli, checkedTime)
                    .Put(key + KeySuffixData, localData)
                    .Put(key + KeySuffixChecksum, GetDataChecksum(localData));

                return preferences;
            }

            /// <summary>
            /// Blocking twin of GetBetaContentServiceUriWithAsync that reads the country settings
            /// synchronously.
            /// </summary>
            private static Uri GetBetaContentServiceUriWith(AccountProxy accountProxy)
            {
                var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings();
                return DoGetBetaContentServiceUriWith(countrySettings);
            }

            /// <summary>
            /// Hex SHA-1 of accountId, "_" and the URL, so cached lists are kept apart by account
            /// and by service URL, and the raw values do not appear in key names.
            /// </summary>
            private static string GetChecksumKey(string accountId, string url)
            {
                return Sha1.GetInstance().GenerateInHex(accountId + "_" + url);
            }

            /// <summary>
            /// Config may override the built-in retry count. A negative value, or one above ten
            /// times the default, is replaced by the default: with a default of 3, 25 is kept and
            /// 31 becomes 3. With a default of 0, every positive setting falls back to 0.
            /// </summary>
            private static int GetCmsUserConnectionRetryCount()
            {
                var defaultRetryCount = FeatureFactory.Internal.StoreCmsUserConnectionRetryCount;
                var retryCount = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreCmsUserConnectionRetryCount", defaultRetryCount);
                if (retryCount < 0 || retryCount > defaultRetryCount * 10)
                {
                    retryCount = defaultRetryCount;
                }

                return retryCount;
            }

            /// <summary>
            /// Applies the same clamp to the wait between attempts, with a bound of a thousand
            /// times the default: with a default of 2 seconds, 2000 is kept and 2001 becomes 2.
            /// </summary>
            private static int GetCmsUserConnectionRetryIntervalInSec()
            {
                var defaultRetryIntervalInSec = FeatureFactory.Internal.StoreCmsUserConnectionRetryIntervalInSec;
                var retryIntervalInSec = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreCmsUserConnectionRetryIntervalInSec", defaultRetryIntervalInSec);
                if (retryIntervalInSec < 0 || retryIntervalInSec > defaultRetryIntervalInSec * 1000)
                {
                    retryIntervalInSec = defaultRetryIntervalInSec;
                }

                return retryIntervalInSec;
            }

            /// <summary>
            /// Blocking twin of the async beta fetch, with the same cms retry settings and parsing.
            /// </summary>
            private static JsonObject GetContentLicensingDataFromBetaUri(AccountProxy accountProxy, Uri uri)
            {
                var factory = JsonFactory.GetInstance();
                var content = GetContentLicensingDataFromUri(accountProxy, uri, GetCmsUserConnectionRetryCount(), GetCmsUserConnectionRetryIntervalInSec());
                return factory.GetJsonObject(content);
            }

            /// <summary>
            /// Blocking twin of the async release fetch, with the same userapps retry settings and
            /// array parsing.
            /// </summary>
            private static JsonArray GetContentLicensingDataFromReleaseUri(AccountProxy accountProxy, Uri uri)
            {
                var factory = JsonFactory.GetInstance();
                var content = GetContentLicensingDataFromUri(accountProxy, uri, GetUserAppsConnectionRetryCount(), GetUserAppsConnectionRetryIntervalInSec());
                return factory.GetJsonArray(content);
            }

            /// <summary>
            /// Blocking version of GetContentLicensingDataFromUriAsync with the same attempt count,
            /// waits and return values.
            /// </summary>
            private static string GetContentLicensingDataFromUri(AccountProxy accountProxy, Uri uri, int retryCount, int retryIntervalInSec)
            {
                if (retryCount < 0 || retryIntervalInSec < 0)
                {
                    return null;
                }

                var content = string.Empty;
                for (var retry = retryCount; retry >= 0; retry--)
                {
                    // The token is checked and a refresh is requested exactly as in the async
                    // loop.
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
                    var serviceResponse = serviceRequest.Process();
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = serviceResponse.Content;
                    }

                    // Ok with blank content is retried here too.
                    if (!string.IsNullOrWhiteSpace(content))
                        break;

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                }

                return content;
            }

            /// <summary>
            /// Blocking twin that loads the same store synchronously.
            /// </summary>
            private static Dictionary<string, KeyValuePair<long, JsonObject>> GetContentLicensingMapFromPreferences(string accountId, string url)
            {
                var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
                return DoGetContentLicensingMapFromPreferences(preferences, accountId, url);
            }

            /// <summary>
            /// Hex SHA-1 of the Platform.GetMachineId value, "_" and the data, which ties the
            /// stored checksum to that value as well as to the content.
            /// </summary>
            private static string GetDataChecksum(string data)
            {
                return Sha1.GetInstance().GenerateInHex(Braribex.Vita.Core.Runtime.Platform.GetMachineId() + "_" + data);
            }

            private static Uri GetContentVisibilityServiceUriWith(AccountProxy accountProxy, string appId, Visibility visibility)
            {
                var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings();
                return DoGetAppVisibilityServiceUriWith(countrySettings, appId, visibility);
            }

            private static Uri GetReleaseContentServiceUriWith(AccountProxy accountProxy)
            {
                var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings();
                return DoGetReleaseContentServiceUriWith(countrySettings);
            }

            /// <summary>
            /// Userapps counterpart of the cms retry count, with the same clamping rule.
            /// </summary>
            private static int GetUserAppsConnectionRetryCount()
            {
                var defaultRetryCount = FeatureFactory.Internal.StoreUserAppsConnectionRetryCount;
                var retryCount = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreUserAppsConnectionRetryCount", defaultRetryCount);
                if (retryCount < 0 || retryCount > defaultRetryCount * 10)
                {
                    retryCount = defaultRetryCount;
                }

                return retryCount;
            }

            /// <summary>
            /// Userapps counterpart of the cms retry interval, with the same clamping rule.
            /// </summary>
            private static int GetUserAppsConnectionRetryIntervalInSec()
            {
                var defaultRetryIntervalInSec = FeatureFactory.Internal.StoreUserAppsConnectionRetryIntervalInSec;
                var retryIntervalInSec = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreUserAppsConnectionRetryIntervalInSec", defaultRetryIntervalInSec);
                if (retryIntervalInSec < 0 || retryIntervalInSec > defaultRetryIntervalInSec * 1000)
                {
                    retryIntervalInSec = defaultRetryIntervalInSec;
                }

                return retryIntervalInSec;
            }

            /// <summary>
            /// Blocking version of LoadBetaContentLicensingListAsync. It reads and writes the same
            /// cache entries, so any change to the cached format has to be made in both versions.
            /// </summary>
            private List<ContentLicensingInfo> LoadBetaContentLicensingList(SyncType syncType)
            {
                var result = new List<ContentLicensingInfo>();

                var accountId = _accountProxy.GetId();
                var serviceUri = GetBetaContentServiceUriWith(_accountProxy);
                if (serviceUri == null)
                {
                    return result;
                }

                var localInfoMap = GetContentLicensingMapFromPreferences(accountId, serviceUri.ToString());
                foreach (var appId in localInfoMap.Keys)
                {
                    if (string.IsNullOrWhiteSpace(appId))
                        continue;

                    var localCheckedTime = localInfoMap[appId].Key;
                    var item = localInfoMap[appId].Value;
                    if (!(localCheckedTime > 0 && item != null))
                        continue;

                    var contentLicensingInfo = new ContentLicensingInfo
                    {
                        AppId = appId,
                        CreatedTimeUtcInMilli = item.ParseLong(LocalCacheJsonKeyCreatedTime),
                        Licensing = ConvertFrom(item.ParseString(LocalCacheJsonKeyLicensing))
                    };
                    var localInfoAppBranch = item.ParseString(LocalCacheJsonKeyAppBranch);
                    if (!string.IsNullOrWhiteSpace(localInfoAppBranch))
                    {
                        contentLicensingInfo.AppBranch = localInfoAppBranch;
                    }

                    if (contentLicensingInfo.Licensing ==
                        LicensingType.RecurringSubscriptionUser)
                    {
                        contentLicensingInfo.ExpiryTimeUtcInMilli = item.ParseLong(LocalCacheJsonKeyExpiryTime);
                        contentLicensingInfo.OwnershipEndTimeUtcInMilli = Math.Max(item.ParseLong(LocalCacheJsonKeyOwnershipEndTime),
                            contentLicensingInfo.ExpiryTimeUtcInMilli);
                    }

                    result.Add(contentLicensingInfo);
                }

                if (syncType == SyncType.UseCache)
                {
                    return result;
                }

                // A null object or a missing "apps" array keeps the cached result, as in the async
                // path.
                var serviceResponseJsonObject = GetContentLicensingDataFromBetaUri(_accountProxy, serviceUri);
                if (serviceResponseJsonObject == null)
                {
                    return result;
                }

                var contentLicensingArray = serviceResponseJsonObject.ParseJsonArray("apps");
                if (contentLicensingArray == null)
                {
                    return result;
                }

                // A usable response replaces the cached result, even when the array is empty.
                result = new List<ContentLicensingInfo>();
                var checkedTime = Convert.ToTimestampInMilli(DateTime.UtcNow);
                var newJsonList = new List<JsonObject>();
                var arraySize = contentLicensingArray.Size();
                for (var i = 0; i < arraySize; i++)
                {
                    var newJsonObject = contentLicensingArray.ParseJsonObject(i);
                    if (newJsonObject == null)
                        continue;

                    var appId = newJsonObject.ParseString(ResponseJsonKeyBetaAppId);
                    if (string.IsNullOrWhiteSpace(appId))
                        continue;

                    var createdTime = newJsonObject.ParseLong(ResponseJsonKeyBetaUpdateTime);
                    if (createdTime < 0)
                        continue;

                    var contentLicensingInfo = new ContentLicensingInfo
                    {
                        AppId = appId,
                        AppBranch = "beta",
                        CreatedTimeUtcInMilli = createdTime
                    };
                    var newJsonObjectForCache = JsonFactory.GetInstance().CreateJsonObject().Put(LocalCacheJsonKeyAppId, contentLicensingInfo.AppId)
                        .Put(LocalCacheJsonKeyAppBranch, contentLicensingInfo.AppBranch).Put(LocalCacheJsonKeyCreatedTime, contentLicensingInfo.CreatedTimeUtcInMilli);

                    contentLicensingInfo.Licensing = LicensingType.BetaTestingUser;
                    newJsonObjectForCache.Put(LocalCacheJsonKeyLicensing,
                        LicensingType.BetaTestingUser.GetDescription());

                    result.Add(contentLicensingInfo);

                    newJsonList.Add(newJsonObjectForCache);
                }

                // A failed write is logged and the fresh list is still returned.
                if (!SetContentLicensingListToPreferences(accountId, newJsonList, serviceUri.ToString(), checkedTime))
                {
                    Logger.GetInstance(typeof(DefaultContentLicensingManagerV2)).Error("Can not save beta content licensing info", "LoadBetaContentLicensingList");
                }

                return result;
            }

            /// <summary>
            /// Blocking version of LoadReleaseContentLicensingListAsync, sharing its cache entries
            /// and inference rules.
            /// </summary>
            private List<ContentLicensingInfo> LoadReleaseContentLicensingList(SyncType syncType)
            {
                var result = new List<ContentLicensingInfo>();

                var accountId = _accountProxy.GetId();
                var serviceUri = GetReleaseContentServiceUriWith(_accountProxy);
                if (serviceUri == null)
                {
                    return result;
                }

                var localInfoMap = GetContentLicensingMapFromPreferences(accountId, serviceUri.ToString());
                foreach (var appId in localInfoMap.Keys)
                {
                    if (string.IsNullOrWhiteSpace(appId))
                        continue;

                    var localCheckedTime = localInfoMap[appId].Key;
                    var item = localInfoMap[appId].Value;
                    if (!(localCheckedTime > 0 && item != null))
                        continue;

                    var contentLicensingInfo = new ContentLicensingInfo
                    {
                        AppId = appId,
                        AppParent = item.ParseString(LocalCacheJsonKeyAppParent),
                        CreatedTimeUtcInMilli = item.ParseLong(LocalCacheJsonKeyCreatedTime),
                        Licensing = ConvertFrom(item.ParseString(LocalCacheJsonKeyLicensing))
                    };

                    if (item.HasKey(LocalCacheJsonKeyIsHidden))
                    {
                        contentLicensingInfo.IsHidden = item.ParseBool(LocalCacheJsonKeyIsHidden);
                    }

                    if (contentLicensingInfo.Licensing ==
                        LicensingType.RecurringSubscriptionUser)
                    {
                        contentLicensingInfo.ExpiryTimeUtcInMilli = item.ParseLong(LocalCacheJsonKeyExpiryTime);
                        contentLicensingInfo.OwnershipEndTimeUtcInMilli = Math.Max(item.ParseLong(LocalCacheJsonKeyOwnershipEndTime),
                            contentLicensingInfo.ExpiryTimeUtcInMilli);
                    }

                    result.Add(contentLicensingInfo);
                }

                if (syncType == SyncType.UseCache)
                {
                    return result;
                }

                // A null array keeps the cached result and leaves the store untouched.
                var serviceResponseJsonArray = GetContentLicensingDataFromReleaseUri(_accountProxy, serviceUri);
                if (serviceResponseJsonArray == null)
                {
                    return result;
                }

                result = new List<ContentLicensingInfo>();
                var checkedTime = Convert.ToTimestampInMilli(DateTime.UtcNow);
                var newJsonList = new List<JsonObject>();
                var arraySize = serviceResponseJsonArray.Size();
                for (var i = 0; i < arraySize; i++)
                {
                    var newJsonObject = serviceResponseJsonArray.ParseJsonObject(i);
                    if (newJsonObject == null)
                        continue;

                    var appId = newJsonObject.ParseString(ResponseJsonKeyReleaseAppId);
                    if (string.IsNullOrWhiteSpace(appId))
                        continue;

                    var createdDate = newJsonObject.ParseLong(ResponseJsonKeyReleaseCreatedDate);
                    if (createdDate < 0)
                        continue;

                    var contentLicensingInfo = new ContentLicensingInfo
                    {
                        AppId = appId,
                        CreatedTimeUtcInMilli = createdDate
                    };
                    var newJsonObjectForCache = JsonFactory.GetInstance().CreateJsonObject().Put(LocalCacheJsonKeyAppId, contentLicensingInfo.AppId)
                        .Put(LocalCacheJsonKeyCreatedTime, contentLicensingInfo.CreatedTimeUtcInMilli);

                    if (newJsonObject.HasKey(ResponseJsonKeyReleaseIsHidden))
                    {
                        contentLicensingInfo.IsHidden = newJsonObject.ParseBool(ResponseJsonKeyReleaseIsHidden);
                        newJsonObjectForCache.Put(LocalCacheJsonKeyIsHidden, contentLicensingInfo.IsHidden);
                    }

                    // As in the async path, the presence of expireDate alone decides subscription
                    // versus one-time purchase.
                    if (newJsonObject.HasKey(ResponseJsonKeyReleaseExpireDate))
                    {
                        contentLicensingInfo.ExpiryTimeUtcInMilli = newJsonObject.ParseLong(ResponseJsonKeyReleaseExpireDate);
                        contentLicensingInfo.OwnershipEndTimeUtcInMilli = Math.Max(newJsonObject.ParseLong(ResponseJsonKeyReleaseOwnershipEndDate),
                            contentLicensingInfo.ExpiryTimeUtcInMilli);

                        contentLicensingInfo.Licensing = LicensingType.RecurringSubscriptionUser;
                        newJsonObjectForCache.Put(LocalCacheJsonKeyExpiryTime, contentLicensingInfo.ExpiryTimeUtcInMilli)
                            .Put(LocalCacheJsonKeyOwnershipEndTime, contentLicensingInfo.OwnershipEndTimeUtcInMilli)
                            .Put(LocalCacheJsonKeyLicensing, LicensingType.RecurringSubscriptionUser.GetDescription());
                    }
                    else
                    {
                        contentLicensingInfo.Licensing = LicensingType.OneTimePurchaseUser;
                        newJsonObjectForCache.Put(LocalCacheJsonKeyLicensing, LicensingType.OneTimePurchaseUser.GetDescription());
                    }

                    if (newJsonObject.HasKey(ResponseJsonKeyReleaseParentId))
                    {
                        contentLicensingInfo.AppParent = newJsonObject.ParseString(ResponseJsonKeyReleaseParentId);
                        newJsonObjectForCache.Put(LocalCacheJsonKeyAppParent, contentLicensingInfo.AppParent);
                    }

                    result.Add(contentLicensingInfo);

                    newJsonList.Add(newJsonObjectForCache);
                }

                // A failed write is logged; the fresh list is still returned.
                if (!SetContentLicensingListToPreferences(accountId, newJsonList, serviceUri.ToString(), checkedTime))
                {
                    Logger.GetInstance(typeof(DefaultContentLicensingManagerV2)).Error("Can not save release content licensing info", "LoadReleaseContentLicensingList");
                }

                return result;
            }

            /// <summary>
            /// Blocking version of OnSetContentVisibilityAsync, which also returns false early for
            /// a blank app id.
            /// </summary>
            protected override bool OnSetContentVisibility(string appId, Visibility visibility)
            {
                var serviceUri = GetContentVisibilityServiceUriWith(_accountProxy, appId, visibility);
                if (serviceUri == null)
                {
                    return false;
                }

                return SetContentVisibilityToUri(_accountProxy, serviceUri, GetUserAppsConnectionRetryCount(), GetUserAppsConnectionRetryIntervalInSec());
            }

            /// <summary>
            /// Release items first, then beta items, each backed by its own cache.
            /// </summary>
            protected override List<ContentLicensingInfo> OnLoadContentLicensingList(SyncType syncType)
            {
                var result = LoadReleaseContentLicensingList(syncType);
                var betaResult = LoadBetaContentLicensingList(syncType);
                result.AddRange(betaResult);
                return result;
            }

            /// <summary>
            /// Stores the account on the proxy and returns this manager, so the factory can return
            /// it directly.
            /// </summary>
            protected override ContentLicensingManagerV2 OnSetAccount(Account account)
            {
                _accountProxy.SetAccount(account);
                return this;
            }

            /// <summary>
            /// Sets the id and token as the proxy's fallback values.
            /// </summary>
            protected override ContentLicensingManagerV2 OnSetAccount(string accountId, string accountToken)
            {
                _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
                return this;
            }

            /// <summary>
            /// Blocking twin of SetContentLicensingListToPreferencesAsync; true only when Commit
            /// reports success.
            /// </summary>
            private static bool SetContentLicensingListToPreferences(string accountId, List<JsonObject> data, string url, long checkedTime)
            {
                if (string.IsNullOrWhiteSpace(accountId) || data == null)
                {
                    return false;
                }

                var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
                var modifiedPreferences = DoSetContentLicensingListToPreferences(preferences, data, accountId, url, checkedTime);
                if (modifiedPreferences == null)
                {
                    return false;
                }

                return modifiedPreferences.Commit();
            }

            /// <summary>
            /// Blocking version of SetContentVisibilityToUriAsync, with the same POST, attempt
            /// count, waits and final warning.
            /// </summary>
            private static bool SetContentVisibilityToUri(AccountProxy accountProxy, Uri uri, int retryCount, int retryIntervalInSec)
            {
                if (retryCount < 0 || retryIntervalInSec < 0)
                {
                    return false;
                }

                var content = string.Empty;
                for (var retry = retryCount; retry >= 0; retry--)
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
                        return false;
                    }
                    var serviceResponse = serviceRequest.SetVerb("POST")
                        .SetAccept("application/json").SetBody("")
                        .SetContentType("application/json").Process();
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        return true;
                    }

                    // Only a non-Ok response updates the body shown in the warning; attempts that
                    // failed the token check leave it as it was.
                    content = serviceResponse.Content;
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                }

                if (!string.IsNullOrWhiteSpace(content))
                {
                    Logger.GetInstance(typeof(DefaultContentLicensingManagerV2)).Warn("Unexpected result on setting visibility: " + content, "SetContentVisibilityToUri");
                }

                return false;
            }
        }
    }
}
