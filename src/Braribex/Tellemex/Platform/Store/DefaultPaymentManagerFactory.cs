/*
 * Builds payment managers that query a remote payment service for three things: whether a PIN is
 * set, PIN details, and the wallet balance. The factory creates a DefaultPaymentManager and binds
 * it either to an Account or to an id and token pair. Each query has a synchronous and an
 * asynchronous path. Each path first builds the endpoint URI from configuration, country settings
 * or a built-in default. It then runs a retry loop that verifies the account token, sends a JSON
 * request and hands any non-blank OK body to a parser that maps it to a typed result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Supplies the base factory with a concrete manager, passing the constructor's credentials on
    /// to it.
    /// </summary>
    internal class DefaultPaymentManagerFactory : PaymentManagerFactory
    {
        /// <summary>
        /// Keeps a raw account id and token in the base class; OnGetPaymentManager uses them only
        /// when no Account identity was given.
        /// </summary>
        public DefaultPaymentManagerFactory(string accountId, string accountToken)
            : base(accountId, accountToken)
        {
        }

        /// <summary>
        /// Keeps an Account identity in the base class; OnGetPaymentManager prefers it over any id
        /// and token.
        /// </summary>
        public DefaultPaymentManagerFactory(Account accountIdentity)
            : base(accountIdentity)
        {
        }

        /// <summary>
        /// Creates a fresh manager on each call and binds it to the factory's credentials before
        /// returning it.
        /// </summary>
        protected override PaymentManager OnGetPaymentManager()
        {
            var paymentManager = new DefaultPaymentManager();

            // A non-null AccountIdentity wins; otherwise the id and token go to the proxy as
            // fallbacks, and SetAccount returns the same manager for chaining.
            return AccountIdentity != null ? paymentManager.SetAccount(AccountIdentity) : paymentManager.SetAccount(AccountId, AccountToken);
        }

        /// <summary>
        /// Talks to the payment endpoints through one AccountProxy held per instance. The three
        /// sync and three async entry points all follow the same steps: resolve URI, retry loop,
        /// parse.
        /// </summary>
        public class DefaultPaymentManager : PaymentManager
        {
            /// <summary>
            /// These relative paths are appended to the resolved base URI after its trailing
            /// slashes are trimmed.
            /// </summary>
            private const string PinInfoUriPath = "/api/payment/v1/pin/info";
            private const string PinIsSetUriPath = "/api/payment/v1/pin/isset";
            private const string WalletBalanceUriPath = "/api/payment/v1/wallet/balance";

            /// <summary>
            /// Holds the credentials for every request this manager sends; the OnSetAccount
            /// overloads set it and every query reads it.
            /// </summary>
            private readonly AccountProxy _accountProxy;

            public DefaultPaymentManager()
            {
                _accountProxy = new AccountProxy();
            }

            /// <summary>
            /// Returns InvalidUri at once when no request can be built, and ServerError at once on
            /// a server error, without retrying either. Other failures are retried. Only a
            /// non-blank OK body is parsed.
            /// </summary>
            private static async Task<CheckPinIsSetResult> CheckPinIsSetFromUriAsync(AccountProxy accountProxy, Uri uri)
            {
                // Both settings are read again on every call, so configuration changes take effect
                // on the next query.
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                // Keeps the last body seen so the final error log can show it; it stays empty when
                // no OK response arrived.
                var content = string.Empty;

                // Counting down from connectionRetryCount to 0 inclusive gives count + 1 attempts;
                // a count of 3 runs i = 3, 2, 1, 0, which is four attempts.
                for (var i = connectionRetryCount; 0 <= i; i--)
                {
                    // A failed token check asks for a refresh, waits the interval and moves on, so
                    // each failed check uses up one attempt.
                    if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                    {
                        accountProxy.RequestTokenRefresh();
                        // The condition is always false, so SpinUntil returns only after the full
                        // timeout; this makes it a fixed wait of connectionRetryIntervalInSec
                        // seconds.
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    // A null request means the proxy could not build a request for this URI, and
                    // the method gives up at once.
                    var request = accountProxy.GetServiceRequest(uri);

                    if (request == null)
                    {
                        return new CheckPinIsSetResult
                        {
                            Status = CheckPinIsSetStatus.InvalidUri
                        };
                    }

                    // Asks for JSON because every parser below reads the body as a JSON object.
                    var serviceResponse = await request
                        .SetAccept("application/json")
                        .ProcessAsync()
                        .ConfigureAwait(false);

                    // An OK response with a blank body is not parsed; control falls through and
                    // the attempt is retried.
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = serviceResponse.Content;
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            return ParseCheckPinIsSetResult(content);
                        }
                    }

                    // A server error ends the loop at once, with no further attempts.
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new CheckPinIsSetResult
                        {
                            Status = CheckPinIsSetStatus.ServerError
                        };
                    }

                    // Any other status, or OK with a blank body, waits one interval before the
                    // next attempt.
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                // Reached only after all attempts are used up; the log holds the last OK body
                // seen, or nothing.
                Logger
                    .GetInstance(typeof(DefaultPaymentManager))
                    .Error("Unexpected response in async: " + content, "CheckPinIsSetFromUriAsync");

                // The result carries whatever Status its default constructor sets, since none is
                // assigned here.
                return new CheckPinIsSetResult();
            }

            /// <summary>
            /// Asynchronous PIN-info query with the same retry rules as CheckPinIsSetFromUriAsync;
            /// a non-blank OK body goes to ParseGetPinInfoResult.
            /// </summary>
            private static async Task<GetPinInfoResult> GetPinInfoFromUriAsync(AccountProxy accountProxy, Uri uri)
            {
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                var content = string.Empty;

                for (var i = connectionRetryCount; 0 <= i; i--)
                {
                    if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var request = accountProxy.GetServiceRequest(uri);

                    if (request == null)
                    {
                        return new GetPinInfoResult
                        {
                            Status = GetPinInfoStatus.InvalidUri
                        };
                    }

                    var serviceResponse = await request
                        .SetAccept("application/json")
                        .ProcessAsync()
                        .ConfigureAwait(false);

                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = serviceResponse.Content;
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            return ParseGetPinInfoResult(content);
                        }
                    }

                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new GetPinInfoResult
                        {
                            Status = GetPinInfoStatus.ServerError
                        };
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                Logger
                    .GetInstance(typeof(DefaultPaymentManager))
                    .Error("Unexpected response in async: " + content, "GetPinInfoFromUriAsync");

                return new GetPinInfoResult();
            }

            /// <summary>
            /// Loads country settings for this proxy's account so the payment base URI can come
            /// from them.
            /// </summary>
            private static async Task<Uri> GetPinInfoServiceUriWithAsync(AccountProxy accountProxy)
            {
                var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false);

                return DoGetPinInfoServiceUriWith(countrySettings);
            }

            /// <summary>
            /// Loads country settings asynchronously, then builds the PIN-is-set endpoint from
            /// them.
            /// </summary>
            private static async Task<Uri> GetPinIsSetServiceUriWithAsync(AccountProxy accountProxy)
            {
                var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false);

                return DoGetPinIsSetServiceUriWith(countrySettings);
            }

            /// <summary>
            /// Asynchronous wallet-balance query using the same attempt count, wait and early exits
            /// as the other async loops.
            /// </summary>
            private static async Task<GetWalletBalanceResult> GetWalletBalanceFromUriAsync(AccountProxy accountProxy, Uri uri)
            {
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                var content = string.Empty;

                for (var i = connectionRetryCount; 0 <= i; i--)
                {
                    if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var request = accountProxy.GetServiceRequest(uri);

                    if (request == null)
                    {
                        return new GetWalletBalanceResult
                        {
                            Status = GetWalletBalanceStatus.InvalidUri
                        };
                    }

                    var serviceResponse = await request
                        .SetAccept("application/json")
                        .ProcessAsync()
                        .ConfigureAwait(false);

                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = serviceResponse.Content;
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            return ParseGetWalletBalanceResult(content);
                        }
                    }

                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new GetWalletBalanceResult
                        {
                            Status = GetWalletBalanceStatus.ServerError
                        };
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                Logger
                    .GetInstance(typeof(DefaultPaymentManager))
                    .Error("Unexpected response in async: " + content, "GetWalletBalanceFromUriAsync");

                return new GetWalletBalanceResult();
            }

            /// <summary>
            /// Loads country settings asynchronously and derives the wallet-balance endpoint from
            /// them.
            /// </summary>
            private static async Task<Uri> GetWalletBalanceServiceUriWithAsync(AccountProxy accountProxy)
            {
                var countrySettings = await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false);

                return DoGetWalletBalanceServiceUriWith(countrySettings);
            }

            /// <summary>
            /// Resolves the URI before sending the request; an exception from URI resolution or
            /// from new Uri is not caught here.
            /// </summary>
            protected override async Task<CheckPinIsSetResult> OnCheckPinIsSetAsync()
            {
                // ConfigureAwait(false) on both awaits means neither continuation needs to resume
                // on the caller's context.
                return await CheckPinIsSetFromUriAsync(_accountProxy, await GetPinIsSetServiceUriWithAsync(_accountProxy).ConfigureAwait(false)).ConfigureAwait(false);
            }

            /// <summary>
            /// Same two steps as OnCheckPinIsSetAsync, for the PIN-info endpoint.
            /// </summary>
            protected override async Task<GetPinInfoResult> OnGetPinInfoAsync()
            {
                return await GetPinInfoFromUriAsync(_accountProxy, await GetPinInfoServiceUriWithAsync(_accountProxy).ConfigureAwait(false)).ConfigureAwait(false);
            }

            /// <summary>
            /// Same two steps, for the wallet-balance endpoint.
            /// </summary>
            protected override async Task<GetWalletBalanceResult> OnGetWalletBalanceAsync()
            {
                return await GetWalletBalanceFromUriAsync(_accountProxy, await GetWalletBalanceServiceUriWithAsync(_accountProxy).ConfigureAwait(false)).ConfigureAwait(false);
            }

            /// <summary>
            /// Blocking twin of CheckPinIsSetFromUriAsync: it uses TokenVerifyManually and Process
            /// in place of their async forms, and its early exits, waits and attempt count are
            /// identical.
            /// </summary>
            private static CheckPinIsSetResult CheckPinIsSetFromUri(AccountProxy accountProxy, Uri uri)
            {
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                var content = string.Empty;

                // Runs count + 1 attempts, as in the async version.
                for (var i = connectionRetryCount; 0 <= i; i--)
                {
                    if (!accountProxy.TokenVerifyManually())
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var request = accountProxy.GetServiceRequest(uri);

                    if (request == null)
                    {
                        return new CheckPinIsSetResult
                        {
                            Status = CheckPinIsSetStatus.InvalidUri
                        };
                    }

                    // Process sends the request synchronously, so this thread waits for the
                    // response.
                    var serviceResponse = request
                        .SetAccept("application/json")
                        .Process();

                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = serviceResponse.Content;
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            return ParseCheckPinIsSetResult(content);
                        }
                    }

                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new CheckPinIsSetResult
                        {
                            Status = CheckPinIsSetStatus.ServerError
                        };
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                // Its log text has no "in async" marker, so sync and async failures can be told
                // apart in logs.
                Logger
                    .GetInstance(typeof(DefaultPaymentManager))
                    .Error("Unexpected response: " + content, "CheckPinIsSetFromUri");

                return new CheckPinIsSetResult();
            }

            /// <summary>
            /// Picks the base URI in order. A configured value comes first, then the country
            /// settings' payment service URI. If both are blank, the built-in default is used.
            /// </summary>
            private static Uri DoGetPinInfoServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
            {
                // The country value is passed as Config's fallback, so a set config key overrides
                // it; when either null-conditional hits null, the fallback is null.
                var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStorePaymentBaseUri", countrySettings?.GetServiceBaseUri("payment")?.ToString());
                // Whitespace counts as missing, so a blank configured value also falls back to the
                // built-in default.
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = FeatureFactory.Internal.StorePaymentBaseUri;
                }

                // TrimEnd strips every trailing slash, so a base ending in "//" and one with no
                // slash both give exactly one slash before "api".
                return new Uri(baseUri.TrimEnd('/') + PinInfoUriPath);
            }

            /// <summary>
            /// Same base-URI rules as DoGetPinInfoServiceUriWith, ending in the PIN-is-set path.
            /// </summary>
            private static Uri DoGetPinIsSetServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
            {
                var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStorePaymentBaseUri", countrySettings?.GetServiceBaseUri("payment")?.ToString());
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = FeatureFactory.Internal.StorePaymentBaseUri;
                }

                return new Uri(baseUri.TrimEnd('/') + PinIsSetUriPath);
            }

            /// <summary>
            /// Same base-URI rules again, ending in the wallet-balance path.
            /// </summary>
            private static Uri DoGetWalletBalanceServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
            {
                var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStorePaymentBaseUri", countrySettings?.GetServiceBaseUri("payment")?.ToString());
                if (string.IsNullOrWhiteSpace(baseUri))
                {
                    baseUri = FeatureFactory.Internal.StorePaymentBaseUri;
                }

                return new Uri(baseUri.TrimEnd('/') + WalletBalanceUriPath);
            }

            /// <summary>
            /// Reads the retry count from configuration and keeps it within bounds derived from the
            /// built-in default.
            /// </summary>
            private static int GetConnectionRetryCount()
            {
                var connectionRetryCountDefault = FeatureFactory.Internal.StorePaymentConnectionRetryCount;

                // The built-in default is also Config's fallback when the key is absent.
                var connectionRetryCount = Config.GetInstance().GetInt("BraribexTellemexPlatformStorePaymentConnectionRetryCount", connectionRetryCountDefault);

                // Accepted range is 0 to ten times the default; with a default of 3, 0..30 pass
                // and 31 or -1 revert to 3. With a default of 0 only 0 passes.
                if (connectionRetryCount < 0 || connectionRetryCount > connectionRetryCountDefault * 10)
                {
                    connectionRetryCount = connectionRetryCountDefault;
                }

                return connectionRetryCount;
            }
            /// <summary>
            /// Reads the wait, in seconds, between attempts, bounded the same way as the count but
            /// with a wider cap.
            /// </summary>
            private static int GetConnectionRetryIntervalInSec()
            {
                var connectionRetryIntervalInSecDefault = FeatureFactory.Internal.StorePaymentConnectionRetryIntervalInSec;

                var connectionRetryIntervalInSec = Config.GetInstance().GetInt("BraribexTellemexPlatformStorePaymentConnectionRetryIntervalInSec", connectionRetryIntervalInSecDefault);

                // Accepted range is 0 to a thousand times the default; with a default of 2,
                // 0..2000 pass and 2001 reverts to 2. A value of 0 means no wait at all.
                if (connectionRetryIntervalInSec < 0 || connectionRetryIntervalInSec > connectionRetryIntervalInSecDefault * 1000)
                {
                    connectionRetryIntervalInSec = connectionRetryIntervalInSecDefault;
                }

                return connectionRetryIntervalInSec;
            }

            /// <summary>
            /// Blocking PIN-info query with the same attempt count, waits and early exits as the
            /// other loops.
            /// </summary>
            private static GetPinInfoResult GetPinInfoFromUri(AccountProxy accountProxy, Uri uri)
            {
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                var content = string.Empty;

                for (var i = connectionRetryCount; 0 <= i; i--)
                {
                    if (!accountProxy.TokenVerifyManually())
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var request = accountProxy.GetServiceRequest(uri);

                    if (request == null)
                    {
                        return new GetPinInfoResult
                        {
                            Status = GetPinInfoStatus.InvalidUri
                        };
                    }

                    var serviceResponse = request
                        .SetAccept("application/json")
                        .Process();

                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = serviceResponse.Content;
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            return ParseGetPinInfoResult(content);
                        }
                    }

                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new GetPinInfoResult
                        {
                            Status = GetPinInfoStatus.ServerError
                        };
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                Logger
                    .GetInstance(typeof(DefaultPaymentManager))
                    .Error("Unexpected response: " + content, "GetPinInfoFromUri");

                return new GetPinInfoResult();
            }

            /// <summary>
            /// Blocking counterpart of GetPinInfoServiceUriWithAsync, using GetCountrySettings.
            /// </summary>
            private static Uri GetPinInfoServiceUriWith(AccountProxy accountProxy)
            {
                var countrySettings =
                    CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager()
                        .GetCountrySettings();

                return DoGetPinInfoServiceUriWith(countrySettings);
            }

            /// <summary>
            /// Blocking lookup of country settings for the PIN-is-set endpoint.
            /// </summary>
            private static Uri GetPinIsSetServiceUriWith(AccountProxy accountProxy)
            {
                var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy)
                    .GetCountrySettingManager()
                    .GetCountrySettings();

                return DoGetPinIsSetServiceUriWith(countrySettings);
            }

            /// <summary>
            /// Blocking wallet-balance query; a non-blank OK body goes to
            /// ParseGetWalletBalanceResult.
            /// </summary>
            private static GetWalletBalanceResult GetWalletBalanceFromUri(AccountProxy accountProxy, Uri uri)
            {
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                var content = string.Empty;

                for (var i = connectionRetryCount; 0 <= i; i--)
                {
                    if (!accountProxy.TokenVerifyManually())
                    {
                        accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var request = accountProxy.GetServiceRequest(uri);

                    if (request == null)
                    {
                        return new GetWalletBalanceResult
                        {
                            Status = GetWalletBalanceStatus.InvalidUri
                        };
                    }

                    var serviceResponse = request
                        .SetAccept("application/json")
                        .Process();

                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = serviceResponse.Content;
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            return ParseGetWalletBalanceResult(content);
                        }
                    }

                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                    {
                        return new GetWalletBalanceResult
                        {
                            Status = GetWalletBalanceStatus.ServerError
                        };
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                Logger
                    .GetInstance(typeof(DefaultPaymentManager))
                    .Error("Unexpected response: " + content, "GetWalletBalanceFromUri");

                return new GetWalletBalanceResult();
            }

            /// <summary>
            /// Blocking lookup of country settings for the wallet-balance endpoint.
            /// </summary>
            private static Uri GetWalletBalanceServiceUriWith(AccountProxy accountProxy)
            {
                var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy)
                    .GetCountrySettingManager()
                    .GetCountrySettings();

                return DoGetWalletBalanceServiceUriWith(countrySettings);
            }

            /// <summary>
            /// Resolves the URI before the blocking query runs, both on the caller's thread.
            /// </summary>
            protected override CheckPinIsSetResult OnCheckPinIsSet()
            {
                return CheckPinIsSetFromUri(_accountProxy, GetPinIsSetServiceUriWith(_accountProxy));
            }

            protected override GetPinInfoResult OnGetPinInfo()
            {
                return GetPinInfoFromUri(_accountProxy, GetPinInfoServiceUriWith(_accountProxy));
            }

            protected override GetWalletBalanceResult OnGetWalletBalance()
            {
                return GetWalletBalanceFromUri(_accountProxy, GetWalletBalanceServiceUriWith(_accountProxy));
            }

            /// <summary>
            /// Binds the shared proxy to a full Account; it returns this so the factory can return
            /// the call's result.
            /// </summary>
            protected override PaymentManager OnSetAccount(Account account)
            {
                _accountProxy.SetAccount(account);
                return this;
            }

            /// <summary>
            /// Stores the id and token on the proxy as fallbacks, not as a full Account.
            /// </summary>
            protected override PaymentManager OnSetAccount(string accountId, string accountToken)
            {
                // The two setters are chained, so each must return the proxy itself.
                _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
                return this;
            }

            /// <summary>
            /// Maps a JSON body to a PIN-is-set result. Blank text and a body without "isSet" both
            /// give InvalidResponse and are logged.
            /// </summary>
            private static CheckPinIsSetResult ParseCheckPinIsSetResult(string content)
            {
                if (string.IsNullOrWhiteSpace(content))
                {
                    Logger
                        .GetInstance(typeof(DefaultPaymentManager))
                        .Error("Empty response", "ParseCheckPinIsSetResult");

                    return new CheckPinIsSetResult
                    {
                        Status = CheckPinIsSetStatus.InvalidResponse
                    };
                }

                // A present key is enough to pass; the value's type is left to ParseBool.
                var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);

                if (!jsonObject.HasKey("isSet"))
                {
                    Logger
                        .GetInstance(typeof(DefaultPaymentManager))
                        .Error("Invalid response: " + content, "ParseCheckPinIsSetResult");

                    return new CheckPinIsSetResult
                    {
                        Status = CheckPinIsSetStatus.InvalidResponse
                    };
                }

                // Status Ok is set only on this path, once the key is known to exist.
                return new CheckPinIsSetResult
                {
                    IsSet = jsonObject.ParseBool("isSet"),
                    Status = CheckPinIsSetStatus.Ok
                };
            }

            /// <summary>
            /// Needs all three keys "isSet", "Locked" and "retryLeft", spelled exactly as written;
            /// if any is missing the whole result is InvalidResponse.
            /// </summary>
            private static GetPinInfoResult ParseGetPinInfoResult(string content)
            {
                if (string.IsNullOrWhiteSpace(content))
                {
                    Logger
                        .GetInstance(typeof(DefaultPaymentManager))
                        .Error("Empty response", "ParseGetPinInfoResult");

                    return new GetPinInfoResult
                    {
                        Status = GetPinInfoStatus.InvalidResponse
                    };
                }

                var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);

                if (!jsonObject.HasKey("isSet") || !jsonObject.HasKey("Locked") || !jsonObject.HasKey("retryLeft"))
                {
                    Logger
                        .GetInstance(typeof(DefaultPaymentManager))
                        .Error("Invalid response: " + content, "ParseGetPinInfoResult");

                    return new GetPinInfoResult
                    {
                        Status = GetPinInfoStatus.InvalidResponse
                    };
                }

                // Each field is read under the same key that was checked above.
                return new GetPinInfoResult
                {
                    IsLocked = jsonObject.ParseBool("Locked"),
                    IsSet = jsonObject.ParseBool("isSet"),
                    RetryLeft = jsonObject.ParseInt("retryLeft"),
                    Status = GetPinInfoStatus.Ok
                };
            }

            /// <summary>
            /// Keeps balance and currency as strings, unconverted, so the service's own number
            /// formatting is passed through as it stands.
            /// </summary>
            private static GetWalletBalanceResult ParseGetWalletBalanceResult(string content)
            {
                if (string.IsNullOrWhiteSpace(content))
                {
                    Logger
                        .GetInstance(typeof(DefaultPaymentManager))
                        .Error("Empty response", "ParseGetWalletBalanceResult");

                    return new GetWalletBalanceResult
                    {
                        Status = GetWalletBalanceStatus.InvalidResponse
                    };
                }

                var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);

                // Checks values, not keys, so a key present with a blank value fails like a
                // missing key.
                var balance = jsonObject.ParseString("balance");
                var currency = jsonObject.ParseString("currency");

                // Both values must be non-blank; a balance with no currency, or the reverse, is
                // rejected as a whole.
                if (string.IsNullOrWhiteSpace(balance) || string.IsNullOrWhiteSpace(currency))
                {
                    Logger
                        .GetInstance(typeof(DefaultPaymentManager))
                        .Error("Invalid response: " + content, "ParseGetWalletBalanceResult");

                    return new GetWalletBalanceResult
                    {
                        Status = GetWalletBalanceStatus.InvalidResponse
                    };
                }

                // Ok is returned only when both strings are non-blank.
                return new GetWalletBalanceResult
                {
                    Balance = balance,
                    Currency = currency,
                    Status = GetWalletBalanceStatus.Ok
                };
            }
        }
    }
}
