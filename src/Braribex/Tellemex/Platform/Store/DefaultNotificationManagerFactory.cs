/*
 * Builds notification managers bound to an account. Through the nested manager, it fetches that
 * account's notification list either from a local preference cache or from a remote service. The
 * factory uses the Account overload of SetAccount when an identity object is present, and
 * otherwise the id-and-token pair. Each fetch path has a blocking form and an async form that
 * follow the same steps: read the cached entry keyed by a SHA-1 of account id and service URL,
 * stop there for UseCache, otherwise call the service with bounded retries and write the outcome
 * back under the same key. Retry count, retry interval and base URL come from Config, with
 * FeatureFactory supplying the defaults.
 */
namespace Braribex.Tellemex.Platform.Store
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Vita.Core.Config;
    using Vita.Core.Crypto;
    using Vita.Core.Json;
    using Vita.Core.Log;
    using Vita.Core.Preference;
    using Vita.Core.Util;
    using Identity;
    using Preference;
    using Util;
    using Convert = Vita.Core.Util.Convert;

    internal class DefaultNotificationManagerFactory : NotificationManagerFactory
    {
        public DefaultNotificationManagerFactory(string accountId, string accountToken) : base(accountId, accountToken)
        {
        }

        public DefaultNotificationManagerFactory(Account accountIdentity) : base(accountIdentity)
        {
        }

        /// <summary>
        /// Prefers the full Account identity; the id and token pair is used only when no identity
        /// object was given to the constructor.
        /// </summary>
        protected override NotificationManager OnGetNotificationManager()
        {
            var notificationManager = new DefaultNotificationManager();
            if (AccountIdentity != null)
            {
                return notificationManager.SetAccount(AccountIdentity);
            }

            return notificationManager.SetAccount(AccountId, AccountToken);
        }

        /// <summary>
        /// Holds one AccountProxy for its lifetime. The account set through OnSetAccount supplies
        /// both the authentication for each fetch and the id that goes into the cache key.
        /// </summary>
        public class DefaultNotificationManager : NotificationManager
        {
            /// <summary>
            /// The three suffixes are appended to the same SHA-1 hex key, so each account-and-URL
            /// pair owns three preference entries: the raw response, the next allowed retry time
            /// and the time of the check.
            /// </summary>
            private const string KeySuffixData = "_data";
            private const string KeySuffixNextRetryTimeInMilli = "_nms";
            private const string KeySuffixTimestampInMilli = "_tms";
            /// <summary>
            /// Name of the preference store that every cache read and write in this class loads.
            /// </summary>
            private const string Label = "notification";
            private const string NotificationFetchingUriPath = "/api/vrpns/v1/messages";

            private readonly AccountProxy _accountProxy;

            private static async Task<GetNotificationListResult> GetNotificationListFromPreferencesAsync
                (string accountId, string url, long checkedTimeUtcInMilli)
            {
                var preferences = await
                    PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                        .LoadPreferencesAsync(Label)
                        .ConfigureAwait(false);
                return DoGetNotificationListFromPreferences(preferences, accountId, url, checkedTimeUtcInMilli);
            }

            /// <summary>
            /// Makes up to retry count plus one passes. Each pass first verifies the token; a
            /// failed check requests a refresh, waits and uses up a pass without sending anything.
            /// For example, with a count of 2 and a token that never verifies, the method waits
            /// three intervals and returns a result with no list.
            /// </summary>
            private static async Task<GetNotificationListResult> GetNotificationListFromUriAsync
                (AccountProxy accountProxy, Uri uri)
            {
                var result = new GetNotificationListResult();
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryInterval = GetConnectionRetryIntervalInSec();
                for (var remainingRetryCount = connectionRetryCount;
                    remainingRetryCount >= 0;
                    remainingRetryCount--)
                {
                    if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                    {
                        accountProxy.RequestTokenRefresh();
                        // The condition never becomes true, so this waits out the whole retry
                        // interval before the next pass.
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryInterval));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        result.Status = GetNotificationStatus.InvalidUri;
                        return result;
                    }

                    var response = await serviceRequest.ProcessAsync().ConfigureAwait(false);
                    var headers = response.Headers;
                    // Retry-After is recorded whatever the response status, so it is saved with
                    // the result even when the fetch fails.
                    if (headers != null && headers.ContainsKey("Retry-After"))
                    {
                        result.NextRetryTimeUtcInMilli = ParseNextRetryTimeUtcInMilli(headers["Retry-After"]);
                    }

                    if (response.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        result.RawData = response.Content;
                        // An Ok body without a "messages" array still yields an empty list rather
                        // than null, so success is read from Status alone.
                        result.NotificationList = ParseNotificationList(JsonFactory.GetInstance().GetJsonObject(result.RawData)) ?? new List<NotificationInfo>();
                        result.Status = GetNotificationStatus.Ok;
                        return result;
                    }

                    // Only network and server errors are retried; any other failure leaves the
                    // loop with the Status a fresh result starts with.
                    if (response.Status != ServiceResponse.ResponseStatus.NetworkError &&
                        response.Status != ServiceResponse.ResponseStatus.ServerError)
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryInterval));
                }

                return result;
            }

            /// <summary>
            /// The cache is read first and is the answer only for UseCache. Otherwise the network
            /// result replaces it, whether the fetch succeeded or not.
            /// </summary>
            protected override async Task<GetNotificationListResult> OnGetNotificationListAsync
                (SyncType syncType)
            {
                var accountId = _accountProxy.GetId();
                var serviceUri = GetNotificationFetchingServiceUri();
                if (serviceUri == null)
                {
                    return null;
                }

                // One timestamp serves both as the expiry cut-off for cached notifications and as
                // the check time stored with the fresh result.
                var timestampInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);
                var result =
                    await
                        GetNotificationListFromPreferencesAsync(accountId, serviceUri.ToString(), timestampInMilli)
                            .ConfigureAwait(false);
                if (syncType == SyncType.UseCache)
                {
                    return result;
                }

                Logger.GetInstance(typeof(DefaultNotificationManager))
                    .Info("Try to get notifications in async.", "OnGetNotificationListAsync");
                result = await GetNotificationListFromUriAsync(_accountProxy, serviceUri).ConfigureAwait(false);
                if (!await SetNotificationListToPreferencesAsync(_accountProxy, result,
                        serviceUri.ToString(), timestampInMilli).ConfigureAwait(false))
                {
                    Logger.GetInstance(typeof(DefaultNotificationManager))
                        .Error("Can not save notifications in async", "OnGetNotificationListAsync");
                }

                return result;
            }

            /// <summary>
            /// Writes nothing and returns false when the account id or URL is blank, the result is
            /// null or the check time is negative. Otherwise the three entries are put together and
            /// the outcome of the single commit is returned.
            /// </summary>
            private static async Task<bool> SetNotificationListToPreferencesAsync(
                AccountProxy accountProxy, GetNotificationListResult result, string url, long checkedTime)
            {
                var accountId = accountProxy?.GetId();
                if (string.IsNullOrWhiteSpace(accountId) ||
                    string.IsNullOrWhiteSpace(url) ||
                    result == null ||
                    checkedTime < 0)
                {
                    return false;
                }

                var preferences = await
                    PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                        .LoadPreferencesAsync(Label)
                        .ConfigureAwait(false);
                var checksumKey = GetChecksumKey(accountId, url);
                return await preferences
                    .Put(checksumKey + KeySuffixTimestampInMilli, checkedTime)
                    .Put(checksumKey + KeySuffixNextRetryTimeInMilli, result.NextRetryTimeUtcInMilli)
                    .Put(checksumKey + KeySuffixData, result.RawData)
                    .CommitAsync()
                    .ConfigureAwait(false);
            }

            public DefaultNotificationManager()
            {
                _accountProxy = new AccountProxy();
            }

            /// <summary>
            /// Rebuilds a result from the cached raw JSON and drops null entries and notifications
            /// that ended before the given time. For example, with checkedTimeUtcInMilli 5000, an
            /// entry ending at 4999 is skipped and one ending at 5000 is kept.
            /// </summary>
            private static GetNotificationListResult DoGetNotificationListFromPreferences
                (Preferences preferences, string accountId, string url, long checkedTimeUtcInMilli)
            {
                var result = new GetNotificationListResult();
                if (string.IsNullOrWhiteSpace(accountId))
                {
                    result.Status = GetNotificationStatus.InvalidData;
                    return result;
                }

                var checksumKey = GetChecksumKey(accountId, url);
                result.RawData = preferences.ParseString(checksumKey + KeySuffixData);
                result.NextRetryTimeUtcInMilli = preferences.ParseLong(checksumKey + KeySuffixNextRetryTimeInMilli);
                var notificationList =
                    ParseNotificationList(JsonFactory.GetInstance().GetJsonObject(result.RawData));
                if (notificationList != null)
                {
                    var qualifiedList = new List<NotificationInfo>();
                    foreach (var notification in notificationList)
                    {
                        if (notification == null || notification.EndTimeUtcInMilli < checkedTimeUtcInMilli)
                        {
                            continue;
                        }

                        qualifiedList.Add(notification);
                    }

                    result.NotificationList = qualifiedList;
                }

                // InvalidData here means no "messages" array could be parsed from the cached data.
                // An array whose entries have all expired still gives Ok with an empty list.
                result.Status = result.NotificationList == null
                    ? GetNotificationStatus.InvalidData
                    : GetNotificationStatus.Ok;
                return result;
            }

            /// <summary>
            /// Reads and writes must build the key from the same input; changing this concatenation
            /// leaves entries already cached unreachable.
            /// </summary>
            private static string GetChecksumKey(string accountId, string url)
            {
                return Sha1.GetInstance().GenerateInHex(accountId + "_" + url);
            }

            /// <summary>
            /// A configured value below 0 or above ten times the default falls back to the default.
            /// With a default of 3, a configured 50 becomes 3, while a configured 0 means a single
            /// attempt.
            /// </summary>
            private static int GetConnectionRetryCount()
            {
                var defaultValue = FeatureFactory.Internal.StoreNotificationConnectionRetryCount;
                var connectionRetryCount =
                    Config.GetInstance()
                        .GetInt("BraribexTellemexPlatformStoreNotificationConnectionRetryCount", defaultValue);
                if (connectionRetryCount < 0 || connectionRetryCount > defaultValue*10)
                {
                    connectionRetryCount = defaultValue;
                }

                return connectionRetryCount;
            }

            /// <summary>
            /// Accepts 0 up to a thousand times the default, in seconds; values outside that range
            /// fall back to the default.
            /// </summary>
            private static int GetConnectionRetryIntervalInSec()
            {
                var defaultValue = FeatureFactory.Internal.StoreNotificationConnectionRetryIntervalInSec;
                var connectionRetryInterval =
                    Config.GetInstance()
                        .GetInt(
                            "BraribexTellemexPlatformStoreNotificationConnectionRetryIntervalInSec",
                            defaultValue);
                if (connectionRetryInterval < 0 || connectionRetryInterval > defaultValue*1000)
                {
                    connectionRetryInterval = defaultValue;
                }

                return connectionRetryInterval;
            }

            /// <summary>
            /// Trailing slashes are trimmed so the fixed path, which starts with a slash, joins
            /// with exactly one slash.
            /// </summary>
            private static Uri GetNotificationFetchingServiceUri()
            {
                var baseUri =
                    Config.GetInstance()
                        .Get(
                            "BraribexTellemexPlatformStoreNotificationBaseUri",
                            FeatureFactory.Internal.StoreNotificationBaseUri).TrimEnd('/');
                return new Uri(baseUri + NotificationFetchingUriPath);
            }

            /// <summary>
            /// Blocking counterpart of the async cache read, loading the store with LoadPreferences
            /// instead of LoadPreferencesAsync.
            /// </summary>
            private static GetNotificationListResult GetNotificationListFromPreferences
                (string accountId, string url, long checkedTimeUtcInMilli)
            {
                var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                    .LoadPreferences(Label);
                return DoGetNotificationListFromPreferences(preferences, accountId, url, checkedTimeUtcInMilli);
            }

            /// <summary>
            /// Blocking twin of GetNotificationListFromUriAsync with the same pass count, token
            /// handling and retryable statuses.
            /// </summary>
            private static GetNotificationListResult GetNotificationListFromUri(AccountProxy accountProxy, Uri uri)
            {
                var result = new GetNotificationListResult();
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryInterval = GetConnectionRetryIntervalInSec();
                for (var remainingRetryCount = connectionRetryCount;
                    remainingRetryCount >= 0;
                    remainingRetryCount--)
                {
                    if (!accountProxy.TokenVerifyManually())
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryInterval));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        result.Status = GetNotificationStatus.InvalidUri;
                        return result;
                    }

                    var response = serviceRequest.Process();
                    var headers = response.Headers;
                    if (headers != null && headers.ContainsKey("Retry-After"))
                    {
                        result.NextRetryTimeUtcInMilli = ParseNextRetryTimeUtcInMilli(headers["Retry-After"]);
                    }

                    if (response.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        result.RawData = response.Content;
                        result.NotificationList = ParseNotificationList(JsonFactory.GetInstance().GetJsonObject(result.RawData)) ?? new List<NotificationInfo>();
                        result.Status = GetNotificationStatus.Ok;
                        return result;
                    }

                    if (response.Status != ServiceResponse.ResponseStatus.NetworkError &&
                        response.Status != ServiceResponse.ResponseStatus.ServerError)
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryInterval));
                }

                return result;
            }

            /// <summary>
            /// Same sequence as OnGetNotificationListAsync without awaiting: the cache read and its
            /// UseCache exit, then the network fetch and the write-back.
            /// </summary>
            protected override GetNotificationListResult OnGetNotificationList(SyncType syncType)
            {
                var accountId = _accountProxy.GetId();
                var serviceUri = GetNotificationFetchingServiceUri();
                if (serviceUri == null)
                {
                    return null;
                }

                var timestampInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);
                var result =
                    GetNotificationListFromPreferences(accountId, serviceUri.ToString(), timestampInMilli);
                if (syncType == SyncType.UseCache)
                {
                    return result;
                }

                Logger.GetInstance(typeof (DefaultNotificationManager))
                    .Info("Try to get notifications.", "OnGetNotificationList");
                result = GetNotificationListFromUri(_accountProxy, serviceUri);
                if (!SetNotificationListToPreferences(_accountProxy, result, serviceUri.ToString(), timestampInMilli))
                {
                    Logger.GetInstance(typeof (DefaultNotificationManager))
                        .Error("Can not save notifications", "OnGetNotificationList");
                }

                return result;
            }

            protected override NotificationManager OnSetAccount(Account account)
            {
                _accountProxy.SetAccount(account);
                return this;
            }

            /// <summary>
            /// Stores the id and token as the proxy's fallback values and returns this manager so
            /// calls can be chained.
            /// </summary>
            protected override NotificationManager OnSetAccount(string accountId, string accountToken)
            {
                _accountProxy
                    .SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
                return this;
            }

            /// <summary>
            /// Turns a Retry-After delay in seconds into an absolute UTC time in milliseconds that
            /// is never earlier than now. For example, "30" gives now plus 30000, and "-5" gives
            /// now.
            /// </summary>
            private static long ParseNextRetryTimeUtcInMilli(string retryInSec)
            {
                var now = Convert.ToTimestampInMilli(DateTime.UtcNow);
                return Math.Max(now + 1000L * Convert.ToInt32(retryInSec), now);
            }

            /// <summary>
            /// Returns null when the object or its "messages" array is missing. Entries that are
            /// not JSON objects are skipped, so the list can be shorter than the array.
            /// </summary>
            private static List<NotificationInfo> ParseNotificationList(JsonObject jsonObject)
            {
                var listJsonArray = jsonObject?.ParseJsonArray("messages");
                if (listJsonArray == null)
                {
                    return null;
                }

                var result = new List<NotificationInfo>();
                var size = listJsonArray.Size();
                for (var i = 0; i < size; i++)
                {
                    var messageJsonObject = listJsonArray.ParseJsonObject(i);
                    if (messageJsonObject == null)
                    {
                        continue;
                    }

                    result.Add(new NotificationInfo(messageJsonObject));
                }

                return result;
            }

            /// <summary>
            /// Blocking twin of SetNotificationListToPreferencesAsync, with the same guards and the
            /// same three keys.
            /// </summary>
            private static bool SetNotificationListToPreferences(
                AccountProxy accountProxy, GetNotificationListResult result, string url, long checkedTime)
            {
                var accountId = accountProxy?.GetId();
                if (string.IsNullOrWhiteSpace(accountId) ||
                    string.IsNullOrWhiteSpace(url) ||
                    result == null ||
                    checkedTime < 0)
                {
                    return false;
                }

                var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                    .LoadPreferences(Label);
                var checksumKey = GetChecksumKey(accountId, url);
                return preferences
                    .Put(checksumKey + KeySuffixTimestampInMilli, checkedTime)
                    .Put(checksumKey + KeySuffixNextRetryTimeInMilli, result.NextRetryTimeUtcInMilli)
                    .Put(checksumKey + KeySuffixData, result.RawData)
                    .Commit();
            }
        }
    }
}
