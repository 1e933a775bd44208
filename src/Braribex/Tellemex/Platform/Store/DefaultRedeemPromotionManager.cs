/*
 * Calls a remote redeem-promotion service for an account to check whether a headset is registered,
 * register one headset or a batch for redeem codes, and check whether a redeem code is pre-held.
 * Each override first builds a service URI and answers InvalidUri when that yields null. Otherwise
 * it passes the URI to a private retry loop that verifies the account token, sends a GET or a JSON
 * POST through the shared AccountProxy, and maps the transport status to a result status. Only a
 * successful reply with non-blank content leaves the loop normally, and a matching parser method
 * turns that JSON into a typed result. The synchronous and asynchronous variants take the same
 * steps and give the same statuses, always using the account most recently set through
 * OnSetAccount.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Diagnostics;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;
using JetBrains.Annotations;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Implements the RedeemPromotionManager hooks against HTTP services. The only instance state
    /// is one account proxy, and every helper is static and receives that proxy as a parameter, so
    /// the helpers touch no other fields.
    /// </summary>
    internal class DefaultRedeemPromotionManager : RedeemPromotionManager
    {
        /// <summary>
        /// Set once in the constructor and, being readonly, never replaced; OnSetAccount only
        /// changes the credentials held inside it, so every request started after such a change
        /// uses the new account.
        /// </summary>
        private readonly AccountProxy _accountProxy;

        /// <summary>
        /// Makes up to connectionRetryCount + 1 attempts, counting i down to 0, and returns early
        /// on any status it treats as final. For example, with a retry count of 2 and an interval
        /// of 3, i takes 2, 1, 0, so at most three GETs are sent, and each attempt that is not
        /// final is followed by a 3-second wait. A successful reply with content breaks out and is
        /// parsed; if all attempts are used up, content is still empty and the parser reports
        /// InvalidResponse.
        /// </summary>
        private static async Task<CheckRegistrationResult> CheckRegistrationFromUriAsync(AccountProxy accountProxy,
            Uri uri)
        {
            // Both settings are read from configuration on each call rather than held in fields,
            // and both are already clamped to their allowed ranges by the getters.
            var connectionRetryCount = GetConnectionRetryCount();
            var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();
            // Stays empty unless a successful reply carries non-blank content; the parser after
            // the loop relies on this to tell an exhausted loop apart from a usable reply.
            var content = string.Empty;
            for (var i = connectionRetryCount; i >= 0; i--)
            {
                // A failed token check uses up an attempt without sending anything: a refresh is
                // requested, the thread waits one interval and the loop moves on. If the token
                // never verifies, no request is made at all and the method ends with
                // InvalidResponse from the parser.
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    // SpinUntil with a predicate that is always false runs until its timeout, so
                    // it acts as a fixed blocking delay of the configured seconds. Being a
                    // blocking call and not an awaited one, it occupies the thread that runs this
                    // method for that time.
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                    continue;
                }

                // A null request is treated as final and reported as InvalidUri at once, without
                // waiting or retrying.
                var serviceRequest = accountProxy.GetServiceRequest(uri);

                if (serviceRequest == null)
                {
                    return new CheckRegistrationResult
                    {
                        Status = CheckRegistrationStatus.InvalidUri
                    };
                }

                var serviceResponse = await serviceRequest
                    .SetVerb("GET")
                    .ProcessAsync()
                    .ConfigureAwait(false);

                // Ok with non-blank content is the only path that reaches the parser with data. Ok
                // with an empty or whitespace body maps straight to OutOfRedeemCode without
                // parsing.
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = serviceResponse.Content;

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break; // escapes the `for` loop
                    }

                    return new CheckRegistrationResult
                    {
                        Status = CheckRegistrationStatus.OutOfRedeemCode
                    };
                }

                // Network and server errors are final on their first occurrence and are not
                // retried; only the server error is logged, with the transport status, HTTP status
                // and error.
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new CheckRegistrationResult
                    {
                        Status = CheckRegistrationStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                        .Error(
                            $"ErrorStatus: {serviceResponse.Status} HttpStatus: {serviceResponse.HttpStatus} Exception: {serviceResponse.Error} in async",
                            "CheckRegistrationFromUriAsync");

                    return new CheckRegistrationResult
                    {
                        Status = CheckRegistrationStatus.ServerError
                    };
                }

                // InvalidToken is retried while attempts remain and is reported only on the last
                // one, where i is 0. Any status not handled above also falls through to the wait
                // and a new attempt.
                if (i == 0 && serviceResponse.Status == ServiceResponse.ResponseStatus.InvalidToken)
                {
                    Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                        .Error(
                            $"ErrorStatus: {serviceResponse.Status} HttpStatus: {serviceResponse.HttpStatus} Exception: {serviceResponse.Error} in async",
                            "CheckRegistrationFromUriAsync");

                    return new CheckRegistrationResult
                    {
                        Status = CheckRegistrationStatus.InvalidToken
                    };
                }

                // Runs after every attempt that did not return or break, including the last one
                // when its status was not handled, so such a run ends one interval later than the
                // final request.
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
            }

            // Reached either through the break with non-blank content or after the attempts run
            // out, in which case content is empty and the result is InvalidResponse.
            return ParseRegistrationCheckResultFrom(content);
        }

        /// <summary>
        /// A null device info, a blank serial number or a missing country code all make the URI
        /// builder return null. That is logged and reported as InvalidUri before any token check or
        /// network call.
        /// </summary>
        protected override async Task<CheckRegistrationResult> OnCheckRegistrationAsync(
            [NotNull] HmdDeviceManager.HmdDeviceInfo hmdDeviceInfo)
        {
            var uri = GetCheckRegistrationServiceUriWith(_accountProxy, hmdDeviceInfo);

            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                    .Error("Invalid check registration service URI in async", "OnCheckRegistrationAsync");

                return new CheckRegistrationResult
                {
                    Status = CheckRegistrationStatus.InvalidUri
                };
            }

            // ConfigureAwait(false), used on every await in this class, lets the continuation run
            // on any thread instead of the caller's captured context.
            return await CheckRegistrationFromUriAsync(_accountProxy, uri).ConfigureAwait(false);
        }

        /// <summary>
        /// The register URI does not depend on the device; the device only shapes the POST body,
        /// which the retry loop builds on each attempt.
        /// </summary>
        protected override async Task<RegisterResult> OnRegisterAsync(
            [NotNull] HmdDeviceManager.HmdDeviceInfo hmdDeviceInfo)
        {
            var uri = GetRegisterServiceUri();

            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                    .Error("Invalid register service URI in async", "OnRegisterAsync");

                return new RegisterResult
                {
                    Status = RegisterStatus.InvalidUri
                };
            }

            // Unlike the check methods, this path does not look at hmdDeviceInfo before the loop;
            // its fields are read when the body is built.
            return await RegisterToUriAsync(_accountProxy, hmdDeviceInfo, uri).ConfigureAwait(false);
        }

        /// <summary>
        /// Same URI-first pattern for the batch call. The log text here names the register URI,
        /// while the synchronous hook names the multi-register one.
        /// </summary>
        protected override async Task<MultiRegisterResult> OnMultiRegisterAsync(
            [NotNull] IReadOnlyCollection<HmdDeviceManager.HmdDeviceInfo> hmdDeviceInfoList)
        {
            var uri = GetMultiRegisterServiceUri();

            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                    .Error("Invalid register service URI in async", "OnMultiRegisterAsync");

                return new MultiRegisterResult
                {
                    Status = MultiRegisterStatus.InvalidUri
                };
            }

            return await MultiRegisterToUriAsync(_accountProxy, hmdDeviceInfoList, uri).ConfigureAwait(false);
        }

        /// <summary>
        /// Blank redeem codes and missing country codes give InvalidUri here. The redeem code is
        /// passed on again so that the parser can compare it with the code the service returns.
        /// </summary>
        protected override async Task<CheckPreholdResult> OnCheckPreholdAsync(
            string redeemCode)
        {
            var uri = GetCheckPreholdServiceUriWith(_accountProxy, redeemCode);

            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                    .Error("Invalid check prehold service URI in async", "OnCheckPreholdAsync");

                return new CheckPreholdResult
                {
                    Status = CheckPreholdStatus.InvalidUri
                };
            }

            return await CheckPreholdFromUriAsync(_accountProxy, uri, redeemCode).ConfigureAwait(false);
        }

        /// <summary>
        /// Uses the same retry scheme as the registration check, but success means something else
        /// here. A successful reply with content is logged with its URI and then parsed against the
        /// requested code, while a successful empty reply means the code is not pre-held.
        /// </summary>
        private static async Task<CheckPreholdResult> CheckPreholdFromUriAsync(AccountProxy accountProxy,
            Uri uri, string redeemCode)
        {
            var connectionRetryCount = GetConnectionRetryCount();
            var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var i = connectionRetryCount; i >= 0; i--)
            {
                // As in the other loops, a token that fails verification uses up one attempt and
                // one interval without any request being sent.
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);

                if (serviceRequest == null)
                {
                    return new CheckPreholdResult
                    {
                        Status = CheckPreholdStatus.InvalidUri
                    };
                }

                var serviceResponse = await serviceRequest
                    .SetVerb("GET")
                    .ProcessAsync()
                    .ConfigureAwait(false);

                // An empty successful body is a definite answer, Ok with IsPreheld false, and not
                // an error; only a non-blank body goes on to the parser.
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = serviceResponse.Content;

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        // Logs the full reply at Info level before the loop is left, so every
                        // non-blank prehold answer is recorded together with the URI it came from.
                        Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                            .Info(uri + ": " + content, "CheckPreholdFromUriAsync");
                        break; // escapes the `for` loop
                    }

                    return new CheckPreholdResult
                    {
                        Status = CheckPreholdStatus.Ok,
                        IsPreheld = false
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new CheckPreholdResult
                    {
                        Status = CheckPreholdStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                        .Error(
                            $"ErrorStatus: {serviceResponse.Status} HttpStatus: {serviceResponse.HttpStatus} Exception: {serviceResponse.Error} in async",
                            "CheckPreholdFromUriAsync");

                    return new CheckPreholdResult
                    {
                        Status = CheckPreholdStatus.ServerError
                    };
                }

                // InvalidToken ends the call only on the last attempt; earlier ones fall through
                // to the wait below and try again.
                if (i == 0 && serviceResponse.Status == ServiceResponse.ResponseStatus.InvalidToken)
                {
                    Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                        .Error(
                            $"ErrorStatus: {serviceResponse.Status} HttpStatus: {serviceResponse.HttpStatus} Exception: {serviceResponse.Error} in async",
                            "CheckPreholdFromUriAsync");

                    return new CheckPreholdResult
                    {
                        Status = CheckPreholdStatus.InvalidToken
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
            }

            return ParsePreholdCheckResultFrom(content, redeemCode);
        }

        /// <summary>
        /// The POST form of the retry loop for one device. The JSON body is rebuilt on every
        /// attempt, so the account profile and country settings are read again each time. Ok with
        /// an empty body is taken as AlreadyRegistered, and Ok with content is parsed for a redeem
        /// code.
        /// </summary>
        private static async Task<RegisterResult> RegisterToUriAsync(AccountProxy accountProxy,
            HmdDeviceManager.HmdDeviceInfo hmdDeviceInfo, Uri uri)
        {
            var connectionRetryCount = GetConnectionRetryCount();
            var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var i = connectionRetryCount; i >= 0; i--)
            {
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);

                if (serviceRequest == null)
                {
                    return new RegisterResult
                    {
                        Status = RegisterStatus.InvalidUri
                    };
                }

                // The body is computed inside the fluent chain, right before the request is
                // processed, and is sent as application/json.
                var serviceResponse = await serviceRequest
                    .SetVerb("POST")
                    .SetBody(GetRegisterRequestBody(accountProxy, hmdDeviceInfo))
                    .SetContentType("application/json")
                    .ProcessAsync()
                    .ConfigureAwait(false);

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = serviceResponse.Content;

                    // Non-blank content is handed to ParseRegisterResultFrom after the loop, which
                    // tells an issued code apart from a reply with no code.
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break; // escapes the `for` loop
                    }

                    return new RegisterResult
                    {
                        Status = RegisterStatus.AlreadyRegistered
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new RegisterResult
                    {
                        Status = RegisterStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                        .Error(
                            $"ErrorStatus: {serviceResponse.Status} HttpStatus: {serviceResponse.HttpStatus} Exception: {serviceResponse.Error} in async",
                            "RegisterToUriAsync");

                    return new RegisterResult
                    {
                        Status = RegisterStatus.ServerError
                    };
                }

                if (i == 0 && serviceResponse.Status == ServiceResponse.ResponseStatus.InvalidToken)
                {
                    Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                        .Error(
                            $"ErrorStatus: {serviceResponse.Status} HttpStatus: {serviceResponse.HttpStatus} Exception: {serviceResponse.Error} in async",
                            "RegisterToUriAsync");

                    return new RegisterResult
                    {
                        Status = RegisterStatus.InvalidToken
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
            }

            return ParseRegisterResultFrom(content);
        }

        /// <summary>
        /// Works like the single register loop but with a batch body, and it treats NotAvailable as
        /// one more final status. Here an empty successful body is InvalidResponse and not a status
        /// of its own, and every successful body is logged at Info level before it is checked.
        /// </summary>
        private static async Task<MultiRegisterResult> MultiRegisterToUriAsync(AccountProxy accountProxy,
            IReadOnlyCollection<HmdDeviceManager.HmdDeviceInfo> hmdDeviceInfoList, Uri uri)
        {
            var connectionRetryCount = GetConnectionRetryCount();
            var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var i = connectionRetryCount; i >= 0; i--)
            {
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);

                if (serviceRequest == null)
                {
                    return new MultiRegisterResult
                    {
                        Status = MultiRegisterStatus.InvalidUri
                    };
                }

                // The whole device list is serialised again on every attempt, so the batch sent on
                // a retry is rebuilt from the same collection.
                var serviceResponse = await serviceRequest
                    .SetVerb("POST")
                    .SetBody(GetMultiRegisterRequestBody(accountProxy, hmdDeviceInfoList))
                    .SetContentType("application/json")
                    .ProcessAsync()
                    .ConfigureAwait(false);

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = serviceResponse.Content;

                    Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                        .Info("response: " + content, "MultiRegisterToUriAsync");

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break; // escapes the `for` loop
                    }

                    return new MultiRegisterResult
                    {
                        Status = MultiRegisterStatus.InvalidResponse
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new MultiRegisterResult
                    {
                        Status = MultiRegisterStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                        .Error(
                            $"ErrorStatus: {serviceResponse.Status} HttpStatus: {serviceResponse.HttpStatus} Exception: {serviceResponse.Error} in async",
                            "MultiRegisterToUriAsync");

                    return new MultiRegisterResult
                    {
                        Status = MultiRegisterStatus.ServerError
                    };
                }

                // NotAvailable is final only in the two multi-register loops; the other loops let
                // it fall through to a wait and a retry.
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                        .Error(
                            $"ErrorStatus: {serviceResponse.Status} HttpStatus: {serviceResponse.HttpStatus} Exception: {serviceResponse.Error} in async",
                            "MultiRegisterToUriAsync");

                    return new MultiRegisterResult
                    {
                        Status = MultiRegisterStatus.NotAvailable
                    };
                }

                // The last attempt is the only one that reports InvalidToken; earlier ones keep
                // retrying after the wait.
                if (i == 0 && serviceResponse.Status == ServiceResponse.ResponseStatus.InvalidToken)
                {
                    Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                        .Error(
                            $"ErrorStatus: {serviceResponse.Status} HttpStatus: {serviceResponse.HttpStatus} Exception: {serviceResponse.Error} in async",
                            "MultiRegisterToUriAsync");

                    return new MultiRegisterResult
                    {
                        Status = MultiRegisterStatus.InvalidToken
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
            }

            return ParseMultiRegisterResultFrom(content);
        }

        /// <summary>
        /// Every request this manager makes goes through this one proxy; OnSetAccount fills in its
        /// account or fallback credentials.
        /// </summary>
        public DefaultRedeemPromotionManager()
        {
            _accountProxy = new AccountProxy();
        }

        /// <summary>
        /// The blocking form of the registration check: it makes the same attempts, waits and
        /// status mapping, using TokenVerifyManually and Process in place of their async forms. Its
        /// log messages leave out the async suffix.
        /// </summary>
        private static CheckRegistrationResult CheckRegistrationFromUri(AccountProxy accountProxy,
            Uri uri)
        {
            var connectionRetryCount = GetConnectionRetryCount();
            var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var i = connectionRetryCount; i >= 0; i--)
            {
                // A failed synchronous token check requests a refresh and waits one interval,
                // using up this attempt exactly as in the async loop.
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);

                if (serviceRequest == null)
                {
                    return new CheckRegistrationResult
                    {
                        Status = CheckRegistrationStatus.InvalidUri
                    };
                }

                // Process blocks until the response is available; the status checks that follow
                // are the same as in the async form.
                var serviceResponse = serviceRequest
                    .SetVerb("GET")
                    .Process();

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = serviceResponse.Content;

                    // Ok with non-blank content breaks out to the parser; Ok with a blank body
                    // becomes OutOfRedeemCode right away.
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break; // escapes the `for` loop
                    }

                    return new CheckRegistrationResult
                    {
                        Status = CheckRegistrationStatus.OutOfRedeemCode
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new CheckRegistrationResult
                    {
                        Status = CheckRegistrationStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                        .Error(
                            $"ErrorStatus: {serviceResponse.Status} HttpStatus: {serviceResponse.HttpStatus} Exception: {serviceResponse.Error}",
                            "CheckRegistrationFromUri");

                    return new CheckRegistrationResult
                    {
                        Status = CheckRegistrationStatus.ServerError
                    };
                }

                // InvalidToken is returned only when i has reached 0; earlier it falls through to
                // the wait and another attempt.
                if (i == 0 && serviceResponse.Status == ServiceResponse.ResponseStatus.InvalidToken)
                {
                    Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                        .Error(
                            $"ErrorStatus: {serviceResponse.Status} HttpStatus: {serviceResponse.HttpStatus} Exception: {serviceResponse.Error}",
                            "CheckRegistrationFromUri");

                    return new CheckRegistrationResult
                    {
                        Status = CheckRegistrationStatus.InvalidToken
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
            }

            return ParseRegistrationCheckResultFrom(content);
        }

        /// <summary>
        /// The blocking form of the prehold check, with the same status mapping: an empty Ok means
        /// not pre-held, and a non-blank Ok is logged and compared with the requested code by the
        /// parser.
        /// </summary>
        private static CheckPreholdResult CheckPreholdFromUri(AccountProxy accountProxy,
            Uri uri, string redeemCode)
        {
            var connectionRetryCount = GetConnectionRetryCount();
            var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var i = connectionRetryCount; i >= 0; i--)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);

                if (serviceRequest == null)
                {
                    return new CheckPreholdResult
                    {
                        Status = CheckPreholdStatus.InvalidUri
                    };
                }

                var serviceResponse = serviceRequest
                    .SetVerb("GET")
                    .Process();

                // Only this branch writes content, and it either breaks with non-blank text or
                // returns, so after the loop content is either that text or still empty.
                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = serviceResponse.Content;

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                            .Info(uri + ": " + content, "CheckPreholdFromUri");
                        break; // escapes the `for` loop
                    }

                    return new CheckPreholdResult
                    {
                        Status = CheckPreholdStatus.Ok,
                        IsPreheld = false
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new CheckPreholdResult
                    {
                        Status = CheckPreholdStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                        .Error(
                            $"ErrorStatus: {serviceResponse.Status} HttpStatus: {serviceResponse.HttpStatus} Exception: {serviceResponse.Error}",
                            "CheckPreholdFromUri");

                    return new CheckPreholdResult
                    {
                        Status = CheckPreholdStatus.ServerError
                    };
                }

                // The retry budget counts every attempt, including those skipped because token
                // verification failed.
                if (i == 0 && serviceResponse.Status == ServiceResponse.ResponseStatus.InvalidToken)
                {
                    Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                        .Error(
                            $"ErrorStatus: {serviceResponse.Status} HttpStatus: {serviceResponse.HttpStatus} Exception: {serviceResponse.Error}",
                            "CheckPreholdFromUri");

                    return new CheckPreholdResult
                    {
                        Status = CheckPreholdStatus.InvalidToken
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
            }

            return ParsePreholdCheckResultFrom(content, redeemCode);
        }

        /// <summary>
        /// Returns null when device info is null, the serial number is blank, or the country
        /// settings or their country code are missing; callers turn null into InvalidUri. The
        /// device type is sent as the text form of hmdDeviceInfo.Type.
        /// </summary>
        private static Uri GetCheckRegistrationServiceUriWith(AccountProxy accountProxy,
            HmdDeviceManager.HmdDeviceInfo hmdDeviceInfo)
        {
            if (hmdDeviceInfo == null)
            {
                return null;
            }

            var deviceType = hmdDeviceInfo.Type.ToString();
            var hmdSn = hmdDeviceInfo.SerialNumber;
            if (string.IsNullOrWhiteSpace(hmdSn))
            {
                return null;
            }

            // Country settings may be null; the null-conditional call turns that into a null code,
            // which the following check rejects.
            var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager()
                .GetCountrySettings();
            var countryCode = countrySettings?.GetCountryCode();
            if (string.IsNullOrEmpty(countryCode))
            {
                return null;
            }

            return FeatureFactory.Internal.GetStoreRedeemPromotionCheckRegistrationServiceUriWith(null, deviceType,
                hmdSn, countryCode);
        }

        /// <summary>
        /// The redeem code is rejected when null, empty or whitespace, but the country code only
        /// when null or empty, so the two checks differ for whitespace-only values.
        /// </summary>
        private static Uri GetCheckPreholdServiceUriWith(AccountProxy accountProxy, string redeemCode)
        {
            if (string.IsNullOrWhiteSpace(redeemCode))
            {
                return null;
            }

            var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager()
                .GetCountrySettings();
            var countryCode = countrySettings?.GetCountryCode();
            if (string.IsNullOrEmpty(countryCode))
            {
                return null;
            }

            return FeatureFactory.Internal.GetStoreRedeemPromotionCheckPreholdServiceUriWith(null, countryCode,
                redeemCode);
        }

        /// <summary>
        /// Configuration may override the feature default, but only within 0 to ten times that
        /// default; anything outside falls back to the default. With a default of 3, a configured
        /// 20 is kept, while 31 or -1 become 3. A default of 0 admits only 0, which means a single
        /// attempt with no retry.
        /// </summary>
        private static int GetConnectionRetryCount()
        {
            var defaultValue = FeatureFactory.Internal.StoreRedeemPromotionConnectionRetryCount;

            var connectionRetryCount = Braribex.Vita.Core.Config.Config.GetInstance()
                .GetInt("BraribexTellemexPlatformStoreRedeemPromotionConnectionRetryCount", defaultValue);

            if (connectionRetryCount < 0 || connectionRetryCount > defaultValue * 10)
            {
                connectionRetryCount = defaultValue;
            }

            return connectionRetryCount;
        }

        /// <summary>
        /// Applies the same clamp to the wait interval in seconds, with a ceiling of a thousand
        /// times the default. With a default of 2, values from 0 to 2000 pass and all others become
        /// 2. A value of 0 makes the waits return at once, so attempts follow each other without
        /// delay.
        /// </summary>
        private static int GetConnectionRetryIntervalInSec()
        {
            var defaultValue = FeatureFactory.Internal.StoreRedeemPromotionConnectionRetryIntervalInSec;

            var connectionRetryCount = Braribex.Vita.Core.Config.Config.GetInstance()
                .GetInt("BraribexTellemexPlatformStoreRedeemPromotionConnectionRetryIntervalInSec", defaultValue);

            if (connectionRetryCount < 0 || connectionRetryCount > defaultValue * 1000)
            {
                connectionRetryCount = defaultValue;
            }

            return connectionRetryCount;
        }

        /// <summary>
        /// Builds the single-register JSON object with the keys hmdSN, deviceType, displayName,
        /// email and country.
        /// </summary>
        private static string GetRegisterRequestBody(AccountProxy accountProxy,
            HmdDeviceManager.HmdDeviceInfo hmdDeviceInfo)
        {
            var accountProfile = AccountProfileManagerFactory.GetInstance(accountProxy).GetAccountProfileManager()
                .GetAccountProfile();
            // The account email comes first; if it is blank, the contact address is used, and if
            // the profile or that address is missing, email becomes an empty string.
            var email = accountProfile?.AccountEmail;
            if (string.IsNullOrWhiteSpace(email))
            {
                email = accountProfile?.ContactEmailAddress ?? "";
            }

            var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager()
                .GetCountrySettings();
            // Unlike the URI builders, this does not check the country code, so a null code is
            // passed to the JSON object as is.
            var countryCode = countrySettings?.GetCountryCode();

            return JsonFactory.GetInstance().CreateJsonObject()
                .Put("hmdSN", hmdDeviceInfo.SerialNumber)
                .Put("deviceType", hmdDeviceInfo.Type.ToString())
                .Put("displayName", hmdDeviceInfo.DisplayName)
                .Put("email", email)
                .Put("country", countryCode)
                .ToString();
        }

        /// <summary>
        /// Produces a root object whose deviceInfo member holds email, country and a devices array.
        /// The array gets one object per list entry, in enumeration order, each with hmdSN,
        /// deviceType and displayName. Email and country are resolved once for the whole batch,
        /// with the same fallback as the single body, and an empty list gives an empty devices
        /// array.
        /// </summary>
        private static string GetMultiRegisterRequestBody(AccountProxy accountProxy,
            IReadOnlyCollection<HmdDeviceManager.HmdDeviceInfo> hmdDeviceInfoList)
        {
            var accountProfile = AccountProfileManagerFactory.GetInstance(accountProxy).GetAccountProfileManager()
                .GetAccountProfile();
            var email = accountProfile?.AccountEmail;
            if (string.IsNullOrWhiteSpace(email))
            {
                email = accountProfile?.ContactEmailAddress ?? "";
            }

            var countrySettings = CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager()
                .GetCountrySettings();
            var countryCode = countrySettings?.GetCountryCode();

            var nodeArray = JsonFactory.GetInstance().CreateJsonArray();
            foreach (var deviceInfo in hmdDeviceInfoList)
            {
                var node = JsonFactory.GetInstance().CreateJsonObject()
                    .Put("hmdSN", deviceInfo.SerialNumber)
                    .Put("deviceType", deviceInfo.Type.ToString())
                    .Put("displayName", deviceInfo.DisplayName);
                nodeArray.Append(node);
            }

            // Account-level fields sit next to the device array, not inside each device, so the
            // batch carries the account email and country only once.
            var deviceInfoNode = JsonFactory.GetInstance().CreateJsonObject()
                .Put("email", email)
                .Put("country", countryCode)
                .Put("devices", nodeArray);

            return JsonFactory.GetInstance().CreateJsonObject()
                .Put("deviceInfo", deviceInfoNode)
                .ToString();
        }

        /// <summary>
        /// Returns whatever the feature factory gives for this call; both register hooks treat a
        /// null result as InvalidUri.
        /// </summary>
        private static Uri GetRegisterServiceUri()
        {
            return FeatureFactory.Internal.GetStoreRedeemPromotionRegisterServiceUriWith(null);
        }

        private static Uri GetMultiRegisterServiceUri()
        {
            return FeatureFactory.Internal.GetStoreRedeemPromotionMultiRegisterServiceUriWith(null);
        }

        /// <summary>
        /// The synchronous registration check: the same URI checks as the async hook, then the
        /// blocking retry loop.
        /// </summary>
        protected override CheckRegistrationResult OnCheckRegistration(HmdDeviceManager.HmdDeviceInfo hmdDeviceInfo)
        {
            var uri = GetCheckRegistrationServiceUriWith(_accountProxy, hmdDeviceInfo);

            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                    .Error("Invalid check registration service URI", "OnCheckRegistration");

                return new CheckRegistrationResult
                {
                    Status = CheckRegistrationStatus.InvalidUri
                };
            }

            return CheckRegistrationFromUri(_accountProxy, uri);
        }

        /// <summary>
        /// The synchronous single register; the URI is fixed, and the device data goes only into
        /// the POST body.
        /// </summary>
        protected override RegisterResult OnRegister(HmdDeviceManager.HmdDeviceInfo hmdDeviceInfo)
        {
            var uri = GetRegisterServiceUri();

            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                    .Error("Invalid register service URI", "OnRegister");

                return new RegisterResult
                {
                    Status = RegisterStatus.InvalidUri
                };
            }

            return RegisterToUri(_accountProxy, hmdDeviceInfo, uri);
        }

        /// <summary>
        /// The synchronous batch register; a null URI is logged and reported as InvalidUri before
        /// any token check.
        /// </summary>
        protected override MultiRegisterResult OnMultiRegister(
            IReadOnlyCollection<HmdDeviceManager.HmdDeviceInfo> hmdDeviceInfoList)
        {
            var uri = GetMultiRegisterServiceUri();

            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                    .Error("Invalid multi register service URI", "OnMultiRegister");

                return new MultiRegisterResult
                {
                    Status = MultiRegisterStatus.InvalidUri
                };
            }

            return MultiRegisterToUri(_accountProxy, hmdDeviceInfoList, uri);
        }

        /// <summary>
        /// The synchronous prehold check; the redeem code feeds both the URI and the later match in
        /// the parser.
        /// </summary>
        protected override CheckPreholdResult OnCheckPrehold(string redeemCode)
        {
            var uri = GetCheckPreholdServiceUriWith(_accountProxy, redeemCode);

            if (uri == null)
            {
                Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                    .Error("Invalid check prehold service URI", "OnCheckPrehold");

                return new CheckPreholdResult
                {
                    Status = CheckPreholdStatus.InvalidUri
                };
            }

            return CheckPreholdFromUri(_accountProxy, uri, redeemCode);
        }

        /// <summary>
        /// Hands the full account object to the shared proxy and returns this for chaining; it
        /// affects every later request of this manager.
        /// </summary>
        protected override RedeemPromotionManager OnSetAccount(Account account)
        {
            _accountProxy.SetAccount(account);

            return this;
        }

        /// <summary>
        /// Sets an id and a token as fallback credentials on the proxy instead of a full account;
        /// AccountProxy decides how these relate to an account that is set. Returns this for
        /// chaining.
        /// </summary>
        protected override RedeemPromotionManager OnSetAccount(string accountId, string accountToken)
        {
            _accountProxy
                .SetFallbackAccountId(accountId)
                .SetFallbackAccessToken(accountToken);

            return this;
        }

        /// <summary>
        /// Expects a JSON object with an isRegistered key. Null or empty content, a parse that
        /// yields null, or a missing key give InvalidResponse, and any exception while parsing is
        /// logged and gives Unknown. Only a present key yields Ok, with IsRegistered set from its
        /// boolean value.
        /// </summary>
        private static CheckRegistrationResult ParseRegistrationCheckResultFrom(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return new CheckRegistrationResult
                {
                    Status = CheckRegistrationStatus.InvalidResponse
                };
            }

            try
            {
                var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);

                if (jsonObject == null || !jsonObject.HasKey("isRegistered"))
                {
                    return new CheckRegistrationResult
                    {
                        Status = CheckRegistrationStatus.InvalidResponse
                    };
                }

                return new CheckRegistrationResult
                {
                    Status = CheckRegistrationStatus.Ok,
                    IsRegistered = jsonObject.ParseBool("isRegistered")
                };
            }
            catch (Exception exception)
            {
                Logger.GetInstance(typeof(DefaultRedeemPromotionManager)).Error(exception.ToString(),
                    "ParseRegistrationCheckResultFrom");

                return new CheckRegistrationResult
                {
                    Status = CheckRegistrationStatus.Unknown
                };
            }
        }

        /// <summary>
        /// A redeemCode key that is present but null or empty is taken to mean no code is left,
        /// OutOfRedeemCode, which differs from a missing key, InvalidResponse. For example, a body
        /// whose redeemCode is an empty string gives OutOfRedeemCode, while one whose redeemCode is
        /// ABC gives Ok with code ABC.
        /// </summary>
        private static RegisterResult ParseRegisterResultFrom(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return new RegisterResult
                {
                    Status = RegisterStatus.InvalidResponse
                };
            }

            try
            {
                var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);

                if (jsonObject == null || !jsonObject.HasKey("redeemCode"))
                {
                    return new RegisterResult
                    {
                        Status = RegisterStatus.InvalidResponse
                    };
                }

                var redeemCode = jsonObject.ParseString("redeemCode");

                if (string.IsNullOrEmpty(redeemCode))
                {
                    return new RegisterResult
                    {
                        Status = RegisterStatus.OutOfRedeemCode
                    };
                }

                return new RegisterResult
                {
                    Status = RegisterStatus.Ok,
                    RedeemCode = redeemCode
                };
            }
            catch (Exception e)
            {
                // Any exception thrown while reading the reply is logged in full and mapped to
                // Unknown, so parse failures never reach the caller as exceptions.
                Logger.GetInstance(typeof(DefaultRedeemPromotionManager)).Error(e.ToString(),
                    "ParseRegisterResultFrom");

                return new RegisterResult
                {
                    Status = RegisterStatus.Unknown
                };
            }
        }

        /// <summary>
        /// Reads the registrations array into RedeemInfo entries, one per element, in array order.
        /// An empty array gives Ok with an empty list.
        /// </summary>
        private static MultiRegisterResult ParseMultiRegisterResultFrom(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return new MultiRegisterResult
                {
                    Status = MultiRegisterStatus.InvalidResponse
                };
            }

            try
            {
                var rootNode = JsonFactory.GetInstance().GetJsonObject(content);

                if (rootNode == null || !rootNode.HasKey("registrations"))
                {
                    return new MultiRegisterResult
                    {
                        Status = MultiRegisterStatus.InvalidResponse
                    };
                }

                // A null result from reading the array is reported as InvalidResponse, the same as
                // a missing key.
                var redeemInfoArray = rootNode.ParseJsonArray("registrations");
                if (redeemInfoArray == null)
                {
                    return new MultiRegisterResult
                    {
                        Status = MultiRegisterStatus.InvalidResponse
                    };
                }

                var redeemInfoList = new List<RedeemInfo>();

                for (var i = 0; i < redeemInfoArray.Size(); i++)
                {
                    // Any exception while reading an element is caught below and turns the whole
                    // batch result into Unknown, so partial lists are never returned.
                    var redeemInfoNode = redeemInfoArray.ParseJsonObject(i);
                    // Missing string fields become empty strings. The code is read from the redeem
                    // key, while the single-register reply uses redeemCode. The status text goes
                    // through ParseRedeemStatus, so unrecognised text becomes RedeemStatus.Unknown
                    // for that entry without failing the batch.
                    redeemInfoList.Add(new RedeemInfo
                    {
                        RedeemCode = redeemInfoNode.ParseString("redeem") ?? "",
                        HmdSN = redeemInfoNode.ParseString("hmdSN") ?? "",
                        DeviceType = redeemInfoNode.ParseString("deviceType") ?? "",
                        RedeemStatus = ParseRedeemStatus(redeemInfoNode.ParseString("status") ?? "")
                    });
                }

                return new MultiRegisterResult
                {
                    Status = MultiRegisterStatus.Ok,
                    RedeemInfoList = redeemInfoList
                };
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(DefaultRedeemPromotionManager)).Error(e.ToString(),
                    "ParseMultiRegisterResultFrom");

                return new MultiRegisterResult
                {
                    Status = MultiRegisterStatus.Unknown
                };
            }
        }

        /// <summary>
        /// Only the first element of the codes array is examined. The reply counts as pre-held only
        /// when that element's redeemCode equals the requested code, ignoring case under the
        /// current culture. A missing or empty array, a null first element, or a different code all
        /// give InvalidResponse. For example, asking for abc12 and receiving ABC12 first yields Ok
        /// with IsPreheld true.
        /// </summary>
        private static CheckPreholdResult ParsePreholdCheckResultFrom(string content, string redeemCode)
        {
            if (string.IsNullOrEmpty(content))
            {
                return new CheckPreholdResult
                {
                    Status = CheckPreholdStatus.InvalidResponse
                };
            }

            try
            {
                var rootNode = JsonFactory.GetInstance().GetJsonObject(content);

                // Declared before the condition so that each step can assign them inside it. The
                // short-circuiting OR stops at the first failing step, so no later step reads a
                // null left by an earlier one.
                JsonArray codeArray = null;
                JsonObject codeNode = null;
                
                if (rootNode == null || !rootNode.HasKey("codes") ||
                    (codeArray = rootNode.ParseJsonArray("codes")) == null ||
                    codeArray.Size() == 0 ||
                    (codeNode = codeArray.ParseJsonObject(0)) == null ||
                    !string.Equals(codeNode.ParseString("redeemCode"), redeemCode, StringComparison.CurrentCultureIgnoreCase))
                {
                    return new CheckPreholdResult
                    {
                        Status = CheckPreholdStatus.InvalidResponse
                    };
                }

                return new CheckPreholdResult
                {
                    Status = CheckPreholdStatus.Ok,
                    IsPreheld = true
                };
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(DefaultRedeemPromotionManager)).Error(e.ToString(),
                    "ParsePreholdCheckResultFrom");

                return new CheckPreholdResult
                {
                    Status = CheckPreholdStatus.Unknown
                };
            }
        }

        /// <summary>
        /// The blocking single register loop: the same attempts and mapping as RegisterToUriAsync,
        /// with the body rebuilt on each attempt and an empty Ok taken as AlreadyRegistered.
        /// </summary>
        private static RegisterResult RegisterToUri(AccountProxy accountProxy, HmdDeviceManager.HmdDeviceInfo hmdDeviceInfo,
            Uri uri)
        {
            var connectionRetryCount = GetConnectionRetryCount();
            var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var i = connectionRetryCount; i >= 0; i--)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);

                if (serviceRequest == null)
                {
                    return new RegisterResult
                    {
                        Status = RegisterStatus.InvalidUri
                    };
                }

                // A fresh request body on each attempt means profile or country changes made
                // between retries are picked up.
                var serviceResponse = serviceRequest
                    .SetVerb("POST")
                    .SetBody(GetRegisterRequestBody(accountProxy, hmdDeviceInfo))
                    .SetContentType("application/json")
                    .Process();

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = serviceResponse.Content;

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break; // escapes the `for` loop
                    }

                    return new RegisterResult
                    {
                        Status = RegisterStatus.AlreadyRegistered
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new RegisterResult
                    {
                        Status = RegisterStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                        .Error(
                            $"ErrorStatus: {serviceResponse.Status} HttpStatus: {serviceResponse.HttpStatus} Exception: {serviceResponse.Error}",
                            "RegisterToUri");

                    return new RegisterResult
                    {
                        Status = RegisterStatus.ServerError
                    };
                }

                // On the last attempt InvalidToken is final; before that it leads to another wait
                // and another try.
                if (i == 0 && serviceResponse.Status == ServiceResponse.ResponseStatus.InvalidToken)
                {
                    Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                        .Error(
                            $"ErrorStatus: {serviceResponse.Status} HttpStatus: {serviceResponse.HttpStatus} Exception: {serviceResponse.Error}",
                            "RegisterToUri");

                    return new RegisterResult
                    {
                        Status = RegisterStatus.InvalidToken
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
            }

            return ParseRegisterResultFrom(content);
        }

        /// <summary>
        /// The blocking batch register loop: the same as MultiRegisterToUriAsync, including
        /// NotAvailable as final and an empty Ok as InvalidResponse.
        /// </summary>
        private static MultiRegisterResult MultiRegisterToUri(AccountProxy accountProxy,
            IReadOnlyCollection<HmdDeviceManager.HmdDeviceInfo> hmdDeviceInfoList, Uri uri)
        {
            var connectionRetryCount = GetConnectionRetryCount();
            var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            for (var i = connectionRetryCount; i >= 0; i--)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);

                if (serviceRequest == null)
                {
                    return new MultiRegisterResult
                    {
                        Status = MultiRegisterStatus.InvalidUri
                    };
                }

                var serviceResponse = serviceRequest
                    .SetVerb("POST")
                    .SetBody(GetMultiRegisterRequestBody(accountProxy, hmdDeviceInfoList))
                    .SetContentType("application/json")
                    .Process();

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = serviceResponse.Content;

                    // The raw successful body is always logged, even when it is blank and about to
                    // be rejected.
                    Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                        .Info("response: " + content, "MultiRegisterToUri");

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break; // escapes the `for` loop
                    }

                    return new MultiRegisterResult
                    {
                        Status = MultiRegisterStatus.InvalidResponse
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new MultiRegisterResult
                    {
                        Status = MultiRegisterStatus.NetworkError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                        .Error(
                            $"ErrorStatus: {serviceResponse.Status} HttpStatus: {serviceResponse.HttpStatus} Exception: {serviceResponse.Error}",
                            "MultiRegisterToUri");

                    return new MultiRegisterResult
                    {
                        Status = MultiRegisterStatus.ServerError
                    };
                }

                if (serviceResponse.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                        .Error(
                            $"ErrorStatus: {serviceResponse.Status} HttpStatus: {serviceResponse.HttpStatus} Exception: {serviceResponse.Error}",
                            "MultiRegisterToUri");

                    return new MultiRegisterResult
                    {
                        Status = MultiRegisterStatus.NotAvailable
                    };
                }

                // As in every loop here, only the final attempt turns InvalidToken into a result;
                // earlier ones wait and retry.
                if (i == 0 && serviceResponse.Status == ServiceResponse.ResponseStatus.InvalidToken)
                {
                    Logger.GetInstance(typeof(DefaultRedeemPromotionManager))
                        .Error(
                            $"ErrorStatus: {serviceResponse.Status} HttpStatus: {serviceResponse.HttpStatus} Exception: {serviceResponse.Error}",
                            "MultiRegisterToUri");

                    return new MultiRegisterResult
                    {
                        Status = MultiRegisterStatus.InvalidToken
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
            }

            return ParseMultiRegisterResultFrom(content);
        }
        
        /// <summary>
        /// Compares the text with the description of each candidate from GetDescription, ignoring
        /// case under the current culture, in this order: Created, Issued, OutOfRedeemCode,
        /// InternalException, UnknownDevice, CampaignExpired. The first match wins. Text that
        /// matches none of the six descriptions gives Unknown. Being public and static, it needs no
        /// instance or account.
        /// </summary>
        public static RedeemStatus ParseRedeemStatus(string status)
        {
            if (string.Equals(status, RedeemStatus.Created.GetDescription(), StringComparison.CurrentCultureIgnoreCase))
            {
                return RedeemStatus.Created;
            }
            
            if (string.Equals(status, RedeemStatus.Issued.GetDescription(), StringComparison.CurrentCultureIgnoreCase))
            {
                return RedeemStatus.Issued;
            }
            
            if (string.Equals(status, RedeemStatus.OutOfRedeemCode.GetDescription(), StringComparison.CurrentCultureIgnoreCase))
            {
                return RedeemStatus.OutOfRedeemCode;
            }
            
            if (string.Equals(status, RedeemStatus.InternalException.GetDescription(), StringComparison.CurrentCultureIgnoreCase))
            {
                return RedeemStatus.InternalException;
            }
            
            if (string.Equals(status, RedeemStatus.UnknownDevice.GetDescription(), StringComparison.CurrentCultureIgnoreCase))
            {
                return RedeemStatus.UnknownDevice;
            }
            
            if (string.Equals(status, RedeemStatus.CampaignExpired.GetDescription(), StringComparison.CurrentCultureIgnoreCase))
            {
                return RedeemStatus.CampaignExpired;
            }
            
            return RedeemStatus.Unknown;
        }
    }
}
