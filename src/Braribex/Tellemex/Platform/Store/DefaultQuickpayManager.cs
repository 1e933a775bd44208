/*
 * Implements the QuickpayManager operations against a remote quickpay service. These cover public
 * key lookup, purchase and subscription orders, purchases, subscriptions, cancellation and order
 * queries, each in a blocking and an async form that mirror one another. Each operation resolves
 * its endpoint from configuration or country settings. It then gets the app's key, from encrypted
 * preferences when cached and otherwise from the server, builds a JSON body and signs it into a
 * hash header. Requests run through a shared retry loop that verifies the account token first,
 * then maps response statuses onto operation-specific result enums. Purchase order lists are
 * gathered page by page until the reported total is reached.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Util;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Crypto;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Preference;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Preference;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Holds one AccountProxy per instance and passes it as an argument to static helpers. State
    /// that lasts beyond a call lives only in that proxy or in the quickpay preferences store.
    /// Every async override has a blocking twin further down with the same rules and result
    /// mapping.
    /// </summary>
    internal class DefaultQuickpayManager : QuickpayManager
    {
        /// <summary>
        /// Paths appended to the trimmed base URI by the DoGet...ServiceUriWith builders. Only the
        /// public key and purchase list paths contain {n} placeholders. The other paths still pass
        /// through string.Format, with no arguments.
        /// </summary>
        private const string CancelSubscriptionUriPath = "/api/quickpay/v1/cancelsubscription";
        private const string CreatePurchaseOrderUriPath = "/api/quickpay/v1/request";
        private const string CreateSubscriptionOrderUriPath = "/api/quickpay/v1/requestsubscription";
        /// <summary>
        /// Name of the header that carries the output of CreateSignature on every POST. The public
        /// key GET and the purchase list request are sent without it.
        /// </summary>
        private const string CustomHeaderBraribexHash = "X-BRARIBEX-Hash";
        private const string GetPublicKeyUriPathTemplate = "/api/quickpay/v1/apikey/{0}";
        private const string GetPurchaseOrderListUriPathTemplate = "/api/quickpay/v1/purchase/list?app_id={0}&status={1}&from={2}&size={3}";
        private const string GetPurchaseOrderUriPath = "/api/quickpay/v1/query";
        private const string GetSubscriptionOrderListUriPath = "/api/quickpay/v1/querysubscription";
        /// <summary>
        /// Suffixes appended to the hex checksum from GetChecksumKey. _data holds the hex-encrypted
        /// public key and _tms the UTC millisecond time it was fetched, so both entries for one
        /// account, app and URL share the same prefix.
        /// </summary>
        private const string KeySuffixData = "_data";
        private const string KeySuffixTimestampInMilli = "_tms";
        /// <summary>
        /// Serves two roles: the name of the preferences store that caches public keys, and the
        /// service label passed to GetServiceBaseUri when the country base URI is looked up.
        /// </summary>
        private const string Label = "quickpay";
        private const string PurchaseUriPath = "/api/quickpay/v1/purchase";
        private const string SubscribeUriPath = "/api/quickpay/v1/subscribe";
        /// <summary>
        /// Created in the constructor and never replaced. OnSetAccount changes it in place, so the
        /// account or fallback credentials set there are what every later token check and request
        /// uses.
        /// </summary>
        private readonly AccountProxy _accountProxy;

        /// <summary>
        /// Posts a cancel request signed with appKey. An Ok status counts as success even when the
        /// body is empty. Network, server, not-available and unknown statuses are returned at once.
        /// Only a failed token check or an unmapped status, such as InsufficientPermission, leads
        /// to a wait and another attempt.
        /// </summary>
        private static async Task<CancelSubscriptionResult> CancelSubscriptionToUriAsync(AccountProxy accountProxy, string appId, string appKey, SubscriptionOrderInfo orderInfo, Uri uri)
        {
            // The loop counts down to zero inclusive, so it makes retryCount + 1 attempts. With a
            // retry count of 3 there are up to 4 attempts, and each failed token check uses one of
            // them.
            var retryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var remainingRetryCount = retryCount; remainingRetryCount >= 0; remainingRetryCount--)
            {
                // The token is verified before each request is built. When verification fails, a
                // refresh is requested and the attempt ends with a wait, so nothing is sent with a
                // token that did not pass the check.
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    // SpinUntil with a predicate that never turns true just waits out the full
                    // interval, blocking the calling thread. This holds inside the async methods
                    // as well, since the wait is not awaited.
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                // A null request means the endpoint could not be turned into a request. It ends
                // the loop at once with InvalidUri and is not retried.
                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new CancelSubscriptionResult
                    {
                        Status = CancelSubscriptionStatus.InvalidUri
                    };
                }

                // The body is rebuilt on every attempt, and CreateSignature draws new random
                // characters each call. Each retry therefore carries a different hash header, even
                // for an identical body.
                var body = GetCancelSubscriptionBody(appId, orderInfo);
                var serviceResponse = await serviceRequest
                    .SetVerb("POST")
                    .SetBody(body)
                    .SetContentType("application/json")
                    .SetCustomHeader(CustomHeaderBraribexHash, CreateSignature(appKey, body))
                    .ProcessAsync()
                    .ConfigureAwait(false);

                // content keeps the most recent response body so that the log line after the last
                // attempt can include it.
                content = serviceResponse.Content;
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    return new CancelSubscriptionResult
                    {
                        Status = CancelSubscriptionStatus.Ok
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new CancelSubscriptionResult
                    {
                        Status = CancelSubscriptionStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new CancelSubscriptionResult
                    {
                        Status = CancelSubscriptionStatus.ServerError
                    };
                }

                // NotAvailable and Unknown responses also return the server's code and message,
                // parsed from the body by ParseErrorCode. A plain ServerError returns the status
                // alone.
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new CancelSubscriptionResult
                    {
                        Status = CancelSubscriptionStatus.SubscriptionNotAvailable,
                        ServerError = ParseErrorCode(content)
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Unknown)
                {
                    return new CancelSubscriptionResult
                    {
                        Status = CancelSubscriptionStatus.ServerError,
                        ServerError = ParseErrorCode(content)
                    };
                }

                // Statuses not matched above, InsufficientPermission among them, arrive here and
                // are retried after the interval.
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                continue;
            }

            // Reached only when every attempt failed the token check or got an unmapped status.
            // The returned result keeps its default field values.
            Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Unexpected response in async: " + content, "CancelSubscriptionToUriAsync");
            return new CancelSubscriptionResult();
        }

        /// <summary>
        /// Sends the subscription order body signed with appKey. On an Ok status with a non-blank
        /// body, the parsed result combines the ids from the response with the plan details passed
        /// in orderData.
        /// </summary>
        private static async Task<CreateSubscriptionOrderResult> CreateSubscriptionOrderFromUriAsync(AccountProxy accountProxy, string appId, string appKey, string currency, SubscriptionOrderData orderData, Uri uri)
        {
            var retryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var remainingRetryCount = retryCount; remainingRetryCount >= 0; remainingRetryCount--)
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
                    return new CreateSubscriptionOrderResult
                    {
                        Status = CreateSubscriptionOrderStatus.InvalidUri
                    };
                }

                var body = GetCreateSubscriptionOrderBody(appId, currency, orderData);
                // The signature is taken over the exact string later given to SetBody. Any change
                // to the body after this line would leave the header describing different content.
                var signature = CreateSignature(appKey, body);
                var serviceResponse = await serviceRequest
                    .SetVerb("POST")
                    .SetBody(body)
                    .SetContentType("application/json")
                    .SetCustomHeader(CustomHeaderBraribexHash, signature)
                    .ProcessAsync()
                    .ConfigureAwait(false);

                content = serviceResponse.Content;
                // Success needs both an Ok status and a non-blank body. An Ok with empty content
                // matches none of the branches below and falls through to the wait-and-retry step.
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok && !string.IsNullOrWhiteSpace(content))
                {
                    return ParseCreateSubscriptionOrderResult(appId, currency, orderData, content);
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new CreateSubscriptionOrderResult
                    {
                        Status = CreateSubscriptionOrderStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new CreateSubscriptionOrderResult
                    {
                        Status = CreateSubscriptionOrderStatus.ServerError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new CreateSubscriptionOrderResult
                    {
                        Status = CreateSubscriptionOrderStatus.ServerNotAvailable,
                        ServerError = ParseErrorCode(content)
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Unknown)
                {
                    return new CreateSubscriptionOrderResult
                    {
                        Status = CreateSubscriptionOrderStatus.ServerError,
                        ServerError = ParseErrorCode(content)
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                continue;
            }

            Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Unexpected response in async: " + content, "CreateSubscriptionOrderFromUriAsync");
            return new CreateSubscriptionOrderResult();
        }

        /// <summary>
        /// Each async URI getter loads the account's country settings and hands them to the
        /// matching DoGet... builder, which holds the base URI precedence rules. The blocking
        /// getters further down follow the same pattern with GetCountrySettings.
        /// </summary>
        private static async Task<Uri> GetCancelSubscriptionServiceUriWithAsync(AccountProxy accountProxy)
        {
            var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager()
                .GetCountrySettingsAsync()
                .ConfigureAwait(false);
            return DoGetCancelSubscriptionServiceUriWith(countrySettings);
        }

        private static async Task<Uri> GetCreatePurchaseOrderServiceUriWithAsync(AccountProxy accountProxy)
        {
            var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager()
                .GetCountrySettingsAsync()
                .ConfigureAwait(false);
            return DoGetCreatePurchaseOrderServiceUriWith(countrySettings);
        }

        private static async Task<Uri> GetCreateSubscriptionOrderServiceUriWithAsync(AccountProxy accountProxy)
        {
            var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager()
                .GetCountrySettingsAsync()
                .ConfigureAwait(false);
            return DoGetCreateSubscriptionOrderServiceUriWith(countrySettings);
        }

        /// <summary>
        /// Reads the country setting named currency, parses it as a JSON object and returns its
        /// name field. A missing setting, a non-object value or an absent name yields an empty
        /// string. The purchase body then sends that empty string, while the subscription body
        /// leaves currency out.
        /// </summary>
        private static async Task<string> GetCurrencyNameAsync(AccountProxy accountProxy)
        {
            var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager()
                .GetCountrySettingsAsync()
                .ConfigureAwait(false);
            return JsonFactory.GetInstance().GetJsonObject(countrySettings?.Get("currency"))?.ParseString("name") ?? string.Empty;
        }

        /// <summary>
        /// Loads the quickpay preferences asynchronously, then delegates to
        /// DoGetPublicKeyFromPreferences. That method does the key derivation and decryption shared
        /// with the blocking path.
        /// </summary>
        private static async Task<GetPublicKeyResult> GetPublicKeyFromPreferencesAsync(AccountProxy accountProxy, string url, string appId)
        {
            var preferences = await PreferenceFactory
                .GetInstance<PreferenceFactoryImpl>()
                .LoadPreferencesAsync(Label)
                .ConfigureAwait(false);
            return DoGetPublicKeyFromPreferences(preferences, accountProxy, url, appId);
        }

        /// <summary>
        /// Fetches the app key with a GET that carries no hash header, since the key is what
        /// signatures need. An Ok response must be a JSON object with a non-blank apiKey field,
        /// otherwise InvalidResponse is returned without retrying. Unknown and
        /// InsufficientPermission have no branch here and lead to wait-and-retry.
        /// </summary>
        private static async Task<GetPublicKeyResult> GetPublicKeyFromUriAsync(AccountProxy accountProxy, Uri uri)
        {
            var retryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var remainingRetryCount = retryCount; remainingRetryCount >= 0; remainingRetryCount--)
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
                    return new GetPublicKeyResult
                    {
                        Status = GetPublicKeyStatus.InvalidUri
                    };
                }

                var serviceResponse = await serviceRequest
                    .SetVerb("GET")
                    .SetContentType("application/json")
                    .ProcessAsync()
                    .ConfigureAwait(false);

                content = serviceResponse.Content;
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    if (string.IsNullOrWhiteSpace(content))
                    {
                        return new GetPublicKeyResult
                        {
                            Status = GetPublicKeyStatus.InvalidResponse
                        };
                    }

                    // GetJsonObject may return null for content that is not a JSON object. The
                    // null-conditional then yields a null key, which the blank check below turns
                    // into InvalidResponse.
                    var publicKey = JsonFactory.GetInstance().GetJsonObject(content)?.ParseString("apiKey");
                    if (string.IsNullOrWhiteSpace(publicKey))
                    {
                        return new GetPublicKeyResult
                        {
                            Status = GetPublicKeyStatus.InvalidResponse
                        };
                    }

                    return new GetPublicKeyResult
                    {
                        PublicKey = publicKey,
                        Status = GetPublicKeyStatus.Ok
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetPublicKeyResult
                    {
                        Status = GetPublicKeyStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetPublicKeyResult
                    {
                        Status = GetPublicKeyStatus.ServerError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetPublicKeyResult
                    {
                        Status = GetPublicKeyStatus.PublicKeyNotAvailable
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                continue;
            }

            Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Unexpected response in async: " + content, "GetPublicKeyFromUriAsync");
            return new GetPublicKeyResult();
        }

        /// <summary>
        /// The app id is part of this URI, and the full URI string later feeds the cache key. Keys
        /// are therefore cached separately per app and per resolved endpoint.
        /// </summary>
        private static async Task<Uri> GetGetPublicKeyServiceUriWithAsync(AccountProxy accountProxy, string appId)
        {
            var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager()
                .GetCountrySettingsAsync()
                .ConfigureAwait(false);
            return DoGetGetPublicKeyServiceUriWith(countrySettings, appId);
        }

        /// <summary>
        /// Builds the URI for one page. App id, status description, start index and page size all
        /// go into the query string, so each page has its own URI.
        /// </summary>
        private static async Task<Uri> GetGetPurchaseOrderListServiceUriWithAsync(AccountProxy accountProxy, string appId, PurchaseOrderStatus orderStatus, int from, int size)
        {
            var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager()
                .GetCountrySettingsAsync()
                .ConfigureAwait(false);
            return DoGetGetPurchaseOrderListServiceUriWith(countrySettings, appId, orderStatus, from, size);
        }

        private static async Task<Uri> GetGetPurchaseOrderServiceUriWithAsync(AccountProxy accountProxy)
        {
            var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager()
                .GetCountrySettingsAsync()
                .ConfigureAwait(false);
            return DoGetGetPurchaseOrderServiceUriWith(countrySettings);
        }

        private static async Task<Uri> GetGetSubscriptionOrderListServiceUriWithAsync(AccountProxy accountProxy)
        {
            var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager()
                .GetCountrySettingsAsync()
                .ConfigureAwait(false);
            return DoGetGetSubscriptionOrderListServiceUriWith(countrySettings);
        }

        /// <summary>
        /// Posts app id, purchase id and timezone, signed with appKey. An Ok body is parsed as a
        /// single purchase order, and its status becomes Unknown when the response has no status
        /// field.
        /// </summary>
        private static async Task<GetPurchaseOrderResult> GetPurchaseOrderFromUriAsync(AccountProxy accountProxy, string appId, string appKey, string purchaseId, Uri uri)
        {
            var retryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var remainingRetryCount = retryCount; remainingRetryCount >= 0; remainingRetryCount--)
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
                    return new GetPurchaseOrderResult
                    {
                        Status = GetPurchaseOrderStatus.InvalidUri
                    };
                }

                var body = GetGetPurchaseBody(appId, purchaseId);
                var serviceResponse = await serviceRequest
                    .SetVerb("POST")
                    .SetBody(body)
                    .SetContentType("application/json")
                    .SetCustomHeader(CustomHeaderBraribexHash, CreateSignature(appKey, body))
                    .ProcessAsync()
                    .ConfigureAwait(false);

                content = serviceResponse.Content;
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok && !string.IsNullOrWhiteSpace(content))
                {
                    return ParseGetPurchaseOrderResult(content);
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetPurchaseOrderResult
                    {
                        Status = GetPurchaseOrderStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetPurchaseOrderResult
                    {
                        Status = GetPurchaseOrderStatus.ServerError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetPurchaseOrderResult
                    {
                        Status = GetPurchaseOrderStatus.PurchaseNotAvailable,
                        ServerError = ParseErrorCode(content)
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Unknown)
                {
                    return new GetPurchaseOrderResult
                    {
                        Status = GetPurchaseOrderStatus.ServerError,
                        ServerError = ParseErrorCode(content)
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                continue;
            }

            Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Unexpected response in async: " + content, "GetPurchaseOrderFromUriAsync");
            return new GetPurchaseOrderResult();
        }

        /// <summary>
        /// Collects all purchase order pages by calling the per-page overload from index 0 and
        /// moving toIndex one past the last index each page reports. With pageSize 20 and a total
        /// of 45, pages start at 0, 20 and 40. The reported ends 19, 39 and 44 give toIndex 20, 40
        /// and 45, and the loop stops at 45. A failing page returns that page's own result, and the
        /// orders gathered so far are not returned.
        /// </summary>
        private static async Task<GetPurchaseOrderListResult> GetPurchaseOrderListFromUriAsync(AccountProxy accountProxy, string appId, PurchaseOrderStatus orderStatus, int pageSize)
        {
            var result = new GetPurchaseOrderListResult
            {
                Status = GetPurchaseOrderListStatus.Ok
            };
            var toIndex = 0;
            var totalSize = 0;
            do
            {
                var r = await GetPurchaseOrderListFromUriAsync(accountProxy, appId, orderStatus, toIndex, pageSize).ConfigureAwait(false);
                if (r.Status != GetPurchaseOrderListStatus.Ok)
                {
                    return r;
                }

                // Math.Max keeps toIndex and totalSize from moving backwards when a later page
                // reports smaller values.
                toIndex = Math.Max(toIndex, r.PurchaseOrderListToIndex + 1);
                totalSize = Math.Max(totalSize, r.PurchaseOrderListTotalSize);

                result.PurchaseOrderList.AddRange(r.PurchaseOrderList);
                result.PurchaseOrderListToIndex = toIndex;
                result.PurchaseOrderListTotalSize = totalSize;
            } while (toIndex < totalSize);

            return result;
        }

        /// <summary>
        /// Fetches one page with a request that only sets Accept; no body or hash header is added.
        /// The URI is built before from and size are checked. A negative start or a size of zero or
        /// less returns InvalidData without sending anything.
        /// </summary>
        private static async Task<GetPurchaseOrderListResult> GetPurchaseOrderListFromUriAsync(AccountProxy accountProxy, string appId, PurchaseOrderStatus orderStatus, int from, int size)
        {
            var serviceUri = await GetGetPurchaseOrderListServiceUriWithAsync(accountProxy, appId, orderStatus, from, size)
                .ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid get purchase list service URI in async", "GetPurchaseOrderListFromUriAsync");
                return new GetPurchaseOrderListResult
                {
                    Status = GetPurchaseOrderListStatus.InvalidUri
                };
            }

            // A configured page size of 0 ends up here as InvalidData, because
            // GetPurchaseOrderListPageSize resets only negative or oversized values.
            if (from < 0 || size <= 0)
            {
                return new GetPurchaseOrderListResult
                {
                    Status = GetPurchaseOrderListStatus.InvalidData
                };
            }

            var retryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var remainingRetryCount = retryCount; remainingRetryCount >= 0; remainingRetryCount--)
            {
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(serviceUri);
                if (serviceRequest == null)
                {
                    return new GetPurchaseOrderListResult
                    {
                        Status = GetPurchaseOrderListStatus.InvalidUri
                    };
                }

                // No verb is set, so the request is sent with whatever default the service request
                // object carries.
                var serviceResponse = await serviceRequest
                    .SetAccept("application/json")
                    .ProcessAsync()
                    .ConfigureAwait(false);

                content = serviceResponse.Content;
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok && !string.IsNullOrWhiteSpace(content))
                {
                    // The requested status is passed down so that entries with no status field in
                    // the response take it as their status.
                    return ParseGetPurchaseOrderListResult(content, orderStatus);
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetPurchaseOrderListResult
                    {
                        Status = GetPurchaseOrderListStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetPurchaseOrderListResult
                    {
                        Status = GetPurchaseOrderListStatus.ServerError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetPurchaseOrderListResult
                    {
                        Status = GetPurchaseOrderListStatus.ServerNotAvailable,
                        ServerError = ParseErrorCode(content)
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Unknown)
                {
                    return new GetPurchaseOrderListResult
                    {
                        Status = GetPurchaseOrderListStatus.ServerError,
                        ServerError = ParseErrorCode(content)
                    };
                }

                // This loop has no explicit continue. The wait is its last statement, so each pass
                // behaves like the other retry loops.
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Unexpected response in async: " + content, "GetPurchaseOrderListFromUriAsync");
            return new GetPurchaseOrderListResult();
        }

        private static async Task<Uri> GetPurchaseServiceUriWithAsync(AccountProxy accountProxy)
        {
            var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager()
                .GetCountrySettingsAsync()
                .ConfigureAwait(false);
            return DoGetPurchaseServiceUriWith(countrySettings);
        }

        private static async Task<Uri> GetSubscribeServiceUriWithAsync(AccountProxy accountProxy)
        {
            var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager()
                .GetCountrySettingsAsync()
                .ConfigureAwait(false);
            return DoGetSubscribeServiceUriWith(countrySettings);
        }

        /// <summary>
        /// Posts the app id and, when given, a subscription id, signed with appKey. An Ok body is
        /// expected to be a top-level JSON array of subscription orders.
        /// </summary>
        private static async Task<GetSubscriptionOrderListResult> GetSubscriptionListFromUriAsync(AccountProxy accountProxy, string appId, string appKey, string subscriptionId, Uri uri)
        {
            var retryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var remainingRetryCount = retryCount; remainingRetryCount >= 0; remainingRetryCount--)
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
                    return new GetSubscriptionOrderListResult
                    {
                        Status = GetSubscriptionOrderListStatus.InvalidUri
                    };
                }

                var body = GetGetSubscriptionListBody(appId, subscriptionId);
                var serviceResponse = await serviceRequest
                    .SetVerb("POST")
                    .SetBody(body)
                    .SetContentType("application/json")
                    .SetCustomHeader(CustomHeaderBraribexHash, CreateSignature(appKey, body))
                    .ProcessAsync()
                    .ConfigureAwait(false);

                content = serviceResponse.Content;
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok && !string.IsNullOrWhiteSpace(content))
                {
                    return ParseGetSubscriptionOrderListResult(content);
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetSubscriptionOrderListResult
                    {
                        Status = GetSubscriptionOrderListStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetSubscriptionOrderListResult
                    {
                        Status = GetSubscriptionOrderListStatus.ServerError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetSubscriptionOrderListResult
                    {
                        Status = GetSubscriptionOrderListStatus.ServerNotAvailable,
                        ServerError = ParseErrorCode(content)
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Unknown)
                {
                    return new GetSubscriptionOrderListResult
                    {
                        Status = GetSubscriptionOrderListStatus.ServerError,
                        ServerError = ParseErrorCode(content)
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                continue;
            }

            Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Unexpected response in async: " + content, "GetSubscriptionListFromUriAsync");
            return new GetSubscriptionOrderListResult();
        }

        /// <summary>
        /// Resolves the cancel endpoint, then the app key through OnGetPublicKeyAsync using the
        /// order's app id, and only then sends. A null endpoint and a blank key both return
        /// InvalidData here. orderInfo is dereferenced directly, so it must not be null.
        /// </summary>
        protected override async Task<CancelSubscriptionResult> OnCancelSubscriptionAsync(SubscriptionOrderInfo orderInfo)
        {
            var serviceUri = await GetCancelSubscriptionServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid cancel subscription service URI in async", "OnCancelSubscriptionAsync");
                return new CancelSubscriptionResult
                {
                    Status = CancelSubscriptionStatus.InvalidData
                };
            }

            // Only PublicKey is taken from the lookup. The reason a lookup failed is logged
            // generically and not passed on to the caller.
            var publicKey = (await OnGetPublicKeyAsync(orderInfo.AppId).ConfigureAwait(false)).PublicKey;
            if (string.IsNullOrWhiteSpace(publicKey))
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid public key in async", "OnCancelSubscriptionAsync");
                return new CancelSubscriptionResult
                {
                    Status = CancelSubscriptionStatus.InvalidData
                };
            }

            return await CancelSubscriptionToUriAsync(_accountProxy, orderInfo.AppId, publicKey, orderInfo, serviceUri)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Runs its own retry loop instead of calling a separate ...FromUriAsync helper. A null
        /// endpoint or a blank key returns InvalidData. The currency, price and user data sent are
        /// copied into the returned order.
        /// </summary>
        protected override async Task<CreatePurchaseOrderResult> OnCreatePurchaseOrderAsync(string appId, string price, string userData)
        {
            var serviceUri = await GetCreatePurchaseOrderServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid create purchase order service URI in async", "OnCreatePurchaseOrderAsync");
                return new CreatePurchaseOrderResult
                {
                    Status = CreatePurchaseOrderStatus.InvalidData
                };
            }

            var publicKey = (await OnGetPublicKeyAsync(appId).ConfigureAwait(false)).PublicKey;
            if (string.IsNullOrWhiteSpace(publicKey))
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid public key in async", "OnCreatePurchaseOrderAsync");
                return new CreatePurchaseOrderResult
                {
                    Status = CreatePurchaseOrderStatus.InvalidData
                };
            }

            var retryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var remainingRetryCount = retryCount; remainingRetryCount >= 0; remainingRetryCount--)
            {
                if (!await _accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    _accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = _accountProxy.GetServiceRequest(serviceUri);
                if (serviceRequest == null)
                {
                    return new CreatePurchaseOrderResult
                    {
                        Status = CreatePurchaseOrderStatus.InvalidUri
                    };
                }

                // Currency is read from country settings inside the loop, so each attempt sends
                // the value current at that moment, and the same value is passed to the parser.
                var currency = await GetCurrencyNameAsync(_accountProxy).ConfigureAwait(false);
                // An expire time of 0 makes GetCreatePurchaseOrderBody leave expire_time out of
                // the body.
                var body = GetCreatePurchaseOrderBody(appId, currency, price, userData, 0L);
                var serviceResponse = await serviceRequest
                    .SetVerb("POST")
                    .SetBody(body)
                    .SetContentType("application/json")
                    .SetCustomHeader(CustomHeaderBraribexHash, CreateSignature(publicKey, body))
                    .ProcessAsync()
                    .ConfigureAwait(false);

                content = serviceResponse.Content;
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok && !string.IsNullOrWhiteSpace(content))
                {
                    return ParseCreatePurchaseOrderResult(appId, currency, price, userData, content);
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new CreatePurchaseOrderResult
                    {
                        Status = CreatePurchaseOrderStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new CreatePurchaseOrderResult
                    {
                        Status = CreatePurchaseOrderStatus.ServerError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new CreatePurchaseOrderResult
                    {
                        Status = CreatePurchaseOrderStatus.PurchaseNotAvailable,
                        ServerError = ParseErrorCode(content)
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Unknown)
                {
                    return new CreatePurchaseOrderResult
                    {
                        Status = CreatePurchaseOrderStatus.ServerError,
                        ServerError = ParseErrorCode(content)
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                continue;
            }

            Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Unexpected response in async: " + content, "OnCreatePurchaseOrderAsync");
            return new CreatePurchaseOrderResult();
        }

        /// <summary>
        /// A null endpoint here returns InvalidUri, unlike cancel and create purchase, which return
        /// InvalidData; a blank key returns InvalidData. Currency is read once, before the request
        /// loop starts.
        /// </summary>
        protected override async Task<CreateSubscriptionOrderResult> OnCreateSubscriptionOrderAsync(string appId, SubscriptionOrderData orderData)
        {
            var serviceUri = await GetCreateSubscriptionOrderServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid create subscription order service URI in async", "OnCreateSubscriptionOrderAsync");
                return new CreateSubscriptionOrderResult
                {
                    Status = CreateSubscriptionOrderStatus.InvalidUri
                };
            }

            var publicKey = (await OnGetPublicKeyAsync(appId).ConfigureAwait(false)).PublicKey;
            if (string.IsNullOrWhiteSpace(publicKey))
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid public key in async", "OnCreateSubscriptionOrderAsync");
                return new CreateSubscriptionOrderResult
                {
                    Status = CreateSubscriptionOrderStatus.InvalidData
                };
            }

            var currency = await GetCurrencyNameAsync(_accountProxy).ConfigureAwait(false);
            return await CreateSubscriptionOrderFromUriAsync(_accountProxy, appId, publicKey, currency, orderData, serviceUri)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Looks up the key cache first. When the preferences entry for this account, app and
        /// endpoint decrypts to a non-blank value, it is returned at once; otherwise the key is
        /// fetched from the server and stored. The fetch result is returned even when storing
        /// fails, so a failed fetch reaches the caller with its own status.
        /// </summary>
        protected override async Task<GetPublicKeyResult> OnGetPublicKeyAsync(string appId)
        {
            var serviceUri = await GetGetPublicKeyServiceUriWithAsync(_accountProxy, appId).ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid get public key service URI in async", "OnGetPublicKeyAsync");
                return new GetPublicKeyResult
                {
                    Status = GetPublicKeyStatus.InvalidUri
                };
            }

            var result = await GetPublicKeyFromPreferencesAsync(_accountProxy, serviceUri.ToString(), appId).ConfigureAwait(false);
            if (result.Status == GetPublicKeyStatus.Ok)
            {
                return result;
            }

            // The timestamp is taken before the network call, so the stored time marks when the
            // fetch began rather than when it ended.
            var checkedTime = DateTime.UtcNow.ToTimestampInMilli();
            result = await GetPublicKeyFromUriAsync(_accountProxy, serviceUri).ConfigureAwait(false);
            // The save step refuses a blank key, so a failed fetch is never cached and only logs
            // the save failure. The next lookup goes to the network again.
            var isSaved = await SetPublicKeyToPreferencesAsync(_accountProxy, serviceUri.ToString(), appId, result.PublicKey, checkedTime)
                .ConfigureAwait(false);
            if (!isSaved)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Can not save public key in async", "OnGetPublicKeyAsync");
            }

            return result;
        }

        protected override async Task<GetPurchaseOrderResult> OnGetPurchaseOrderAsync(string appId, string purchaseId)
        {
            var serviceUri = await GetGetPurchaseOrderServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid get purchase order service URI in async", "OnGetPurchaseOrderAsync");
                return new GetPurchaseOrderResult
                {
                    Status = GetPurchaseOrderStatus.InvalidUri
                };
            }

            var publicKey = (await OnGetPublicKeyAsync(appId).ConfigureAwait(false)).PublicKey;
            if (string.IsNullOrWhiteSpace(publicKey))
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid public key in async", "OnGetPurchaseOrderAsync");
                return new GetPurchaseOrderResult
                {
                    Status = GetPurchaseOrderStatus.InvalidData
                };
            }

            // Delegates to the signed single-order query once the endpoint and key are known.
            return await GetPurchaseOrderFromUriAsync(_accountProxy, appId, publicKey, purchaseId, serviceUri);
        }

        /// <summary>
        /// Reads the configured page size and starts the paging loop. No key is looked up, because
        /// list pages are requested without a hash header, and each page builds its own endpoint.
        /// </summary>
        protected override Task<GetPurchaseOrderListResult> OnGetPurchaseOrderListAsync(string appId, PurchaseOrderStatus orderStatus)
        {
            var pageSize = GetPurchaseOrderListPageSize();
            return GetPurchaseOrderListFromUriAsync(_accountProxy, appId, orderStatus, pageSize);
        }

        /// <summary>
        /// Resolves the list endpoint and the app key, then posts the signed query. A null endpoint
        /// returns InvalidUri and a blank key returns InvalidData.
        /// </summary>
        protected override async Task<GetSubscriptionOrderListResult> OnGetSubscriptionOrderListAsync(string appId, string subscriptionId)
        {
            var serviceUri = await GetGetSubscriptionOrderListServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid get subscription order list service URI in async", "OnGetSubscriptionOrderListAsync");
                return new GetSubscriptionOrderListResult
                {
                    Status = GetSubscriptionOrderListStatus.InvalidUri
                };
            }

            var publicKey = (await OnGetPublicKeyAsync(appId).ConfigureAwait(false)).PublicKey;
            if (string.IsNullOrWhiteSpace(publicKey))
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid public key in async", "OnGetSubscriptionOrderListAsync");
                return new GetSubscriptionOrderListResult
                {
                    Status = GetSubscriptionOrderListStatus.InvalidData
                };
            }

            return await GetSubscriptionListFromUriAsync(_accountProxy, appId, publicKey, subscriptionId, serviceUri)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Confirms a purchase order, optionally with a PIN code. The key is looked up by the
        /// order's own app id, so orderInfo must not be null. The order fields are sent as given.
        /// </summary>
        protected override async Task<PurchaseResult> OnPurchaseAsync(PurchaseOrderInfo orderInfo, string pinCode)
        {
            var serviceUri = await GetPurchaseServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid purchase service URI in async", "OnPurchaseAsync");
                return new PurchaseResult
                {
                    Status = PurchaseStatus.InvalidUri
                };
            }

            var publicKey = (await OnGetPublicKeyAsync(orderInfo.AppId).ConfigureAwait(false)).PublicKey;
            if (string.IsNullOrWhiteSpace(publicKey))
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid public key in async", "OnPurchaseAsync");
                return new PurchaseResult
                {
                    Status = PurchaseStatus.InvalidData
                };
            }

            return await PurchaseFromUriAsync(_accountProxy, publicKey, orderInfo, pinCode, serviceUri)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Starts a subscription for an existing subscription order, optionally with a PIN code.
        /// Endpoint, key and request follow the same order as OnPurchaseAsync, with the
        /// subscription body and parser.
        /// </summary>
        protected override async Task<SubscribeResult> OnSubscribeAsync(SubscriptionOrderInfo orderInfo, string pinCode)
        {
            var serviceUri = await GetSubscribeServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid subscribe service URI in async", "OnSubscribeAsync");
                return new SubscribeResult
                {
                    Status = SubscribeStatus.InvalidUri
                };
            }

            var publicKey = (await OnGetPublicKeyAsync(orderInfo.AppId).ConfigureAwait(false)).PublicKey;
            if (string.IsNullOrWhiteSpace(publicKey))
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid public key in async", "OnSubscribeAsync");
                return new SubscribeResult
                {
                    Status = SubscribeStatus.InvalidData
                };
            }

            return await SubscribeFromUriAsync(_accountProxy, publicKey, orderInfo, pinCode, serviceUri)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Uses the shared retry pattern plus an InsufficientPermission branch that reports
        /// ServerError with the parsed server error. An Ok body is read as one purchase order whose
        /// status defaults to Unknown.
        /// </summary>
        private static async Task<PurchaseResult> PurchaseFromUriAsync(AccountProxy accountProxy, string appKey, PurchaseOrderInfo orderInfo, string pinCode, Uri uri)
        {
            var retryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var remainingRetryCount = retryCount; remainingRetryCount >= 0; remainingRetryCount--)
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
                    return new PurchaseResult
                    {
                        Status = PurchaseStatus.InvalidUri
                    };
                }

                var body = GetPurchaseBody(orderInfo, pinCode);
                var serviceResponse = await serviceRequest
                    .SetVerb("POST")
                    .SetBody(body)
                    .SetContentType("application/json")
                    .SetCustomHeader(CustomHeaderBraribexHash, CreateSignature(appKey, body))
                    .ProcessAsync()
                    .ConfigureAwait(false);

                content = serviceResponse.Content;
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok && !string.IsNullOrWhiteSpace(content))
                {
                    return ParsePurchaseResult(content);
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new PurchaseResult
                    {
                        Status = PurchaseStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new PurchaseResult
                    {
                        Status = PurchaseStatus.ServerError
                    };
                }

                // InsufficientPermission is mapped only in the purchase and subscribe loops. The
                // other loops treat it as unmapped and try again.
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.InsufficientPermission)
                {
                    return new PurchaseResult
                    {
                        Status = PurchaseStatus.ServerError,
                        ServerError = ParseErrorCode(content)
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new PurchaseResult
                    {
                        Status = PurchaseStatus.ServerNotAvailable,
                        ServerError = ParseErrorCode(content)
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Unknown)
                {
                    return new PurchaseResult
                    {
                        Status = PurchaseStatus.ServerError,
                        ServerError = ParseErrorCode(content)
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                continue;
            }

            Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Unexpected response in async: " + content, "PurchaseFromUriAsync");
            return new PurchaseResult();
        }

        /// <summary>
        /// Writes only when account id, URL, app id and key are all non-blank; otherwise it returns
        /// false without touching preferences. The timestamp and the hex-encrypted key are put in
        /// one chain and committed together, and the commit result is what the caller sees.
        /// </summary>
        private static async Task<bool> SetPublicKeyToPreferencesAsync(AccountProxy accountProxy, string url, string appId, string publicKey, long checkedTime)
        {
            var accountId = accountProxy?.GetId();
            if (string.IsNullOrWhiteSpace(accountId)
                || string.IsNullOrWhiteSpace(url)
                || string.IsNullOrWhiteSpace(appId)
                || string.IsNullOrWhiteSpace(publicKey))
            {
                return false;
            }

            var preferences = await PreferenceFactory
                .GetInstance<PreferenceFactoryImpl>()
                .LoadPreferencesAsync(Label)
                .ConfigureAwait(false);
            // The entry name is the SHA-1 hex of account id, app id, URL and the word publicKey.
            // Switching account or endpoint therefore reads and writes under a different name.
            var k = GetChecksumKey(accountId, appId, url, "publicKey");
            return await preferences
                .Put(k + KeySuffixTimestampInMilli, checkedTime)
                .Put(k + KeySuffixData, publicKey.EncryptToHex())
                .CommitAsync()
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Posts the subscribe body signed with appKey and maps statuses exactly as the purchase
        /// loop does. An Ok with a non-blank body is parsed as one subscription order.
        /// </summary>
        private static async Task<SubscribeResult> SubscribeFromUriAsync(AccountProxy accountProxy, string appKey, SubscriptionOrderInfo orderInfo, string pinCode, Uri uri)
        {
            var retryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var remainingRetryCount = retryCount; remainingRetryCount >= 0; remainingRetryCount--)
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
                    return new SubscribeResult
                    {
                        Status = SubscribeStatus.InvalidUri
                    };
                }

                var body = GetSubscribeBody(orderInfo, pinCode);
                var serviceResponse = await serviceRequest
                    .SetVerb("POST")
                    .SetBody(body)
                    .SetContentType("application/json")
                    .SetCustomHeader(CustomHeaderBraribexHash, CreateSignature(appKey, body))
                    .ProcessAsync()
                    .ConfigureAwait(false);

                content = serviceResponse.Content;
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok && !string.IsNullOrWhiteSpace(content))
                {
                    return ParseSubscribeResult(content);
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new SubscribeResult
                    {
                        Status = SubscribeStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new SubscribeResult
                    {
                        Status = SubscribeStatus.ServerError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.InsufficientPermission)
                {
                    return new SubscribeResult
                    {
                        Status = SubscribeStatus.ServerError,
                        ServerError = ParseErrorCode(content)
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new SubscribeResult
                    {
                        Status = SubscribeStatus.ServerNotAvailable,
                        ServerError = ParseErrorCode(content)
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Unknown)
                {
                    return new SubscribeResult
                    {
                        Status = SubscribeStatus.ServerError,
                        ServerError = ParseErrorCode(content)
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                continue;
            }

            Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Unexpected response in async: " + content, "SubscribeFromUriAsync");
            return new SubscribeResult();
        }

        /// <summary>
        /// Every instance starts with its own fresh AccountProxy. An account or fallback
        /// credentials must be set through OnSetAccount before token checks can pass.
        /// </summary>
        public DefaultQuickpayManager()
        {
            _accountProxy = new AccountProxy();
        }

        /// <summary>
        /// Blocking twin of CancelSubscriptionToUriAsync. It has the same statuses, retry count and
        /// wait, with TokenVerifyManually and Process in place of their async forms.
        /// </summary>
        private static CancelSubscriptionResult CancelSubscriptionToUri(AccountProxy accountProxy, string appId, string appKey, SubscriptionOrderInfo orderInfo, Uri uri)
        {
            var retryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var remainingRetryCount = retryCount; remainingRetryCount >= 0; remainingRetryCount--)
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
                    return new CancelSubscriptionResult
                    {
                        Status = CancelSubscriptionStatus.InvalidUri
                    };
                }

                var body = GetCancelSubscriptionBody(appId, orderInfo);
                var serviceResponse = serviceRequest
                    .SetVerb("POST")
                    .SetBody(body)
                    .SetContentType("application/json")
                    .SetCustomHeader(CustomHeaderBraribexHash, CreateSignature(appKey, body))
                    .Process();

                content = serviceResponse.Content;
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    return new CancelSubscriptionResult
                    {
                        Status = CancelSubscriptionStatus.Ok
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new CancelSubscriptionResult
                    {
                        Status = CancelSubscriptionStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new CancelSubscriptionResult
                    {
                        Status = CancelSubscriptionStatus.ServerError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new CancelSubscriptionResult
                    {
                        Status = CancelSubscriptionStatus.SubscriptionNotAvailable,
                        ServerError = ParseErrorCode(content)
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Unknown)
                {
                    return new CancelSubscriptionResult
                    {
                        Status = CancelSubscriptionStatus.ServerError,
                        ServerError = ParseErrorCode(content)
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                continue;
            }

            Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Unexpected response: " + content, "CancelSubscriptionToUri");
            return new CancelSubscriptionResult();
        }

        /// <summary>
        /// Maps a server status string to the enum member whose description equals it exactly. The
        /// comparison is case-sensitive, and blank or unmatched strings give Unknown. The same
        /// descriptions are written into the purchase list query string.
        /// </summary>
        private static PurchaseOrderStatus ConvertPurchaseOrderStatusFrom(string statusString)
        {
            if (string.IsNullOrWhiteSpace(statusString))
            {
                return PurchaseOrderStatus.Unknown;
            }

            var values = (PurchaseOrderStatus[])Enum.GetValues(typeof(PurchaseOrderStatus));
            foreach (var value in values)
            {
                if (value.GetDescription().Equals(statusString))
                {
                    return value;
                }
            }

            return PurchaseOrderStatus.Unknown;
        }

        /// <summary>
        /// Same description-matching rule as the purchase variant, applied to
        /// SubscriptionOrderStatus. Blank and unmatched strings become Unknown.
        /// </summary>
        private static SubscriptionOrderStatus ConvertSubscriptionOrderStatusFrom(string statusString)
        {
            if (string.IsNullOrWhiteSpace(statusString))
            {
                return SubscriptionOrderStatus.Unknown;
            }

            var values = (SubscriptionOrderStatus[])Enum.GetValues(typeof(SubscriptionOrderStatus));
            foreach (var value in values)
            {
                if (value.GetDescription().Equals(statusString))
                {
                    return value;
                }
            }

            return SubscriptionOrderStatus.Unknown;
        }

        /// <summary>
        /// Builds the hash header value. A random string of 3, 6 or 9 letters and digits is
        /// appended to apiKey and body, and the UTF-8 bytes are hashed with SHA-1. The random
        /// string's ASCII bytes are then placed in front of the 20-byte digest, and the combined
        /// bytes are encoded. Because of the random part, the same key and body give a different
        /// value on every call.
        /// </summary>
        private static string CreateSignature(string apiKey, string body)
        {
            const string alphabets = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            char[] charArray;
            using (var rng = RandomNumberGenerator.Create())
            {
                var randomBytes = new byte[1];
                rng.GetBytes(randomBytes);
                // One random byte picks the length: byte % 3 is 0, 1 or 2, so (n + 1) * 3 gives 3,
                // 6 or 9. A byte of 200 gives 200 % 3 = 2, hence 9 characters.
                charArray = new char[(randomBytes[0] % 3 + 1) * 3];
                randomBytes = new byte[charArray.Length];
                rng.GetBytes(randomBytes);
                for (var i = 0; i < charArray.Length; i++)
                {
                    // Each character is a random byte taken modulo the 62-character alphabet. A
                    // byte of 130 gives 130 % 62 = 6, which is the letter G.
                    charArray[i] = alphabets[randomBytes[i] % alphabets.Length];
                }
            }
            var randomString = new string(charArray);

            // The order is fixed: key, then body, then random string. The body here must be the
            // same string that is set as the request body.
            var source = apiKey + body + randomString;
            var bytes = Encoding.UTF8.GetBytes(source);
            var digest = new SHA1Managed().ComputeHash(bytes);
            // Every alphabet character is ASCII, so the prefix takes one byte per character. A
            // 9-character prefix plus the digest makes 29 bytes in destination.
            var randomStringBytes = Encoding.ASCII.GetBytes(randomString);
            var destination = new byte[randomStringBytes.Length + digest.Length];
            Buffer.BlockCopy(randomStringBytes, 0, destination, 0, randomStringBytes.Length);
            Buffer.BlockCopy(digest, 0, destination, randomStringBytes.Length, digest.Length);
            // Encoding uses the Vita Core Util Convert helper, named fully to avoid the
            // System.Convert class that the using System directive brings in.
            return Braribex.Vita.Core.Util.Convert.ToBase64String(destination);
        }

        /// <summary>
        /// Blocking twin of CreateSubscriptionOrderFromUriAsync. Signing, status mapping and the
        /// retry on an Ok with a blank body are all the same.
        /// </summary>
        private static CreateSubscriptionOrderResult CreateSubscriptionOrderFromUri(AccountProxy accountProxy, string appId, string appKey, string currency, SubscriptionOrderData orderData, Uri uri)
        {
            var retryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var remainingRetryCount = retryCount; remainingRetryCount >= 0; remainingRetryCount--)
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
                    return new CreateSubscriptionOrderResult
                    {
                        Status = CreateSubscriptionOrderStatus.InvalidUri
                    };
                }

                var body = GetCreateSubscriptionOrderBody(appId, currency, orderData);
                var signature = CreateSignature(appKey, body);
                var serviceResponse = serviceRequest
                    .SetVerb("POST")
                    .SetBody(body)
                    .SetContentType("application/json")
                    .SetCustomHeader(CustomHeaderBraribexHash, signature)
                    .Process();

                content = serviceResponse.Content;
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok && !string.IsNullOrWhiteSpace(content))
                {
                    return ParseCreateSubscriptionOrderResult(appId, currency, orderData, content);
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new CreateSubscriptionOrderResult
                    {
                        Status = CreateSubscriptionOrderStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new CreateSubscriptionOrderResult
                    {
                        Status = CreateSubscriptionOrderStatus.ServerError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new CreateSubscriptionOrderResult
                    {
                        Status = CreateSubscriptionOrderStatus.ServerNotAvailable,
                        ServerError = ParseErrorCode(content)
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Unknown)
                {
                    return new CreateSubscriptionOrderResult
                    {
                        Status = CreateSubscriptionOrderStatus.ServerError,
                        ServerError = ParseErrorCode(content)
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                continue;
            }

            Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Unexpected response: " + content, "CreateSubscriptionOrderFromUri");
            return new CreateSubscriptionOrderResult();
        }

        /// <summary>
        /// Base URI precedence: first the BraribexTellemexPlatformStoreQuickpayBaseUri config
        /// value. Next comes the country's quickpay base URI, passed as that config default. When
        /// both are blank, the built-in StoreQuickpayBaseUri is used. Trailing slashes are trimmed
        /// so the path, which begins with a slash, joins with exactly one.
        /// </summary>
        private static Uri DoGetCancelSubscriptionServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
        {
            var uriString = Config.GetInstance().Get("BraribexTellemexPlatformStoreQuickpayBaseUri", countrySettings?.GetServiceBaseUri(Label)?.ToString());
            if (string.IsNullOrWhiteSpace(uriString))
            {
                uriString = FeatureFactory.Internal.StoreQuickpayBaseUri;
            }

            return new Uri(string.Format(uriString.TrimEnd('/') + CancelSubscriptionUriPath));
        }

        /// <summary>
        /// Same precedence as the cancel builder, ending in the create purchase order path.
        /// </summary>
        private static Uri DoGetCreatePurchaseOrderServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
        {
            var uriString = Config.GetInstance().Get("BraribexTellemexPlatformStoreQuickpayBaseUri", countrySettings?.GetServiceBaseUri(Label)?.ToString());
            if (string.IsNullOrWhiteSpace(uriString))
            {
                uriString = FeatureFactory.Internal.StoreQuickpayBaseUri;
            }

            return new Uri(string.Format(uriString.TrimEnd('/') + CreatePurchaseOrderUriPath));
        }

        /// <summary>
        /// Same precedence, ending in the create subscription order path.
        /// </summary>
        private static Uri DoGetCreateSubscriptionOrderServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
        {
            var uriString = Config.GetInstance().Get("BraribexTellemexPlatformStoreQuickpayBaseUri", countrySettings?.GetServiceBaseUri(Label)?.ToString());
            if (string.IsNullOrWhiteSpace(uriString))
            {
                uriString = FeatureFactory.Internal.StoreQuickpayBaseUri;
            }

            return new Uri(string.Format(uriString.TrimEnd('/') + CreateSubscriptionOrderUriPath));
        }

        /// <summary>
        /// Fills the four query placeholders in order: app id, status description, from and size.
        /// For app id a1, from 20 and size 20, the query reads
        /// app_id=a1&amp;status=&lt;description&gt;&amp;from=20&amp;size=20. string.Format inserts
        /// each value as given.
        /// </summary>
        private static Uri DoGetGetPurchaseOrderListServiceUriWith(CountrySettingManager.CountrySettings countrySettings, string appId, PurchaseOrderStatus orderStatus, int from, int size)
        {
            var uriString = Config.GetInstance().Get("BraribexTellemexPlatformStoreQuickpayBaseUri", countrySettings?.GetServiceBaseUri(Label)?.ToString());
            if (string.IsNullOrWhiteSpace(uriString))
            {
                uriString = FeatureFactory.Internal.StoreQuickpayBaseUri;
            }

            return new Uri(string.Format(uriString.TrimEnd('/') + GetPurchaseOrderListUriPathTemplate, appId, orderStatus.GetDescription(), from, size));
        }

        /// <summary>
        /// The app id fills the single placeholder in the key path, so each app has its own key URI
        /// and therefore its own cache entry.
        /// </summary>
        private static Uri DoGetGetPublicKeyServiceUriWith(CountrySettingManager.CountrySettings countrySettings, string appId)
        {
            var uriString = Config.GetInstance().Get("BraribexTellemexPlatformStoreQuickpayBaseUri", countrySettings?.GetServiceBaseUri(Label)?.ToString());
            if (string.IsNullOrWhiteSpace(uriString))
            {
                uriString = FeatureFactory.Internal.StoreQuickpayBaseUri;
            }

            return new Uri(string.Format(uriString.TrimEnd('/') + GetPublicKeyUriPathTemplate, appId));
        }

        /// <summary>
        /// Same precedence, ending in the single purchase query path.
        /// </summary>
        private static Uri DoGetGetPurchaseOrderServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
        {
            var uriString = Config.GetInstance().Get("BraribexTellemexPlatformStoreQuickpayBaseUri", countrySettings?.GetServiceBaseUri(Label)?.ToString());
            if (string.IsNullOrWhiteSpace(uriString))
            {
                uriString = FeatureFactory.Internal.StoreQuickpayBaseUri;
            }

            return new Uri(string.Format(uriString.TrimEnd('/') + GetPurchaseOrderUriPath));
        }

        /// <summary>
        /// Same precedence, ending in the subscription list query path.
        /// </summary>
        private static Uri DoGetGetSubscriptionOrderListServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
        {
            var uriString = Config.GetInstance().Get("BraribexTellemexPlatformStoreQuickpayBaseUri", countrySettings?.GetServiceBaseUri(Label)?.ToString());
            if (string.IsNullOrWhiteSpace(uriString))
            {
                uriString = FeatureFactory.Internal.StoreQuickpayBaseUri;
            }

            return new Uri(string.Format(uriString.TrimEnd('/') + GetSubscriptionOrderListUriPath));
        }

        /// <summary>
        /// Returns InvalidData when there is no account id or when nothing non-blank decrypts from
        /// the stored entry. OnGetPublicKey treats either case as a cache miss and goes to the
        /// network.
        /// </summary>
        private static GetPublicKeyResult DoGetPublicKeyFromPreferences(Preferences preferences, AccountProxy accountProxy, string url, string appId)
        {
            var accountId = accountProxy?.GetId();
            if (string.IsNullOrWhiteSpace(accountId))
            {
                return new GetPublicKeyResult
                {
                    Status = GetPublicKeyStatus.InvalidData
                };
            }

            var k = GetChecksumKey(accountId, appId, url, "publicKey");
            // ParseString may give null for an entry that is not stored. The null-conditional then
            // skips decryption and the blank check reports a miss.
            var publicKey = preferences.ParseString(k + KeySuffixData)?.DecryptFromHex();
            if (string.IsNullOrWhiteSpace(publicKey))
            {
                return new GetPublicKeyResult
                {
                    Status = GetPublicKeyStatus.InvalidData
                };
            }

            return new GetPublicKeyResult
            {
                PublicKey = publicKey,
                Status = GetPublicKeyStatus.Ok
            };
        }

        /// <summary>
        /// Same precedence, ending in the purchase confirmation path.
        /// </summary>
        private static Uri DoGetPurchaseServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
        {
            var uriString = Config.GetInstance().Get("BraribexTellemexPlatformStoreQuickpayBaseUri", countrySettings?.GetServiceBaseUri(Label)?.ToString());
            if (string.IsNullOrWhiteSpace(uriString))
            {
                uriString = FeatureFactory.Internal.StoreQuickpayBaseUri;
            }

            return new Uri(string.Format(uriString.TrimEnd('/') + PurchaseUriPath));
        }

        /// <summary>
        /// Same precedence, ending in the subscribe path.
        /// </summary>
        private static Uri DoGetSubscribeServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
        {
            var uriString = Config.GetInstance().Get("BraribexTellemexPlatformStoreQuickpayBaseUri", countrySettings?.GetServiceBaseUri(Label)?.ToString());
            if (string.IsNullOrWhiteSpace(uriString))
            {
                uriString = FeatureFactory.Internal.StoreQuickpayBaseUri;
            }

            return new Uri(string.Format(uriString.TrimEnd('/') + SubscribeUriPath));
        }

        /// <summary>
        /// app_id falls back to the caller's appId when the order carries none. Every field is left
        /// out when blank, so a null orderInfo with a blank appId yields an empty JSON object.
        /// </summary>
        private static string GetCancelSubscriptionBody(string appId, SubscriptionOrderInfo orderInfo)
        {
            var jsonObject = JsonFactory.GetInstance().CreateJsonObject();

            var value = orderInfo?.AppId;
            if (string.IsNullOrWhiteSpace(value))
            {
                value = appId;
            }

            if (!string.IsNullOrWhiteSpace(value))
            {
                jsonObject.Put("app_id", value);
            }

            value = orderInfo?.OrderId;
            if (!string.IsNullOrWhiteSpace(value))
            {
                jsonObject.Put("order_id", value);
            }

            value = orderInfo?.SubscriptionId;
            if (!string.IsNullOrWhiteSpace(value))
            {
                jsonObject.Put("subscription_id", value);
            }

            return jsonObject.ToString();
        }

        /// <summary>
        /// Blocking counterpart of the async getter. It reads country settings with the blocking
        /// call and applies the cancel builder's precedence.
        /// </summary>
        private static Uri GetCancelSubscriptionServiceUriWith(AccountProxy accountProxy)
        {
            var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager()
                .GetCountrySettings();
            return DoGetCancelSubscriptionServiceUriWith(countrySettings);
        }

        /// <summary>
        /// Joins the parts with underscores before hashing. For account A, app B and URL U, the
        /// hashed text is A_B_U_publicKey, and callers add the _data or _tms suffix to the
        /// resulting hex.
        /// </summary>
        private static string GetChecksumKey(string accountId, string appId, string url, string type)
        {
            return Sha1.GetInstance().GenerateInHex(accountId + "_" + appId + "_" + url + "_" + type);
        }

        /// <summary>
        /// Accepts the configured count only from 0 to ten times the built-in default. With a
        /// default of 3, a setting of 20 is kept while 50 or −1 falls back to 3. If the default
        /// itself were 0, any positive setting would be reset to 0.
        /// </summary>
        private static int GetConnectionRetryCount()
        {
            var defaultCount = FeatureFactory.Internal.StoreQuickpayConnectionRetryCount;
            var count = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreQuickpayConnectionRetryCount", defaultCount);
            if (count < 0 || count > defaultCount * 10)
            {
                count = defaultCount;
            }

            return count;
        }

        /// <summary>
        /// Accepts the configured interval from 0 up to a thousand times the built-in default. With
        /// a default of 5 seconds, anything above 5000 or below 0 falls back to 5, and 0 means
        /// retries follow with no wait.
        /// </summary>
        private static int GetConnectionRetryIntervalInSec()
        {
            var defaultIntervalInSec = FeatureFactory.Internal.StoreQuickpayConnectionRetryIntervalInSec;
            var intervalInSec = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreQuickpayConnectionRetryIntervalInSec", defaultIntervalInSec);
            if (intervalInSec < 0 || intervalInSec > defaultIntervalInSec * 1000)
            {
                intervalInSec = defaultIntervalInSec;
            }

            return intervalInSec;
        }

        /// <summary>
        /// Always writes app_id, price, currency and timezone, even when blank. user_data and
        /// expire_time are added only when set.
        /// </summary>
        private static string GetCreatePurchaseOrderBody(string appId, string currency, string price, string userData, long expireTime)
        {
            // timezone is the local UTC offset in milliseconds, so UTC+9 gives 32400000 and UTC−5
            // gives −18000000. The cast to long drops any fraction.
            var jsonObject = JsonFactory.GetInstance().CreateJsonObject()
                .Put("app_id", appId)
                .Put("price", price)
                .Put("currency", currency)
                .Put("timezone", (long)DateTimeOffset.Now.Offset.TotalMilliseconds);
            if (!string.IsNullOrWhiteSpace(userData))
            {
                jsonObject.Put("user_data", userData);
            }

            // The only shown caller passes 0, so expire_time never appears in a request from this
            // class.
            if (expireTime > 0L)
            {
                jsonObject.Put("expire_time", expireTime);
            }

            return jsonObject.ToString();
        }

        /// <summary>
        /// app_id and timezone are always present. Currency, price and plan_id are added only when
        /// non-blank, and the period fields only when their values are positive.
        /// </summary>
        private static string GetCreateSubscriptionOrderBody(string appId, string currency, SubscriptionOrderData orderData)
        {
            var jsonObject = JsonFactory.GetInstance().CreateJsonObject()
                .Put("app_id", appId)
                .Put("timezone", (long)DateTimeOffset.Now.Offset.TotalMilliseconds);
            if (!string.IsNullOrWhiteSpace(currency))
            {
                jsonObject.Put("currency", currency);
            }

            var value = orderData?.Price;
            if (!string.IsNullOrWhiteSpace(value))
            {
                jsonObject.Put("price", value);
            }

            value = orderData?.PlanId;
            if (!string.IsNullOrWhiteSpace(value))
            {
                jsonObject.Put("plan_id", value);
            }

            // A period becomes a nested object with time_type, the description of its Type, and
            // value. It is sent only when the period exists and its Value is above 0. A
            // monthly-style period with Value 1 gives {"time_type": <description>, "value": 1}.
            var freeTrialPeriod = orderData?.FreeTrialPeriod;
            var i = freeTrialPeriod?.Value ?? 0;
            if (freeTrialPeriod != null && i > 0)
            {
                var subJsonObject = JsonFactory.GetInstance().CreateJsonObject()
                    .Put("time_type", freeTrialPeriod.Type.GetDescription())
                    .Put("value", i);
                jsonObject.Put("free_trial_period", subJsonObject);
            }

            var chargePeriod = orderData?.ChargePeriod;
            var j = chargePeriod?.Value ?? 0;
            if (chargePeriod != null && j > 0)
            {
                var subJsonObject = JsonFactory.GetInstance().CreateJsonObject()
                    .Put("time_type", chargePeriod.Type.GetDescription())
                    .Put("value", j);
                jsonObject.Put("charge_period", subJsonObject);
            }

            // A null orderData or a count of 0 or less leaves number_of_charge_period out.
            var k = orderData?.NumberOfChargePeriod ?? 0;
            if (k > 0)
            {
                jsonObject.Put("number_of_charge_period", k);
            }

            return jsonObject.ToString();
        }

        private static Uri GetCreatePurchaseOrderServiceUriWith(AccountProxy accountProxy)
        {
            var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager()
                .GetCountrySettings();
            return DoGetCreatePurchaseOrderServiceUriWith(countrySettings);
        }

        private static Uri GetCreateSubscriptionOrderServiceUriWith(AccountProxy accountProxy)
        {
            var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager()
                .GetCountrySettings();
            return DoGetCreateSubscriptionOrderServiceUriWith(countrySettings);
        }

        /// <summary>
        /// Blocking counterpart of GetCurrencyNameAsync, with the same empty-string result when the
        /// currency name cannot be read.
        /// </summary>
        private static string GetCurrencyName(AccountProxy accountProxy)
        {
            var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager()
                .GetCountrySettings();
            return JsonFactory.GetInstance().GetJsonObject(countrySettings?.Get("currency"))?.ParseString("name") ?? string.Empty;
        }

        /// <summary>
        /// Blocking counterpart of the async key URI getter. The app id is part of the URI and
        /// therefore of the cache key.
        /// </summary>
        private static Uri GetGetPublicKeyServiceUriWith(AccountProxy accountProxy, string appId)
        {
            var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager()
                .GetCountrySettings();
            return DoGetGetPublicKeyServiceUriWith(countrySettings, appId);
        }

        /// <summary>
        /// All three fields are always written, even when appId or purchaseId is blank; the
        /// server's reply decides what happens then.
        /// </summary>
        private static string GetGetPurchaseBody(string appId, string purchaseId)
        {
            return JsonFactory.GetInstance().CreateJsonObject()
                .Put("app_id", appId)
                .Put("purchase_id", purchaseId)
                .Put("timezone", (long)DateTimeOffset.Now.Offset.TotalMilliseconds)
                .ToString();
        }

        private static Uri GetGetPurchaseOrderListServiceUriWith(AccountProxy accountProxy, string appId, PurchaseOrderStatus orderStatus, int from, int size)
        {
            var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager()
                .GetCountrySettings();
            return DoGetGetPurchaseOrderListServiceUriWith(countrySettings, appId, orderStatus, from, size);
        }

        private static Uri GetGetPurchaseOrderServiceUriWith(AccountProxy accountProxy)
        {
            var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager()
                .GetCountrySettings();
            return DoGetGetPurchaseOrderServiceUriWith(countrySettings);
        }

        /// <summary>
        /// subscription_id is optional; leaving it out sends only app_id, while app_id is written
        /// even when blank.
        /// </summary>
        private static string GetGetSubscriptionListBody(string appId, string subscriptionId)
        {
            var jsonObject = JsonFactory.GetInstance().CreateJsonObject()
                .Put("app_id", appId);
            if (!string.IsNullOrWhiteSpace(subscriptionId))
            {
                jsonObject.Put("subscription_id", subscriptionId);
            }

            return jsonObject.ToString();
        }

        private static Uri GetGetSubscriptionOrderListServiceUriWith(AccountProxy accountProxy)
        {
            var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager()
                .GetCountrySettings();
            return DoGetGetSubscriptionOrderListServiceUriWith(countrySettings);
        }

        /// <summary>
        /// Blocking counterpart of GetPublicKeyFromPreferencesAsync. It loads the quickpay
        /// preferences synchronously and shares the lookup logic.
        /// </summary>
        private static GetPublicKeyResult GetPublicKeyFromPreferences(AccountProxy accountProxy, string url, string appId)
        {
            var preferences = PreferenceFactory
                .GetInstance<PreferenceFactoryImpl>()
                .LoadPreferences(Label);
            return DoGetPublicKeyFromPreferences(preferences, accountProxy, url, appId);
        }

        /// <summary>
        /// Blocking twin of GetPublicKeyFromUriAsync. It sends the same unsigned GET and requires a
        /// non-blank apiKey in an Ok response.
        /// </summary>
        private static GetPublicKeyResult GetPublicKeyFromUri(AccountProxy accountProxy, Uri uri)
        {
            var retryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var remainingRetryCount = retryCount; remainingRetryCount >= 0; remainingRetryCount--)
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
                    return new GetPublicKeyResult
                    {
                        Status = GetPublicKeyStatus.InvalidUri
                    };
                }

                var serviceResponse = serviceRequest.SetVerb("GET").SetContentType("application/json").Process();
                content = serviceResponse.Content;
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    if (string.IsNullOrWhiteSpace(content))
                    {
                        return new GetPublicKeyResult
                        {
                            Status = GetPublicKeyStatus.InvalidResponse
                        };
                    }

                    var publicKey = JsonFactory.GetInstance().GetJsonObject(content)?.ParseString("apiKey");
                    if (string.IsNullOrWhiteSpace(publicKey))
                    {
                        return new GetPublicKeyResult
                        {
                            Status = GetPublicKeyStatus.InvalidResponse
                        };
                    }

                    return new GetPublicKeyResult
                    {
                        PublicKey = publicKey,
                        Status = GetPublicKeyStatus.Ok
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetPublicKeyResult
                    {
                        Status = GetPublicKeyStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetPublicKeyResult
                    {
                        Status = GetPublicKeyStatus.ServerError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetPublicKeyResult
                    {
                        Status = GetPublicKeyStatus.PublicKeyNotAvailable
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                continue;
            }

            Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Unexpected response: " + content, "GetPublicKeyFromUri");
            return new GetPublicKeyResult();
        }

        /// <summary>
        /// timezone is always written first. app_id, order_id, purchase_id and the PIN code as
        /// pincode are each added only when non-blank.
        /// </summary>
        private static string GetPurchaseBody(PurchaseOrderInfo orderInfo, string pinCode)
        {
            var jsonObject = JsonFactory.GetInstance().CreateJsonObject()
                .Put("timezone", (long)DateTimeOffset.Now.Offset.TotalMilliseconds);

            var value = orderInfo?.AppId;
            if (!string.IsNullOrWhiteSpace(value))
            {
                jsonObject.Put("app_id", value);
            }

            value = orderInfo?.OrderId;
            if (!string.IsNullOrWhiteSpace(value))
            {
                jsonObject.Put("order_id", value);
            }

            value = orderInfo?.PurchaseId;
            if (!string.IsNullOrWhiteSpace(value))
            {
                jsonObject.Put("purchase_id", value);
            }

            if (!string.IsNullOrWhiteSpace(pinCode))
            {
                jsonObject.Put("pincode", pinCode);
            }

            return jsonObject.ToString();
        }

        /// <summary>
        /// Blocking twin of GetPurchaseOrderFromUriAsync, with the same signed body and status
        /// mapping.
        /// </summary>
        private static GetPurchaseOrderResult GetPurchaseOrderFromUri(AccountProxy accountProxy, string appId, string appKey, string purchaseId, Uri uri)
        {
            var retryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var remainingRetryCount = retryCount; remainingRetryCount >= 0; remainingRetryCount--)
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
                    return new GetPurchaseOrderResult
                    {
                        Status = GetPurchaseOrderStatus.InvalidUri
                    };
                }

                var body = GetGetPurchaseBody(appId, purchaseId);
                var serviceResponse = serviceRequest
                    .SetVerb("POST")
                    .SetBody(body)
                    .SetContentType("application/json")
                    .SetCustomHeader(CustomHeaderBraribexHash, CreateSignature(appKey, body))
                    .Process();

                content = serviceResponse.Content;
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok && !string.IsNullOrWhiteSpace(content))
                {
                    return ParseGetPurchaseOrderResult(content);
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetPurchaseOrderResult
                    {
                        Status = GetPurchaseOrderStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetPurchaseOrderResult
                    {
                        Status = GetPurchaseOrderStatus.ServerError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetPurchaseOrderResult
                    {
                        Status = GetPurchaseOrderStatus.PurchaseNotAvailable,
                        ServerError = ParseErrorCode(content)
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Unknown)
                {
                    return new GetPurchaseOrderResult
                    {
                        Status = GetPurchaseOrderStatus.ServerError,
                        ServerError = ParseErrorCode(content)
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                continue;
            }

            Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Unexpected response: " + content, "GetPurchaseOrderFromUri");
            return new GetPurchaseOrderResult();
        }

        /// <summary>
        /// Blocking twin of the async paging loop, with the same index arithmetic. Any failed page
        /// ends collection and its own result is returned.
        /// </summary>
        private static GetPurchaseOrderListResult GetPurchaseOrderListFromUri(AccountProxy accountProxy, string appId, PurchaseOrderStatus orderStatus, int pageSize)
        {
            var result = new GetPurchaseOrderListResult
            {
                Status = GetPurchaseOrderListStatus.Ok
            };
            var toIndex = 0;
            var totalSize = 0;
            do
            {
                var r = GetPurchaseOrderListFromUri(accountProxy, appId, orderStatus, toIndex, pageSize);
                if (r.Status != GetPurchaseOrderListStatus.Ok)
                {
                    return r;
                }

                toIndex = Math.Max(toIndex, r.PurchaseOrderListToIndex + 1);
                totalSize = Math.Max(totalSize, r.PurchaseOrderListTotalSize);

                result.PurchaseOrderList.AddRange(r.PurchaseOrderList);
                result.PurchaseOrderListToIndex = toIndex;
                result.PurchaseOrderListTotalSize = totalSize;
            } while (toIndex < totalSize);

            return result;
        }

        /// <summary>
        /// Blocking twin of the per-page fetch. The URI is built first, then from and size are
        /// checked, and the request stays unsigned.
        /// </summary>
        private static GetPurchaseOrderListResult GetPurchaseOrderListFromUri(AccountProxy accountProxy, string appId, PurchaseOrderStatus orderStatus, int from, int size)
        {
            var serviceUri = GetGetPurchaseOrderListServiceUriWith(accountProxy, appId, orderStatus, from, size);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid get purchase list service URI", "GetPurchaseOrderListFromUri");
                return new GetPurchaseOrderListResult
                {
                    Status = GetPurchaseOrderListStatus.InvalidUri
                };
            }

            if (from < 0 || size <= 0)
            {
                return new GetPurchaseOrderListResult
                {
                    Status = GetPurchaseOrderListStatus.InvalidData
                };
            }

            var retryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var remainingRetryCount = retryCount; remainingRetryCount >= 0; remainingRetryCount--)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(serviceUri);
                if (serviceRequest == null)
                {
                    return new GetPurchaseOrderListResult
                    {
                        Status = GetPurchaseOrderListStatus.InvalidUri
                    };
                }

                var serviceResponse = serviceRequest.SetAccept("application/json").Process();
                content = serviceResponse.Content;
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok && !string.IsNullOrWhiteSpace(content))
                {
                    return ParseGetPurchaseOrderListResult(content, orderStatus);
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetPurchaseOrderListResult
                    {
                        Status = GetPurchaseOrderListStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetPurchaseOrderListResult
                    {
                        Status = GetPurchaseOrderListStatus.ServerError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetPurchaseOrderListResult
                    {
                        Status = GetPurchaseOrderListStatus.ServerNotAvailable,
                        ServerError = ParseErrorCode(content)
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Unknown)
                {
                    return new GetPurchaseOrderListResult
                    {
                        Status = GetPurchaseOrderListStatus.ServerError,
                        ServerError = ParseErrorCode(content)
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Unexpected response: " + content, "GetPurchaseOrderListFromUri");
            return new GetPurchaseOrderListResult();
        }

        /// <summary>
        /// Same clamp as the retry count, up to ten times the built-in default. A configured 0
        /// passes the clamp and is later rejected by the per-page fetch.
        /// </summary>
        private static int GetPurchaseOrderListPageSize()
        {
            var defaultSize = FeatureFactory.Internal.StoreQuickpayPurchaseOrderListPageSize;
            var size = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreQuickpayPurchaseOrderListPageSize", defaultSize);
            if (size < 0 || size > defaultSize * 10)
            {
                size = defaultSize;
            }

            return size;
        }

        private static Uri GetPurchaseServiceUriWith(AccountProxy accountProxy)
        {
            var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager()
                .GetCountrySettings();
            return DoGetPurchaseServiceUriWith(countrySettings);
        }

        /// <summary>
        /// Unlike the purchase body, this body has no timezone field. app_id, subscription_id and
        /// pincode are each included only when non-blank.
        /// </summary>
        private static string GetSubscribeBody(SubscriptionOrderInfo orderInfo, string pinCode)
        {
            var jsonObject = JsonFactory.GetInstance().CreateJsonObject();

            var value = orderInfo?.AppId;
            if (!string.IsNullOrWhiteSpace(value))
            {
                jsonObject.Put("app_id", value);
            }

            value = orderInfo?.SubscriptionId;
            if (!string.IsNullOrWhiteSpace(value))
            {
                jsonObject.Put("subscription_id", value);
            }

            if (!string.IsNullOrWhiteSpace(pinCode))
            {
                jsonObject.Put("pincode", pinCode);
            }

            return jsonObject.ToString();
        }

        /// <summary>
        /// Blocking counterpart of the async subscribe URI getter, using the subscribe builder's
        /// precedence.
        /// </summary>
        private static Uri GetSubscribeServiceUriWith(AccountProxy accountProxy)
        {
            var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager()
                .GetCountrySettings();
            return DoGetSubscribeServiceUriWith(countrySettings);
        }

        /// <summary>
        /// Blocking twin of GetSubscriptionListFromUriAsync. An Ok body must be a JSON array of
        /// subscription orders.
        /// </summary>
        private static GetSubscriptionOrderListResult GetSubscriptionListFromUri(AccountProxy accountProxy, string appId, string appKey, string subscriptionId, Uri uri)
        {
            var retryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var remainingRetryCount = retryCount; remainingRetryCount >= 0; remainingRetryCount--)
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
                    return new GetSubscriptionOrderListResult
                    {
                        Status = GetSubscriptionOrderListStatus.InvalidUri
                    };
                }

                var body = GetGetSubscriptionListBody(appId, subscriptionId);
                var serviceResponse = serviceRequest
                    .SetVerb("POST")
                    .SetBody(body)
                    .SetContentType("application/json")
                    .SetCustomHeader(CustomHeaderBraribexHash, CreateSignature(appKey, body))
                    .Process();

                content = serviceResponse.Content;
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok && !string.IsNullOrWhiteSpace(content))
                {
                    return ParseGetSubscriptionOrderListResult(content);
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetSubscriptionOrderListResult
                    {
                        Status = GetSubscriptionOrderListStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetSubscriptionOrderListResult
                    {
                        Status = GetSubscriptionOrderListStatus.ServerError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetSubscriptionOrderListResult
                    {
                        Status = GetSubscriptionOrderListStatus.ServerNotAvailable,
                        ServerError = ParseErrorCode(content)
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Unknown)
                {
                    return new GetSubscriptionOrderListResult
                    {
                        Status = GetSubscriptionOrderListStatus.ServerError,
                        ServerError = ParseErrorCode(content)
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                continue;
            }

            Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Unexpected response: " + content, "GetSubscriptionListFromUri");
            return new GetSubscriptionOrderListResult();
        }

        /// <summary>
        /// Blocking version of cancellation: endpoint, then key, then the signed request. A null
        /// endpoint or a blank key returns InvalidData.
        /// </summary>
        protected override CancelSubscriptionResult OnCancelSubscription(SubscriptionOrderInfo orderInfo)
        {
            var serviceUri = GetCancelSubscriptionServiceUriWith(_accountProxy);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid cancel subscription service URI", "OnCancelSubscription");
                return new CancelSubscriptionResult
                {
                    Status = CancelSubscriptionStatus.InvalidData
                };
            }

            var publicKey = OnGetPublicKey(orderInfo.AppId).PublicKey;
            if (string.IsNullOrWhiteSpace(publicKey))
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid public key", "OnCancelSubscription");
                return new CancelSubscriptionResult
                {
                    Status = CancelSubscriptionStatus.InvalidData
                };
            }

            return CancelSubscriptionToUri(_accountProxy, orderInfo.AppId, publicKey, orderInfo, serviceUri);
        }

        /// <summary>
        /// Blocking version of purchase order creation with its own retry loop. A null endpoint or
        /// a blank key returns InvalidData, and the echoed currency, price and user data fill the
        /// returned order.
        /// </summary>
        protected override CreatePurchaseOrderResult OnCreatePurchaseOrder(string appId, string price, string userData)
        {
            var serviceUri = GetCreatePurchaseOrderServiceUriWith(_accountProxy);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid create purchase order service URI", "OnCreatePurchaseOrder");
                return new CreatePurchaseOrderResult
                {
                    Status = CreatePurchaseOrderStatus.InvalidData
                };
            }

            var publicKey = OnGetPublicKey(appId).PublicKey;
            if (string.IsNullOrWhiteSpace(publicKey))
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid public key", "OnCreatePurchaseOrder");
                return new CreatePurchaseOrderResult
                {
                    Status = CreatePurchaseOrderStatus.InvalidData
                };
            }

            var retryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var remainingRetryCount = retryCount; remainingRetryCount >= 0; remainingRetryCount--)
            {
                if (!_accountProxy.TokenVerifyManually())
                {
                    _accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = _accountProxy.GetServiceRequest(serviceUri);
                if (serviceRequest == null)
                {
                    return new CreatePurchaseOrderResult
                    {
                        Status = CreatePurchaseOrderStatus.InvalidUri
                    };
                }

                // Currency is read on every attempt, just as in the async version.
                var currency = GetCurrencyName(_accountProxy);
                var body = GetCreatePurchaseOrderBody(appId, currency, price, userData, 0L);
                var serviceResponse = serviceRequest
                    .SetVerb("POST")
                    .SetBody(body)
                    .SetContentType("application/json")
                    .SetCustomHeader(CustomHeaderBraribexHash, CreateSignature(publicKey, body))
                    .Process();

                content = serviceResponse.Content;
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok && !string.IsNullOrWhiteSpace(content))
                {
                    return ParseCreatePurchaseOrderResult(appId, currency, price, userData, content);
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new CreatePurchaseOrderResult
                    {
                        Status = CreatePurchaseOrderStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new CreatePurchaseOrderResult
                    {
                        Status = CreatePurchaseOrderStatus.ServerError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new CreatePurchaseOrderResult
                    {
                        Status = CreatePurchaseOrderStatus.PurchaseNotAvailable,
                        ServerError = ParseErrorCode(content)
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Unknown)
                {
                    return new CreatePurchaseOrderResult
                    {
                        Status = CreatePurchaseOrderStatus.ServerError,
                        ServerError = ParseErrorCode(content)
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                continue;
            }

            Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Unexpected response: " + content, "OnCreatePurchaseOrder");
            return new CreatePurchaseOrderResult();
        }

        /// <summary>
        /// Blocking version of subscription order creation. A null endpoint returns InvalidUri, a
        /// blank key returns InvalidData, and currency is read once before the loop.
        /// </summary>
        protected override CreateSubscriptionOrderResult OnCreateSubscriptionOrder(string appId, SubscriptionOrderData orderData)
        {
            var serviceUri = GetCreateSubscriptionOrderServiceUriWith(_accountProxy);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid create subscription order service URI", "OnCreateSubscriptionOrder");
                return new CreateSubscriptionOrderResult
                {
                    Status = CreateSubscriptionOrderStatus.InvalidUri
                };
            }

            var publicKey = OnGetPublicKey(appId).PublicKey;
            if (string.IsNullOrWhiteSpace(publicKey))
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid public key", "OnCreateSubscriptionOrder");
                return new CreateSubscriptionOrderResult
                {
                    Status = CreateSubscriptionOrderStatus.InvalidData
                };
            }

            var currency = GetCurrencyName(_accountProxy);
            return CreateSubscriptionOrderFromUri(_accountProxy, appId, publicKey, currency, orderData, serviceUri);
        }

        /// <summary>
        /// Blocking cache-first key lookup. A cached non-blank key is returned at once; otherwise
        /// the key is fetched, the fetch time recorded and storage attempted. The fetch result is
        /// returned whether or not storing succeeded.
        /// </summary>
        protected override GetPublicKeyResult OnGetPublicKey(string appId)
        {
            var serviceUri = GetGetPublicKeyServiceUriWith(_accountProxy, appId);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid get public key service URI", "OnGetPublicKey");
                return new GetPublicKeyResult
                {
                    Status = GetPublicKeyStatus.InvalidUri
                };
            }

            var result = GetPublicKeyFromPreferences(_accountProxy, serviceUri.ToString(), appId);
            if (result.Status == GetPublicKeyStatus.Ok)
            {
                return result;
            }

            var checkedTime = DateTime.UtcNow.ToTimestampInMilli();
            result = GetPublicKeyFromUri(_accountProxy, serviceUri);
            var isSaved = SetPublicKeyToPreferences(_accountProxy, serviceUri.ToString(), appId, result.PublicKey, checkedTime);
            if (!isSaved)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Can not save public key", "OnGetPublicKey");
            }

            return result;
        }

        /// <summary>
        /// Resolves the query endpoint and key, then sends the signed single-purchase query. A null
        /// endpoint returns InvalidUri and a blank key returns InvalidData.
        /// </summary>
        protected override GetPurchaseOrderResult OnGetPurchaseOrder(string appId, string purchaseId)
        {
            var serviceUri = GetGetPurchaseOrderServiceUriWith(_accountProxy);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid get purchase order service URI", "OnGetPurchaseOrder");
                return new GetPurchaseOrderResult
                {
                    Status = GetPurchaseOrderStatus.InvalidUri
                };
            }

            var publicKey = OnGetPublicKey(appId).PublicKey;
            if (string.IsNullOrWhiteSpace(publicKey))
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid public key", "OnGetPurchaseOrder");
                return new GetPurchaseOrderResult
                {
                    Status = GetPurchaseOrderStatus.InvalidData
                };
            }

            return GetPurchaseOrderFromUri(_accountProxy, appId, publicKey, purchaseId, serviceUri);
        }

        /// <summary>
        /// Reads the page size and runs the blocking paging loop; neither an endpoint nor a key is
        /// resolved up front.
        /// </summary>
        protected override GetPurchaseOrderListResult OnGetPurchaseOrderList(string appId, PurchaseOrderStatus orderStatus)
        {
            var pageSize = GetPurchaseOrderListPageSize();
            return GetPurchaseOrderListFromUri(_accountProxy, appId, orderStatus, pageSize);
        }

        /// <summary>
        /// Resolves the list endpoint and key, then posts the signed subscription list query;
        /// subscriptionId is optional.
        /// </summary>
        protected override GetSubscriptionOrderListResult OnGetSubscriptionOrderList(string appId, string subscriptionId)
        {
            var serviceUri = GetGetSubscriptionOrderListServiceUriWith(_accountProxy);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid get subscription order list service URI", "OnGetSubscriptionOrderList");
                return new GetSubscriptionOrderListResult
                {
                    Status = GetSubscriptionOrderListStatus.InvalidUri
                };
            }

            var publicKey = OnGetPublicKey(appId).PublicKey;
            if (string.IsNullOrWhiteSpace(publicKey))
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid public key", "OnGetSubscriptionOrderList");
                return new GetSubscriptionOrderListResult
                {
                    Status = GetSubscriptionOrderListStatus.InvalidData
                };
            }

            return GetSubscriptionListFromUri(_accountProxy, appId, publicKey, subscriptionId, serviceUri);
        }

        /// <summary>
        /// Blocking purchase confirmation. orderInfo is dereferenced for its app id, so it must not
        /// be null.
        /// </summary>
        protected override PurchaseResult OnPurchase(PurchaseOrderInfo orderInfo, string pinCode)
        {
            var serviceUri = GetPurchaseServiceUriWith(_accountProxy);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid purchase service URI", "OnPurchase");
                return new PurchaseResult
                {
                    Status = PurchaseStatus.InvalidUri
                };
            }

            var publicKey = OnGetPublicKey(orderInfo.AppId).PublicKey;
            if (string.IsNullOrWhiteSpace(publicKey))
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid public key", "OnPurchase");
                return new PurchaseResult
                {
                    Status = PurchaseStatus.InvalidData
                };
            }

            return PurchaseFromUri(_accountProxy, publicKey, orderInfo, pinCode, serviceUri);
        }

        /// <summary>
        /// Hands the account to the shared proxy and returns this instance so calls can be chained.
        /// </summary>
        protected override QuickpayManager OnSetAccount(Identity.Account account)
        {
            _accountProxy.SetAccount(account);
            return this;
        }

        /// <summary>
        /// Sets fallback account id and access token on the proxy. The account id also feeds the
        /// public key cache name, so changing it switches to a different cache entry.
        /// </summary>
        protected override QuickpayManager OnSetAccount(string accountId, string accountToken)
        {
            _accountProxy
                .SetFallbackAccountId(accountId)
                .SetFallbackAccessToken(accountToken);
            return this;
        }

        /// <summary>
        /// Blocking subscribe. The endpoint and key are resolved in the same order as purchase,
        /// with the subscribe body and parser.
        /// </summary>
        protected override SubscribeResult OnSubscribe(SubscriptionOrderInfo orderInfo, string pinCode)
        {
            var serviceUri = GetSubscribeServiceUriWith(_accountProxy);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid subscribe service URI", "OnSubscribe");
                return new SubscribeResult
                {
                    Status = SubscribeStatus.InvalidUri
                };
            }

            var publicKey = OnGetPublicKey(orderInfo.AppId).PublicKey;
            if (string.IsNullOrWhiteSpace(publicKey))
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid public key", "OnSubscribe");
                return new SubscribeResult
                {
                    Status = SubscribeStatus.InvalidData
                };
            }

            return SubscribeFromUri(_accountProxy, publicKey, orderInfo, pinCode, serviceUri);
        }

        /// <summary>
        /// Needs both order_id and purchase_id in the response, otherwise it returns
        /// InvalidResponse. All other fields of the returned order come from the request arguments,
        /// not from the response.
        /// </summary>
        private static CreatePurchaseOrderResult ParseCreatePurchaseOrderResult(string appId, string currency, string price, string userData, string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Empty response", "ParseCreatePurchaseOrderResult");
                return new CreatePurchaseOrderResult
                {
                    Status = CreatePurchaseOrderStatus.InvalidResponse
                };
            }

            var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
            if (jsonObject == null)
            {
                return new CreatePurchaseOrderResult
                {
                    Status = CreatePurchaseOrderStatus.InvalidResponse
                };
            }

            var orderId = jsonObject.ParseString("order_id");
            var purchaseId = jsonObject.ParseString("purchase_id");
            if (string.IsNullOrWhiteSpace(orderId) || string.IsNullOrWhiteSpace(purchaseId))
            {
                return new CreatePurchaseOrderResult
                {
                    Status = CreatePurchaseOrderStatus.InvalidResponse
                };
            }

            return new CreatePurchaseOrderResult
            {
                Order = new PurchaseOrderInfo
                {
                    AppId = appId,
                    Currency = currency,
                    OrderId = orderId,
                    Price = price,
                    PurchaseId = purchaseId,
                    UserData = userData
                },
                Status = CreatePurchaseOrderStatus.Ok
            };
        }

        /// <summary>
        /// Needs order_id and subscription_id from the response. Plan, price and period details are
        /// copied from orderData, which is dereferenced directly here.
        /// </summary>
        private static CreateSubscriptionOrderResult ParseCreateSubscriptionOrderResult(string appId, string currency, SubscriptionOrderData orderData, string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Empty response", "ParseCreateSubscriptionOrderResult");
                return new CreateSubscriptionOrderResult
                {
                    Status = CreateSubscriptionOrderStatus.InvalidResponse
                };
            }

            var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
            if (jsonObject == null)
            {
                return new CreateSubscriptionOrderResult
                {
                    Status = CreateSubscriptionOrderStatus.InvalidResponse
                };
            }

            var orderId = jsonObject.ParseString("order_id");
            var subscriptionId = jsonObject.ParseString("subscription_id");
            if (string.IsNullOrWhiteSpace(orderId) || string.IsNullOrWhiteSpace(subscriptionId))
            {
                return new CreateSubscriptionOrderResult
                {
                    Status = CreateSubscriptionOrderStatus.InvalidResponse
                };
            }

            return new CreateSubscriptionOrderResult
            {
                Order = new SubscriptionOrderInfo
                {
                    AppId = appId,
                    ChargePeriod = orderData.ChargePeriod,
                    Currency = currency,
                    FreeTrialPeriod = orderData.FreeTrialPeriod,
                    NumberOfChargePeriod = orderData.NumberOfChargePeriod,
                    OrderId = orderId,
                    PlanId = orderData.PlanId,
                    Price = orderData.Price,
                    SubscriptionId = subscriptionId
                },
                Status = CreateSubscriptionOrderStatus.Ok
            };
        }

        /// <summary>
        /// A blank body gives default(ServerError). Otherwise code and message are read from the
        /// JSON, and each becomes an empty string when the body is not a JSON object or the field
        /// is missing.
        /// </summary>
        private static ServerError ParseErrorCode(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return default(ServerError);
            }

            var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
            return new ServerError
            {
                Code = jsonObject?.ParseString("code") ?? string.Empty,
                Message = jsonObject?.ParseString("message") ?? string.Empty
            };
        }

        /// <summary>
        /// Reads the purchases array and the from, to and total fields. The paging loop uses to and
        /// total to pick the next start index and decide when to stop.
        /// </summary>
        private static GetPurchaseOrderListResult ParseGetPurchaseOrderListResult(string content, PurchaseOrderStatus orderStatus)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Empty response", "ParseGetPurchaseOrderListResult");
                return new GetPurchaseOrderListResult
                {
                    Status = GetPurchaseOrderListStatus.InvalidResponse
                };
            }

            var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
            if (jsonObject == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid response format: " + content, "ParseGetPurchaseOrderListResult");
                return new GetPurchaseOrderListResult
                {
                    Status = GetPurchaseOrderListStatus.InvalidResponse
                };
            }

            var purchaseOrderList = new List<PurchaseOrderInfo>();
            var jsonArray = jsonObject.ParseJsonArray("purchases");
            var size = jsonArray.Size();
            for (var i = 0; i < size; i++)
            {
                // Each array entry is turned back into a string and parsed again by the string
                // overload. Entries that parse to null are skipped, so the list can be shorter
                // than the array.
                var purchaseOrderInfo = ParsePurchaseOrderInfo(jsonArray.ParseJsonObject(i).ToString(), orderStatus);
                if (purchaseOrderInfo != null)
                {
                    purchaseOrderList.Add(purchaseOrderInfo);
                }
            }

            // The indices are copied as reported. The paging loop compares total against one past
            // to.
            return new GetPurchaseOrderListResult
            {
                PurchaseOrderListFromIndex = jsonObject.ParseInt("from"),
                PurchaseOrderListToIndex = jsonObject.ParseInt("to"),
                PurchaseOrderListTotalSize = jsonObject.ParseInt("total"),
                PurchaseOrderList = purchaseOrderList,
                Status = GetPurchaseOrderListStatus.Ok
            };
        }

        /// <summary>
        /// Parses the body as one purchase order with Unknown as the fallback status, and reports
        /// InvalidResponse when the body is not a JSON object.
        /// </summary>
        private static GetPurchaseOrderResult ParseGetPurchaseOrderResult(string content)
        {
            var purchaseOrderInfo = ParsePurchaseOrderInfo(content, PurchaseOrderStatus.Unknown);
            if (purchaseOrderInfo == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid response: " + content, "ParseGetPurchaseOrderResult");
                return new GetPurchaseOrderResult
                {
                    Status = GetPurchaseOrderStatus.InvalidResponse
                };
            }

            return new GetPurchaseOrderResult
            {
                Order = purchaseOrderInfo,
                Status = GetPurchaseOrderStatus.Ok
            };
        }

        /// <summary>
        /// The body must be a top-level JSON array, not an object. Entries that do not parse are
        /// left out of the list.
        /// </summary>
        private static GetSubscriptionOrderListResult ParseGetSubscriptionOrderListResult(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Empty response", "ParseGetSubscriptionOrderListResult");
                return new GetSubscriptionOrderListResult
                {
                    Status = GetSubscriptionOrderListStatus.InvalidResponse
                };
            }

            var jsonArray = JsonFactory.GetInstance().GetJsonArray(content);
            var size = jsonArray.Size();
            var subscriptionOrderList = new List<SubscriptionOrderInfo>();
            for (var i = 0; i < size; i++)
            {
                var subscriptionOrderInfo = ParseSubscriptionOrderInfo(jsonArray.ParseJsonObject(i));
                if (subscriptionOrderInfo != null)
                {
                    subscriptionOrderList.Add(subscriptionOrderInfo);
                }
            }

            return new GetSubscriptionOrderListResult
            {
                SubscriptionOrderList = subscriptionOrderList,
                Status = GetSubscriptionOrderListStatus.Ok
            };
        }

        /// <summary>
        /// Copies identifiers, price, currency and paid time directly from the JSON. Only status
        /// and user data have special handling below.
        /// </summary>
        private static PurchaseOrderInfo ParsePurchaseOrderInfo(JsonObject jsonObject, PurchaseOrderStatus defaultOrderStatus)
        {
            if (jsonObject == null)
            {
                return null;
            }

            var purchaseOrderInfo = new PurchaseOrderInfo
            {
                AppId = jsonObject.ParseString("app_id"),
                Currency = jsonObject.ParseString("currency"),
                OrderId = jsonObject.ParseString("order_id"),
                PaidTimestampInMilli = jsonObject.ParseLong("paid_timestamp"),
                Price = jsonObject.ParseString("price"),
                PurchaseId = jsonObject.ParseString("purchase_id")
            };

            // A missing status key takes the caller's default. A present key goes through
            // description matching, so an unrecognised value becomes Unknown instead of the
            // default.
            if (!jsonObject.HasKey("status"))
            {
                purchaseOrderInfo.Status = defaultOrderStatus;
            }
            else
            {
                purchaseOrderInfo.Status = ConvertPurchaseOrderStatusFrom(jsonObject.ParseString("status"));
            }

            // UserData is set only when the key exists, so otherwise it keeps the value
            // PurchaseOrderInfo gives it by default.
            if (jsonObject.HasKey("user_data"))
            {
                purchaseOrderInfo.UserData = jsonObject.ParseString("user_data");
            }

            return purchaseOrderInfo;
        }

        /// <summary>
        /// Returns null when the content is not a JSON object, which callers turn into
        /// InvalidResponse or skip.
        /// </summary>
        private static PurchaseOrderInfo ParsePurchaseOrderInfo(string content, PurchaseOrderStatus defaultOrderStatus)
        {
            var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
            if (jsonObject == null)
            {
                return null;
            }

            return ParsePurchaseOrderInfo(jsonObject, defaultOrderStatus);
        }

        /// <summary>
        /// Blank content and non-object content both give InvalidResponse. Otherwise the order is
        /// returned with Ok, and its status defaults to Unknown.
        /// </summary>
        private static PurchaseResult ParsePurchaseResult(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Empty response", "ParsePurchaseResult");
                return new PurchaseResult
                {
                    Status = PurchaseStatus.InvalidResponse
                };
            }

            var purchaseOrderInfo = ParsePurchaseOrderInfo(content, PurchaseOrderStatus.Unknown);
            if (purchaseOrderInfo == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid response format", "ParsePurchaseResult");
                return new PurchaseResult
                {
                    Status = PurchaseStatus.InvalidResponse
                };
            }

            return new PurchaseResult
            {
                Order = purchaseOrderInfo,
                Status = PurchaseStatus.Ok
            };
        }

        /// <summary>
        /// Same shape as ParsePurchaseResult, using the subscription parser; blank or non-object
        /// content gives InvalidResponse.
        /// </summary>
        private static SubscribeResult ParseSubscribeResult(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Empty response", "ParseSubscribeResult");
                return new SubscribeResult
                {
                    Status = SubscribeStatus.InvalidResponse
                };
            }

            var subscriptionOrderInfo = ParseSubscriptionOrderInfo(content);
            if (subscriptionOrderInfo == null)
            {
                Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Invalid response format", "ParseSubscribeResult");
                return new SubscribeResult
                {
                    Status = SubscribeStatus.InvalidResponse
                };
            }

            return new SubscribeResult
            {
                Order = subscriptionOrderInfo,
                Status = SubscribeStatus.Ok
            };
        }

        /// <summary>
        /// There is no default status here. The parsed status string goes straight to
        /// ConvertSubscriptionOrderStatusFrom, and the charge and free trial periods are built by
        /// PeriodInfo.ConvertFrom from their nested objects.
        /// </summary>
        private static SubscriptionOrderInfo ParseSubscriptionOrderInfo(JsonObject jsonObject)
        {
            if (jsonObject == null)
            {
                return null;
            }

            return new SubscriptionOrderInfo
            {
                AppId = jsonObject.ParseString("app_id"),
                Currency = jsonObject.ParseString("currency"),
                ChargePeriod = PeriodInfo.ConvertFrom(jsonObject.ParseJsonObject("charge_period")),
                FreeTrialPeriod = PeriodInfo.ConvertFrom(jsonObject.ParseJsonObject("free_trial_period")),
                NumberOfChargePeriod = jsonObject.ParseInt("number_of_charge_period"),
                OrderId = jsonObject.ParseString("order_id"),
                PlanId = jsonObject.ParseString("plan_id"),
                PlanName = jsonObject.ParseString("plan_name"),
                Price = jsonObject.ParseString("price"),
                SubscribedTimestamp = jsonObject.ParseLong("subscribed_timestamp"),
                SubscriptionId = jsonObject.ParseString("subscription_id"),
                Status = ConvertSubscriptionOrderStatusFrom(jsonObject.ParseString("status"))
            };
        }

        /// <summary>
        /// Returns null for content that is not a JSON object, so ParseSubscribeResult reports
        /// InvalidResponse.
        /// </summary>
        private static SubscriptionOrderInfo ParseSubscriptionOrderInfo(string content)
        {
            var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
            if (jsonObject == null)
            {
                return null;
            }

            return ParseSubscriptionOrderInfo(jsonObject);
        }

        /// <summary>
        /// Blocking twin of PurchaseFromUriAsync, including the InsufficientPermission branch that
        /// reports ServerError with the parsed server error.
        /// </summary>
        private static PurchaseResult PurchaseFromUri(AccountProxy accountProxy, string appKey, PurchaseOrderInfo orderInfo, string pinCode, Uri uri)
        {
            var retryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var remainingRetryCount = retryCount; remainingRetryCount >= 0; remainingRetryCount--)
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
                    return new PurchaseResult
                    {
                        Status = PurchaseStatus.InvalidUri
                    };
                }

                var body = GetPurchaseBody(orderInfo, pinCode);
                var serviceResponse = serviceRequest
                    .SetVerb("POST")
                    .SetBody(body)
                    .SetContentType("application/json")
                    .SetCustomHeader(CustomHeaderBraribexHash, CreateSignature(appKey, body))
                    .Process();

                content = serviceResponse.Content;
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok && !string.IsNullOrWhiteSpace(content))
                {
                    return ParsePurchaseResult(content);
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new PurchaseResult
                    {
                        Status = PurchaseStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new PurchaseResult
                    {
                        Status = PurchaseStatus.ServerError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.InsufficientPermission)
                {
                    return new PurchaseResult
                    {
                        Status = PurchaseStatus.ServerError,
                        ServerError = ParseErrorCode(content)
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new PurchaseResult
                    {
                        Status = PurchaseStatus.ServerNotAvailable,
                        ServerError = ParseErrorCode(content)
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Unknown)
                {
                    return new PurchaseResult
                    {
                        Status = PurchaseStatus.ServerError,
                        ServerError = ParseErrorCode(content)
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                continue;
            }

            Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Unexpected response: " + content, "PurchaseFromUri");
            return new PurchaseResult();
        }

        /// <summary>
        /// Blocking twin of SetPublicKeyToPreferencesAsync. It validates the same four values,
        /// writes timestamp and encrypted key together, and returns the result of Commit.
        /// </summary>
        private static bool SetPublicKeyToPreferences(AccountProxy accountProxy, string url, string appId, string publicKey, long checkedTime)
        {
            var accountId = accountProxy?.GetId();
            if (string.IsNullOrWhiteSpace(accountId)
                || string.IsNullOrWhiteSpace(url)
                || string.IsNullOrWhiteSpace(appId)
                || string.IsNullOrWhiteSpace(publicKey))
            {
                return false;
            }

            var preferences = PreferenceFactory
                .GetInstance<PreferenceFactoryImpl>()
                .LoadPreferences(Label);
            var k = GetChecksumKey(accountId, appId, url, "publicKey");
            return preferences
                .Put(k + KeySuffixTimestampInMilli, checkedTime)
                .Put(k + KeySuffixData, publicKey.EncryptToHex())
                .Commit();
        }

        /// <summary>
        /// Blocking twin of SubscribeFromUriAsync, with the same signed body and the same
        /// InsufficientPermission mapping.
        /// </summary>
        private static SubscribeResult SubscribeFromUri(AccountProxy accountProxy, string appKey, SubscriptionOrderInfo orderInfo, string pinCode, Uri uri)
        {
            var retryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var remainingRetryCount = retryCount; remainingRetryCount >= 0; remainingRetryCount--)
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
                    return new SubscribeResult
                    {
                        Status = SubscribeStatus.InvalidUri
                    };
                }

                var body = GetSubscribeBody(orderInfo, pinCode);
                var serviceResponse = serviceRequest
                    .SetVerb("POST")
                    .SetBody(body)
                    .SetContentType("application/json")
                    .SetCustomHeader(CustomHeaderBraribexHash, CreateSignature(appKey, body))
                    .Process();

                content = serviceResponse.Content;
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok && !string.IsNullOrWhiteSpace(content))
                {
                    return ParseSubscribeResult(content);
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new SubscribeResult
                    {
                        Status = SubscribeStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new SubscribeResult
                    {
                        Status = SubscribeStatus.ServerError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.InsufficientPermission)
                {
                    return new SubscribeResult
                    {
                        Status = SubscribeStatus.ServerError,
                        ServerError = ParseErrorCode(content)
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new SubscribeResult
                    {
                        Status = SubscribeStatus.ServerNotAvailable,
                        ServerError = ParseErrorCode(content)
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Unknown)
                {
                    return new SubscribeResult
                    {
                        Status = SubscribeStatus.ServerError,
                        ServerError = ParseErrorCode(content)
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                continue;
            }

            // Reached after every attempt ended in a failed token check or an unmapped status. The
            // log line shows the last response body, and the result keeps its default field
            // values.
            Logger.GetInstance(typeof(DefaultQuickpayManager)).Error("Unexpected response: " + content, "SubscribeFromUri");
            return new SubscribeResult();
        }
    }
}
