/*
 * Fetches and caches an account's profile and public ID. The factory builds a
 * DefaultAccountProfileManager bound either to an Account or to a fallback id and token. The
 * manager resolves a service URI and reads a cached entry from the "account_profile2" preference
 * store. When the cache is not used, it calls the service through AccountProxy in a bounded retry
 * loop and writes the result back together with the time of the check. Cache entries are keyed by
 * a SHA-1 hex of account id, URL and entry type, with one suffix for the timestamp and one for the
 * encrypted hex payload. The profile and public-ID lookups each come in a blocking and an async
 * form that follow the same steps.
 */
using System;
using System.Collections.Generic;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Preference;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Preference;
using Braribex.Tellemex.Platform.Util;
using Convert = Braribex.Vita.Core.Util.Convert;
using Crypto = Braribex.Vita.Core.Crypto;


namespace Braribex.Tellemex.Platform.Identity
{
    /// <summary>
    /// This class defines the default account profile manager factory.
    /// </summary>
    /// <seealso cref="Braribex.Tellemex.Platform.Identity.AccountProfileManagerFactory" />
    internal class DefaultAccountProfileManagerFactory : AccountProfileManagerFactory
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultAccountProfileManagerFactory" /> class.
        /// </summary>
        /// <param name="accountId">The account identifier.</param>
        /// <param name="accountToken">The account token.</param>
        public DefaultAccountProfileManagerFactory(string accountId, string accountToken)
            : base(accountId, accountToken)
        { }


        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultAccountProfileManagerFactory" /> class.
        /// </summary>
        /// <param name="accountIdentity">The account identity.</param>
        public DefaultAccountProfileManagerFactory(Account accountIdentity)
            : base(accountIdentity)
        { }

        /// <summary>
        /// Returns a new manager on every call, so no manager state is shared between callers of
        /// the factory.
        /// </summary>
        protected override AccountProfileManager OnGetAccountProfileManager()
        {
            var manager = new DefaultAccountProfileManager();

            // AccountIdentity takes precedence when set; only when it is null do AccountId and
            // AccountToken become the proxy's fallback id and token.
            return AccountIdentity != null
                ? manager.SetAccount(AccountIdentity)
                : manager.SetAccount(AccountId, AccountToken);
        }

        /// <summary>
        /// Serves profile and public-ID lookups for the account held by its AccountProxy, using the
        /// preference store as a cache between calls.
        /// </summary>
        public class DefaultAccountProfileManager : AccountProfileManager
        {
            /// <summary>
            /// Suffixes appended to a checksum key: one entry holds the check time in milliseconds,
            /// the other the encrypted hex payload.
            /// </summary>
            private const string KeySuffixData = "_data";
            private const string KeySuffixTimestampInMilli = "_tms";


            /// <summary>
            /// Name of the preference store that holds every cached profile and public-ID entry
            /// written by this class.
            /// </summary>
            private const string Label = "account_profile2";


            /// <summary>
            /// Appended to the trimmed base URI to form the profile endpoint.
            /// </summary>
            private const string ProfileUriPath = "/Profiles/v2/Me";


            /// <summary>
            /// Created in the constructor and bound later through OnSetAccount; every token check,
            /// id lookup and service request goes through it.
            /// </summary>
            private readonly AccountProxy _accountProxy;
            
            /// <summary>
            /// Makes up to retry count + 1 attempts, because the index runs from the count down to
            /// 0 inclusive. A failed token check requests a refresh, waits and uses up an attempt.
            /// An Ok response whose content does not parse as JSON also waits and retries. Network
            /// and server errors wait and retry, and any other status ends the loop at once. A null
            /// request returns null straight away without logging. Example: with a count of 2 and
            /// three failed token checks, no request is ever sent and only the log prefix is
            /// written.
            /// </summary>
            private static async System.Threading.Tasks.Task<AccountProfile> GetAccountProfileFromUriAsync(AccountProxy accountProxy, Uri uri)
            {
                var accountProfileRetryCount = GetAccountProfileConnectionRetryCount();
                var accountProfileRetryInterval = GetAccountProfileConnectionRetryIntervalInSec();
                ServiceResponse serviceResponse = null;
                for (var retryIndex = accountProfileRetryCount; retryIndex >= 0; retryIndex--)
                {
                    if (await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false) == false)
                    {
                        accountProxy.RequestTokenRefresh();
                        // SpinUntil with a condition that is never true returns only after the
                        // timeout. This pauses the current thread for the retry interval; an
                        // interval of 0 retries at once.
                        System.Threading.SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(accountProfileRetryInterval));
                        continue;
                    }

