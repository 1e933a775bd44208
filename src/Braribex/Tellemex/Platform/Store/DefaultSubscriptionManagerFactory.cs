/*
 * Fetches a user's subscription data (app selection, group app lists, subscriber lists) from a
 * remote subscription service, caches it per account in an encrypted preferences store, and posts
 * app-list selections back to the service. The factory builds a fresh nested manager and binds it
 * to either an account object or a fallback id and token. Each public operation resolves a service
 * URI, reads the cached copy, and then either returns the cache (refreshing it in the background
 * when stale) or fetches from the server and saves the result. The fetches share one retry loop
 * shape, and parsing, cache writing and cache reading are split into static helpers. Every
 * operation has a synchronous and an asynchronous path that follow the same steps.
 */
using System.Collections.Generic;
using System;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Preference;
using Braribex.Tellemex.Platform.Util;
using Braribex.Vita.Core.Crypto;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Preference;
using Braribex.Vita.Core.Util;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Factory whose only work is to create and bind a DefaultSubscriptionManager; the account data
    /// it passes on is held by the base factory.
    /// </summary>
    [Obsolete("This class is obsoleted.")]
    internal class DefaultSubscriptionManagerFactory : SubscriptionManagerFactory
    {
        public DefaultSubscriptionManagerFactory(string accountId, string accountToken) : base(accountId, accountToken)
        {
        }

        public DefaultSubscriptionManagerFactory(Identity.Account accountIdentity) : base(accountIdentity)
        {
        }

        /// <summary>
        /// Builds a new manager on every call, so managers share no per-instance state; anything
        /// shared between them lives only in the preference store. A full account object takes
        /// precedence over the id and token pair, which is used only when AccountIdentity is null.
        /// </summary>
        protected override SubscriptionManager OnGetSubscriptionManager()
        {
            var subscriptionManager = new DefaultSubscriptionManager();
            if (null != AccountIdentity)
            {
                subscriptionManager.SetAccount(AccountIdentity);
            }
            else
            {
                subscriptionManager.SetAccount(AccountId, AccountToken);
            }

            return subscriptionManager;
        }

        /// <summary>
        /// Subscription manager backed by an AccountProxy for authenticated requests and by one
        /// preference repository per account for caching. Cache entries for app info, group app
        /// lists and subscriber lists are kept under separate hashed keys in that repository, each
        /// with a data value and a timestamp value.
        /// </summary>
        public class DefaultSubscriptionManager : SubscriptionManager
        {
            /// <summary>
            /// Relative path appended to the base URI; placeholder {0} receives the app id and {1}
            /// the group id, matching the argument order used when the URI is formatted.
            /// </summary>
            private const string AppInfoUriPathTemplate = "/api/subscription-dispatch/v1/infinity/user/selection?appIds={0}&groupId={1}";
            private const string AppListSelectionUriPath = "/api/subscription-dispatch/v1/infinity/user/select";
            /// <summary>
            /// Type tags mixed into the hashed cache key, so the three kinds of cached data for the
            /// same account and URL never share a key.
            /// </summary>
            private const string ChecksumKeyTypeAppInfo = "appInfo";
            private const string ChecksumKeyTypeGroupAppList = "groupAppList";
            private const string ChecksumKeyTypeSubscriberList = "subscriberList";
            private const string GroupAppListUriPathTemplate = "/api/subscription-dispatch/v1/infinity/user/groupapp/search?groupId={0}&from={1}&size={2}";
            /// <summary>
            /// Suffixes appended to a hashed cache key: one entry holds the encrypted JSON payload
            /// and the other the millisecond time it was checked.
            /// </summary>
            private const string KeySuffixData = "_data";
            private const string KeySuffixTimestampInMilli = "_tms";
            /// <summary>
            /// Prefix of the per-account repository label; the rest of the label comes from a hash
            /// of the account id.
            /// </summary>
            private const string PrefixLabel = "subscription_";
            /// <summary>
            /// Short JSON keys used only inside the local cache payload. The app info keys and
            /// subscriber keys reuse the same strings, which is harmless because each set is
            /// written into its own JSON object.
            /// </summary>
            private const string LocalCacheJsonKeyAppInfoChosenTimeInMilli = "ch";
            private const string LocalCacheJsonKeyAppInfoEffectiveEndTimeInMilli = "ef";
            private const string LocalCacheJsonKeyAppInfoGroupId = "gid";
            private const string LocalCacheJsonKeyAppInfoPlanId = "pid";
            private const string LocalCacheJsonKeyAppInfoSelected = "s";
            private const string LocalCacheJsonKeySubscriberCreateTimeInMilli = "cr";
            private const string LocalCacheJsonKeySubscriberExpiryTimeInMilli = "exp";
            private const string LocalCacheJsonKeySubscriberGroupId = "gid";
            private const string LocalCacheJsonKeySubscriberNextChargeTimeInMilli = "nc";
            private const string LocalCacheJsonKeySubscriberPlanId = "pid";
            private const string LocalCacheJsonKeySubscriberProductMetaId = "pmid";
            private const string LocalCacheJsonKeySubscriberUserStatusV2 = "us2";
            private const string LocalCacheJsonKeySubscriberListTransList = "tl";
            private const string LocalCacheJsonKeySubscriberListTransListNewPaymentId = "npid";
            private const string LocalCacheJsonKeySubscriberListTransListNumber = "n";
            private const string LocalCacheJsonKeySubscriberListTransListProductMetaId = "pmid";
            private const string LocalCacheJsonKeySubscriberListTransListSubHistory = "sh";
            private const string LocalCacheJsonKeySubscriberListTransListTimeType = "tt";
            private const string LocalCacheJsonKeySubscriberListTransListTimeValue = "tv";
            private const string LocalCacheJsonKeySubscriberListTransListCreateTime = "ct";
            private const string LocalCacheJsonKeySubscriberListTransListDateEffectiveStart = "ds";
            private const string LocalCacheJsonKeySubscriberListTransListDateNextCharge = "dn";
            /// <summary>
            /// Keys read from the service's JSON responses; these differ from the short cache keys
            /// above, so a response is never written to the cache as-is but rebuilt field by field.
            /// </summary>
            private const string ResponseJsonKeyAppInfoAppId = "appId";
            private const string ResponseJsonKeyAppInfoApps = "apps";
            private const string ResponseJsonKeyAppInfoChosenTms = "chosenTms";
            private const string ResponseJsonKeyAppInfoEffectiveEnd = "effectiveEnd";
            private const string ResponseJsonKeyAppInfoGroupId = "groupId";
            private const string ResponseJsonKeyAppInfoPlanId = "planId";
            private const string ResponseJsonKeyAppListSelectionAppNotInPlan = "appNotInPlan";
            private const string ResponseJsonKeyAppListSelectionDuplicate = "duplicate";
            private const string ResponseJsonKeyAppListSelectionErrors = "errors";
            private const string ResponseJsonKeyAppListSelectionFail = "fail";
            private const string ResponseJsonKeyAppListSelectionSuccess = "success";
            private const string ResponseJsonKeyGroupAppListAppId = "appId";
            private const string ResponseJsonKeyGroupAppListFrom = "from";
            private const string ResponseJsonKeyGroupAppListGroupApps = "groupApps";
            private const string ResponseJsonKeyGroupAppListSize = "size";
            private const string ResponseJsonKeyGroupAppListTotal = "total";
            private const string ResponseJsonKeySubscriberListCreateTime = "createTime";
            private const string ResponseJsonKeySubscriberListDateExpiration = "dateExpiration";
            private const string ResponseJsonKeySubscriberListDateNextCharge = "dateNextCharge";
            private const string ResponseJsonKeySubscriberListGroupId = "groupId";
            private const string ResponseJsonKeySubscriberListPlanId = "planId";
            private const string ResponseJsonKeySubscriberListProductMetaId = "productMetaId";
            private const string ResponseJsonKeySubscriberListSubscribers = "subscribers";
            private const string ResponseJsonKeySubscriberListUserStatusV2 = "userStatusV2";
            private const string ResponseJsonKeySubscriberListTransList = "transList";
            private const string ResponseJsonKeySubscriberListTransListNewPaymentId = "newPaymentId";
            private const string ResponseJsonKeySubscriberListTransListNumber = "number";
            private const string ResponseJsonKeySubscriberListTransListProductMetaId = "productMetaId";
            private const string ResponseJsonKeySubscriberListTransListSubHistory = "subHistory";
            private const string ResponseJsonKeySubscriberListTransListTimeType = "timeType";
            private const string ResponseJsonKeySubscriberListTransListTimeValue = "timeValue";
            private const string ResponseJsonKeySubscriberListTransListCreateTime = "createTime";
            private const string ResponseJsonKeySubscriberListTransListDateEffectiveStart = "dateEffectiveStart";
            private const string ResponseJsonKeySubscriberListTransListDateNextCharge = "dateNextCharge";
            /// <summary>
            /// Unlike the other service paths this one carries no query string, so the cached
            /// subscriber list is keyed by the same URL for every call on an account.
            /// </summary>
            private const string SubscriberListUriPath = "/api/subscription-dispatch/v2/subscriber";

            /// <summary>
            /// Created once in the constructor and used by every instance operation for the account
            /// id, token checks and building requests; the static helpers receive it as a
            /// parameter.
            /// </summary>
            private readonly AccountProxy _accountProxy;

            /// <summary>
            /// Loads the account's repository without blocking and hands it to the shared reader,
            /// so async and sync paths parse the cache identically.
            /// </summary>
            private static async Task<GetAppInfoResult> GetAppInfoFromPreferencesAsync(string accountId, string url)
            {
                var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(GetRepositoryLabel(accountId)).ConfigureAwait(false);
                return DoGetAppInfoFromPreferences(preferences, accountId, url);
            }

            /// <summary>
            /// Makes up to retry count plus one attempts; with a retry count of 3 the loop runs for
            /// i = 3, 2, 1, 0, that is four attempts. ServerError and NotAvailable end the loop at
            /// once with a matching status, while other failures wait and try again.
            /// </summary>
            private static async Task<GetAppInfoResult> GetAppInfoFromUriAsync(AccountProxy accountProxy, Uri uri, string groupId, string appId)
            {
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                var content = string.Empty;
                var errorContent = string.Empty;
                // A failed token check consumes one attempt, so a token that never becomes valid
                // exhausts every attempt without sending a request and leaves content empty.
                for (var i = connectionRetryCount; i >= 0; i--)
                {
                    if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                    {
                        accountProxy.RequestTokenRefresh();
                        // SpinUntil with a condition that never becomes true simply waits the full
                        // interval; it blocks the current thread even inside this async method.
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (null == serviceRequest)
                    {
                        return new GetAppInfoResult { Status = GetAppInfoStatus.InvalidUri };
                    }

                    // Only an Ok response with non-blank content stops the loop; an Ok with a
                    // blank body falls through to the wait and is retried.
                    var serviceResponse = await serviceRequest.SetAccept("application/json").ProcessAsync().ConfigureAwait(false);
                    if (ServiceResponse.ResponseStatus.Ok == serviceResponse.Status)
                    {
                        content = serviceResponse.Content;
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            break;
                        }
                    }

                    if (ServiceResponse.ResponseStatus.ServerError == serviceResponse.Status)
                    {
                        return new GetAppInfoResult { Status = GetAppInfoStatus.ServerError };
                    }

                    if (ServiceResponse.ResponseStatus.NotAvailable == serviceResponse.Status)
                    {
                        return new GetAppInfoResult { Status = GetAppInfoStatus.ServerNotAvailable };
                    }

                    // Keeps the body of the latest non-Ok response so it can still be parsed if no
                    // attempt succeeds.
                    errorContent = serviceResponse.Content;
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                // When every attempt failed but some response had a body, that body is parsed
                // instead of an empty string, letting the parser report what the server sent
                // rather than only a missing response.
                if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(errorContent))
                {
                    content = errorContent;
                }

                // The group and app ids are passed through so the parser can pick the one matching
                // entry out of the returned apps array.
                return ParseGetAppInfoResultFrom(content, groupId, appId);
            }

            /// <summary>
            /// Country settings are fetched for the account first and then combined with
            /// configuration to form the base URI.
            /// </summary>
            private static async Task<Uri> GetAppInfoServiceUriWithAsync(AccountProxy accountProxy, string groupId, string appId)
            {
                return DoGetAppInfoServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false), groupId, appId);
            }

            private static async Task<Uri> GetAppListSelectionServiceUriWithAsync(AccountProxy accountProxy)
            {
                return DoGetAppListSelectionServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false));
            }

            /// <summary>
            /// Async twin of the synchronous group app list cache read; both end in
            /// DoGetGroupAppListFromPreferences.
            /// </summary>
            private static async Task<GetGroupAppListResult> GetGroupAppListFromPreferencesAsync(string accountId, string url)
            {
                var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(GetRepositoryLabel(accountId)).ConfigureAwait(false);
                return DoGetGroupAppListFromPreferences(preferences, accountId, url);
            }

            /// <summary>
            /// Gathers every page of a group's app list by calling the single-page fetch
            /// repeatedly. The next page starts at the highest end index seen so far, and the loop
            /// stops once that index reaches the highest total reported. Example with page size 50
            /// and a total of 120: pages start at 0, 50 and 100, the end index goes 50, 100, 120,
            /// and the loop stops after the third page with 120 ids collected.
            /// </summary>
            private static async Task<GetGroupAppListResult> GetGroupAppListFromUriAsync(AccountProxy accountProxy, string groupId, int pageSize)
            {
                var result = new GetGroupAppListResult { Status = GetGroupAppListStatus.Ok };

                // Starting both at 0 means that if the first page reports no total (an empty
                // response parses to Ok with zeros) the do-while condition 0 < 0 is false and the
                // loop ends after one call.
                var toIndex = 0;
                var totalSize = 0;
                do
                {
                    // Any page that is not Ok is returned as-is and the pages collected so far are
                    // dropped, so the caller sees either the full list or an error.
                    var getGroupAppListResultOfOnePage = await GetGroupAppListFromUriAsync(accountProxy, groupId, toIndex, pageSize).ConfigureAwait(false);
                    if (GetGroupAppListStatus.Ok != getGroupAppListResultOfOnePage.Status)
                    {
                        // Error occurred. Return immediately!!
                        return getGroupAppListResultOfOnePage;
                    }

                    // Math.Max keeps both values from moving backward if a page reports a smaller
                    // end index or total than an earlier page.
                    toIndex = Math.Max(toIndex, getGroupAppListResultOfOnePage.GroupAppListToIndex);
                    totalSize = Math.Max(totalSize, getGroupAppListResultOfOnePage.GroupAppListTotalSize);

                    // Append the current items into our total result.
                    result.GroupAppList.AddRange(getGroupAppListResultOfOnePage.GroupAppList);
                    result.GroupAppListToIndex = toIndex;
                    result.GroupAppListTotalSize = totalSize;
                } while (toIndex < totalSize);

                return result;
            }

            /// <summary>
            /// Fetches one page. The URI carries the from and size values, so each page is a
            /// distinct request; the bounds check runs after the URI is built, and a negative start
            /// or a non-positive size returns InvalidData without any network call.
            /// </summary>
            private static async Task<GetGroupAppListResult> GetGroupAppListFromUriAsync(AccountProxy accountProxy, string groupId, int from, int size)
            {
                var serviceUri = await GetGroupAppListServiceUriWithAsync(accountProxy, groupId, from, size).ConfigureAwait(false);
                if (null == serviceUri)
                {
                    Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Invalid group app list service URI in async", "GetGroupAppListFromUriAsync");
                    return new GetGroupAppListResult { Status = GetGroupAppListStatus.InvalidUri };
                }

                if (from < 0 || size <= 0)
                {
                    return new GetGroupAppListResult { Status = GetGroupAppListStatus.InvalidData };
                }

                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                var content = string.Empty;
                // Same retry shape as the app info fetch, except the body of a failed response is
                // not kept; if no attempt succeeds, content stays empty and parses to an Ok result
                // with no items.
                for (var i = connectionRetryCount; i >= 0; i--)
                {
                    if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(serviceUri);
                    if (null == serviceRequest)
                    {
                        return new GetGroupAppListResult { Status = GetGroupAppListStatus.InvalidUri };
                    }

                    var serviceResponse = await serviceRequest.SetAccept("application/json").ProcessAsync().ConfigureAwait(false);
                    if (ServiceResponse.ResponseStatus.Ok == serviceResponse.Status)
                    {
                        content = serviceResponse.Content;
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            break;
                        }
                    }

                    if (ServiceResponse.ResponseStatus.ServerError == serviceResponse.Status)
                    {
                        return new GetGroupAppListResult { Status = GetGroupAppListStatus.ServerError };
                    }

                    if (ServiceResponse.ResponseStatus.NotAvailable == serviceResponse.Status)
                    {
                        return new GetGroupAppListResult { Status = GetGroupAppListStatus.ServerNotAvailable };
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                // An empty content here yields Ok with no apps and zero indices, which ends the
                // caller's paging loop.
                return ParseGetGroupAppListResultFrom(content);
            }

            /// <summary>
            /// from and size default to 0 so the operation-level callers can build a fixed URI that
            /// serves as the cache key regardless of the configured page size.
            /// </summary>
            private static async Task<Uri> GetGroupAppListServiceUriWithAsync(AccountProxy accountProxy, string groupId, int from = 0, int size = 0)
            {
                return DoGetGroupAppListServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false), groupId, from, size);
            }

            /// <summary>
            /// Async twin of the synchronous subscriber list cache read; both use
            /// DoGetSubscriberListFromPreferences.
            /// </summary>
            private static async Task<GetSubscriberListResult> GetSubscriberListFromPreferencesAsync(string accountId, string url)
            {
                var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(GetRepositoryLabel(accountId)).ConfigureAwait(false);
                return DoGetSubscriberListFromPreferences(preferences, accountId, url);
            }

            /// <summary>
            /// Retry loop for the subscriber list. It differs from the others in two ways: any Ok
            /// response stops the loop even if its body is blank, and NetworkError returns
            /// immediately instead of being retried.
            /// </summary>
            private static async Task<GetSubscriberListResult> GetSubscriberListFromUriAsync(AccountProxy accountProxy, Uri uri)
            {
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                var content = string.Empty;
                for (var i = connectionRetryCount; i >= 0; i--)
                {
                    if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (null == serviceRequest)
                    {
                        return new GetSubscriberListResult { Status = GetSubscriberListStatus.InvalidUri };
                    }

                    var serviceResponse = await serviceRequest.SetAccept("application/json").ProcessAsync().ConfigureAwait(false);
                    // A blank Ok body is accepted here and parsed later as an Ok result with an
                    // empty subscriber list.
                    if (ServiceResponse.ResponseStatus.Ok == serviceResponse.Status)
                    {
                        content = serviceResponse.Content;
                        break;
                    }

                    if (ServiceResponse.ResponseStatus.NetworkError == serviceResponse.Status)
                    {
                        return new GetSubscriberListResult { Status = GetSubscriberListStatus.NetworkError };
                    }

                    if (ServiceResponse.ResponseStatus.ServerError == serviceResponse.Status)
                    {
                        return new GetSubscriberListResult { Status = GetSubscriberListStatus.ServerError };
                    }

                    if (ServiceResponse.ResponseStatus.NotAvailable == serviceResponse.Status)
                    {
                        return new GetSubscriberListResult { Status = GetSubscriberListStatus.ServerNotAvailable };
                    }

                    // Reached only for statuses not handled above; after the last attempt content
                    // is still empty and the result parses to Ok with no subscribers.
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                return ParseGetSubscriberListResultFrom(content);
            }

            /// <summary>
            /// The subscriber list URI depends only on the base URI, so it is the same for every
            /// call on a given account and country setting.
            /// </summary>
            private static async Task<Uri> GetSubscriberListServiceUriWithAsync(AccountProxy accountProxy)
            {
                return DoGetSubscriberListServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false));
            }

            /// <summary>
            /// Async app info lookup. The cache is always read first because its timestamp decides
            /// whether a background refresh is needed in UseCache mode.
            /// </summary>
            protected override async Task<GetAppInfoResult> OnGetAppInfoAsync(SyncType syncType, string groupId, string appId)
            {
                var accountId = _accountProxy.GetId();
                // The URI includes both the group id and the app id, and its string form is later
                // hashed into the cache key, so each group and app pair has its own cache entry.
                var serviceUri = await GetAppInfoServiceUriWithAsync(_accountProxy, groupId, appId).ConfigureAwait(false);
                if (null == serviceUri)
                {
                    Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Invalid app info service URI in async", "OnGetAppInfoAsync");
                    return new GetAppInfoResult { Status = GetAppInfoStatus.InvalidUri };
                }

                var result = await GetAppInfoFromPreferencesAsync(accountId, serviceUri.ToString()).ConfigureAwait(false);
                // This moment, taken before any fetch, is the timestamp saved with fresh data, so
                // the cache age is measured from when the lookup began rather than when the fetch
                // finished.
                var checkedTimeInMilli = Braribex.Vita.Core.Util.Convert.ToTimestampInMilli(DateTime.UtcNow);
                // In UseCache mode the cached result is returned even when the read failed,
                // so a missing or unreadable entry reaches the caller with InvalidData. Any other
                // sync type always goes to the server and saves what it gets.
                if (SyncType.UseCache == syncType)
                {
                    // Stale when the entry is older than the valid time, or when its timestamp
                    // lies in the future, which covers a clock that moved backward. Example with a
                    // valid time of 60000: checked at 1000000 and now 1070000 gives 1060000 <
                    // 1070000, so a refresh starts; now 1050000 leaves it fresh.
                    if ((result.CheckedTimeInMilli + GetValidTimeInMilli() < checkedTimeInMilli) || (checkedTimeInMilli < result.CheckedTimeInMilli))
                    {
                        // The fetch and save run in the background, and the caller does not wait.
                        // The result returned is the one read from the cache before the
                        // fetch, so the fresh data shows up only on the next call. A failed fetch
                        // leaves the cache as it was.
                        Task.Run(async () =>
                        {
                            // Runs on a thread-pool task that captures the instance field, so the
                            // refresh uses the manager's account proxy even after this method has
                            // returned.
                            var getAppInfoResult = await GetAppInfoFromUriAsync(_accountProxy, serviceUri, groupId, appId).ConfigureAwait(false);
                            if (GetAppInfoStatus.Ok != getAppInfoResult.Status)
                            {
                                return;
                            }

                            // The service URI string is the cache key here, matching the key used
                            // by the read above, so the next UseCache call finds this entry.
                            var saveResult = await SetAppInfoToPreferencesAsync(accountId, getAppInfoResult, serviceUri.ToString(), checkedTimeInMilli).ConfigureAwait(false);
                            if (!saveResult)
                            {
                                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Can not save app info in async", "OnGetAppInfoAsync");
                            }
                        });
                    }

                    // The data from cache file.
                    return result;
                }

                // Any sync type other than UseCache always goes to the server; the cached result
                // read above is discarded.
                result = await GetAppInfoFromUriAsync(_accountProxy, serviceUri, groupId, appId).ConfigureAwait(false);
                if (GetAppInfoStatus.Ok != result.Status)
                {
                    // Error occurred. Return immediately!!
                    return result;
                }

                {
                    // A failed save is only logged; the caller still receives the fresh server
                    // result.
                    var saveResult = await SetAppInfoToPreferencesAsync(accountId, result, serviceUri.ToString(), checkedTimeInMilli).ConfigureAwait(false);
                    if (!saveResult)
                    {
                        Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Can not save app info in async", "OnGetAppInfoAsync");
                    }
                }

                return result;
            }

            /// <summary>
            /// Async group app list lookup, following the same cache-then-fetch scheme as app info
            /// but collecting all pages when it fetches.
            /// </summary>
            protected override async Task<GetGroupAppListResult> OnGetGroupAppListAsync(SyncType syncType, string groupId)
            {
                var accountId = _accountProxy.GetId();
                // Built with the default from and size of 0, so this URI identifies the whole list
                // for the group and is used only as the cache key; the real page requests build
                // their own URIs.
                var serviceUri = await GetGroupAppListServiceUriWithAsync(_accountProxy, groupId).ConfigureAwait(false);
                if (null == serviceUri)
                {
                    Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Invalid group app list service URI in async", "OnGetGroupAppListAsync");
                    return new GetGroupAppListResult { Status = GetGroupAppListStatus.InvalidUri };
                }

                // Read once here so the background task and the direct fetch both page with the
                // same size.
                var pageSize = GetGroupAppListPageSize();

                // The cache stores only the app ids; the read fills in total and end index from
                // the stored count, so cached and fetched results look alike to callers.
                var result = await GetGroupAppListFromPreferencesAsync(accountId, serviceUri.ToString()).ConfigureAwait(false);
                var checkedTime = Braribex.Vita.Core.Util.Convert.ToTimestampInMilli(DateTime.UtcNow);
                if (SyncType.UseCache == syncType)
                {
                    // Same freshness test as app info: an entry older than the valid time or
                    // stamped in the future triggers a background refresh of every page.
                    if ((result.CheckedTime + GetValidTimeInMilli() < checkedTime) || (checkedTime < result.CheckedTime))
                    {
                        Task.Run(async () =>
                        {
                            var getGroupAppListResult = await GetGroupAppListFromUriAsync(_accountProxy, groupId, pageSize).ConfigureAwait(false);
                            if (GetGroupAppListStatus.Ok != getGroupAppListResult.Status)
                            {
                                return;
                            }

                            // Only the collected ids are saved; page indices are not cached and
                            // are rebuilt from the count on read.
                            var saveResult = await SetGroupAppListToPreferencesAsync(accountId, getGroupAppListResult.GroupAppList, serviceUri.ToString(), checkedTime).ConfigureAwait(false);
                            if (!saveResult)
                            {
                                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Can not save group app list in async", "OnGetGroupAppListAsync");
                            }
                        });
                    }

                    // The data from cache file.
                    return result;
                }

                // Fetches every page synchronously within this call; an error on any page is
                // returned without touching the cache.
                result = await GetGroupAppListFromUriAsync(_accountProxy, groupId, pageSize).ConfigureAwait(false);
                if (GetGroupAppListStatus.Ok != result.Status)
                {
                    // Error occurred. Return immediately!!
                    return result;
                }

                {
                    var saveResult = await SetGroupAppListToPreferencesAsync(accountId, result.GroupAppList, serviceUri.ToString(), checkedTime).ConfigureAwait(false);
                    if (!saveResult)
                    {
                        Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Can not save group app list in async", "OnGetGroupAppListAsync");
                    }
                }

                return result;
            }

            /// <summary>
            /// Async subscriber list lookup. The subscriber list is cached per account, since its
            /// URI carries no per-call parameters.
            /// </summary>
            protected override async Task<GetSubscriberListResult> OnGetSubscriberListAsync(SyncType syncType)
            {
                var accountId = _accountProxy.GetId();
                // This first URI is the one whose string is hashed into the cache key for both
                // reading and saving.
                var serviceUri = await GetSubscriberListServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
                if (null == serviceUri)
                {
                    Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Invalid subscriber list service URI in async", "OnGetSubscriberListAsync");
                    return new GetSubscriberListResult { Status = GetSubscriberListStatus.InvalidUri };
                }

                var result = await GetSubscriberListFromPreferencesAsync(accountId, serviceUri.ToString()).ConfigureAwait(false);
                var checkedTime = Braribex.Vita.Core.Util.Convert.ToTimestampInMilli(DateTime.UtcNow);
                if (SyncType.UseCache == syncType)
                {
                    // A stale or future-stamped entry starts a background refresh while the cached
                    // result is returned to the caller.
                    if ((result.CheckedTime + GetValidTimeInMilli() < checkedTime) || (checkedTime < result.CheckedTime))
                    {
                        Task.Run(async () =>
                        {
                            // The request URI is resolved again inside the task, while the save
                            // below still keys the entry by the URI resolved at the start of the
                            // method.
                            var getSubscriberListResult = await GetSubscriberListFromUriAsync(_accountProxy, await GetSubscriberListServiceUriWithAsync(_accountProxy).ConfigureAwait(false)).ConfigureAwait(false);
                            if (GetSubscriberListStatus.Ok != getSubscriberListResult.Status)
                            {
                                return;
                            }

                            var saveResult = await SetSubscriberListToPreferencesAsync(accountId, getSubscriberListResult.SubscriberList, serviceUri.ToString(), checkedTime).ConfigureAwait(false);
                            if (!saveResult)
                            {
                                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Can not save subscriber list in async", "OnGetSubscriberListAsync");
                            }
                        });
                    }

                    // The data from cache file.
                    return result;
                }

                // As in the background task, the URI is resolved again for the request itself.
                result = await GetSubscriberListFromUriAsync(_accountProxy, await GetSubscriberListServiceUriWithAsync(_accountProxy).ConfigureAwait(false)).ConfigureAwait(false);
                if (GetSubscriberListStatus.Ok != result.Status)
                {
                    // Error occurred. Return immediately!!
                    return result;
                }

                {
                    // The save is keyed by the first URI so the cache read at the start of the
                    // next call finds it.
                    var saveResult = await SetSubscriberListToPreferencesAsync(accountId, result.SubscriberList, serviceUri.ToString(), checkedTime).ConfigureAwait(false);
                    if (!saveResult)
                    {
                        Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Can not save subscriber list in async", "OnGetSubscriberListAsync");
                    }
                }

                return result;
            }

            /// <summary>
            /// App-list selection is never cached: it resolves the selection URI and posts
            /// directly.
            /// </summary>
            protected override async Task<SelectAppListResult> OnSelectAppListAsync(string planId, List<string> appIdList)
            {
                var serviceUri = await GetAppListSelectionServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
                if (null == serviceUri)
                {
                    Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Invalid app list selection service URI in async", "OnSelectAppListAsync");
                    return new SelectAppListResult { Status = SelectAppListStatus.InvalidUri };
                }

                return await SelectAppListFromUriAsync(_accountProxy, serviceUri, planId, appIdList).ConfigureAwait(false);
            }

            /// <summary>
            /// Posts the selection with the same retry shape as the app info fetch, including the
            /// fallback to the last error body. The request body is rebuilt on every attempt from
            /// the plan id and app ids.
            /// </summary>
            private static async Task<SelectAppListResult> SelectAppListFromUriAsync(AccountProxy accountProxy, Uri uri, string planId, List<string> appIdList)
            {
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                var content = string.Empty;
                var errorContent = string.Empty;
                for (var i = connectionRetryCount; i >= 0; i--)
                {
                    if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (null == serviceRequest)
                    {
                        return new SelectAppListResult { Status = SelectAppListStatus.InvalidUri };
                    }

                    // POST with JSON in both directions; the body holds the plan id and the
                    // non-blank app ids.
                    var serviceResponse = await serviceRequest.SetVerb("POST").SetBody(GetSelectAppListRequestBody(planId, appIdList)).SetAccept("application/json").SetContentType("application/json").ProcessAsync().ConfigureAwait(false);
                    if (ServiceResponse.ResponseStatus.Ok == serviceResponse.Status)
                    {
                        content = serviceResponse.Content;
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            break;
                        }
                    }

                    if (ServiceResponse.ResponseStatus.ServerError == serviceResponse.Status)
                    {
                        return new SelectAppListResult { Status = SelectAppListStatus.ServerError };
                    }

                    if (ServiceResponse.ResponseStatus.NotAvailable == serviceResponse.Status)
                    {
                        return new SelectAppListResult { Status = SelectAppListStatus.ServerNotAvailable };
                    }

                    errorContent = serviceResponse.Content;
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                // Falling back to the error body matters here: a failed selection answered with an
                // errors object is then parsed to UnableToSelect instead of InvalidData.
                if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(errorContent))
                {
                    content = errorContent;
                }

                return ParseSelectAppListResultFrom(content);
            }

            /// <summary>
            /// Writes app info into the account's repository and commits it. A blank account id or
            /// null data returns false without loading anything; otherwise the result is the
            /// commit's own success value.
            /// </summary>
            private static async Task<bool> SetAppInfoToPreferencesAsync(string accountId, GetAppInfoResult data, string url, long checkedTime)
            {
                if (string.IsNullOrWhiteSpace(accountId) || null == data)
                {
                    return false;
                }

                // The whole repository is loaded, changed in memory by the helper and committed as
                // a unit.
                var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(GetRepositoryLabel(accountId)).ConfigureAwait(false);
                // The helper returns null only when there was no repository to write into, which
                // is reported here as a failed save.
                preferences = DoSetAppInfoToPreferences(preferences, data, GetChecksumKey(accountId, url, ChecksumKeyTypeAppInfo), checkedTime);
                if (null == preferences)
                {
                    return false;
                }

                return await preferences.CommitAsync().ConfigureAwait(false);
            }

            /// <summary>
            /// Same load, change, commit sequence as the app info save, for a list of app ids.
            /// </summary>
            private static async Task<bool> SetGroupAppListToPreferencesAsync(string accountId, List<string> data, string url, long checkedTime)
            {
                if (string.IsNullOrWhiteSpace(accountId) || null == data)
                {
                    return false;
                }

                var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(GetRepositoryLabel(accountId)).ConfigureAwait(false);
                preferences = DoSetGroupAppListToPreferences(preferences, data, GetChecksumKey(accountId, url, ChecksumKeyTypeGroupAppList), checkedTime);
                if (null == preferences)
                {
                    return false;
                }

                return await preferences.CommitAsync().ConfigureAwait(false);
            }

            /// <summary>
            /// Same load, change, commit sequence for subscriber records and their transactions.
            /// </summary>
            private static async Task<bool> SetSubscriberListToPreferencesAsync(string accountId, List<SubscriberInfo> data, string url, long checkedTime)
            {
                if (string.IsNullOrWhiteSpace(accountId) || null == data)
                {
                    return false;
                }

                var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(GetRepositoryLabel(accountId)).ConfigureAwait(false);
                preferences = DoSetSubscriberListToPreferences(preferences, data, GetChecksumKey(accountId, url, ChecksumKeyTypeSubscriberList), checkedTime);
                if (null == preferences)
                {
                    return false;
                }

                return await preferences.CommitAsync().ConfigureAwait(false);
            }

            /// <summary>
            /// Every manager gets its own proxy; it has no account until one of the OnSetAccount
            /// overloads is called.
            /// </summary>
            public DefaultSubscriptionManager()
            {
                _accountProxy = new AccountProxy();
            }

            /// <summary>
            /// Turns a JSON array of strings into a list, dropping blank entries. A null or empty
            /// array yields a new empty list, never null, so selection results always carry four
            /// usable lists.
            /// </summary>
            private static List<string> ConvertJsonArrayToStringList(JsonArray jsonArray)
            {
                if (null == jsonArray || jsonArray.Size() <= 0)
                {
                    return new List<string>();
                }

                var result = new List<string>();

                var size = jsonArray.Size();
                for (var i = 0; i < size; ++i)
                {
                    var element = jsonArray.ParseString(i);
                    if (!string.IsNullOrWhiteSpace(element))
                    {
                        result.Add(element);
                    }
                }

                return result;
            }

            /// <summary>
            /// Reads a cached app info entry. It returns InvalidData when the account id is blank,
            /// the data value is missing or does not decrypt to text, the text is not a JSON
            /// object, or the stored timestamp is negative; otherwise it rebuilds the result with
            /// Status Ok.
            /// </summary>
            private static GetAppInfoResult DoGetAppInfoFromPreferences(Preferences preferences, string accountId, string url)
            {
                if (string.IsNullOrWhiteSpace(accountId))
                {
                    return new GetAppInfoResult { Status = GetAppInfoStatus.InvalidData };
                }

                // The key is a hash of account id, URL and type, so the same account and URL can
                // hold app info, group list and subscriber list side by side.
                var key = GetChecksumKey(accountId, url, ChecksumKeyTypeAppInfo);

                // Stored values are hex-encoded ciphertext; the null-conditional keeps a missing
                // entry from reaching the decryptor and turns it into an empty-content failure
                // instead.
                var content = preferences.ParseString(key + KeySuffixData)?.DecryptFromHex();
                if (string.IsNullOrWhiteSpace(content))
                {
                    return new GetAppInfoResult { Status = GetAppInfoStatus.InvalidData };
                }

                var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
                if (null == jsonObject)
                {
                    return new GetAppInfoResult { Status = GetAppInfoStatus.InvalidData };
                }

                // The timestamp is read only after the payload parses, so a payload written
                // without its timestamp, or with a negative one, is rejected as a whole.
                var checkedTimeInMilli = preferences.ParseLong(key + KeySuffixTimestampInMilli);
                if (checkedTimeInMilli < 0)
                {
                    return new GetAppInfoResult { Status = GetAppInfoStatus.InvalidData };
                }

                // Field values come back exactly as the writer stored them; group and plan ids
                // that were blank when saved were not written and are read from absent keys.
                return new GetAppInfoResult
                {
                    CheckedTimeInMilli = checkedTimeInMilli,
                    ChosenTimeInMilli = jsonObject.ParseLong(LocalCacheJsonKeyAppInfoChosenTimeInMilli),
                    EffectiveEndTimeInMilli = jsonObject.ParseLong(LocalCacheJsonKeyAppInfoEffectiveEndTimeInMilli),
                    GroupId = jsonObject.ParseString(LocalCacheJsonKeyAppInfoGroupId),
                    PlanId = jsonObject.ParseString(LocalCacheJsonKeyAppInfoPlanId),
                    Selected = jsonObject.ParseBool(LocalCacheJsonKeyAppInfoSelected),
                    Status = GetAppInfoStatus.Ok
                };
            }

            /// <summary>
            /// Base URI precedence is configuration, then the country settings' subscription
            /// service URI, then the built-in default. The country value is passed as the
            /// configuration default, so a configured value always overrides it.
            /// </summary>
            private static Uri DoGetAppInfoServiceUriWith(CountrySettingManager.CountrySettings countrySettings, string groupId, string appId)
            {
                // If the configuration exists, get the value from the configuration object.
                // If not, use the URI got from the country settings.
                // If both of them do not exist, use the default value.
                var baseUri = Braribex.Vita.Core.Config.Config.GetInstance().Get("BraribexTellemexPlatformStoreSubscriptionBaseUri", countrySettings?.GetServiceBaseUri("subscription")?.ToString());
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = FeatureFactory.Internal.StoreSubscriptionBaseUri;
                }

                return new Uri(String.Format(baseUri.TrimEnd('/') + AppInfoUriPathTemplate, appId, groupId));
            }

            /// <summary>
            /// Same base URI resolution as the other services; the selection path carries no query
            /// parameters because the selection data travels in the POST body.
            /// </summary>
            private static Uri DoGetAppListSelectionServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
            {
                // If the configuration exists, get the value from the configuration object.
                // If not, use the URI got from the country settings.
                // If both of them do not exist, use the default value.
                var baseUri = Braribex.Vita.Core.Config.Config.GetInstance().Get("BraribexTellemexPlatformStoreSubscriptionBaseUri", countrySettings?.GetServiceBaseUri("subscription")?.ToString());
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = FeatureFactory.Internal.StoreSubscriptionBaseUri;
                }

                return new Uri(baseUri.TrimEnd('/') + AppListSelectionUriPath);
            }

            /// <summary>
            /// Reads a cached group app list. Failures on the account id, payload, timestamp or
            /// JSON array return InvalidData; otherwise the stored ids are returned with Status Ok.
            /// </summary>
            private static GetGroupAppListResult DoGetGroupAppListFromPreferences(Preferences preferences, string accountId, string url)
            {
                if (string.IsNullOrWhiteSpace(accountId))
                {
                    return new GetGroupAppListResult { Status = GetGroupAppListStatus.InvalidData };
                }

                var key = GetChecksumKey(accountId, url, ChecksumKeyTypeGroupAppList);

                var content = preferences.ParseString(key + KeySuffixData)?.DecryptFromHex();
                if (string.IsNullOrWhiteSpace(content))
                {
                    return new GetGroupAppListResult { Status = GetGroupAppListStatus.InvalidData };
                }

                var checkedTimeInMilli = preferences.ParseLong(key + KeySuffixTimestampInMilli);
                if (checkedTimeInMilli < 0)
                {
                    return new GetGroupAppListResult { Status = GetGroupAppListStatus.InvalidData };
                }

                // The result is created before the array is parsed, but a non-array payload
                // returns a new InvalidData result, so the timestamp set here is not kept in that
                // case.
                var result = new GetGroupAppListResult { CheckedTime = checkedTimeInMilli, Status = GetGroupAppListStatus.Ok };

                var jsonArray = JsonFactory.GetInstance().GetJsonArray(content);
                if (null == jsonArray)
                {
                    return new GetGroupAppListResult { Status = GetGroupAppListStatus.InvalidData };
                }

                // Null entries are skipped; duplicates were already removed when the list was
                // parsed from the server, so none are checked here.
                var size = jsonArray.Size();
                for (var i = 0; i < size; ++i)
                {
                    var appId = jsonArray.ParseString(i);
                    if (null != appId)
                    {
                        result.GroupAppList.Add(appId);
                    }
                }

                // Setting the end index equal to the total marks the cached list as complete,
                // matching the shape of a fully paged server result.
                result.GroupAppListTotalSize = result.GroupAppList.Count;
                result.GroupAppListToIndex = result.GroupAppListTotalSize;

                return result;
            }

            /// <summary>
            /// Same base URI resolution; the group id, start index and page size fill the query
            /// placeholders in that order.
            /// </summary>
            private static Uri DoGetGroupAppListServiceUriWith(CountrySettingManager.CountrySettings countrySettings, string groupId, int from, int size)
            {
                // If the configuration exists, get the value from the configuration object.
                // If not, use the URI got from the country settings.
                // If both of them do not exist, use the default value.
                var baseUri = Braribex.Vita.Core.Config.Config.GetInstance().Get("BraribexTellemexPlatformStoreSubscriptionBaseUri", countrySettings?.GetServiceBaseUri("subscription")?.ToString());
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = FeatureFactory.Internal.StoreSubscriptionBaseUri;
                }

                return new Uri(String.Format(baseUri.TrimEnd('/') + GroupAppListUriPathTemplate, groupId, from, size));
            }

            /// <summary>
            /// Reads a cached subscriber list, rejecting a blank account id, missing payload,
            /// negative timestamp or non-array payload with InvalidData; otherwise every stored
            /// subscriber and its transactions are rebuilt.
            /// </summary>
            private static GetSubscriberListResult DoGetSubscriberListFromPreferences(Preferences preferences, string accountId, string url)
            {
                if (string.IsNullOrWhiteSpace(accountId))
                {
                    return new GetSubscriberListResult { Status = GetSubscriberListStatus.InvalidData };
                }

                var key = GetChecksumKey(accountId, url, ChecksumKeyTypeSubscriberList);

                var content = preferences.ParseString(key + KeySuffixData)?.DecryptFromHex();
                if (string.IsNullOrWhiteSpace(content))
                {
                    return new GetSubscriberListResult { Status = GetSubscriberListStatus.InvalidData };
                }

                var checkedTimeInMilli = preferences.ParseLong(key + KeySuffixTimestampInMilli);
                if (checkedTimeInMilli < 0)
                {
                    return new GetSubscriberListResult { Status = GetSubscriberListStatus.InvalidData };
                }

                var result = new GetSubscriberListResult { CheckedTime = checkedTimeInMilli, Status = GetSubscriberListStatus.Ok };

                var jsonArray = JsonFactory.GetInstance().GetJsonArray(content);
                if (null == jsonArray)
                {
                    return new GetSubscriberListResult { Status = GetSubscriberListStatus.InvalidData };
                }

                // Entries that are not JSON objects are skipped, so one bad entry does not discard
                // the rest of the list.
                var size = jsonArray.Size();
                for (var i = 0; i < size; ++i)
                {
                    var jsonObject = jsonArray.ParseJsonObject(i);
                    if (null == jsonObject)
                    {
                        continue;
                    }

                    // Each subscriber gets a list even if no transaction array was stored, so
                    // TransactionList is never null in the rebuilt records.
                    var transactionList = new List<TransactionInfo>();
                    {
                        var txListJsonArray = jsonObject.ParseJsonArray(LocalCacheJsonKeySubscriberListTransList);
                        if (null != txListJsonArray)
                        {
                            var txListSize = txListJsonArray.Size();
                            for (var j = 0; j < txListSize; ++j)
                            {
                                var txJsonObject = txListJsonArray.ParseJsonObject(j);
                                if (null == txJsonObject)
                                {
                                    continue;
                                }

                                transactionList.Add(new TransactionInfo
                                {
                                    NewPaymentId = txJsonObject.ParseString(LocalCacheJsonKeySubscriberListTransListNewPaymentId),
                                    Index = txJsonObject.ParseInt(LocalCacheJsonKeySubscriberListTransListNumber),
                                    ProductMetaId = txJsonObject.ParseString(LocalCacheJsonKeySubscriberListTransListProductMetaId),
                                    Type = ParseTransactionType(txJsonObject.ParseString(LocalCacheJsonKeySubscriberListTransListSubHistory)),
                                    TimeType = ParsePeriodType(txJsonObject.ParseString(LocalCacheJsonKeySubscriberListTransListTimeType)),
                                    TimeValue = txJsonObject.ParseInt(LocalCacheJsonKeySubscriberListTransListTimeValue),
                                    CreateTime = txJsonObject.ParseLong(LocalCacheJsonKeySubscriberListTransListCreateTime),
                                    DateEffectiveStart = txJsonObject.ParseLong(LocalCacheJsonKeySubscriberListTransListDateEffectiveStart),
                                    DateNextCharge = txJsonObject.ParseLong(LocalCacheJsonKeySubscriberListTransListDateNextCharge)
                                });
                            }
                        }
                    }

                    // Unlike the server parser, this reader does not drop subscribers with blank
                    // group, plan or product ids; whatever was stored is returned.
                    result.SubscriberList.Add(new SubscriberInfo
                    {
                        CreateTimeInMilli = jsonObject.ParseLong(LocalCacheJsonKeySubscriberCreateTimeInMilli),
                        ExpiryTimeInMilli = jsonObject.ParseLong(LocalCacheJsonKeySubscriberExpiryTimeInMilli),
                        GroupId = jsonObject.ParseString(LocalCacheJsonKeySubscriberGroupId),
                        NextChargeTimeInMilli = jsonObject.ParseLong(LocalCacheJsonKeySubscriberNextChargeTimeInMilli),
                        PlanId = jsonObject.ParseString(LocalCacheJsonKeySubscriberPlanId),
                        ProductMetaId = jsonObject.ParseString(LocalCacheJsonKeySubscriberProductMetaId),
                        UserStatusV2 = ParseUserStatusV2(jsonObject.ParseString(LocalCacheJsonKeySubscriberUserStatusV2)),
                        TransactionList = transactionList
                    });
                }

                return result;
            }

            /// <summary>
            /// Same base URI resolution; the subscriber path is fixed, so this URI is identical for
            /// every call under the same settings.
            /// </summary>
            private static Uri DoGetSubscriberListServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
            {
                // If the configuration exists, get the value from the configuration object.
                // If not, use the URI got from the country settings.
                // If both of them do not exist, use the default value.
                var baseUri = Braribex.Vita.Core.Config.Config.GetInstance().Get("BraribexTellemexPlatformStoreSubscriptionBaseUri", countrySettings?.GetServiceBaseUri("subscription")?.ToString());
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = FeatureFactory.Internal.StoreSubscriptionBaseUri;
                }

                return new Uri(baseUri.TrimEnd('/') + SubscriberListUriPath);
            }

            /// <summary>
            /// Serializes app info into a compact JSON object and puts it, encrypted, into the
            /// repository next to its timestamp. If the key is blank or data is null, the
            /// repository comes back unchanged; only a null repository produces null.
            /// </summary>
            private static Preferences DoSetAppInfoToPreferences(Preferences preferences, GetAppInfoResult data, string key, long checkedTime)
            {
                if (string.IsNullOrWhiteSpace(key) || null == data)
                {
                    return preferences;
                }

                // The two times and the Selected flag are always written, while group and plan ids
                // are written only when not blank.
                var jsonObject = JsonFactory.GetInstance().CreateJsonObject();
                jsonObject.Put(LocalCacheJsonKeyAppInfoChosenTimeInMilli, data.ChosenTimeInMilli).Put(LocalCacheJsonKeyAppInfoEffectiveEndTimeInMilli, data.EffectiveEndTimeInMilli).Put(LocalCacheJsonKeyAppInfoSelected, data.Selected);
                if (!string.IsNullOrWhiteSpace(data.GroupId))
                {
                    jsonObject.Put(LocalCacheJsonKeyAppInfoGroupId, data.GroupId);
                }

                if (!string.IsNullOrWhiteSpace(data.PlanId))
                {
                    jsonObject.Put(LocalCacheJsonKeyAppInfoPlanId, data.PlanId);
                }

                // The JSON text is encrypted to hex before storing, which the reader reverses with
                // DecryptFromHex.
                var content = jsonObject.ToString();

                // The timestamp and the data are put in the same repository before one commit by
                // the caller, so they are saved together.
                return preferences?.Put(key + KeySuffixTimestampInMilli, checkedTime)?.Put(key + KeySuffixData, content.EncryptToHex());
            }

            /// <summary>
            /// Serializes the app ids as a JSON array, skipping null ids, and stores it encrypted
            /// next to its timestamp; the same blank-key and null-data rule as the app info writer
            /// applies.
            /// </summary>
            private static Preferences DoSetGroupAppListToPreferences(Preferences preferences, List<string> data, string key, long checkedTime)
            {
                if (string.IsNullOrWhiteSpace(key) || null == data)
                {
                    return preferences;
                }

                JsonArray jsonArray = JsonFactory.GetInstance().CreateJsonArray();
                foreach (var item in data)
                {
                    if (null != item)
                    {
                        jsonArray.Append(item);
                    }
                }

                var content = jsonArray.ToString();

                return preferences?.Put(key + KeySuffixTimestampInMilli, checkedTime)?.Put(key + KeySuffixData, content.EncryptToHex());
            }

            /// <summary>
            /// Serializes each subscriber, including its transaction list, into a JSON array under
            /// the short cache keys, skipping null subscribers and null transactions.
            /// </summary>
            private static Preferences DoSetSubscriberListToPreferences(Preferences preferences, List<SubscriberInfo> data, string key, long checkedTime)
            {
                if (string.IsNullOrWhiteSpace(key) || null == data)
                {
                    return preferences;
                }

                var jsonArray = JsonFactory.GetInstance().CreateJsonArray();
                foreach (var subscriber in data)
                {
                    if (null == subscriber)
                    {
                        continue;
                    }

                    var transList = JsonFactory.GetInstance().CreateJsonArray();
                    foreach (var transaction in subscriber.TransactionList)
                    {
                        if (null == transaction)
                        {
                            continue;
                        }

                        // Enum values are stored as their description strings; on reading,
                        // ParseTransactionType and ParsePeriodType match them back, and any string
                        // they do not recognise becomes Unknown.
                        transList.Append(JsonFactory.GetInstance().CreateJsonObject()
                            .Put(LocalCacheJsonKeySubscriberListTransListNewPaymentId, transaction.NewPaymentId)
                            .Put(LocalCacheJsonKeySubscriberListTransListNumber, transaction.Index)
                            .Put(LocalCacheJsonKeySubscriberListTransListProductMetaId, transaction.ProductMetaId)
                            .Put(LocalCacheJsonKeySubscriberListTransListSubHistory, transaction.Type.GetDescription())
                            .Put(LocalCacheJsonKeySubscriberListTransListTimeType, transaction.TimeType.GetDescription())
                            .Put(LocalCacheJsonKeySubscriberListTransListTimeValue, transaction.TimeValue)
                            .Put(LocalCacheJsonKeySubscriberListTransListCreateTime, transaction.CreateTime)
                            .Put(LocalCacheJsonKeySubscriberListTransListDateEffectiveStart, transaction.DateEffectiveStart)
                            .Put(LocalCacheJsonKeySubscriberListTransListDateNextCharge, transaction.DateNextCharge)
                        );
                    }

                    // The user status is stored as its description too, and the transaction array
                    // is nested under its own key so the reader can rebuild TransactionList.
                    jsonArray.Append(JsonFactory.GetInstance().CreateJsonObject()
                        .Put(LocalCacheJsonKeySubscriberCreateTimeInMilli, subscriber.CreateTimeInMilli)
                        .Put(LocalCacheJsonKeySubscriberExpiryTimeInMilli, subscriber.ExpiryTimeInMilli)
                        .Put(LocalCacheJsonKeySubscriberGroupId, subscriber.GroupId)
                        .Put(LocalCacheJsonKeySubscriberNextChargeTimeInMilli, subscriber.NextChargeTimeInMilli)
                        .Put(LocalCacheJsonKeySubscriberPlanId, subscriber.PlanId)
                        .Put(LocalCacheJsonKeySubscriberProductMetaId, subscriber.ProductMetaId)
                        .Put(LocalCacheJsonKeySubscriberUserStatusV2, subscriber.UserStatusV2.GetDescription())
                        .Put(LocalCacheJsonKeySubscriberListTransList, transList)
                    );
                }

                var content = jsonArray.ToString();

                return preferences?.Put(key + KeySuffixTimestampInMilli, checkedTime)?.Put(key + KeySuffixData, content.EncryptToHex());
            }

            /// <summary>
            /// Synchronous cache read; it loads the repository with the blocking call and uses the
            /// same parser as the async path.
            /// </summary>
            private static GetAppInfoResult GetAppInfoFromPreferences(string accountId, string url)
            {
                var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(GetRepositoryLabel(accountId));
                return DoGetAppInfoFromPreferences(preferences, accountId, url);
            }

            /// <summary>
            /// Synchronous twin of GetAppInfoFromUriAsync with identical retry, fallback and
            /// parsing rules, but with blocking token checks and requests.
            /// </summary>
            private static GetAppInfoResult GetAppInfoFromUri(AccountProxy accountProxy, Uri uri, string groupId, string appId)
            {
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                var content = string.Empty;
                var errorContent = string.Empty;
                for (var i = connectionRetryCount; i >= 0; i--)
                {
                    if (!accountProxy.TokenVerifyManually())
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (null == serviceRequest)
                    {
                        return new GetAppInfoResult { Status = GetAppInfoStatus.InvalidUri };
                    }

                    var serviceResponse = serviceRequest.SetAccept("application/json").Process();
                    if (ServiceResponse.ResponseStatus.Ok == serviceResponse.Status)
                    {
                        content = serviceResponse.Content;
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            break;
                        }
                    }

                    if (ServiceResponse.ResponseStatus.ServerError == serviceResponse.Status)
                    {
                        return new GetAppInfoResult { Status = GetAppInfoStatus.ServerError };
                    }

                    if (ServiceResponse.ResponseStatus.NotAvailable == serviceResponse.Status)
                    {
                        return new GetAppInfoResult { Status = GetAppInfoStatus.ServerNotAvailable };
                    }

                    errorContent = serviceResponse.Content;
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(errorContent))
                {
                    content = errorContent;
                }

                return ParseGetAppInfoResultFrom(content, groupId, appId);
            }

            /// <summary>
            /// Blocking variant of the app info URI builder; it fetches the country settings
            /// synchronously.
            /// </summary>
            private static Uri GetAppInfoServiceUriWith(AccountProxy accountProxy, string groupId, string appId)
            {
                return DoGetAppInfoServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings(), groupId, appId);
            }

            /// <summary>
            /// Derives a cache key as the SHA-1 hex digest of account id, URL and type joined by
            /// underscores, so any change in the URL or type gives a different key.
            /// </summary>
            private static string GetChecksumKey(string accountId, string url, string type)
            {
                return Sha1.GetInstance().GenerateInHex(accountId + "_" + url + "_" + type);
            }

            /// <summary>
            /// Reads the retry count from configuration and falls back to the built-in default when
            /// the value is negative or more than ten times the default. Example with a default of
            /// 3: a configured 50 becomes 3, while 30 is kept. The loops make this many attempts
            /// plus one.
            /// </summary>
            private static int GetConnectionRetryCount()
            {
                var defaultValue = FeatureFactory.Internal.StoreSubscriptionConnectionRetryCount;
                var value = Braribex.Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformStoreSubscriptionConnectionRetryCount", defaultValue);
                if (value < 0 || value > defaultValue * 10)
                {
                    value = defaultValue;
                }

                return value;
            }

            /// <summary>
            /// Same clamping as the retry count, but with a ceiling of a thousand times the
            /// default. Example with a default of 2: a configured 5000 becomes 2, while 2000 is
            /// kept. A configured 0 is allowed and makes retries follow one another with no wait.
            /// </summary>
            private static int GetConnectionRetryIntervalInSec()
            {
                var defaultValue = FeatureFactory.Internal.StoreSubscriptionConnectionRetryIntervalInSec;
                var value = Braribex.Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformStoreSubscriptionConnectionRetryIntervalInSec", defaultValue);
                if (value < 0 || value > defaultValue * 1000)
                {
                    value = defaultValue;
                }

                return value;
            }

            /// <summary>
            /// Synchronous cache read for the group app list, sharing the parser with the async
            /// path.
            /// </summary>
            private static GetGroupAppListResult GetGroupAppListFromPreferences(string accountId, string url)
            {
                var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(GetRepositoryLabel(accountId));
                return DoGetGroupAppListFromPreferences(preferences, accountId, url);
            }

            /// <summary>
            /// Synchronous twin of the paging loop: each page starts at the highest end index seen,
            /// and paging stops when that index reaches the highest total or any page fails.
            /// </summary>
            private static GetGroupAppListResult GetGroupAppListFromUri(AccountProxy accountProxy, string groupId, int pageSize)
            {
                var result = new GetGroupAppListResult { Status = GetGroupAppListStatus.Ok };

                var toIndex = 0;
                var totalSize = 0;
                do
                {
                    var getGroupAppListResultOfOnePage = GetGroupAppListFromUri(accountProxy, groupId, toIndex, pageSize);
                    if (GetGroupAppListStatus.Ok != getGroupAppListResultOfOnePage.Status)
                    {
                        // Error occurred. Return immediately!!
                        return getGroupAppListResultOfOnePage;
                    }

                    toIndex = Math.Max(toIndex, getGroupAppListResultOfOnePage.GroupAppListToIndex);
                    totalSize = Math.Max(totalSize, getGroupAppListResultOfOnePage.GroupAppListTotalSize);

                    // Append the current items into our total result.
                    result.GroupAppList.AddRange(getGroupAppListResultOfOnePage.GroupAppList);
                    result.GroupAppListToIndex = toIndex;
                    result.GroupAppListTotalSize = totalSize;
                } while (toIndex < totalSize);

                return result;
            }

            /// <summary>
            /// Synchronous single-page fetch with the same bounds check, retry rules and
            /// empty-content handling as its async twin.
            /// </summary>
            private static GetGroupAppListResult GetGroupAppListFromUri(AccountProxy accountProxy, string groupId, int from, int size)
            {
                var serviceUri = GetGroupAppListServiceUriWith(accountProxy, groupId, from, size);
                if (null == serviceUri)
                {
                    Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Invalid group app list service URI", "GetGroupAppListFromUri");
                    return new GetGroupAppListResult { Status = GetGroupAppListStatus.InvalidUri };
                }

                if (from < 0 || size <= 0)
                {
                    return new GetGroupAppListResult { Status = GetGroupAppListStatus.InvalidData };
                }

                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                var content = string.Empty;
                for (var i = connectionRetryCount; i >= 0; i--)
                {
                    if (!accountProxy.TokenVerifyManually())
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(serviceUri);
                    if (null == serviceRequest)
                    {
                        return new GetGroupAppListResult { Status = GetGroupAppListStatus.InvalidUri };
                    }

                    var serviceResponse = serviceRequest.SetAccept("application/json").Process();
                    if (ServiceResponse.ResponseStatus.Ok == serviceResponse.Status)
                    {
                        content = serviceResponse.Content;
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            break;
                        }
                    }

                    if (ServiceResponse.ResponseStatus.ServerError == serviceResponse.Status)
                    {
                        return new GetGroupAppListResult { Status = GetGroupAppListStatus.ServerError };
                    }

                    if (ServiceResponse.ResponseStatus.NotAvailable == serviceResponse.Status)
                    {
                        return new GetGroupAppListResult { Status = GetGroupAppListStatus.ServerNotAvailable };
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                return ParseGetGroupAppListResultFrom(content);
            }

            /// <summary>
            /// Page size from configuration, replaced by the default when negative or above ten
            /// times the default.
            /// </summary>
            private static int GetGroupAppListPageSize()
            {
                var defaultValue = FeatureFactory.Internal.StoreSubscriptionGroupAppListPageSize;
                var value = Braribex.Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformStoreSubscriptionGroupAppListPageSize", defaultValue);
                if (value < 0 || value > defaultValue * 10)
                {
                    value = defaultValue;
                }

                return value;
            }

            /// <summary>
            /// Blocking variant of the group app list URI builder; the zero defaults give the fixed
            /// cache-key URI.
            /// </summary>
            private static Uri GetGroupAppListServiceUriWith(AccountProxy accountProxy, string groupId, int from = 0, int size = 0)
            {
                return DoGetGroupAppListServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings(), groupId, from, size);
            }

            /// <summary>
            /// Names the per-account repository: the prefix plus the first 8 hex digits of the
            /// SHA-1 of the account id. A null id is hashed as an empty string, so every null-id
            /// call shares one repository.
            /// </summary>
            private static string GetRepositoryLabel(string accountId)
            {
                var realAccountId = accountId ?? string.Empty;
                return PrefixLabel + Sha1.GetInstance().GenerateInHex(realAccountId).Substring(0, 8);
            }

            /// <summary>
            /// Blocking variant of the selection URI builder.
            /// </summary>
            private static Uri GetAppListSelectionServiceUriWith(AccountProxy accountProxy)
            {
                return DoGetAppListSelectionServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings());
            }

            /// <summary>
            /// Builds the POST body as a JSON object with the plan id and an array of app ids,
            /// leaving out blank ids; the plan id key reuses the response key constant.
            /// </summary>
            private static string GetSelectAppListRequestBody(string planId, List<string> appIdList)
            {
                var appIds = JsonFactory.GetInstance().CreateJsonArray();
                foreach (var appId in appIdList)
                {
                    if (string.IsNullOrWhiteSpace(appId))
                    {
                        continue;
                    }

                    appIds.Append(appId);
                }

                return JsonFactory.GetInstance().CreateJsonObject().Put(ResponseJsonKeyAppInfoPlanId, planId).Put("appIds", appIds).ToString();
            }

            /// <summary>
            /// Synchronous cache read for the subscriber list.
            /// </summary>
            private static GetSubscriberListResult GetSubscriberListFromPreferences(string accountId, string url)
            {
                var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(GetRepositoryLabel(accountId));
                return DoGetSubscriberListFromPreferences(preferences, accountId, url);
            }

            /// <summary>
            /// Synchronous twin of GetSubscriberListFromUriAsync; NetworkError returns at once and
            /// any Ok response ends the loop, even with a blank body.
            /// </summary>
            private static GetSubscriberListResult GetSubscriberListFromUri(AccountProxy accountProxy, Uri uri)
            {
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                var content = string.Empty;
                for (var i = connectionRetryCount; i >= 0; i--)
                {
                    if (!accountProxy.TokenVerifyManually())
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (null == serviceRequest)
                    {
                        return new GetSubscriberListResult { Status = GetSubscriberListStatus.InvalidUri };
                    }

                    var serviceResponse = serviceRequest.SetAccept("application/json").Process();
                    if (ServiceResponse.ResponseStatus.Ok == serviceResponse.Status)
                    {
                        content = serviceResponse.Content;
                        break;
                    }

                    if (ServiceResponse.ResponseStatus.NetworkError == serviceResponse.Status)
                    {
                        return new GetSubscriberListResult { Status = GetSubscriberListStatus.NetworkError };
                    }

                    if (ServiceResponse.ResponseStatus.ServerError == serviceResponse.Status)
                    {
                        return new GetSubscriberListResult { Status = GetSubscriberListStatus.ServerError };
                    }

                    if (ServiceResponse.ResponseStatus.NotAvailable == serviceResponse.Status)
                    {
                        return new GetSubscriberListResult { Status = GetSubscriberListStatus.ServerNotAvailable };
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                return ParseGetSubscriberListResultFrom(content);
            }

            /// <summary>
            /// Blocking variant of the subscriber list URI builder.
            /// </summary>
            private static Uri GetSubscriberListServiceUriWith(AccountProxy accountProxy)
            {
                return DoGetSubscriberListServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings());
            }

            /// <summary>
            /// Synchronous app info lookup with the same rules as the async one: UseCache returns
            /// the cached result and may refresh it on a background task, while any other sync type
            /// fetches, saves and returns the server result.
            /// </summary>
            protected override GetAppInfoResult OnGetAppInfo(SyncType syncType, string groupId, string appId)
            {
                var accountId = _accountProxy.GetId();
                var serviceUri = GetAppInfoServiceUriWith(_accountProxy, groupId, appId);
                if (null == serviceUri)
                {
                    Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Invalid app info service URI", "OnGetAppInfo");
                    return new GetAppInfoResult { Status = GetAppInfoStatus.InvalidUri };
                }

                var result = GetAppInfoFromPreferences(accountId, serviceUri.ToString());
                var checkedTimeInMilli = Braribex.Vita.Core.Util.Convert.ToTimestampInMilli(DateTime.UtcNow);
                if (SyncType.UseCache == syncType)
                {
                    if ((result.CheckedTimeInMilli + GetValidTimeInMilli() < checkedTimeInMilli) || (checkedTimeInMilli < result.CheckedTimeInMilli))
                    {
                        // The refresh runs on a thread-pool task, so this call returns the cached
                        // result without waiting for the blocking fetch.
                        Task.Run(() =>
                        {
                            var getAppInfoResult = GetAppInfoFromUri(_accountProxy, serviceUri, groupId, appId);
                            if (GetAppInfoStatus.Ok != getAppInfoResult.Status)
                            {
                                return;
                            }

                            var saveResult = SetAppInfoToPreferences(accountId, getAppInfoResult, serviceUri.ToString(), checkedTimeInMilli);
                            if (!saveResult)
                            {
                                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Can not save app info", "OnGetAppInfo");
                            }
                        });
                    }

                    // The data from cache file.
                    return result;
                }

                // A failed fetch leaves the cache untouched and returns the failure status.
                result = GetAppInfoFromUri(_accountProxy, serviceUri, groupId, appId);
                if (GetAppInfoStatus.Ok != result.Status)
                {
                    // Error occurred. Return immediately!!
                    return result;
                }

                {
                    var saveResult = SetAppInfoToPreferences(accountId, result, serviceUri.ToString(), checkedTimeInMilli);
                    if (!saveResult)
                    {
                        Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Can not save app info", "OnGetAppInfo");
                    }
                }

                return result;
            }

            /// <summary>
            /// Synchronous group app list lookup: cache first, background refresh of all pages when
            /// stale in UseCache mode, otherwise a full paged fetch and save.
            /// </summary>
            protected override GetGroupAppListResult OnGetGroupAppList(SyncType syncType, string groupId)
            {
                var accountId = _accountProxy.GetId();
                var serviceUri = GetGroupAppListServiceUriWith(_accountProxy, groupId);
                if (null == serviceUri)
                {
                    Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Invalid group app list service URI", "OnGetGroupAppList");
                    return new GetGroupAppListResult { Status = GetGroupAppListStatus.InvalidUri };
                }

                var pageSize = GetGroupAppListPageSize();

                var result = GetGroupAppListFromPreferences(accountId, serviceUri.ToString());
                var checkedTime = Braribex.Vita.Core.Util.Convert.ToTimestampInMilli(DateTime.UtcNow);
                if (SyncType.UseCache == syncType)
                {
                    if ((result.CheckedTime + GetValidTimeInMilli() < checkedTime) || (checkedTime < result.CheckedTime))
                    {
                        // The background task fetches every page and saves the combined list; a
                        // failure on any page leaves the previous cache in place.
                        Task.Run(() =>
                        {
                            var getGroupAppListResult = GetGroupAppListFromUri(_accountProxy, groupId, pageSize);
                            if (GetGroupAppListStatus.Ok != getGroupAppListResult.Status)
                            {
                                return;
                            }

                            var saveResult = SetGroupAppListToPreferences(accountId, getGroupAppListResult.GroupAppList, serviceUri.ToString(), checkedTime);
                            if (!saveResult)
                            {
                                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Can not save group app list", "OnGetGroupAppList");
                            }
                        });
                    }

                    // The data from cache file.
                    return result;
                }

                result = GetGroupAppListFromUri(_accountProxy, groupId, pageSize);
                if (GetGroupAppListStatus.Ok != result.Status)
                {
                    // Error occurred. Return immediately!!
                    return result;
                }

                {
                    var saveResult = SetGroupAppListToPreferences(accountId, result.GroupAppList, serviceUri.ToString(), checkedTime);
                    if (!saveResult)
                    {
                        Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Can not save group app list", "OnGetGroupAppList");
                    }
                }

                return result;
            }

            /// <summary>
            /// Synchronous subscriber list lookup; unlike the async version, the fetch reuses the
            /// URI resolved at the start instead of resolving it again.
            /// </summary>
            protected override GetSubscriberListResult OnGetSubscriberList(SyncType syncType)
            {
                var accountId = _accountProxy.GetId();
                var serviceUri = GetSubscriberListServiceUriWith(_accountProxy);
                if (null == serviceUri)
                {
                    Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Invalid subscriber list service URI", "OnGetSubscriberList");
                    return new GetSubscriberListResult { Status = GetSubscriberListStatus.InvalidUri };
                }

                var result = GetSubscriberListFromPreferences(accountId, serviceUri.ToString());
                var checkedTime = Braribex.Vita.Core.Util.Convert.ToTimestampInMilli(DateTime.UtcNow);
                if (SyncType.UseCache == syncType)
                {
                    if ((result.CheckedTime + GetValidTimeInMilli() < checkedTime) || (checkedTime < result.CheckedTime))
                    {
                        Task.Run(() =>
                        {
                            // The same URI serves for the request and the cache key here.
                            var getSubscriberListResult = GetSubscriberListFromUri(_accountProxy, serviceUri);
                            if (GetSubscriberListStatus.Ok != getSubscriberListResult.Status)
                            {
                                return;
                            }

                            var saveResult = SetSubscriberListToPreferences(accountId, getSubscriberListResult.SubscriberList, serviceUri.ToString(), checkedTime);
                            if (!saveResult)
                            {
                                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Can not save subscriber list", "OnGetSubscriberList");
                            }
                        });
                    }

                    // The data from cache file.
                    return result;
                }

                result = GetSubscriberListFromUri(_accountProxy, serviceUri);
                if (GetSubscriberListStatus.Ok != result.Status)
                {
                    // Error occurred. Return immediately!!
                    return result;
                }

                {
                    var saveResult = SetSubscriberListToPreferences(accountId, result.SubscriberList, serviceUri.ToString(), checkedTime);
                    if (!saveResult)
                    {
                        Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Can not save subscriber list", "OnGetSubscriberList");
                    }
                }

                return result;
            }

            /// <summary>
            /// Synchronous selection; never cached, and it returns the server's verdict directly.
            /// </summary>
            protected override SelectAppListResult OnSelectAppList(string planId, List<string> appIdList)
            {
                var serviceUri = GetAppListSelectionServiceUriWith(_accountProxy);
                if (null == serviceUri)
                {
                    Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Invalid app list selection service URI", "OnSelectAppList");
                    return new SelectAppListResult { Status = SelectAppListStatus.InvalidUri };
                }

                return SelectAppListFromUri(_accountProxy, serviceUri, planId, appIdList);
            }

            /// <summary>
            /// Cache lifetime in milliseconds from configuration with a built-in default; unlike
            /// the retry settings, no range check is applied.
            /// </summary>
            private static int GetValidTimeInMilli()
            {
                return Braribex.Vita.Core.Config.Config.GetInstance().GetInt("BraribexTellemexPlatformStoreSubscriptionValidTimeInMilli", FeatureFactory.Internal.StoreSubscriptionValidTimeInMilli);
            }

            /// <summary>
            /// Binds the full account object to the proxy and returns this manager so calls can be
            /// chained.
            /// </summary>
            protected override SubscriptionManager OnSetAccount(Identity.Account account)
            {
                _accountProxy.SetAccount(account);
                return this;
            }

            /// <summary>
            /// Sets the fallback id and token on the proxy, used when no account object has been
            /// bound.
            /// </summary>
            protected override SubscriptionManager OnSetAccount(string accountId, string accountToken)
            {
                _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
                return this;
            }

            /// <summary>
            /// Group ids come from configuration, with built-in defaults when no value is
            /// configured; they are not looked up from the service.
            /// </summary>
            protected override string OnGetGroupIdForPcvrAndAio()
            {
                return Braribex.Vita.Core.Config.Config.GetInstance().Get("BraribexTellemexPlatformStoreSubscriptionGroupIdForPcvrAndAio", FeatureFactory.Internal.StoreSubscriptionGroupIdForPcvrAndAio);
            }

            protected override string OnGetGroupIdForAioOnly()
            {
                return Braribex.Vita.Core.Config.Config.GetInstance().Get("BraribexTellemexPlatformStoreSubscriptionGroupIdForAioOnly", FeatureFactory.Internal.StoreSubscriptionGroupIdForAioOnly);
            }

            /// <summary>
            /// Maps a status string to the enum by comparing it with each value's description,
            /// case-sensitively. Blank or unmatched strings become Unknown, so a new status from
            /// the server does not fail parsing.
            /// </summary>
            private static SubscriptionUserStatusV2 ParseUserStatusV2(string content)
            {
                if (string.IsNullOrWhiteSpace(content))
                {
                    return SubscriptionUserStatusV2.Unknown;
                }

                if (SubscriptionUserStatusV2.Active.GetDescription().Equals(content))
                {
                    return SubscriptionUserStatusV2.Active;
                }

                if (SubscriptionUserStatusV2.Expired.GetDescription().Equals(content))
                {
                    return SubscriptionUserStatusV2.Expired;
                }

                if (SubscriptionUserStatusV2.Future.GetDescription().Equals(content))
                {
                    return SubscriptionUserStatusV2.Future;
                }

                if (SubscriptionUserStatusV2.Overdue.GetDescription().Equals(content))
                {
                    return SubscriptionUserStatusV2.Overdue;
                }

                if (SubscriptionUserStatusV2.PayDeclined.GetDescription().Equals(content))
                {
                    return SubscriptionUserStatusV2.PayDeclined;
                }

                if (SubscriptionUserStatusV2.UnderRenewal.GetDescription().Equals(content))
                {
                    return SubscriptionUserStatusV2.UnderRenewal;
                }

                return SubscriptionUserStatusV2.Unknown;
            }

            /// <summary>
            /// Maps a transaction type string to the enum the same way, with Unknown for blank or
            /// unmatched input.
            /// </summary>
            private static TransactionType ParseTransactionType(string transactionType)
            {
                if (string.IsNullOrWhiteSpace(transactionType))
                {
                    return TransactionType.Unknown;
                }

                if (TransactionType.Recurring.GetDescription().Equals(transactionType))
                {
                    return TransactionType.Recurring;
                }

                if (TransactionType.FreeTrial.GetDescription().Equals(transactionType))
                {
                    return TransactionType.FreeTrial;
                }

                if (TransactionType.Prepaid.GetDescription().Equals(transactionType))
                {
                    return TransactionType.Prepaid;
                }

                if (TransactionType.Redeem.GetDescription().Equals(transactionType))
                {
                    return TransactionType.Redeem;
                }

                return TransactionType.Unknown;
            }

            /// <summary>
            /// Maps a period type string to Month or Day by description, with Unknown for anything
            /// else.
            /// </summary>
            private static PeriodType ParsePeriodType(string type)
            {
                if (string.IsNullOrWhiteSpace(type))
                {
                    return PeriodType.Unknown;
                }

                if (PeriodType.Month.GetDescription().Equals(type))
                {
                    return PeriodType.Month;
                }

                if (PeriodType.Day.GetDescription().Equals(type))
                {
                    return PeriodType.Day;
                }

                return PeriodType.Unknown;
            }

            /// <summary>
            /// Parses an app info response and selects the first app whose app id and group id both
            /// equal the requested ones, case-sensitively. A body that is not an object, or lacks
            /// the apps array, gives InvalidResponse and is logged with its content.
            /// </summary>
            public static GetAppInfoResult ParseGetAppInfoResultFrom(string content, string groupId, string appId)
            {
                var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
                if (null == jsonObject)
                {
                    Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Can not parse app info result: " + content, "ParseGetAppInfoResultFrom");
                    return new GetAppInfoResult { Status = GetAppInfoStatus.InvalidResponse };
                }

                var apps = jsonObject.ParseJsonArray(ResponseJsonKeyAppInfoApps);
                if (null == apps)
                {
                    Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Can not parse app info: " + content, "ParseGetAppInfoResultFrom");
                    return new GetAppInfoResult { Status = GetAppInfoStatus.InvalidResponse };
                }

                var result = new GetAppInfoResult { Status = GetAppInfoStatus.Ok };

                var size = apps.Size();
                for (var i = 0; i < size; ++i)
                {
                    var app = apps.ParseJsonObject(i);
                    if (null == app)
                    {
                        continue;
                    }

                    // Entries with a missing or different app id or group id are skipped; when no
                    // entry matches, the result is still Ok but its fields, including Selected,
                    // are left unset.
                    var processAppId = app.ParseString(ResponseJsonKeyAppInfoAppId);
                    if (string.IsNullOrWhiteSpace(processAppId) || !processAppId.Equals(appId))
                    {
                        continue;
                    }

                    var processGroupId = app.ParseString(ResponseJsonKeyAppInfoGroupId);
                    if (string.IsNullOrWhiteSpace(processGroupId) || !processGroupId.Equals(groupId))
                    {
                        continue;
                    }

                    // Only a match sets Selected to true, and the loop stops at the first match.
                    result.ChosenTimeInMilli = app.ParseLong(ResponseJsonKeyAppInfoChosenTms);
                    result.EffectiveEndTimeInMilli = app.ParseLong(ResponseJsonKeyAppInfoEffectiveEnd);
                    result.GroupId = processGroupId;
                    result.PlanId = app.ParseString(ResponseJsonKeyAppInfoPlanId);
                    result.Selected = true;
                    break;
                }

                return result;
            }

            /// <summary>
            /// Parses one page of the group app list into ids plus start index, end index and
            /// total. The end index is the response's start plus its size; for example, from 50 and
            /// size 50 give an end index of 100, which the paging loop uses as the next start.
            /// </summary>
            private static GetGroupAppListResult ParseGetGroupAppListResultFrom(string content)
            {
                var result = new GetGroupAppListResult();

                if (string.IsNullOrWhiteSpace(content))
                {
                    // Since the content is empty, we assume that the subscription status is unknown and return empty result.
                    result.Status = GetGroupAppListStatus.Ok;
                    return result;
                }

                var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
                if (null == jsonObject)
                {
                    Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Can not parse group app list result: " + content, "ParseGetGroupAppListResultFrom");
                    result.Status = GetGroupAppListStatus.InvalidResponse;
                    return result;
                }

                // The indices are set before the apps array is checked, so a page that lacks the
                // array still reports them alongside InvalidResponse.
                result.GroupAppListTotalSize = jsonObject.ParseInt(ResponseJsonKeyGroupAppListTotal);
                var from = jsonObject.ParseInt(ResponseJsonKeyGroupAppListFrom);
                result.GroupAppListFromIndex = from;
                        result.GroupAppListToIndex = from + jsonObject.ParseInt(ResponseJsonKeyGroupAppListSize);

                var apps = jsonObject.ParseJsonArray(ResponseJsonKeyGroupAppListGroupApps);
                if (null == apps)
                {
                    Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Can not parse group app list: " + content, "ParseGetGroupAppListResultFrom");
                    result.Status = GetGroupAppListStatus.InvalidResponse;
                    return result;
                }

                result.Status = GetGroupAppListStatus.Ok;

                var size = apps.Size();
                for (var i = 0; i < size; ++i)
                {
                    var app = apps.ParseJsonObject(i);
                    if (null == app)
                    {
                        continue;
                    }

                    var appId = app.ParseString(ResponseJsonKeyGroupAppListAppId);
                    if (string.IsNullOrWhiteSpace(appId))
                    {
                        continue;
                    }

                    // A repeated id within one page is logged and skipped; ids repeated across
                    // pages are not filtered by the paging loop.
                    if (result.GroupAppList.Contains(appId))
                    {
                        // The duplicated elements should not exist.
                        Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Warn("Find a duplicate app: " + appId, "ParseGetGroupAppListResultFrom");
                        continue;
                    }

                    result.GroupAppList.Add(appId);
                }

                return result;
            }

            /// <summary>
            /// Parses the subscriber list. Blank content yields Ok with an empty list, while
            /// content that is not an object with a subscribers array yields InvalidResponse and is
            /// logged.
            /// </summary>
            private static GetSubscriberListResult ParseGetSubscriberListResultFrom(string content)
            {
                if (string.IsNullOrWhiteSpace(content))
                {
                    return new GetSubscriberListResult { Status = GetSubscriberListStatus.Ok };
                }

                var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
                // The null-conditional folds "not an object" and "no subscribers array" into one
                // check.
                var subscribers = jsonObject?.ParseJsonArray(ResponseJsonKeySubscriberListSubscribers);
                if (null == subscribers)
                {
                    Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Can not parse subscriber list: " + content, "ParseGetSubscriberListResultFrom");
                    return new GetSubscriberListResult { Status = GetSubscriberListStatus.InvalidResponse };
                }

                var result = new GetSubscriberListResult { Status = GetSubscriberListStatus.Ok };

                var size = subscribers.Size();
                for (var i = 0; i < size; ++i)
                {
                    var subscriber = subscribers.ParseJsonObject(i);
                    if (null == subscriber)
                    {
                        continue;
                    }

                    // A subscriber is kept only if its group id, plan id and product meta id are
                    // all non-blank; any missing one drops that subscriber and parsing continues.
                    var groupId = subscriber.ParseString(ResponseJsonKeySubscriberListGroupId);
                    if (string.IsNullOrWhiteSpace(groupId))
                    {
                        continue;
                    }

                    var planId = subscriber.ParseString(ResponseJsonKeySubscriberListPlanId);
                    if (string.IsNullOrWhiteSpace(planId))
                    {
                        continue;
                    }

                    var productMetaId = subscriber.ParseString(ResponseJsonKeySubscriberListProductMetaId);
                    if (string.IsNullOrWhiteSpace(productMetaId))
                    {
                        continue;
                    }

                    var transactionList = new List<TransactionInfo>();
                    {
                        var txListJsonArray = subscriber.ParseJsonArray(ResponseJsonKeySubscriberListTransList);
                        if (null != txListJsonArray)
                        {
                            var txListSize = txListJsonArray.Size();
                            for (var j = 0; j < txListSize; ++j)
                            {
                                var txJsonObject = txListJsonArray.ParseJsonObject(j);
                                if (null == txJsonObject)
                                {
                                    continue;
                                }

                                transactionList.Add(new TransactionInfo
                                {
                                    NewPaymentId = txJsonObject.ParseString(ResponseJsonKeySubscriberListTransListNewPaymentId),
                                    Index = txJsonObject.ParseInt(ResponseJsonKeySubscriberListTransListNumber),
                                    ProductMetaId = txJsonObject.ParseString(ResponseJsonKeySubscriberListTransListProductMetaId),
                                    Type = ParseTransactionType(txJsonObject.ParseString(ResponseJsonKeySubscriberListTransListSubHistory)),
                                    TimeType = ParsePeriodType(txJsonObject.ParseString(ResponseJsonKeySubscriberListTransListTimeType)),
                                    TimeValue = txJsonObject.ParseInt(ResponseJsonKeySubscriberListTransListTimeValue),
                                    CreateTime = txJsonObject.ParseLong(ResponseJsonKeySubscriberListTransListCreateTime),
                                    DateEffectiveStart = txJsonObject.ParseLong(ResponseJsonKeySubscriberListTransListDateEffectiveStart),
                                    DateNextCharge = txJsonObject.ParseLong(ResponseJsonKeySubscriberListTransListDateNextCharge)
                                });
                            }
                        }
                    }

                    // Server times and ids are copied as-is, while the status string goes through
                    // ParseUserStatusV2 so that unrecognised values become Unknown.
                    result.SubscriberList.Add(new SubscriberInfo
                    {
                        CreateTimeInMilli = subscriber.ParseLong(ResponseJsonKeySubscriberListCreateTime),
                        ExpiryTimeInMilli = subscriber.ParseLong(ResponseJsonKeySubscriberListDateExpiration),
                        GroupId = groupId,
                        NextChargeTimeInMilli = subscriber.ParseLong(ResponseJsonKeySubscriberListDateNextCharge),
                        PlanId = planId,
                        ProductMetaId = productMetaId,
                        UserStatusV2 = ParseUserStatusV2(subscriber.ParseString(ResponseJsonKeySubscriberListUserStatusV2)),
                        TransactionList = transactionList
                    });
                }

                return result;
            }

            /// <summary>
            /// Turns a selection response into a result. Blank content gives InvalidData, a body
            /// that is not a JSON object gives InvalidResponse, and any errors key gives
            /// UnableToSelect whatever else is present; otherwise the four app lists are filled.
            /// </summary>
            private static SelectAppListResult ParseSelectAppListResultFrom(string content)
            {
                if (string.IsNullOrWhiteSpace(content))
                {
                    Braribex.Vita.Core.Log.Logger.GetInstance(typeof(DefaultSubscriptionManager)).Error("Can not parse app list selection result: " + content, "ParseSelectAppListResultFrom");
                    return new SelectAppListResult { Status = SelectAppListStatus.InvalidData };
                }

                var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
                if (null == jsonObject)
                {
                    return new SelectAppListResult { Status = SelectAppListStatus.InvalidResponse };
                }

                if (jsonObject.HasKey(ResponseJsonKeyAppListSelectionErrors))
                {
                    return new SelectAppListResult { Status = SelectAppListStatus.UnableToSelect };
                }

                // Each list is built from its array and defaults to empty when the key is missing.
                return new SelectAppListResult
                {
                    AppListInDuplicate = ConvertJsonArrayToStringList(jsonObject.ParseJsonArray(ResponseJsonKeyAppListSelectionDuplicate)),
                    AppListInFail = ConvertJsonArrayToStringList(jsonObject.ParseJsonArray(ResponseJsonKeyAppListSelectionFail)),
                    AppListInSuccess = ConvertJsonArrayToStringList(jsonObject.ParseJsonArray(ResponseJsonKeyAppListSelectionSuccess)),
                    AppListNotInPlan = ConvertJsonArrayToStringList(jsonObject.ParseJsonArray(ResponseJsonKeyAppListSelectionAppNotInPlan)),
                    Status = SelectAppListStatus.Ok
                };
            }

            /// <summary>
            /// Synchronous twin of SelectAppListFromUriAsync with the same retry, error-body
            /// fallback and parsing rules.
            /// </summary>
            private static SelectAppListResult SelectAppListFromUri(AccountProxy accountProxy, Uri uri, string planId, List<string> appIdList)
            {
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                var content = string.Empty;
                var errorContent = string.Empty;
                for (var i = connectionRetryCount; i >= 0; i--)
                {
                    if (!accountProxy.TokenVerifyManually())
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (null == serviceRequest)
                    {
                        return new SelectAppListResult { Status = SelectAppListStatus.InvalidUri };
                    }

                    var serviceResponse = serviceRequest.SetVerb("POST").SetBody(GetSelectAppListRequestBody(planId, appIdList)).SetAccept("application/json").SetContentType("application/json").Process();
                    if (ServiceResponse.ResponseStatus.Ok == serviceResponse.Status)
                    {
                        content = serviceResponse.Content;
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            break;
                        }
                    }

                    if (ServiceResponse.ResponseStatus.ServerError == serviceResponse.Status)
                    {
                        return new SelectAppListResult { Status = SelectAppListStatus.ServerError };
                    }

                    if (ServiceResponse.ResponseStatus.NotAvailable == serviceResponse.Status)
                    {
                        return new SelectAppListResult { Status = SelectAppListStatus.ServerNotAvailable };
                    }

                    errorContent = serviceResponse.Content;
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(errorContent))
                {
                    content = errorContent;
                }

                return ParseSelectAppListResultFrom(content);
            }

            /// <summary>
            /// Synchronous save of app info: load the repository, put the timestamp and encrypted
            /// data, then commit; a blank account id or null data returns false without loading.
            /// </summary>
            private static bool SetAppInfoToPreferences(string accountId, GetAppInfoResult data, string url, long checkedTime)
            {
                if (string.IsNullOrWhiteSpace(accountId) || null == data)
                {
                    return false;
                }

                var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(GetRepositoryLabel(accountId));
                preferences = DoSetAppInfoToPreferences(preferences, data, GetChecksumKey(accountId, url, ChecksumKeyTypeAppInfo), checkedTime);
                if (null == preferences)
                {
                    return false;
                }

                return preferences.Commit();
            }

            /// <summary>
            /// Synchronous save of the app ids with the same load, change and commit steps.
            /// </summary>
            private static bool SetGroupAppListToPreferences(string accountId, List<string> data, string url, long checkedTime)
            {
                if (string.IsNullOrWhiteSpace(accountId) || null == data)
                {
                    return false;
                }

                var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(GetRepositoryLabel(accountId));
                preferences = DoSetGroupAppListToPreferences(preferences, data, GetChecksumKey(accountId, url, ChecksumKeyTypeGroupAppList), checkedTime);
                if (null == preferences)
                {
                    return false;
                }

                return preferences.Commit();
            }

            /// <summary>
            /// Synchronous save of subscriber records with the same load, change and commit steps.
            /// </summary>
            private static bool SetSubscriberListToPreferences(string accountId, List<SubscriberInfo> data, string url, long checkedTime)
            {
                if (string.IsNullOrWhiteSpace(accountId) || null == data)
                {
                    return false;
                }

                var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(GetRepositoryLabel(accountId));
                preferences = DoSetSubscriberListToPreferences(preferences, data, GetChecksumKey(accountId, url, ChecksumKeyTypeSubscriberList), checkedTime);
                if (null == preferences)
                {
                    return false;
                }

                return preferences.Commit();
            }
        }
    }
}
