/*
 * Creates a seat manager bound to an account, then lists or clears a user's install ("seat")
 * records through a remote installs service. The factory gives each manager an account identity if
 * one is set, or else an id and token. Listing and clearing each have a synchronous and an async
 * path that work the same way: build the service URI from config, country settings or a built-in
 * default, then run a retry loop that verifies the token, sends the request and either returns or
 * waits and tries again. Retry count and wait interval come from bounds-checked config values, and
 * list responses are parsed from an "items" array into seat records.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Store
{
    // ReSharper disable once InheritdocConsiderUsage
    internal class DefaultContentSeatManagerFactory : ContentSeatManagerFactory
    {
        public DefaultContentSeatManagerFactory(string accountId, string accountToken) : base(accountId, accountToken)
        {
        }

        public DefaultContentSeatManagerFactory(Account accountIdentity) : base(accountIdentity)
        {
        }

        /// <summary>
        /// A new manager with its own AccountProxy is made on every call. AccountIdentity takes
        /// precedence, and AccountId/AccountToken are used only when no identity object was
        /// supplied.
        /// </summary>
        protected override ContentSeatManager OnGetContentSeatManager()
        {
            var contentSeatManager = new DefaultContentSeatManager();
            if (AccountIdentity != null)
            {
                return contentSeatManager.SetAccount(AccountIdentity);
            }

            return contentSeatManager.SetAccount(AccountId, AccountToken);
        }


        // ReSharper disable once ClassNeverInstantiated.Global
        public class DefaultContentSeatManager : ContentSeatManager
        {
            /// <summary>
            /// DoGetClearSeatServiceUriWith fills {0} with the seat's AppId and {1} with its
            /// InstallId, in that order.
            /// </summary>
            private const string ClearSeatUriPathTemplate = "/api/installs/v1/users/{0}/installs/{1}";

            /// <summary>
            /// {0} receives the raw appId through string.Format, so the value is inserted into the
            /// query string without escaping.
            /// </summary>
            private const string SeatListUriPathTemplate = "/api/installs/v1/u/installs?appId={0}";

            /// <summary>
            /// Holds the account set through OnSetAccount and is shared by every list and clear
            /// call on this instance, so an account must be set before those calls are made.
            /// </summary>
            private readonly AccountProxy _accountProxy;

            public DefaultContentSeatManager()
            {
                _accountProxy = new AccountProxy();
            }

            /// <summary>
            /// The loop counts i down from the retry count to 0, so it makes count + 1 attempts (a
            /// count of 3 gives up to 4). An unverified token asks for a refresh, waits and uses up
            /// an attempt. An Ok response returns true. A non-Ok response with a blank body waits
            /// and retries, while one with a non-blank body ends the loop. A null request returns
            /// false at once without logging.
            /// </summary>
            private static async Task<bool> ClearSeatFromUriAsync(AccountProxy accountProxy, Uri uri)
            {
                var connectionRetryCount = GetClearSeatConnectionRetryCount();
                var connectionRetryIntervalInSec = GetClearSeatConnectionRetryIntervalInSec();
                var content = string.Empty;
                for (var i = connectionRetryCount; i >= 0; --i)
                {
                    var verified = await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false);
                    if (!verified)
                    {
                        accountProxy.RequestTokenRefresh();
                        // SpinUntil with a condition that is always false simply blocks the
                        // current thread for the whole interval, here inside an async method.
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        return false;
                    }

                    var serviceResponse = await serviceRequest.SetVerb("DELETE").SetContentType("application/json")
                        .ProcessAsync().ConfigureAwait(false);
                    content = serviceResponse.Content;
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        return true;
                    }

                    // A blank body on a failed response is treated as a transient failure worth
                    // another attempt.
                    if (string.IsNullOrWhiteSpace(content))
                    {
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    // A failed response that carries a body is taken as a final answer from the
                    // service, so no further attempts are made.
                    break;
                }

                // Reached after all attempts are used up or after the break. content holds the
                // last response body, and it is still empty if the token never verified and no
                // request was sent.
                Logger.GetInstance(typeof(DefaultContentSeatManager))
                    .Error("Unexpected response in async: " + content, "ClearSeatFromUriAsync");
                return false;
            }

            /// <summary>
            /// Fetches country settings asynchronously, then passes them to the same URI builder
            /// the synchronous path uses.
            /// </summary>
            private static async Task<Uri> GetClearSeatServiceUriWithAsync(AccountProxy accountProxy,
                ContentSeatInfo seat)
            {
                var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy)
                    .GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false);
                return DoGetClearSeatServiceUriWith(countrySettings, seat);
            }

            /// <summary>
            /// Same attempt counting as ClearSeatFromUriAsync. No verb is set here, so the request
            /// uses whatever verb ServiceRequest defaults to. It returns a list on an Ok response
            /// with an "items" array, or null once attempts are used up, a non-blank error body is
            /// received, or the request cannot be built.
            /// </summary>
            private static async Task<List<ContentSeatInfo>> GetSeatListFromUriAsync(AccountProxy accountProxy, Uri uri)
            {
                var connectionRetryCount = GetSeatListConnectionRetryCount();
                var connectionRetryIntervalInSec = GetSeatListConnectionRetryIntervalInSec();
                var content = string.Empty;
                for (var i = connectionRetryCount; i >= 0; --i)
                {
                    var verified = await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false);
                    if (!verified)
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        Logger.GetInstance(typeof(DefaultContentSeatManager))
                            .Error("Invalid seat list service URI in async", "GetSeatListFromUriAsync");
                        return null;
                    }

                    var serviceResponse = await serviceRequest.SetContentType("application/json")
                        .ProcessAsync().ConfigureAwait(false);
                    content = serviceResponse.Content;
                    if (serviceResponse.Status != ServiceResponse.ResponseStatus.Ok)
                    {
                        if (string.IsNullOrWhiteSpace(content))
                        {
                            SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                            continue;
                        }

                        break;
                    }

                    // A fresh list is created on each attempt, so entries from an earlier attempt
                    // never carry over.
                    var result = new List<ContentSeatInfo>();
                    var jsonArray =
                        JsonFactory.GetInstance().GetJsonObject(content)?.ParseJsonArray("items");
                    // An Ok response whose body is not JSON or lacks an "items" array is retried
                    // after the interval, and this uses up an attempt just like a failed request.
                    if (jsonArray == null)
                    {
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var arraySize = jsonArray.Size();
                    // Entries that fail to parse are dropped silently. For example, three items
                    // where one lacks installId give a list of two, and an empty "items" array
                    // gives an empty list, not null.
                    for (var j = 0; j < arraySize; ++j)
                    {
                        var contentSeatInfo = ParseContentSeatInfo(jsonArray.ParseJsonObject(j));
                        if (contentSeatInfo != null)
                        {
                            result.Add(contentSeatInfo);
                        }
                    }

                    return result;
                }

                Logger.GetInstance(typeof(DefaultContentSeatManager))
                    .Error("Unexpected response: " + content, "GetSeatListFromUriAsync");
                return null;
            }

            private static async Task<Uri> GetSeatListServiceUriWithAsync(AccountProxy accountProxy, string appId)
            {
                var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy)
                    .GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false);
                return DoGetSeatListServiceUriWith(countrySettings, appId);
            }

            /// <summary>
            /// Builds the clear URI from country settings and the seat, then runs the clear-seat
            /// retry loop. It returns that loop's true or false result.
            /// </summary>
            protected override async Task<bool> OnClearSeatAsync(ContentSeatInfo seat)
            {
                var clearSeatServiceUri =
                    await GetClearSeatServiceUriWithAsync(_accountProxy, seat).ConfigureAwait(false);
                if (clearSeatServiceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentSeatManager))
                        .Error("Invalid clear seat service URI in async", "OnClearSeatAsync");
                    return false;
                }

                return await ClearSeatFromUriAsync(_accountProxy, clearSeatServiceUri).ConfigureAwait(false);
            }

            /// <summary>
            /// The URI goes straight to the list fetch. The result is null on failure and a
            /// possibly empty list on success.
            /// </summary>
            protected override async Task<List<ContentSeatInfo>> OnGetContentSeatListAsync(string appId)
            {
                var accountProxy = _accountProxy;
                var seatListServiceUri =
                    await GetSeatListServiceUriWithAsync(_accountProxy, appId).ConfigureAwait(false);
                return await GetSeatListFromUriAsync(accountProxy, seatListServiceUri).ConfigureAwait(false);
            }


            /// <summary>
            /// Synchronous counterpart of ClearSeatFromUriAsync with the same attempt count, retry
            /// conditions and return values. It uses the blocking TokenVerifyManually and Process
            /// calls.
            /// </summary>
            private static bool ClearSeatFromUri(AccountProxy accountProxy, Uri uri)
            {
                var connectionRetryCount = GetClearSeatConnectionRetryCount();
                var connectionRetryIntervalInSec = GetClearSeatConnectionRetryIntervalInSec();
                var content = string.Empty;
                for (var i = connectionRetryCount; i >= 0; --i)
                {
                    var verified = accountProxy.TokenVerifyManually();
                    if (!verified)
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        return false;
                    }

                    var serviceResponse = serviceRequest.SetVerb("DELETE").SetContentType("application/json")
                        .Process();
                    content = serviceResponse.Content;
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        return true;
                    }

                    if (string.IsNullOrWhiteSpace(content))
                    {
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    break;
                }

                Logger.GetInstance(typeof(DefaultContentSeatManager))
                    .Error("Unexpected response: " + content, "ClearSeatFromUri");
                return false;
            }

            /// <summary>
            /// The base URI is resolved in order: the config key, then the country settings'
            /// "installs" URI (passed as the config default), then FeatureFactory's built-in value
            /// if both are blank. Trailing slashes are trimmed so the template's leading slash
            /// leaves exactly one separator; a base ending in "/" or "//" gives the same result as
            /// one without. A null seat formats as empty path segments. new Uri throws
            /// UriFormatException if the joined string is not a valid absolute URI.
            /// </summary>
            private static Uri DoGetClearSeatServiceUriWith(CountrySettingManager.CountrySettings countrySettings,
                ContentSeatInfo seat)
            {
                var baseUri = Braribex.Vita.Core.Config.Config.GetInstance().Get(
                    "BraribexTellemexPlatformStoreInstallsBaseUri",
                    countrySettings?.GetServiceBaseUri("installs")?.ToString()
                );
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = FeatureFactory.Internal.StoreInstallsBaseUri;
                }

                return new Uri(string.Format(baseUri.TrimEnd('/') + ClearSeatUriPathTemplate,
                    seat?.AppId,
                    seat?.InstallId
                ));
            }

            /// <summary>
            /// Uses the same base URI precedence and trimming as the clear-seat builder. A null
            /// appId gives an empty appId query value.
            /// </summary>
            private static Uri DoGetSeatListServiceUriWith(CountrySettingManager.CountrySettings countrySettings,
                string appId)
            {
                var baseUri = Braribex.Vita.Core.Config.Config.GetInstance().Get(
                    "BraribexTellemexPlatformStoreInstallsBaseUri",
                    countrySettings?.GetServiceBaseUri("installs")?.ToString()
                );
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = FeatureFactory.Internal.StoreInstallsBaseUri;
                }

                return new Uri(string.Format(
                    baseUri.TrimEnd('/') + SeatListUriPathTemplate,
                    appId
                ));
            }

            /// <summary>
            /// Clearing reuses the list settings, so one config key controls retries for both
            /// operations.
            /// </summary>
            private static int GetClearSeatConnectionRetryCount()
            {
                return GetSeatListConnectionRetryCount();
            }

            private static int GetClearSeatConnectionRetryIntervalInSec()
            {
                return GetSeatListConnectionRetryIntervalInSec();
            }

            /// <summary>
            /// Blocking variant of GetClearSeatServiceUriWithAsync, using the synchronous country
            /// settings lookup.
            /// </summary>
            private static Uri GetClearSeatServiceUriWith(AccountProxy accountProxy, ContentSeatInfo seat)
            {
                var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy)
                    .GetCountrySettingManager().GetCountrySettings();
                return DoGetClearSeatServiceUriWith(countrySettings, seat);
            }

            /// <summary>
            /// The config value is accepted only within 0 to ten times the built-in default;
            /// anything else falls back to the default. With a default of 3, 30 is kept, while 31
            /// or -1 become 3. If the default is 0, only 0 is accepted.
            /// </summary>
            private static int GetSeatListConnectionRetryCount()
            {
                var defaultValue = FeatureFactory.Internal.StoreInstallsConnectionRetryCount;
                var value = Braribex.Vita.Core.Config.Config.GetInstance()
                    .GetInt("BraribexTellemexPlatformStoreInstallsConnectionRetryCount", defaultValue);
                if (value < 0 || value > defaultValue * 10)
                {
                    value = defaultValue;
                }

                return value;
            }

            /// <summary>
            /// Accepts 0 to a thousand times the built-in default, in seconds. With a default of 2,
            /// 2000 is kept and 2001 becomes 2. A value of 0 makes each retry happen with no wait.
            /// </summary>
            private static int GetSeatListConnectionRetryIntervalInSec()
            {
                var defaultValue = FeatureFactory.Internal.StoreInstallsConnectionRetryIntervalInSec;
                var value = Braribex.Vita.Core.Config.Config.GetInstance()
                    .GetInt("BraribexTellemexPlatformStoreInstallsConnectionRetryIntervalInSec", defaultValue);
                if (value < 0 || value > defaultValue * 1000)
                {
                    value = defaultValue;
                }

                return value;
            }

            /// <summary>
            /// Synchronous counterpart of GetSeatListFromUriAsync with the same retry and parse
            /// rules. Unlike the async version, a null request returns null without logging.
            /// </summary>
            private static List<ContentSeatInfo> GetSeatListFromUri(AccountProxy accountProxy, Uri uri)
            {
                var connectionRetryCount = GetSeatListConnectionRetryCount();
                var connectionRetryIntervalInSec = GetSeatListConnectionRetryIntervalInSec();
                var content = string.Empty;
                for (var i = connectionRetryCount; i >= 0; --i)
                {
                    var verified = accountProxy.TokenVerifyManually();
                    if (!verified)
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        return null;
                    }

                    var serviceResponse = serviceRequest.SetContentType("application/json")
                        .Process();
                    content = serviceResponse.Content;
                    if (serviceResponse.Status != ServiceResponse.ResponseStatus.Ok)
                    {
                        if (string.IsNullOrWhiteSpace(content))
                        {
                            SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                            continue;
                        }

                        break;
                    }

                    var result = new List<ContentSeatInfo>();
                    var jsonArray =
                        JsonFactory.GetInstance().GetJsonObject(content)?.ParseJsonArray("items");
                    if (jsonArray == null)
                    {
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var arraySize = jsonArray.Size();
                    for (var j = 0; j < arraySize; ++j)
                    {
                        var contentSeatInfo = ParseContentSeatInfo(jsonArray.ParseJsonObject(j));
                        if (contentSeatInfo != null)
                        {
                            result.Add(contentSeatInfo);
                        }
                    }

                    return result;
                }

                Logger.GetInstance(typeof(DefaultContentSeatManager))
                    .Error("Unexpected response: " + content, "GetSeatListFromUri");
                return null;
            }

            /// <summary>
            /// Blocking variant of GetSeatListServiceUriWithAsync.
            /// </summary>
            private static Uri GetSeatListServiceUriWith(AccountProxy accountProxy, string appId)
            {
                var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy)
                    .GetCountrySettingManager().GetCountrySettings();
                return DoGetSeatListServiceUriWith(countrySettings, appId);
            }

            /// <summary>
            /// Builds the clear URI synchronously, then runs the blocking clear loop on the
            /// instance's account proxy.
            /// </summary>
            protected override bool OnClearSeat(ContentSeatInfo seat)
            {
                var clearSeatServiceUri = GetClearSeatServiceUriWith(_accountProxy, seat);
                if (clearSeatServiceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultContentSeatManager))
                        .Error("Invalid clear seat service URI", "OnClearSeat");
                    return false;
                }

                return ClearSeatFromUri(_accountProxy, clearSeatServiceUri);
            }

            /// <summary>
            /// Builds the URI and fetches the list in one expression. An exception from URI
            /// construction reaches the caller, while request failures come back as null.
            /// </summary>
            protected override List<ContentSeatInfo> OnGetContentSeatList(string appId)
            {
                return GetSeatListFromUri(_accountProxy, GetSeatListServiceUriWith(_accountProxy, appId));
            }

            /// <summary>
            /// Returns this so that account setup can be chained, as the factory does when it
            /// returns the result of SetAccount.
            /// </summary>
            protected override ContentSeatManager OnSetAccount(Account account)
            {
                _accountProxy.SetAccount(account);
                return this;
            }

            /// <summary>
            /// Stores the id and token on the proxy as fallback values and returns this for
            /// chaining, matching the other overload.
            /// </summary>
            protected override ContentSeatManager OnSetAccount(string accountId, string accountToken)
            {
                _accountProxy
                    .SetFallbackAccountId(accountId)
                    .SetFallbackAccessToken(accountToken);
                return this;
            }

            /// <summary>
            /// Returns null for a null object or when appId, hmdId or installId is missing or
            /// blank, and the list loops then skip that entry. installTime is read with ParseLong
            /// and is not checked.
            /// </summary>
            private static ContentSeatInfo ParseContentSeatInfo(JsonObject jsonObject)
            {
                if (jsonObject == null)
                {
                    return null;
                }

                var appId = jsonObject.ParseString("appId");
                if (string.IsNullOrWhiteSpace(appId))
                {
                    return null;
                }

                var hmdId = jsonObject.ParseString("hmdId");
                if (string.IsNullOrWhiteSpace(hmdId))
                {
                    return null;
                }

                var installId = jsonObject.ParseString("installId");
                if (string.IsNullOrWhiteSpace(installId))
                {
                    return null;
                }

                return new ContentSeatInfo
                {
                    AppId = appId,
                    HmdId = hmdId,
                    InstallId = installId,
                    InstallTime = jsonObject.ParseLong("installTime")
                };
            }
        }
    }
}
