/*
 * Obtains session tokens for an account from a token service. The factory creates a
 * DefaultSessionTokenManager and gives it either an Account object or, when none was supplied, an
 * id and token pair as fallback credentials; the manager's AccountProxy holds either form. Each
 * token request makes up to a configured number of retries. An attempt verifies the account token,
 * and on failure requests a refresh and waits. Otherwise it builds the service URI from
 * configuration or country settings, sends the RSA public key as a header and stops at the first
 * non-blank Ok reply. The reply must be JSON with non-blank key and token fields, otherwise null
 * is returned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Store
{
    internal class DefaultSessionTokenManagerFactory : SessionTokenManagerFactory
    {
        public DefaultSessionTokenManagerFactory(string accountId, string accountToken) : base(accountId,
            accountToken)
        {
        }

        public DefaultSessionTokenManagerFactory(Account accountIdentity) : base(accountIdentity)
        {
        }

        /// <inheritdoc />
        protected override SessionTokenManager OnGetSessionTokenManager()
        {
            // An Account object takes precedence; the id and token pair is used only when
            // AccountIdentity is null.
            var manager = new DefaultSessionTokenManager();
            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (null != AccountIdentity)
            {
                return manager.SetAccount(AccountIdentity);
            }

            return manager.SetAccount(AccountId, AccountToken);
        }

        public class DefaultSessionTokenManager : SessionTokenManager
        {
            /// <summary>
            /// {0} takes the app id as given; with the default empty appId the query ends in
            /// "app_id=".
            /// </summary>
            private const string UriPathTemplate = "/api/ironhide/v1/token?app_id={0}";

            /// <summary>
            /// One proxy per manager holds the credentials and is used for verification, refresh
            /// and building service requests.
            /// </summary>
            private readonly AccountProxy _accountProxy;

            public DefaultSessionTokenManager()
            {
                _accountProxy = new AccountProxy();
            }

            /// <summary>
            /// Fetches country settings without blocking, then shares URI building with the
            /// blocking path through DoGetServiceUriWith.
            /// </summary>
            private static async Task<Uri> GetServiceUriWithAsync(AccountProxy accountProxy, string appId = "")
            {
                return DoGetServiceUriWith(
                    await CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager()
                        .GetCountrySettingsAsync().ConfigureAwait(false), appId);
            }

            /// <inheritdoc />
            protected override async Task<SessionToken> OnGetSessionTokenAsync(
                System.Security.Cryptography.RSACryptoServiceProvider provider, string appId = "")
            {
                // Both values are read from configuration on each call and already bounded by the
                // helpers below.
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                var content = string.Empty;
                // The loop runs connectionRetryCount + 1 times: with a count of 2 and an interval
                // of 3, up to three attempts are made, with a 3-second wait after each failed one,
                // the last included. A count of 0 still makes one attempt.
                for (var i = connectionRetryCount; i >= 0; i--)
                {
                    // A failed verification uses up an attempt: a refresh is requested, the thread
                    // waits out the interval, and the service is not called.
                    if (!await _accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                    {
                        _accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    // The URI is rebuilt on each attempt from the current country settings.
                    var serviceRequest =
                        _accountProxy.GetServiceRequest(await GetServiceUriWithAsync(_accountProxy, appId)
                            .ConfigureAwait(false));
                    // A null request ends the call with null at once, with no further attempts.
                    if (null == serviceRequest)
                    {
                        Logger.GetInstance(typeof(DefaultSessionTokenManager))
                            .Error("Invalid session token service URI in async", "OnGetSessionTokenAsync");
                        return null;
                    }

                    // Only the public key is sent; GetRsaPublicKeyInXml returns null for a null
                    // provider.
                    var serviceResponse = await serviceRequest.SetCustomHeader("x-braribex-public-key",
                        GetRsaPublicKeyInXml(provider)).ProcessAsync().ConfigureAwait(false);
                    // A non-Ok status or a blank Ok body counts as a failed attempt and leads to
                    // the wait and a retry.
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = serviceResponse.Content;
                    }

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                // When every attempt failed, content is still empty, so ParseSessionToken logs it
                // and returns null.
                return ParseSessionToken(content);
            }

            private static Uri DoGetServiceUriWith(
                CountrySettingManager.CountrySettings countrySettings, string appId = "")
            {
                // A configured base URI wins. Otherwise the country settings' gamification service
                // URI is used, and it is null when settings or that service are missing.
                var baseUriString = Config.GetInstance().Get(
                    "BraribexTellemexPlatformStoreIronhideBaseUri",
                    countrySettings?.GetServiceBaseUri("gamification")?.ToString()
                );
                // When both sources are blank, the built-in default is used.
                if (string.IsNullOrWhiteSpace(baseUriString))
                {
                    baseUriString = FeatureFactory.Internal.StoreIronhideBaseUri;
                }

                // appId "abc" gives "/api/ironhide/v1/token?app_id=abc", appended after trailing
                // slashes of the base are trimmed.
                var uriPathString = string.Format(UriPathTemplate, appId);
                return new Uri(baseUriString.TrimEnd('/') + uriPathString);
            }

            private static int GetConnectionRetryCount()
            {
                var defaultValue = FeatureFactory.Internal.StoreIronhideConnectionRetryCount;
                var value = Config.GetInstance().GetInt(
                    "BraribexTellemexPlatformStoreIronhideConnectionRetryCount",
                    defaultValue
                );
                // Out-of-range values fall back to the default: with a default of 3, configured
                // counts from 0 to 30 are kept, while -1 or 31 become 3.
                if (value < 0 || value > defaultValue * 10)
                {
                    value = defaultValue;
                }

                return value;
            }

            private static int GetConnectionRetryIntervalInSec()
            {
                var defaultValue = FeatureFactory.Internal.StoreIronhideConnectionRetryIntervalInSec;
                var value = Config.GetInstance().GetInt(
                    "BraribexTellemexPlatformStoreIronhideConnectionRetryIntervalInSec",
                    defaultValue
                );
                // Same check with a wider bound: values from 0 to 1000 times the default are kept,
                // and 0 means no wait between attempts.
                if (value < 0 || value > defaultValue * 1000)
                {
                    value = defaultValue;
                }

                return value;
            }

            private static string GetRsaPublicKeyInXml(System.Security.Cryptography.RSACryptoServiceProvider provider)
            {
                // ToXmlString(false) exports only the public parameters, never the private key.
                return provider?.ToXmlString(false);
            }

            /// <summary>
            /// Blocking version of GetServiceUriWithAsync that reads country settings
            /// synchronously.
            /// </summary>
            private static Uri GetServiceUriWith(AccountProxy accountProxy, string appId = "")
            {
                return DoGetServiceUriWith(
                    CountrySettingManagerFactory.GetInstance(accountProxy).GetCountrySettingManager()
                        .GetCountrySettings(), appId);
            }

            /// <inheritdoc />
            protected override SessionToken OnGetSessionToken(
                System.Security.Cryptography.RSACryptoServiceProvider provider, string appId = "")
            {
                var connectionRetryCount = GetConnectionRetryCount();
                var connectionRetryIntervalInSec = GetConnectionRetryIntervalInSec();

                var content = string.Empty;
                // Same retry rules as the async path: the caller's thread blocks during each wait
                // and each service call.
                for (var i = connectionRetryCount; i >= 0; i--)
                {
                    if (!_accountProxy.TokenVerifyManually())
                    {
                        _accountProxy.RequestTokenRefresh();
                        SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                        continue;
                    }

                    var serviceRequest = _accountProxy.GetServiceRequest(GetServiceUriWith(_accountProxy, appId));
                    if (null == serviceRequest)
                    {
                        Logger.GetInstance(typeof(DefaultSessionTokenManager))
                            .Error("Invalid session token service URI", "OnGetSessionToken");
                        return null;
                    }

                    var serviceResponse = serviceRequest.SetCustomHeader("x-braribex-public-key",
                        GetRsaPublicKeyInXml(provider)).Process();
                    if (serviceResponse.Status == ServiceResponse.ResponseStatus.Ok)
                    {
                        content = serviceResponse.Content;
                    }

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }

                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(connectionRetryIntervalInSec));
                }

                return ParseSessionToken(content);
            }

            /// <inheritdoc />
            protected override SessionTokenManager OnSetAccount(Account account)
            {
                // The Account is stored in the proxy, where every later verification and request
                // reads it.
                _accountProxy.SetAccount(account);
                return this;
            }

            /// <inheritdoc />
            protected override SessionTokenManager OnSetAccount(string accountId, string accountToken)
            {
                // Stored as the proxy's fallback account id and access token, used where no
                // Account object was set.
                _accountProxy.SetFallbackAccountId(accountId)
                    .SetFallbackAccessToken(accountToken);
                return this;
            }

            /// <summary>
            /// Returns a token only when both key and token are non-blank, e.g.
            /// {"key":"k","token":"t"}. A null JSON object, a missing field or a blank value is
            /// logged together with the raw content and yields null.
            /// </summary>
            private static SessionToken ParseSessionToken(string content)
            {
                var response = JsonFactory.GetInstance().GetJsonObject(content);
                var key = response?.ParseString("key");
                var token = response?.ParseString("token");
                if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(token))
                {
                    return new SessionToken {Key = key, Token = token};
                }

                Logger.GetInstance(typeof(DefaultSessionTokenManager))
                    .Error("Can not parse session token: " + content, "ParseSessionToken");
                return null;
            }
        }
    }
}
