/*
 * Requests a free purchase of a product for the current account and turns the service's reply into
 * a GetPurchaseFreeResult. The entry points build the endpoint from Config and hand it to a retry
 * loop. The loop verifies the token and POSTs a JSON body built from the account's country
 * settings. It then breaks out with a non-empty Ok body, returns early with a mapped failure, or
 * waits and tries again. A successful body is parsed into order ids, while a 403 body is searched
 * for a product error code; blocking and async variants share these parsing and configuration
 * helpers.
 */
namespace Braribex.Tellemex.Platform.Store
{
    using System;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using Vita.Core.Config;
    using Vita.Core.Json;
    using Vita.Core.Log;
    using Identity;
    using Util;

    internal class DefaultOrderManager : OrderManager
    {
        private const string GetPurchaseFreeUriPath = "/api/order-entrance/v1/guest/payment/purchase/free";

        /// <summary>
        /// Shared by every request. Its account is set through the OnSetAccount overloads and is
        /// used both for token checks and for the country settings that go into the body.
        /// </summary>
        private readonly AccountProxy _accountProxy;

        protected override async Task<GetPurchaseFreeResult> OnPurchaseFreeAsync(string productId)
        {
            var uri = GetPurchaseFreeServiceUri();
            if (uri == null)
            {
                Logger.GetInstance(typeof (DefaultOrderManager))
                    .Error("Invalid purchase free service URI in async", "OnPurchaseFreeAsync");
                return new GetPurchaseFreeResult {Status = PurchaseFreeStatus.InvalidUri};
            }

            return await PurchaseFreeFromUriAsync(_accountProxy, productId, uri).ConfigureAwait(false);
        }

        /// <summary>
        /// Makes up to retry count plus one passes. The body is built once before the loop, so
        /// every attempt sends the same currency, country and locale.
        /// </summary>
        private static async Task<GetPurchaseFreeResult> PurchaseFreeFromUriAsync(AccountProxy accountProxy,
            string productId, Uri uri)
        {
            var connectionRetryCount = GetConnectionRetryCount();
            var connectionRetryInterval = GetConnectionRetryIntervalInSec();
            var body = GetPurchaseFreeRequestBody(accountProxy, productId);
            var content = string.Empty;
            for (var remainingRetryCount = connectionRetryCount;
                remainingRetryCount >= 0;
                remainingRetryCount--)
            {
                // A failed token check requests a refresh and spends a pass without sending the
                // purchase.
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryInterval));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new GetPurchaseFreeResult {Status = PurchaseFreeStatus.InvalidUri};
                }

