/*
 * Reads a manifest of content bundled with the install and registers each entry for the user
 * through the payment service. The factory hands out a DefaultBundledContentManager bound either
 * to its Account or to its id and token pair, and the manager keeps that identity in one
 * AccountProxy. Loading joins the given directory with a fixed manifest name and parses its
 * contents array into BundledContentInfo items. Registration resolves the payment base URI from
 * configuration or country settings, then POSTs the offer and product ids, retrying after token
 * refreshes and on network or server errors. Synchronous and async paths mirror each other and
 * share the parsing, body and status helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Store
{
    internal class DefaultBundledContentManagerFactory : BundledContentManagerFactory
    {
        /// <summary>
        /// Each manager owns one AccountProxy. An account must be set through OnSetAccount before
        /// registering, which OnGetBundledContentManager below always does.
        /// </summary>
        public class DefaultBundledContentManager : BundledContentManager
        {
            /// <summary>
            /// Looked up directly inside the directory passed to the load methods. A missing file
            /// yields an empty list, not an error.
            /// </summary>
            private const string ManifestName = "preloaded_contents_v2.json";

            /// <summary>
            /// Appended to the payment base URI after its trailing slashes are trimmed.
            /// </summary>
            private const string UriPath = "/api/payment/v1/purchase";

            private readonly AccountProxy _accountProxy;

            /// <summary>
            /// Goes through the cached country setting factory for this proxy's account, so
            /// managers for the same account share one factory instance.
            /// </summary>
            private static async Task<Uri> GetServiceUriWithAsync(AccountProxy accountProxy)
            {
                var countrySettings =
                    await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager()
                                                      .GetCountrySettingsAsync().ConfigureAwait(false);
                return DoGetServiceUriWith(countrySettings);
            }

            /* override */ protected override Task<List<BundledContentInfo>> OnLoadBundledContentListAsync(DirectoryInfo directory)
            {
                var manifestPath = Path.Combine(directory.FullName, ManifestName);
                return ParseManifestAsync(manifestPath);
            }

            /* override */ protected override async Task<RegisterStatus>
                    OnRegisterBundledContentToUserAsync(BundledContentInfo bundledContent)
            {
                var serviceUri = await GetServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
                if (serviceUri == null)
                {
                    return RegisterStatus.InvalidUri;
                }

                return await RegisterBundledContentToUserToUriAsync(_accountProxy, serviceUri, bundledContent)
                               .ConfigureAwait(false);
            }

            /// <summary>
            /// Missing and unreadable files both end in an empty list. The first case returns
            /// early; the second leaves content empty, which DoParseManifest turns into an empty
            /// list.
            /// </summary>
            private static async Task<List<BundledContentInfo>> ParseManifestAsync(string path)
            {
                if (!File.Exists(path))
                {
                    Logger.GetInstance(typeof(DefaultBundledContentManager)).Error("Can not find manifest file in async: \"" + path + "\"", nameof(ParseManifestAsync));
                    return new List<BundledContentInfo>();
                }

                var content = string.Empty;

                try
                {
                    var fileInfo = new FileInfo(path);
                    using (var streamReader = File.OpenText(fileInfo.FullName))
                    {
                        content = await streamReader.ReadToEndAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(DefaultBundledContentManager))
                          .Error("Can not read manifest file in async: \"" + path + "\", " + e.Message,
                                  nameof(ParseManifestAsync));
                }

                return DoParseManifest(content);
            }

            private static async Task<RegisterStatus> RegisterBundledContentToUserToUriAsync(
                    AccountProxy             accountProxy,
                    Uri                      uri,
                    BundledContentInfo       bundledContent)
            {
                // A null item is rejected before any network or token work is done.
                if (bundledContent == null)
                {
                    return RegisterStatus.InvalidPackage;
                }

                // count is the number of retries, not attempts: the loop runs from count down to
                // 0, so a count of 3 allows 4 passes and a count of 0 allows one.
                var count     = GetConnectionRetryCount();
                var interval  = GetConnectionRetryIntervalInSec();
                ServiceResponse streamingResponse = null;

                for (var i = count; i >= 0; i--)
                {
                    // A failed token check asks the proxy to refresh, waits, and spends one pass
                    // without sending anything. If every pass fails this way, streamingResponse
                    // stays null and the result is Unknown.
                    var isTokenOk = await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false);
                    if (!isTokenOk)
                    {
                        accountProxy.RequestTokenRefresh();
                        // SpinUntil with a predicate that is never true just waits the full
                        // interval, holding the current thread even inside this async method.
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(interval));
                        continue;
                    }

                    var request = accountProxy.GetServiceRequest(uri);
                    if (request == null)
                    {
                        return RegisterStatus.InvalidUri;
                    }
                    streamingResponse = await request.SetVerb("POST")
                                           .SetBody(GetRequestBody(bundledContent)).SetContentType("application/json")
                                           .SetCustomHeader("x-braribex-request-client-type", "usb_bundle_v2")
                                           .ProcessAsync().ConfigureAwait(false);

                    // An Ok status still has its body checked: the string overload decides between
                    // Ok, InvalidAccount and Unknown.
                    if (streamingResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        return ConvertToRegisterStatus(streamingResponse.Content);
                    }

                    // Only network and server errors are retried, each after waiting the interval.
                    if (streamingResponse.Status == ServiceResponse.ResponseStatus.NetworkError ||
                        streamingResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(interval));
                        continue;
                    }

                    // Any other status stops retrying and is mapped from the last response below.
                    break;
                }

                // Also reached after the last retry of a network or server error, returning that
                // final response's mapped status.
                return ConvertToRegisterStatus(streamingResponse);
            }

            public DefaultBundledContentManager()
            {
                // The proxy starts with no account; OnSetAccount fills it in.
                _accountProxy = new AccountProxy();
            }

            /// <summary>
            /// Trace: a body containing a purchaseURL key gives Ok. A code of 200 without
            /// purchaseURL gives InvalidAccount. Any other parsed object gives Unknown, and so does
            /// a body that is not JSON, after being logged.
            /// </summary>
            private static RegisterStatus ConvertToRegisterStatus(string responseMessage)
            {
                var json = JsonFactory.GetInstance().GetJsonObject(responseMessage);
                if (json == null)
                {
                    Logger.GetInstance(typeof(DefaultBundledContentManager)).Error("Cannot parse response message: \"" + responseMessage + "\"", nameof(ConvertToRegisterStatus));
                    return RegisterStatus.Unknown;
                }

                if (json.HasKey("purchaseURL"))
                {
                    return RegisterStatus.Ok;
                }

                return json.ParseInt("code") == 200 ? RegisterStatus.InvalidAccount : RegisterStatus.Unknown;
            }

            /// <summary>
            /// Body checks come before the transport status: a code of 40000 or the exact message
            /// "Not a valid free content" decides the result whatever the status says. The body is
            /// parsed twice, once per field, and a missing or unparsable body gives code 0 and a
            /// null message.
            /// </summary>
            private static RegisterStatus ConvertToRegisterStatus(ServiceResponse serviceResponse)
            {
                if (serviceResponse == null)
                {
                    return RegisterStatus.Unknown;
                }

                var code = JsonFactory.GetInstance().GetJsonObject(serviceResponse.Content)?.ParseInt("code") ?? 0;

                var message = JsonFactory.GetInstance().GetJsonObject(serviceResponse.Content)
                                         ?.ParseString("message");

                if (code == 40000)
                {
                    return RegisterStatus.InvalidOffer;
                }

                if ("Not a valid free content".Equals(message))
                {
                    return RegisterStatus.InvalidProduct;
                }

                switch (serviceResponse.Status)
                {
                    case ServiceResponse.ResponseStatus.InvalidToken:
                        return RegisterStatus.InvalidToken;
                    case ServiceResponse.ResponseStatus.InvalidUri:
                        return RegisterStatus.InvalidUri;
                    case ServiceResponse.ResponseStatus.NetworkError:
                        return RegisterStatus.NetworkError;
                    case ServiceResponse.ResponseStatus.Ok:
                        return RegisterStatus.Ok;
                    case ServiceResponse.ResponseStatus.ServerError:
                        return RegisterStatus.ServerError;
                    // Statuses not listed above give UnexpectedResponse when a body came back and
                    // Unknown when it did not.
                    default:
                        if (serviceResponse.Content != null)
                        {
                            Logger.GetInstance(typeof(DefaultBundledContentManager))
                                  .Error("Unexpected response message: \"" + serviceResponse.Content + "\"",
                                          nameof(ConvertToRegisterStatus));
                            return RegisterStatus.UnexpectedResponse;
                        }

                        return RegisterStatus.Unknown;
                }
            }

            /// <summary>
            /// The config entry wins, and the country settings' payment URI is only its default.
            /// The internal feature value is used when both are blank or missing. Example: a base
            /// of "X/" becomes "X/api/payment/v1/purchase".
            /// </summary>
            private static Uri DoGetServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
            {
                var paymentServiceBaseUri =
                        Config.GetInstance().Get("BraribexTellemexPlatformStorePaymentBaseUri",
                                                 countrySettings?.GetServiceBaseUri("payment")?.ToString());

                if (string.IsNullOrWhiteSpace(paymentServiceBaseUri))
                {
                    paymentServiceBaseUri = FeatureFactory.Internal.StorePaymentBaseUri;
                }

                return new Uri(paymentServiceBaseUri.TrimEnd('/') + UriPath);
            }

            /// <summary>
            /// Expects an object with a contents array of objects. Entries that are not objects, or
            /// lack a non-blank appId, offerId or productId, are dropped without logging. For
            /// example, three entries where the second has an empty offerId give a two-item list.
            /// </summary>
            private static List<BundledContentInfo> DoParseManifest(string content)
            {
                var list = new List<BundledContentInfo>();

                if (string.IsNullOrWhiteSpace(content))
                {
                    return list;
                }

                var json = JsonFactory.GetInstance().GetJsonObject(content);
                if (json == null)
                {
                    Logger.GetInstance(typeof(DefaultBundledContentManager))
                          .Error("Can not parse manifest content: " + content, nameof(DoParseManifest));
                    return list;
                }

                var array = json.ParseJsonArray("contents");
                if (array == null)
                {
                    Logger.GetInstance(typeof(DefaultBundledContentManager))
                          .Error("Can not parse manifest content: " + content, nameof(DoParseManifest));
                    return list;
                }

                var size = array.Size();
                for (var i = 0; i < size; i++)
                {
                    var jsonBundledContent = array.ParseJsonObject(i);
                    if (jsonBundledContent == null)
                    {
                        continue;
                    }

                    var appId = jsonBundledContent.ParseString("appId");
                    if (string.IsNullOrWhiteSpace(appId))
                    {
                        continue;
                    }

                    var offerId = jsonBundledContent.ParseString("offerId");
                    if (string.IsNullOrWhiteSpace(offerId))
                    {
                        continue;
                    }

                    var productId = jsonBundledContent.ParseString("productId");
                    if (string.IsNullOrWhiteSpace(productId))
                    {
                        continue;
                    }

                    list.Add(new BundledContentInfo
                    {
                        AppId     = appId,
                        OfferId   = offerId,
                        ProductId = productId
                    });
                }

                return list;
            }

            /// <summary>
            /// A configured value below zero or above ten times the internal default is replaced by
            /// the default. With a default of 3, any value from 0 to 30 is kept and 50 becomes 3.
            /// </summary>
            private static int GetConnectionRetryCount()
            {
                var fallback = FeatureFactory.Internal.StorePaymentConnectionRetryCount;

                var count = Config.GetInstance().GetInt("BraribexTellemexPlatformStorePaymentConnectionRetryCount", fallback);
                if (count < 0 || count > fallback * 10)
                {
                    count = fallback;
                }

                return count;
            }

            /// <summary>
            /// Same bound check, but with a ceiling of a thousand times the default. A value of 0
            /// makes the waits between passes immediate.
            /// </summary>
            private static int GetConnectionRetryIntervalInSec()
            {
                var fallback = FeatureFactory.Internal.StorePaymentConnectionRetryIntervalInSec;

                var interval = Config.GetInstance()
                                     .GetInt("BraribexTellemexPlatformStorePaymentConnectionRetryIntervalInSec", fallback);
                if (interval < 0 || interval > fallback * 1000)
                {
                    interval = fallback;
                }

                return interval;
            }

            /// <summary>
            /// The body always sends a web device and the en_us language. Only the offer and
            /// product ids from the manifest are sent, not the appId.
            /// </summary>
            private static string GetRequestBody(BundledContentInfo bundledContent)
            {
                return JsonFactory.GetInstance().CreateJsonObject().
                                      Put("device", "web").Put("language", "en_us")
                                  .Put("offerId", bundledContent?.OfferId)
                                  .Put("productId", bundledContent?.ProductId).
                                      ToString();
            }

            /// <summary>
            /// Synchronous twin of GetServiceUriWithAsync, reading the country settings with a
            /// blocking call.
            /// </summary>
            private static Uri GetServiceUriWith(AccountProxy accountProxy)
            {
                var countrySettings =
                        CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings();

                return DoGetServiceUriWith(countrySettings);
            }

            /* override */ protected override List<BundledContentInfo> OnLoadBundledContentList(DirectoryInfo directory)
            {
                // Same manifest location as the async loader, so both paths read the same file.
                var manifestPath = Path.Combine(directory.FullName, ManifestName);
                return ParseManifest(manifestPath);
            }

            /* override */ protected override RegisterStatus
                    OnRegisterBundledContentToUser(BundledContentInfo bundledContent)
            {
                var serviceUri = GetServiceUriWith(_accountProxy);
                if (serviceUri == null)
                {
                    return RegisterStatus.InvalidUri;
                }

                return RegisterBundledContentToUserToUri(_accountProxy, serviceUri, bundledContent);
            }

            /* override */ protected override BundledContentManager OnSetAccount(Account account)
            {
                // Stored in the manager's single proxy, which both registration paths and the
                // country setting lookup read.
                _accountProxy.SetAccount(account);
                return this;
            }

            /* override */ protected override BundledContentManager OnSetAccount(string accountId, string accountToken)
            {
                // Id and token are set as the proxy's fallbacks. Returning this lets the factory
                // below hand the manager straight back.
                _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
                return this;
            }

            /// <summary>
            /// Synchronous twin of ParseManifestAsync, with the same empty-list outcomes for
            /// missing or unreadable files.
            /// </summary>
            private static List<BundledContentInfo> ParseManifest(string path)
            {
                if (!File.Exists(path))
                {
                    Logger.GetInstance(typeof(DefaultBundledContentManager))
                          .Error("Can not find manifest file: \"" + path + "\"", nameof(ParseManifest));
                    return new List<BundledContentInfo>();
                }

                var content = string.Empty;

                try
                {
                    var fileInfo = new FileInfo(path);
                    using (var streamReader = File.OpenText(fileInfo.FullName))
                    {
                        content = streamReader.ReadToEnd();
                    }
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(DefaultBundledContentManager))
                          .Error("Can not read manifest file: \"" + path + "\", " + e.Message, nameof(ParseManifest));
                }

                return DoParseManifest(content);
            }

            /// <summary>
            /// Same retry loop and status mapping as RegisterBundledContentToUserToUriAsync, but
            /// with blocking token checks and requests.
            /// </summary>
            private static RegisterStatus RegisterBundledContentToUserToUri(AccountProxy accountProxy, Uri uri, BundledContentInfo bundledContent)
            {
                if (bundledContent == null)
                {
                    return RegisterStatus.InvalidPackage;
                }

                var count    = GetConnectionRetryCount();
                var interval = GetConnectionRetryIntervalInSec();
                ServiceResponse streamingResponse = null;

                for (var i = count; i >= 0; i--)
                {
                    if (!accountProxy.TokenVerifyManually())
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(interval));
                        continue;
                    }

                    var request = accountProxy.GetServiceRequest(uri);
                    if (request == null)
                    {
                        return RegisterStatus.InvalidUri;
                    }
                    streamingResponse = request.SetVerb("POST").SetBody(GetRequestBody(bundledContent))
                                          .SetContentType("application/json")
                                          .SetCustomHeader("x-braribex-request-client-type", "usb_bundle_v2")
                                          .Process();

                    if (streamingResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        return ConvertToRegisterStatus(streamingResponse.Content);
                    }

                    if (streamingResponse.Status == ServiceResponse.ResponseStatus.NetworkError ||
                        streamingResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(interval));
                        continue;
                    }

                    break;
                }

                return ConvertToRegisterStatus(streamingResponse);
            }
        }

        public DefaultBundledContentManagerFactory(string accountId, string accountToken) : base(accountId,
                accountToken)
        {
        }

        public DefaultBundledContentManagerFactory(Account accountIdentity) : base(accountIdentity)
        {
        }

        /* override */ protected override BundledContentManager OnGetBundledContentManager()
        {
            // A new manager is built on every call. The Account from the Account constructor is
            // preferred; otherwise the id and token pair is used.
            var manager = new DefaultBundledContentManager();
            return AccountIdentity != null
                           ? manager.SetAccount(AccountIdentity)
                           : manager.SetAccount(AccountId, AccountToken);
        }
    }
}
