/*
 * Resolves a subscription group name to the apps chosen for it by calling a remote dispatch
 * service in three steps. First the group name is looked up to get a group id. Then the group id,
 * the account's country and its locale are posted to get the first plan id. Finally that plan id
 * is posted to get the plans' chosen apps, which are collected without duplicates. The factory
 * builds the dispatcher and hands it the account, either as an Account object or as an id and
 * token. Each step has a blocking form and an async form with the same retry loop, and all three
 * steps share one base URI taken from configuration, country settings or an internal default.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Get app list with subscription dispatcher service.
    /// </summary>
    [Obsolete("This class is obsoleted.")]
    internal class DefaultSubscriptionDispatcherFactory : SubscriptionDispatcherFactory
    {
        /// <summary>
        /// Constructor with specified information.
        /// </summary>
        /// <param name="accountId">account id</param>
        /// <param name="accountToken">account token</param>
        public DefaultSubscriptionDispatcherFactory(string accountId, string accountToken) : base(accountId, accountToken)
        {

        }

        /// <summary>
        /// Constructor with specified information.
        /// </summary>
        /// <param name="accountIdentity">account identity</param>
        public DefaultSubscriptionDispatcherFactory(Account accountIdentity) : base(accountIdentity)
        {

        }

        /// <summary>
        /// Get subscription dispatcher instance.
        /// </summary>
        protected override SubscriptionDispatcher OnGetSubscriptionDispatcher()
        {
            // Prefers the Account object when one was given; the id and token pair is used only
            // when AccountIdentity is null. Both paths return the dispatcher itself, because
            // OnSetAccount returns this.
            var instance = new DefaultSubscriptionDispatcher();
            if (AccountIdentity != null)
            {
                return instance.SetAccount(AccountIdentity);
            }

            // Reached only when no Account object was supplied, so the proxy works from the
            // fallback id and token.
            return instance.SetAccount(AccountId, AccountToken);
        }

        /// <summary>
        /// Subscription dispatcher obj.
        /// </summary>
        [Obsolete("This class is obsoleted.")]
        public class DefaultSubscriptionDispatcher : SubscriptionDispatcher
        {
            /// <summary>
            /// The three paths are appended to the same base URI after its trailing slashes are
            /// trimmed, so each must start with a slash. The group path also ends with a slash
            /// because the group name is appended right after it.
            /// </summary>
            private const string AppListUriPath = "/api/subscription-dispatch/v1/userapp/getapps";
            private const string GroupUriPath = "/api/subscription-dispatch/v1/group/name/";
            private const string PlanUriPath = "/api/subscription-dispatch/v1/planlist";
            /// <summary>
            /// Holds the account, or the fallback id and token, set through OnSetAccount. It is
            /// passed to the country settings lookup for every URI and request body. Only the app
            /// list request is built from it; the group and plan requests are plain web requests.
            /// </summary>
            private readonly AccountProxy _accountProxy;

            /// <summary>
            /// Reads the country settings asynchronously and builds the app list URI from them;
            /// DoGetAppListServiceUriWith decides which base is used.
            /// </summary>
            private async static Task<Uri> GetAppListServiceUriWithAsync(AccountProxy accountProxy)
            {
                return DoGetAppListServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false));
            }

            /// <summary>
            /// Posts the plan id and returns the parsed app list. The loop runs connRetryCount plus
            /// one times, counting retry down to zero, so a count of 2 allows at most three
            /// attempts. A failed token check asks for a refresh, waits and spends an attempt
            /// without sending anything. A server error or a missing request ends the call at once
            /// with that status. Any other non-Ok status, or an Ok with blank content, waits and
            /// tries again. If no attempt yields content, the empty string goes to ParseHttpResult.
            /// </summary>
            private async static Task<GetAppListResult> GetChosenAppListFromUriAsync(AccountProxy accountProxy, Uri uri, string planId)
            {
                var connRetryCount = GetConnectionRetryCount();
                var connRetryInSec = GetConnectionRetryIntervalInSec();
                var content = string.Empty;
                for (var retry = connRetryCount; retry >= 0; retry--)
                {
                    if (await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false) == false)
                    {
                        accountProxy.RequestTokenRefresh();

                        // SpinUntil with a predicate that is never true waits out the full
                        // timeout, so this holds the calling thread for the whole interval even in
                        // this async method. The wait gives the token refresh time before the next
                        // attempt.
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connRetryInSec));
                        continue;
                    }
                    // A null request from the proxy is reported as InvalidUri and ends the call
                    // without further attempts.
                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        return new GetAppListResult { Status = GetAppListStatus.InvalidUri };
                    }

                    // The body is rebuilt on each attempt from the same plan id; it is a JSON
                    // object with a planIds array holding that single id.
                    var serviceResponse = await serviceRequest.SetVerb("POST").SetAccept("application/json").SetBody(GetAppListRequestBody(planId)).SetContentType("application/json").ProcessAsync().ConfigureAwait(false);
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = serviceResponse.Content;

                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            break;
                        }
                    }
                    // A server error is not retried; every other failed status falls through to
                    // the wait below and tries again.
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new GetAppListResult { Status = GetAppListStatus.ServerError };
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connRetryInSec));
                }

                return ParseHttpResult(content);
            }

            /// <summary>
            /// Fetches the group id with a GET and reads the groupId field of the returned JSON
            /// object. A null URI, or a request the factory cannot create, returns null without
            /// retrying.
            /// </summary>
            private async static Task<string> GetGroupIdFromUriAsync(Uri serviceUri)
            {
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error("Can not find valid subscription group uri in async", nameof(GetGroupIdFromUriAsync));
                    return null;
                }

                var connRetryCount = GetConnectionRetryCount();
                var connRetryInSec = GetConnectionRetryIntervalInSec();
                var content = string.Empty;
                // Makes connRetryCount plus one attempts at most and stops early on the first
                // response whose body is not blank. A fresh request object is created each time
                // because a web request can only be sent once.
                for (var retry = connRetryCount; retry >= 0; retry--)
                {
                    var webRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(serviceUri);
                    if (webRequest == null)
                    {
                        return null;
                    }
                    webRequest.Method = "GET";
                    webRequest.Accept = "application/json";

                    try
                    {
                        using (var webResponse = await webRequest.GetResponseAsync().ConfigureAwait(false))
                        {
                            if (webResponse == null)
                            {
                                // This continue leaves the using blocks and the try, disposing
                                // what was opened, and starts the next attempt at once, skipping
                                // the wait at the bottom of the loop.
                                continue;
                            }
                            using (var responseStream = webResponse.GetResponseStream())
                            {
                                if (responseStream == null)
                                {
                                    continue;
                                }
                                // The body is decoded as UTF-8 whatever charset the response
                                // declares.
                                using (var reader = new StreamReader(responseStream, Encoding.UTF8))
                                {
                                    content = await reader.ReadToEndAsync().ConfigureAwait(false);
                                }
                            }
                        }
                    }
                    catch (WebException webEx)
                    {
                        // The exception is logged only on the last attempt, when retry has reached
                        // zero; earlier failures are silent and are retried after the wait.
                        if (retry <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error("Cannot get successful response with uri in async: " + webRequest.RequestUri + ". " + webEx.Message, nameof(GetGroupIdFromUriAsync));
                        }
                        // For an HTTP error status the error response is disposed here. The
                        // messages below for a missing error response and for a name-resolution
                        // failure are logged on every attempt, not just the last.
                        if (webEx.Status == WebExceptionStatus.ProtocolError)
                        {
                            using (var errResponse = webEx.Response as HttpWebResponse)
                            {
                                if (errResponse == null)
                                {
                                    Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error("Cannot get http web response with uri in async: " + webRequest.RequestUri, nameof(GetGroupIdFromUriAsync));
                                }
                            }
                        }

                        if (webEx.Status == WebExceptionStatus.NameResolutionFailure)
                        {
                            Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error("Cannot find host in async with uri: " + webRequest.RequestUri + ". " + webEx.Message, nameof(GetGroupIdFromUriAsync));
                        }
                    }
                    catch (Exception ex)
                    {
                        if (retry <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error(ex.ToString(), nameof(GetGroupIdFromUriAsync));
                        }
                    }

                    // Content keeps its value across attempts, so the loop ends as soon as any
                    // attempt has read a non-blank body.
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connRetryInSec));
                }

                // If every attempt failed, content is still the empty string. The null-conditional
                // call turns a null JSON object into a null group id, which OnGetPlanIdAsync
                // treats as a failure.
                var joResult = JsonFactory.GetInstance().GetJsonObject(content);
                return joResult?.ParseString("groupId");
            }

            private async static Task<Uri> GetGroupServiceUriWithAsync(AccountProxy accountProxy, string groupName)
            {
                // Reads the country settings asynchronously and builds the group URI for the given
                // name from them.
                return DoGetGroupServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false), groupName);
            }

            /// <summary>
            /// Posts the group id to the plan list service and returns the planId of the first
            /// element of subscriptionPlans, or null if any link in that path is missing. Retry,
            /// wait and logging follow the same rules as GetGroupIdFromUriAsync.
            /// </summary>
            private async static Task<string> GetPlanIdFromUriAsync(AccountProxy accountProxy, Uri serviceUri, string groupId)
            {
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error("Can not find valid subscription plan uri in async", nameof(GetPlanIdFromUriAsync));
                    return null;
                }

                var connRetryCount = GetConnectionRetryCount();
                var connRetryInSec = GetConnectionRetryIntervalInSec();
                var content = string.Empty;
                for (var retry = connRetryCount; retry >= 0; retry--)
                {
                    var webRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(serviceUri);
                    if (webRequest == null)
                    {
                        return null;
                    }
                    webRequest.Method = "POST";
                    webRequest.Accept = "application/json";
                    webRequest.ContentType = "application/json";
                    var encoding = Encoding.UTF8;
                    // The body is rebuilt on each attempt, so the country settings are fetched
                    // again every time.
                    var requestContent = await GetPlanIdRequestBodyAsync(accountProxy, groupId).ConfigureAwait(false);
                    var requestBodyInBytes = encoding.GetBytes(requestContent);
                    // ContentLength is the UTF-8 byte count, not the character count, because a
                    // non-ASCII country or locale value takes more bytes than characters. It has
                    // to be set before the request stream is opened.
                    webRequest.ContentLength = requestBodyInBytes.Length;

                    try
                    {
                        using (var requestStream = await webRequest.GetRequestStreamAsync().ConfigureAwait(false))
                        {
                            await requestStream.WriteAsync(requestBodyInBytes, 0, requestBodyInBytes.Length).ConfigureAwait(false);
                        }
                        using (var webResponse = await webRequest.GetResponseAsync().ConfigureAwait(false))
                        {
                            if (webResponse == null)
                            {
                                continue;
                            }
                            using (var responseStream = webResponse.GetResponseStream())
                            {
                                if (responseStream == null)
                                {
                                    continue;
                                }
                                using (var reader = new StreamReader(responseStream, Encoding.UTF8))
                                {
                                    content = await reader.ReadToEndAsync().ConfigureAwait(false);
                                }
                            }
                        }
                    }
                    catch (WebException webEx)
                    {
                        if (retry <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error("Cannot get successful response with uri in async: " + webRequest.RequestUri + ". " + webEx.Message, nameof(GetPlanIdFromUriAsync));
                        }
                        // Disposing the error response releases it before the next attempt.
                        webEx.Response?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        if (retry <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error(ex.ToString(), nameof(GetPlanIdFromUriAsync));
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connRetryInSec));
                }

                var joResult = JsonFactory.GetInstance().GetJsonObject(content);
                // The request asks for size 1 from index 0, and only index 0 of subscriptionPlans
                // is read.
                return joResult?.ParseJsonArray("subscriptionPlans")?.ParseJsonObject(0)?.ParseString("planId");
            }

            /// <summary>
            /// Builds the plan list query from the account's country code and locale, the group id,
            /// and paging fields from 0 and size 1. If the settings are null, country and locale
            /// are put as null.
            /// </summary>
            private async static Task<string> GetPlanIdRequestBodyAsync(AccountProxy accountProxy, string groupId)
            {
                var setting = await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false);
                var jo = JsonFactory.GetInstance().CreateJsonObject();
                jo.Put("country", setting?.GetCountryCode());
                jo.Put("groupId", groupId);
                jo.Put("locale", setting?.GetLocale());
                jo.Put("from", 0);
                jo.Put("size", 1);
                return jo.ToString();
            }

            private async static Task<Uri> GetPlanServiceUriWithAsync(AccountProxy accountProxy)
            {
                // Reads the country settings asynchronously and builds the plan list URI from
                // them.
                return DoGetPlanServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false));
            }

            /// <inheritdoc />
            protected async override Task<GetAppListResult> OnGetChosenAppListAsync()
            {
                // The async chain needs the plan id first, which in turn needs the group id. A
                // blank plan id stops here with InvalidPlan, and no app list request is sent.
                var result = new GetAppListResult();
                var planId = await OnGetPlanIdAsync().ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(planId))
                {
                    Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error("Can not find valid plan id in async", nameof(OnGetChosenAppListAsync));
                    result.Status = GetAppListStatus.InvalidPlan;
                    return result;
                }
                var uri = await GetAppListServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
                return await GetChosenAppListFromUriAsync(_accountProxy, uri, planId).ConfigureAwait(false);
            }

            /// <inheritdoc />
            protected  async override Task<string> OnGetGroupIdAsync(string groupName)
            {
                // Builds the group URI from the name and looks it up. A null name appends an empty
                // string, leaving the URI to end at the group path.
                return await GetGroupIdFromUriAsync(await GetGroupServiceUriWithAsync(_accountProxy, groupName).ConfigureAwait(false)).ConfigureAwait(false);
            }

            /// <inheritdoc />
            protected async override Task<string> OnGetPlanIdAsync()
            {
                // The group id comes through the base class's GetGroupIdAsync. A blank result is
                // logged and returns null before any plan request is made.
                var groupId = await GetGroupIdAsync().ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(groupId))
                {
                    Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error("Can not find valid group id in async", nameof(OnGetPlanIdAsync));
                    return null;
                }
                var uri = await GetPlanServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
                return await GetPlanIdFromUriAsync(_accountProxy, uri, groupId).ConfigureAwait(false);
            }

            /// <summary>
            /// Constructor.
            /// </summary>
            public DefaultSubscriptionDispatcher()
            {
                // The proxy starts with no account; OnSetAccount has to fill it before any
                // request, and the factory does this right after construction.
                _accountProxy = new AccountProxy();
            }

            /// <summary>
            /// The configured value for the base URI key wins, read with the country settings'
            /// subscription base URI as its default. The internal default is used when both give a
            /// blank value. Trailing slashes are trimmed so exactly one slash joins base and path:
            /// a base ending in one or two slashes becomes the bare host followed by
            /// AppListUriPath.
            /// </summary>
            private static Uri DoGetAppListServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
            {
                var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreSubscriptionDispatcherBaseUri", countrySettings?.GetServiceBaseUri("subscription")?.ToString());
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = Util.FeatureFactory.Internal.StoreSubscriptionDispatcherBaseUri;
                }
                return new Uri(baseUri.TrimEnd(new[] { '/' }) + AppListUriPath);
            }

            /// <summary>
            /// Chooses the base the same way as DoGetAppListServiceUriWith, then appends the group
            /// name as given after GroupUriPath.
            /// </summary>
            private static Uri DoGetGroupServiceUriWith(CountrySettingManager.CountrySettings countrySettings, string groupName)
            {
                var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreSubscriptionDispatcherBaseUri", countrySettings?.GetServiceBaseUri("subscription")?.ToString());
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = Util.FeatureFactory.Internal.StoreSubscriptionDispatcherBaseUri;
                }
                return new Uri(baseUri.TrimEnd(new[] { '/' }) + GroupUriPath + groupName);
            }

            /// <summary>
            /// Chooses the base the same way as DoGetAppListServiceUriWith, then appends
            /// PlanUriPath.
            /// </summary>
            private static Uri DoGetPlanServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
            {
                var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreSubscriptionDispatcherBaseUri", countrySettings?.GetServiceBaseUri("subscription")?.ToString());
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = Util.FeatureFactory.Internal.StoreSubscriptionDispatcherBaseUri;
                }
                return new Uri(baseUri.TrimEnd(new[] { '/' }) + PlanUriPath);
            }

            /// <summary>
            /// Wraps the single plan id in a planIds array, giving an object with one array member.
            /// </summary>
            private static string GetAppListRequestBody(string planId)
            {
                var jaPlanIds = JsonFactory.GetInstance().CreateJsonArray().Append(planId);
                var joBody = JsonFactory.GetInstance().CreateJsonObject().Put("planIds", jaPlanIds);
                return joBody.ToString();
            }

            /// <summary>
            /// Blocking counterpart of GetAppListServiceUriWithAsync, using the synchronous country
            /// settings call.
            /// </summary>
            private static Uri GetAppListServiceUriWith(AccountProxy accountProxy)
            {
                return DoGetAppListServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings());
            }

            /// <summary>
            /// Blocking twin of GetChosenAppListFromUriAsync with the same attempt count, token
            /// refresh, server-error and empty-content rules.
            /// </summary>
            private static GetAppListResult GetChosenAppListFromUri(AccountProxy accountProxy, Uri uri, string planId)
            {
                var connRetryCount = GetConnectionRetryCount();
                var connRetryInSec = GetConnectionRetryIntervalInSec();
                var content = string.Empty;
                for (var retry = connRetryCount; retry >= 0; retry--)
                {
                    if (accountProxy.TokenVerifyManually() == false)
                    {
                        accountProxy.RequestTokenRefresh();

                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connRetryInSec));
                        continue;
                    }
                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    if (serviceRequest == null)
                    {
                        return new GetAppListResult { Status = GetAppListStatus.InvalidUri };
                    }

                    var serviceResponse = serviceRequest.SetVerb("POST").SetAccept("application/json").SetBody(GetAppListRequestBody(planId)).SetContentType("application/json").Process();
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = serviceResponse.Content;

                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            break;
                        }
                    }
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new GetAppListResult { Status = GetAppListStatus.ServerError };
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connRetryInSec));
                }

                return ParseHttpResult(content);
            }

            /// <summary>
            /// Reads the attempt count from configuration, with the internal value as the default.
            /// A negative value, or one above ten times the internal value, falls back to the
            /// internal value: if it were 3, a configured 30 is kept and 31 becomes 3. The loops
            /// make one more attempt than this count, so 0 means a single attempt.
            /// </summary>
            private static int GetConnectionRetryCount()
            {
                var maxRetryCount = Util.FeatureFactory.Internal.StoreSubscriptionDispatcherConnectionRetryCount;
                var connRetryCount = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreSubscriptionDispatcherConnectionRetryCount", maxRetryCount);
                if (connRetryCount < 0 || connRetryCount > maxRetryCount * 10)
                {
                    connRetryCount = maxRetryCount;
                }

                return connRetryCount;
            }

            /// <summary>
            /// Bounds the wait in seconds the same way, but the upper limit is a thousand times the
            /// internal value: with an internal 5, up to 5000 is kept and 5001 becomes 5. Zero is
            /// allowed and means no wait between attempts.
            /// </summary>
            private static int GetConnectionRetryIntervalInSec()
            {
                var maxRetryIntervalInSec = Util.FeatureFactory.Internal.StoreSubscriptionDispatcherConnectionRetryIntervalInSec;
                var connRetryInSec = Config.GetInstance().GetInt("BraribexTellemexPlatformStoreSubscriptionDispatcherConnectionRetryIntervalInSec", maxRetryIntervalInSec);
                if (connRetryInSec < 0 || connRetryInSec > maxRetryIntervalInSec * 1000)
                {
                    connRetryInSec = maxRetryIntervalInSec;
                }

                return connRetryInSec;
            }

            /// <summary>
            /// Blocking twin of GetGroupIdFromUriAsync. It does not test the response for null, but
            /// it handles a null stream, exceptions, logging and the result the same way.
            /// </summary>
            private static string GetGroupIdFromUri(Uri serviceUri)
            {
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error("Can not find valid subscription group uri", nameof(GetGroupIdFromUri));
                    return null;
                }

                var connRetryCount = GetConnectionRetryCount();
                var connRetryInSec = GetConnectionRetryIntervalInSec();
                var content = string.Empty;
                for (var retry = connRetryCount; retry >= 0; retry--)
                {
                    var webRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(serviceUri);
                    if (webRequest == null)
                    {
                        return null;
                    }
                    webRequest.Method = "GET";
                    webRequest.Accept = "application/json";

                    try
                    {
                        // GetResponse throws WebException for an HTTP error status, so such
                        // failures arrive in the catch below rather than as a response object.
                        using (var webResponse = webRequest.GetResponse())
                        {
                            using (var responseStream = webResponse.GetResponseStream())
                            {
                                if (responseStream == null)
                                {
                                    continue;
                                }
                                using (var reader = new StreamReader(responseStream, Encoding.UTF8))
                                {
                                    content = reader.ReadToEnd();
                                }
                            }
                        }
                    }
                    catch (WebException webEx)
                    {
                        if (retry <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error("Cannot get successful response with uri: " + webRequest.RequestUri + ". " + webEx.Message, nameof(GetGroupIdFromUri));
                        }
                        if (webEx.Status == WebExceptionStatus.ProtocolError)
                        {
                            using (var errResponse = webEx.Response as HttpWebResponse)
                            {
                                if (errResponse == null)
                                {
                                    Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error("Cannot get http web response with uri: " + webRequest.RequestUri, nameof(GetGroupIdFromUri));
                                }
                            }
                        }

                        if (webEx.Status == WebExceptionStatus.NameResolutionFailure)
                        {
                            Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error("Cannot find host with uri: " + webRequest.RequestUri + ". " + webEx.Message, nameof(GetGroupIdFromUri));
                        }
                    }
                    catch (Exception ex)
                    {
                        if (retry <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error(ex.ToString(), nameof(GetGroupIdFromUri));
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connRetryInSec));
                }

                var joResult = JsonFactory.GetInstance().GetJsonObject(content);
                return joResult?.ParseString("groupId");
            }

            private static Uri GetGroupServiceUriWith(AccountProxy accountProxy, string groupName)
            {
                return DoGetGroupServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings(), groupName);
            }

            /// <summary>
            /// Blocking twin of GetPlanIdFromUriAsync, with the same body, retry, logging and
            /// first-plan result.
            /// </summary>
            private static string GetPlanIdFromUri(AccountProxy accountProxy, Uri serviceUri, string groupId)
            {
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error("Can not find valid subscription plan uri", nameof(GetPlanIdFromUri));
                    return null;
                }

                var connRetryCount = GetConnectionRetryCount();
                var connRetryInSec = GetConnectionRetryIntervalInSec();
                var content = string.Empty;
                for (var retry = connRetryCount; retry >= 0; retry--)
                {
                    var webRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(serviceUri);
                    if (webRequest == null)
                    {
                        return null;
                    }
                    webRequest.Method = "POST";
                    webRequest.Accept = "application/json";
                    webRequest.ContentType = "application/json";
                    // The request body, and with it the country settings, is rebuilt on each
                    // attempt.
                    var requestBodyInBytes = Encoding.UTF8.GetBytes(GetPlanIdRequestBody(accountProxy, groupId));
                    webRequest.ContentLength = requestBodyInBytes.Length;

                    try
                    {
                        using (var requestStream = webRequest.GetRequestStream())
                        {
                            requestStream.Write(requestBodyInBytes, 0, requestBodyInBytes.Length);
                        }
                        using (var webResponse = webRequest.GetResponse())
                        {
                            using (var responseStream = webResponse.GetResponseStream())
                            {
                                if (responseStream == null)
                                {
                                    continue;
                                }
                                using (var reader = new StreamReader(responseStream, Encoding.UTF8))
                                {
                                    content = reader.ReadToEnd();
                                }
                            }
                        }
                    }
                    catch (WebException webEx)
                    {
                        if (retry <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error("Cannot get successful response with uri: " + webRequest.RequestUri + ". " + webEx.Message, nameof(GetPlanIdFromUri));
                        }
                        webEx.Response?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        if (retry <= 0)
                        {
                            Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error(ex.ToString(), nameof(GetPlanIdFromUri));
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connRetryInSec));
                }

                var joResult = JsonFactory.GetInstance().GetJsonObject(content);
                return joResult?.ParseJsonArray("subscriptionPlans")?.ParseJsonObject(0)?.ParseString("planId");
            }

            /// <summary>
            /// Blocking twin of GetPlanIdRequestBodyAsync with the same fields and paging values.
            /// </summary>
            private static string GetPlanIdRequestBody(AccountProxy accountProxy, string groupId)
            {
                var setting = CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings();
                var jo = JsonFactory.GetInstance().CreateJsonObject();
                jo.Put("country", setting?.GetCountryCode());
                jo.Put("groupId", groupId);
                jo.Put("locale", setting?.GetLocale());
                jo.Put("from", 0);
                jo.Put("size", 1);
                return jo.ToString();
            }

            private static Uri GetPlanServiceUriWith(AccountProxy accountProxy)
            {
                // Blocking counterpart of GetPlanServiceUriWithAsync, using the synchronous
                // country settings call.
                return DoGetPlanServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettings());
            }

            /// <inheritdoc />
            protected override GetAppListResult OnGetChosenAppList()
            {
                // The blocking chain gets the plan id, which needs the group id, and then the app
                // list. A blank plan id returns InvalidPlan without contacting the app list
                // service.
                var result = new GetAppListResult();
                var planId = OnGetPlanId();
                if (string.IsNullOrWhiteSpace(planId))
                {
                    Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error("Can not find valid plan id", nameof(OnGetChosenAppList));
                    result.Status = GetAppListStatus.InvalidPlan;
                    return result;
                }
                return GetChosenAppListFromUri(_accountProxy, GetAppListServiceUriWith(_accountProxy), planId);
            }

            /// <inheritdoc />
            protected override string OnGetGroupId(string groupName)
            {
                // Blocking lookup of the group id for the given name through the group URI.
                return GetGroupIdFromUri(GetGroupServiceUriWith(_accountProxy, groupName));
            }

            /// <inheritdoc />
            protected override string OnGetPlanId()
            {
                // Gets the group id through the base class's GetGroupId. A blank id is logged and
                // returns null, which OnGetChosenAppList turns into InvalidPlan.
                var groupId = GetGroupId();
                if (string.IsNullOrWhiteSpace(groupId))
                {
                    Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error("Can not find valid group id", nameof(OnGetPlanId));
                    return null;
                }
                return GetPlanIdFromUri(_accountProxy, GetPlanServiceUriWith(_accountProxy), groupId);
            }

            /// <inheritdoc />
            protected override SubscriptionDispatcher OnSetAccount(Account account)
            {
                // Returns this so the factory can hand back the same dispatcher after setting the
                // account.
                _accountProxy.SetAccount(account);
                return this;
            }

            /// <inheritdoc />
            protected override SubscriptionDispatcher OnSetAccount(string accountId, string accountToken)
            {
                // The id and token are stored on the proxy as fallbacks rather than as an Account.
                _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
                return this;
            }

            /// <summary>
            /// Expects a JSON array of plans, each with a planId and a chosenApps array of objects
            /// carrying an appId. Content that is not an array gives InvalidResponse. Plans without
            /// a planId or chosenApps, and apps without an appId, are skipped, and app ids are kept
            /// once each in first-seen order across all plans. For example, plan p1 with apps a and
            /// b followed by plan p2 with app a yields the list a, b with status Ok.
            /// </summary>
            private static GetAppListResult ParseHttpResult(string content)
            {
                var result = new GetAppListResult();
                var joMain = JsonFactory.GetInstance().GetJsonArray(content);
                if (joMain == null)
                {
                    Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error("Can not parse plan list: " + content, nameof(ParseHttpResult));
                    result.Status = GetAppListStatus.InvalidResponse;
                    return result;
                }

                var size = joMain.Size();
                for (var i = 0; i < size; i++)
                {
                    var joPlan = joMain.ParseJsonObject(i);
                    if (joPlan == null)
                    {
                        continue;
                    }
                    var planId = joPlan.ParseString("planId");
                    if (string.IsNullOrWhiteSpace(planId))
                    {
                        continue;
                    }

                    var jaApps = joPlan.ParseJsonArray("chosenApps");
                    if (jaApps == null)
                    {
                        continue;
                    }
                    var sizeOfApps = jaApps.Size();
                    // The test admits a size of zero, so a valid plan with an empty chosenApps
                    // array still sets Ok, which can give an Ok result with no apps.
                    if (sizeOfApps >= 0)
                    {
                        result.Status = GetAppListStatus.Ok;
                    }

                    for (var j = 0; j < sizeOfApps; j++)
                    {
                        var joApp = jaApps.ParseJsonObject(j);
                        if (joApp == null)
                        {
                            continue;
                        }
                        var appId = joApp.ParseString("appId");
                        if (string.IsNullOrWhiteSpace(appId))
                        {
                            continue;
                        }
                        // Skipping ids already present keeps each app once even when several plans
                        // choose it.
                        if (result.AppList.Contains(appId))
                        {
                            continue;
                        }
                        result.AppList.Add(appId);
                    }
                }

                // Status is set only to Ok above, so any other status here means no plan passed
                // the checks. In that case the result keeps the status GetAppListResult starts
                // with, and the raw content is logged.
                if (result.Status != GetAppListStatus.Ok)
                {
                    Logger.GetInstance(typeof(DefaultSubscriptionDispatcher)).Error("Can not parse app list result: " + content, nameof(ParseHttpResult));
                }
                return result;
            }
        }
    }
}