                var response = await serviceRequest.SetVerb("POST").SetBody(body).SetContentType("application/json")
                    .ProcessAsync().ConfigureAwait(false);
                // Only an Ok response with non-blank content ends the loop successfully. An Ok
                // response with blank content matches none of the checks below, waits and is
                // retried.
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = response.Content;
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                }

                // A network error ends the call at once instead of being retried.
                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetPurchaseFreeResult {Status = PurchaseFreeStatus.NetworkError};
                }

                // A 403 carries its reason in the body, so it is handed to the error parser and
                // ends the call.
                if (response.HttpStatus == HttpStatusCode.Forbidden)
                {
                    return ParsePurchaseFreeErrorFrom(response.Content);
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    Logger.GetInstance(typeof (DefaultOrderManager))
                        .Error(
                            $@"ErrorStatus: {response.Status} HttpStatus: {response.HttpStatus} Exception: {response
                                .Error}",
                            "PurchaseFreeFromUriAsync");
                    return new GetPurchaseFreeResult {Status = PurchaseFreeStatus.ServerError};
                }

                // An InvalidToken response is retried while passes remain and reported only on the
                // last pass. Any other unmatched status just waits and loops.
                if (remainingRetryCount <= 0 &&
                    response.Status == ServiceResponse.ResponseStatus.InvalidToken)
                {
                    Logger.GetInstance(typeof (DefaultOrderManager))
                        .Error(
                            $@"ErrorStatus: {response.Status} HttpStatus: {response.HttpStatus} Exception: {response
                                .Error}",
                            "PurchaseFreeFromUriAsync");
                    return new GetPurchaseFreeResult {Status = PurchaseFreeStatus.InvalidToken};
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryInterval));
            }

            // Reached either by the successful break or by running out of passes. In the second
            // case content is still blank, so the result becomes InvalidResponse.
            return ParsePurchaseFreeResultFrom(content);
        }

        public DefaultOrderManager()
        {
            _accountProxy = new AccountProxy();
        }

        /// <summary>
        /// Values below 0 or above ten times the default revert to the default. For example, with a
        /// default of 2, a configured 30 becomes 2.
        /// </summary>
        private static int GetConnectionRetryCount()
        {
            var defaultValue = FeatureFactory.Internal.StoreOrderConnectionRetryCount;
            var connectionRetryCount =
                Config.GetInstance().GetInt("BraribexTellemexPlatformStoreOrderConnectionRetryCount", defaultValue);
            if (connectionRetryCount < 0 || connectionRetryCount > defaultValue*10)
            {
                connectionRetryCount = defaultValue;
            }

            return connectionRetryCount;
        }

        /// <summary>
        /// Accepts 0 up to a thousand times the default, in seconds; anything outside that range
        /// reverts to the default.
        /// </summary>
        private static int GetConnectionRetryIntervalInSec()
        {
            var defaultValue = FeatureFactory.Internal.StoreOrderConnectionRetryIntervalInSec;
            var connectionRetryInterval =
                Config.GetInstance().GetInt("BraribexTellemexPlatformStoreOrderConnectionRetryIntervalInSec", defaultValue);
            if (connectionRetryInterval < 0 || connectionRetryInterval > defaultValue*1000)
            {
                connectionRetryInterval = defaultValue;
            }

            return connectionRetryInterval;
        }

        /// <summary>
        /// Returns an empty body when no country settings are available. Otherwise the JSON holds
        /// currency, productId, entryInfo with a fixed clientType, and userInfo with country and
        /// locale. The currency value is the "name" field of the JSON text stored in the "currency"
        /// setting.
        /// </summary>
        private static string GetPurchaseFreeRequestBody(AccountProxy accountProxy, string productId)
        {
            var countrySettings =
                CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings();
            if (countrySettings == null)
            {
                return string.Empty;
            }

            var countryCode = countrySettings.GetCountryCode();
            var locale = countrySettings.GetLocale();

            var currency = countrySettings.Get("currency", null);
            var currencyJson = JsonFactory.GetInstance().GetJsonObject(currency);
            var currencyName = currencyJson?.ParseString("name");

            var entryInfo = JsonFactory.GetInstance().CreateJsonObject().Put("clientType", "desktopclient");
            var userInfo = JsonFactory.GetInstance().CreateJsonObject()
                .Put("country", countryCode)
                .Put("locale", locale);
            return JsonFactory.GetInstance().CreateJsonObject()
                .Put("currency", currencyName)
                .Put("productId", productId)
                .Put("entryInfo", entryInfo)
                .Put("userInfo", userInfo)
                .ToString();
        }

        /// <summary>
        /// A blank configured value falls back to the built-in base, and trailing slashes are
        /// trimmed so the path joins with a single slash.
        /// </summary>
        private static Uri GetPurchaseFreeServiceUri()
        {
            var uriAsString = Config.GetInstance().Get("BraribexTellemexPlatformStoreOrderBaseUri",
                FeatureFactory.Internal.StoreOrderBaseUri);
            if (string.IsNullOrWhiteSpace(uriAsString))
            {
                uriAsString = FeatureFactory.Internal.StoreOrderBaseUri;
            }

            return new Uri(uriAsString.TrimEnd('/') + GetPurchaseFreeUriPath);
        }

        /// <summary>
        /// Blocking counterpart of OnPurchaseFreeAsync, using the same URI and the same result
        /// mapping.
        /// </summary>
        protected override GetPurchaseFreeResult OnPurchaseFree(string productId)
        {
            var uri = GetPurchaseFreeServiceUri();
            if (uri == null)
            {
                Logger.GetInstance(typeof (DefaultOrderManager))
                    .Error("Invalid purchase free service URI", "OnPurchaseFree");
                return new GetPurchaseFreeResult {Status = PurchaseFreeStatus.InvalidUri};
            }

            return PurchaseFreeFromUri(_accountProxy, productId, uri);
        }

        protected override OrderManager OnSetAccount(Account account)
        {
            _accountProxy.SetAccount(account);
            return this;
        }

        /// <summary>
        /// Stores the id and token as the proxy's fallback values and returns this manager for
        /// chaining.
        /// </summary>
        protected override OrderManager OnSetAccount(string accountId, string accountToken)
        {
            _accountProxy.SetFallbackAccountId(accountId)
                .SetFallbackAccessToken(accountToken);
            return this;
        }

        /// <summary>
        /// Follows errors[0].extraInfo.productErrorInfos[0].status and maps codes 201 to 205 to
        /// specific statuses. Any missing step, a status of zero or less, an unlisted code or a
        /// thrown exception gives Unknown. For example, a body whose first product error has status
        /// 202 yields CountryForbidden.
        /// </summary>
        private static GetPurchaseFreeResult ParsePurchaseFreeErrorFrom(string content)
        {
            Logger.GetInstance(typeof (DefaultProductMetadataManager))
                .Error("purchase fail with response: " + content, "ParsePurchaseFreeErrorFrom");
            if (string.IsNullOrWhiteSpace(content))
            {
                return new GetPurchaseFreeResult {Status = PurchaseFreeStatus.Unknown};
            }

            var error = new GetPurchaseFreeResult {Status = PurchaseFreeStatus.Unknown};
            try
            {
                var purchaseFreeJsonObject = JsonFactory.GetInstance().GetJsonObject(content);
                if (purchaseFreeJsonObject == null)
                {
                    return error;
                }

                const string keyOfErrors = "errors";
                var errorsArray = purchaseFreeJsonObject.ParseJsonArray(keyOfErrors);
                if (errorsArray == null || errorsArray.Size() == 0)
                {
                    return error;
                }

                var errorsJsonObject = errorsArray.ParseJsonObject(0);
                if (errorsJsonObject == null)
                {
                    return error;
                }

                const string keyOfExtraInfo = "extraInfo";
                var extraInfoJsonObject = errorsJsonObject.ParseJsonObject(keyOfExtraInfo);
                if (extraInfoJsonObject == null)
                {
                    return error;
                }

                const string keyOfProductErrorInfos = "productErrorInfos";
                var productErrorInfosArray = extraInfoJsonObject.ParseJsonArray(keyOfProductErrorInfos);
                if (productErrorInfosArray == null || productErrorInfosArray.Size() == 0)
                {
                    return error;
                }

                var productErrorInfosJsonObject = productErrorInfosArray.ParseJsonObject(0);
                if (productErrorInfosJsonObject == null)
                {
                    return error;
                }

                const string keyOfStatus = "status";
                var status = productErrorInfosJsonObject.ParseInt(keyOfStatus);
                if (status <= 0)
                {
                    return error;
                }

                switch (status)
                {
                    case 201:
                        error.Status = PurchaseFreeStatus.AlreadyBought;
                        return error;
                    case 202:
                        error.Status = PurchaseFreeStatus.CountryForbidden;
                        return error;
                    case 203:
                        error.Status = PurchaseFreeStatus.ProductNotFound;
                        return error;
                    case 204:
                        error.Status = PurchaseFreeStatus.DuplicatedProduct;
                        return error;
                    case 205:
                        error.Status = PurchaseFreeStatus.DlcMainContentRequired;
                        return error;
                    default:
                        return error;
                }
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof (DefaultOrderManager))
                    .Error($"{e}", "ParsePurchaseFreeErrorFrom");
                return new GetPurchaseFreeResult {Status = PurchaseFreeStatus.Unknown};
            }
        }

        /// <summary>
        /// Blank or non-JSON content gives InvalidResponse. Otherwise the result is Ok with the
        /// three order ids read as strings and no further check on them.
        /// </summary>
        private static GetPurchaseFreeResult ParsePurchaseFreeResultFrom(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return new GetPurchaseFreeResult {Status = PurchaseFreeStatus.InvalidResponse};
            }

            var purchaseFreeJsonObject = JsonFactory.GetInstance().GetJsonObject(content);
            if (purchaseFreeJsonObject == null)
            {
                return new GetPurchaseFreeResult {Status = PurchaseFreeStatus.InvalidResponse};
            }

            return new GetPurchaseFreeResult
            {
                OrderInfo = new OrderInfo
                {
                    OrderEntranceId = purchaseFreeJsonObject.ParseString("orderEntranceId"),
                    OrderId = purchaseFreeJsonObject.ParseString("orderId"),
                    ShortOrderId = purchaseFreeJsonObject.ParseString("shortOrderId")
                },
                Status = PurchaseFreeStatus.Ok
            };
        }

        /// <summary>
        /// Blocking twin of PurchaseFreeFromUriAsync with identical pass counting, early returns
        /// and final parsing.
        /// </summary>
        private static GetPurchaseFreeResult PurchaseFreeFromUri(AccountProxy accountProxy, string productId, Uri uri)
        {
            var connectionRetryCount = GetConnectionRetryCount();
            var connectionRetryInterval = GetConnectionRetryIntervalInSec();
            var body = GetPurchaseFreeRequestBody(accountProxy, productId);
            var content = string.Empty;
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
                    return new GetPurchaseFreeResult {Status = PurchaseFreeStatus.InvalidUri};
                }

                var response = serviceRequest.SetVerb("POST").SetBody(body).SetContentType("application/json")
                    .Process();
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
                    return new GetPurchaseFreeResult {Status = PurchaseFreeStatus.NetworkError};
                }

                if (response.HttpStatus == HttpStatusCode.Forbidden)
                {
                    return ParsePurchaseFreeErrorFrom(response.Content);
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    Logger.GetInstance(typeof (DefaultOrderManager))
                        .Error(
                            $@"ErrorStatus: {response.Status} HttpStatus: {response.HttpStatus} Exception: {response
                                .Error}", "PurchaseFreeFromUri");
                    return new GetPurchaseFreeResult {Status = PurchaseFreeStatus.ServerError};
                }

                if (remainingRetryCount <= 0 &&
                    response.Status == ServiceResponse.ResponseStatus.InvalidToken)
                {
                    Logger.GetInstance(typeof (DefaultOrderManager))
                        .Error(
                            $@"ErrorStatus: {response.Status} HttpStatus: {response.HttpStatus} Exception: {response
                                .Error}", "PurchaseFreeFromUri");
                    return new GetPurchaseFreeResult {Status = PurchaseFreeStatus.InvalidToken};
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryInterval));
            }

            return ParsePurchaseFreeResultFrom(content);
        }
    }
}
