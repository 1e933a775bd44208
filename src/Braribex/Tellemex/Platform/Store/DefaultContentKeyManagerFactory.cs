/*
 * Supplies DRM licenses, per-app public keys and wrapper keys for an account, serving each from a
 * hex-encrypted local preference store where it can and falling back to HTTP services otherwise.
 * The factory builds a DefaultContentKeyManager bound either to an Account or to an id and token
 * pair. Each manager override has a sync and an async form that follow the same path: resolve the
 * service URI from config or country settings, read the cached entry, fetch from the service with
 * retries when the cache is missing or not usable, then write the fresh value back. The license
 * flow fetches the app's public key first, because it is needed to check the RSA signature that
 * ties each license to the app and this machine. Cached licenses and wrapper keys past the
 * midpoint of their lifetime are still returned, but they also trigger a refetch that overwrites
 * the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Orbit;
using Braribex.Tellemex.Platform.Preference;
using Braribex.Tellemex.Platform.Util;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Crypto;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Preference;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Util;
using Convert = Braribex.Vita.Core.Util.Convert;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Factory whose only override hands out a DefaultContentKeyManager configured with the account
    /// details given to one of its two constructors.
    /// </summary>
    internal class DefaultContentKeyManagerFactory : ContentKeyManagerFactory
    {
        /// <summary>
        /// Account given as a raw id and token; OnGetContentKeyManager passes these to the manager,
        /// which stores them as fallback values on its account proxy.
        /// </summary>
        public DefaultContentKeyManagerFactory(string accountId, string accountToken) : base(accountId, accountToken)
        {
        }

        /// <summary>
        /// Account given as an identity object; OnGetContentKeyManager prefers it over the id and
        /// token pair whenever it is non-null.
        /// </summary>
        public DefaultContentKeyManagerFactory(Account accountIdentity) : base(accountIdentity)
        {
        }

        /// <summary>
        /// Builds a new manager, and with it a new account proxy, on every call. Managers still see
        /// one another's cached data because they all load preferences under the same Label.
        /// </summary>
        protected override ContentKeyManager OnGetContentKeyManager()
        {
            DefaultContentKeyManager contentKeyManager = new DefaultContentKeyManager();
            // Both SetAccount overrides return the manager itself, so the configured manager can
            // be returned straight from this expression.
            return AccountIdentity != null ? contentKeyManager.SetAccount(AccountIdentity) : contentKeyManager.SetAccount(AccountId, AccountToken);
        }

        /// <summary>
        /// Holds the cache-then-network flows for licenses, public keys and wrapper keys. Each
        /// cached item uses two preference keys built from one hash prefix: prefix plus
        /// KeySuffixData holds the hex-encrypted payload, and prefix plus KeySuffixTimestampInMilli
        /// holds a time in milliseconds.
        /// </summary>
        public class DefaultContentKeyManager : ContentKeyManager
        {
            private const string KeySuffixData = "_data";
            private const string KeySuffixTimestampInMilli = "_tms";
            /// <summary>
            /// Name of the preference set that every read and write in this class loads, so all
            /// three kinds of cached data live in one store.
            /// </summary>
            private const string Label = "content_key";
            /// <summary>
            /// Appended to the drm base URI after trailing slashes are trimmed; the leading '/'
            /// supplies the separator.
            /// </summary>
            private const string LicenseUriPath = "/api/drm/v1/u/license";
            /// <summary>
            /// string.Format in DoGetPublicKeyServiceUriWith replaces {0} with the app id.
            /// </summary>
            private const string PublicKeyUriPathTemplate = "/api/policy/v1/apps/{0}/key";
            /// <summary>
            /// Fixed path with no id in it; the wrapper key request carries the app and binding ids
            /// in its JSON body.
            /// </summary>
            private const string WrapperKeyUriPath = "/api/policy/v1/apps/getwk";
            /// <summary>
            /// Owned by this manager and passed to every static helper. It supplies the account id
            /// that goes into cache keys, checks and refreshes the token, and creates the service
            /// requests.
            /// </summary>
            private readonly AccountProxy _accountProxy;

            public DefaultContentKeyManager()
            {
                _accountProxy = new AccountProxy();
            }

            protected override async Task<bool> OnFlushLicenseAsync(string appId)
            {
                // The URI is one of the inputs to the cache key, so flushing has to resolve it the
                // same way OnGetLicenseAsync does in order to reach the same entry.
                Uri serviceUri = await GetLicenseServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Invalid license service URI in async", nameof(OnFlushLicenseAsync));
                    return false;
                }

                return await FlushLicenseToPreferencesAsync(_accountProxy, serviceUri.ToString(), appId).ConfigureAwait(false);
            }

            /// <summary>
            /// Steps run in this order: URI, public key, cache, network. The public key is needed
            /// both to verify a cached license and to pass the non-blank appKey check in
            /// GetLicenseFromUriAsync.
            /// </summary>
            protected override async Task<LicenseResult> OnGetLicenseAsync(string appId)
            {
                Uri serviceUri = await GetLicenseServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Invalid license service URI in async", nameof(OnGetLicenseAsync));
                    return new LicenseResult { Status = LicenseStatus.InvalidUri };
                }

                // If this returns null, the cache read fails verification and the network fetch
                // returns InvalidData, so the caller gets a non-Ok result without any license
                // request being sent.
                string appKey = await OnGetPublicKeyAsync(appId).ConfigureAwait(false);
                LicenseResult licenseResult = await GetLicenseFromPreferencesAsync(_accountProxy, serviceUri.ToString(), appId, appKey).ConfigureAwait(false);
                // Only an Ok cache entry is used. InvalidData, DataVerificationError and Expired
                // all fall through to a network fetch.
                if (licenseResult?.Status == LicenseStatus.Ok)
                {
                    long expiryTimeInMilli = GetExpiryTimeInMilliFromRawData(licenseResult.RawData);
                    // The refresh point is the midpoint of the license lifetime. For example, an
                    // issueTime of 1000 and an expirationTime of 5000 give 3000; at time 3500 the
                    // cached license is still returned, but a refetch happens first.
                    long refreshTimeInMilli = (GetIssueTimeInMilliFromRawData(licenseResult.RawData) + expiryTimeInMilli) / 2L;
                    if (Convert.ToTimestampInMilli(DateTime.UtcNow) > refreshTimeInMilli)
                    {
                        // The Task.Run is awaited, so this path waits for the refetch and the
                        // cache write before it returns. It returns the license that was cached,
                        // not the refreshed one. A failed refetch leaves the cache unchanged.
                        await Task.Run(async () =>
                        {
                            LicenseResult refreshedLicenseResult = await GetLicenseFromUriAsync(_accountProxy, serviceUri, appId, appKey).ConfigureAwait(false);
                            if (refreshedLicenseResult?.Status != LicenseStatus.Ok)
                            {
                                return;
                            }

                            if (!await SetLicenseToPreferencesAsync(_accountProxy, serviceUri.ToString(), appId, refreshedLicenseResult).ConfigureAwait(false))
                            {
                                Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Can not save license in async for appId: " + appId, nameof(OnGetLicenseAsync));
                            }
                        }).ConfigureAwait(false);
                    }

                    return licenseResult;
                }

                // Reached on a cache miss or on a cached entry that is not Ok.
                licenseResult = await GetLicenseFromUriAsync(_accountProxy, serviceUri, appId, appKey).ConfigureAwait(false);
                // On a seat quota error, the last seat in the seat list is cleared and the request
                // is tried once more. If the list is null or empty, nothing is cleared, but the
                // second attempt still happens.
                if (licenseResult.Status == LicenseStatus.SeatQuotaExceeded)
                {
                    ContentSeatManager contentSeatManager = ContentSeatManagerFactory.GetInstance(_accountProxy).GetContentSeatManager();
                    List<ContentSeatManager.ContentSeatInfo> contentSeatList = await contentSeatManager.GetContentSeatListAsync(appId).ConfigureAwait(false);
                    ContentSeatManager.ContentSeatInfo lastContentSeat = contentSeatList?.LastOrDefault();
                    if (lastContentSeat != null)
                    {
                        await contentSeatManager.ClearSeatAsync(lastContentSeat).ConfigureAwait(false);
                    }

                    licenseResult = await GetLicenseFromUriAsync(_accountProxy, serviceUri, appId, appKey).ConfigureAwait(false);
                }

                // Any non-Ok result, including the result of the second attempt, is returned
                // without touching the cache.
                if (licenseResult.Status != LicenseStatus.Ok)
                {
                    return licenseResult;
                }

                // The fetched license is checked against the app's public key and this machine's
                // id before it is stored. The caller then sees DataVerificationError, with RawData
                // still filled in.
                if (!IsDataVerified(appId, appKey, licenseResult.RawData))
                {
                    licenseResult.Status = LicenseStatus.DataVerificationError;
                    return licenseResult;
                }

                // A failed save is only logged; the caller still receives the verified license,
                // and the next call will fetch it again.
                if (!await SetLicenseToPreferencesAsync(_accountProxy, serviceUri.ToString(), appId, licenseResult).ConfigureAwait(false))
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Can not save license in async for appId: " + appId, nameof(OnGetLicenseAsync));
                }

                return licenseResult;
            }

            /// <summary>
            /// Any non-blank cached key is returned without contacting the service; no age check is
            /// made.
            /// </summary>
            protected override async Task<string> OnGetPublicKeyAsync(string appId)
            {
                Uri serviceUri = await GetPublicKeyServiceUriWithAsync(_accountProxy, appId).ConfigureAwait(false);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Invalid public key service URI in async", nameof(OnGetPublicKeyAsync));
                    return null;
                }

                string publicKey = await GetPublicKeyFromPreferencesAsync(_accountProxy, serviceUri.ToString(), appId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(publicKey))
                {
                    return publicKey;
                }

                // Taken before the request and stored as the entry's timestamp next to the key.
                long checkedTime = Convert.ToTimestampInMilli(DateTime.UtcNow);
                publicKey = await GetPublicKeyFromUriAsync(_accountProxy, serviceUri, appId).ConfigureAwait(false);
                // A null or blank key from the service fails the check in
                // SetPublicKeyToPreferencesAsync. Nothing is stored, the failure is logged, and
                // the null is returned to the caller.
                if (!await SetPublicKeyToPreferencesAsync(_accountProxy, serviceUri.ToString(), appId, publicKey, checkedTime).ConfigureAwait(false))
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Can not save public key in async", nameof(OnGetPublicKeyAsync));
                }

                return publicKey;
            }

            /// <summary>
            /// Follows the same cache-then-network shape as licenses, with three differences: the
            /// cache entry is also keyed by bindingId, there is no signature check, and the issue
            /// and expiry times come from the key string itself.
            /// </summary>
            protected override async Task<WrapperKeyResult> OnGetWrapperKeyAsync(string appId, string bindingId)
            {
                Uri serviceUri = await GetWrapperKeyServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Invalid wrapper key service URI in async", nameof(OnGetWrapperKeyAsync));
                    return new WrapperKeyResult { Status = WrapperKeyStatus.InvalidUri };
                }

                WrapperKeyResult wrapperKeyResult = await GetWrapperKeyFromPreferencesAsync(_accountProxy, serviceUri.ToString(), appId, bindingId).ConfigureAwait(false);
                // Only Ok counts as usable. InvalidData, InvalidTime and Expired from
                // DoGetWrapperKeyFromPreferences all lead to a network fetch.
                if (wrapperKeyResult?.Status == WrapperKeyStatus.Ok)
                {
                    long expiryTimeInMilli = GetExpiryTimeInMilliFromWrapperKey(wrapperKeyResult.Key);
                    // Midpoint refresh works as it does for licenses, but the times are seconds
                    // from the key scaled by 1000. An issue time of 1000 s and an expiry of 3000 s
                    // give a refresh point of 2,000,000 ms.
                    long refreshTimeInMilli = (GetIssueTimeInMilliFromWrapperKey(wrapperKeyResult.Key) + expiryTimeInMilli) / 2L;
                    if (Convert.ToTimestampInMilli(DateTime.UtcNow) > refreshTimeInMilli)
                    {
                        // Awaited, so the caller waits for the refetch and the save; the cached
                        // key is returned, not the refreshed one.
                        await Task.Run(async () =>
                        {
                            WrapperKeyResult refreshedWrapperKeyResult = await GetWrapperKeyFromUriAsync(_accountProxy, serviceUri, appId, bindingId).ConfigureAwait(false);
                            if (refreshedWrapperKeyResult?.Status != WrapperKeyStatus.Ok)
                            {
                                return;
                            }

                            if (!await SetWrapperKeyToPreferencesAsync(_accountProxy, serviceUri.ToString(), appId, bindingId, refreshedWrapperKeyResult).ConfigureAwait(false))
                            {
                                Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Can not save wrapper key in async for appId: " + appId, nameof(OnGetWrapperKeyAsync));
                            }
                        }).ConfigureAwait(false);
                    }

                    return wrapperKeyResult;
                }

                // There is no seat handling or verification here, unlike the license path; any Ok
                // key is cached as it stands.
                wrapperKeyResult = await GetWrapperKeyFromUriAsync(_accountProxy, serviceUri, appId, bindingId).ConfigureAwait(false);
                if (wrapperKeyResult.Status != WrapperKeyStatus.Ok)
                {
                    return wrapperKeyResult;
                }

                if (!await SetWrapperKeyToPreferencesAsync(_accountProxy, serviceUri.ToString(), appId, bindingId, wrapperKeyResult).ConfigureAwait(false))
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Can not save wrapper key in async for appId: " + appId, nameof(OnGetWrapperKeyAsync));
                }

                return wrapperKeyResult;
            }

            protected override bool OnFlushLicense(string appId)
            {
                // Synchronous twin of OnFlushLicenseAsync.
                Uri serviceUri = GetLicenseServiceUriWith(_accountProxy);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Invalid license service URI", nameof(OnFlushLicense));
                    return false;
                }

                return FlushLicenseToPreferences(_accountProxy, serviceUri.ToString(), appId);
            }

            /// <summary>
            /// Finds the cached license using the same key inputs as OnGetLicense, then rewrites
            /// the entry with its data set to null while keeping its issue time in the timestamp
            /// key.
            /// </summary>
            protected override bool OnRemoveLicense(string appId)
            {
                Uri serviceUri = GetLicenseServiceUriWith(_accountProxy);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Invalid license service URI", nameof(OnRemoveLicense));
                    return false;
                }

                bool success;
                // Needed because reading the cached license verifies its signature. This call may
                // itself fetch and store the public key over the network.
                string appKey = OnGetPublicKey(appId);
                LicenseResult licenseResult = GetLicenseFromPreferences(_accountProxy, serviceUri.ToString(), appId, appKey);
                if (licenseResult == null)
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Can not find license for appId: " + appId, nameof(OnRemoveLicense));
                    return false;
                }

                LicenseStatus licenseStatus = licenseResult.Status;
                // Unknown and InvalidData count as nothing to remove. For any other status the
                // entry is rewritten. SetLicenseToPreferences only writes a result whose status is
                // Ok, so an Expired or DataVerificationError entry makes this method return false.
                if (licenseStatus == LicenseStatus.Unknown || licenseStatus == LicenseStatus.InvalidData)
                {
                    success = true;
                }
                else
                {
                    // With RawData null, the ?. in SetLicenseToPreferences passes null as the data
                    // value.
                    licenseResult.RawData = null;
                    success = SetLicenseToPreferences(_accountProxy, serviceUri.ToString(), appId, licenseResult);
                    if (!success)
                    {
                        Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Can not save license for appId: " + appId, nameof(OnRemoveLicense));
                    }
                }

                return success;
            }

            /// <summary>
            /// Synchronous twin of OnGetLicenseAsync with one difference: the refresh Task.Run is
            /// not awaited. The cached license returns at once while the refetch runs on the thread
            /// pool.
            /// </summary>
            protected override LicenseResult OnGetLicense(string appId)
            {
                Uri serviceUri = GetLicenseServiceUriWith(_accountProxy);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Invalid license service URI", nameof(OnGetLicense));
                    return new LicenseResult { Status = LicenseStatus.InvalidUri };
                }

                string appKey = OnGetPublicKey(appId);
                LicenseResult licenseResult = GetLicenseFromPreferences(_accountProxy, serviceUri.ToString(), appId, appKey);
                if (licenseResult?.Status == LicenseStatus.Ok)
                {
                    long expiryTimeInMilli = GetExpiryTimeInMilliFromRawData(licenseResult.RawData);
                    long refreshTimeInMilli = (GetIssueTimeInMilliFromRawData(licenseResult.RawData) + expiryTimeInMilli) / 2L;
                    if (Convert.ToTimestampInMilli(DateTime.UtcNow) > refreshTimeInMilli)
                    {
                        Task.Run(() =>
                        {
                            LicenseResult refreshedLicenseResult = GetLicenseFromUri(_accountProxy, serviceUri, appId, appKey);
                            // Short-circuit evaluation: the save is tried only for an Ok refetch,
                            // and the error is logged only when that save fails.
                            if (refreshedLicenseResult?.Status == LicenseStatus.Ok && !SetLicenseToPreferences(_accountProxy, serviceUri.ToString(), appId, refreshedLicenseResult))
                            {
                                Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Can not save license for appId: " + appId, nameof(OnGetLicense));
                            }
                        });
                    }

                    return licenseResult;
                }

                licenseResult = GetLicenseFromUri(_accountProxy, serviceUri, appId, appKey);
                // Same single seat-clearing retry as the async path, using the blocking seat
                // manager calls.
                if (licenseResult.Status == LicenseStatus.SeatQuotaExceeded)
                {
                    ContentSeatManager contentSeatManager = ContentSeatManagerFactory.GetInstance(_accountProxy).GetContentSeatManager();
                    ContentSeatManager.ContentSeatInfo lastContentSeat = contentSeatManager.GetContentSeatList(appId)?.LastOrDefault();
                    if (lastContentSeat != null)
                    {
                        contentSeatManager.ClearSeat(lastContentSeat);
                    }

                    licenseResult = GetLicenseFromUri(_accountProxy, serviceUri, appId, appKey);
                }

                if (licenseResult.Status != LicenseStatus.Ok)
                {
                    return licenseResult;
                }

                // Same verification as the async path, done before anything is cached.
                if (!IsDataVerified(appId, appKey, licenseResult.RawData))
                {
                    licenseResult.Status = LicenseStatus.DataVerificationError;
                    return licenseResult;
                }

                if (!SetLicenseToPreferences(_accountProxy, serviceUri.ToString(), appId, licenseResult))
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Can not save license for appId: " + appId, nameof(OnGetLicense));
                }

                return licenseResult;
            }

            protected override string OnGetPublicKey(string appId)
            {
                // Synchronous twin of OnGetPublicKeyAsync; OnGetLicense and OnRemoveLicense call
                // it before reading the license cache.
                Uri serviceUri = GetPublicKeyServiceUriWith(_accountProxy, appId);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Invalid public key service URI", nameof(OnGetPublicKey));
                    return null;
                }

                string publicKey = GetPublicKeyFromPreferences(_accountProxy, serviceUri.ToString(), appId);
                if (!string.IsNullOrWhiteSpace(publicKey))
                {
                    return publicKey;
                }

                long checkedTime = Convert.ToTimestampInMilli(DateTime.UtcNow);
                publicKey = GetPublicKeyFromUri(_accountProxy, serviceUri, appId);
                if (!SetPublicKeyToPreferences(_accountProxy, serviceUri.ToString(), appId, publicKey, checkedTime))
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Can not save public key", nameof(OnGetPublicKey));
                }

                return publicKey;
            }

            /// <summary>
            /// Synchronous twin of OnGetWrapperKeyAsync.
            /// </summary>
            protected override WrapperKeyResult OnGetWrapperKey(string appId, string bindingId)
            {
                Uri serviceUri = GetWrapperKeyServiceUriWith(_accountProxy);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Invalid wrapper key service URI", nameof(OnGetWrapperKey));
                    return new WrapperKeyResult { Status = WrapperKeyStatus.InvalidUri };
                }

                WrapperKeyResult wrapperKeyResult = GetWrapperKeyFromPreferences(_accountProxy, serviceUri.ToString(), appId, bindingId);
                if (wrapperKeyResult?.Status == WrapperKeyStatus.Ok)
                {
                    long expiryTimeInMilli = GetExpiryTimeInMilliFromWrapperKey(wrapperKeyResult.Key);
                    long refreshTimeInMilli = (GetIssueTimeInMilliFromWrapperKey(wrapperKeyResult.Key) + expiryTimeInMilli) / 2L;
                    if (Convert.ToTimestampInMilli(DateTime.UtcNow) > refreshTimeInMilli)
                    {
                        // Not awaited: the cached key returns immediately and the refetch and save
                        // run on the thread pool.
                        Task.Run(() =>
                        {
                            WrapperKeyResult refreshedWrapperKeyResult = GetWrapperKeyFromUri(_accountProxy, serviceUri, appId, bindingId);
                            if (refreshedWrapperKeyResult?.Status == WrapperKeyStatus.Ok && !SetWrapperKeyToPreferences(_accountProxy, serviceUri.ToString(), appId, bindingId, refreshedWrapperKeyResult))
                            {
                                Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Can not save wrapper key for appId: " + appId, nameof(OnGetWrapperKey));
                            }
                        });
                    }

                    return wrapperKeyResult;
                }

                wrapperKeyResult = GetWrapperKeyFromUri(_accountProxy, serviceUri, appId, bindingId);
                if (wrapperKeyResult.Status != WrapperKeyStatus.Ok)
                {
                    return wrapperKeyResult;
                }

                if (!SetWrapperKeyToPreferences(_accountProxy, serviceUri.ToString(), appId, bindingId, wrapperKeyResult))
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Can not save wrapper key for appId: " + appId, nameof(OnGetWrapperKey));
                }

                return wrapperKeyResult;
            }

            protected override ContentKeyManager OnSetAccount(Account account)
            {
                // Returns this so the factory can hand back the configured manager in a single
                // expression.
                _accountProxy.SetAccount(account);
                return this;
            }

            protected override ContentKeyManager OnSetAccount(string accountId, string accountToken)
            {
                // Stored as fallbacks on the proxy. Which id GetId later returns, when both an
                // account and fallbacks are set, is decided inside AccountProxy.
                _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
                return this;
            }

            /// <summary>
            /// Clears a license entry by overwriting its timestamp with 0 and its data with an
            /// empty string; the keys are not deleted. Returns false without writing when the
            /// account id, URL or app id is blank.
            /// </summary>
            private static async Task<bool> FlushLicenseToPreferencesAsync(AccountProxy accountProxy, string url, string appId)
            {
                string accountId = accountProxy?.GetId();
                if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(appId))
                {
                    return false;
                }

                Preferences prefs = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false);
                string checksumKeyPrefix = GetChecksumKey(accountId, appId, url, "license");
                // Both Puts are chained onto the loaded preferences and then saved by a single
                // CommitAsync, whose result becomes the return value.
                return await prefs.Put(checksumKeyPrefix + KeySuffixTimestampInMilli, 0)
                    .Put(checksumKeyPrefix + KeySuffixData, string.Empty)
                    .CommitAsync().ConfigureAwait(false);
            }

            /// <summary>
            /// Synchronous twin of FlushLicenseToPreferencesAsync.
            /// </summary>
            private static bool FlushLicenseToPreferences(AccountProxy accountProxy, string url, string appId)
            {
                string accountId = accountProxy?.GetId();
                if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(appId))
                {
                    return false;
                }

                Preferences prefs = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
                string checksumKeyPrefix = GetChecksumKey(accountId, appId, url, "license");
                return prefs.Put(checksumKeyPrefix + KeySuffixTimestampInMilli, 0)
                    .Put(checksumKeyPrefix + KeySuffixData, string.Empty)
                    .Commit();
            }

            private static async Task<LicenseResult> GetLicenseFromPreferencesAsync(AccountProxy accountProxy, string url, string appId, string appKey)
            {
                // Loads the preference set asynchronously, then shares the decoding and checks
                // with the sync path through DoGetLicenseFromPreferences.
                return DoGetLicenseFromPreferences(await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false), accountProxy, url, appId, appKey);
            }

            private static LicenseResult GetLicenseFromPreferences(AccountProxy accountProxy, string url, string appId, string appKey)
            {
                return DoGetLicenseFromPreferences(PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label), accountProxy, url, appId, appKey);
            }

            /// <summary>
            /// Runs its checks in this order: account id present, data present and decryptable,
            /// signature valid, not expired. The first check that fails sets the status. RawData is
            /// assigned as soon as it is read, so callers see the decrypted data even on a
            /// verification or expiry failure.
            /// </summary>
            private static LicenseResult DoGetLicenseFromPreferences(Preferences preferences, AccountProxy accountProxy, string url, string appId, string appKey)
            {
                LicenseResult licenseResult = new LicenseResult();
                string accountId = accountProxy?.GetId();
                if (string.IsNullOrWhiteSpace(accountId))
                {
                    licenseResult.Status = LicenseStatus.InvalidData;
                    return licenseResult;
                }

                string checksumKeyPrefix = GetChecksumKey(accountId, appId, url, "license");
                // The stored value is hex-encoded ciphertext. The ?. chain yields null when the
                // preferences are null, or when ParseString or DecryptFromHex returns null.
                string rawData = preferences?.ParseString(checksumKeyPrefix + KeySuffixData)?.DecryptFromHex();
                licenseResult.RawData = rawData;
                if (rawData == null)
                {
                    licenseResult.Status = LicenseStatus.InvalidData;
                    return licenseResult;
                }

                // Checking on every read ties the cached license to the current public key and
                // machine id. A store copied to another machine, or a changed public key, makes it
                // DataVerificationError.
                if (!IsDataVerified(appId, appKey, rawData))
                {
                    licenseResult.Status = LicenseStatus.DataVerificationError;
                    return licenseResult;
                }

                long currentTimeInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);
                // Only expiry is checked, not issue time. Data from which no expiry can be read
                // gives 0, which the current time always exceeds, so it reports Expired.
                if (currentTimeInMilli > GetExpiryTimeInMilliFromRawData(rawData))
                {
                    licenseResult.Status = LicenseStatus.Expired;
                    return licenseResult;
                }

                licenseResult.Status = LicenseStatus.Ok;
                return licenseResult;
            }

            /// <summary>
            /// Posts the license request with retries. The loop runs from the retry count down to
            /// 0, so it makes count + 1 attempts; a count of 3 gives 4. A failed token check, an Ok
            /// reply with a blank body, a network error and a server error each wait the interval
            /// and use up an attempt. Any other status ends the loop.
            /// </summary>
            private static async Task<LicenseResult> GetLicenseFromUriAsync(AccountProxy accountProxy, Uri uri, string appId, string appKey)
            {
                LicenseResult licenseResult = new LicenseResult();
                // A blank appKey, as when the public key fetch failed, returns InvalidData before
                // any request is made.
                if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(appKey))
                {
                    licenseResult.Status = LicenseStatus.InvalidData;
                    return licenseResult;
                }

                ClientProfile clientProfile = await ClientProfileFactory.GetInstance().GetClientProfileAsync().ConfigureAwait(false);
                List<string> clientProfileTags = clientProfile?.GetTags();
                // The client profile tags become the ecTags array in the request body. Without at
                // least one tag, no request is sent.
                if (clientProfileTags == null || clientProfileTags.Count <= 0)
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Can not find available client profile tags in async", nameof(GetLicenseFromUriAsync));
                    licenseResult.Status = LicenseStatus.InvalidClientProfile;
                    return licenseResult;
                }

                int retryCountInConnection = GetLicenseConnectionRetryCount();
                int retryIntervalInSecInConnection = GetLicenseConnectionRetryIntervalInSec();
                ServiceResponse httpResponse = null;
                for (int retryCount = retryCountInConnection; retryCount >= 0; retryCount--)
                {
                    // A failed token check asks for a refresh and waits before the next attempt.
                    // If every attempt fails here, httpResponse stays null and the final mapping
                    // gets nothing to work with.
                    if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                    {
                        accountProxy.RequestTokenRefresh();
                        // With a predicate that never turns true, SpinUntil just waits for the
                        // whole interval, blocking the calling thread even inside this async
                        // method.
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSecInConnection));
                        continue;
                    }

                    // A null request is not retried; InvalidUri is returned at once.
                    ServiceRequest httpRequest = accountProxy.GetServiceRequest(uri);
                    if (httpRequest == null)
                    {
                        licenseResult.Status = LicenseStatus.InvalidUri;
                        return licenseResult;
                    }

                    httpResponse = await httpRequest.SetVerb("POST")
                        .SetBody(GetLicenseRequestBody(appId, clientProfileTags))
                        .SetContentType("application/json")
                        .ProcessAsync().ConfigureAwait(false);
                    // On Ok, the body is kept as RawData and the issue and expiry times are read
                    // from the license embedded in it. An Ok reply with a blank body is treated
                    // like a transient failure.
                    if (httpResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        licenseResult.RawData = httpResponse.Content;
                        if (string.IsNullOrWhiteSpace(licenseResult.RawData))
                        {
                            SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSecInConnection));
                            continue;
                        }

                        licenseResult.ExpiryTimeInMilli = GetExpiryTimeInMilliFromRawData(licenseResult.RawData);
                        licenseResult.IssueTimeInMilli = GetIssueTimeInMilliFromRawData(licenseResult.RawData);
                        licenseResult.Status = LicenseStatus.Ok;
                        return licenseResult;
                    }

                    // Only NetworkError and ServerError are retried. Any other status leaves the
                    // loop and goes to ConvertToLicenseResult.
                    if (httpResponse.Status != ServiceResponse.ResponseStatus.NetworkError && httpResponse.Status != ServiceResponse.ResponseStatus.ServerError)
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSecInConnection));
                }

                // Maps the last response seen. Once the attempts run out, this is the final failed
                // attempt.
                return ConvertToLicenseResult(httpResponse);
            }

            /// <summary>
            /// Synchronous twin of GetLicenseFromUriAsync with the same checks and retry rules.
            /// </summary>
            private static ContentKeyManager.LicenseResult GetLicenseFromUri(AccountProxy accountProxy, Uri uri, string appId, string appKey)
            {
                LicenseResult licenseResult = new LicenseResult();
                if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(appKey))
                {
                    licenseResult.Status = LicenseStatus.InvalidData;
                    return licenseResult;
                }

                List<string> clientProfileTags = ClientProfileFactory.GetInstance().GetClientProfile()?.GetTags();
                if (clientProfileTags == null || clientProfileTags.Count <= 0)
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Can not find available client profile tags", nameof(GetLicenseFromUri));
                    licenseResult.Status = LicenseStatus.InvalidClientProfile;
                    return licenseResult;
                }

                int retryCountInConnection = GetLicenseConnectionRetryCount();
                int retryIntervalInSecInConnection = GetLicenseConnectionRetryIntervalInSec();
                ServiceResponse httpResponse = null;
                for (int retryCount = retryCountInConnection; retryCount >= 0; retryCount--)
                {
                    if (!accountProxy.TokenVerifyManually())
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSecInConnection));
                        continue;
                    }

                    ServiceRequest httpRequest = accountProxy.GetServiceRequest(uri);
                    if (httpRequest == null)
                    {
                        licenseResult.Status = LicenseStatus.InvalidUri;
                        return licenseResult;
                    }

                    httpResponse = httpRequest.SetVerb("POST")
                        .SetBody(GetLicenseRequestBody(appId, clientProfileTags))
                        .SetContentType("application/json")
                        .Process();
                    if (httpResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        licenseResult.RawData = httpResponse.Content;
                        if (string.IsNullOrWhiteSpace(licenseResult.RawData))
                        {
                            SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSecInConnection));
                            continue;
                        }

                        licenseResult.ExpiryTimeInMilli = GetExpiryTimeInMilliFromRawData(licenseResult.RawData);
                        licenseResult.IssueTimeInMilli = GetIssueTimeInMilliFromRawData(licenseResult.RawData);
                        licenseResult.Status = LicenseStatus.Ok;
                        return licenseResult;
                    }

                    if (httpResponse.Status != ServiceResponse.ResponseStatus.NetworkError && httpResponse.Status != ServiceResponse.ResponseStatus.ServerError)
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSecInConnection));
                }

                return ConvertToLicenseResult(httpResponse);
            }

            /// <summary>
            /// Config may override the feature default, but a value below 0 or above ten times the
            /// default falls back to the default. For example, a default of 3 accepts 0 through 30,
            /// and 50 becomes 3; a default of 0 accepts only 0.
            /// </summary>
            private static int GetLicenseConnectionRetryCount()
            {
                int defaultRetryCount = FeatureFactory.Internal.StoreDrmConnectionRetryCount;
                int retryCount = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreDrmConnectionRetryCount", defaultRetryCount);
                if (retryCount < 0 || retryCount > defaultRetryCount * 10)
                {
                    retryCount = defaultRetryCount;
                }

                return retryCount;
            }

            /// <summary>
            /// Clamped like the retry count but with a factor of 1000. For example, a default of 2
            /// seconds accepts 0 through 2000 seconds; 0 means attempts follow one another with no
            /// wait.
            /// </summary>
            private static int GetLicenseConnectionRetryIntervalInSec()
            {
                int defaultRetryIntervalInSec = FeatureFactory.Internal.StoreDrmConnectionRetryIntervalInSec;
                int retryIntervalInSec = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreDrmConnectionRetryIntervalInSec", defaultRetryIntervalInSec);
                if (retryIntervalInSec < 0 || retryIntervalInSec > defaultRetryIntervalInSec * 1000)
                {
                    retryIntervalInSec = defaultRetryIntervalInSec;
                }

                return retryIntervalInSec;
            }

            /// <summary>
            /// Builds the license request JSON: appId, the tags as ecTags, the machine id as hmdId,
            /// and a versionId of 0. IsDataVerified puts the same GetMachineId value into the data
            /// it checks the signature against.
            /// </summary>
            private static string GetLicenseRequestBody(string appId, List<string> profileTags)
            {
                JsonArray jsonArray = JsonFactory.GetInstance().CreateJsonArray();
                if (profileTags != null && profileTags.Count > 0)
                {
                    foreach (string profileTag in profileTags)
                    {
                        jsonArray.Append(profileTag);
                    }
                }

                return JsonFactory.GetInstance().CreateJsonObject()
                    .Put("appId", appId)
                    .Put("ecTags", jsonArray)
                    .Put("hmdId", Braribex.Vita.Core.Runtime.Platform.GetMachineId())
                    .Put("versionId", 0)
                    .ToString();
            }

            /// <summary>
            /// Fetches country settings for the proxy's account and hands them to the shared URI
            /// builder.
            /// </summary>
            private static async Task<Uri> GetLicenseServiceUriWithAsync(AccountProxy accountProxy)
            {
                return DoGetLicenseServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false));
            }

            private static Uri GetLicenseServiceUriWith(AccountProxy accountProxy)
            {
                return DoGetLicenseServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings());
            }

            /// <summary>
            /// Resolution order: a config value under the drm key wins; otherwise the country
            /// settings' drm base URI is used as the config default; if the result is still blank,
            /// the feature default is used. A base of 'x/' has its slash trimmed and becomes
            /// 'x/api/drm/v1/u/license'. The Uri constructor throws UriFormatException for a string
            /// that is not a valid absolute URI.
            /// </summary>
            private static Uri DoGetLicenseServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
            {
                string baseUrl = Config.GetInstance().Get("BraribexTellemexPlatformStoreDrmBaseUri", countrySettings?.GetServiceBaseUri("drm")?.ToString());
                if (string.IsNullOrWhiteSpace(baseUrl))
                {
                    baseUrl = FeatureFactory.Internal.StoreDrmBaseUri;
                }

                return new Uri(baseUrl.TrimEnd('/') + LicenseUriPath);
            }

            /// <summary>
            /// Policy-service counterpart of the license retry count, clamped the same way.
            /// GetWrapperKeyConnectionRetryCount reuses it.
            /// </summary>
            private static int GetPublicKeyConnectionRetryCount()
            {
                int defaultRetryCount = FeatureFactory.Internal.StorePolicyConnectionRetryCount;
                int retryCount = Config.GetInstance().GetInt("BraribexTellemexPlatformStorePolicyConnectionRetryCount", defaultRetryCount);
                if (retryCount < 0 || retryCount > defaultRetryCount * 10)
                {
                    retryCount = defaultRetryCount;
                }

                return retryCount;
            }

            /// <summary>
            /// Policy-service counterpart of the license retry interval, also shared with wrapper
            /// key requests.
            /// </summary>
            private static int GetPublicKeyConnectionRetryIntervalInSec()
            {
                int defaultRetryIntervalInSec = FeatureFactory.Internal.StorePolicyConnectionRetryIntervalInSec;
                int retryIntervalInSec = Config.GetInstance().GetInt("BraribexTellemexPlatformStorePolicyConnectionRetryIntervalInSec", defaultRetryIntervalInSec);
                if (retryIntervalInSec < 0 || retryIntervalInSec > defaultRetryIntervalInSec * 1000)
                {
                    retryIntervalInSec = defaultRetryIntervalInSec;
                }

                return retryIntervalInSec;
            }

            private static async Task<string> GetPublicKeyFromPreferencesAsync(AccountProxy accountProxy, string url, string appId)
            {
                // Loads the preference set asynchronously, then decodes the entry in
                // DoGetPublicKeyFromPreferences.
                return DoGetPublicKeyFromPreferences(await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false), accountProxy, url, appId);
            }

            private static string GetPublicKeyFromPreferences(AccountProxy accountProxy, string url, string appId)
            {
                return DoGetPublicKeyFromPreferences(PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label), accountProxy, url, appId);
            }

            /// <summary>
            /// Returns the decrypted key, or null when the account id is blank or the entry yields
            /// nothing. The type tag 'publicKey' keeps this entry apart from the license entry for
            /// the same account and app.
            /// </summary>
            private static string DoGetPublicKeyFromPreferences(Preferences preferences, AccountProxy accountProxy, string url, string appId)
            {
                string accountId = accountProxy?.GetId();
                if (string.IsNullOrWhiteSpace(accountId))
                {
                    return null;
                }

                string checksumKeyPrefix = GetChecksumKey(accountId, appId, url, "publicKey");
                return preferences.ParseString(checksumKeyPrefix + KeySuffixData)?.DecryptFromHex();
            }

            /// <summary>
            /// GETs the public key using the policy retry settings. On Ok, the publicKey field of
            /// the JSON body is returned as it stands, even if blank. Unlike GetPublicKeyFromUri,
            /// this loop has no early exit: a 403 is logged and retried, and so is every other
            /// non-Ok status, until the attempts run out.
            /// </summary>
            private static async Task<string> GetPublicKeyFromUriAsync(AccountProxy accountProxy, Uri uri, string appId)
            {
                int retryCountInConnection = GetPublicKeyConnectionRetryCount();
                int retryIntervalInSecInConnection = GetPublicKeyConnectionRetryIntervalInSec();
                ServiceResponse httpResponse = null;
                for (int retryCount = retryCountInConnection; retryCount >= 0; retryCount--)
                {
                    if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSecInConnection));
                        continue;
                    }

                    ServiceRequest httpRequest = accountProxy.GetServiceRequest(uri);
                    if (httpRequest == null)
                    {
                        // A null request returns null without retrying.
                        return null;
                    }

                    httpResponse = await httpRequest.SetVerb("GET")
                        .SetContentType("application/json")
                        .ProcessAsync().ConfigureAwait(false);
                    if (httpResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        return JsonFactory.GetInstance().GetJsonObject(httpResponse.Content).ParseString("publicKey");
                    }

                    if (httpResponse.HttpStatus == HttpStatusCode.Forbidden)
                    {
                        Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Cannot find public key in async for app id: " + appId, nameof(GetPublicKeyFromUriAsync));
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSecInConnection));
                }

                // Reached only after the last attempt fails. The error and the last body are
                // logged, and null is returned.
                if (httpResponse?.Error != null)
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Unexpected error in async: " + httpResponse.Error, nameof(GetPublicKeyFromUriAsync));
                }

                Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Unexpected response in async: " + httpResponse?.Content, nameof(GetPublicKeyFromUriAsync));
                return null;
            }

            /// <summary>
            /// Synchronous twin of GetPublicKeyFromUriAsync, except that a 403 ends the loop after
            /// logging, and so does any status other than NetworkError and ServerError.
            /// </summary>
            private static string GetPublicKeyFromUri(AccountProxy accountProxy, Uri uri, string appId)
            {
                int retryCountInConnection = GetPublicKeyConnectionRetryCount();
                int retryIntervalInSecInConnection = GetPublicKeyConnectionRetryIntervalInSec();
                ServiceResponse httpResponse = null;
                for (int retryCount = retryCountInConnection; retryCount >= 0; retryCount--)
                {
                    if (!accountProxy.TokenVerifyManually())
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSecInConnection));
                        continue;
                    }

                    ServiceRequest httpRequest = accountProxy.GetServiceRequest(uri);
                    if (httpRequest == null)
                    {
                        return null;
                    }

                    httpResponse = httpRequest.SetVerb("GET")
                        .SetContentType("application/json")
                        .Process();
                    if (httpResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        return JsonFactory.GetInstance().GetJsonObject(httpResponse.Content).ParseString("publicKey");
                    }

                    if (httpResponse.HttpStatus == HttpStatusCode.Forbidden)
                    {
                        Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Cannot find public key for app id: " + appId, nameof(GetPublicKeyFromUri));
                        break;
                    }

                    if (httpResponse.Status != ServiceResponse.ResponseStatus.NetworkError && httpResponse.Status != ServiceResponse.ResponseStatus.ServerError)
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSecInConnection));
                }

                if (httpResponse?.Error != null)
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Unexpected error: " + httpResponse.Error, nameof(GetPublicKeyFromUri));
                }

                Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Unexpected response: " + httpResponse?.Content, nameof(GetPublicKeyFromUri));
                return null;
            }

            private static async Task<Uri> GetPublicKeyServiceUriWithAsync(AccountProxy accountProxy, string appId)
            {
                // Fetches country settings for the proxy's account, then builds the per-app policy
                // URI.
                return DoGetPublicKeyServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false), appId);
            }

            private static Uri GetPublicKeyServiceUriWith(AccountProxy accountProxy, string appId)
            {
                return DoGetPublicKeyServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings(), appId);
            }

            /// <summary>
            /// Resolves the base in the same order as the license URI, but with the policy config
            /// key and service name. The app id then goes into the path template: base 'x/' and app
            /// id 'a1' give 'x/api/policy/v1/apps/a1/key'.
            /// </summary>
            private static Uri DoGetPublicKeyServiceUriWith(CountrySettingManager.CountrySettings countrySettings, string appId)
            {
                string baseUrl = Config.GetInstance().Get("BraribexTellemexPlatformStorePolicyBaseUri", countrySettings?.GetServiceBaseUri("policy")?.ToString());
                if (string.IsNullOrWhiteSpace(baseUrl))
                {
                    baseUrl = FeatureFactory.Internal.StorePolicyBaseUri;
                }

                return new Uri(string.Format(baseUrl.TrimEnd('/') + PublicKeyUriPathTemplate, appId));
            }

            /// <summary>
            /// Writes only an Ok result, and only when the account id, URL and app id are
            /// non-blank; otherwise it returns false. The timestamp key gets the license issue time
            /// and the data key gets the hex-encrypted raw response, under the prefix that
            /// DoGetLicenseFromPreferences reads.
            /// </summary>
            private static async Task<bool> SetLicenseToPreferencesAsync(AccountProxy accountProxy, string url, string appId, LicenseResult licenseResult)
            {
                string accountId = accountProxy?.GetId();
                if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(appId) || licenseResult?.Status != LicenseStatus.Ok)
                {
                    return false;
                }

                Preferences prefs = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false);
                string checksumKeyPrefix = GetChecksumKey(accountId, appId, url, "license");
                return await prefs.Put(checksumKeyPrefix + KeySuffixTimestampInMilli, licenseResult.IssueTimeInMilli)
                    .Put(checksumKeyPrefix + KeySuffixData, licenseResult.RawData?.EncryptToHex())
                    .CommitAsync().ConfigureAwait(false);
            }

            /// <summary>
            /// Synchronous twin of SetLicenseToPreferencesAsync.
            /// </summary>
            private static bool SetLicenseToPreferences(AccountProxy accountProxy, string url, string appId, LicenseResult licenseResult)
            {
                string accountId = accountProxy?.GetId();
                if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(appId) || licenseResult?.Status != LicenseStatus.Ok)
                {
                    return false;
                }

                Preferences prefs = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
                string checksumKeyPrefix = GetChecksumKey(accountId, appId, url, "license");
                return prefs.Put(checksumKeyPrefix + KeySuffixTimestampInMilli, licenseResult.IssueTimeInMilli)
                    .Put(checksumKeyPrefix + KeySuffixData, licenseResult.RawData?.EncryptToHex())
                    .Commit();
            }

            /// <summary>
            /// Rejects a blank key, so a failed fetch never overwrites a cached key with nothing.
            /// checkedTime is when the fetch started, not an issue time taken from the key.
            /// </summary>
            private static async Task<bool> SetPublicKeyToPreferencesAsync(AccountProxy accountProxy, string url, string appId, string publicKey, long checkedTime)
            {
                string accountId = accountProxy?.GetId();
                if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(publicKey))
                {
                    return false;
                }

                Preferences prefs = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false);
                string checksumKeyPrefix = GetChecksumKey(accountId, appId, url, "publicKey");
                return await prefs.Put(checksumKeyPrefix + KeySuffixTimestampInMilli, checkedTime)
                    .Put(checksumKeyPrefix + KeySuffixData, publicKey.EncryptToHex())
                    .CommitAsync().ConfigureAwait(false);
            }

            /// <summary>
            /// Synchronous twin of SetPublicKeyToPreferencesAsync.
            /// </summary>
            private static bool SetPublicKeyToPreferences(AccountProxy accountProxy, string url, string appId, string publicKey, long checkedTime)
            {
                string accountId = accountProxy?.GetId();
                if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(publicKey))
                {
                    return false;
                }

                Preferences prefs = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
                string checksumKeyPrefix = GetChecksumKey(accountId, appId, url, "publicKey");
                return prefs.Put(checksumKeyPrefix + KeySuffixTimestampInMilli, checkedTime)
                    .Put(checksumKeyPrefix + KeySuffixData, publicKey.EncryptToHex())
                    .Commit();
            }

            /// <summary>
            /// Wrapper key requests share the policy-service retry count with public key requests.
            /// </summary>
            private static int GetWrapperKeyConnectionRetryCount()
            {
                return GetPublicKeyConnectionRetryCount();
            }

            /// <summary>
            /// Wrapper key requests share the policy-service retry interval with public key
            /// requests.
            /// </summary>
            private static int GetWrapperKeyConnectionRetryIntervalInSec()
            {
                return GetPublicKeyConnectionRetryIntervalInSec();
            }

            private static async Task<WrapperKeyResult> GetWrapperKeyFromPreferencesAsync(AccountProxy accountProxy, string url, string appId, string bindingId)
            {
                // Loads the preference set asynchronously, then decodes and checks the entry in
                // DoGetWrapperKeyFromPreferences.
                return DoGetWrapperKeyFromPreferences(await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false), accountProxy, url, appId, bindingId);
            }

            private static WrapperKeyResult GetWrapperKeyFromPreferences(AccountProxy accountProxy, string url, string appId, string bindingId)
            {
                return DoGetWrapperKeyFromPreferences(PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label), accountProxy, url, appId, bindingId);
            }

            /// <summary>
            /// The bindingId is the type tag in the cache key, so each binding of an app gets its
            /// own entry. Both time bounds are checked here, unlike licenses.
            /// </summary>
            private static WrapperKeyResult DoGetWrapperKeyFromPreferences(Preferences preferences, AccountProxy accountProxy, string url, string appId, string bindingId)
            {
                WrapperKeyResult wrapperKeyResult = new WrapperKeyResult();
                string accountId = accountProxy?.GetId();
                if (string.IsNullOrWhiteSpace(accountId))
                {
                    wrapperKeyResult.Status = WrapperKeyStatus.InvalidData;
                    return wrapperKeyResult;
                }

                string checksumKeyPrefix = GetChecksumKey(accountId, appId, url, bindingId);
                string key = preferences?.ParseString(checksumKeyPrefix + KeySuffixData)?.DecryptFromHex();
                wrapperKeyResult.Key = key;
                if (key == null)
                {
                    wrapperKeyResult.Status = WrapperKeyStatus.InvalidData;
                    return wrapperKeyResult;
                }

                long currentTimeInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);
                wrapperKeyResult.IssueTimeInMilli = GetIssueTimeInMilliFromWrapperKey(key);
                // Rejects a key whose issue time is later than the local clock. For example, an
                // issue time of 2000 ms with the clock at 1500 ms gives InvalidTime.
                if (currentTimeInMilli < wrapperKeyResult.IssueTimeInMilli)
                {
                    wrapperKeyResult.Status = WrapperKeyStatus.InvalidTime;
                    return wrapperKeyResult;
                }

                wrapperKeyResult.ExpiryTimeInMilli = GetExpiryTimeInMilliFromWrapperKey(key);
                // A key too short to hold an expiry field parses to 0, so it always reports
                // Expired once it gets past the issue-time check.
                if (currentTimeInMilli > wrapperKeyResult.ExpiryTimeInMilli)
                {
                    wrapperKeyResult.Status = WrapperKeyStatus.Expired;
                    return wrapperKeyResult;
                }

                wrapperKeyResult.Status = WrapperKeyStatus.Ok;
                return wrapperKeyResult;
            }

            /// <summary>
            /// POSTs cid and bid to the wrapper key endpoint with the same retry rules as the
            /// license fetch. On Ok it reads wrappedKey and takes the issue and expiry times from
            /// the key's first 32 characters.
            /// </summary>
            private static async Task<WrapperKeyResult> GetWrapperKeyFromUriAsync(AccountProxy accountProxy, Uri uri, string appId, string bindingId)
            {
                WrapperKeyResult wrapperKeyResult = new WrapperKeyResult();
                // A blank app id or binding id returns InvalidData before any request, so a blank
                // bindingId cannot reach the cache key.
                if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(bindingId))
                {
                    wrapperKeyResult.Status = WrapperKeyStatus.InvalidData;
                    return wrapperKeyResult;
                }

                int retryCountInConnection = GetWrapperKeyConnectionRetryCount();
                int retryIntervalInSecInConnection = GetWrapperKeyConnectionRetryIntervalInSec();
                ServiceResponse httpResponse = null;
                for (int retryCount = retryCountInConnection; retryCount >= 0; retryCount--)
                {
                    if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSecInConnection));
                        continue;
                    }

                    ServiceRequest httpRequest = accountProxy.GetServiceRequest(uri);
                    if (httpRequest == null)
                    {
                        wrapperKeyResult.Status = WrapperKeyStatus.InvalidUri;
                        return wrapperKeyResult;
                    }

                    httpResponse = await httpRequest.SetVerb("POST")
                        .SetBody(GetWrapperKeyRequestBody(appId, bindingId))
                        .SetContentType("application/json")
                        .ProcessAsync().ConfigureAwait(false);
                    if (httpResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        // An Ok reply without a usable wrappedKey is retried like a transient
                        // failure.
                        string key = JsonFactory.GetInstance().GetJsonObject(httpResponse.Content).ParseString("wrappedKey");
                        if (string.IsNullOrWhiteSpace(key))
                        {
                            SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSecInConnection));
                            continue;
                        }

                        wrapperKeyResult.Key = key;
                        wrapperKeyResult.ExpiryTimeInMilli = GetExpiryTimeInMilliFromWrapperKey(key);
                        wrapperKeyResult.IssueTimeInMilli = GetIssueTimeInMilliFromWrapperKey(key);
                        wrapperKeyResult.Status = WrapperKeyStatus.Ok;
                        return wrapperKeyResult;
                    }

                    if (httpResponse.Status != ServiceResponse.ResponseStatus.NetworkError && httpResponse.Status != ServiceResponse.ResponseStatus.ServerError)
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSecInConnection));
                }

                // Only the status is mapped from the last response; Key and the times stay unset.
                return ConvertToWrapperKeyResult(httpResponse);
            }

            /// <summary>
            /// Synchronous twin of GetWrapperKeyFromUriAsync with identical checks and retry rules.
            /// </summary>
            private static WrapperKeyResult GetWrapperKeyFromUri(AccountProxy accountProxy, Uri uri, string appId, string bindingId)
            {
                WrapperKeyResult wrapperKeyResult = new WrapperKeyResult();
                if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(bindingId))
                {
                    wrapperKeyResult.Status = WrapperKeyStatus.InvalidData;
                    return wrapperKeyResult;
                }

                int retryCountInConnection = GetWrapperKeyConnectionRetryCount();
                int retryIntervalInSecInConnection = GetWrapperKeyConnectionRetryIntervalInSec();
                ServiceResponse httpResponse = null;
                for (int retryCount = retryCountInConnection; retryCount >= 0; retryCount--)
                {
                    if (!accountProxy.TokenVerifyManually())
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSecInConnection));
                        continue;
                    }

                    ServiceRequest httpRequest = accountProxy.GetServiceRequest(uri);
                    if (httpRequest == null)
                    {
                        wrapperKeyResult.Status = WrapperKeyStatus.InvalidUri;
                        return wrapperKeyResult;
                    }

                    httpResponse = httpRequest.SetVerb("POST")
                        .SetBody(GetWrapperKeyRequestBody(appId, bindingId))
                        .SetContentType("application/json")
                        .Process();
                    if (httpResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        string key = JsonFactory.GetInstance().GetJsonObject(httpResponse.Content).ParseString("wrappedKey");
                        if (string.IsNullOrWhiteSpace(key))
                        {
                            SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSecInConnection));
                            continue;
                        }

                        wrapperKeyResult.Key = key;
                        wrapperKeyResult.ExpiryTimeInMilli = GetExpiryTimeInMilliFromWrapperKey(key);
                        wrapperKeyResult.IssueTimeInMilli = GetIssueTimeInMilliFromWrapperKey(key);
                        wrapperKeyResult.Status = WrapperKeyStatus.Ok;
                        return wrapperKeyResult;
                    }

                    if (httpResponse.Status != ServiceResponse.ResponseStatus.NetworkError && httpResponse.Status != ServiceResponse.ResponseStatus.ServerError)
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSecInConnection));
                }

                return ConvertToWrapperKeyResult(httpResponse);
            }

            /// <summary>
            /// Request body for the wrapper key: cid carries the app id and bid carries the binding
            /// id.
            /// </summary>
            private static string GetWrapperKeyRequestBody(string appId, string bindingId)
            {
                return JsonFactory.GetInstance().CreateJsonObject()
                    .Put("cid", appId)
                    .Put("bid", bindingId)
                    .ToString();
            }

            private static async Task<Uri> GetWrapperKeyServiceUriWithAsync(AccountProxy accountProxy)
            {
                // Fetches country settings for the proxy's account, then builds the wrapper key
                // URI.
                return DoGetWrapperKeyServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false));
            }

            private static Uri GetWrapperKeyServiceUriWith(AccountProxy accountProxy)
            {
                return DoGetWrapperKeyServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings());
            }

            /// <summary>
            /// Uses the same policy base URI lookup as the public key, then appends the fixed
            /// wrapper key path instead of the per-app template.
            /// </summary>
            private static Uri DoGetWrapperKeyServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
            {
                string baseUrl = Config.GetInstance().Get("BraribexTellemexPlatformStorePolicyBaseUri", countrySettings?.GetServiceBaseUri("policy")?.ToString());
                if (string.IsNullOrWhiteSpace(baseUrl))
                {
                    baseUrl = FeatureFactory.Internal.StorePolicyBaseUri;
                }

                return new Uri(baseUrl.TrimEnd('/') + WrapperKeyUriPath);
            }

            /// <summary>
            /// SHA-1 hex of the four parts joined by '_'. For example, account 'u1', app 'a1' and
            /// type 'license' hash 'u1_a1_' + url + '_license', and the two suffixes are appended
            /// to the hex result. A change in the service URL therefore points every lookup at new,
            /// empty keys.
            /// </summary>
            private static string GetChecksumKey(string accountId, string appId, string url, string type)
            {
                return Sha1.GetInstance().GenerateInHex(accountId + "_" + appId + "_" + url + "_" + type);
            }

            /// <summary>
            /// Raw data is JSON whose encodedLicense field holds Base64 of a second JSON document
            /// containing expirationTime. Blank input, a blank encodedLicense or blank decoded text
            /// give 0, which callers treat as expired.
            /// </summary>
            private static long GetExpiryTimeInMilliFromRawData(string rawData)
            {
                if (string.IsNullOrWhiteSpace(rawData))
                {
                    return 0L;
                }

                string encodedLicense = JsonFactory.GetInstance().GetJsonObject(rawData).ParseString("encodedLicense");
                if (string.IsNullOrWhiteSpace(encodedLicense))
                {
                    return 0L;
                }

                // Uses the Convert alias from the Vita utility namespace for the Base64 decode,
                // not System.Convert.
                string license = Encoding.UTF8.GetString(Convert.FromBase64String(encodedLicense));
                if (string.IsNullOrWhiteSpace(license))
                {
                    return 0L;
                }

                return JsonFactory.GetInstance().GetJsonObject(license).ParseLong("expirationTime");
            }

            /// <summary>
            /// Decodes the same way as GetExpiryTimeInMilliFromRawData but reads issueTime. The
            /// value is returned as parsed, with no scaling, unlike wrapper key times.
            /// </summary>
            private static long GetIssueTimeInMilliFromRawData(string rawData)
            {
                if (string.IsNullOrWhiteSpace(rawData))
                {
                    return 0L;
                }

                string encodedLicense = JsonFactory.GetInstance().GetJsonObject(rawData).ParseString("encodedLicense");
                if (string.IsNullOrWhiteSpace(encodedLicense))
                {
                    return 0L;
                }

                string license = Encoding.UTF8.GetString(Convert.FromBase64String(encodedLicense));
                if (string.IsNullOrWhiteSpace(license))
                {
                    return 0L;
                }

                return JsonFactory.GetInstance().GetJsonObject(license).ParseLong("issueTime");
            }

            /// <summary>
            /// A wrapper key starts with two 16-character hex fields: issue time in characters 0–15
            /// and expiry in characters 16–31, both in seconds. For example, '0000000065000000' in
            /// characters 16–31 parses to 1694498816 and becomes 1694498816000 ms. A key shorter
            /// than 32 characters gives 0.
            /// </summary>
            private static long GetExpiryTimeInMilliFromWrapperKey(string wrapperKey)
            {
                if (string.IsNullOrWhiteSpace(wrapperKey) || wrapperKey.Length < 32)
                {
                    return 0L;
                }

                string expiryTime = wrapperKey.Substring(16, 16);
                if (string.IsNullOrWhiteSpace(expiryTime))
                {
                    return 0L;
                }

                // Base 16 parsing, then seconds to milliseconds.
                return System.Convert.ToInt64(expiryTime, 16) * 1000;
            }

            /// <summary>
            /// Reads characters 0–15 of the key as hex seconds and scales them to milliseconds. A
            /// key shorter than 16 characters gives 0.
            /// </summary>
            private static long GetIssueTimeInMilliFromWrapperKey(string wrapperKey)
            {
                if (string.IsNullOrWhiteSpace(wrapperKey) || wrapperKey.Length < 16)
                {
                    return 0L;
                }

                string issueTime = wrapperKey.Substring(0, 16);
                if (string.IsNullOrWhiteSpace(issueTime))
                {
                    return 0L;
                }

                return System.Convert.ToInt64(issueTime, 16) * 1000;
            }

            /// <summary>
            /// Maps the final response of a failed license fetch, copying the body into RawData for
            /// the caller. With no response at all, a LicenseResult is returned exactly as
            /// constructed.
            /// </summary>
            private static LicenseResult ConvertToLicenseResult(ServiceResponse serviceResponse)
            {
                LicenseResult licenseResult = new LicenseResult();
                if (serviceResponse == null)
                {
                    return licenseResult;
                }

                licenseResult.RawData = serviceResponse.Content;
                // A 403 body is checked for two specific failures, NotOwner first. A 403 that
                // matches neither falls through to the status mapping below.
                if (serviceResponse.HttpStatus == HttpStatusCode.Forbidden)
                {
                    // The body is parsed twice, once for code and once for message. A match on
                    // either field alone is enough.
                    string code = JsonFactory.GetInstance().GetJsonObject(licenseResult.RawData)?.ParseString("code");
                    string message = JsonFactory.GetInstance().GetJsonObject(licenseResult.RawData)?.ParseString("message");
                    if ("400.200".Equals(code) || "no permission, not owner.".Equals(message))
                    {
                        licenseResult.Status = LicenseStatus.NotOwner;
                        return licenseResult;
                    }

                    if ("400.301".Equals(code) || "policy violated, exceed maximum allowed devices.".Equals(message))
                    {
                        licenseResult.Status = LicenseStatus.SeatQuotaExceeded;
                        return licenseResult;
                    }
                }

                // Also covers every non-403 response, including the last NetworkError or
                // ServerError after the retries are used up.
                licenseResult.Status = ConvertToLicenseStatus(serviceResponse.Status);
                return licenseResult;
            }

            /// <summary>
            /// One-to-one mapping of service statuses; any status not listed becomes Unknown.
            /// </summary>
            private static LicenseStatus ConvertToLicenseStatus(ServiceResponse.ResponseStatus responseStatus)
            {
                if (responseStatus == ServiceResponse.ResponseStatus.InvalidToken)
                {
                    return LicenseStatus.InvalidToken;
                }

                if (responseStatus == ServiceResponse.ResponseStatus.InvalidUri)
                {
                    return LicenseStatus.InvalidUri;
                }

                if (responseStatus == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return LicenseStatus.NetworkError;
                }

                if (responseStatus == ServiceResponse.ResponseStatus.Ok)
                {
                    return LicenseStatus.Ok;
                }

                if (responseStatus == ServiceResponse.ResponseStatus.ServerError)
                {
                    return LicenseStatus.ServerError;
                }

                return LicenseStatus.Unknown;
            }

            /// <summary>
            /// Unlike ConvertToLicenseResult, this does not look at the body and does not copy it
            /// into the result.
            /// </summary>
            private static WrapperKeyResult ConvertToWrapperKeyResult(ServiceResponse httpResponse)
            {
                WrapperKeyResult wrapperKeyResult = new WrapperKeyResult();
                if (httpResponse == null)
                {
                    return wrapperKeyResult;
                }

                wrapperKeyResult.Status = ConvertToWrapperKeyStatus(httpResponse.Status);
                return wrapperKeyResult;
            }

            /// <summary>
            /// Same status mapping as ConvertToLicenseStatus, onto the wrapper key status values.
            /// </summary>
            private static WrapperKeyStatus ConvertToWrapperKeyStatus(ServiceResponse.ResponseStatus responseStatus)
            {
                if (responseStatus == ServiceResponse.ResponseStatus.InvalidToken)
                {
                    return WrapperKeyStatus.InvalidToken;
                }

                if (responseStatus == ServiceResponse.ResponseStatus.InvalidUri)
                {
                    return WrapperKeyStatus.InvalidUri;
                }

                if (responseStatus == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return WrapperKeyStatus.NetworkError;
                }

                if (responseStatus == ServiceResponse.ResponseStatus.Ok)
                {
                    return WrapperKeyStatus.Ok;
                }

                if (responseStatus == ServiceResponse.ResponseStatus.ServerError)
                {
                    return WrapperKeyStatus.ServerError;
                }

                return WrapperKeyStatus.Unknown;
            }

            /// <summary>
            /// Also requires a non-blank bindingId, because it is part of the cache key. Stores the
            /// issue time and the hex-encrypted key, and writes only an Ok result.
            /// </summary>
            private static async Task<bool> SetWrapperKeyToPreferencesAsync(AccountProxy accountProxy, string url, string appId, string bindingId, WrapperKeyResult wrapperKeyResult)
            {
                string accountId = accountProxy?.GetId();
                if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(bindingId) || wrapperKeyResult?.Status != WrapperKeyStatus.Ok)
                {
                    return false;
                }

                Preferences prefs = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false);
                string checksumKeyPrefix = GetChecksumKey(accountId, appId, url, bindingId);
                return await prefs.Put(checksumKeyPrefix + KeySuffixTimestampInMilli, wrapperKeyResult.IssueTimeInMilli)
                    .Put(checksumKeyPrefix + KeySuffixData, wrapperKeyResult.Key?.EncryptToHex())
                    .CommitAsync().ConfigureAwait(false);
            }

            /// <summary>
            /// Synchronous twin of SetWrapperKeyToPreferencesAsync.
            /// </summary>
            private static bool SetWrapperKeyToPreferences(AccountProxy accountProxy, string url, string appId, string bindingId, WrapperKeyResult wrapperKeyResult)
            {
                string accountId = accountProxy?.GetId();
                if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(bindingId) || wrapperKeyResult?.Status != WrapperKeyStatus.Ok)
                {
                    return false;
                }

                Preferences prefs = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
                string checksumKeyPrefix = GetChecksumKey(accountId, appId, url, bindingId);
                return prefs.Put(checksumKeyPrefix + KeySuffixTimestampInMilli, wrapperKeyResult.IssueTimeInMilli)
                    .Put(checksumKeyPrefix + KeySuffixData, wrapperKeyResult.Key?.EncryptToHex())
                    .Commit();
            }

            /// <summary>
            /// Checks the Base64 signature over appId, machine id and encodedLicense joined by
            /// newlines, using the app's PEM public key. RSACryptoServiceProvider.VerifyData uses
            /// PKCS#1 v1.5 padding with the SHA-1 OID given. For example, app 'a1' on machine 'm1'
            /// checks the bytes of 'a1\nm1\n' followed by the encodedLicense text.
            /// </summary>
            private static bool IsDataVerified(string appId, string appKey, string rawData)
            {
                string machineId = Braribex.Vita.Core.Runtime.Platform.GetMachineId();
                // The JSON parsing runs before the try, so an exception raised while reading
                // rawData here is not caught by this method.
                JsonObject jsonObject = JsonFactory.GetInstance().GetJsonObject(rawData);
                string encodedLicense = jsonObject.ParseString("encodedLicense");
                string signature = jsonObject.ParseString("signature");
                try
                {
                    // Loading the key, decoding the signature and verifying all run inside the
                    // try. A null or malformed key, or a signature that is not valid Base64, is
                    // logged and gives false.
                    RSACryptoServiceProvider rsa = PEMKeyLoader.CryptoServiceProviderFromPublicKeyInfo(appKey);
                    byte[] inArray = System.Convert.FromBase64String(signature);
                    // The separators and field order define the exact bytes being verified.
                    // Changing either one makes every existing signature fail.
                    byte[] data = Encoding.UTF8.GetBytes(appId + "\n" + machineId + "\n" + encodedLicense);
                    return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA1"), inArray);
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(DefaultContentKeyManager)).Error("Can not verify data: " + e.Message, nameof(IsDataVerified));
                }

                return false;
            }
        }
    }
}