                    var request = accountProxy.GetServiceRequest(uri);
                    if (request == null)
                    {
                        return null;
                    }

                    serviceResponse = await request.ProcessAsync().ConfigureAwait(false);
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        var responseJsonObject = JsonFactory.GetInstance().GetJsonObject(serviceResponse.Content);
                        if (responseJsonObject == null)
                        {
                            System.Threading.SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(accountProfileRetryInterval));
                            continue;
                        }

                        return new AccountProfile(responseJsonObject);
                    }

                    // Only NetworkError and ServerError count as transient; any other non-Ok
                    // status stops retrying.
                    if (serviceResponse.Status != ServiceResponse.ResponseStatus.NetworkError && serviceResponse.Status != ServiceResponse.ResponseStatus.ServerError)
                    {
                        break;
                    }
                    System.Threading.SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(accountProfileRetryInterval));
                }

                // Reached after a non-transient status or when attempts run out. serviceResponse
                // is still null if no request was ever sent, and then only the prefix is logged.
                Logger.GetInstance(typeof(DefaultAccountProfileManager)).Error("Unexpected response in async: " + serviceResponse?.Content, "GetAccountProfileFromUriAsync");
                return null;
            }
            
            /// <summary>
            /// Loads the store asynchronously and hands it to the shared parser, so the async and
            /// blocking paths read entries the same way.
            /// </summary>
            private static async System.Threading.Tasks.Task<KeyValuePair<long, AccountProfile>> GetAccountProfilePairFromPreferencesAsync(string accountId, string url)
            {
                return DoGetAccountProfilePairFromPreferences(await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false), accountId, url);
            }
            
            /// <summary>
            /// Resolves the profile base URI from account metadata fetched asynchronously;
            /// DoGetAccountProfileServiceUriWith decides which source wins.
            /// </summary>
            private static async System.Threading.Tasks.Task<Uri> GetAccountProfileServiceUriWithAsync(AccountProxy accountProxy)
            {
                var accountMetadata = await AccountMetadataManagerFactory.GetInstance(accountProxy).GetAccountMetadataManager().GetAccountMetadataAsync().ConfigureAwait(false);

                return DoGetAccountProfileServiceUriWith(accountMetadata);
            }
            
            /// <summary>
            /// Follows the same retry pattern as the profile fetch, but uses the public-ID retry
            /// count and interval from FeatureFactory. The result is the "userId" string of the
            /// response JSON.
            /// </summary>
            private static async System.Threading.Tasks.Task<string> GetPublicIdFromUriAsync(AccountProxy accountProxy, Uri uri)
            {
                var accountPublicIdRetryCount = FeatureFactory.Internal.GetIdentityAccountPublicIdConnectionRetryCount();
                var accountPublicIdRetryInterval = FeatureFactory.Internal.GetIdentityAccountPublicIdConnectionRetryIntervalInSec();
                ServiceResponse serviceResponse = null;
                for (var retryIndex = accountPublicIdRetryCount; retryIndex >= 0; retryIndex--)
                {
                    if (await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false) == false)
                    {
                        accountProxy.RequestTokenRefresh();
                        System.Threading.SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(accountPublicIdRetryInterval));
                        continue;
                    }

                    var request = accountProxy.GetServiceRequest(uri);
                    if (request == null)
                    {
                        return null;
                    }

                    serviceResponse = await request.ProcessAsync().ConfigureAwait(false);
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        var responseJsonObject = JsonFactory.GetInstance().GetJsonObject(serviceResponse.Content);
                        if (responseJsonObject == null)
                        {
                            System.Threading.SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(accountPublicIdRetryInterval));
                            continue;
                        }

                        // Whatever ParseString yields for "userId" is returned. If it is blank,
                        // the caller's save step declines it.
                        return responseJsonObject.ParseString("userId");
                    }

                    if (serviceResponse.Status != ServiceResponse.ResponseStatus.NetworkError && serviceResponse.Status != ServiceResponse.ResponseStatus.ServerError)
                    {
                        break;
                    }
                    System.Threading.SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(accountPublicIdRetryInterval));
                }

                Logger.GetInstance(typeof(DefaultAccountProfileManager)).Error("Unexpected response in async: " + serviceResponse?.Content, "GetPublicIdFromUriAsync");
                return null;
            }
            
            private static async System.Threading.Tasks.Task<KeyValuePair<long, string>> GetPublicIdPairFromPreferencesAsync(string accountId, string url)
            {
                return DoGetPublicIdPairFromPreferences(await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false), accountId, url);
            }
            
            /// <summary>
            /// With Local, only the cached profile is returned, which is null when nothing is
            /// cached. Any other sync type always goes to the service, with no freshness check, and
            /// stores the result.
            /// </summary>
            protected override async System.Threading.Tasks.Task<AccountProfile> OnGetAccountProfileAsync(SyncType syncType)
            {
                var accountId = _accountProxy.GetId();
                var serviceUri = await GetAccountProfileServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
                if (serviceUri == null)
                {
                    return null;
                }

                var pair = await GetAccountProfilePairFromPreferencesAsync(accountId, serviceUri.ToString()).ConfigureAwait(false);
                var accountProfile = pair.Value;

                if (syncType == SyncType.Local)
                {
                    return accountProfile;
                }
				Logger.GetInstance(typeof(DefaultAccountProfileManager)).Info("Try to full sync account profile in async.", "OnGetAccountProfileAsync");
                // Taken before the request is sent, so the stored check time marks the start of
                // the fetch, not its end.
                var nowTimestampInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);

                accountProfile = await GetAccountProfileFromUriAsync(_accountProxy, serviceUri).ConfigureAwait(false);
                // If the fetch yields null, the save refuses it and this error is logged. Null is
                // then returned even when a cached profile was read above, and the cache keeps its
                // old entry.
                if (!await SetAccountProfileToPreferencesAsync(accountId, accountProfile, serviceUri.ToString(), nowTimestampInMilli).ConfigureAwait(false))
                {
                    Logger.GetInstance(typeof(DefaultAccountProfileManager)).Error("Can not save account profile", "OnGetAccountProfileAsync");
                }

                return accountProfile;
            }
            
            /// <summary>
            /// Reuses the cached public ID while it is fresh, otherwise fetches and stores a new
            /// one; unlike the profile there is no local-only mode.
            /// </summary>
            protected override async System.Threading.Tasks.Task<string> OnGetPublicIdAsync()
            {
                var accountId = _accountProxy.GetId();
                var serviceUri = FeatureFactory.Internal.GetIdentityAccountPublicIdServiceUri();
                if (serviceUri == null)
                {
                    return null;
                }

                var pair = await GetPublicIdPairFromPreferencesAsync(accountId, serviceUri.ToString()).ConfigureAwait(false);

                var nowTimestampInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);
                var lastCheckedTimestampInMilli = pair.Key;
                var lastPublicId = pair.Value;
                // A cached ID is reused only if it is non-blank, its check time plus the valid
                // time is still after now, and the check time is before now. Example: checked at
                // 1000 with a valid time of 500 and now at 1200 gives 1500 > 1200 and 1000 < 1200,
                // so it is reused. At now 1600 it is fetched again. A check time at or after now,
                // as after the clock moves back, also forces a fetch.
                if (string.IsNullOrWhiteSpace(lastPublicId) == false &&
                    lastCheckedTimestampInMilli + FeatureFactory.Internal.GetIdentityAccountPublicIdValidTimeInMilli() > nowTimestampInMilli &&
                    lastCheckedTimestampInMilli < nowTimestampInMilli)
                {
                    return lastPublicId;
                }

                lastPublicId = await GetPublicIdFromUriAsync(_accountProxy, serviceUri).ConfigureAwait(false);
                // A null or blank ID from the service is not saved. The error is then logged, the
                // old cache entry stays, and the null or blank value is returned.
                if (!await SetPublicIdToPreferencesAsync(accountId, lastPublicId, serviceUri.ToString(), nowTimestampInMilli).ConfigureAwait(false))
                {
                    Logger.GetInstance(typeof(DefaultAccountProfileManager)).Error("Can not save public id in async", "OnGetPublicIdAsync");
                }

                return lastPublicId;
            }
            
            /// <summary>
            /// Puts the timestamp and the encrypted payload under the same checksum key and saves
            /// both with one commit. A blank account id or a null profile returns false without
            /// touching the store.
            /// </summary>
            private static async System.Threading.Tasks.Task<bool> SetAccountProfileToPreferencesAsync(string accountId, AccountProfile accountProfile, string url, long checkedTime)
            {
                if (string.IsNullOrWhiteSpace(accountId) || accountProfile == null)
                {
                    return false;
                }

                var platformPreferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false);
                // The "profile" type keeps profile entries apart from public-ID entries for the
                // same account and URL.
                var checksumKey = GetChecksumKey(accountId, url, "profile");
                platformPreferences
                    .Put(checksumKey + KeySuffixTimestampInMilli, checkedTime)
                    .Put(checksumKey + KeySuffixData, accountProfile.ToString().EncryptToHex());

                return await platformPreferences.CommitAsync().ConfigureAwait(false);
            }
            
            /// <summary>
            /// Mirrors the profile save, but rejects a blank public ID as well as a blank account
            /// id.
            /// </summary>
            private static async System.Threading.Tasks.Task<bool> SetPublicIdToPreferencesAsync(string accountId, string publicId, string url, long checkedTime)
            {
                if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(publicId))
                {
                    return false;
                }

                var platformPreferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false);
                var checksumKey = GetChecksumKey(accountId, url, "publicId");
                platformPreferences
                    .Put(checksumKey + KeySuffixTimestampInMilli, checkedTime)
                    .Put(checksumKey + KeySuffixData, publicId.EncryptToHex());

                return await platformPreferences.CommitAsync().ConfigureAwait(false);
            }


            /// <summary>
            /// The proxy holds no account until OnSetAccount is called; the factory makes that call
            /// right after construction.
            /// </summary>
            public DefaultAccountProfileManager()
            {
                _accountProxy = new AccountProxy();
            }
            

            /// <summary>
            /// Returns the default pair (0, null) when the account id is blank or the stored data
            /// is missing or does not parse as JSON.
            /// </summary>
            private static KeyValuePair<long, AccountProfile> DoGetAccountProfilePairFromPreferences(Preferences preferences, string accountId, string url)
            {
                var nullPair = new KeyValuePair<long, AccountProfile>();
                if (string.IsNullOrWhiteSpace(accountId))
                {
                    return nullPair;
                }

                var checksumKey = GetChecksumKey(accountId, url, "profile");
                var checkedTimestampInMilli = preferences.ParseLong(checksumKey + KeySuffixTimestampInMilli);
                // Negative stored timestamps are clamped to 0, so the pair's key is never below 0.
                if (checkedTimestampInMilli < 0)
                {
                    checkedTimestampInMilli = 0;
                }

                // The stored hex is decrypted back to the JSON text written by the save methods.
                // When the key is missing, ?. skips decryption and GetJsonObject receives null.
                var profileReverseObject = JsonFactory
                    .GetInstance()
                    .GetJsonObject(preferences.ParseString(checksumKey + KeySuffixData)?.DecryptFromHex());
                if (profileReverseObject == null)
                {
                    return nullPair;
                }

                return new KeyValuePair<long, AccountProfile>(checkedTimestampInMilli, new AccountProfile(profileReverseObject));
            }

            /// <summary>
            /// A configured base URI wins, with the metadata's ProfileServiceBaseUri as the default
            /// for that lookup. If the result is blank, the FeatureFactory base URI is used.
            /// </summary>
            private static Uri DoGetAccountProfileServiceUriWith(AccountMetadataManager.AccountMetadata accountMetadata)
            {
                var serviceUrl = Config.GetInstance().Get("BraribexTellemexPlatformIdentityAccountProfileBaseUri", accountMetadata?.ProfileServiceBaseUri?.ToString());
                if (string.IsNullOrWhiteSpace(serviceUrl))
                {
                    serviceUrl = FeatureFactory.Internal.IdentityAccountProfileBaseUri;
                }

                // Trailing slashes are trimmed before the fixed path is appended, so bases ending
                // in "api/" and "api//" both give "api/Profiles/v2/Me". new Uri throws if the
                // result is not a valid absolute URI.
                return new Uri(serviceUrl.TrimEnd('/') + ProfileUriPath);
            }

            /// <summary>
            /// Does the same lookup as the profile version under the "publicId" type, but returns
            /// the decrypted text without JSON parsing. A blank account id or a missing entry gives
            /// the (0, null) pair.
            /// </summary>
            private static KeyValuePair<long, string> DoGetPublicIdPairFromPreferences(Preferences platformPreferences, string accountId, string url)
            {
                var nullPair = new KeyValuePair<long, string>();
                if (string.IsNullOrWhiteSpace(accountId))
                {
                    return nullPair;
                }

                var checksumKey = GetChecksumKey(accountId, url, "publicId");

                var lastCheckedTimestampInMilli = platformPreferences.ParseLong(checksumKey + KeySuffixTimestampInMilli);
                if (lastCheckedTimestampInMilli < 0)
                {
                    lastCheckedTimestampInMilli = 0;
                }

                var lastPublicId = platformPreferences.ParseString(checksumKey + KeySuffixData)?.DecryptFromHex();
                if (lastPublicId == null)
                {
                    return nullPair;
                }

                return new KeyValuePair<long, string>(lastCheckedTimestampInMilli, lastPublicId);
            }


            /// <summary>
            /// Read from config on every fetch rather than held in a field.
            /// </summary>
            private static int GetAccountProfileConnectionRetryCount()
            {
                var defaultValue = FeatureFactory.Internal.IdentityAccountProfileConnectionRetryCount;

                var configuredValue = Config.GetInstance().GetInt("BraribexTellemexPlatformIdentityAccountProfileConnectionRetryCount", defaultValue);
                // A config override is accepted only within 0 to the default × 10; anything else
                // reverts to the default. With a default of 3, values 0 to 30 are kept, and 0 means
                // a single attempt.
                if (configuredValue < 0 || configuredValue > defaultValue * 10)
                {
                    configuredValue = defaultValue;
                }

                return configuredValue;
            }

            /// <summary>
            /// Read from config on every fetch; the value is in seconds and is turned into a
            /// TimeSpan by the callers.
            /// </summary>
            private static int GetAccountProfileConnectionRetryIntervalInSec()
            {
                var defaultValue = FeatureFactory.Internal.IdentityAccountProfileConnectionRetryIntervalInSec;

                var configuredValue = Config.GetInstance().GetInt("BraribexTellemexPlatformIdentityAccountProfileConnectionRetryIntervalInSec", defaultValue);
                // Interval overrides are accepted only within 0 to the default × 1000 seconds. With
                // a default of 2, up to 2000 seconds is kept, and 0 retries without waiting.
                if (configuredValue < 0 || configuredValue > defaultValue * 1000)
                {
                    configuredValue = defaultValue;
                }

                return configuredValue;
            }

            /// <summary>
            /// Blocking counterpart of GetAccountProfileFromUriAsync, with the same attempt count,
            /// retry cases and logging. It uses TokenVerifyManually and Process in place of their
            /// async forms.
            /// </summary>
            private static AccountProfile GetAccountProfileFromUri(AccountProxy accountProxy, Uri uri)
            {
                var accountProfileRetryCount = GetAccountProfileConnectionRetryCount();
                var accountProfileRetryInterval = GetAccountProfileConnectionRetryIntervalInSec();
                ServiceResponse serviceResponse = null;
                for (var retryIndex = accountProfileRetryCount; retryIndex >= 0; retryIndex--)
                {
                    if (accountProxy.TokenVerifyManually() == false)
                    {
                        accountProxy.RequestTokenRefresh();
                        System.Threading.SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(accountProfileRetryInterval));
                        continue;
                    }

                    var request = accountProxy.GetServiceRequest(uri);
                    if (request == null)
                    {
                        return null;
                    }

                    serviceResponse = request.Process();
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        var responseJsonObject = JsonFactory.GetInstance().GetJsonObject(serviceResponse.Content);
                        if (responseJsonObject == null)
                        {
                            System.Threading.SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(accountProfileRetryInterval));
                            continue;
                        }

                        return new AccountProfile(responseJsonObject);
                    }

                    if (serviceResponse.Status != ServiceResponse.ResponseStatus.NetworkError && serviceResponse.Status != ServiceResponse.ResponseStatus.ServerError)
                    {
                        break;
                    }
                    System.Threading.SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(accountProfileRetryInterval));
                }

                Logger.GetInstance(typeof(DefaultAccountProfileManager)).Error("Unexpected response: " + serviceResponse?.Content, "GetAccountProfileFromUri");
                return null;
            }

            /// <summary>
            /// Blocking counterpart of GetAccountProfilePairFromPreferencesAsync, sharing its
            /// parser.
            /// </summary>
            private static KeyValuePair<long, AccountProfile> GetAccountProfilePairFromPreferences(string accountId, string url)
            {
                return DoGetAccountProfilePairFromPreferences(PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label), accountId, url);
            }

            /// <summary>
            /// Blocking counterpart of GetAccountProfileServiceUriWithAsync, with the same choice
            /// of base URI.
            /// </summary>
            private static Uri GetAccountProfileServiceUriWith(AccountProxy accountProxy)
            {
                return DoGetAccountProfileServiceUriWith(AccountMetadataManagerFactory.GetInstance(accountProxy).GetAccountMetadataManager().GetAccountMetadata());
            }

            /// <summary>
            /// Builds the key prefix as the SHA-1 hex of accountId_url_type. Each account, URL and
            /// entry type therefore gets its own entries, and a different service URL starts with
            /// an empty cache.
            /// </summary>
            private static string GetChecksumKey(string accountId, string url, string type)
            {
                const string delimiter = "_";

                return Crypto.Sha1.GetInstance().GenerateInHex(accountId + delimiter + url + delimiter + type);
            }

            /// <summary>
            /// Blocking counterpart of GetPublicIdFromUriAsync, with the same public-ID retry
            /// settings and "userId" result.
            /// </summary>
            private static string GetPublicIdFromUri(AccountProxy accountProxy, Uri uri)
            {
                var accountPublicIdRetryCount = FeatureFactory.Internal.GetIdentityAccountPublicIdConnectionRetryCount();
                var accountPublicIdRetryInterval = FeatureFactory.Internal.GetIdentityAccountPublicIdConnectionRetryIntervalInSec();
                ServiceResponse serviceResponse = null;
                for (var retryIndex = accountPublicIdRetryCount; retryIndex >= 0; retryIndex--)
                {
                    if (accountProxy.TokenVerifyManually() == false)
                    {
                        accountProxy.RequestTokenRefresh();
                        System.Threading.SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(accountPublicIdRetryInterval));
                        continue;
                    }

                    var request = accountProxy.GetServiceRequest(uri);
                    if (request == null)
                    {
                        return null;
                    }

                    serviceResponse = request.Process();
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        var responseJsonObject = JsonFactory.GetInstance().GetJsonObject(serviceResponse.Content);
                        if (responseJsonObject == null)
                        {
                            System.Threading.SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(accountPublicIdRetryInterval));
                            continue;
                        }

                        return responseJsonObject.ParseString("userId");
                    }

                    if (serviceResponse.Status != ServiceResponse.ResponseStatus.NetworkError && serviceResponse.Status != ServiceResponse.ResponseStatus.ServerError)
                    {
                        break;
                    }
                    System.Threading.SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(accountPublicIdRetryInterval));
                }

                Logger.GetInstance(typeof(DefaultAccountProfileManager)).Error("Unexpected response: " + serviceResponse?.Content, "GetPublicIdFromUri");
                return null;
            }
            
            /// <summary>
            /// Blocking counterpart of GetPublicIdPairFromPreferencesAsync.
            /// </summary>
            private static KeyValuePair<long, string> GetPublicIdPairFromPreferences(string accountId, string url)
            {
                return DoGetPublicIdPairFromPreferences(PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label), accountId, url);
            }

            /// <summary>
            /// Blocking form of OnGetAccountProfileAsync, with the same split between Local and
            /// full sync and the same save after each fetch.
            /// </summary>
            protected override AccountProfile OnGetAccountProfile(SyncType syncType)
            {
                var accountId = _accountProxy.GetId();
                var serviceUri = GetAccountProfileServiceUriWith(_accountProxy);
                if (serviceUri == null)
                {
                    return null;
                }

                var pair = GetAccountProfilePairFromPreferences(accountId, serviceUri.ToString());
                var accountProfile = pair.Value;

                if (syncType == SyncType.Local)
                {
                    return accountProfile;
                }

                // Only the full-sync path logs here; Local returns above without logging.
                Logger.GetInstance(typeof(DefaultAccountProfileManager)).Info("Try to full sync account profile.", "OnGetAccountProfile");

                var nowTimestampInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);

                accountProfile = GetAccountProfileFromUri(_accountProxy, serviceUri);
                if (!SetAccountProfileToPreferences(accountId, accountProfile, serviceUri.ToString(), nowTimestampInMilli))
                {
                    Logger.GetInstance(typeof(DefaultAccountProfileManager)).Error("Can not save account profile", "OnGetAccountProfile");
                }

                return accountProfile;
            }

            /// <summary>
            /// Blocking form of OnGetPublicIdAsync, with the same freshness window and save rules.
            /// </summary>
            protected override string OnGetPublicId()
            {
                var accountId = _accountProxy.GetId();
                var serviceUri = FeatureFactory.Internal.GetIdentityAccountPublicIdServiceUri();
                if (serviceUri == null)
                {
                    return null;
                }

                var pair = GetPublicIdPairFromPreferences(accountId, serviceUri.ToString());

                var nowTimestampInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);
                var lastCheckedTimestampInMilli = pair.Key;
                var lastPublicId = pair.Value;
                if (string.IsNullOrWhiteSpace(lastPublicId) == false &&
                    lastCheckedTimestampInMilli + FeatureFactory.Internal.GetIdentityAccountPublicIdValidTimeInMilli() > nowTimestampInMilli &&
                    lastCheckedTimestampInMilli < nowTimestampInMilli)
                {
                    return lastPublicId;
                }

                lastPublicId = GetPublicIdFromUri(_accountProxy, serviceUri);
                if (!SetPublicIdToPreferences(accountId, lastPublicId, serviceUri.ToString(), nowTimestampInMilli))
                {
                    Logger.GetInstance(typeof(DefaultAccountProfileManager)).Error("Can not save public id", "OnGetPublicId");
                }

                return lastPublicId;
            }

            /// <summary>
            /// Binds the proxy to an Account and returns this, so the factory can return the result
            /// of the call directly.
            /// </summary>
            protected override AccountProfileManager OnSetAccount(Account account)
            {
                _accountProxy.SetAccount(account);

                return this;
            }

            /// <summary>
            /// Sets the id and token only as fallbacks on the proxy; choosing between them and any
            /// bound Account is left to AccountProxy.
            /// </summary>
            protected override AccountProfileManager OnSetAccount(string accountId, string accountToken)
            {
                _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);

                return this;
            }

            /// <summary>
            /// Synchronous twin of SetAccountProfileToPreferencesAsync, using Commit in place of
            /// CommitAsync.
            /// </summary>
            private static bool SetAccountProfileToPreferences(string accountId, AccountProfile accountProfile, string url, long checkedTime)
            {
                if (string.IsNullOrWhiteSpace(accountId) || accountProfile == null)
                {
                    return false;
                }

                var platformPreferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
                var checksumKey = GetChecksumKey(accountId, url, "profile");
                platformPreferences
                    .Put(checksumKey + KeySuffixTimestampInMilli, checkedTime)
                    .Put(checksumKey + KeySuffixData, accountProfile.ToString().EncryptToHex());

                return platformPreferences.Commit();
            }

            /// <summary>
            /// Synchronous twin of SetPublicIdToPreferencesAsync, with the same rejection of blank
            /// ids.
            /// </summary>
            private static bool SetPublicIdToPreferences(string accountId, string publicId, string url, long checkedTime)
            {
                if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(publicId))
                {
                    return false;
                }

                var platformPreferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
                var checksumKey = GetChecksumKey(accountId, url, "publicId");
                platformPreferences
                    .Put(checksumKey + KeySuffixTimestampInMilli, checkedTime)
                    .Put(checksumKey + KeySuffixData, publicId.EncryptToHex());

                return platformPreferences.Commit();
            }
        }
    }

}
