/*
 * Fetches the current account's profile and public id from remote services and caches each in one
 * named preference store, hex-encrypted under a key checksummed from the account id, the service
 * URL and a type tag. Each entry point comes in an async and a blocking form that follow the same
 * path. Both resolve the service URI and read the cache. In Async mode they return the cached
 * result at once and refresh it in a background task once it ages past a configured window;
 * otherwise they fetch from the network, save and return the fresh result. Fetches go through the
 * shared account proxy in a bounded retry loop that checks the token before each attempt.
 * Responses and cache entries use different JSON layouts, so each profile field has a reader for
 * both.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Preference;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Preference;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Identity
{
    /// <summary>
    /// Its only instance state is the account proxy; every helper is static and receives the proxy,
    /// preferences or JSON it works on, so the helpers can run inside background tasks without
    /// touching other fields.
    /// </summary>
    internal class DefaultAccountProfileManagerV2 : AccountProfileManagerV2
    {
        /// <summary>
        /// Third element of the checksum input for profile entries. Public-id entries use
        /// ChecksumKeyTypePublicId instead, so the two kinds of data for the same account and URL
        /// end up under different preference keys.
        /// </summary>
        private const string ChecksumKeyTypeAccountProfile = "accountProfile";

        /// <summary>
        /// Type tag for public-id entries; changing it makes every earlier cached public id
        /// unreachable, since the computed key no longer matches what was stored.
        /// </summary>
        private const string ChecksumKeyTypePublicId = "publicId";

        /// <summary>
        /// Appended to the checksum key to name the entry that holds the hex-encrypted payload;
        /// together with KeySuffixTimestampInMilli one checksum always names exactly two preference
        /// entries.
        /// </summary>
        private const string KeySuffixData = "_data";

        /// <summary>
        /// Appended to the checksum key to name the entry holding the UTC millisecond time written
        /// with the payload; the OnGet methods compare it with the current time to decide whether a
        /// refresh is due.
        /// </summary>
        private const string KeySuffixTimestampInMilli = "_tms";

        /// <summary>
        /// Name of the preference store loaded by every read and write in this class; profile and
        /// public-id entries share it and are told apart only by their checksum keys.
        /// </summary>
        private const string Label = "account_profile3";

        /// <summary>
        /// Short keys for the JSON written to the local cache. Writer and reader must use the same
        /// key for a field; renaming one leaves entries written earlier unreadable for that field,
        /// which then parses to its default.
        /// </summary>
        private const string LocalCacheJsonKeyAccountProfileAccountEmail = "ae";

        /// <summary>
        /// The writer adds this key only for a non-blank phone number, and the reader checks for
        /// the key before reading, so an absent number stays null both ways.
        /// </summary>
        private const string LocalCacheJsonKeyAccountProfileAccountPhoneNumber = "apn";

        /// <summary>
        /// The provider is stored as its enum description text, not as a number, and is mapped back
        /// by matching descriptions.
        /// </summary>
        private const string LocalCacheJsonKeyAccountProfileAccountProvider = "ap";

        private const string LocalCacheJsonKeyAccountProfileAllowCollectUserData = "acud";

        private const string LocalCacheJsonKeyAccountProfileContactEmailAddress = "cea";

        /// <summary>
        /// Creation time in whole seconds, stored and read back as an int.
        /// </summary>
        private const string LocalCacheJsonKeyAccountProfileCreateTime = "ct";

        private const string LocalCacheJsonKeyAccountProfileDefaultOptIn = "doi";

        private const string LocalCacheJsonKeyAccountProfileFirstName = "fn";

        private const string LocalCacheJsonKeyAccountProfileId = "id";

        private const string LocalCacheJsonKeyAccountProfileIsVerified = "iv";

        private const string LocalCacheJsonKeyAccountProfileLanguageCode = "lc";

        private const string LocalCacheJsonKeyAccountProfileLastName = "ln";

        private const string LocalCacheJsonKeyAccountProfileLocation = "l";

        /// <summary>
        /// Key of a nested object holding all four privacy values side by side, unlike the
        /// response, which splits them into profile and request sub-objects.
        /// </summary>
        private const string LocalCacheJsonKeyAccountProfilePrivacySettings = "pv";

        private const string LocalCacheJsonKeyAccountProfilePrivacySettingsViewFirstName = "vfn";

        private const string LocalCacheJsonKeyAccountProfilePrivacySettingsViewImage = "vi";

        private const string LocalCacheJsonKeyAccountProfilePrivacySettingsRequestFriend = "rf";

        private const string LocalCacheJsonKeyAccountProfilePrivacySettingsRequestWatchParty = "rwp";

        /// <summary>
        /// Key of a nested object holding height, provider, URL and width; it is written only when
        /// the profile has a picture.
        /// </summary>
        private const string LocalCacheJsonKeyAccountProfileProfilePicture = "pp";

        private const string LocalCacheJsonKeyAccountProfileProfilePictureHeight = "h";

        /// <summary>
        /// Same text as LocalCacheJsonKeyAccountProfileAccountProvider, but it is only read and
        /// written inside the nested picture object, so the two never meet in one JSON object.
        /// </summary>
        private const string LocalCacheJsonKeyAccountProfileProfilePictureProvider = "ap";

        private const string LocalCacheJsonKeyAccountProfileProfilePictureUrl = "u";

        private const string LocalCacheJsonKeyAccountProfileProfilePictureWidth = "w";

        private const string LocalCacheJsonKeyAccountProfilePublicName = "pn";

        private const string LocalCacheJsonKeyAccountProfileRegionId = "rid";

        private const string LocalCacheJsonKeyAccountProfileUserName = "un";

        /// <summary>
        /// The base URI loses its trailing slashes before this path is appended, and {0} receives
        /// the comma-joined list of response field names.
        /// </summary>
        private const string ProfileUriPathTemplate = "/Profiles/v3/Me?fields={0}";

        /// <summary>
        /// Response field names. Most of them are also joined into the fields query of the profile
        /// URI, so the names requested and the names parsed come from the same constants.
        /// </summary>
        private const string ResponseJsonKeyAccountProfileAccountEmail = "accountEmail";

        private const string ResponseJsonKeyAccountProfileAccountPhoneNumber = "accountPhoneNumber";

        private const string ResponseJsonKeyAccountProfileAccountProvider = "accountProvider";

        private const string ResponseJsonKeyAccountProfileAllowCollectUserData = "allowCollectUserData";

        private const string ResponseJsonKeyAccountProfileContactEmailAddress = "contactEmailAddress";

        private const string ResponseJsonKeyAccountProfileCreateTime = "createTime";

        private const string ResponseJsonKeyAccountProfileDefaultOptIn = "defaultOptIn";

        private const string ResponseJsonKeyAccountProfileFirstName = "firstName";

        private const string ResponseJsonKeyAccountProfileId = "id";

        private const string ResponseJsonKeyAccountProfileIsVerified = "isVerified";

        private const string ResponseJsonKeyAccountProfileLanguageCode = "languageCode";

        private const string ResponseJsonKeyAccountProfileLastName = "lastName";

        private const string ResponseJsonKeyAccountProfileLocation = "location";

        private const string ResponseJsonKeyAccountProfilePrivacySettings = "privacySettings";

        /// <summary>
        /// Privacy values in the response sit one level deeper: privacySettings.profile holds
        /// firstName and image, privacySettings.request holds friend and watchParty. These sub-keys
        /// are not sent in the fields query.
        /// </summary>
        private const string ResponseJsonKeyAccountProfilePrivacySettingsProfile = "profile";

        /// <summary>
        /// Same text as the top-level first name key, but read only from inside the privacy profile
        /// sub-object.
        /// </summary>
        private const string ResponseJsonKeyAccountProfilePrivacySettingsProfileFirstName = "firstName";

        private const string ResponseJsonKeyAccountProfilePrivacySettingsProfileImage = "image";

        private const string ResponseJsonKeyAccountProfilePrivacySettingsRequest = "request";

        private const string ResponseJsonKeyAccountProfilePrivacySettingsRequestFriend = "friend";

        private const string ResponseJsonKeyAccountProfilePrivacySettingsRequestWatchParty = "watchParty";

        private const string ResponseJsonKeyAccountProfileProfilePicture = "profilePicture";

        private const string ResponseJsonKeyAccountProfileProfilePictureHeight = "height";

        /// <summary>
        /// The picture URL arrives under imageHref in the response but is cached under the short
        /// key u.
        /// </summary>
        private const string ResponseJsonKeyAccountProfileProfilePictureImageHref = "imageHref";

        private const string ResponseJsonKeyAccountProfileProfilePictureProvider = "provider";

        private const string ResponseJsonKeyAccountProfileProfilePictureWidth = "width";

        private const string ResponseJsonKeyAccountProfilePublicName = "publicName";

        private const string ResponseJsonKeyAccountProfileRegionId = "regionId";

        private const string ResponseJsonKeyAccountProfileUserName = "username";

        /// <summary>
        /// The only field read from the public-id response; a response without a non-blank value
        /// here is rejected.
        /// </summary>
        private const string ResponseJsonKeyPublicIdUserId = "userId";

        /// <summary>
        /// The single piece of instance state, created in the constructor and changed only through
        /// the OnSetAccount overloads. Token checks, service requests and account-id lookups all go
        /// through it, and background refresh tasks use this same object.
        /// </summary>
        private readonly AccountProxy _accountProxy;

        /// <summary>
        /// Get account profile from preferences asynchronously.
        /// </summary>
        /// <param name="accountId">The account's ID</param>
        /// <param name="url">The URL</param>
        /// <returns>Task&lt;GetAccountProfileResult&gt;.</returns>
        private static async Task<GetAccountProfileResult> GetAccountProfileFromPreferencesAsync(string accountId, string url)
        {
            // Loads the store without blocking and hands it to the shared reader;
            // GetAccountProfileFromPreferences differs only in loading the store synchronously.
            var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false);
            // The url passed in is the service URI as a string, which must match the string used
            // when saving or the checksum key will differ.
            return DoGetAccountProfileFromPreferences(preferences, accountId, url);
        }

        /// <summary>
        /// Get account profile from URI asynchronously.
        /// </summary>
        /// <param name="accountProxy">The account proxy</param>
        /// <param name="uri">The URI</param>
        /// <returns>Task&lt;GetAccountProfileResult&gt;.</returns>
        private static async Task<GetAccountProfileResult> GetAccountProfileFromUriAsync(AccountProxy accountProxy, Uri uri)
        {
            // Attempts run from retryCount down to 0, so the request is tried retryCount + 1
            // times; with a count of 2 the loop makes three passes. The interval is the pause
            // after each pass that does not end the loop.
            var retryCount = FeatureFactory.Internal.GetIdentityAccountProfileConnectionRetryCount();
            var retryIntervalInSec = FeatureFactory.Internal.GetIdentityAccountProfileConnectionRetryIntervalInSec();
            // content keeps an Ok body; errorContent keeps the body of the latest retryable
            // failure so it can still be parsed if no Ok body ever arrives.
            var content = string.Empty;
            var errorContent = string.Empty;
            for (var i = retryCount; i >= 0; i--)
            {
                // A failed token check asks the proxy for a refresh, pauses and moves on without
                // sending. The pass still counts, so a token that never verifies ends the loop
                // with nothing received, and the empty content goes to the parser.
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    // SpinUntil with a predicate that is never true returns only when the timeout
                    // passes, so this pause holds the current thread for retryIntervalInSec
                    // seconds rather than yielding it.
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                // A null request ends the method with InvalidUri at once; it is not retried
                // because the same URI would give the same outcome.
                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new GetAccountProfileResult { Status = ServiceManagerFactory.ResultStatus.InvalidUri };
                }

                var response = await serviceRequest.ProcessAsync().ConfigureAwait(false);
                // Only an Ok status with a non-blank body breaks out. An Ok status with a blank
                // body matches none of the checks below, so it is handled like any unlisted
                // status: its body is kept and the next pass runs.
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = response.Content;
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                }

                // These four statuses end the method at once with the matching result status and
                // no retry; any other status falls through to be stored and retried.
                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetAccountProfileResult { Status = ServiceManagerFactory.ResultStatus.NetworkError };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetAccountProfileResult { Status = ServiceManagerFactory.ResultStatus.ServerError };
                }

                if (response.Status == ServiceResponse.ResponseStatus.InsufficientPermission)
                {
                    return new GetAccountProfileResult { Status = ServiceManagerFactory.ResultStatus.InsufficientPermission };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetAccountProfileResult { Status = ServiceManagerFactory.ResultStatus.NotAvailable };
                }

                // Each retryable failure overwrites errorContent, so after the loop it holds the
                // body of the most recent such response, not the first.
                errorContent = response.Content;
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            // When no Ok body arrived, the stored failure body is parsed as if it were a profile;
            // the parse returns Ok only if that body carries a non-blank id, otherwise
            // InvalidResponse.
            if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(errorContent))
            {
                content = errorContent;
            }
            // The result's Ok status and timestamp come from the parser; callers that save it
            // store their own earlier captured time instead.
            return ParseGetAccountProfileResultFromResponse(content);
        }

        /// <summary>
        /// Get account profile service URI asynchronously.
        /// </summary>
        /// <param name="accountProxy">The account proxy</param>
        /// <returns>Task&lt;Uri&gt;.</returns>
        private static async Task<Uri> GetAccountProfileServiceUriWithAsync(AccountProxy accountProxy)
        {
            // Account metadata is fetched through a manager built for this proxy; it supplies the
            // default profile base URI used when no config value is set.
            var accountMetadata = await AccountMetadataManagerFactory.GetInstance(accountProxy).GetAccountMetadataManager().GetAccountMetadataAsync().ConfigureAwait(false);
            return DoGetAccountProfileServiceUriWith(accountMetadata);
        }

        /// <summary>
        /// Get public ID from preferences asynchronously.
        /// </summary>
        /// <param name="accountId">The account's ID</param>
        /// <param name="url">The URL</param>
        /// <returns>Task&lt;GetPublicIdResult&gt;.</returns>
        private static async Task<GetPublicIdResult> GetPublicIdFromPreferencesAsync(string accountId, string url)
        {
            // Reads from the same store as the profile, under a key built with the public-id type
            // tag.
            var preferences = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false);
            return DoGetPublicIdFromPreferences(preferences, accountId, url);
        }

        /// <summary>
        /// Get public ID from URI asynchronously.
        /// </summary>
        /// <param name="accountProxy">The account proxy</param>
        /// <param name="uri">The URI</param>
        /// <returns>Task&lt;GetPublicIdResult&gt;.</returns>
        private static async Task<GetPublicIdResult> GetPublicIdFromUriAsync(AccountProxy accountProxy, Uri uri)
        {
            // The public id has its own retry count and interval settings, separate from the
            // profile's, but the loop below follows the same rules.
            var retryCount = FeatureFactory.Internal.GetIdentityAccountPublicIdConnectionRetryCount();
            var retryIntervalInSec = FeatureFactory.Internal.GetIdentityAccountPublicIdConnectionRetryIntervalInSec();
            var content = string.Empty;
            var errorContent = string.Empty;
            // Runs retryCount + 1 passes, with the same token check, pause and early-exit handling
            // as the profile loop.
            for (var i = retryCount; i >= 0; i--)
            {
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new GetPublicIdResult { Status = ServiceManagerFactory.ResultStatus.InvalidUri };
                }

                var response = await serviceRequest.ProcessAsync().ConfigureAwait(false);
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = response.Content;
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                }

                // Unlike the profile loop, InsufficientPermission is not among the early exits
                // here, so that status is stored and retried like any other unlisted status.
                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetPublicIdResult { Status = ServiceManagerFactory.ResultStatus.NetworkError };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetPublicIdResult { Status = ServiceManagerFactory.ResultStatus.ServerError };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetPublicIdResult { Status = ServiceManagerFactory.ResultStatus.NotAvailable };
                }

                // Overwritten on each retryable failure, so only the latest failure body survives
                // the loop.
                errorContent = response.Content;
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            // A failure body is parsed only when no Ok body was kept; it yields Ok only if it
            // contains a non-blank userId.
            if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(errorContent))
            {
                content = errorContent;
            }
            // Success requires valid JSON with a non-blank userId; anything else comes back as
            // InvalidResponse.
            return ParseGetPublicIdResultFrom(content);
        }

        /// <summary>
        /// Sets account profile to preferences asynchronously.
        /// </summary>
        /// <param name="accountId">The account's ID</param>
        /// <param name="data">The account profile</param>
        /// <param name="url">The URL</param>
        /// <param name="checkedTimeInMilli">The checked time in UTC millisecond</param>
        /// <returns>Task&lt;System.Boolean&gt;.</returns>
        private static async Task<bool> SetAccountProfileToPreferencesAsync(string accountId, GetAccountProfileResult data, string url, long checkedTimeInMilli)
        {
            // A blank account id or missing result writes nothing and reports false, so nothing is
            // cached under a key derived from an empty id.
            if (string.IsNullOrWhiteSpace(accountId) || data == null)
            {
                return false;
            }

            // Loads the current store, layers the two new entries onto it, then commits. The key
            // is the same checksum DoGetAccountProfileFromPreferences computes, so a later read
            // with the same account id and URL finds this entry.
            var preferencesOld = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false);
            var preferences = DoSetAccountProfileToPreferences(preferencesOld, data, StringExtension.GenerateChecksum(new[] { accountId, url, ChecksumKeyTypeAccountProfile }), checkedTimeInMilli);
            // Null here means the loaded store itself was null, since the writer returns its input
            // unchanged whenever it has nothing to add.
            if (preferences == null)
            {
                return false;
            }
            // The commit outcome is what the OnGet methods test when deciding to log a save
            // failure.
            return await preferences.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Sets public ID to preferences asynchronously.
        /// </summary>
        /// <param name="accountId">The account's ID</param>
        /// <param name="data">The public ID</param>
        /// <param name="url">The URL</param>
        /// <param name="checkedTimeInMilli">The checked time in UTC millisecond</param>
        /// <returns>Task&lt;System.Boolean&gt;.</returns>
        private static async Task<bool> SetPublicIdToPreferencesAsync(string accountId, GetPublicIdResult data, string url, long checkedTimeInMilli)
        {
            // Same guard as the profile save: blank account id or null result means no write and
            // false.
            if (string.IsNullOrWhiteSpace(accountId) || data == null)
            {
                return false;
            }

            // Key built with the public-id type tag so it never collides with the profile entry
            // for the same account and URL.
            var preferencesOld = await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(Label).ConfigureAwait(false);
            var preferences = DoSetPublicIdToPreferences(preferencesOld, data, StringExtension.GenerateChecksum(new[] { accountId, url, ChecksumKeyTypePublicId }), checkedTimeInMilli);
            if (preferences == null)
            {
                return false;
            }
            // Returns the commit outcome; the caller only logs on false and still returns its
            // fetched result.
            return await preferences.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultAccountProfileManagerV2" /> class.
        /// </summary>
        public DefaultAccountProfileManagerV2()
        {
            // One proxy per manager instance; it has no account until an OnSetAccount overload
            // supplies one.
            _accountProxy = new AccountProxy();
        }

        /// <summary>
        /// Do get account profile service URI.
        /// </summary>
        /// <param name="accountMetadata">The account metadata</param>
        /// <returns>Uri.</returns>
        private static Uri DoGetAccountProfileServiceUriWith(AccountMetadataManager.AccountMetadata accountMetadata)
        {
            // A configured "BraribexTellemexPlatformIdentityAccountProfileBaseUri" wins, and the
            // metadata value serves only as its default. The feature constant is used when both
            // are blank or the metadata is missing.
            var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformIdentityAccountProfileBaseUri", accountMetadata?.ProfileServiceBaseUri?.ToString());
            if (string.IsNullOrWhiteSpace(baseUri))
            {
                baseUri = FeatureFactory.Internal.IdentityAccountProfileBaseUri;
            }

            // The fields query is built from the same response keys the parser reads, so adding a
            // profile field means adding its key here as well as a parse call.
            var fields = string.Join(",", new[]
            {
                ResponseJsonKeyAccountProfileAccountEmail,
                ResponseJsonKeyAccountProfileAccountPhoneNumber,
                ResponseJsonKeyAccountProfileAccountProvider,
                ResponseJsonKeyAccountProfileAllowCollectUserData,
                ResponseJsonKeyAccountProfileContactEmailAddress,
                ResponseJsonKeyAccountProfileCreateTime,
                ResponseJsonKeyAccountProfileDefaultOptIn,
                ResponseJsonKeyAccountProfileFirstName,
                ResponseJsonKeyAccountProfileId,
                ResponseJsonKeyAccountProfileIsVerified,
                ResponseJsonKeyAccountProfileLanguageCode,
                ResponseJsonKeyAccountProfileLastName,
                ResponseJsonKeyAccountProfileLocation,
                ResponseJsonKeyAccountProfilePrivacySettings,
                ResponseJsonKeyAccountProfileProfilePicture,
                ResponseJsonKeyAccountProfilePublicName,
                ResponseJsonKeyAccountProfileRegionId,
                ResponseJsonKeyAccountProfileUserName
            });
            // Every trailing slash is trimmed from the base before the path is added, so a base
            // ending in two slashes still yields a single slash before Profiles. The combined
            // string must form an absolute URI for the Uri constructor to accept it.
            var url = string.Format(baseUri.TrimEnd('/') + ProfileUriPathTemplate, fields);
            return new Uri(url);
        }

        /// <summary>
        /// Do get account profile from preferences.
        /// </summary>
        /// <param name="preferences">The preferences</param>
        /// <param name="accountId">The account's ID</param>
        /// <param name="url">The URL</param>
        /// <returns>GetAccountProfileResult.</returns>
        private static GetAccountProfileResult DoGetAccountProfileFromPreferences(Preferences preferences, string accountId, string url)
        {
            // Each failure below yields InvalidData with no profile and no timestamp set here, so
            // callers treat it like a missing entry.
            if (string.IsNullOrWhiteSpace(accountId))
            {
                return new GetAccountProfileResult { Status = ServiceManagerFactory.ResultStatus.InvalidData };
            }

            // Recomputes the key the writer used; a different URL string, such as from a changed
            // base URI, gives a different key and so a miss.
            var key = StringExtension.GenerateChecksum(new[] { accountId, url, ChecksumKeyTypeAccountProfile });
            // A missing entry becomes null through the null-conditional chain, and a blank
            // decrypted payload is rejected the same way as a missing one.
            var data = preferences.ParseString(key + KeySuffixData)?.DecryptFromHex();
            if (string.IsNullOrWhiteSpace(data))
            {
                return new GetAccountProfileResult { Status = ServiceManagerFactory.ResultStatus.InvalidData };
            }

            // The payload must be a JSON object in the short-key cache layout; anything the JSON
            // factory cannot turn into one is InvalidData.
            var jsonObject = JsonFactory.GetInstance().GetJsonObject(data);
            if (jsonObject == null)
            {
                return new GetAccountProfileResult { Status = ServiceManagerFactory.ResultStatus.InvalidData };
            }

            // A negative stored timestamp is rejected, since the caller adds a validity window to
            // it and compares with the current time.
            var checkedTimeInMilli = preferences.ParseLong(key + KeySuffixTimestampInMilli);
            if (checkedTimeInMilli < 0)
            {
                return new GetAccountProfileResult { Status = ServiceManagerFactory.ResultStatus.InvalidData };
            }

            // Fields are read with the local-cache parsers. A missing field takes its default:
            // null for strings, false for flags, 0 for the time, Unknown for the provider, and
            // null for the privacy and picture objects.
            var accountProfile = new AccountProfileInfo
            {
                AccountEmail = ParseAccountProfileAccountEmailFromLocalCache(jsonObject),
                AccountPhoneNumber = ParseAccountProfileAccountPhoneNumberFromLocalCache(jsonObject),
                AccountProvider = ParseAccountProfileAccountProviderFromLocalCache(jsonObject),
                AllowCollectUserData = ParseAccountProfileAllowCollectUserDataFromLocalCache(jsonObject),
                ContactEmailAddress = ParseAccountProfileContactEmailAddressFromLocalCache(jsonObject),
                CreateTimeUtcInSec = ParseAccountProfileCreateTimeInSecFromLocalCache(jsonObject),
                DefaultOptIn = ParseAccountProfileDefaultOptInFromLocalCache(jsonObject),
                FirstName = ParseAccountProfileFirstNameFromLocalCache(jsonObject),
                Id = ParseAccountProfileIdFromLocalCache(jsonObject),
                IsVerified = ParseAccountProfileIsVerifiedFromLocalCache(jsonObject),
                LanguageCode = ParseAccountProfileLanguageCodeFromLocalCache(jsonObject),
                LastName = ParseAccountProfileLastNameFromLocalCache(jsonObject),
                Location = ParseAccountProfileLocationFromLocalCache(jsonObject),
                Privacy = ParseAccountProfilePrivacySettingsFromLocalCache(jsonObject),
                ProfilePicture = ParseAccountProfileProfilePictureFromLocalCache(jsonObject),
                PublicName = ParseAccountProfilePublicNameFromLocalCache(jsonObject),
                RegionId = ParseAccountProfileRegionIdFromLocalCache(jsonObject),
                UserName = ParseAccountProfileUserNameFromLocalCache(jsonObject)
            };
            // The id is the only field required for a cache hit; an entry without one is reported
            // as InvalidData even if other fields are present.
            if (string.IsNullOrWhiteSpace(accountProfile.Id))
            {
                return new GetAccountProfileResult { Status = ServiceManagerFactory.ResultStatus.InvalidData };
            }

            // The stored timestamp travels with the result so the OnGet methods can judge its age.
            return new GetAccountProfileResult { CheckedTimeInMilli = checkedTimeInMilli, Profile = accountProfile, Status = ServiceManagerFactory.ResultStatus.Ok };
        }

        /// <summary>
        /// Do get public ID from preferences.
        /// </summary>
        /// <param name="preferences">The preferences</param>
        /// <param name="accountId">The account's ID</param>
        /// <param name="url">The URL</param>
        /// <returns>GetPublicIdResult.</returns>
        private static GetPublicIdResult DoGetPublicIdFromPreferences(Preferences preferences, string accountId, string url)
        {
            // Blank account id is treated as a miss, the same as in the profile reader.
            if (string.IsNullOrWhiteSpace(accountId))
            {
                return new GetPublicIdResult { Status = ServiceManagerFactory.ResultStatus.InvalidData };
            }

            // Same key recipe as SetPublicIdToPreferences, so only a matching account id and URL
            // string can find the entry.
            var key = StringExtension.GenerateChecksum(new[] { accountId, url, ChecksumKeyTypePublicId });
            // The decrypted payload is the public id itself, with no JSON wrapper.
            var data = preferences.ParseString(key + KeySuffixData)?.DecryptFromHex();
            if (string.IsNullOrWhiteSpace(data))
            {
                return new GetPublicIdResult { Status = ServiceManagerFactory.ResultStatus.InvalidData };
            }

            // A negative timestamp makes the entry invalid, as for profiles.
            var checkedTimeInMilli = preferences.ParseLong(key + KeySuffixTimestampInMilli);
            if (checkedTimeInMilli < 0)
            {
                return new GetPublicIdResult { Status = ServiceManagerFactory.ResultStatus.InvalidData };
            }

            // The payload is returned as the public id without further checks, since anything
            // non-blank was accepted above.
            return new GetPublicIdResult { CheckedTimeInMilli = checkedTimeInMilli, PublicId = data, Status = ServiceManagerFactory.ResultStatus.Ok };
        }

        /// <summary>
        /// Do set account profile to preferences.
        /// </summary>
        /// <param name="preferences">The preferences</param>
        /// <param name="data">The account profile</param>
        /// <param name="key">The key</param>
        /// <param name="checkedTimeInMilli">The checked time in UTC millisecond</param>
        /// <returns>Preferences.</returns>
        private static Preferences DoSetAccountProfileToPreferences(Preferences preferences, GetAccountProfileResult data, string key, long checkedTimeInMilli)
        {
            // Returns the store untouched when there is nothing to write, so the caller can still
            // commit or detect a null store.
            if (string.IsNullOrWhiteSpace(key) || data == null)
            {
                return preferences;
            }

            // A result without a profile object adds no entries.
            var accountProfile = data.Profile;
            if (accountProfile == null)
            {
                return preferences;
            }

            // Enums are written as their description text so the readers can map them back by
            // matching descriptions; string fields are passed to Put as they are.
            var jsonObject = JsonFactory.GetInstance().CreateJsonObject()
                .Put(LocalCacheJsonKeyAccountProfileAccountEmail, accountProfile.AccountEmail)
                .Put(LocalCacheJsonKeyAccountProfileAccountProvider, accountProfile.AccountProvider.GetDescription())
                .Put(LocalCacheJsonKeyAccountProfileAllowCollectUserData, accountProfile.AllowCollectUserData)
                .Put(LocalCacheJsonKeyAccountProfileContactEmailAddress, accountProfile.ContactEmailAddress)
                .Put(LocalCacheJsonKeyAccountProfileCreateTime, accountProfile.CreateTimeUtcInSec)
                .Put(LocalCacheJsonKeyAccountProfileDefaultOptIn, accountProfile.DefaultOptIn)
                .Put(LocalCacheJsonKeyAccountProfileFirstName, accountProfile.FirstName)
                .Put(LocalCacheJsonKeyAccountProfileId, accountProfile.Id)
                .Put(LocalCacheJsonKeyAccountProfileIsVerified, accountProfile.IsVerified)
                .Put(LocalCacheJsonKeyAccountProfileLanguageCode, accountProfile.LanguageCode)
                .Put(LocalCacheJsonKeyAccountProfileLastName, accountProfile.LastName)
                .Put(LocalCacheJsonKeyAccountProfileLocation, accountProfile.Location)
                .Put(LocalCacheJsonKeyAccountProfilePublicName, accountProfile.PublicName)
                .Put(LocalCacheJsonKeyAccountProfileRegionId, accountProfile.RegionId)
                .Put(LocalCacheJsonKeyAccountProfileUserName, accountProfile.UserName);

            // Written only when non-blank, which is why the cache reader checks for the key before
            // reading it.
            var accountPhoneNumber = accountProfile.AccountPhoneNumber;
            if (!string.IsNullOrWhiteSpace(accountPhoneNumber))
            {
                jsonObject.Put(LocalCacheJsonKeyAccountProfileAccountPhoneNumber, accountPhoneNumber);
            }

            // The four privacy values are written flat into one nested object, not in the
            // response's profile and request split.
            var privacy = accountProfile.Privacy;
            if (privacy != null)
            {
                var jsonObjectPrivacy = JsonFactory.GetInstance().CreateJsonObject()
                    .Put(LocalCacheJsonKeyAccountProfilePrivacySettingsViewFirstName, privacy.ViewFirstName.GetDescription())
                    .Put(LocalCacheJsonKeyAccountProfilePrivacySettingsViewImage, privacy.ViewImage.GetDescription())
                    .Put(LocalCacheJsonKeyAccountProfilePrivacySettingsRequestFriend, privacy.RequestFriend.GetDescription())
                    .Put(LocalCacheJsonKeyAccountProfilePrivacySettingsRequestWatchParty, privacy.RequestWatchParty.GetDescription());
                jsonObject.Put(LocalCacheJsonKeyAccountProfilePrivacySettings, jsonObjectPrivacy);
            }

            // A null picture URL is written as an empty string; the cache reader turns a blank URL
            // back into null.
            var profilePicture = accountProfile.ProfilePicture;
            if (profilePicture != null)
            {
                var jsonObjectProfilePicture = JsonFactory.GetInstance().CreateJsonObject()
                    .Put(LocalCacheJsonKeyAccountProfileProfilePictureHeight, profilePicture.Height)
                    .Put(LocalCacheJsonKeyAccountProfileProfilePictureProvider, profilePicture.Provider.GetDescription())
                    .Put(LocalCacheJsonKeyAccountProfileProfilePictureUrl, profilePicture.Url?.ToString() ?? string.Empty)
                    .Put(LocalCacheJsonKeyAccountProfileProfilePictureWidth, profilePicture.Width);
                jsonObject.Put(LocalCacheJsonKeyAccountProfileProfilePicture, jsonObjectProfilePicture);
            }

            // The whole profile is serialized to one JSON string, which is then encrypted to hex
            // and stored as a single entry.
            var value = jsonObject.ToString();
            // The timestamp is put before the payload; if the store is null the chain yields null
            // and the caller returns false without committing.
            return preferences?.Put(key + KeySuffixTimestampInMilli, checkedTimeInMilli)?.Put(key + KeySuffixData, value.EncryptToHex());
        }

        /// <summary>
        /// Do set public ID to preferences.
        /// </summary>
        /// <param name="preferences">The preferences</param>
        /// <param name="data">The public ID</param>
        /// <param name="key">The key</param>
        /// <param name="checkedTimeInMilli">The checked time in UTC millisecond</param>
        /// <returns>Preferences.</returns>
        private static Preferences DoSetPublicIdToPreferences(Preferences preferences, GetPublicIdResult data, string key, long checkedTimeInMilli)
        {
            // Same no-op rule as the profile writer: blank key or null result returns the store
            // unchanged.
            if (string.IsNullOrWhiteSpace(key) || data == null)
            {
                return preferences;
            }

            // A blank public id is not stored, so an empty value can never be read back as a hit.
            var publicId = data.PublicId;
            if (string.IsNullOrWhiteSpace(publicId))
            {
                return preferences;
            }

            // Stores the timestamp and the hex-encrypted id under the two suffixed keys; a null
            // store yields null.
            return preferences?.Put(key + KeySuffixTimestampInMilli, checkedTimeInMilli)?.Put(key + KeySuffixData, publicId.EncryptToHex());
        }

        /// <summary>
        /// Get account profile from preferences.
        /// </summary>
        /// <param name="accountId">The account's ID</param>
        /// <param name="url">The URL</param>
        /// <returns>GetAccountProfileResult.</returns>
        private static GetAccountProfileResult GetAccountProfileFromPreferences(string accountId, string url)
        {
            // Blocking load of the shared store, then the same reader the async path uses.
            var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
            return DoGetAccountProfileFromPreferences(preferences, accountId, url);
        }

        /// <summary>
        /// Get account profile from URI.
        /// </summary>
        /// <param name="accountProxy">The account proxy</param>
        /// <param name="uri">The URI</param>
        /// <returns>GetAccountProfileResult.</returns>
        private static GetAccountProfileResult GetAccountProfileFromUri(AccountProxy accountProxy, Uri uri)
        {
            // Blocking twin of GetAccountProfileFromUriAsync with the same pass count, early exits
            // and failure-body handling; every pause here holds the calling thread.
            var retryCount = FeatureFactory.Internal.GetIdentityAccountProfileConnectionRetryCount();
            var retryIntervalInSec = FeatureFactory.Internal.GetIdentityAccountProfileConnectionRetryIntervalInSec();
            var content = string.Empty;
            var errorContent = string.Empty;
            for (var i = retryCount; i >= 0; i--)
            {
                // A failed token check uses up a pass after requesting a refresh and pausing,
                // without sending a request.
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                // A null request ends the method with InvalidUri and no retry.
                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new GetAccountProfileResult { Status = ServiceManagerFactory.ResultStatus.InvalidUri };
                }

                // The request is processed synchronously, so the call blocks for the duration of
                // the network round trip.
                var response = serviceRequest.Process();
                // Breaks out only on Ok with a non-blank body; a blank Ok body is stored and
                // retried like an unlisted status.
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = response.Content;
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                }

                // Network, server, permission and availability failures return at once with the
                // matching status.
                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetAccountProfileResult { Status = ServiceManagerFactory.ResultStatus.NetworkError };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetAccountProfileResult { Status = ServiceManagerFactory.ResultStatus.ServerError };
                }

                if (response.Status == ServiceResponse.ResponseStatus.InsufficientPermission)
                {
                    return new GetAccountProfileResult { Status = ServiceManagerFactory.ResultStatus.InsufficientPermission };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetAccountProfileResult { Status = ServiceManagerFactory.ResultStatus.NotAvailable };
                }

                // The latest retryable failure body replaces any earlier one.
                errorContent = response.Content;
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            // With no Ok body, the stored failure body is parsed and becomes Ok only if it carries
            // a non-blank id.
            if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(errorContent))
            {
                content = errorContent;
            }
            return ParseGetAccountProfileResultFromResponse(content);
        }

        /// <summary>
        /// Get account profile service URI.
        /// </summary>
        /// <param name="accountProxy">The account proxy</param>
        /// <returns>Uri.</returns>
        private static Uri GetAccountProfileServiceUriWith(AccountProxy accountProxy)
        {
            // Blocking fetch of the account metadata, which supplies the default profile base URI.
            var accountMetadata = AccountMetadataManagerFactory.GetInstance(accountProxy).GetAccountMetadataManager().GetAccountMetadata();
            // URI building is shared with the async path, so both forms request the same fields
            // from the same base.
            return DoGetAccountProfileServiceUriWith(accountMetadata);
        }

        /// <summary>
        /// Get public ID from preferences.
        /// </summary>
        /// <param name="accountId">The account's ID</param>
        /// <param name="url">The URL</param>
        /// <returns>GetPublic IDResult.</returns>
        private static GetPublicIdResult GetPublicIdFromPreferences(string accountId, string url)
        {
            // Blocking load of the store, then the shared public-id reader.
            var preferences = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
            return DoGetPublicIdFromPreferences(preferences, accountId, url);
        }

        /// <summary>
        /// Get public ID from URI.
        /// </summary>
        /// <param name="accountProxy">The account proxy</param>
        /// <param name="uri">The URI</param>
        /// <returns>GetPublicIdResult.</returns>
        private static GetPublicIdResult GetPublicIdFromUri(AccountProxy accountProxy, Uri uri)
        {
            // Blocking twin of GetPublicIdFromUriAsync, driven by the public-id retry settings.
            var retryCount = FeatureFactory.Internal.GetIdentityAccountPublicIdConnectionRetryCount();
            var retryIntervalInSec = FeatureFactory.Internal.GetIdentityAccountPublicIdConnectionRetryIntervalInSec();
            var content = string.Empty;
            var errorContent = string.Empty;
            for (var i = retryCount; i >= 0; i--)
            {
                // Token failure requests a refresh, pauses and consumes a pass.
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new GetPublicIdResult { Status = ServiceManagerFactory.ResultStatus.InvalidUri };
                }

                // Synchronous processing; the thread waits for the response.
                var response = serviceRequest.Process();
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = response.Content;
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetPublicIdResult { Status = ServiceManagerFactory.ResultStatus.NetworkError };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetPublicIdResult { Status = ServiceManagerFactory.ResultStatus.ServerError };
                }

                // As in the async public-id loop, InsufficientPermission is not an early exit here
                // and is retried.
                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetPublicIdResult { Status = ServiceManagerFactory.ResultStatus.NotAvailable };
                }

                // Keeps the body of the latest retryable failure for parsing after the loop.
                errorContent = response.Content;
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(errorContent))
            {
                content = errorContent;
            }
            // Success needs a non-blank userId in whatever body is parsed.
            return ParseGetPublicIdResultFrom(content);
        }

        /// <summary>
        /// Called when get account profile is invoked.
        /// </summary>
        /// <param name="syncType">Type of the sync</param>
        /// <returns>GetAccountProfileResult.</returns>
        protected override async Task<GetAccountProfileResult> OnGetAccountProfileAsync(ServiceManagerFactory.SyncType syncType)
        {
            // The URI is resolved first because its string is part of the cache key; a null URI
            // returns InvalidUri before any cache access.
            var serviceUri = await GetAccountProfileServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
            if (serviceUri == null)
            {
                return new GetAccountProfileResult { Status = ServiceManagerFactory.ResultStatus.InvalidUri };
            }

            // The account id comes from the proxy; if it is blank the cache read yields
            // InvalidData and the saves return false, so nothing is cached for it.
            var accountId = _accountProxy.GetId();
            // The cache is read in every mode; only the Async branch returns this result.
            var result = await GetAccountProfileFromPreferencesAsync(accountId, serviceUri.ToString()).ConfigureAwait(false);
            // Captured once, before any fetch; it is both the reference for the age check and the
            // timestamp saved with fresh data.
            var checkedTimeInMilli = DateTime.UtcNow.ToTimestampInMilli();
            // Async mode always returns the cached result, hit or miss, and at most starts a
            // background refresh.
            if (syncType == ServiceManagerFactory.SyncType.Async)
            {
                // Refresh when the stored time plus the window is before now, or when now is
                // before the stored time. With a window of 60,000, stored 1,000,000 and now
                // 1,070,000, 1,060,000 < 1,070,000 refreshes; now 1,050,000 does not; now 900,000
                // refreshes.
                if (result.CheckedTimeInMilli + FeatureFactory.Internal.GetIdentityAccountPublicIdValidTimeInMilli() < checkedTimeInMilli || checkedTimeInMilli < result.CheckedTimeInMilli)
                {
                    // This Task.Run is not awaited, so the caller does not wait for the fetch and
                    // save. It receives the result read from the cache before the refresh, not the
                    // new data.
                    Task.Run(async () =>
                    {
                        // A failed background fetch returns quietly, leaving the earlier cache
                        // entry in place.
                        var resultToSave = await GetAccountProfileFromUriAsync(_accountProxy, serviceUri).ConfigureAwait(false);
                        if (resultToSave.Status != ServiceManagerFactory.ResultStatus.Ok)
                        {
                            return;
                        }

                        // Saved with the time captured before the fetch, not the parse time held
                        // in the result.
                        if (!await SetAccountProfileToPreferencesAsync(accountId, resultToSave, serviceUri.ToString(), checkedTimeInMilli).ConfigureAwait(false))
                        {
                            Logger.GetInstance(typeof(DefaultAccountProfileManagerV2)).Error("Can not save account profile in async", nameof(OnGetAccountProfileAsync));
                        }
                    });
                }
                // The caller gets the cache read, including InvalidData on a miss, whether or not
                // a refresh was started.
                return result;
            }

            // Any mode other than Async discards the cache result and always goes to the network.
            result = await GetAccountProfileFromUriAsync(_accountProxy, serviceUri).ConfigureAwait(false);
            // A failed fetch is returned as is and the cache is left untouched.
            if (result.Status != ServiceManagerFactory.ResultStatus.Ok)
            {
                return result;
            }

            // A save failure is only logged; the freshly fetched result is still returned.
            if (!await SetAccountProfileToPreferencesAsync(accountId, result, serviceUri.ToString(), checkedTimeInMilli).ConfigureAwait(false))
            {
                Logger.GetInstance(typeof(DefaultAccountProfileManagerV2)).Error("Can not save account profile in async", nameof(OnGetAccountProfileAsync));
            }
            // Returns the network result with Ok status and the parse-time timestamp.
            return result;
        }

        /// <summary>
        /// Called when get public ID is invoked.
        /// </summary>
        /// <param name="syncType">Type of the sync</param>
        /// <returns>GetPublicIdResult.</returns>
        protected override async Task<GetPublicIdResult> OnGetPublicIdAsync(ServiceManagerFactory.SyncType syncType)
        {
            // The public-id URI comes from feature settings, not from account metadata as the
            // profile URI does.
            var serviceUri = FeatureFactory.Internal.GetIdentityAccountPublicIdServiceUri();
            if (serviceUri == null)
            {
                return new GetPublicIdResult { Status = ServiceManagerFactory.ResultStatus.InvalidUri };
            }

            // As for the profile, a blank account id makes both the cache read and the save fail.
            var accountId = _accountProxy.GetId();
            // Read in every mode; only the Async branch returns it.
            var result = await GetPublicIdFromPreferencesAsync(accountId, serviceUri.ToString()).ConfigureAwait(false);
            // Captured before any fetch and used both for the age check and as the saved
            // timestamp.
            var checkedTimeInMilli = DateTime.UtcNow.ToTimestampInMilli();
            // Async mode returns the cached public id, hit or miss, and may start a background
            // refresh.
            if (syncType == ServiceManagerFactory.SyncType.Async)
            {
                // Same age rule as the profile: refresh when the window has passed or the clock is
                // behind the stored time.
                if (result.CheckedTimeInMilli + FeatureFactory.Internal.GetIdentityAccountPublicIdValidTimeInMilli() < checkedTimeInMilli || checkedTimeInMilli < result.CheckedTimeInMilli)
                {
                    // Not awaited, like the profile refresh, so the caller gets the earlier cache
                    // result at once.
                    Task.Run(async () =>
                    {
                        // A failed refresh returns without writing, so the previous cached id
                        // stays in place.
                        var resultToSave = await GetPublicIdFromUriAsync(_accountProxy, serviceUri);
                        if (resultToSave.Status != ServiceManagerFactory.ResultStatus.Ok)
                        {
                            return;
                        }

                        // Saved with the pre-fetch time; a failed save is logged and the task
                        // ends.
                        if (!await SetPublicIdToPreferencesAsync(accountId, resultToSave, serviceUri.ToString(), checkedTimeInMilli).ConfigureAwait(false))
                        {
                            Logger.GetInstance(typeof(DefaultAccountProfileManagerV2)).Error("Can not save public id in async", nameof(OnGetPublicIdAsync));
                        }
                    });
                }
                // The earlier cache read is returned regardless of the background work.
                return result;
            }

            // Outside Async mode the network is always used and the cache result is dropped.
            result = await GetPublicIdFromUriAsync(_accountProxy, serviceUri).ConfigureAwait(false);
            // Failed fetches are returned to the caller without touching the cache.
            if (result.Status != ServiceManagerFactory.ResultStatus.Ok)
            {
                return result;
            }

            // Save failure is logged, but the fetched id is still returned.
            if (!await SetPublicIdToPreferencesAsync(accountId, result, serviceUri.ToString(), checkedTimeInMilli).ConfigureAwait(false))
            {
                Logger.GetInstance(typeof(DefaultAccountProfileManagerV2)).Error("Can not save public id in async", nameof(OnGetPublicIdAsync));
            }
            // Returns the network result.
            return result;
        }

        /// <summary>
        /// Called when get account profile is invoked.
        /// </summary>
        /// <param name="syncType">Type of the sync</param>
        /// <returns>GetAccountProfileResult.</returns>
        protected override GetAccountProfileResult OnGetAccountProfile(ServiceManagerFactory.SyncType syncType)
        {
            // Blocking path: metadata and URI are resolved synchronously before the cache is read.
            var serviceUri = GetAccountProfileServiceUriWith(_accountProxy);
            if (serviceUri == null)
            {
                return new GetAccountProfileResult { Status = ServiceManagerFactory.ResultStatus.InvalidUri };
            }

            // A blank id here leads to a cache miss and refused saves.
            var accountId = _accountProxy.GetId();
            // Read in both modes; overwritten below when not in Async mode.
            var result = GetAccountProfileFromPreferences(accountId, serviceUri.ToString());
            // Captured before fetching, shared by the age check and the saved timestamp.
            var checkedTimeInMilli = DateTime.UtcNow.ToTimestampInMilli();
            // Async mode returns the cached result right away.
            if (syncType == ServiceManagerFactory.SyncType.Async)
            {
                // Same age test as the async method; a refresh runs on a pool thread using the
                // blocking helpers.
                if (result.CheckedTimeInMilli + FeatureFactory.Internal.GetIdentityAccountPublicIdValidTimeInMilli() < checkedTimeInMilli || checkedTimeInMilli < result.CheckedTimeInMilli)
                {
                    // The task body runs the blocking fetch and save, so its retry pauses occupy
                    // the pool thread it runs on.
                    Task.Run(() =>
                    {
                        // Failures end the task without writing anything.
                        var resultToSave = GetAccountProfileFromUri(_accountProxy, serviceUri);
                        if (resultToSave.Status != ServiceManagerFactory.ResultStatus.Ok)
                        {
                            return;
                        }

                        // Uses the captured time as the saved timestamp.
                        if (!SetAccountProfileToPreferences(accountId, resultToSave, serviceUri.ToString(), checkedTimeInMilli))
                        {
                            Logger.GetInstance(typeof(DefaultAccountProfileManagerV2)).Error("Can not save account profile", nameof(OnGetAccountProfile));
                        }
                    });
                }
                // The cache result is returned before the refresh finishes.
                return result;
            }

            // Non-Async mode always fetches over the network, blocking the caller.
            result = GetAccountProfileFromUri(_accountProxy, serviceUri);
            // Non-Ok results go back unchanged and leave the cache as it was.
            if (result.Status != ServiceManagerFactory.ResultStatus.Ok)
            {
                return result;
            }

            // Logs a failed save but keeps the fetched result.
            if (!SetAccountProfileToPreferences(accountId, result, serviceUri.ToString(), checkedTimeInMilli))
            {
                Logger.GetInstance(typeof(DefaultAccountProfileManagerV2)).Error("Can not save account profile", nameof(OnGetAccountProfile));
            }
            // Returns the fresh network result.
            return result;
        }

        /// <summary>
        /// Called when get public ID is invoked.
        /// </summary>
        /// <param name="syncType">Type of the sync</param>
        /// <returns>GetPublicIdResult.</returns>
        protected override GetPublicIdResult OnGetPublicId(ServiceManagerFactory.SyncType syncType)
        {
            // Public-id URI from feature settings; null ends the call with InvalidUri.
            var serviceUri = FeatureFactory.Internal.GetIdentityAccountPublicIdServiceUri();
            if (serviceUri == null)
            {
                return new GetPublicIdResult { Status = ServiceManagerFactory.ResultStatus.InvalidUri };
            }

            // A blank account id yields a cache miss and refused saves.
            var accountId = _accountProxy.GetId();
            // Blocking cache read, returned only in Async mode.
            var result = GetPublicIdFromPreferences(accountId, serviceUri.ToString());
            // Captured before any fetch, for both the age check and the saved timestamp.
            var checkedTimeInMilli = DateTime.UtcNow.ToTimestampInMilli();
            // Async mode returns the cache read and may refresh in the background.
            if (syncType == ServiceManagerFactory.SyncType.Async)
            {
                // Refresh when the stored time is older than the window or ahead of the current
                // time.
                if (result.CheckedTimeInMilli + FeatureFactory.Internal.GetIdentityAccountPublicIdValidTimeInMilli() < checkedTimeInMilli || checkedTimeInMilli < result.CheckedTimeInMilli)
                {
                    // Runs the blocking public-id fetch and save on a pool thread.
                    Task.Run(() =>
                    {
                        // A non-Ok fetch ends the task with no write.
                        var resultToSave = GetPublicIdFromUri(_accountProxy, serviceUri);
                        if (resultToSave.Status != ServiceManagerFactory.ResultStatus.Ok)
                        {
                            return;
                        }

                        // Saved with the pre-fetch time; failure is logged.
                        if (!SetPublicIdToPreferences(accountId, resultToSave, serviceUri.ToString(), checkedTimeInMilli))
                        {
                            Logger.GetInstance(typeof(DefaultAccountProfileManagerV2)).Error("Can not save public id", nameof(OnGetPublicId));
                        }
                    });
                }
                // The caller gets the cached result, whatever the refresh does later.
                return result;
            }

            // Non-Async mode always fetches, blocking until the retry loop ends.
            result = GetPublicIdFromUri(_accountProxy, serviceUri);
            // Failed fetches are returned without a write.
            if (result.Status != ServiceManagerFactory.ResultStatus.Ok)
            {
                return result;
            }

            // Save failures are logged only.
            if (!SetPublicIdToPreferences(accountId, result, serviceUri.ToString(), checkedTimeInMilli))
            {
                Logger.GetInstance(typeof(DefaultAccountProfileManagerV2)).Error("Can not save public id", nameof(OnGetPublicId));
            }
            // Returns the freshly fetched id.
            return result;
        }

        /// <summary>
        /// Called when set account is invoked.
        /// </summary>
        /// <param name="account">The account</param>
        /// <returns>AccountProfileManagerV2.</returns>
        protected override AccountProfileManagerV2 OnSetAccount(Account account)
        {
            // Hands the account to the proxy and returns this instance so calls can be chained.
            _accountProxy.SetAccount(account);
            return this;
        }

        /// <summary>
        /// Called when set account is invoked.
        /// </summary>
        /// <param name="accountId">The account's ID</param>
        /// <param name="accountToken">The account's token</param>
        /// <returns>AccountProfileManagerV2.</returns>
        protected override AccountProfileManagerV2 OnSetAccount(string accountId, string accountToken)
        {
            // Sets the fallback id and token on the proxy in one chain and returns this instance
            // for chaining.
            _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
            return this;
        }

        /// <summary>
        /// Parses the account profile account email from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfileAccountEmailFromLocalCache(JsonObject jsonObject)
        {
            // Reads the short cache key; a missing key gives whatever ParseString returns for it.
            return jsonObject?.ParseString(LocalCacheJsonKeyAccountProfileAccountEmail);
        }

        /// <summary>
        /// Parses the account profile account email from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfileAccountEmailFromResponse(JsonObject jsonObject)
        {
            // Reads the full response key name.
            return jsonObject?.ParseString(ResponseJsonKeyAccountProfileAccountEmail);
        }

        /// <summary>
        /// Parses the account profile account phone number from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfileAccountPhoneNumberFromLocalCache(JsonObject jsonObject)
        {
            // The key check mirrors the writer, which omits a blank phone number, so absence stays
            // null rather than becoming some default.
            if (jsonObject == null || !jsonObject.HasKey(LocalCacheJsonKeyAccountProfileAccountPhoneNumber))
            {
                return null;
            }
            return jsonObject.ParseString(LocalCacheJsonKeyAccountProfileAccountPhoneNumber);
        }

        /// <summary>
        /// Parses the account profile account phone number from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfileAccountPhoneNumberFromResponse(JsonObject jsonObject)
        {
            // The response reader does not check for the key first, unlike the cache reader.
            return jsonObject?.ParseString(ResponseJsonKeyAccountProfileAccountPhoneNumber);
        }

        /// <summary>
        /// Parses the account profile account provider from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>AccountProfileManagerV2.ProviderType.</returns>
        private static ProviderType ParseAccountProfileAccountProviderFromLocalCache(JsonObject jsonObject)
        {
            // Blank or missing text maps straight to Unknown without scanning the enum.
            var data = jsonObject?.ParseString(LocalCacheJsonKeyAccountProfileAccountProvider);
            if (string.IsNullOrWhiteSpace(data))
            {
                return ProviderType.Unknown;
            }

            // Compares the stored text with each member's description; string.Equals is ordinal
            // and case-sensitive, so text differing only in case does not match. If two members
            // share a description, the one listed first by Enum.GetValues wins.
            foreach (ProviderType value in Enum.GetValues(typeof(ProviderType)))
            {
                if (value.GetDescription().Equals(data))
                {
                    return value;
                }
            }
            // Text that matches no description also becomes Unknown, so unexpected provider names
            // are not rejected.
            return ProviderType.Unknown;
        }

        /// <summary>
        /// Parses the account profile account provider from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>AccountProfileManagerV2.ProviderType.</returns>
        private static ProviderType ParseAccountProfileAccountProviderFromResponse(JsonObject jsonObject)
        {
            // Same description matching as the cache reader, applied to the response's
            // accountProvider text.
            var data = jsonObject?.ParseString(ResponseJsonKeyAccountProfileAccountProvider);
            if (string.IsNullOrWhiteSpace(data))
            {
                return ProviderType.Unknown;
            }

            foreach (ProviderType value in Enum.GetValues(typeof(ProviderType)))
            {
                if (value.GetDescription().Equals(data))
                {
                    return value;
                }
            }
            return ProviderType.Unknown;
        }

        /// <summary>
        /// Parses the account profile allow collect user data from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.Boolean.</returns>
        private static bool ParseAccountProfileAllowCollectUserDataFromLocalCache(JsonObject jsonObject)
        {
            // A null object gives false; otherwise ParseBool decides the value for a missing or
            // non-boolean entry.
            if (jsonObject == null)
            {
                return false;
            }
            return jsonObject.ParseBool(LocalCacheJsonKeyAccountProfileAllowCollectUserData);
        }

        /// <summary>
        /// Parses the account profile allow collect user data from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.Boolean.</returns>
        private static bool ParseAccountProfileAllowCollectUserDataFromResponse(JsonObject jsonObject)
        {
            // Same null rule as the cache reader.
            if (jsonObject == null)
            {
                return false;
            }
            return jsonObject.ParseBool(ResponseJsonKeyAccountProfileAllowCollectUserData);
        }

        /// <summary>
        /// Parses the account profile contact email address from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfileContactEmailAddressFromLocalCache(JsonObject jsonObject)
        {
            return jsonObject?.ParseString(LocalCacheJsonKeyAccountProfileContactEmailAddress);
        }

        /// <summary>
        /// Parses the account profile contact email address from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfileContactEmailAddressFromResponse(JsonObject jsonObject)
        {
            return jsonObject?.ParseString(ResponseJsonKeyAccountProfileContactEmailAddress);
        }

        /// <summary>
        /// Parses the account profile create time from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.Int32.</returns>
        private static int ParseAccountProfileCreateTimeInSecFromLocalCache(JsonObject jsonObject)
        {
            // Returns 0 when the object is null; the value is whole seconds held in an int.
            return jsonObject?.ParseInt(LocalCacheJsonKeyAccountProfileCreateTime) ?? 0;
        }

        /// <summary>
        /// Parses the account profile create time from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.Int32.</returns>
        private static int ParseAccountProfileCreateTimeInSecFromResponse(JsonObject jsonObject)
        {
            // Response create time is read into the same int seconds field.
            return jsonObject?.ParseInt(ResponseJsonKeyAccountProfileCreateTime) ?? 0;
        }

        /// <summary>
        /// Parses the account profile default opt in from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.Boolean.</returns>
        private static bool ParseAccountProfileDefaultOptInFromLocalCache(JsonObject jsonObject)
        {
            // False when the object is null.
            return jsonObject?.ParseBool(LocalCacheJsonKeyAccountProfileDefaultOptIn) ?? false;
        }

        /// <summary>
        /// Parses the account profile default opt in from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.Boolean.</returns>
        private static bool ParseAccountProfileDefaultOptInFromResponse(JsonObject jsonObject)
        {
            return jsonObject?.ParseBool(ResponseJsonKeyAccountProfileDefaultOptIn) ?? false;
        }

        /// <summary>
        /// Parses the account profile first name from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfileFirstNameFromLocalCache(JsonObject jsonObject)
        {
            return jsonObject?.ParseString(LocalCacheJsonKeyAccountProfileFirstName);
        }

        /// <summary>
        /// Parses the account profile first name from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfileFirstNameFromResponse(JsonObject jsonObject)
        {
            return jsonObject?.ParseString(ResponseJsonKeyAccountProfileFirstName);
        }

        /// <summary>
        /// Parses the account profile ID from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfileIdFromLocalCache(JsonObject jsonObject)
        {
            return jsonObject?.ParseString(LocalCacheJsonKeyAccountProfileId);
        }

        /// <summary>
        /// Parses the account profile ID from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfileIdFromResponse(JsonObject jsonObject)
        {
            return jsonObject?.ParseString(ResponseJsonKeyAccountProfileId);
        }

        /// <summary>
        /// Parses the account profile is verified from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.Boolean.</returns>
        private static bool ParseAccountProfileIsVerifiedFromLocalCache(JsonObject jsonObject)
        {
            // False when the object is null.
            return jsonObject?.ParseBool(LocalCacheJsonKeyAccountProfileIsVerified) ?? false;
        }

        /// <summary>
        /// Parses the account profile is verified from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.Boolean.</returns>
        private static bool ParseAccountProfileIsVerifiedFromResponse(JsonObject jsonObject)
        {
            return jsonObject?.ParseBool(ResponseJsonKeyAccountProfileIsVerified) ?? false;
        }

        /// <summary>
        /// Parses the account profile language code from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfileLanguageCodeFromLocalCache(JsonObject jsonObject)
        {
            return jsonObject?.ParseString(LocalCacheJsonKeyAccountProfileLanguageCode);
        }

        /// <summary>
        /// Parses the account profile language code from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfileLanguageCodeFromResponse(JsonObject jsonObject)
        {
            return jsonObject?.ParseString(ResponseJsonKeyAccountProfileLanguageCode);
        }

        /// <summary>
        /// Parses the account profile last name from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfileLastNameFromLocalCache(JsonObject jsonObject)
        {
            return jsonObject?.ParseString(LocalCacheJsonKeyAccountProfileLastName);
        }

        /// <summary>
        /// Parses the account profile last name from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfileLastNameFromResponse(JsonObject jsonObject)
        {
            return jsonObject?.ParseString(ResponseJsonKeyAccountProfileLastName);
        }

        /// <summary>
        /// Parses the account profile location from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfileLocationFromLocalCache(JsonObject jsonObject)
        {
            return jsonObject?.ParseString(LocalCacheJsonKeyAccountProfileLocation);
        }

        /// <summary>
        /// Parses the account profile location from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfileLocationFromResponse(JsonObject jsonObject)
        {
            return jsonObject?.ParseString(ResponseJsonKeyAccountProfileLocation);
        }

        /// <summary>
        /// Parses the account profile picture height from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.Int32.</returns>
        private static int ParseAccountProfilePictureHeightFromLocalCache(JsonObject jsonObject)
        {
            // Reads height from the nested picture object, 0 when that object is null.
            return jsonObject?.ParseInt(LocalCacheJsonKeyAccountProfileProfilePictureHeight) ?? 0;
        }

        /// <summary>
        /// Parses the account profile picture height from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.Int32.</returns>
        private static int ParseAccountProfilePictureHeightFromResponse(JsonObject jsonObject)
        {
            return jsonObject?.ParseInt(ResponseJsonKeyAccountProfileProfilePictureHeight) ?? 0;
        }

        /// <summary>
        /// Parses the account profile picture provider from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>AccountProfileManagerV2.ProviderType.</returns>
        private static ProviderType ParseAccountProfilePictureProviderFromLocalCache(JsonObject jsonObject)
        {
            // Reads the picture provider the setter wrote into the nested picture object.
            var data = jsonObject?.ParseString(LocalCacheJsonKeyAccountProfileProfilePictureProvider);
            // Missing or blank provider text in the picture object maps to Unknown.
            if (string.IsNullOrWhiteSpace(data))
            {
                return ProviderType.Unknown;
            }

            // Ordinal, case-sensitive description match; the first matching member wins.
            foreach (ProviderType value in Enum.GetValues(typeof(ProviderType)))
            {
                if (value.GetDescription().Equals(data))
                {
                    return value;
                }
            }
            return ProviderType.Unknown;
        }

        /// <summary>
        /// Parses the account profile picture provider from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>AccountProfileManagerV2.ProviderType.</returns>
        private static ProviderType ParseAccountProfilePictureProviderFromResponse(JsonObject jsonObject)
        {
            var data = jsonObject?.ParseString(ResponseJsonKeyAccountProfileProfilePictureProvider);
            if (string.IsNullOrWhiteSpace(data))
            {
                return ProviderType.Unknown;
            }

            foreach (ProviderType value in Enum.GetValues(typeof(ProviderType)))
            {
                if (value.GetDescription().Equals(data))
                {
                    return value;
                }
            }
            return ProviderType.Unknown;
        }

        /// <summary>
        /// Parses the account profile picture URI from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>Uri.</returns>
        private static Uri ParseAccountProfilePictureUriFromLocalCache(JsonObject jsonObject)
        {
            // The cached URL was written as an empty string when absent, and blank maps back to
            // null here.
            var data = jsonObject?.ParseString(LocalCacheJsonKeyAccountProfileProfilePictureUrl);
            if (string.IsNullOrWhiteSpace(data))
            {
                return null;
            }

            // The Uri constructor throws on text it cannot parse; the exception is logged with the
            // text and null is returned, so one bad URL does not stop the rest of the profile from
            // loading.
            try
            {
                return new Uri(data);
            }
            catch (Exception)
            {
                Logger.GetInstance(typeof(DefaultAccountProfileManagerV2)).Error("Can not parse image URI: " + data, nameof(ParseAccountProfilePictureUriFromLocalCache));
            }
            return null;
        }

        /// <summary>
        /// Parses the account profile picture URI from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>Uri.</returns>
        private static Uri ParseAccountProfilePictureUriFromResponse(JsonObject jsonObject)
        {
            // Reads the imageHref field, the response name for the picture URL.
            var data = jsonObject?.ParseString(ResponseJsonKeyAccountProfileProfilePictureImageHref);
            if (string.IsNullOrWhiteSpace(data))
            {
                return null;
            }

            try
            {
                // Parse failure is logged with the offending text and yields null.
                return new Uri(data);
            }
            catch (Exception)
            {
                Logger.GetInstance(typeof(DefaultAccountProfileManagerV2)).Error("Can not parse image URI: " + data, nameof(ParseAccountProfilePictureUriFromResponse));
            }
            return null;
        }

        /// <summary>
        /// Parses the account profile picture width from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.Int32.</returns>
        private static int ParseAccountProfilePictureWidthFromLocalCache(JsonObject jsonObject)
        {
            return jsonObject?.ParseInt(LocalCacheJsonKeyAccountProfileProfilePictureWidth) ?? 0;
        }

        /// <summary>
        /// Parses the account profile picture width from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.Int32.</returns>
        private static int ParseAccountProfilePictureWidthFromResponse(JsonObject jsonObject)
        {
            return jsonObject?.ParseInt(ResponseJsonKeyAccountProfileProfilePictureWidth) ?? 0;
        }

        /// <summary>
        /// Parses the account profile privacy settings from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>AccountProfileManagerV2.AccountPrivacyInfo.</returns>
        private static AccountPrivacyInfo ParseAccountProfilePrivacySettingsFromLocalCache(JsonObject jsonObject)
        {
            // The cached privacy object holds all four values flat; without it the profile has
            // null privacy.
            var privacy = jsonObject?.ParseJsonObject(LocalCacheJsonKeyAccountProfilePrivacySettings);
            if (privacy == null)
            {
                return null;
            }

            // Each value is mapped through description matching, so missing or unknown text
            // becomes the Unknown member.
            return new AccountPrivacyInfo
            {
                RequestFriend = ParseRequestPrivacy(privacy.ParseString(LocalCacheJsonKeyAccountProfilePrivacySettingsRequestFriend)),
                RequestWatchParty = ParseRequestPrivacy(privacy.ParseString(LocalCacheJsonKeyAccountProfilePrivacySettingsRequestWatchParty)),
                ViewFirstName = ParseProfilePrivacy(privacy.ParseString(LocalCacheJsonKeyAccountProfilePrivacySettingsViewFirstName)),
                ViewImage = ParseProfilePrivacy(privacy.ParseString(LocalCacheJsonKeyAccountProfilePrivacySettingsViewImage))
            };
        }

        /// <summary>
        /// Parses the account profile privacy settings from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>AccountProfileManagerV2.AccountPrivacyInfo.</returns>
        private static AccountPrivacyInfo ParseAccountProfilePrivacySettingsFromResponse(JsonObject jsonObject)
        {
            // No privacySettings object in the response means null privacy.
            var privacy = jsonObject?.ParseJsonObject(ResponseJsonKeyAccountProfilePrivacySettings);
            if (privacy == null)
            {
                return null;
            }

            // Either sub-object may be absent; the null-conditional reads then pass null to the
            // mappers, which return Unknown.
            var profilePrivacy = privacy.ParseJsonObject(ResponseJsonKeyAccountProfilePrivacySettingsProfile);
            var requestPrivacy = privacy.ParseJsonObject(ResponseJsonKeyAccountProfilePrivacySettingsRequest);
            return new AccountPrivacyInfo
            {
                RequestFriend = ParseRequestPrivacy(requestPrivacy?.ParseString(ResponseJsonKeyAccountProfilePrivacySettingsRequestFriend)),
                RequestWatchParty = ParseRequestPrivacy(requestPrivacy?.ParseString(ResponseJsonKeyAccountProfilePrivacySettingsRequestWatchParty)),
                ViewFirstName = ParseProfilePrivacy(profilePrivacy?.ParseString(ResponseJsonKeyAccountProfilePrivacySettingsProfileFirstName)),
                ViewImage = ParseProfilePrivacy(profilePrivacy?.ParseString(ResponseJsonKeyAccountProfilePrivacySettingsProfileImage))
            };
        }

        /// <summary>
        /// Parses the account profile profile picture from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>AccountProfileManagerV2.AccountProfilePictureInfo.</returns>
        private static AccountProfilePictureInfo ParseAccountProfileProfilePictureFromLocalCache(JsonObject jsonObject)
        {
            // No nested picture object means the profile has no picture.
            var profilePicture = jsonObject?.ParseJsonObject(LocalCacheJsonKeyAccountProfileProfilePicture);
            if (profilePicture == null)
            {
                return null;
            }

            // Each picture field uses its own cache reader on the nested object.
            return new AccountProfilePictureInfo
            {
                Height = ParseAccountProfilePictureHeightFromLocalCache(profilePicture),
                Provider = ParseAccountProfilePictureProviderFromLocalCache(profilePicture),
                Url = ParseAccountProfilePictureUriFromLocalCache(profilePicture),
                Width = ParseAccountProfilePictureWidthFromLocalCache(profilePicture)
            };
        }

        /// <summary>
        /// Parses the account profile profile picture from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>AccountProfileManagerV2.AccountProfilePictureInfo.</returns>
        private static AccountProfilePictureInfo ParseAccountProfileProfilePictureFromResponse(JsonObject jsonObject)
        {
            // Missing profilePicture in the response gives a null picture.
            var profilePicture = jsonObject?.ParseJsonObject(ResponseJsonKeyAccountProfileProfilePicture);
            if (profilePicture == null)
            {
                return null;
            }

            // Height and width default to 0, the provider to Unknown, and the URL to null when
            // missing or unparsable.
            return new AccountProfilePictureInfo
            {
                Height = ParseAccountProfilePictureHeightFromResponse(profilePicture),
                Provider = ParseAccountProfilePictureProviderFromResponse(profilePicture),
                Url = ParseAccountProfilePictureUriFromResponse(profilePicture),
                Width = ParseAccountProfilePictureWidthFromResponse(profilePicture)
            };
        }

        /// <summary>
        /// Parses the account profile public name from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfilePublicNameFromLocalCache(JsonObject jsonObject)
        {
            // Reads the short public-name key.
            return jsonObject?.ParseString(LocalCacheJsonKeyAccountProfilePublicName);
        }

        /// <summary>
        /// Parses the account profile public name from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfilePublicNameFromResponse(JsonObject jsonObject)
        {
            return jsonObject?.ParseString(ResponseJsonKeyAccountProfilePublicName);
        }

        /// <summary>
        /// Parses the account profile region ID from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfileRegionIdFromLocalCache(JsonObject jsonObject)
        {
            return jsonObject?.ParseString(LocalCacheJsonKeyAccountProfileRegionId);
        }

        /// <summary>
        /// Parses the account profile region ID from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfileRegionIdFromResponse(JsonObject jsonObject)
        {
            return jsonObject?.ParseString(ResponseJsonKeyAccountProfileRegionId);
        }

        /// <summary>
        /// Parses the account profile user name from local cache.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfileUserNameFromLocalCache(JsonObject jsonObject)
        {
            return jsonObject?.ParseString(LocalCacheJsonKeyAccountProfileUserName);
        }

        /// <summary>
        /// Parses the account profile user name from response.
        /// </summary>
        /// <param name="jsonObject">The JSON object</param>
        /// <returns>System.String.</returns>
        private static string ParseAccountProfileUserNameFromResponse(JsonObject jsonObject)
        {
            return jsonObject?.ParseString(ResponseJsonKeyAccountProfileUserName);
        }

        /// <summary>
        /// Parses the get account profile result from response.
        /// </summary>
        /// <param name="content">The content</param>
        /// <returns>AccountProfileManagerV2.GetAccountProfileResult.</returns>
        private static GetAccountProfileResult ParseGetAccountProfileResultFromResponse(string content)
        {
            // Unparsable content is logged in full and reported as InvalidResponse. Only the Id is
            // validated here; a body without it is also reported as InvalidResponse.
            var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
            // The JSON factory gives null for content it cannot read as an object, which also
            // covers the empty content left when no attempt returned a body.
            if (jsonObject == null)
            {
                Logger.GetInstance(typeof(DefaultAccountProfileManagerV2)).Error("Can not parse get account profile result: " + content, nameof(ParseGetAccountProfileResultFromResponse));
                return new GetAccountProfileResult { Status = ServiceManagerFactory.ResultStatus.InvalidResponse };
            }

            // Each field is read with its response parser; missing fields take the same defaults
            // as in the cache reader.
            var accountProfile = new AccountProfileInfo
            {
                AccountEmail = ParseAccountProfileAccountEmailFromResponse(jsonObject),
                AccountPhoneNumber = ParseAccountProfileAccountPhoneNumberFromResponse(jsonObject),
                AccountProvider = ParseAccountProfileAccountProviderFromResponse(jsonObject),
                AllowCollectUserData = ParseAccountProfileAllowCollectUserDataFromResponse(jsonObject),
                ContactEmailAddress = ParseAccountProfileContactEmailAddressFromResponse(jsonObject),
                CreateTimeUtcInSec = ParseAccountProfileCreateTimeInSecFromResponse(jsonObject),
                DefaultOptIn = ParseAccountProfileDefaultOptInFromResponse(jsonObject),
                FirstName = ParseAccountProfileFirstNameFromResponse(jsonObject),
                Id = ParseAccountProfileIdFromResponse(jsonObject),
                IsVerified = ParseAccountProfileIsVerifiedFromResponse(jsonObject),
                LanguageCode = ParseAccountProfileLanguageCodeFromResponse(jsonObject),
                LastName = ParseAccountProfileLastNameFromResponse(jsonObject),
                Location = ParseAccountProfileLocationFromResponse(jsonObject),
                Privacy = ParseAccountProfilePrivacySettingsFromResponse(jsonObject),
                ProfilePicture = ParseAccountProfileProfilePictureFromResponse(jsonObject),
                PublicName = ParseAccountProfilePublicNameFromResponse(jsonObject),
                RegionId = ParseAccountProfileRegionIdFromResponse(jsonObject),
                UserName = ParseAccountProfileUserNameFromResponse(jsonObject)
            };
            if (string.IsNullOrWhiteSpace(accountProfile.Id))
            {
                Logger.GetInstance(typeof(DefaultAccountProfileManagerV2)).Error("Can not parse account profile id: " + content, nameof(ParseGetAccountProfileResultFromResponse));
                return new GetAccountProfileResult { Status = ServiceManagerFactory.ResultStatus.InvalidResponse };
            }
            // The timestamp here is the parse time; the OnGet save paths store their own captured
            // time rather than this one.
            return new GetAccountProfileResult
            {
                CheckedTimeInMilli = DateTime.UtcNow.ToTimestampInMilli(),
                Profile = accountProfile,
                Status = ServiceManagerFactory.ResultStatus.Ok
            };
        }

        /// <summary>
        /// Parses the get public ID result from response.
        /// </summary>
        /// <param name="content">The content</param>
        /// <returns>GetPublicIdResult.</returns>
        private static GetPublicIdResult ParseGetPublicIdResultFrom(string content)
        {
            // Parses the body into a JSON object; failure is logged with the full content.
            var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
            if (jsonObject == null)
            {
                Logger.GetInstance(typeof(DefaultAccountProfileManagerV2)).Error("Can not parse get public id result: " + content, nameof(ParseGetPublicIdResultFrom));
                return new GetPublicIdResult { Status = ServiceManagerFactory.ResultStatus.InvalidResponse };
            }

            // The public id is taken from the userId field; a blank or missing value is logged and
            // rejected as InvalidResponse.
            var data = jsonObject.ParseString(ResponseJsonKeyPublicIdUserId);
            if (string.IsNullOrWhiteSpace(data))
            {
                Logger.GetInstance(typeof(DefaultAccountProfileManagerV2)).Error("Can not parse public id: " + content, nameof(ParseGetPublicIdResultFrom));
                return new GetPublicIdResult { Status = ServiceManagerFactory.ResultStatus.InvalidResponse };
            }

            // Ok result carrying the id and the parse time.
            return new GetPublicIdResult
            {
                CheckedTimeInMilli = DateTime.UtcNow.ToTimestampInMilli(),
                PublicId = data,
                Status = ServiceManagerFactory.ResultStatus.Ok
            };
        }

        /// <summary>
        /// Parses the profile privacy.
        /// </summary>
        /// <param name="data">The data</param>
        /// <returns>AccountProfileManagerV2.ProfilePrivacyType.</returns>
        private static ProfilePrivacyType ParseProfilePrivacy(string data)
        {
            // Blank input returns Unknown without scanning the enum.
            if (string.IsNullOrWhiteSpace(data))
            {
                return ProfilePrivacyType.Unknown;
            }

            // Matches the text against each member's description, ordinal and case-sensitive; no
            // match falls through to Unknown.
            foreach (ProfilePrivacyType value in Enum.GetValues(typeof(ProfilePrivacyType)))
            {
                if (value.GetDescription().Equals(data))
                {
                    return value;
                }
            }
            return ProfilePrivacyType.Unknown;
        }

        /// <summary>
        /// Parses the request privacy.
        /// </summary>
        /// <param name="data">The data</param>
        /// <returns>AccountProfileManagerV2.RequestPrivacyType.</returns>
        private static RequestPrivacyType ParseRequestPrivacy(string data)
        {
            // Blank input, including null from a missing request sub-object, returns Unknown.
            if (string.IsNullOrWhiteSpace(data))
            {
                return RequestPrivacyType.Unknown;
            }

            // Same description matching as ParseProfilePrivacy, over the request privacy members.
            foreach (RequestPrivacyType value in Enum.GetValues(typeof(RequestPrivacyType)))
            {
                if (value.GetDescription().Equals(data))
                {
                    return value;
                }
            }
            return RequestPrivacyType.Unknown;
        }

        /// <summary>
        /// Sets account profile to preferences.
        /// </summary>
        /// <param name="accountId">The account's ID</param>
        /// <param name="data">The account profile</param>
        /// <param name="url">The URL</param>
        /// <param name="checkedTimeInMilli">The checked time in UTC millisecond</param>
        /// <returns>System.Boolean.</returns>
        private static bool SetAccountProfileToPreferences(string accountId, GetAccountProfileResult data, string url, long checkedTimeInMilli)
        {
            // Blank account id or null result writes nothing and returns false.
            if (string.IsNullOrWhiteSpace(accountId) || data == null)
            {
                return false;
            }

            // Blocking load of the store that the writer layers the new entries onto.
            var preferencesOld = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
            // Key from account id, URL string and the profile type tag, identical to the reader's.
            var preferences = DoSetAccountProfileToPreferences(preferencesOld, data, StringExtension.GenerateChecksum(new[] { accountId, url, ChecksumKeyTypeAccountProfile }), checkedTimeInMilli);
            if (preferences == null)
            {
                return false;
            }
            // Commits synchronously; the result tells the caller whether to log a save failure.
            return preferences.Commit();
        }

        /// <summary>
        /// Sets public ID to preferences.
        /// </summary>
        /// <param name="accountId">The account's ID</param>
        /// <param name="data">The public ID</param>
        /// <param name="url">The URL</param>
        /// <param name="checkedTimeInMilli">The checked time in UTC millisecond</param>
        /// <returns>System.Boolean.</returns>
        private static bool SetPublicIdToPreferences(string accountId, GetPublicIdResult data, string url, long checkedTimeInMilli)
        {
            // Same guard as the profile save.
            if (string.IsNullOrWhiteSpace(accountId) || data == null)
            {
                return false;
            }

            // Blocking load of the shared store.
            var preferencesOld = PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(Label);
            // Key built with the public-id type tag, matching DoGetPublicIdFromPreferences.
            var preferences = DoSetPublicIdToPreferences(preferencesOld, data, StringExtension.GenerateChecksum(new[] { accountId, url, ChecksumKeyTypePublicId }), checkedTimeInMilli);
            if (preferences == null)
            {
                return false;
            }
            // Synchronous commit; false leads the caller to log.
            return preferences.Commit();
        }
    }
}
