/*
 * Fetches an app's product metadata from a remote service and turns the JSON reply into a
 * ProductMetadataInfo holding lists of supported device, OS and OS-bit types. The synchronous and
 * asynchronous entry points both build the service URI from the app id. Each then runs the same
 * retry loop through one shared AccountProxy, which verifies the token or asks for a refresh
 * before each request. The retry count and wait interval come from configuration and are reset to
 * feature defaults when out of range. The OnSetAccount overloads feed account details into that
 * proxy, so they affect every later fetch.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Util;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Util;
using System.Collections.Generic;

namespace Braribex.Tellemex.Platform.Store
{
    internal class DefaultProductMetadataManager : ProductMetadataManager
    {
        /// <summary>
        /// The {0} placeholder receives the app id, and the path is appended to a configurable base
        /// URI.
        /// </summary>
        private const string GetProductMetadataUriPathTemplate = "/api/vrproductmeta/v1/productmetas/app/{0}";

        /// <summary>
        /// Created once in the constructor and shared by the sync and async fetch paths, so account
        /// settings apply to both.
        /// </summary>
        private readonly AccountProxy _accountProxy;

        private static async Task<GetProductMetadataResult> GetProductMetadataFromUriAsync(AccountProxy accountProxy, Uri uri)
        {
            int tryCount = GetConnectionRetryCount();
            int interval = GetConnectionRetryIntervalInSec();
            string content = string.Empty;
            // Loops while tryCount >= 0, so a retry count of 3 gives up to 4 passes (tryCount 3,
            // 2, 1, 0). Every pass that neither returns nor breaks decrements it.
            while (tryCount >= 0)
            {
                // A failed token check asks for a refresh, waits, and uses up one pass without
                // sending a request.
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    // The condition is always false, so SpinUntil waits the full interval in
                    // seconds; an interval of 0 retries at once.
                    SpinWait.SpinUntil(() => { return false; }, TimeSpan.FromSeconds(interval));
                    tryCount--;
                    continue;
                }
                var request = accountProxy.GetServiceRequest(uri);
                // When the proxy gives no request object for this URI, the fetch ends at once with
                // InvalidUri and is not retried.
                if (request == null)
                {
                    return new GetProductMetadataResult
                    {
                        Status = ServiceManagerFactory.ResultStatus.InvalidUri
                    };
                }
                var response = await request.ProcessAsync().ConfigureAwait(false);
                // Only an Ok reply with non-blank content ends the loop with data. An Ok reply
                // with blank content falls through and is retried, like any status other than a
                // network or server error.
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = response.Content;
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                }
                // Network and server errors return immediately and leave the remaining passes
                // unused.
                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetProductMetadataResult
                    {
                        Status = ServiceManagerFactory.ResultStatus.NetworkError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetProductMetadataResult
                    {
                        Status = ServiceManagerFactory.ResultStatus.ServerError
                    };
                }
                SpinWait.SpinUntil(() => { return false; }, TimeSpan.FromSeconds(interval));
                tryCount--;
            }
            // Reached on success or when the passes run out; in the second case content is empty
            // or blank, which parsing reports as InvalidResponse.
            return ParseProductMetadataResultFrom(content);
        }

        /// <summary>
        /// Logs and returns InvalidUri when no URI can be built, which happens for a null or blank
        /// app id.
        /// </summary>
        protected override async Task<GetProductMetadataResult> OnGetProductMetadataAsync(string appId)
        {
            var uri = GetGetProductMetadataServiceUriWith(appId);
            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultProductMetadataManager)).Error("Invalid product metadata service URI in async");
                return new GetProductMetadataResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidUri
                };
            }

            return await GetProductMetadataFromUriAsync(_accountProxy, uri).ConfigureAwait(false);
        }

        public DefaultProductMetadataManager() :
            base()
        {
            _accountProxy = new AccountProxy();
        }

        /// <summary>
        /// Accepts the configured value only within 0 to ten times the default. For example, with a
        /// default of 3, a configured 30 is kept, while 31 or -1 becomes 3.
        /// </summary>
        private static int GetConnectionRetryCount()
        {
            var defaultValue = FeatureFactory.Internal.StoreProductMetadataConnectionRetryCount;
            var retryCount = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreProductMetadataConnectionRetryCount", defaultValue);
            if ((retryCount < 0) || (retryCount > (defaultValue * 10)))
            {
                retryCount = defaultValue;
            }
            return retryCount;
        }

        /// <summary>
        /// Same range rule as the retry count, with a cap of a thousand times the default; a
        /// default of 2 allows up to 2000 seconds.
        /// </summary>
        private static int GetConnectionRetryIntervalInSec()
        {
            var defaultValue = FeatureFactory.Internal.StoreProductMetadataConnectionRetryIntervalInSec;
            var retryIntervalInSec = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreProductMetadataConnectionRetryIntervalInSec", defaultValue);
            if ((retryIntervalInSec < 0) || (retryIntervalInSec > (defaultValue * 1000)))
            {
                retryIntervalInSec = defaultValue;
            }
            return retryIntervalInSec;
        }

        private static Uri GetGetProductMetadataServiceUriWith(string appId)
        {
            // Returning null here is the only way this method signals a bad app id; both callers
            // turn it into InvalidUri.
            if (string.IsNullOrWhiteSpace(appId))
            {
                return null;
            }
            var productMetadataBaseUriString = Config.GetInstance().Get("BraribexTellemexPlatformStoreProductMetadataBaseUri", FeatureFactory.Internal.StoreProductMetadataBaseUri);
            // A blank configured base falls back to the feature default.
            if (string.IsNullOrWhiteSpace(productMetadataBaseUriString))
            {
                productMetadataBaseUriString = FeatureFactory.Internal.StoreProductMetadataBaseUri;
            }
            // Trimming trailing slashes from the base keeps a single slash before the template's
            // leading one. A malformed combined string makes the Uri constructor throw rather than
            // return null.
            return new Uri(string.Format((productMetadataBaseUriString.TrimEnd('/') + GetProductMetadataUriPathTemplate), appId));
        }

        /// <summary>
        /// Blocking twin of the async fetch, with the same passes, waits and exits, using
        /// TokenVerifyManually and Process in place of their async forms.
        /// </summary>
        private static GetProductMetadataResult GetProductMetadataFromUri(AccountProxy accountProxy, Uri uri)
        {
            int tryCount = GetConnectionRetryCount();
            int interval = GetConnectionRetryIntervalInSec();
            string content = string.Empty;
            while (tryCount >= 0)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => { return false; }, TimeSpan.FromSeconds(interval));
                    tryCount--;
                    continue;
                }
                var request = accountProxy.GetServiceRequest(uri);
                if (request == null)
                {
                    return new GetProductMetadataResult
                    {
                        Status = ServiceManagerFactory.ResultStatus.InvalidUri
                    };
                }
                var response = request.Process();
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
                    return new GetProductMetadataResult
                    {
                        Status = ServiceManagerFactory.ResultStatus.NetworkError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetProductMetadataResult
                    {
                        Status = ServiceManagerFactory.ResultStatus.ServerError
                    };
                }
                SpinWait.SpinUntil(() => { return false; }, TimeSpan.FromSeconds(interval));
                tryCount--;
            }
            return ParseProductMetadataResultFrom(content);
        }

        /// <summary>
        /// Synchronous counterpart of OnGetProductMetadataAsync, with identical URI handling and
        /// logging.
        /// </summary>
        protected override GetProductMetadataResult OnGetProductMetadata(string appId)
        {
            var uri = GetGetProductMetadataServiceUriWith(appId);
            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultProductMetadataManager)).Error("Invalid product metadata service URI");
                return new GetProductMetadataResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidUri
                };
            }

            return GetProductMetadataFromUri(_accountProxy, uri);
        }

        /// <summary>
        /// Hands the account to the shared proxy and returns this so calls can be chained.
        /// </summary>
        protected override ProductMetadataManager OnSetAccount(Account account)
        {
            this._accountProxy.SetAccount(account);
            return this;
        }

        /// <summary>
        /// Sets the id and token that the proxy falls back to, and returns this for chaining.
        /// </summary>
        protected override ProductMetadataManager OnSetAccount(string accountId, string accountToken)
        {
            this._accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
            return this;
        }

        private static GetProductMetadataResult ParseProductMetadataResultFrom(string content)
        {
            // Blank content covers both a blank reply and the case where the retry loop ran out of
            // passes.
            if (string.IsNullOrWhiteSpace(content))
            {
                return new GetProductMetadataResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidResponse
                };
            }

            // A body that the JSON factory cannot turn into an object also yields InvalidResponse.
            var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
            if (jsonObject == null)
            {
                return new GetProductMetadataResult
                {
                    Status = ServiceManagerFactory.ResultStatus.InvalidResponse
                };
            }

            // Missing fields give empty lists instead of failures. Because hwMatrix is read with
            // ?., an absent object gives a null array, and each list parser returns an empty list
            // for null.
            var productMetadata = new ProductMetadataInfo
            {
                ProductId = jsonObject.ParseString("id"),
                SupportedDeviceTypes = ParseDeviceTypes(jsonObject.ParseJsonObject("hwMatrix")?.ParseJsonArray("headsets")),
                SupportedOsTypes = ParseOsTypes(jsonObject.ParseJsonArray("os")),
                SupportedOsBitTypes = ParseOsBitTypes(jsonObject.ParseJsonArray("osbits"))
            };
            return new GetProductMetadataResult
            {
                Status = ServiceManagerFactory.ResultStatus.Ok,
                ProductMetadata = productMetadata
            };
        }

        /// <summary>
        /// Maps each string in the array to every DeviceType whose description equals it. Unknown
        /// strings are skipped, and a string listed twice is added twice, so an array with one
        /// known description repeated and one unknown string yields a two-item list.
        /// </summary>
        private static List<ContentMetadataManager.DeviceType> ParseDeviceTypes(JsonArray jsonArray)
        {
            var deviceTypeList = new List<ContentMetadataManager.DeviceType>();
            if (jsonArray == null)
            {
                return deviceTypeList;
            }

            var size = jsonArray.Size();
            for (var i = 0; i < size; i++)
            {
                var description = jsonArray.ParseString(i);
                // Checks all enum members rather than stopping at the first match, so members that
                // share a description are all added. The comparison is case-sensitive.
                foreach (ContentMetadataManager.DeviceType deviceType in Enum.GetValues(typeof(ContentMetadataManager.DeviceType)))
                {
                    if (deviceType.GetDescription().Equals(description))
                    {
                        deviceTypeList.Add(deviceType);
                    }
                }
            }
            return deviceTypeList;
        }

        /// <summary>
        /// Same matching rule as ParseDeviceTypes, applied to OsType descriptions from the "os"
        /// array.
        /// </summary>
        private static List<OsType> ParseOsTypes(JsonArray jsonArray)
        {
            var osTypeList = new List<OsType>();
            if (jsonArray == null)
            {
                return osTypeList;
            }

            var size = jsonArray.Size();
            for (var i = 0; i < size; i++)
            {
                var description = jsonArray.ParseString(i);
                foreach (OsType osType in Enum.GetValues(typeof(OsType)))
                {
                    if (osType.GetDescription().Equals(description))
                    {
                        osTypeList.Add(osType);
                    }
                }
            }
            return osTypeList;
        }

        /// <summary>
        /// Same matching rule again, applied to OsBitType descriptions from the "osbits" array; a
        /// null array gives an empty list.
        /// </summary>
        private static List<OsBitType> ParseOsBitTypes(JsonArray jsonArray)
        {
            var osBitTypeList = new List<OsBitType>();
            if (jsonArray == null)
            {
                return osBitTypeList;
            }

            var size = jsonArray.Size();
            for (var i = 0; i < size; i++)
            {
                var description = jsonArray.ParseString(i);
                foreach (OsBitType osBitType in Enum.GetValues(typeof(OsBitType)))
                {
                    if (osBitType.GetDescription().Equals(description))
                    {
                        osBitTypeList.Add(osBitType);
                    }
                }
            }
            return osBitTypeList;
        }
    }
}
