/*
 * Supplies account metadata for one account. It keeps a per-account copy in a preferences store
 * labelled "account_metadata2" and fetches from a configured service URI only when needed. The
 * factory builds a manager and binds it to either an Account object or an id/token pair through
 * the manager's AccountProxy. A read takes the cached entry first. If there is none, it fetches
 * with retries and stores the result. If the entry is stale, it returns the cached value and
 * refreshes the cache on a background task. Blocking and async paths mirror each other step for
 * step.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Crypto;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Preference;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Preference;
using Braribex.Tellemex.Platform.Util;
using Convert = Braribex.Vita.Core.Util.Convert;

namespace Braribex.Tellemex.Platform.Identity
{
    internal class DefaultAccountMetadataManagerFactory : AccountMetadataManagerFactory
    {
        public DefaultAccountMetadataManagerFactory(string accountId, string accountToken) : base(accountId, accountToken)
        {
        }

        public DefaultAccountMetadataManagerFactory(Account accountIdentity) : base(accountIdentity)
        {
        }

        /// <summary>
        /// A supplied Account object takes precedence; the id/token pair from the base class is
        /// used only when AccountIdentity is null.
        /// </summary>
        protected override AccountMetadataManager OnGetAccountMetadataManager()
        {
            var manager = new DefaultAccountMetadataManager();
            if (AccountIdentity != null)
            {
                return manager.SetAccount(AccountIdentity);
            }

            return manager.SetAccount(AccountId, AccountToken);
        }

        /// <summary>
        /// Each instance owns one AccountProxy, and the SetAccount overloads configure it. All
        /// cache and network helpers are static and take the proxy as a parameter, so only the
        /// proxy's id and token tie a call to an account.
        /// </summary>
        public class DefaultAccountMetadataManager : AccountMetadataManager
        {
            private const string KeySuffixData = "_data";
            private const string KeySuffixTimestampInMilli = "_tms";
            /// <summary>
            /// Both cache keys of an account live in this one preferences store. They are formed
            /// from the hashed account id plus the data or timestamp suffix above.
            /// </summary>
            private const string Label = "account_metadata2";
            private readonly AccountProxy _accountProxy;

            /// <summary>
            /// Returns parsed metadata, or null on any non-recoverable outcome or when the retries
            /// run out. Callers pass the result straight to the store, which rejects null.
            /// </summary>
            private static async Task<AccountMetadata> GetAccountMetadataFromUriAsync(
                AccountProxy accountProxy,
                Uri uri
            )
            {
                var retryCount = GetConnectionRetryCount();
                var retryIntervalInSec = GetConnectionRetryIntervalInSec();
                ServiceResponse queryResult = null;

                // The loop counts down to zero inclusive, so a retry count of 3 gives four
                // attempts. Every `continue` path waits the interval first, including on the last
                // attempt.
                for (var retryIndex = retryCount; retryIndex >= 0; --retryIndex)
                {
                    // A failed token check does not use up the call. It asks the proxy for a token
                    // refresh and retries after the interval, hoping the refreshed token passes
                    // next time.
                    if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                    {
                        // it means result is unavailable
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(
                            () => false,
                            TimeSpan.FromSeconds(retryIntervalInSec)
                        );
                        continue;
                    }

                    // A null request means the proxy cannot build one for this URI. That is final,
                    // so there is no retry and no log.
                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        // it means unavailable to retrieve result
                        return null;
                    }

                    queryResult = await serviceRequest.ProcessAsync().ConfigureAwait(false);
                    if (queryResult.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        var content = queryResult.Content;
                        var valueObject = JsonFactory.GetInstance().GetJsonObject(content);
                        // An Ok response whose body does not parse as JSON is treated as temporary
                        // and retried.
                        if (valueObject == null)
                        {
                            SpinWait.SpinUntil(
                                () => false,
                                TimeSpan.FromSeconds(retryIntervalInSec)
                            );
                            continue;
                        }

                        return new AccountMetadata(valueObject);
                    }

                    // A 400 response is retried only for an expired token, recognised by the exact
                    // error text or by code 23 in the body. Any other 400 returns null at once.
                    // The body is parsed twice, and a body that is not JSON yields code 0 and a
                    // null error, so it also returns null.
                    if (queryResult.HttpStatus == HttpStatusCode.BadRequest)
                    {
                        var code = JsonFactory.GetInstance().GetJsonObject(queryResult.Content)?.ParseInt("Code") ?? 0;
                        var error = JsonFactory.GetInstance().GetJsonObject(queryResult.Content)
                            ?.ParseString("ErrorString");
                        if (!"Your token has expired, please login again.".Equals(error) && code != 23)
                        {
                            return null;
                        }

                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(
                            () => false,
                            TimeSpan.FromSeconds(retryIntervalInSec)
                        );
                        continue;
                    }

                    // Only network and server errors are retried. Any other non-Ok status stops
                    // the loop and falls through to the log below.
                    if (queryResult.Status != ServiceResponse.ResponseStatus.NetworkError &&
                        queryResult.Status != ServiceResponse.ResponseStatus.ServerError)
                    {
                        break;
                    }

                    SpinWait.SpinUntil(
                        () => false,
                        TimeSpan.FromSeconds(retryIntervalInSec)
                    );
                }

                // Reached after a break or after all attempts are used. queryResult holds the last
                // response seen, and it stays null if every attempt failed the token check.
                Logger.GetInstance(typeof(DefaultAccountMetadataManager)).Error(
                    "Unexpected response in async: " + queryResult?.Content,
                    "GetAccountMetadataFromUriAsync"
                );
                return null;
            }

            /// <summary>
            /// Loads the store asynchronously, then applies the same parsing and validation as the
            /// blocking path.
            /// </summary>
            private static async Task<KeyValuePair<long, AccountMetadata>> GetAccountMetadataPairFromPreferencesAsync(
                AccountProxy account)
            {
                return DoGetAccountMetadataPairFromPreferences(
                    await PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                        .LoadPreferencesAsync(Label)
                        .ConfigureAwait(false),
                    account
                );
            }

            /// <summary>
            /// A missing or invalid cache entry (timestamp 0 or null metadata) forces a fetch the
            /// caller waits for. A present entry is always returned immediately, even when stale.
            /// </summary>
            protected override async Task<AccountMetadata> OnGetAccountMetadataAsync()
            {
                var cachedEntry =
                    await GetAccountMetadataPairFromPreferencesAsync(_accountProxy).ConfigureAwait(false);
                var ts = cachedEntry.Key;
                var lastAccountMetadata = cachedEntry.Value;
                if (ts <= 0 || lastAccountMetadata == null)
                {
                    var acm = await GetAccountMetadataFromUriAsync(_accountProxy, GetServerUri())
                        .ConfigureAwait(false);
                    // Storing fails for a null fetch result as well as for a failed commit, so a
                    // failed fetch also logs this message. The null result is still returned.
                    if (!await SetAccountMetadataToPreferencesAsync(_accountProxy, acm).ConfigureAwait(false))
                    {
                        Logger.GetInstance(typeof(DefaultAccountMetadataManager)).Error(
                            "Can not save account metadata in async",
                            "OnGetAccountMetadataAsync"
                        );
                    }

                    return acm;
                }

                var t = Convert.ToTimestampInMilli(DateTime.UtcNow);
                // The entry is stale once the validity window has passed, or when the clock reads
                // earlier than the stored time. For example, ts 1000 with a window of 600000 is
                // stale at now 700000, because 601000 is less than 700000.
                if (ts + GetValidTimeInMilli() < t || t < ts)
                {
                    // The refresh task is not awaited. The caller gets the old value now, and a
                    // later call sees the new one if the fetch and commit succeed.
                    Task.Run(
                        async () =>
                        {
                            if (!await SetAccountMetadataToPreferencesAsync(
                                    _accountProxy,
                                    await GetAccountMetadataFromUriAsync(_accountProxy, GetServerUri())
                                        .ConfigureAwait(false)
                                )
                                .ConfigureAwait(false))
                            {
                                Logger.GetInstance(typeof(DefaultAccountMetadataManager)).Error(
                                    "Can not update cached account metadata in async",
                                    "OnGetAccountMetadataAsync"
                                );
                            }
                        });
                }

                return lastAccountMetadata;
            }

            /// <summary>
            /// Writes the current time, not the fetch time, and the metadata JSON encrypted to hex,
            /// in one commit. Returns false without writing when there is no account id or no
            /// metadata.
            /// </summary>
            private static async Task<bool> SetAccountMetadataToPreferencesAsync(
                AccountProxy account,
                AccountMetadata accountMetadata
            )
            {
                var accountId = account?.GetId();
                if (string.IsNullOrWhiteSpace(accountId) || accountMetadata == null)
                {
                    return false;
                }

                return await (await PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                        .LoadPreferencesAsync(Label)
                        .ConfigureAwait(false))
                    .Put(
                        GetTimestampInMilliKey(accountId),
                        Convert.ToTimestampInMilli(DateTime.UtcNow)
                    )
                    .Put(
                        GetDataKey(accountId),
                        accountMetadata.ToString().EncryptToHex()
                    )
                    .CommitAsync()
                    .ConfigureAwait(false);
            }

            /// <summary>
            /// The proxy starts unbound. One of the OnSetAccount overloads must run before any
            /// fetch, and the factory always calls one.
            /// </summary>
            public DefaultAccountMetadataManager()
            {
                _accountProxy = new AccountProxy();
            }

            /// <summary>
            /// Returns the default pair (0, null) when there is no account id, no decodable data,
            /// or metadata with none of its three base URIs set. Callers treat all of these as a
            /// cache miss.
            /// </summary>
            private static KeyValuePair<long, AccountMetadata> DoGetAccountMetadataPairFromPreferences(
                Preferences preferences,
                AccountProxy account
            )
            {
                var accountId = account?.GetId();
                if (string.IsNullOrWhiteSpace(accountId))
                {
                    return default(KeyValuePair<long, AccountMetadata>);
                }

                // A missing key gives a null string. The null-conditional then skips decryption,
                // so GetJsonObject receives null.
                var content = JsonFactory.GetInstance()
                    .GetJsonObject(preferences.ParseString(GetDataKey(accountId))?.DecryptFromHex());
                if (content == null)
                {
                    return default(KeyValuePair<long, AccountMetadata>);
                }

                var ts = preferences.ParseLong(GetTimestampInMilliKey(accountId));
                // A negative timestamp is clamped to 0, which the callers' `ts <= 0` check treats
                // the same as an absent entry.
                if (ts < 0)
                {
                    ts = 0;
                }

                var acm = new AccountMetadata(content);
                return acm.AvatarServiceBaseUri == null &&
                       acm.ProfileServiceBaseUri == null &&
                       acm.ServiceBaseUri == null
                    ? default(KeyValuePair<long, AccountMetadata>)
                    : new KeyValuePair<long, AccountMetadata>(ts, acm);
            }

            /// <summary>
            /// Blocking twin of GetAccountMetadataFromUriAsync, with the same retry, token-refresh
            /// and 400 rules. Only the token check and the request use synchronous calls.
            /// </summary>
            private static AccountMetadata GetAccountMetadataFromUri(AccountProxy accountProxy, Uri uri)
            {
                var retryCount = GetConnectionRetryCount();
                var retryIntervalInSec = GetConnectionRetryIntervalInSec();
                ServiceResponse queryResult = null;

                for (var retryIndex = retryCount; retryIndex >= 0; --retryIndex)
                {
                    if (!accountProxy.TokenVerifyManually())
                    {
                        // it means result is unavailable
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(
                            () => false,
                            TimeSpan.FromSeconds(retryIntervalInSec)
                        );
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        // it means unavailable to retrieve result
                        return null;
                    }

                    queryResult = serviceRequest.Process();
                    if (queryResult.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        var content = queryResult.Content;
                        var valueObject = JsonFactory.GetInstance()
                            .GetJsonObject(content);
                        if (valueObject == null)
                        {
                            SpinWait.SpinUntil(
                                () => false,
                                TimeSpan.FromSeconds(retryIntervalInSec)
                            );
                            continue;
                        }

                        return new AccountMetadata(valueObject);
                    }

                    if (queryResult.HttpStatus == HttpStatusCode.BadRequest)
                    {
                        var code = JsonFactory.GetInstance().GetJsonObject(queryResult.Content)?.ParseInt("Code") ?? 0;
                        var error = JsonFactory.GetInstance().GetJsonObject(queryResult.Content)
                            ?.ParseString("ErrorString");
                        if (!"Your token has expired, please login again.".Equals(error) && code != 23)
                        {
                            return null;
                        }

                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(
                            () => false,
                            TimeSpan.FromSeconds(retryIntervalInSec)
                        );
                        continue;
                    }

                    if (queryResult.Status != ServiceResponse.ResponseStatus.NetworkError &&
                        queryResult.Status != ServiceResponse.ResponseStatus.ServerError)
                    {
                        break;
                    }

                    SpinWait.SpinUntil(
                        () => false,
                        TimeSpan.FromSeconds(retryIntervalInSec)
                    );
                }

                Logger.GetInstance(typeof(DefaultAccountMetadataManager))
                    .Error("Unexpected response: " + queryResult?.Content, "GetAccountMetadataFromUri");
                return null;
            }

            private static KeyValuePair<long, AccountMetadata> GetAccountMetadataPairFromPreferences(
                AccountProxy account
            )
            {
                return DoGetAccountMetadataPairFromPreferences(
                    PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                        .LoadPreferences(Label),
                    account
                );
            }

            /// <summary>
            /// The configured count must lie between 0 and ten times the feature default, or the
            /// default is used. With a default of 3, a configured 30 is kept and 40 falls back to
            /// 3. With a default of 0, any positive value falls back to 0.
            /// </summary>
            private static int GetConnectionRetryCount()
            {
                var retryCount = FeatureFactory.Internal.IdentityAccountMetadataConnectionRetryCount;
                var retryCountInConfig =
                    Config.GetInstance().GetInt("BraribexTellemexPlatformIdentityAccountMetadataConnectionRetryCount",
                        retryCount);

                if (retryCountInConfig < 0 || (retryCountInConfig > (retryCount * 10)))
                {
                    retryCountInConfig = retryCount;
                }

                return retryCountInConfig;
            }

            /// <summary>
            /// Same bounding as the retry count, but up to 1000 times the default. With a default
            /// of 2, a configured 5000 falls back to 2.
            /// </summary>
            private static int GetConnectionRetryIntervalInSec()
            {
                var retryInterval = FeatureFactory.Internal.IdentityAccountMetadataConnectionRetryIntervalInSec;
                var retryIntervalInConfig = Config.GetInstance()
                    .GetInt("BraribexTellemexPlatformIdentityAccountMetadataConnectionRetryIntervalInSec", retryInterval);

                if (retryIntervalInConfig < 0 || (retryIntervalInConfig > (retryInterval * 1000)))
                {
                    retryIntervalInConfig = retryInterval;
                }

                return retryIntervalInConfig;
            }

            /// <summary>
            /// The key is the SHA-1 hex of the account id, so the id itself never appears as a key
            /// name. A null id is hashed as an empty string.
            /// </summary>
            private static string GetDataKey(string accountId)
            {
                return Sha1.GetInstance().GenerateInHex(accountId ?? "") + KeySuffixData;
            }

            /// <summary>
            /// The configured string overrides the feature default. The Uri constructor throws if
            /// the chosen value is not a valid absolute URI.
            /// </summary>
            private static Uri GetMetadataServiceUri()
            {
                return new Uri(
                    Config.GetInstance()
                        .Get("BraribexTellemexPlatformIdentityAccountMetadataUri",
                            FeatureFactory.Internal.IdentityAccountMetadataUri)
                );
            }

            private static string GetTimestampInMilliKey(string accountId)
            {
                return Sha1.GetInstance().GenerateInHex(accountId ?? "") + KeySuffixTimestampInMilli;
            }

            /// <summary>
            /// Unlike the retry settings, the configured value here is used as it stands, with no
            /// range check.
            /// </summary>
            private static int GetValidTimeInMilli()
            {
                return Config.GetInstance()
                    .GetInt("BraribexTellemexPlatformIdentityAccountMetadataValidTimeInMilli",
                        FeatureFactory.Internal.IdentityAccountMetadataValidTimeInMilli);
            }

            /// <summary>
            /// Blocking twin of OnGetAccountMetadataAsync, with the same miss, staleness and
            /// background-refresh rules.
            /// </summary>
            protected override AccountMetadata OnGetAccountMetadata()
            {
                var cachedEntry = GetAccountMetadataPairFromPreferences(_accountProxy);
                var ts = cachedEntry.Key;
                var lastAccountMetadata = cachedEntry.Value;
                if (ts <= 0 || lastAccountMetadata == null)
                {
                    var acm = GetAccountMetadataFromUri(_accountProxy, GetServerUri());
                    if (!SetAccountMetadataToPreferences(_accountProxy, acm))
                    {
                        Logger.GetInstance(typeof(DefaultAccountMetadataManager)).Error(
                            "Can not save account metadata",
                            "OnGetAccountMetadata"
                        );
                    }

                    return acm;
                }

                var t = Convert.ToTimestampInMilli(DateTime.UtcNow);
                if (ts + GetValidTimeInMilli() < t || t < ts)
                {
                    // This runs as a fire-and-forget task. A failed fetch passes null to the
                    // store, which returns false, so this message is logged.
                    Task.Run(() =>
                    {
                        if (!SetAccountMetadataToPreferences(
                                _accountProxy,
                                GetAccountMetadataFromUri(_accountProxy, GetServerUri())
                            ))
                        {
                            Logger.GetInstance(typeof(DefaultAccountMetadataManager)).Error(
                                "Can not update cached account metadata",
                                "OnGetAccountMetadata"
                            );
                        }
                    });
                }

                return lastAccountMetadata;
            }

            protected override Uri OnGetServerUri()
            {
                return GetMetadataServiceUri();
            }

            /// <summary>
            /// Binds the proxy to a full Account. Returns this so the factory can return the
            /// configured manager directly.
            /// </summary>
            protected override AccountMetadataManager OnSetAccount(Account account)
            {
                _accountProxy.SetAccount(account);
                return this;
            }

            /// <summary>
            /// Sets only the proxy's fallback id and token. How these compare with an Account set
            /// earlier depends on AccountProxy.
            /// </summary>
            protected override AccountMetadataManager OnSetAccount(string accountId, string accountToken)
            {
                _accountProxy
                    .SetFallbackAccountId(accountId)
                    .SetFallbackAccessToken(accountToken);
                return this;
            }

            /// <summary>
            /// Blocking twin of SetAccountMetadataToPreferencesAsync. It writes the same two keys
            /// in one commit and applies the same null and blank-id checks.
            /// </summary>
            private static bool SetAccountMetadataToPreferences(AccountProxy account, AccountMetadata accountMetadata)
            {
                var accountId = account?.GetId();
                if (string.IsNullOrWhiteSpace(accountId) || accountMetadata == null)
                {
                    return false;
                }

                return PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                    .LoadPreferences(Label)
                    .Put(GetTimestampInMilliKey(accountId), Convert.ToTimestampInMilli(DateTime.UtcNow))
                    .Put(GetDataKey(accountId), accountMetadata.ToString().EncryptToHex())
                    .Commit();
            }
        }
    }
}
