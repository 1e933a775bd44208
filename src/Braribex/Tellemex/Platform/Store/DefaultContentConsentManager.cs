/*
 * Fetches a consent form, a per-app title and a user's stored answers from a consent web service,
 * checks the form's current checksum with a HEAD request, and posts new answers. Each operation
 * has a blocking and an async version, and both follow the same steps. First a service URI is
 * built from configuration or country settings. Then a preference cache may be consulted. Last, a
 * bounded retry loop maps each response status to a result status. Form and title results are
 * cached in one preference store under SHA-1 derived keys, and each entry carries a machine-bound
 * SHA-1 so that a mismatched entry is treated as absent. One AccountProxy, changed through
 * OnSetAccount, supplies the requests for the title and answer calls, while form fetch and check
 * build a ServiceRequest straight from the URI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Crypto;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Preference;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Globalization;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Preference;
using Braribex.Tellemex.Platform.Util;
using Convert = Braribex.Vita.Core.Util.Convert;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Overrides the protected On... hooks of ContentConsentManager. Apart from the account proxy,
    /// every helper is static, and all other state lives in the preference store or on the service.
    /// </summary>
    internal class DefaultContentConsentManager : ContentConsentManager
    {
        /// <summary>
        /// Relative paths appended to the resolved base URI. The form fetch and the HEAD check use
        /// the same path. The answer-list template fills its three placeholders with the app id,
        /// the escaped app key and a comma-joined permission id list, the last as the c query
        /// value.
        /// </summary>
        private const string GetContentConsentFormUriPathTemplate = "/api/sdk-consent-elements/v1/elements";
        private const string GetContentTitleUriPathTemplate = "/api/sdk-consent-svc/v1/app-titles/vid/{0}/vs/{1}";
        private const string GetContentConsentAnswerListTemplate = "/api/sdk-consent-svc/v1/forms/vid/{0}/vs/{1}?c={2}";
        private const string CheckContentConsentFormUriPathTemplate = "/api/sdk-consent-elements/v1/elements";
        /// <summary>
        /// Answers are posted to this fixed path; the app id and key travel in the JSON body
        /// instead of the path.
        /// </summary>
        private const string SetContentConsentAnswerListTemplate = "/api/sdk-consent-svc/v1/answers";

        /// <summary>
        /// Response header that carries the form checksum. Both the full fetch and the HEAD check
        /// treat a missing or blank value as an invalid response.
        /// </summary>
        private const string ResponseHeaderKeyGetContentConsentFormChecksum = "x-consent-hash";
        /// <summary>
        /// Keys read from the form response. Groups become categories and each group's elements
        /// become permissions. The group's translations array holds the per-locale title and
        /// content, plus one text field per element consent key.
        /// </summary>
        private const string ResponseJsonKeyGetContentConsentFormGroups = "groups";
        private const string ResponseJsonKeyGetContentConsentFormGroupId = "id";
        private const string ResponseJsonKeyGetContentConsentFormElements = "elements";
        private const string ResponseJsonKeyGetContentConsentFormTranslations = "translations";
        private const string ResponseJsonKeyGetContentConsentFormElementId = "id";
        private const string ResponseJsonKeyGetContentConsentFormOptional = "optional";
        /// <summary>
        /// Used twice: as the element field that names a consent key, and as the service name
        /// passed to GetServiceBaseUri when the base URI is resolved.
        /// </summary>
        private const string ResponseJsonKeyGetContentConsentFormConsent = "consent";
        private const string ResponseJsonKeyGetContentConsentFormLocale = "locale";
        private const string ResponseJsonKeyGetContentConsentFormTitle = "title";
        private const string ResponseJsonKeyGetContentConsentFormContent = "content";
        /// <summary>
        /// Title response keys: an array under titles whose entries give a locale under l and a
        /// title under t.
        /// </summary>
        private const string ResponseJsonKeyGetContentTitleTitles = "titles";
        private const string ResponseJsonKeyGetContentTitleLocale = "l";
        private const string ResponseJsonKeyGetContentTitleTitle = "t";
        /// <summary>
        /// The answer keys serve both the GET parser and the POST body builder, so the field names
        /// sent and read stay the same.
        /// </summary>
        private const string ResponseJsonKeyGetContentConsentAnswerListElements = "elements";
        private const string ResponseJsonKeyGetContentConsentAnswerListId = "capability";
        private const string ResponseJsonKeyGetContentConsentAnswerListAnswer = "answer";

        /// <summary>
        /// Keys of the cached JSON. The DoSet... methods write them and the matching DoGet...
        /// methods read them, so a rename must touch both sides, or caches written earlier stop
        /// decoding and fall back to the network.
        /// </summary>
        private const string LocalJsonKeyGetContentConsentFormCategories = "cs";
        private const string LocalJsonKeyGetContentConsentFormCategoryId = "cid";
        private const string LocalJsonKeyGetContentConsentFormChecksum = "ckm";
        private const string LocalJsonKeyGetContentConsentFormTitle = "tt";
        private const string LocalJsonKeyGetContentConsentFormContent = "ct";
        private const string LocalJsonKeyGetContentConsentFormPermissions = "pms";
        private const string LocalJsonKeyGetContentConsentFormPermissionId = "pid";
        private const string LocalJsonKeyGetContentConsentFormDescription = "dsc";
        private const string LocalJsonKeyGetContentConsentFormRequired = "rqd";
        private const string LocalJsonKeyGetContentConsentFormLocale = "l";
        private const string LocalJsonKeyGetContentConsentFormString = "s";
        private const string LocalJsonKeyGetContentTitleLastUpdateTime = "lut";
        /// <summary>
        /// Same string as the form title key. Title entries live under their own hashed preference
        /// key, so the two never meet in one JSON object.
        /// </summary>
        private const string LocalJsonKeyGetContentTitleTitle = "tt";
        private const string LocalJsonKeyGetContentTitleLocale = "l";
        private const string LocalJsonKeyGetContentTitleString = "s";


        /// <summary>
        /// Each cache entry is two preference values. The hashed key plus _data holds the JSON, and
        /// the same key plus _ckm holds GetDataChecksum of that JSON.
        /// </summary>
        private const string KeySuffixChecksum = "_ckm";
        private const string KeySuffixData = "_data";
        /// <summary>
        /// Name of the single preference store that holds both the form cache and the title cache.
        /// </summary>
        private const string ContentConsentLabel = "content_consent";
        /// <summary>
        /// Shared by every authenticated call. OnSetAccount changes it in place, so calls made
        /// after that use the new identity.
        /// </summary>
        private readonly AccountProxy _accountProxy;

        /// <summary>
        /// No account is set here; OnSetAccount supplies one to the proxy.
        /// </summary>
        public DefaultContentConsentManager()
        {
            _accountProxy = new AccountProxy();
        }

        /// <summary>
        /// Sends HEAD requests to the form URI and returns only the checksum header. This is the
        /// same value that a full fetch stores as the form's Checksum, but no body is downloaded.
        /// Attempts count down from retryCount to zero, so a retry count of 2 allows 3 requests.
        /// </summary>
        private static async Task<CheckContentConsentFormResult> CheckContentConsentFormFromUriAsync(Uri uri)
        {
            string checksum = string.Empty;
            int retryCount = GetConnectionRetryCount();
            int retryIntervalInSec = GetConnectionRetryIntervalInSec();

            // Ok, NetworkError, ServerError and NotAvailable each end the loop at once. Only other
            // statuses reach the log-and-wait at the bottom and lead to another attempt.
            for (int i = retryCount; i >= 0; i--)
            {
                var request = new ServiceRequest(uri);
                // Reported as an invalid URI rather than retried.
                if (request == null)
                {
                    return new CheckContentConsentFormResult
                    {
                        Status = CheckContentConsentFormStatus.InvalidUri
                    };
                }

                var response = await request.SetVerb("HEAD").SetAccept("application/json").ProcessAsync().ConfigureAwait(false);
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    // An Ok reply without the header, or with a blank one, is not retried; it ends
                    // as InvalidResponse.
                    if (!response.Headers.ContainsKey(ResponseHeaderKeyGetContentConsentFormChecksum))
                    {
                        return new CheckContentConsentFormResult
                        {
                            Status = CheckContentConsentFormStatus.InvalidResponse
                        };
                    }

                    checksum = response.Headers[ResponseHeaderKeyGetContentConsentFormChecksum];
                    if (!string.IsNullOrWhiteSpace(checksum))
                    {
                        break;
                    }

                    return new CheckContentConsentFormResult
                    {
                        Status = CheckContentConsentFormStatus.InvalidResponse
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new CheckContentConsentFormResult
                    {
                        Status = CheckContentConsentFormStatus.NetworkError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new CheckContentConsentFormResult
                    {
                        Status = CheckContentConsentFormStatus.ServerError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new CheckContentConsentFormResult
                    {
                        Status = CheckContentConsentFormStatus.ServerNotAvailable
                    };
                }

                Logger.GetInstance(typeof(ContentConsentManager)).Error($"Unknown response: code: {(int)response.HttpStatus}, content: {response.Content ?? string.Empty}", "CheckContentConsentFormFromUriAsync");
                // SpinUntil with a predicate that never holds waits out the full interval. This
                // blocks the current thread even inside this async method, and an interval of zero
                // retries at once.
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            // Reached either after a break with a checksum in hand, or after every attempt got an
            // unrecognized status, which leaves checksum empty and yields Unknown.
            if (string.IsNullOrWhiteSpace(checksum))
            {
                return new CheckContentConsentFormResult
                {
                    Status = CheckContentConsentFormStatus.Unknown
                };
            }

            return new CheckContentConsentFormResult
            {
                Status = CheckContentConsentFormStatus.Ok,
                Checksum = checksum
            };
        }

        /// <summary>
        /// Awaits the country settings, then hands them to the shared URI builder; the blocking
        /// twin calls GetCountrySettings instead.
        /// </summary>
        private static async Task<Uri> GetCheckContentConsentFormUriWithAsync(AccountProxy accountProxy)
        {
            return DoGetCheckContentConsentFormUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Loads the content_consent store without blocking and decodes the cached form for this
        /// URI.
        /// </summary>
        private static async Task<GetContentConsentFormResult> GetContentConsentFormFromPreferencesAsync(Uri uri)
        {
            return DoGetContentConsentFormFromPreferences(await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(ContentConsentLabel).ConfigureAwait(false), uri);
        }

        /// <summary>
        /// Fetches stored answers with a GET from the account proxy, retrying up to retryCount
        /// extra times, then parses the last body seen.
        /// </summary>
        private static async Task<GetContentConsentAnswerListResult> GetContentConsentAnswerListFromUriAsync(AccountProxy accountProxy, Uri uri)
        {
            int retryCount = GetConnectionRetryCount();
            int retryIntervalInSec = GetConnectionRetryIntervalInSec();

            string json = string.Empty;
            for (int i = retryCount; i >= 0; i--)
            {
                // A failed token check asks the proxy to refresh, waits one interval and uses up
                // an attempt without sending anything. If every attempt ends here, json stays
                // empty and the parser receives an empty string.
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var request = accountProxy.GetServiceRequest(uri);
                if (request == null)
                {
                    return new GetContentConsentAnswerListResult
                    {
                        Status = GetContentConsentAnswerListStatus.InvalidUri
                    };
                }

                var response = await request.SetAccept("application/json").ProcessAsync().ConfigureAwait(false);
                // HttpStatus is tested before Status, so a 400 maps to InvalidPermissionId
                // whatever Status it carries.
                if (response.HttpStatus == HttpStatusCode.BadRequest)
                {
                    return new GetContentConsentAnswerListResult
                    {
                        Status = GetContentConsentAnswerListStatus.InvalidPermissionId
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.InsufficientPermission)
                {
                    return new GetContentConsentAnswerListResult
                    {
                        Status = GetContentConsentAnswerListStatus.InvalidAppIdOrKey
                    };
                }
                // An Ok reply with a blank body does not break. None of the checks that follow
                // match it, so its body is kept and it is retried like an unknown status.
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    json = response.Content;
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        break;
                    }
                }
                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetContentConsentAnswerListResult
                    {
                        Status = GetContentConsentAnswerListStatus.NetworkError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetContentConsentAnswerListResult
                    {
                        Status = GetContentConsentAnswerListStatus.ServerError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetContentConsentAnswerListResult
                    {
                        Status = GetContentConsentAnswerListStatus.ServerNotAvailable
                    };
                }

                // Keeps the latest body so that, once the attempts run out, the parser still sees
                // what the server last sent.
                json = response.Content;
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            return ParseGetContentConsentAnswerListResultFrom(json);
        }

        /// <summary>
        /// Downloads the form JSON with a plain GET and pairs it with the checksum header. The
        /// header is required on an Ok reply, and the body is parsed only after the loop ends.
        /// </summary>
        private static async Task<GetContentConsentFormResult> GetContentConsentFormFromUriAsync(Uri uri)
        {
            int retryCount = GetConnectionRetryCount();
            int retryIntervalInSec = GetConnectionRetryIntervalInSec();

            string content = string.Empty;
            string checksum = string.Empty;
            for (int i = retryCount; i >= 0; i--)
            {                
                var request = new ServiceRequest(uri);
                if (request == null)
                {
                    return new GetContentConsentFormResult
                    {
                        Status = GetContentConsentFormStatus.InvalidUri
                    };
                }

                var response = await request.SetAccept("application/json").ProcessAsync().ConfigureAwait(false);
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    if (!response.Headers.ContainsKey(ResponseHeaderKeyGetContentConsentFormChecksum))
                    {
                        return new GetContentConsentFormResult
                        {
                            Status = GetContentConsentFormStatus.InvalidResponse
                        };
                    }

                    checksum = response.Headers[ResponseHeaderKeyGetContentConsentFormChecksum];
                    if (string.IsNullOrWhiteSpace(checksum))
                    {
                        return new GetContentConsentFormResult
                        {
                            Status = GetContentConsentFormStatus.InvalidResponse
                        };
                    }

                    // The body is taken as is; an empty or malformed body is left for the parser
                    // to reject.
                    content = response.Content;
                    break;
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetContentConsentFormResult
                    {
                        Status = GetContentConsentFormStatus.NetworkError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetContentConsentFormResult
                    {
                        Status = GetContentConsentFormStatus.ServerError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetContentConsentFormResult
                    {
                        Status = GetContentConsentFormStatus.ServerNotAvailable
                    };
                }

                // For unrecognized statuses the body is kept but checksum stays empty, so a parse
                // after the final attempt carries no checksum.
                content = response.Content;
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            // The checksum passed here becomes the result's Checksum, and the cache writer refuses
            // to store a result whose checksum is blank.
            return ParseGetContentConsentFormResultFrom(content, checksum);
        }

        /// <summary>
        /// Loads the store without blocking and decodes the cached title for this app and URI.
        /// </summary>
        private static async Task<GetContentTitleResult> GetContentTitleFromPreferencesAsync(Uri uri, string appId)
        {
            return DoGetContentTitleFromPreferences(await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(ContentConsentLabel).ConfigureAwait(false), uri, appId);
        }

        /// <summary>
        /// GET for the app's title, with the same token refresh, retry and status mapping as the
        /// answer-list fetch, plus a separate 204 case.
        /// </summary>
        private static async Task<GetContentTitleResult> GetContentTitleFromUriAsync(AccountProxy accountProxy, Uri uri)
        {
            int retryCount = GetConnectionRetryCount();
            int retryIntervalInSec = GetConnectionRetryIntervalInSec();

            string json = string.Empty;
            for (int i = retryCount; i >= 0; i--)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var request = accountProxy.GetServiceRequest(uri);
                if (request == null)
                {
                    return new GetContentTitleResult
                    {
                        Status = GetContentTitleStatus.InvalidUri
                    };
                }

                var response = await request.SetAccept("application/json").ProcessAsync().ConfigureAwait(false);
                // A 204 is tested before the Status checks and reported as DraftContentCurrently.
                // Since that status is not Ok, the caller writes no cache for it.
                if (response.HttpStatus == HttpStatusCode.NoContent)
                {
                    return new GetContentTitleResult
                    {
                        Status = GetContentTitleStatus.DraftContentCurrently
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.InsufficientPermission)
                {
                    return new GetContentTitleResult
                    {
                        Status = GetContentTitleStatus.InvalidAppIdOrKey
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    json = response.Content;
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        break;
                    }
                }
                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetContentTitleResult
                    {
                        Status = GetContentTitleStatus.NetworkError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetContentTitleResult
                    {
                        Status = GetContentTitleStatus.ServerError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetContentTitleResult
                    {
                        Status = GetContentTitleStatus.ServerNotAvailable
                    };
                }

                json = response.Content;
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            return ParseGetContentTitleResultFrom(json);
        }

        /// <summary>
        /// The four async URI helpers differ from their blocking twins only in awaiting
        /// GetCountrySettingsAsync; the Do... builders hold the URI logic.
        /// </summary>
        private static async Task<Uri> GetGetContentConsentAnswerListUriWithAsync(AccountProxy accountProxy, string appId, string appKey, List<string> permissionIdList)
        {
            return DoGetGetContentConsentAnswerListUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false), appId, appKey, permissionIdList);
        }

        private static async Task<Uri> GetGetContentConsentFormUriWithAsync(AccountProxy accountProxy)
        {
            return DoGetGetContentConsentFormUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false));
        }

        private static async Task<Uri> GetGetContentTitleUriWithAsync(AccountProxy accountProxy, string appId, string appKey)
        {
            return DoGetGetContentTitleUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false), appId, appKey);
        }

        private static async Task<Uri> GetSetContentConsentAnswerListUriWithAsync(AccountProxy accountProxy)
        {
            return DoGetSetContentConsentAnswerListUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Answers are never cached: every call resolves the URI and goes to the service.
        /// </summary>
        protected override async Task<GetContentConsentAnswerListResult> OnGetContentConsentAnswerListAsync(string appId, string appKey, List<string> permissionIdList)
        {
            var uri = await GetGetContentConsentAnswerListUriWithAsync(_accountProxy, appId, appKey, permissionIdList).ConfigureAwait(false);
            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Invalid GetContentConsentAnswerList service URI.", "OnGetContentConsentAnswerListAsync");
                return new GetContentConsentAnswerListResult
                {
                    Status = GetContentConsentAnswerListStatus.InvalidUri
                };
            }

            return await GetContentConsentAnswerListFromUriAsync(_accountProxy, uri).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the cache first. With PrefOnly, a cache entry that decoded with a non-blank
        /// checksum is returned with no age check. Every other case fetches from the network and,
        /// on success, rewrites the cache.
        /// </summary>
        protected override async Task<GetContentConsentFormResult> OnGetContentConsentFormAsync(ServiceManagerFactory.SyncType syncType)
        {
            var serviceUri = await GetGetContentConsentFormUriWithAsync(_accountProxy).ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Invalid GetContentConsentForm service URI.", "OnGetContentConsentFormAsync");
                return new GetContentConsentFormResult
                {
                    Status = GetContentConsentFormStatus.InvalidUri
                };
            }

            var result = await GetContentConsentFormFromPreferencesAsync(serviceUri).ConfigureAwait(false);
            // Other sync types still read the cache but discard the result. The checksum alone
            // decides a hit, and a successful decode always sets it.
            if (syncType == ServiceManagerFactory.SyncType.PrefOnly && !string.IsNullOrWhiteSpace(result.Checksum))
            {
                return result;
            }

            result = await GetContentConsentFormFromUriAsync(serviceUri).ConfigureAwait(false);
            // Failures are returned without touching the cache, so an older cached form stays in
            // place.
            if (result.Status != GetContentConsentFormStatus.Ok)
            {
                return result;
            }

            // A failed save is only logged; the fresh result is still returned.
            if (!await SetContentConsentFormToPreferencesAsync(result, serviceUri).ConfigureAwait(false))
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Can not save content consent form", "OnGetContentConsentFormAsync");
            }

            return result;
        }

        /// <summary>
        /// Follows the form path but with a time limit: under PrefOnly a cached title is used only
        /// while it is younger than GetValidTimeInMilli.
        /// </summary>
        protected override async Task<GetContentTitleResult> OnGetContentTitleAsync(ServiceManagerFactory.SyncType syncType, string appId, string appKey)
        {
            var serviceUri = await GetGetContentTitleUriWithAsync(_accountProxy, appId, appKey).ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Invalid get GetContentTitle service URI", "OnGetContentTitleAsync");
                return new GetContentTitleResult
                {
                    Status = GetContentTitleStatus.InvalidUri
                };
            }

            var result = await GetContentTitleFromPreferencesAsync(serviceUri, appId).ConfigureAwait(false);
            long nowTimeInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);
            // The cache counts as fresh when lastUpdate < now < lastUpdate + valid. With
            // lastUpdate 1,000, valid 600,000 and now 300,000, the cache is returned. At now
            // 601,000, or if the clock reads earlier than lastUpdate, the title is fetched again.
            if (syncType == ServiceManagerFactory.SyncType.PrefOnly && result.Status == GetContentTitleStatus.Ok && result.LastUpdateTimeInMilli < nowTimeInMilli && nowTimeInMilli < result.LastUpdateTimeInMilli + GetValidTimeInMilli())
            {
                return result;
            }

            result = await GetContentTitleFromUriAsync(_accountProxy, serviceUri).ConfigureAwait(false);
            if (result.Status != GetContentTitleStatus.Ok)
            {
                return result;
            }

            // The saved LastUpdateTimeInMilli is the moment the reply was parsed, so the validity
            // window starts at this fetch.
            if (!await SetContentTitleToPreferencesAsync(result, serviceUri, appId).ConfigureAwait(false))
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Can not save content title", "OnGetContentTitleAsync");
            }

            return result;
        }

        /// <summary>
        /// No cache is involved: the HEAD result goes straight back to the caller.
        /// </summary>
        protected override async Task<CheckContentConsentFormResult> OnCheckContentConsentFormAsync()
        {
            var serviceUri = await GetCheckContentConsentFormUriWithAsync(_accountProxy).ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Invalid GetContentConsentForm service URI.", "OnCheckContentConsentFormAsync");
                return new CheckContentConsentFormResult
                {
                    Status = CheckContentConsentFormStatus.InvalidUri
                };
            }

            return await CheckContentConsentFormFromUriAsync(serviceUri).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts answers without reading or writing the local form and title caches.
        /// </summary>
        protected override async Task<SetContentConsentAnswerListResult> OnSetContentConsentAnswerListAsync(string appId, string appKey, List<Answer> answerList)
        {
            var uri = await GetSetContentConsentAnswerListUriWithAsync(_accountProxy).ConfigureAwait(false);
            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Invalid SetContentConsentAnswerList service URI.", "OnSetContentConsentAnswerListAsync");
                return new SetContentConsentAnswerListResult
                {
                    Status = SetContentConsentAnswerListStatus.InvalidUri
                };
            }

            return await SetContentConsentAnswerListFromUriAsync(_accountProxy, uri, appId, appKey, answerList).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts the whole answer list as one JSON body and reports Ok only after an Ok reply. The
        /// body is rebuilt on each attempt from the same list.
        /// </summary>
        private static async Task<SetContentConsentAnswerListResult> SetContentConsentAnswerListFromUriAsync(AccountProxy accountProxy, Uri uri, string appId, string appKey, List<Answer> answerList)
        {
            bool success = false;
            int retryCount = GetConnectionRetryCount();
            int retryIntervalInSec = GetConnectionRetryIntervalInSec();

            for (int i = retryCount; i >= 0; i--)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var request = accountProxy.GetServiceRequest(uri);
                if (request == null)
                {
                    return new SetContentConsentAnswerListResult
                    {
                        Status = SetContentConsentAnswerListStatus.InvalidUri
                    };
                }

                // Each answer becomes an object under the capability and answer keys, where answer
                // is the AnswerStatus description; this is the same text
                // ParseGetContentConsentAnswerListResultFrom matches when reading. A null
                // answerList throws in the foreach.
                JsonArray answerArray = JsonFactory.GetInstance().CreateJsonArray();
                foreach (var answer in answerList)
                {
                    answerArray.Append(JsonFactory.GetInstance().CreateJsonObject().Put(ResponseJsonKeyGetContentConsentAnswerListId, answer.Id).Put(ResponseJsonKeyGetContentConsentAnswerListAnswer, answer.Status.GetDescription()));
                }

                // The body has the form {"vid": appId, "vs": appKey, "answers": [...]}. The app
                // key goes into JSON here without the percent escaping used in the GET paths.
                string postBody = JsonFactory.GetInstance().CreateJsonObject().Put("vid", appId).Put("vs", appKey).Put("answers", answerArray).ToString();
                var response = await request.SetVerb("POST").SetContentType("application/json").SetBody(postBody).ProcessAsync().ConfigureAwait(false);
                if (response.HttpStatus == HttpStatusCode.BadRequest)
                {
                    return new SetContentConsentAnswerListResult
                    {
                        Status = SetContentConsentAnswerListStatus.InvalidPermissionId
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.InsufficientPermission)
                {
                    return new SetContentConsentAnswerListResult
                    {
                        Status = SetContentConsentAnswerListStatus.InvalidAppIdOrKey
                    };
                }
                // Any Ok reply counts as success; the response body is not read.
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    success = true;
                    break;
                }
                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new SetContentConsentAnswerListResult
                    {
                        Status = SetContentConsentAnswerListStatus.NetworkError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new SetContentConsentAnswerListResult
                    {
                        Status = SetContentConsentAnswerListStatus.ServerError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new SetContentConsentAnswerListResult
                    {
                        Status = SetContentConsentAnswerListStatus.ServerNotAvailable
                    };
                }

                Logger.GetInstance(typeof(ContentConsentManager)).Error($"Unknown response, code: {(int)response.HttpStatus}, content: {response.Content ?? string.Empty}", "SetContentConsentAnswerListFromUriAsync");
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            // success stays false when every attempt hit a token failure or an unrecognized
            // status.
            if (!success)
            {
                return new SetContentConsentAnswerListResult
                {
                    Status = SetContentConsentAnswerListStatus.Unknown
                };
            }

            return new SetContentConsentAnswerListResult
            {
                Status = SetContentConsentAnswerListStatus.Ok
            };
        }
        
        /// <summary>
        /// Builds the cache entries on the loaded preferences and commits them. Returns false when
        /// no preferences object comes back, and otherwise returns the commit result.
        /// </summary>
        private static async Task<bool> SetContentConsentFormToPreferencesAsync(GetContentConsentFormResult data, Uri uri)
        {
            var preferences = DoSetContentConsentFormToPreferences(await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(ContentConsentLabel).ConfigureAwait(false), data, uri);
            if (preferences == null)
            {
                return false;
            }

            return await preferences.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Same commit pattern for the title cache, keyed by app id and URI.
        /// </summary>
        private static async Task<bool> SetContentTitleToPreferencesAsync(GetContentTitleResult data, Uri uri, string appId)
        {
            var preferences = DoSetContentTitleToPreferences(await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(ContentConsentLabel).ConfigureAwait(false), data, uri, appId);
            if (preferences == null)
            {
                return false;
            }

            return await preferences.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Blocking twin of CheckContentConsentFormFromUriAsync with the same status mapping;
        /// Process replaces ProcessAsync.
        /// </summary>
        private static CheckContentConsentFormResult CheckContentConsentFormFromUri(Uri uri)
        {
            string checksum = string.Empty;
            int retryCount = GetConnectionRetryCount();
            int retryIntervalInSec = GetConnectionRetryIntervalInSec();

            for (int i = retryCount; i >= 0; i--)
            {
                var request = new ServiceRequest(uri);
                if (request == null)
                {
                    return new CheckContentConsentFormResult
                    {
                        Status = CheckContentConsentFormStatus.InvalidUri
                    };
                }

                var response = request.SetVerb("HEAD").SetAccept("application/json").Process();
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    if (!response.Headers.ContainsKey(ResponseHeaderKeyGetContentConsentFormChecksum))
                    {
                        return new CheckContentConsentFormResult
                        {
                            Status = CheckContentConsentFormStatus.InvalidResponse
                        };
                    }

                    checksum = response.Headers[ResponseHeaderKeyGetContentConsentFormChecksum];
                    if (!string.IsNullOrWhiteSpace(checksum))
                    {
                        break;
                    }

                    return new CheckContentConsentFormResult
                    {
                        Status = CheckContentConsentFormStatus.InvalidResponse
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new CheckContentConsentFormResult
                    {
                        Status = CheckContentConsentFormStatus.NetworkError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new CheckContentConsentFormResult
                    {
                        Status = CheckContentConsentFormStatus.ServerError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new CheckContentConsentFormResult
                    {
                        Status = CheckContentConsentFormStatus.ServerNotAvailable
                    };
                }

                Logger.GetInstance(typeof(ContentConsentManager)).Error($"Unknown response, code: {(int)response.HttpStatus}, content: {response.Content ?? string.Empty}", "CheckContentConsentFormFromUri");
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            if (string.IsNullOrWhiteSpace(checksum))
            {
                return new CheckContentConsentFormResult
                {
                    Status = CheckContentConsentFormStatus.Unknown
                };
            }

            return new CheckContentConsentFormResult
            {
                Status = CheckContentConsentFormStatus.Ok,
                Checksum = checksum
            };
        }

        /// <summary>
        /// Resolves the base URI in three steps. First comes the
        /// BraribexTellemexPlatformStoreContentConsentBaseUri config value, whose default is the
        /// country settings' base for the consent service. If that is blank, the built-in
        /// FeatureFactory value is used. Null country settings only remove the middle source.
        /// </summary>
        private static Uri DoGetCheckContentConsentFormUriWith(CountrySettingManager.CountrySettings countrySettings)
        {
            string baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreContentConsentBaseUri", countrySettings?.GetServiceBaseUri(ResponseJsonKeyGetContentConsentFormConsent)?.ToString());
            if (string.IsNullOrWhiteSpace(baseUri))
            {
                baseUri = FeatureFactory.Internal.StoreContentConsentBaseUri;
            }

            // TrimEnd removes trailing slashes, so a base that ends in a slash, joined with a path
            // that starts with one, gets a single slash between them.
            return new Uri(baseUri.TrimEnd('/') + CheckContentConsentFormUriPathTemplate);
        }

        /// <summary>
        /// Decodes the cached form for one service URI. Integrity failures and top-level parse
        /// failures return Unknown with no checksum. Damage inside a category, title, content or
        /// permission only skips that piece, so a partly damaged cache can still come back Ok.
        /// </summary>
        private static GetContentConsentFormResult DoGetContentConsentFormFromPreferences(Preferences preferences, Uri uri)
        {
            var result = new GetContentConsentFormResult
            {
                Status = GetContentConsentFormStatus.Unknown
            };

            // Uses the same key derivation as the writer: SHA-1 hex of "form_" followed by the URI
            // text. A different resolved base URI therefore gets a separate entry.
            string key = GetChecksumKey(new[] { "form", uri.ToString() });
            string data = preferences.ParseString(key + KeySuffixData);
            string checksum = preferences.ParseString(key + KeySuffixChecksum);
            string actualChecksum = GetDataChecksum(data);
            // Any mismatch returns Unknown, including a missing stored checksum. Because
            // GetDataChecksum mixes in the machine id, an entry written under a different machine
            // id fails here too.
            if (!actualChecksum.Equals(checksum))
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error($"Data {key} is corrupted. Expected: {checksum}, actual: {actualChecksum}", "DoGetContentConsentFormFromPreferences");
                return result;
            }

            var jsonObject = JsonFactory.GetInstance().GetJsonObject(data);
            if (jsonObject == null)
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error($"Can not parse cache of content consent form from: {data}", "DoGetContentConsentFormFromPreferences");
                return result;
            }

            // This is the server checksum stored inside the JSON, not the _ckm value. A blank one
            // makes the whole entry unusable.
            string categoriesChecksum = jsonObject.ParseString(LocalJsonKeyGetContentConsentFormChecksum);
            if (string.IsNullOrWhiteSpace(categoriesChecksum))
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error($"Can not parse cache of content consent form checksum from: {data}", "DoGetContentConsentFormFromPreferences");
                return result;
            }

            var jsonArrayCategories = jsonObject.ParseJsonArray(LocalJsonKeyGetContentConsentFormCategories);
            if (jsonArrayCategories == null)
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error($"Can not parse cache of content consent form categories from: {data}", "DoGetContentConsentFormFromPreferences");
                return result;
            }

            var categoryList = new List<Category>();
            for (int iCategory = 0; iCategory < jsonArrayCategories.Size(); iCategory++)
            {
                // Created before validation, but added to the list only when the category passes
                // every array check below.
                var category = new Category();
                var jsonCategory = jsonArrayCategories.ParseJsonObject(iCategory);
                if (jsonCategory == null)
                {
                    Logger.GetInstance(typeof(DefaultContentConsentManager)).Error($"Can not parse cache of content consent form category from: {data}", "DoGetContentConsentFormFromPreferences");
                    continue;
                }

                string categoryId = jsonCategory.ParseString(LocalJsonKeyGetContentConsentFormCategoryId);
                if (string.IsNullOrWhiteSpace(categoryId))
                {
                    Logger.GetInstance(typeof(DefaultContentConsentManager)).Error($"Can not parse cache of content consent form category ID from: {data}", "DoGetContentConsentFormFromPreferences");
                    continue;
                }

                category.Id = categoryId;
                // A missing tt, ct or pms array drops the whole category through continue, even
                // after earlier parts were read.
                var jsonArrayTitle = jsonCategory.ParseJsonArray(LocalJsonKeyGetContentConsentFormTitle);
                if (jsonArrayTitle == null)
                {
                    Logger.GetInstance(typeof(DefaultContentConsentManager)).Error($"Can not parse cache of content consent form titles from: {data}", "DoGetContentConsentFormFromPreferences");
                    continue;
                }
                for (int iTitle = 0; iTitle < jsonArrayTitle.Size(); iTitle++)
                {
                    var jsonTitle = jsonArrayTitle.ParseJsonObject(iTitle);
                    if (jsonTitle == null)
                    {
                        Logger.GetInstance(typeof(DefaultContentConsentManager)).Error($"Can not parse cache of content consent form title from: {data}", "DoGetContentConsentFormFromPreferences");
                        continue;
                    }

                    string locale = jsonTitle.ParseString(LocalJsonKeyGetContentConsentFormLocale);
                    if (string.IsNullOrWhiteSpace(locale))
                    {
                        continue;
                    }
                    // Titles and content accept empty strings and skip only nulls, while
                    // descriptions below need non-blank text; this matches what the writer stores.
                    string title = jsonTitle.ParseString(LocalJsonKeyGetContentConsentFormString);
                    if (title == null)
                    {
                        continue;
                    }
                    category.Title[locale] = title;
                }

                var jsonArrayContent = jsonCategory.ParseJsonArray(LocalJsonKeyGetContentConsentFormContent);
                if (jsonArrayContent == null)
                {
                    Logger.GetInstance(typeof(DefaultContentConsentManager)).Error($"Can not parse cache of content consent form contents from: {data}", "DoGetContentConsentFormFromPreferences");
                    continue;
                }
                for (int iContent = 0; iContent < jsonArrayContent.Size(); iContent++)
                {
                    var jsonContent = jsonArrayContent.ParseJsonObject(iContent);
                    if (jsonContent == null)
                    {
                        Logger.GetInstance(typeof(DefaultContentConsentManager)).Error($"Can not parse cache of content consent form content from: {data}", "DoGetContentConsentFormFromPreferences");
                        continue;
                    }

                    string locale = jsonContent.ParseString(LocalJsonKeyGetContentConsentFormLocale);
                    if (string.IsNullOrWhiteSpace(locale))
                    {
                        continue;
                    }
                    string content = jsonContent.ParseString(LocalJsonKeyGetContentConsentFormString);
                    if (content == null)
                    {
                        continue;
                    }
                    category.Content[locale] = content;
                }

                var jsonArrayPermissions = jsonCategory.ParseJsonArray(LocalJsonKeyGetContentConsentFormPermissions);
                if (jsonArrayPermissions == null)
                {
                    Logger.GetInstance(typeof(DefaultContentConsentManager)).Error($"Can not parse cache of content consent form permissions from: {data}", "DoGetContentConsentFormFromPreferences");
                    continue;
                }
                
                for (int iPermission = 0; iPermission < jsonArrayPermissions.Size(); iPermission++)
                {
                    var permission = new Permission();
                    var jsonPermission = jsonArrayPermissions.ParseJsonObject(iPermission);
                    if (jsonPermission == null)
                    {
                        Logger.GetInstance(typeof(DefaultContentConsentManager)).Error($"Can not parse cache of content consent form permission from: {data}", "DoGetContentConsentFormFromPreferences");
                        continue;
                    }

                    string permissionId = jsonPermission.ParseString(LocalJsonKeyGetContentConsentFormPermissionId);
                    if (string.IsNullOrWhiteSpace(permissionId))
                    {
                        continue;
                    }
                    permission.Id = permissionId;

                    // rqd defaults to true when absent, so an entry without it reads as a required
                    // permission.
                    bool required = jsonPermission.ParseBool(LocalJsonKeyGetContentConsentFormRequired, true);
                    permission.Required = required;

                    // A missing description array drops only this permission, not its category.
                    var jsonArrayDescription = jsonPermission.ParseJsonArray(LocalJsonKeyGetContentConsentFormDescription);
                    if (jsonArrayDescription == null)
                    {
                        Logger.GetInstance(typeof(DefaultContentConsentManager)).Error($"Can not parse cache of content consent form consent descriptions from: {data}", "DoGetContentConsentFormFromPreferences");
                        continue;
                    }
                    for (int iDescription = 0; iDescription < jsonArrayDescription.Size(); iDescription++)
                    {
                        var jsonDescription = jsonArrayDescription.ParseJsonObject(iDescription);
                        if (jsonDescription == null)
                        {
                            Logger.GetInstance(typeof(DefaultContentConsentManager)).Error($"Can not parse cache of content consent form description from: {data}", "DoGetContentConsentFormFromPreferences");
                            continue;
                        }

                        string locale = jsonDescription.ParseString(LocalJsonKeyGetContentConsentFormLocale);
                        if (string.IsNullOrWhiteSpace(locale))
                        {
                            continue;
                        }
                        string description = jsonDescription.ParseString(LocalJsonKeyGetContentConsentFormString);
                        if (string.IsNullOrWhiteSpace(description))
                        {
                            continue;
                        }
                        permission.Description[locale] = description;
                    }

                    category.PermissionList.Add(permission);
                }

                categoryList.Add(category);
            }

            result.Status = GetContentConsentFormStatus.Ok;
            result.Checksum = categoriesChecksum;
            result.CategoryList = categoryList;
            return result;
        }

        /// <summary>
        /// Decodes the cached title for one app and URI. It returns Unknown when the integrity
        /// check fails, the JSON does not parse, lut is missing or tt is missing. Otherwise it
        /// returns Ok with whatever locale entries were readable.
        /// </summary>
        private static GetContentTitleResult DoGetContentTitleFromPreferences(Preferences preferences, Uri uri, string appId)
        {
            var result = new GetContentTitleResult
            {
                Status = GetContentTitleStatus.Unknown
            };

            // The key parts are Title, the app id and the URI, joined with underscores before
            // hashing, so each app gets its own entry.
            string key = GetChecksumKey(new[] { "Title", appId, uri.ToString() });
            string data = preferences.ParseString(key + KeySuffixData);
            string checksum = preferences.ParseString(key + KeySuffixChecksum);
            string actualChecksum = GetDataChecksum(data);
            if (!actualChecksum.Equals(checksum))
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error($"Data {key} is corrupted. Expected: {checksum}, actual: {actualChecksum}", "DoGetContentTitleFromPreferences");
                return result;
            }

            var jsonObject = JsonFactory.GetInstance().GetJsonObject(data);
            if (jsonObject == null)
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error($"Can not parse cache of content title from: {data}", "DoGetContentTitleFromPreferences");
                return result;
            }

            // -1 marks a missing timestamp. The freshness test in OnGetContentTitle needs this
            // value, so its absence is treated as no cache.
            long lastUpdateTime = jsonObject.ParseLong(LocalJsonKeyGetContentTitleLastUpdateTime, -1);
            if (lastUpdateTime == -1)
            {
                return result;
            }

            var jsonArrayTitle = jsonObject.ParseJsonArray(LocalJsonKeyGetContentTitleTitle);
            if (jsonArrayTitle == null)
            {
                return result;
            }
            for (int iTitle = 0; iTitle < jsonArrayTitle.Size(); iTitle++)
            {
                var jsonTitle = jsonArrayTitle.ParseJsonObject(iTitle);
                if (jsonTitle == null)
                {
                    continue;
                }

                string locale = jsonTitle.ParseString(LocalJsonKeyGetContentTitleLocale);
                if (string.IsNullOrWhiteSpace(locale))
                {
                    continue;
                }
                string title = jsonTitle.ParseString(LocalJsonKeyGetContentTitleString);
                if (string.IsNullOrWhiteSpace(title))
                {
                    continue;
                }
                result.Title[locale] = title;
            }

            // Ok is set even when no titles survived, so an empty title map can still be a cache
            // hit.
            result.Status = GetContentTitleStatus.Ok;
            result.LastUpdateTimeInMilli = lastUpdateTime;
            return result;
        }

        /// <summary>
        /// Uses the same base URI resolution as the other builders. appId is inserted raw. appKey
        /// has "/" replaced by %2F and "+" by %2B, so it cannot split into extra path segments. The
        /// permission ids are joined with commas and not escaped: ids a and b give c=a,b, an empty
        /// list gives c=, and a null appKey or list throws.
        /// </summary>
        private static Uri DoGetGetContentConsentAnswerListUriWith(CountrySettingManager.CountrySettings countrySettings, string appId, string appKey, List<string> permissionIdList)
        {
            string baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreContentConsentBaseUri", countrySettings?.GetServiceBaseUri(ResponseJsonKeyGetContentConsentFormConsent)?.ToString());
            if (string.IsNullOrWhiteSpace(baseUri))
            {
                baseUri = FeatureFactory.Internal.StoreContentConsentBaseUri;
            }

            string path = string.Format(GetContentConsentAnswerListTemplate, appId, appKey.Replace("/", "%2F").Replace("+", "%2B"), string.Join(",", permissionIdList));
            return new Uri(baseUri.TrimEnd('/') + path);
        }

        /// <summary>
        /// Builds the form fetch URI; it equals the check URI because both templates hold the same
        /// path.
        /// </summary>
        private static Uri DoGetGetContentConsentFormUriWith(CountrySettingManager.CountrySettings countrySettings)
        {
            string baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreContentConsentBaseUri", countrySettings?.GetServiceBaseUri(ResponseJsonKeyGetContentConsentFormConsent)?.ToString());
            if (string.IsNullOrWhiteSpace(baseUri))
            {
                baseUri = FeatureFactory.Internal.StoreContentConsentBaseUri;
            }

            return new Uri(baseUri.TrimEnd('/') + GetContentConsentFormUriPathTemplate);
        }

        /// <summary>
        /// The title URI puts the app id and the escaped app key into path segments, with the same
        /// escaping as the answer-list URI; a null appKey throws at Replace.
        /// </summary>
        private static Uri DoGetGetContentTitleUriWith(CountrySettingManager.CountrySettings countrySettings, string appId, string appKey)
        {
            string baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreContentConsentBaseUri", countrySettings?.GetServiceBaseUri(ResponseJsonKeyGetContentConsentFormConsent)?.ToString());
            if (string.IsNullOrWhiteSpace(baseUri))
            {
                baseUri = FeatureFactory.Internal.StoreContentConsentBaseUri;
            }

            return new Uri(baseUri.TrimEnd('/') + string.Format(GetContentTitleUriPathTemplate, appId, appKey.Replace("/", "%2F").Replace("+", "%2B")));
        }

        /// <summary>
        /// Answer posting uses a fixed path, since the app identity goes in the POST body.
        /// </summary>
        private static Uri DoGetSetContentConsentAnswerListUriWith(CountrySettingManager.CountrySettings countrySettings)
        {
            string baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreContentConsentBaseUri", countrySettings?.GetServiceBaseUri(ResponseJsonKeyGetContentConsentFormConsent)?.ToString());
            if (string.IsNullOrWhiteSpace(baseUri))
            {
                baseUri = FeatureFactory.Internal.StoreContentConsentBaseUri;
            }

            return new Uri(baseUri.TrimEnd('/') + SetContentConsentAnswerListTemplate);
        }

        /// <summary>
        /// Writes the form cache only for an Ok result that has a category list and a non-blank
        /// checksum. Otherwise it returns the preferences untouched, and the caller still commits.
        /// This is what guarantees that any cached form has the checksum the reader requires.
        /// </summary>
        private static Preferences DoSetContentConsentFormToPreferences(Preferences preferences, GetContentConsentFormResult data, Uri uri)
        {
            if (data == null || uri == null)
            {
                return preferences;
            }

            if (data.Status != GetContentConsentFormStatus.Ok || data.CategoryList == null || string.IsNullOrWhiteSpace(data.Checksum))
            {
                return preferences;
            }
            
            string checksum = data.Checksum;
            var categoryJsonArray = JsonFactory.GetInstance().CreateJsonArray();
            foreach (var category in data.CategoryList)
            {
                // Categories with a blank id or a null permission list are left out, and
                // permissions with a blank id are skipped; the reader would drop a blank id
                // anyway.
                string categoryId = category.Id;
                if (string.IsNullOrWhiteSpace(categoryId))
                {
                    continue;
                }

                var permissionList = category.PermissionList;
                if (permissionList == null)
                {
                    continue;
                }

                var jsonArrayTitle = JsonFactory.GetInstance().CreateJsonArray();
                // Only null titles are filtered, so empty-string titles are written and later read
                // back unchanged.
                foreach (var locale in category.Title.Keys())
                {
                    if (string.IsNullOrWhiteSpace(locale))
                    {
                        continue;
                    }
                    string title = category.Title.Get(locale);
                    if (title == null)
                    {
                        continue;
                    }
                    jsonArrayTitle.Append(JsonFactory.GetInstance().CreateJsonObject().Put(LocalJsonKeyGetContentConsentFormLocale, locale).Put(LocalJsonKeyGetContentConsentFormString, title));
                }

                var jsonArrayContent = JsonFactory.GetInstance().CreateJsonArray();
                foreach (var locale in category.Content.Keys())
                {
                    if (string.IsNullOrWhiteSpace(locale))
                    {
                        continue;
                    }
                    string content = category.Content.Get(locale);
                    if (content == null)
                    {
                        continue;
                    }
                    jsonArrayContent.Append(JsonFactory.GetInstance().CreateJsonObject().Put(LocalJsonKeyGetContentConsentFormLocale, locale).Put(LocalJsonKeyGetContentConsentFormString, content));
                }

                var jsonArrayPermission = JsonFactory.GetInstance().CreateJsonArray();
                foreach (var permission in permissionList)
                {
                    string permissionId = permission.Id;
                    if (string.IsNullOrWhiteSpace(permissionId))
                    {
                        continue;
                    }
                    bool required = permission.Required;

                    var jsonArrayDescription = JsonFactory.GetInstance().CreateJsonArray();
                    foreach (var locale in permission.Description.Keys())
                    {
                        if (string.IsNullOrWhiteSpace(locale))
                        {
                            continue;
                        }
                        string description = permission.Description.Get(locale);
                        // Blank descriptions are dropped here, as the reader drops them too.
                        if (string.IsNullOrWhiteSpace(description))
                        {
                            continue;
                        }
                        jsonArrayDescription.Append(JsonFactory.GetInstance().CreateJsonObject().Put(LocalJsonKeyGetContentConsentFormLocale, locale).Put(LocalJsonKeyGetContentConsentFormString, description));
                    }

                    // Required is always written, so the reader's default of true only matters for
                    // entries without rqd.
                    jsonArrayPermission.Append(JsonFactory.GetInstance().CreateJsonObject().Put(LocalJsonKeyGetContentConsentFormPermissionId, permissionId).Put(LocalJsonKeyGetContentConsentFormRequired, required).Put(LocalJsonKeyGetContentConsentFormDescription, jsonArrayDescription));
                }
                categoryJsonArray.Append(JsonFactory.GetInstance().CreateJsonObject().Put(LocalJsonKeyGetContentConsentFormCategoryId, categoryId).Put(LocalJsonKeyGetContentConsentFormTitle, jsonArrayTitle).Put(LocalJsonKeyGetContentConsentFormContent, jsonArrayContent).Put(LocalJsonKeyGetContentConsentFormPermissions, jsonArrayPermission));
            }

            // The server checksum ("ckm") is stored inside the data so a cache hit can return it.
            // The outer "_ckm" entry is the locale tamper check, which is a different value.
            string json = JsonFactory.GetInstance().CreateJsonObject().Put(LocalJsonKeyGetContentConsentFormChecksum, checksum).Put(LocalJsonKeyGetContentConsentFormCategories, categoryJsonArray).ToString();
            // Puts the data and its checksum in one chain; neither reaches storage until the
            // caller commits.
            string key = GetChecksumKey(new[] { "form", uri.ToString() });
            preferences.Put(key + KeySuffixData, json).Put(key + KeySuffixChecksum, GetDataChecksum(json));
            return preferences;
        }

        /// <summary>
        /// Writes the title cache for Ok results with a non-blank appId only, and leaves out blank
        /// locales or titles. lut stores LastUpdateTimeInMilli as given, which the title parser set
        /// to its parse time.
        /// </summary>
        private static Preferences DoSetContentTitleToPreferences(Preferences preferences, GetContentTitleResult data, Uri uri, string appId)
        {
            if (data == null || uri == null || string.IsNullOrWhiteSpace(appId))
            {
                return preferences;
            }

            if (data.Status != GetContentTitleStatus.Ok)
            {
                return preferences;
            }

            long lastUpdateTime = data.LastUpdateTimeInMilli;
            var jsonArrayTitle = JsonFactory.GetInstance().CreateJsonArray();
            foreach (var locale in data.Title.Keys())
            {
                if (string.IsNullOrWhiteSpace(locale))
                {
                    continue;
                }
                string content = data.Title.Get(locale);
                if (string.IsNullOrWhiteSpace(content))
                {
                    continue;
                }
                jsonArrayTitle.Append(JsonFactory.GetInstance().CreateJsonObject().Put(LocalJsonKeyGetContentTitleLocale, locale).Put(LocalJsonKeyGetContentTitleString, content));
            }

            string json = JsonFactory.GetInstance().CreateJsonObject().Put(LocalJsonKeyGetContentTitleLastUpdateTime, lastUpdateTime).Put(LocalJsonKeyGetContentTitleTitle, jsonArrayTitle).ToString();
            // Must match the key built in DoGetContentTitleFromPreferences, or saved titles are
            // never found.
            string key = GetChecksumKey(new[] { "Title", appId, uri.ToString() });
            preferences.Put(key + KeySuffixData, json).Put(key + KeySuffixChecksum, GetDataChecksum(json));
            return preferences;
        }

        /// <summary>
        /// Blocking twins of the async URI helpers start here; they read country settings with
        /// GetCountrySettings.
        /// </summary>
        private static Uri GetCheckContentConsentFormUriWith(AccountProxy accountProxy)
        {
            return DoGetCheckContentConsentFormUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings());
        }

        /// <summary>
        /// Turns the key parts into a fixed-length preference key: the parts are joined with
        /// underscores and hashed to SHA-1 hex, so long URIs are never stored as keys.
        /// </summary>
        private static string GetChecksumKey(IEnumerable<string> data)
        {
            return Sha1.GetInstance().GenerateInHex(string.Join("_", data));
        }

        /// <summary>
        /// Blocking load of the content_consent store, then the shared form decoder.
        /// </summary>
        private static GetContentConsentFormResult GetContentConsentFormFromPreferences(Uri uri)
        {
            return DoGetContentConsentFormFromPreferences(PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(ContentConsentLabel), uri);
        }

        /// <summary>
        /// Reads the configured number of extra attempts, and falls back to the FeatureFactory
        /// default when the value is negative or more than ten times that default. With a default
        /// of 3, a value of 20 is kept and 31 becomes 3. With a default of 0, any positive value
        /// falls back to 0.
        /// </summary>
        private static int GetConnectionRetryCount()
        {
            int defaultValue = FeatureFactory.Internal.StoreContentConsentConnectionRetryCount;
            int retryCount = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreContentConsentConnectionRetryCount", defaultValue);
            if (retryCount < 0 || retryCount > defaultValue * 10)
            {
                retryCount = defaultValue;
            }
            return retryCount;
        }

        /// <summary>
        /// Same clamp with a factor of 1000: with a default of 2 seconds, anything above 2000 or
        /// below 0 becomes 2.
        /// </summary>
        private static int GetConnectionRetryIntervalInSec()
        {
            int defaultValue = FeatureFactory.Internal.StoreContentConsentConnectionRetryIntervalInSec;
            int retryIntervalInSec = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreContentConsentConnectionRetryIntervalInSec", defaultValue);
            if (retryIntervalInSec < 0 || retryIntervalInSec > defaultValue * 1000)
            {
                retryIntervalInSec = defaultValue;
            }
            return retryIntervalInSec;
        }

        /// <summary>
        /// Blocking twin of GetContentConsentAnswerListFromUriAsync, with the same token, retry and
        /// status rules.
        /// </summary>
        private static GetContentConsentAnswerListResult GetContentConsentAnswerListFromUri(AccountProxy accountProxy, Uri uri)
        {
            int retryCount = GetConnectionRetryCount();
            int retryIntervalInSec = GetConnectionRetryIntervalInSec();

            string json = string.Empty;
            for (int i = retryCount; i >= 0; i--)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var request = accountProxy.GetServiceRequest(uri);
                if (request == null)
                {
                    return new GetContentConsentAnswerListResult
                    {
                        Status = GetContentConsentAnswerListStatus.InvalidUri
                    };
                }

                var response = request.SetAccept("application/json").Process();
                if (response.HttpStatus == HttpStatusCode.BadRequest)
                {
                    return new GetContentConsentAnswerListResult
                    {
                        Status = GetContentConsentAnswerListStatus.InvalidPermissionId
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.InsufficientPermission)
                {
                    return new GetContentConsentAnswerListResult
                    {
                        Status = GetContentConsentAnswerListStatus.InvalidAppIdOrKey
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    json = response.Content;
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        break;
                    }
                }
                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetContentConsentAnswerListResult
                    {
                        Status = GetContentConsentAnswerListStatus.NetworkError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetContentConsentAnswerListResult
                    {
                        Status = GetContentConsentAnswerListStatus.ServerError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetContentConsentAnswerListResult
                    {
                        Status = GetContentConsentAnswerListStatus.ServerNotAvailable
                    };
                }

                json = response.Content;
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            return ParseGetContentConsentAnswerListResultFrom(json);
        }

        /// <summary>
        /// Blocking twin of GetContentConsentFormFromUriAsync; unknown statuses again keep the body
        /// and leave the checksum empty.
        /// </summary>
        private static GetContentConsentFormResult GetContentConsentFormFromUri(Uri uri)
        {
            int retryCount = GetConnectionRetryCount();
            int retryIntervalInSec = GetConnectionRetryIntervalInSec();

            string content = string.Empty;
            string checksum = string.Empty;
            for (int i = retryCount; i >= 0; i--)
            {
                var request = new ServiceRequest(uri);
                if (request == null)
                {
                    return new GetContentConsentFormResult
                    {
                        Status = GetContentConsentFormStatus.InvalidUri
                    };
                }

                var response = request.SetAccept("application/json").Process();
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    if (!response.Headers.ContainsKey(ResponseHeaderKeyGetContentConsentFormChecksum))
                    {
                        return new GetContentConsentFormResult
                        {
                            Status = GetContentConsentFormStatus.InvalidResponse
                        };
                    }

                    checksum = response.Headers[ResponseHeaderKeyGetContentConsentFormChecksum];
                    if (string.IsNullOrWhiteSpace(checksum))
                    {
                        return new GetContentConsentFormResult
                        {
                            Status = GetContentConsentFormStatus.InvalidResponse
                        };
                    }

                    content = response.Content;
                    break;
                }
                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetContentConsentFormResult
                    {
                        Status = GetContentConsentFormStatus.NetworkError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetContentConsentFormResult
                    {
                        Status = GetContentConsentFormStatus.ServerError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetContentConsentFormResult
                    {
                        Status = GetContentConsentFormStatus.ServerNotAvailable
                    };
                }

                content = response.Content;
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            return ParseGetContentConsentFormResultFrom(content, checksum);
        }

        /// <summary>
        /// Blocking load and decode of the cached title for this app and URI.
        /// </summary>
        private static GetContentTitleResult GetContentTitleFromPreferences(Uri uri, string appId)
        {
            return DoGetContentTitleFromPreferences(PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(ContentConsentLabel), uri, appId);
        }

        /// <summary>
        /// Blocking twin of GetContentTitleFromUriAsync; the 204 draft case is still tested first.
        /// </summary>
        private static GetContentTitleResult GetContentTitleFromUri(AccountProxy accountProxy, Uri uri)
        {
            int retryCount = GetConnectionRetryCount();
            int retryIntervalInSec = GetConnectionRetryIntervalInSec();

            string json = string.Empty;
            for (int i = retryCount; i >= 0; i--)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var request = accountProxy.GetServiceRequest(uri);
                if (request == null)
                {
                    return new GetContentTitleResult
                    {
                        Status = GetContentTitleStatus.InvalidUri
                    };
                }

                var response = request.SetAccept("application/json").Process();
                if (response.HttpStatus == HttpStatusCode.NoContent)
                {
                    return new GetContentTitleResult
                    {
                        Status = GetContentTitleStatus.DraftContentCurrently
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.InsufficientPermission)
                {
                    return new GetContentTitleResult
                    {
                        Status = GetContentTitleStatus.InvalidAppIdOrKey
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    json = response.Content;
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        break;
                    }
                }
                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetContentTitleResult
                    {
                        Status = GetContentTitleStatus.NetworkError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetContentTitleResult
                    {
                        Status = GetContentTitleStatus.ServerError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetContentTitleResult
                    {
                        Status = GetContentTitleStatus.ServerNotAvailable
                    };
                }

                json = response.Content;
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            return ParseGetContentTitleResultFrom(json);
        }

        /// <summary>
        /// SHA-1 hex of the machine id, an underscore and the data. Null data still hashes, as the
        /// machine id plus an underscore, so a missing entry is compared against a real digest
        /// instead of throwing.
        /// </summary>
        private static string GetDataChecksum(string data)
        {
            return Sha1.GetInstance().GenerateInHex(Braribex.Vita.Core.Runtime.Platform.GetMachineId() + "_" + data);
        }

        private static Uri GetGetContentConsentAnswerListUriWith(AccountProxy accountProxy, string appId, string appKey, List<string> permissionIdList)
        {
            return DoGetGetContentConsentAnswerListUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings(), appId, appKey, permissionIdList);
        }

        private static Uri GetGetContentConsentFormUriWith(AccountProxy accountProxy)
        {
            return DoGetGetContentConsentFormUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings());
        }

        private static Uri GetGetContentTitleUriWith(AccountProxy accountProxy, string appId, string appKey)
        {
            return DoGetGetContentTitleUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings(), appId, appKey);
        }

        private static Uri GetSetContentConsentAnswerListUriWith(AccountProxy accountProxy)
        {
            return DoGetSetContentConsentAnswerListUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings());
        }

        /// <summary>
        /// Cache lifetime for titles, read from config with the FeatureFactory default and no range
        /// check. As an int it tops out near 24.8 days, and a zero or negative value makes every
        /// cached title stale.
        /// </summary>
        private static int GetValidTimeInMilli()
        {
            return Config.GetInstance().GetInt("BraribexTellemexPlatformStoreContentConsentValidTimeInMilli", FeatureFactory.Internal.StoreContentConsentValidTimeInMilli);
        }

        /// <summary>
        /// Blocking answer-list fetch; as in the async path, nothing is cached.
        /// </summary>
        protected override GetContentConsentAnswerListResult OnGetContentConsentAnswerList(string appId, string appKey, List<string> permissionIdList)
        {
            var uri = GetGetContentConsentAnswerListUriWith(_accountProxy, appId, appKey, permissionIdList);
            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Invalid GetContentConsentAnswerList service URI.", "OnGetContentConsentAnswerList");
                return new GetContentConsentAnswerListResult
                {
                    Status = GetContentConsentAnswerListStatus.InvalidUri
                };
            }

            return GetContentConsentAnswerListFromUri(_accountProxy, uri);
        }

        /// <summary>
        /// Blocking twin of OnGetContentConsentFormAsync with the same cache rules: under PrefOnly
        /// a checksum-bearing cache wins, and otherwise the form is fetched and saved.
        /// </summary>
        protected override GetContentConsentFormResult OnGetContentConsentForm(ServiceManagerFactory.SyncType syncType)
        {
            var serviceUri = GetGetContentConsentFormUriWith(_accountProxy);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Invalid GetContentConsentForm service URI.", "OnGetContentConsentForm");
                return new GetContentConsentFormResult
                {
                    Status = GetContentConsentFormStatus.InvalidUri
                };
            }

            var result = GetContentConsentFormFromPreferences(serviceUri);
            if (syncType == ServiceManagerFactory.SyncType.PrefOnly && !string.IsNullOrWhiteSpace(result.Checksum))
            {
                return result;
            }

            // Only an Ok fetch replaces the cache; any other status goes back to the caller
            // unchanged.
            result = GetContentConsentFormFromUri(serviceUri);
            if (result.Status != GetContentConsentFormStatus.Ok)
            {
                return result;
            }

            if (!SetContentConsentFormToPreferences(result, serviceUri))
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Can not save content consent form", "OnGetContentConsentForm");
            }

            return result;
        }

        /// <summary>
        /// Blocking twin of OnGetContentTitleAsync with the same freshness window.
        /// </summary>
        protected override GetContentTitleResult OnGetContentTitle(ServiceManagerFactory.SyncType syncType, string appId, string appKey)
        {
            var serviceUri = GetGetContentTitleUriWith(_accountProxy, appId, appKey);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Invalid get GetContentTitle service URI", "OnGetContentTitle");
                return new GetContentTitleResult
                {
                    Status = GetContentTitleStatus.InvalidUri
                };
            }

            var result = GetContentTitleFromPreferences(serviceUri, appId);
            long nowTimeInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);
            if (syncType == ServiceManagerFactory.SyncType.PrefOnly && result.Status == GetContentTitleStatus.Ok && result.LastUpdateTimeInMilli < nowTimeInMilli && nowTimeInMilli < result.LastUpdateTimeInMilli + GetValidTimeInMilli())
            {
                return result;
            }

            result = GetContentTitleFromUri(_accountProxy, serviceUri);
            if (result.Status != GetContentTitleStatus.Ok)
            {
                return result;
            }

            if (!SetContentTitleToPreferences(result, serviceUri, appId))
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Can not save content title", "OnGetContentTitle");
            }

            return result;
        }

        /// <summary>
        /// Blocking HEAD check; no cache is read or written.
        /// </summary>
        protected override CheckContentConsentFormResult OnCheckContentConsentForm()
        {
            var serviceUri = GetCheckContentConsentFormUriWith(_accountProxy);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Invalid GetContentConsentForm service URI.", "OnCheckContentConsentForm");
                return new CheckContentConsentFormResult
                {
                    Status = CheckContentConsentFormStatus.InvalidUri
                };
            }

            return CheckContentConsentFormFromUri(serviceUri);
        }

        /// <summary>
        /// Changes the shared proxy in place and returns this for chaining; every later call on
        /// this instance uses the new account.
        /// </summary>
        protected override ContentConsentManager OnSetAccount(Account account)
        {
            _accountProxy.SetAccount(account);
            return this;
        }

        /// <summary>
        /// Sets a fallback id and token on the proxy; how they rank against an account set by the
        /// other overload is decided inside AccountProxy.
        /// </summary>
        protected override ContentConsentManager OnSetAccount(string accountId, string accountToken)
        {
            _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
            return this;
        }

        /// <summary>
        /// Blocking answer post; as in the async path, the local caches are not involved.
        /// </summary>
        protected override SetContentConsentAnswerListResult OnSetContentConsentAnswerList(string appId, string appKey, List<Answer> answerList)
        {
            var uri = GetSetContentConsentAnswerListUriWith(_accountProxy);
            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Invalid SetContentConsentAnswerList service URI.", "OnSetContentConsentAnswerList");
                return new SetContentConsentAnswerListResult
                {
                    Status = SetContentConsentAnswerListStatus.InvalidUri
                };
            }

            return SetContentConsentAnswerListFromUri(_accountProxy, uri, appId, appKey, answerList);
        }

        /// <summary>
        /// Turns the service JSON into categories. A missing groups array, a non-object group or
        /// element, a blank group id or a missing elements array aborts the whole parse with
        /// InvalidResponse. Elements with a blank id or consent key are logged and skipped. Ok is
        /// returned even for an empty groups array, together with the checksum passed in.
        /// </summary>
        private static GetContentConsentFormResult ParseGetContentConsentFormResultFrom(string content, string checksum)
        {
            var result = new GetContentConsentFormResult
            {
                Status = GetContentConsentFormStatus.InvalidResponse
            };
            var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
            if (jsonObject == null)
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Can not parse content consent form result: " + content, "ParseGetContentConsentFormResultFrom");
                return result;
            }

            var jsonArrayGroups = jsonObject.ParseJsonArray(ResponseJsonKeyGetContentConsentFormGroups);
            if (jsonArrayGroups == null)
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Can not parse content consent form categories: " + content, "ParseGetContentConsentFormResultFrom");
                return result;
            }
            var categoryList = new List<Category>();
            for (int i = 0; i < jsonArrayGroups.Size(); i++)
            {
                var jsonGroup = jsonArrayGroups.ParseJsonObject(i);
                if (jsonGroup == null)
                {
                    Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Can not parse content consent form category: " + content, "ParseGetContentConsentFormResultFrom");
                    return result;
                }

                string categoryId = jsonGroup.ParseString(ResponseJsonKeyGetContentConsentFormGroupId);
                if (string.IsNullOrWhiteSpace(categoryId))
                {
                    Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Null or whitespace of category ID: " + content, "ParseGetContentConsentFormResultFrom");
                    return result;
                }

                var jsonArrayElements = jsonGroup.ParseJsonArray(ResponseJsonKeyGetContentConsentFormElements);
                if (jsonArrayElements == null)
                {
                    Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Can not parse content consent form elements: " + content, "ParseGetContentConsentFormResultFrom");
                    return result;
                }
                // Each element's consent key is kept in Description under consentKey; it names the
                // field in each translation that holds that element's text.
                var consentKeyPermissionList = new List<Permission>();
                for (int j = 0; j < jsonArrayElements.Size(); j++)
                {
                    var jsonElement = jsonArrayElements.ParseJsonObject(j);
                    if (jsonElement == null)
                    {
                        Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Can not parse content consent form element: " + content, "ParseGetContentConsentFormResultFrom");
                        return result;
                    }

                    string elementId = jsonElement.ParseString(ResponseJsonKeyGetContentConsentFormElementId);
                    if (string.IsNullOrWhiteSpace(elementId))
                    {
                        Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Null or whitespace of consent ID: " + content, "ParseGetContentConsentFormResultFrom");
                    }
                    else
                    {
                        // optional defaults to false, so an element without it becomes required.
                        bool optional = jsonElement.ParseBool(ResponseJsonKeyGetContentConsentFormOptional, false);
                        string consentKey = jsonElement.ParseString(ResponseJsonKeyGetContentConsentFormConsent);
                        if (string.IsNullOrWhiteSpace(consentKey))
                        {
                            Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Can not parse content consent form consent key: " + content, "ParseGetContentConsentFormResultFrom");
                        }
                        else
                        {
                            consentKeyPermissionList.Add(new Permission
                            {
                                Id = elementId,
                                Required = !optional,
                                Description =
                                {
                                    ["consentKey"] = consentKey
                                }
                            });
                        }
                    }
                }

                // A group without translations is logged and left out of the result instead of
                // failing the whole parse.
                var jsonArrayTranslations = jsonGroup.ParseJsonArray(ResponseJsonKeyGetContentConsentFormTranslations);
                if (jsonArrayTranslations == null)
                {
                    Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Can not parse content consent form translations: " + content, "ParseGetContentConsentFormResultFrom");
                }
                else
                {
                    // Built with placeholder strings passed to the MultilingualItem constructor.
                    var titleItem = new MultilingualItem<string>("[UNKNOWN TITLE]");
                    var contentItem = new MultilingualItem<string>("[UNKNOWN CONTENT]");
                    var permissionList = new List<Permission>();
                    for (int k = 0; k < jsonArrayTranslations.Size(); k++)
                    {
                        var jsonTranslation = jsonArrayTranslations.ParseJsonObject(k);
                        if (jsonTranslation == null)
                        {
                            Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Can not parse content consent form translation: " + content, "ParseGetContentConsentFormResultFrom");
                            continue;
                        }

                        string locale = jsonTranslation.ParseString(ResponseJsonKeyGetContentConsentFormLocale);
                        if (string.IsNullOrWhiteSpace(locale))
                        {
                            continue;
                        }
                        string translatedTitle = jsonTranslation.ParseString(ResponseJsonKeyGetContentConsentFormTitle);
                        if (translatedTitle == null)
                        {
                            continue;
                        }
                        // The title is stored before the content check, so a translation without
                        // content still adds its title but no content or descriptions.
                        titleItem[locale] = translatedTitle;
                        string translatedContent = jsonTranslation.ParseString(ResponseJsonKeyGetContentConsentFormContent);
                        if (translatedContent == null)
                        {
                            continue;
                        }
                        contentItem[locale] = translatedContent;

                        // Example: element e1 has consent k1 and optional true, and a translation
                        // has locale en, title T, content C and k1 D. This gives permission e1
                        // with Required false and Description en = D. A later fr translation with
                        // k1 = E adds fr to the same permission.
                        foreach (var permission in consentKeyPermissionList)
                        {
                            string permissionId = permission.Id;
                            string description = jsonTranslation.ParseString(permission.Description.Get("consentKey"));
                            if (string.IsNullOrWhiteSpace(description))
                            {
                                continue;
                            }
                            bool required = permission.Required;
                            // Permissions are merged by id across translations, and one whose
                            // consent key has no text in any translation never enters
                            // permissionList.
                            if (permissionList.Any((p) => p.Id == permissionId))
                            {
                                permissionList.First((p) => p.Id == permissionId).Description[locale] = description;
                            }
                            else
                            {
                                permissionList.Add(new Permission
                                {
                                    Id = permissionId,
                                    Description =
                                    {
                                        [locale] = description
                                    },
                                    Required = required
                                });
                            }
                        }
                    }

                    // The output uses permissionList rather than consentKeyPermissionList, so the
                    // consentKey entries never reach callers or the cache.
                    categoryList.Add(new Category
                    {
                        Id = categoryId,
                        Title = titleItem,
                        Content = contentItem,
                        PermissionList = permissionList
                    });
                }
            }

            result.Status = GetContentConsentFormStatus.Ok;
            result.Checksum = checksum;
            result.CategoryList = categoryList;
            return result;
        }

        /// <summary>
        /// Reads answers from the elements array. A non-object entry aborts with InvalidResponse.
        /// Entries with a blank capability, or with an answer that matches no AnswerStatus
        /// description, are skipped. An empty array yields Ok with no answers.
        /// </summary>
        private static GetContentConsentAnswerListResult ParseGetContentConsentAnswerListResultFrom(string content)
        {
            var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
            if (jsonObject == null)
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Can not parse content consent answer list result: " + content, "ParseGetContentConsentAnswerListResultFrom");
                return new GetContentConsentAnswerListResult
                {
                    Status = GetContentConsentAnswerListStatus.InvalidResponse
                };
            }

            var jsonArray = jsonObject.ParseJsonArray(ResponseJsonKeyGetContentConsentAnswerListElements);
            if (jsonArray == null)
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Can not parse content consent answer list: " + content, "ParseGetContentConsentAnswerListResultFrom");
                return new GetContentConsentAnswerListResult
                {
                    Status = GetContentConsentAnswerListStatus.InvalidResponse
                };
            }
            var result = new GetContentConsentAnswerListResult
            {
                Status = GetContentConsentAnswerListStatus.Unknown
            };
            for (int i = 0; i < jsonArray.Size(); i++)
            {
                var jsonAnswer = jsonArray.ParseJsonObject(i);
                if (jsonAnswer == null)
                {
                    Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Can not parse content consent answer: " + content, "ParseGetContentConsentAnswerListResultFrom");
                    return new GetContentConsentAnswerListResult
                    {
                        Status = GetContentConsentAnswerListStatus.InvalidResponse
                    };
                }

                string answerId = jsonAnswer.ParseString(ResponseJsonKeyGetContentConsentAnswerListId);
                if (string.IsNullOrWhiteSpace(answerId))
                {
                    continue;
                }
                string answerString = jsonAnswer.ParseString(ResponseJsonKeyGetContentConsentAnswerListAnswer);
                // The enum values are scanned once to test for a match and again to fetch it; if
                // two values shared a description, First takes the one that comes earlier in
                // GetEnumValues order.
                if (string.IsNullOrWhiteSpace(answerString) || !((IEnumerable<AnswerStatus>)typeof(AnswerStatus).GetEnumValues()).Any((AnswerStatus status) => status.GetDescription() == answerString))
                {
                    continue;
                }
                var answerStatus = ((IEnumerable<AnswerStatus>)typeof(AnswerStatus).GetEnumValues()).First((AnswerStatus status) => status.GetDescription() == answerString);
                result.AnswerList.Add(new Answer
                {
                    Id = answerId,
                    Status = answerStatus
                });
            }

            result.Status = GetContentConsentAnswerListStatus.Ok;
            return result;
        }

        /// <summary>
        /// Reads per-locale titles from the titles array. A non-object entry aborts with
        /// InvalidResponse, and entries with a blank locale or title are skipped.
        /// </summary>
        private static GetContentTitleResult ParseGetContentTitleResultFrom(string content)
        {
            var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
            if (jsonObject == null)
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Can not parse content title result: " + content, "ParseGetContentTitleResultFrom");
                return new GetContentTitleResult
                {
                    Status = GetContentTitleStatus.InvalidResponse
                };
            }

            var jsonArray = jsonObject.ParseJsonArray(ResponseJsonKeyGetContentTitleTitles);
            if (jsonArray == null)
            {
                Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Can not parse content titles: " + content, "ParseGetContentTitleResultFrom");
                return new GetContentTitleResult
                {
                    Status = GetContentTitleStatus.InvalidResponse
                };
            }
            var result = new GetContentTitleResult
            {
                Status = GetContentTitleStatus.Unknown
            };
            for (int i = 0; i < jsonArray.Size(); i++)
            {
                var jsonTitle = jsonArray.ParseJsonObject(i);
                if (jsonTitle == null)
                {
                    Logger.GetInstance(typeof(DefaultContentConsentManager)).Error("Can not parse content title: " + content, "ParseGetContentTitleResultFrom");
                    return new GetContentTitleResult
                    {
                        Status = GetContentTitleStatus.InvalidResponse
                    };
                }

                string locale = jsonTitle.ParseString(ResponseJsonKeyGetContentTitleLocale);
                if (string.IsNullOrWhiteSpace(locale))
                {
                    continue;
                }

                string title = jsonTitle.ParseString(ResponseJsonKeyGetContentTitleTitle);
                if (!string.IsNullOrWhiteSpace(title))
                {
                    result.Title[locale] = title;
                }
            }

            result.Status = GetContentTitleStatus.Ok;
            // The current UTC time becomes the fetch time that the title cache's freshness window
            // is measured from.
            result.LastUpdateTimeInMilli = Convert.ToTimestampInMilli(DateTime.UtcNow);
            return result;
        }

        /// <summary>
        /// Blocking twin of SetContentConsentAnswerListFromUriAsync; the body is rebuilt on each
        /// attempt, and only an Ok reply sets success.
        /// </summary>
        private static SetContentConsentAnswerListResult SetContentConsentAnswerListFromUri(AccountProxy accountProxy, Uri uri, string appId, string appKey, List<Answer> answerList)
        {
            bool success = false;
            int retryCount = GetConnectionRetryCount();
            int retryIntervalInSec = GetConnectionRetryIntervalInSec();

            for (int i = retryCount; i >= 0; i--)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var request = accountProxy.GetServiceRequest(uri);
                if (request == null)
                {
                    return new SetContentConsentAnswerListResult
                    {
                        Status = SetContentConsentAnswerListStatus.InvalidUri
                    };
                }

                var answerArray = JsonFactory.GetInstance().CreateJsonArray();
                foreach (var answer in answerList)
                {
                    answerArray.Append(JsonFactory.GetInstance().CreateJsonObject().Put(ResponseJsonKeyGetContentConsentAnswerListId, answer.Id).Put(ResponseJsonKeyGetContentConsentAnswerListAnswer, answer.Status.GetDescription()));
                }

                string postBody = JsonFactory.GetInstance().CreateJsonObject().Put("vid", appId).Put("vs", appKey).Put("answers", answerArray).ToString();
                var response = request.SetVerb("POST").SetContentType("application/json").SetBody(postBody).Process();
                if (response.HttpStatus == HttpStatusCode.BadRequest)
                {
                    return new SetContentConsentAnswerListResult
                    {
                        Status = SetContentConsentAnswerListStatus.InvalidPermissionId
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.InsufficientPermission)
                {
                    return new SetContentConsentAnswerListResult
                    {
                        Status = SetContentConsentAnswerListStatus.InvalidAppIdOrKey
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    success = true;
                    break;
                }
                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new SetContentConsentAnswerListResult
                    {
                        Status = SetContentConsentAnswerListStatus.NetworkError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new SetContentConsentAnswerListResult
                    {
                        Status = SetContentConsentAnswerListStatus.ServerError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new SetContentConsentAnswerListResult
                    {
                        Status = SetContentConsentAnswerListStatus.ServerNotAvailable
                    };
                }

                Logger.GetInstance(typeof(ContentConsentManager)).Error($"Unknown response, code: {(int)response.HttpStatus}, content: {response.Content ?? string.Empty}", "SetContentConsentAnswerListFromUri");
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            if (!success)
            {
                return new SetContentConsentAnswerListResult
                {
                    Status = SetContentConsentAnswerListStatus.Unknown
                };
            }

            return new SetContentConsentAnswerListResult
            {
                Status = SetContentConsentAnswerListStatus.Ok
            };
        }

        /// <summary>
        /// Blocking commit of the form cache; returns false when no preferences object comes back,
        /// and otherwise the commit result.
        /// </summary>
        private static bool SetContentConsentFormToPreferences(GetContentConsentFormResult data, Uri uri)
        {
            var preferences = DoSetContentConsentFormToPreferences(PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(ContentConsentLabel), data, uri);
            if (preferences == null)
            {
                return false;
            }

            return preferences.Commit();
        }

        /// <summary>
        /// Blocking commit of the title cache, with the same return rule as the form version.
        /// </summary>
        private static bool SetContentTitleToPreferences(GetContentTitleResult data, Uri uri, string appId)
        {
            var preferences = DoSetContentTitleToPreferences(PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(ContentConsentLabel), data, uri, appId);
            if (preferences == null)
            {
                return false;
            }

            return preferences.Commit();
        }
    }
}
