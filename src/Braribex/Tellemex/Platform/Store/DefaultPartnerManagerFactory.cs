/*
 * Fetches partner user or service tokens and validates them against a third-party gateway, in both
 * blocking and async forms. The factory builds a DefaultPartnerManager bound to an account. Each
 * token operation on the manager resolves a base URI from config, country settings or a built-in
 * default, appends a fixed path, then runs a retry loop that sends the request through an
 * AccountProxy. Every attempt checks the account token first and asks for a refresh when that
 * check fails. The loop stops early on a non-blank OK body, a server error or a missing request,
 * and a JSON parser turns the last body into the result status. Retry count and interval come from
 * config, but fall back to built-in defaults when out of range.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;
using ServiceResponse = Braribex.Tellemex.Platform.Identity.ServiceResponse;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Supplies DefaultPartnerManager instances through the base factory's OnGetPartnerManager
    /// hook, passing along whichever account form the factory was built with.
    /// </summary>
    class DefaultPartnerManagerFactory : PartnerManagerFactory
    {
        public DefaultPartnerManagerFactory(string accountId, string accountToken) : base(accountId, accountToken)
        {
        }

        public DefaultPartnerManagerFactory(Account accountIdentity) : base(accountIdentity)
        {
        }

        /// <summary>
        /// Prefers the full Account identity when the base factory holds one; otherwise the manager
        /// gets the raw id and token, which it stores on its proxy as fallback values.
        /// </summary>
        protected override PartnerManager OnGetPartnerManager()
        {
            var partnerManager = new DefaultPartnerManager();
            return AccountIdentity != null
                ? partnerManager.SetAccount(AccountIdentity)
                : partnerManager.SetAccount(AccountId, AccountToken);
        }

        /// <summary>
        /// Each instance owns one AccountProxy. Token checks, request creation and country setting
        /// lookups all go through it, so whatever OnSetAccount last put on the proxy is what every
        /// call uses.
        /// </summary>
        public class DefaultPartnerManager : PartnerManager
        {
            /// <summary>
            /// The user token path has no format placeholders, so string.Format ignores the escaped
            /// appId and appSecret passed to it; only the service token path carries them, in its
            /// query string.
            /// </summary>
            private const string UserTokenUriPathTemplate = "/api/thirdpartygatewayservice/v1/monitor/usertoken";
            private const string ServiceTokenUriPathTemplate = "/api/thirdpartygatewayservice/v1/monitor/servicetoken?appId={0}&appSecret={1}";
            private const string ValidateTokenUriPathTemplate = "/api/thirdpartygatewayservice/v1/monitor/tokens/validate";

            /// <summary>
            /// Created in the constructor and never reassigned; OnSetAccount changes its account in
            /// place rather than replacing it.
            /// </summary>
            private readonly AccountProxy _accountProxy;

            /// <summary>
            /// Async counterpart of GetTokenServiceUriWith: it awaits the country settings instead
            /// of blocking on them, then builds the same URI.
            /// </summary>
            private static async Task<Uri> GetTokenServiceUriWithAsync(
                AccountProxy accountProxy, string appId, TokenType type, string appSecret = "")
            {
                var countrySettingManager = CountrySettingManagerFactory.GetInstance(accountProxy)
                    .GetCountrySettingManager();
                var countrySettings = await countrySettingManager.GetCountrySettingsAsync().ConfigureAwait(false);
                return DoGetTokenServiceUriWith(countrySettings, appId, type, appSecret);
            }

            private static async Task<Uri> GetTokenValidateServiceUriWithAsync(AccountProxy accountProxy)
            {
                var countrySettingManager = CountrySettingManagerFactory.GetInstance(accountProxy)
                    .GetCountrySettingManager();
                var countrySettings = await countrySettingManager.GetCountrySettingsAsync().ConfigureAwait(false);
                return DoGetTokenValidateServiceUriWith(countrySettings);
            }

            /// <summary>
            /// Sends a GET to the token URI with retries and parses the body as a user or service
            /// token depending on type; any result other than InvalidUri or ServerError comes from
            /// ParseTokenInfoResult.
            /// </summary>
            private static async Task<GetTokenResult> GetTokenFromUriAsync(AccountProxy accountProxy, Uri uri, TokenType type)
            {
                var retryCount = GetConnectionRetryCount();
                var retryIntervalInSec = GetConnectionRetryIntervalInSec();
                var content = string.Empty;
                // Counts down from retryCount to 0 inclusive, so a retry count of 3 allows up to 4
                // attempts, and a count of 0 allows exactly one.
                for (var i = retryCount; i >= 0; i--)
                {
                    // A failed account token check uses up an attempt without sending anything: it
                    // requests a refresh and waits one interval so the refresh can take effect
                    // before the next check.
                    if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                    {
                        accountProxy.RequestTokenRefresh();
                        // A predicate that is never true makes SpinUntil run until its timeout, so
                        // this blocks the current thread for the full interval.
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = accountProxy.GetServiceRequest(uri);
                    // No request object means no attempt can succeed, so this returns InvalidUri
                    // at once instead of retrying.
                    if (serviceRequest == null)
                    {
                        return new GetTokenResult
                        {
                            Status = CmdStatus.InvalidUri,
                        };
                    }
                    
                    var response = await serviceRequest.SetVerb("GET")
                        .SetContentType("application/json")
                        .ProcessAsync()
                        .ConfigureAwait(false);
                    // Only a non-blank OK body ends the loop. An OK reply with a blank body falls
                    // through to the wait and retries, but its blank content is kept in case the
                    // attempts run out.
                    if (response.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = response.Content;
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            break;
                        }
                    }

                    // A server error is returned at once without retrying; any other non-OK status
                    // waits one interval and tries again.
                    if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new GetTokenResult
                        {
                            Status = CmdStatus.ServerError,
                        };
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                }

                // After a break this parses the good body; if every attempt failed, content is
                // empty or blank and the parser reports InvalidResponse.
                return ParseTokenInfoResult(content, type);
            }

            /// <summary>
            /// Same attempt rules as GetTokenFromUriAsync, but it POSTs a JSON body built from the
            /// three arguments and can also end early with InvalidToken.
            /// </summary>
            private static async Task<ValidateTokenResult> ValidateTokenFromUriAsync(
                AccountProxy accountProxy, Uri uri, string appId, string userToken, string serviceToken)
            {
                var retryCount = GetConnectionRetryCount();
                var retryIntervalInSec = GetConnectionRetryIntervalInSec();
                var content = string.Empty;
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
                        return new ValidateTokenResult
                        {
                            Status = CmdStatus.InvalidUri,
                        };
                    }
                    
                    var response = await serviceRequest.SetVerb("POST")
                        .SetAccept("application/json")
                        .SetContentType("application/json")
                        .SetBody(GetValidateBody(appId, userToken, serviceToken))
                        .ProcessAsync()
                        .ConfigureAwait(false);
                    if (response.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = response.Content;
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            break;
                        }
                    }

                    if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new ValidateTokenResult
                        {
                            Status = CmdStatus.ServerError,
                        };
                    }

                    // Reached only by a non-OK, non-server-error reply, or an OK reply whose body
                    // is blank and so cannot match. A body mentioning VALIDATION_ERROR means
                    // retrying would not help, so it ends as InvalidToken.
                    if (response.Content.Contains(@"VALIDATION_ERROR"))
                    {
                        return new ValidateTokenResult
                        {
                            Status = CmdStatus.InvalidToken,
                        };
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                }

                return ParseValidateTokenResult(content);
            }

            /// <summary>
            /// Resolves the token URI from country settings and config, then delegates the request
            /// and parsing to GetTokenFromUriAsync; a null URI is logged and reported as InvalidUri
            /// without any request.
            /// </summary>
            protected override async Task<GetTokenResult> OnGetTokenAsync(
                string appId, TokenType type, string appSecret = "")
            {
                var result = new GetTokenResult();
                var uri = await GetTokenServiceUriWithAsync(_accountProxy, appId, type, appSecret).ConfigureAwait(false);
                if (uri == null)
                {
                    Logger.GetInstance(typeof(DefaultPartnerManager))
                        .Error(@"Invalid partner token service URI", @"OnGetTokenAsync");
                    result.Status = CmdStatus.InvalidUri;
                    return result;
                }

                // Rebuilds the Uri from its UriBuilder string form before it is handed to the
                // request.
                uri = new Uri(new UriBuilder(uri).ToString());
                return await GetTokenFromUriAsync(_accountProxy, uri, type).ConfigureAwait(false);
            }

            /// <summary>
            /// Same flow as OnGetTokenAsync, using the fixed validate path and
            /// ValidateTokenFromUriAsync.
            /// </summary>
            protected override async Task<ValidateTokenResult> OnValidateTokenAsync(
                string appId, string userToken, string serviceToken)
            {
                var result = new ValidateTokenResult();
                var uri = await GetTokenValidateServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
                if (uri == null)
                {
                    Logger.GetInstance(typeof(DefaultPartnerManager))
                        .Error(@"Invalid partner token validate service URI", @"OnValidateTokenAsync");
                    result.Status = CmdStatus.InvalidUri;
                    return result;
                }

                uri = new Uri(new UriBuilder(uri).ToString());
                return await ValidateTokenFromUriAsync(_accountProxy, uri, appId, userToken, serviceToken)
                    .ConfigureAwait(false);
            }

            /// <summary>
            /// The proxy starts without an account; OnSetAccount supplies one.
            /// </summary>
            public DefaultPartnerManager()
            {
                _accountProxy = new AccountProxy();
            }

            private static Uri DoGetTokenServiceUriWith(
                CountrySettingManager.CountrySettings countrySettings, string appId,
                TokenType type, string appSecret)
            {
                // The config key wins. Its default is the country settings' thirdparty base URI,
                // and a null countrySettings or a missing entry passes null as that default.
                var baseUrl = Config.GetInstance().Get(
                    @"BraribexTellemexPlatformStorePartnerBaseUri",
                    countrySettings?.GetServiceBaseUri(@"thirdparty")?.ToString());
                // A blank result from config and country settings falls back to the built-in
                // partner base URI.
                if (string.IsNullOrWhiteSpace(baseUrl))
                {
                    baseUrl = FeatureFactory.Internal.StorePartnerBaseUri;
                }

                var pathTemplate = type == TokenType.User
                    ? UserTokenUriPathTemplate
                    : ServiceTokenUriPathTemplate;
                // Null appId or appSecret becomes an empty string, and both are escaped with
                // EscapeDataString so reserved characters cannot break the query string.
                return new Uri(string.Format(baseUrl.TrimEnd('/') + pathTemplate,
                    Uri.EscapeDataString(appId ?? string.Empty), Uri.EscapeDataString(appSecret ?? string.Empty)));
            }

            /// <summary>
            /// Uses the same base URI precedence as DoGetTokenServiceUriWith but appends the fixed
            /// validate path, which takes no parameters.
            /// </summary>
            private static Uri DoGetTokenValidateServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
            {
                var baseUrl = Config.GetInstance().Get(
                    @"BraribexTellemexPlatformStorePartnerBaseUri",
                    countrySettings?.GetServiceBaseUri(@"thirdparty")?.ToString());
                if (string.IsNullOrWhiteSpace(baseUrl))
                {
                    baseUrl = FeatureFactory.Internal.StorePartnerBaseUri;
                }

                return new Uri(baseUrl.TrimEnd('/') + ValidateTokenUriPathTemplate);
            }

            /// <summary>
            /// Blocking twin of GetTokenFromUriAsync with the same attempt rules, calling
            /// TokenVerifyManually and Process in place of their async forms.
            /// </summary>
            private static GetTokenResult GetTokenFromUri(
                AccountProxy accountProxy, Uri uri, TokenType type)
            {
                var retryCount = GetConnectionRetryCount();
                var retryIntervalInSec = GetConnectionRetryIntervalInSec();
                var content = string.Empty;
                for (var i = retryCount; i >= 0; i--)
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
                        return new GetTokenResult
                        {
                            Status = CmdStatus.InvalidUri,
                        };
                    }
                    
                    var response = serviceRequest.SetVerb("GET")
                        .SetContentType("application/json")
                        .Process();
                    if (response.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = response.Content;
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            break;
                        }
                    }

                    if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new GetTokenResult
                        {
                            Status = CmdStatus.ServerError,
                        };
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                }

                return ParseTokenInfoResult(content, type);
            }

            /// <summary>
            /// Blocking twin of ValidateTokenFromUriAsync; sessionToken is sent in the body under
            /// the serviceToken key.
            /// </summary>
            private static ValidateTokenResult ValidateTokenFromUri(
                AccountProxy accountProxy, Uri uri, string appId, string userToken, string sessionToken)
            {
                var retryCount = GetConnectionRetryCount();
                var retryIntervalInSec = GetConnectionRetryIntervalInSec();
                var content = string.Empty;
                for (var i = retryCount; i >= 0; i--)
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
                        return new ValidateTokenResult
                        {
                            Status = CmdStatus.InvalidUri,
                        };
                    }
                    
                    var response = serviceRequest.SetVerb("POST")
                        .SetAccept("application/json")
                        .SetContentType("application/json")
                        .SetBody(GetValidateBody(appId, userToken, sessionToken))
                        .Process();
                    if (response.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = response.Content;
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            break;
                        }
                    }

                    if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new ValidateTokenResult
                        {
                            Status = CmdStatus.ServerError,
                        };
                    }

                    if (response.Content.Contains(@"VALIDATION_ERROR"))
                    {
                        return new ValidateTokenResult
                        {
                            Status = CmdStatus.InvalidToken,
                        };
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                }

                return ParseValidateTokenResult(content);
            }

            /// <summary>
            /// Starts from the built-in default and lets config override it, but a negative value
            /// or one above ten times the default reverts to the default. With a default of 3, a
            /// configured 50 exceeds 30 and becomes 3, while 20 is kept.
            /// </summary>
            private static int GetConnectionRetryCount()
            {
                var retryCount = FeatureFactory.Internal.StorePartnerConnectionRetryCount;
                retryCount = Config.GetInstance().GetInt(
                    @"BraribexTellemexPlatformStorePartnerConnectionRetryCount", retryCount);
                if (retryCount < 0 || retryCount > (FeatureFactory.Internal.StorePartnerConnectionRetryCount * 10))
                {
                    retryCount = FeatureFactory.Internal.StorePartnerConnectionRetryCount;
                }

                return retryCount;
            }

            /// <summary>
            /// Same clamping as the retry count, with an upper bound of a thousand times the
            /// default. With a default of 2 seconds, a configured 5 is kept and -1 becomes 2.
            /// </summary>
            private static int GetConnectionRetryIntervalInSec()
            {
                var retryIntervalInSec = FeatureFactory.Internal.StorePartnerConnectionRetryIntervalInSec;
                retryIntervalInSec = Config.GetInstance().GetInt(
                    @"BraribexTellemexPlatformStorePartnerConnectionRetryIntervalInSec", retryIntervalInSec);
                if (retryIntervalInSec < 0 ||
                    retryIntervalInSec > (FeatureFactory.Internal.StorePartnerConnectionRetryIntervalInSec * 1000))
                {
                    retryIntervalInSec = FeatureFactory.Internal.StorePartnerConnectionRetryIntervalInSec;
                }

                return retryIntervalInSec;
            }

            /// <summary>
            /// Returns this so the call can be chained, as the factory does when building a
            /// manager.
            /// </summary>
            protected override PartnerManager OnSetAccount(Account account)
            {
                _accountProxy.SetAccount(account);
                return this;
            }

            /// <summary>
            /// Stores the id and token as fallback values on the proxy rather than as a full
            /// Account.
            /// </summary>
            protected override PartnerManager OnSetAccount(string accountId, string accountToken)
            {
                _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
                return this;
            }

            /// <summary>
            /// Blocking counterpart of OnGetTokenAsync: it reads country settings synchronously and
            /// runs GetTokenFromUri.
            /// </summary>
            protected override GetTokenResult OnGetToken(
                string appId, TokenType type, string appSecret = "")
            {
                var result = new GetTokenResult();
                var uri = GetTokenServiceUriWith(_accountProxy, appId, type, appSecret);
                if (uri == null)
                {
                    Logger.GetInstance(typeof(DefaultPartnerManager)).Error(@"Invalid partner token service URI", @"OnGetToken");
                    result.Status = CmdStatus.InvalidUri;
                    return result;
                }

                uri = new Uri(new UriBuilder(uri).ToString());
                return GetTokenFromUri(_accountProxy, uri, type);
            }

            /// <summary>
            /// Blocking counterpart of OnValidateTokenAsync; sessionToken fills the role of the
            /// service token in the request body.
            /// </summary>
            protected override ValidateTokenResult OnValidateToken(string appId, string userToken, string sessionToken)
            {
                var result = new ValidateTokenResult();
                var uri = GetTokenValidateServiceUriWith(_accountProxy);
                if (uri == null)
                {
                    Logger.GetInstance(typeof(DefaultPartnerManager)).Error(@"Invalid partner token validate service URI", @"OnValidateToken");
                    result.Status = CmdStatus.InvalidUri;
                    return result;
                }

                uri = new Uri(new UriBuilder(uri).ToString());
                return ValidateTokenFromUri(_accountProxy, uri, appId, userToken, sessionToken);
            }

            /// <summary>
            /// Blocking lookup of country settings through the proxy's country setting manager,
            /// feeding the shared URI builder.
            /// </summary>
            private static Uri GetTokenServiceUriWith(
                AccountProxy accountProxy, string appId, TokenType type, string appSecret = "")
            {
                var countrySettingManager = CountrySettingManagerFactory.GetInstance(accountProxy)
                    .GetCountrySettingManager();
                var countrySettings = countrySettingManager.GetCountrySettings();
                return DoGetTokenServiceUriWith(countrySettings, appId, type, appSecret);
            }

            private static Uri GetTokenValidateServiceUriWith(AccountProxy accountProxy)
            {
                var countrySettingManager = CountrySettingManagerFactory.GetInstance(accountProxy)
                    .GetCountrySettingManager();
                var countrySettings = countrySettingManager.GetCountrySettings();
                return DoGetTokenValidateServiceUriWith(countrySettings);
            }

            /// <summary>
            /// Parses a token reply; the status is Ok only when the body is a JSON object holding
            /// both the token key and "expire", otherwise it is InvalidResponse.
            /// </summary>
            private static GetTokenResult ParseTokenInfoResult(string content, TokenType type)
            {
                // The nested initializer sets Type on the TokenInfo that GetTokenResult already
                // holds, rather than creating a new one, so Type is filled in even when parsing
                // fails.
                var tokenResult = new GetTokenResult
                {
                    TokenInfo =
                    {
                        Type = type,
                    }
                };
                var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
                // The token key follows the requested type: "userToken" for user tokens and
                // "serviceToken" for every other type, and the same choice is used when reading
                // the value.
                if (jsonObject != null &&
                    jsonObject.HasKey(type == TokenType.User ? @"userToken" : @"serviceToken") &&
                    jsonObject.HasKey(@"expire"))
                {
                    tokenResult.Status = CmdStatus.Ok;
                    tokenResult.TokenInfo.Value = jsonObject.ParseString(type == TokenType.User ? @"userToken" : @"serviceToken");
                    // The "expire" value is stored as a number of seconds in ExpiryTimeInSec.
                    tokenResult.TokenInfo.ExpiryTimeInSec = jsonObject.ParseInt(@"expire");
                }
                else
                {
                    tokenResult.Status = CmdStatus.InvalidResponse;
                }

                return tokenResult;
            }

            /// <summary>
            /// A validate reply counts as Ok only when it is a JSON object with a "userId" key,
            /// whose value becomes UserId; anything else, including empty content, is
            /// InvalidResponse.
            /// </summary>
            private static ValidateTokenResult ParseValidateTokenResult(string content)
            {
                var validateTokenResult = new ValidateTokenResult();
                var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
                if (jsonObject != null && jsonObject.HasKey(@"userId"))
                {
                    validateTokenResult.Status = CmdStatus.Ok;
                    validateTokenResult.UserId = jsonObject.ParseString(@"userId");
                }
                else
                {
                    validateTokenResult.Status = CmdStatus.InvalidResponse;
                }

                return validateTokenResult;
            }

            /// <summary>
            /// Serializes the three values into the JSON body for the validate POST; it is rebuilt
            /// on each attempt.
            /// </summary>
            private static string GetValidateBody(string appId, string userToken, string serviceToken)
            {
                return JsonFactory.GetInstance().CreateJsonObject()
                    .Put("appId", appId)
                    .Put("userToken", userToken)
                    .Put("serviceToken", serviceToken)
                    .ToString();
            }
        }
    }
}
